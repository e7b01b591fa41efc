/*
 * Keeps an LWPOLYLINE's vertices only as tagged entries in the shared datos list and rebuilds a
 * typed vertex list on every read. Each read goes through Vs, which parses point, width, bulge and
 * id codes into Vt records. Each edit takes that list, changes one vertex or all of them, and
 * hands it to Fijar, which replaces the old vertex entries with freshly written ones in the same
 * place. Segment queries count segments with Tramos and pair each vertex with the next one,
 * wrapping around on closed polylines. A nonzero bulge is turned into the arc's centre, radius and
 * angles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SysMath = System.Math;

namespace EvvoNia.DatabaseServices;

/// <summary>
/// Polilínea ligera 2D (<c>LWPOLYLINE</c>). Los vértices con su abultamiento, grosores inicial
/// y final se leen del bloque de datos: una polilínea abierta de n vértices tiene n-1 tramos;
/// una cerrada, n. El tramo i conecta el vértice i con el siguiente (el último, con el primero).
/// </summary>
public class Polyline : Curve
{
    public Polyline() : base("LWPOLYLINE")
    {
    }

    /// <summary>
    /// A count of zero or less leaves the entity with no vertex data. A positive count writes that
    /// many vertices at the origin, with zero widths and bulge, after the code 90 count.
    /// </summary>
    public Polyline(int vertices) : this()
    {
        if (vertices > 0)
        {
            Fijar(Enumerable.Repeat(new Vt(), vertices).ToList());
        }
    }

    /// <summary>
    /// One vertex as parsed from the data: coordinates, start and end width, bulge and the code 91
    /// value. Each field is zero when its code is absent.
    /// </summary>
    readonly record struct Vt(double X, double Y, double Sw, double Ew, double B, int Id);

    /// <summary>
    /// Marks every entry that Fijar owns and removes: dotted pairs with codes 40, 41, 42, 90 or 91,
    /// and point arrays tagged 10. Code 43 and all other entries are left untouched.
    /// </summary>
    static bool EsVertice(object x)
    {
        EvvoNia.Runtime.DottedPair? p = x as EvvoNia.Runtime.DottedPair;
        if (p != null && p.Car is int i && (i == 40 || i == 41 || i == 42 || i == 90 || i == 91))
        {
            return true;
        }

        return x is object[] a && a.Length > 0 && a[0] is int j && j == 10;
    }

    /// <summary>
    /// Vertices en orden, cada uno con su abultamiento, grosores e identificador (código 91). Los
    /// códigos 40/41/42/91 que no siguen a ningún vértice se ignoran.
    /// </summary>
    List<Vt> Vs()
    {
        List<Vt> lista = new List<Vt>();
        foreach (object x in datos)
        {
            // A code 10 array that carries at least X and Y opens a new vertex. Shorter arrays are
            // not read as vertices.
            if (x is object[] pt && pt.Length > 2 && pt[0] is int t0 && t0 == 10)
            {
                lista.Add(new Vt { X = L.D(pt[1]), Y = L.D(pt[2]) });
                continue;
            }

            // A later code overwrites the most recent vertex, so a second 42 after the same point
            // replaces the first one. A 91 whose value is not an int reads as 0.
            if (lista.Count > 0 && x is EvvoNia.Runtime.DottedPair p && p.Car is int c && (c == 40 || c == 41 || c == 42 || c == 91))
            {
                int ultimo = lista.Count - 1;
                Vt v = lista[^1];
                // The struct is copied with one field changed and then stored back, because an
                // element of a List of a struct type cannot be modified in place.
                lista[ultimo] = p.Car switch
                {
                    40 => v with { Sw = L.D(p.Cdr) },
                    41 => v with { Ew = L.D(p.Cdr) },
                    42 => v with { B = L.D(p.Cdr) },
                    _ => v with { Id = p.Cdr is int id ? id : 0 },
                };
            }
        }

        return lista;
    }

    /// <summary>
    /// Vuelve a escribir los vértices, con su número (código 90) y sus códigos 40/41/42/91, en el
    /// lugar de los anteriores o, si no los hay, antes de la normal; el resto de los datos se
    /// conserva. En una polilínea cerrada no se repite el primer vértice.
    /// </summary>
    void Fijar(List<Vt> vs)
    {
        AssertWriteEnabled();
        // Los vértices nuevos van donde estaban los anteriores o, si no hay ninguno, delante de la normal.
        int insercion = datos.FindIndex(EsVertice);
        if (insercion < 0)
        {
            insercion = datos.FindIndex(x => x is object[] pt && pt.Length > 0 && pt[0] is int t && t == 210);
        }

        if (insercion < 0)
        {
            insercion = datos.Count;
        }

        // The insertion index is taken before removal. No vertex entry lies before the first one
        // found, so removing them never shifts that index; in the normal-vector fallback there is
        // nothing to remove.
        datos.RemoveAll(EsVertice);
        // The count goes first and is recomputed from the list, so an outdated 90 never survives
        // an edit.
        List<object> nuevos = new List<object> { new EvvoNia.Runtime.DottedPair(90, vs.Count) };
        foreach (Vt v in vs)
        {
            nuevos.Add(new object[] { 10, v.X, v.Y });
            // Zero widths, bulges and ids are not written. Vs reads a missing code as zero, so
            // reading the data back gives the same values.
            if (v.Sw != 0)
            {
                nuevos.Add(new EvvoNia.Runtime.DottedPair(40, v.Sw));
            }

            if (v.Ew != 0)
            {
                nuevos.Add(new EvvoNia.Runtime.DottedPair(41, v.Ew));
            }

            if (v.B != 0)
            {
                nuevos.Add(new EvvoNia.Runtime.DottedPair(42, v.B));
            }

            if (v.Id != 0)
            {
                nuevos.Add(new EvvoNia.Runtime.DottedPair(91, v.Id));
            }
        }

        datos.InsertRange(insercion, nuevos);
        Escribir();
    }

    /// <summary>
    /// Accepts 0 to n-1. Here n is the vertex count, or in Tramo the segment count, and quien names
    /// the caller in the exception.
    /// </summary>
    static void Comprobar(int index, int n, string quien)
    {
        if (index < 0 || index >= n)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidIndex, quien);
        }
    }

    Vt En(int index, string quien)
    {
        List<Vt> vs = Vs();
        Comprobar(index, vs.Count, quien);
        return vs[index];
    }

    /// <summary>
    /// Returns the whole list with one vertex replaced, ready for Fijar. Every setter rewrites all
    /// the vertices rather than patching a single entry.
    /// </summary>
    List<Vt> Con(int index, string quien, Func<Vt, Vt> f)
    {
        List<Vt> vs = Vs();
        Comprobar(index, vs.Count, quien);
        vs[index] = f(vs[index]);
        return vs;
    }

    /// <summary>Número de tramos: n-1 en una polilínea abierta de n vértices, n en una cerrada.</summary>
    int Tramos(List<Vt> vs) => vs.Count < 2 ? 0 : Closed ? vs.Count : vs.Count - 1;

    /// <summary>
    /// Every 3D result passes through here, so changing Normal or Elevation moves all returned
    /// points without touching the stored X and Y.
    /// </summary>
    Geometry.Point3d P3(Vt v) => new Geometry.Point2d(v.X, v.Y).Convert3d(Normal, Elevation);

    /// <summary>Parámetros del arco del tramo <c>a-b</c>: su centro, radio y los ángulos inicial y abarcado.</summary>
    static (double Cx, double Cy, double R, double A1, double Barrido) Circ(Vt a, Vt b)
    {
        // A bulge is the tangent of a quarter of the included angle, so the sweep is four times
        // its arctangent. A positive sweep runs counterclockwise from a to b.
        double barrido = 4d * SysMath.Atan(a.B);
        // The centre lies on the chord's perpendicular bisector, offset by (1-B²)/(4B) times the
        // chord vector turned a quarter left, so B must be nonzero; every caller ensures this.
        // Example: a=(0,0), b=(2,0), B=1 gives sweep π, offset 0, centre (1,0), radius 1 and start
        // angle π.
        double cociente = (1d - a.B * a.B) / (4d * a.B);
        double cx = (a.X + b.X) / 2d - (b.Y - a.Y) * cociente;
        double cy = (a.Y + b.Y) / 2d + (b.X - a.X) * cociente;
        return (cx, cy, SysMath.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy)), SysMath.Atan2(a.Y - cy, a.X - cx), barrido);
    }

    /// <summary>
    /// Two vertices closer than 1e-12 in both X and Y count as the same point, which makes their
    /// segment Coincident.
    /// </summary>
    static bool Coincide(Vt a, Vt b)
        => SysMath.Abs(a.X - b.X) < 1e-12 && SysMath.Abs(a.Y - b.Y) < 1e-12;

    (Vt A, Vt B) Tramo(int index)
    {
        List<Vt> vs = Vs();
        // The index is checked against the segment count, so the last vertex of an open polyline
        // opens no segment. The modulo closes the ring: segment 3 of a closed four-vertex polyline
        // ends at vertex 0.
        Comprobar(index, Tramos(vs), "Polyline");
        return (vs[index], vs[(index + 1) % vs.Count]);
    }

    /// <summary>Punto medio del arco del tramo <c>a-b</c>.</summary>
    static Geometry.Point2d Medio(Vt a, Vt b)
    {
        (double cx, double cy, double r, double a1, double barrido) = Circ(a, b);
        // The midpoint lies half the sweep past the start angle. In the Circ example that is angle
        // 3π/2, the point (1,-1), below the chord as a positive bulge requires.
        return new Geometry.Point2d(cx + r * SysMath.Cos(a1 + barrido / 2d), cy + r * SysMath.Sin(a1 + barrido / 2d));
    }

    /// <summary>Número de vértices de la polilínea.</summary>
    public int NumberOfVertices => Vs().Count;

    /// <summary>Inserta un vértice en la posición indicada.</summary>
    public void AddVertexAt(int index, Geometry.Point2d pt, double bulge, double startWidth, double endWidth)
    {
        List<Vt> vs = Vs();
        // Unlike the other index checks, this one allows Count itself, so index 3 on three
        // vertices appends at the end.
        if (index < 0 || index > vs.Count)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidIndex, "Polyline.AddVertexAt");
        }

        // The bulge of the new vertex shapes the segment that leaves it. Its id stays at zero and
        // is therefore not written.
        vs.Insert(index, new Vt { X = pt.X, Y = pt.Y, Sw = startWidth, Ew = endWidth, B = bulge });
        Fijar(vs);
    }

    /// <summary>Elimina el vértice indicado.</summary>
    public void RemoveVertexAt(int index)
    {
        List<Vt> vs = Vs();
        Comprobar(index, vs.Count, "Polyline.RemoveVertexAt");
        vs.RemoveAt(index);
        Fijar(vs);
    }

    /// <summary>Vértice en el plano XY, sin elevación.</summary>
    public Geometry.Point2d GetPoint2dAt(int index)
    {
        Vt v = En(index, "Polyline.GetPoint2dAt");
        return new Geometry.Point2d(v.X, v.Y);
    }

    /// <summary>Vértice en tres dimensiones, con la elevación de la polilínea.</summary>
    public Geometry.Point3d GetPoint3dAt(int index) => P3(En(index, "Polyline.GetPoint3dAt"));

    public void SetPointAt(int index, Geometry.Point2d value)
    {
        // Only X and Y change; the vertex's bulge, widths and id are kept.
        Fijar(Con(index, "Polyline.SetPointAt", v => v with { X = value.X, Y = value.Y }));
    }

    /// <summary>Abultamiento del vértice <paramref name="index"/> (código 42); cero en los tramos rectos.</summary>
    public double GetBulgeAt(int index) => En(index, "Polyline.GetBulgeAt").B;

    public void SetBulgeAt(int index, double bulge)
    {
        Fijar(Con(index, "Polyline.SetBulgeAt", v => v with { B = bulge }));
    }

    public double GetStartWidthAt(int index) => En(index, "Polyline.GetStartWidthAt").Sw;

    public double GetEndWidthAt(int index) => En(index, "Polyline.GetEndWidthAt").Ew;

    public void SetStartWidthAt(int index, double value)
    {
        Fijar(Con(index, "Polyline.SetStartWidthAt", v => v with { Sw = value }));
    }

    public void SetEndWidthAt(int index, double value)
    {
        Fijar(Con(index, "Polyline.SetEndWidthAt", v => v with { Ew = value }));
    }

    /// <summary>
    /// True si la polilínea está cerrada (code 70, bit 0). Una polilínea cerrada tiene tantos
    /// tramos como vértices: el último va del último vértice al primero.
    /// </summary>
    public bool Closed
    {
        get => (I(70) & 1) != 0;
        set => Poner(70, value ? I(70) | 1 : I(70) & ~1);
    }

    /// <summary>Grosor constante (code 43); al fijarlo, todos los vértices toman ese grosor inicial y final.</summary>
    public double ConstantWidth
    {
        get => R(43);
        set
        {
            // The new widths are built from the current vertices before the data changes. A value
            // of 0 clears every 40 and 41, because Fijar writes no zero widths.
            List<Vt> vs = Vs().ConvertAll(v => v with { Sw = value, Ew = value });
            AssertWriteEnabled();
            // Code 43 is not a vertex code, so it survives Fijar's removal. When it is absent, it
            // is appended at the end of the data.
            int i43 = Indice(43);
            if (i43 >= 0)
            {
                datos[i43] = new EvvoNia.Runtime.DottedPair(43, value);
            }
            else
            {
                datos.Add(new EvvoNia.Runtime.DottedPair(43, value));
            }

            Fijar(vs);
        }
    }

    /// <summary>Elevación del plano de la polilínea (code 38).</summary>
    public double Elevation
    {
        get => R(38);
        set => Poner(38, value);
    }

    /// <summary>Normal del plano de la polilínea (code 210); por defecto, el eje Z.</summary>
    public Geometry.Vector3d Normal
    {
        get => V(210, Geometry.Vector3d.ZAxis);
        set => Poner(210, value);
    }

    /// <summary>Grosor de la polilínea, que la extruye en el sentido de su normal.</summary>
    public double Thickness
    {
        get => R(39);
        set => Poner(39, value);
    }

    /// <summary>True si el patrón de trazo se genera en cada vértice y no solo por tramos.</summary>
    public bool Plinegen
    {
        get => (I(70) & 128) != 0;
        set => Poner(70, value ? I(70) | 128 : I(70) & ~128);
    }

    /// <summary>
    /// Longitud: los tramos rectos por su longitud y los arcos por la del arco que resulta del
    /// abultamiento en la proyección XY.
    /// </summary>
    public double Length
    {
        get
        {
            List<Vt> vs = Vs();
            double total = 0;
            // The loop runs over segments, not vertices. A closed polyline therefore adds its
            // closing segment, and fewer than two vertices give 0.
            for (int i = 0; i < Tramos(vs); i++)
            {
                Vt a = vs[i];
                Vt b = vs[(i + 1) % vs.Count];
                double cuerda = SysMath.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
                // Straight and zero-length segments add their chord length, and arcs add |sweep|
                // times the radius. Example: from (0,0) to (2,0) with bulge 1 adds π·1 ≈ 3.1416
                // instead of 2.
                total += a.B == 0 || cuerda == 0 ? cuerda : SysMath.Abs(Circ(a, b).Barrido) * Circ(a, b).R;
            }

            return total;
        }
    }

    /// <summary>True si alguno de los tramos es un arco, es decir, tiene abultamiento.</summary>
    public bool HasBulges => Vs().Any(v => v.B != 0);

    /// <summary>True si todos los tramos son rectos.</summary>
    public bool IsOnlyLines => !HasBulges;

    /// <summary>Clase del tramo <paramref name="index"/>: coincidente, recto o arco.</summary>
    public SegmentType GetSegmentType(int index)
    {
        List<Vt> vs = Vs();
        // Empty and Point are returned for any index, with no range check. From two vertices
        // upward, Tramo throws InvalidIndex for an index outside the segments.
        if (vs.Count == 0)
        {
            return SegmentType.Empty;
        }

        if (vs.Count == 1)
        {
            return SegmentType.Point;
        }

        (Vt a, Vt b) = Tramo(index);
        // Coincidence is tested first, so a zero-length segment that has a bulge is Coincident,
        // not Arc.
        return Coincide(a, b) ? SegmentType.Coincident : a.B == 0 ? SegmentType.Line : SegmentType.Arc;
    }

    /// <summary>El tramo recto del índice dado en tres dimensiones.</summary>
    public Geometry.LineSegment3d GetLineSegmentAt(int index)
    {
        // Any kind other than Line, including Empty, Point and Coincident, throws InvalidInput. A
        // bad index throws InvalidIndex from inside GetSegmentType.
        if (GetSegmentType(index) != SegmentType.Line)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidInput, "Polyline.GetLineSegmentAt");
        }

        (Vt a, Vt b) = Tramo(index);
        return new Geometry.LineSegment3d(P3(a), P3(b));
    }

    /// <summary>El tramo en arco del índice dado en tres dimensiones, que pasa por el punto medio del arco.</summary>
    public Geometry.CircularArc3d GetArcSegmentAt(int index)
    {
        if (GetSegmentType(index) != SegmentType.Arc)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidInput, "Polyline.GetArcSegmentAt");
        }

        (Vt a, Vt b) = Tramo(index);
        Geometry.Point2d medio = Medio(a, b);
        // The arc midpoint is wrapped in a zero-bulge vertex only so that P3 can lift it onto the
        // same plane as the two ends.
        return new Geometry.CircularArc3d(P3(a), P3(new Vt { X = medio.X, Y = medio.Y }), P3(b));
    }

    /// <summary>El tramo recto del índice dado sobre el plano.</summary>
    public Geometry.LineSegment2d GetLineSegment2dAt(int index)
    {
        if (GetSegmentType(index) != SegmentType.Line)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidInput, "Polyline.GetLineSegment2dAt");
        }

        (Vt a, Vt b) = Tramo(index);
        return new Geometry.LineSegment2d(new Geometry.Point2d(a.X, a.Y), new Geometry.Point2d(b.X, b.Y));
    }

    /// <summary>El tramo en arco del índice dado sobre el plano, que pasa por el punto medio del arco.</summary>
    public Geometry.CircularArc2d GetArcSegment2dAt(int index)
    {
        if (GetSegmentType(index) != SegmentType.Arc)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidInput, "Polyline.GetArcSegment2dAt");
        }

        (Vt a, Vt b) = Tramo(index);
        return new Geometry.CircularArc2d(new Geometry.Point2d(a.X, a.Y), Medio(a, b), new Geometry.Point2d(b.X, b.Y));
    }

    /// <summary>
    /// Throws InvalidIndex when there are no vertices.
    /// </summary>
    public override Geometry.Point3d StartPoint => GetPoint3dAt(0);

    /// <summary>
    /// A closed polyline ends where it starts, at vertex 0; an open one ends at its last vertex.
    /// </summary>
    public override Geometry.Point3d EndPoint => GetPoint3dAt(Closed ? 0 : NumberOfVertices - 1);

    public override double StartParam => 0;

    /// <summary>
    /// Parameters run from 0 to the segment count: 3 for an open four-vertex polyline and 4 once it
    /// is closed.
    /// </summary>
    public override double EndParam => Tramos(Vs());
}
