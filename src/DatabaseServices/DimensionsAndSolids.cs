/*
 * Wraps several drawing entities as lists of group-code pairs kept in datos. Constructors append
 * the starting pairs, and properties read or write single codes through the base-class helpers.
 * Solid and Face share Esquina, which turns a corner index 0–3 into codes 10–13. Face packs the
 * hidden state of each edge into a bit mask under code 70. Solid3d stores a primitive name under
 * code 1 and its sizes under codes 40 and up. AntesDeAnadir refuses to add a Solid3d that has no
 * primitive, and Volume asks the host only once the entity has an id.
 */
using EvvoNia.Colors;
using EvvoNia.Geometry;
using EvvoNia.Runtime;
using Exception = EvvoNia.Runtime.Exception;

namespace EvvoNia.DatabaseServices;

public class DiametricDimension : Dimension
{
    /// <param name="chordPoint">AutoCAD <c>DiametricDimension.ChordPoint</c> (15).</param>
    /// <param name="farChordPoint">AutoCAD <c>FarChordPoint</c> (10).</param>
    /// <param name="leaderLength">AutoCAD <c>LeaderLength</c> (40).</param>
    /// <param name="dimensionText">AutoCAD <c>Dimension.DimensionText</c>.</param>
    public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        : base(3, dimensionText, dimensionStyle)
    {
        // Appends the chord point under code 15, the far chord point under 10 and the leader
        // length under 40, after whatever pairs the base constructor put in datos.
        datos.AddRange(
        [
            Pt(15, chordPoint),
            Pt(10, farChordPoint),
            new DottedPair(40, leaderLength),
        ]);
    }

    internal DiametricDimension()
    {
    }

    public Point3d ChordPoint
    {
        get => P(15);
        set => Poner(15, value);
    }

    public Point3d FarChordPoint
    {
        get => P(10);
        set => Poner(10, value);
    }

    public double LeaderLength
    {
        get => R(40);
        set => Poner(40, value);
    }
}

public sealed class OtraCota : Dimension
{
    internal OtraCota()
    {
    }
}

public class Solid : Entity
{
    /// <summary>
    /// Repeats the third point as the fourth corner, so the four-corner shape collapses to a
    /// triangle.
    /// </summary>
    public Solid(Point3d pointer0, Point3d pointer1, Point3d pointer2)
        : this(pointer0, pointer1, pointer2, pointer2) { }

    public Solid(Point3d pointer0, Point3d pointer1, Point3d pointer2, Point3d pointer3) : base("SOLID")
    {
        datos.AddRange([Pt(10, pointer0), Pt(11, pointer1), Pt(12, pointer2), Pt(13, pointer3)]);
    }

    internal Solid()
    {
    }

    public Point3d GetPointAt(short index)
    {
        // Index 2 reads code 12; an index outside 0–3 throws before anything is read.
        return P(10 + Esquina(index));
    }

    public void SetPointAt(short index, Point3d value)
    {
        Poner(10 + Esquina(index), value);
    }

    /// <summary>
    /// Returns 0 to 3 unchanged. Any other value, such as -1 or 4, throws InvalidIndex, so callers
    /// that add 10 only ever reach codes 10–13.
    /// </summary>
    internal static int Esquina(short i) => i is < 0 or > 3
        ? throw new Exception(ErrorStatus.InvalidIndex)
        : i;

    public double Thickness
    {
        get => R(39);
        set => Poner(39, value);
    }
}

public class Face : Entity
{
    public Face(Point3d vertex0, Point3d vertex1, Point3d vertex2, Point3d vertex3, bool edge0visibility, bool edge1visibility, bool edge2visibility, bool edge3visibility) : base("3DFACE")
    {
        // A set bit marks a hidden edge: 1 for edge 0, 2 for edge 1, 4 for edge 2, 8 for edge 3.
        // For example, hiding edges 0 and 2 gives 1|4 = 5.
        int invisibles = (edge0visibility ? 0 : 1) | (edge1visibility ? 0 : 2) | (edge2visibility ? 0 : 4) |
                         (edge3visibility ? 0 : 8);

        datos.AddRange([Pt(10, vertex0), Pt(11, vertex1), Pt(12, vertex2), Pt(13, vertex3),
            new DottedPair(70, invisibles)]);
    }

    internal Face()
    {
    }

    public Point3d GetVertexAt(short index) => P(10 + Solid.Esquina(index));

    public void SetVertexAt(short index, Point3d point) => Poner(10 + Solid.Esquina(index), point);

    /// <summary>
    /// An edge is visible when bit 1&lt;&lt;index is clear. With code 70 equal to 8, index 3
    /// returns false.
    /// </summary>
    public bool IsEdgeVisibleAt(short index) => (I(70) & (1 << Solid.Esquina(index))) == 0;

    /// <summary>
    /// Clears only this edge's bit, so the other edges keep their state; MakeEdgeInvisibleAt below
    /// sets the same bit.
    /// </summary>
    public void MakeEdgeVisibleAt(short index) => Poner(70, I(70) & ~(1 << Solid.Esquina(index)));

    public void MakeEdgeInvisibleAt(short index) => Poner(70, I(70) | (1 << Solid.Esquina(index)));
}

/// <summary>
/// Sólido 3D. La primitiva (forma y medidas) se guarda en los datos y se
/// crea al añadir la entidad; crearla sobre un sólido ya existente no está
/// implementado (<c>NotImplementedYet</c>).
/// </summary>
public class Solid3d : Entity
{
    public Solid3d() : base("3DSOLID")
    {
    }

    /// <summary>
    /// Works only before the entity has an id; reshaping a solid already in the database throws
    /// NotImplementedYet.
    /// </summary>
    private void Primitiva(string forma, int positivos, params double[] v)
    {
        if (!id.IsNull)
        {
            throw new Exception(ErrorStatus.NotImplementedYet, "Solid3d.Create " + forma);
        }

        // The first positivos values must be greater than zero and the rest at least zero. The
        // negated comparisons also reject NaN. For example, CreateFrustum(5, 2, 2, 0) passes
        // because only the first three values must be positive.
        if (v.Take(positivos).Any(x => !(x > 0)) || v.Any(x => !(x >= 0)))
        {
            throw new Exception(ErrorStatus.InvalidInput, forma);
        }

        // Drops any earlier code 1 and codes 40–43, so a second Create call replaces the primitive
        // instead of stacking pairs.
        datos.RemoveAll(x => x is DottedPair { Car: int c } && (c == 1 || c is >= 40 and <= 43));
        datos.Add(new DottedPair(1, forma));
        // Sizes are stored in argument order from code 40. For example, the frustum above yields
        // 40=5, 41=2, 42=2 and 43=0.
        for (int i = 0; i < v.Length; i++)
        {
            datos.Add(new DottedPair(40 + i, v[i]));
        }
    }

    /// <summary>Equivalente a AutoCAD <c>Solid3d.CreateBox</c> (un borde de 0 no es válido).</summary>
    public void CreateBox(double xLen, double yLen, double zLen)
    {
        Primitiva("BOX", 3, xLen, yLen, zLen);
    }

    /// <summary>Equivalente a AutoCAD <c>Solid3d.CreateSphere</c>.</summary>
    public void CreateSphere(double radius)
    {
        Primitiva("SPHERE", 1, radius);
    }

    /// <param name="topXRadius">Radio de la cara superior (0 para cono completo).</param>
    public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
    {
        Primitiva("FRUSTUM", 3, height, xRadius, yRadius, topXRadius);
    }

    public void CreateWedge(double xLen, double yLen, double zLen)
    {
        Primitiva("WEDGE", 3, xLen, yLen, zLen);
    }

    /// <param name="majorRadius">Del centro del tubo al centro del toro; <paramref name="minorRadius"/> el del tubo.</param>
    public void CreateTorus(double majorRadius, double minorRadius)
    {
        Primitiva("TORUS", 2, majorRadius, minorRadius);
    }

    /// <summary>
    /// Reads 0 until the entity is added, because there is no host object to query before then.
    /// </summary>
    public double Volume => id.IsNull ? 0.0 : L.D(L.Call("vlax-get", Vla(), "Volume"));

    internal override void AntesDeAnadir()
    {
        // A missing code 1 means no Create method was called, so the add is stopped before
        // anything reaches the host.
        if (G(1) == null)
        {
            throw new Exception(ErrorStatus.InvalidInput, "Solid3d sin primitiva");
        }
    }
}
