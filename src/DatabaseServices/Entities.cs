/*
 * Wraps an attribute, an attribute definition, a hatch and several dimensions as ordered lists of
 * group-code entries held in `datos`. These lists are read through inherited helpers such as S, I,
 * R, P and V and changed through Poner and PonerVarios. AttributeCollection walks the host's
 * entity chain after an insert with "entnext" and "entget" through the L bridge. AppendAttribute
 * sends an attribute's list to a host function and then rebinds the object to the entity that
 * comes back. Hatch splits its list into general data, boundary-loop entries and a trailing part,
 * and rebuilds the list whenever loops change. Each dimension class passes its own type to the
 * base constructor and adds its own points.
 */
using System;
using System.Linq;
using EvvoNia.Geometry;

namespace EvvoNia.DatabaseServices;

/// <summary>Colección de atributos de un INSERT (entidades ATTRIB).</summary>
public sealed class AttributeCollection : System.Collections.IEnumerable
{
    /// <summary>
    /// The insert whose following entities are scanned; while its id is null the collection is
    /// empty and appending throws.
    /// </summary>
    private readonly BlockReference ins;
    internal AttributeCollection(BlockReference b) => ins = b;

    /// <summary>
    /// Rebuilds the list on every call by fetching entities after the insert one at a time, so
    /// Count, the indexer and enumeration each pay for a full scan. The walk ends when entnext
    /// returns something other than an entity name.
    /// </summary>
    private List<ObjectId> Ids()
    {
        var r = new List<ObjectId>();
        // An insert not yet in the drawing has no following entities, so an empty list is returned
        // without calling the host.
        if (ins.id.IsNull) return r;
        object e = L.Call("entnext", ins.id.Lisp());
        while (e is EvvoNia.Runtime.EntityName name)
        {
            var datos = new List<object>();
            datos.AddRange(L.Lista(L.Call("entget", name)));
            // Only a contiguous run of ATTRIB entities right after the insert is collected; the
            // first entity of any other type ends the scan.
            if ((DBObject.Codigo(datos, 0) as string) != "ATTRIB") break;
            r.Add(ObjectId.De(name.Handle));
            e = L.Call("entnext", name);
        }
        return r;
    }
    public int Count => Ids().Count;
    /// <summary>
    /// An index outside the scanned run throws the List indexer's ArgumentOutOfRangeException.
    /// </summary>
    public ObjectId this[int index] => Ids()[index];

    public ObjectId AppendAttribute(AttributeReference attributeToAdd)
    {
        // Requires the insert to be in the drawing and open for write before anything is sent to
        // the host.
        if (ins.id.IsNull) throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.NotInDatabase);
        ins.AssertWriteEnabled();
        // Lets the attribute apply its own last-moment defaults to its list before the list is
        // sent.
        attributeToAdd.AntesDeAnadir();
        EvvoNia.Runtime.EntityName nuevo;
        // The host function receives the insert's name followed by every entry of the attribute's
        // list as separate arguments; any result other than an entity name counts as failure.
        if (L.Call(
                "net--atributo", ins.id.Lisp(), attributeToAdd.datos.ToArray()
            ) is EvvoNia.Runtime.EntityName name)
            nuevo = name;
        else
            throw new EvvoNia.Runtime.Exception(
                EvvoNia.Runtime.ErrorStatus.InvalidInput, "AppendAttribute");
        // Binding to the new entity's handle and reloading makes later property reads return what
        // the host actually stored, not the local list that was sent.
        attributeToAdd.id = ObjectId.De(nuevo.Handle);
        attributeToAdd.Recargar();
        return attributeToAdd.id;
    }

    public System.Collections.IEnumerator GetEnumerator()
        => Ids().GetEnumerator();
}

/// <summary>Entidad de atributo (ATTRIB).</summary>
public class AttributeReference : DBText
{
    public AttributeReference() : base("ATTRIB")
    {
        // Seeds an empty tag entry under code 2 so the Tag getter and setter have an entry to
        // target.
        datos.Add(
            new EvvoNia.Runtime.DottedPair(2, ""));
    }
    public AttributeReference(
        Point3d position, string text, string tag, ObjectId style) : this()
    {
        Position = position;
        TextString = text;
        Tag = tag;
        // A null style id leaves whatever style the base text constructor set.
        if (!style.IsNull) TextStyleId = style;
    }
    private protected override int CodigoVertical => 74;

    public string Tag
    {
        get => S(2, "");
        // Tags are stored upper-cased, so setting "part_no" reads back as "PART_NO"; a null value
        // throws NullReferenceException.
        set => Poner(2, value.ToUpperInvariant());
    }

    public bool Invisible
    {
        get => (I(70, 0) & 1) != 0;
        // Only bit 1 of the code 70 flags changes: flags 6 with Invisible set become 7, and
        // clearing it on 7 gives 6.
        set => Poner(70, value ? I(70, 0) | 1 : I(70, 0) & ~1);
    }
    /// <summary>
    /// Bit 2 of the same flags is read-only here; constancy comes from the flags copied in
    /// SetAttributeFromBlock.
    /// </summary>
    public bool IsConstant => (I(70, 0) & 2) != 0;
    /// <summary>Atributos multilínea no soportados.</summary>
    public bool IsMTextAttribute => false;

    /// <summary>Copia geometría y texto desde una definición de atributo, aplicando la
    /// transformación del bloque insertado.</summary>
    public void SetAttributeFromBlock(
        AttributeDefinition attDef, Matrix3d blockTransform)
    {
        // The matrix's X axis carries the insert's scale and rotation. Its length scales the
        // height and its angle is added to the rotation. For an insert scaled 2 and rotated 90°,
        // the axis is (0,2,0): a height of 2.5 becomes 5, and Atan2(2,0) = π/2 is added. The width
        // factor and oblique angle are copied unscaled.
        var ejeX = blockTransform.CoordinateSystem3d.Xaxis;
        // Code 70 keeps only the low four bits, the 1, 2, 4 and 8 flags that AttributeDefinition
        // exposes. Points go through the full transform, and the tag is copied as stored without
        // passing through the Tag setter.
        PonerVarios(
            (7, attDef.TextStyleName),
            (40, attDef.Height * ejeX.Length),
            (41, attDef.WidthFactor),
            (51, attDef.Oblique),
            (72, (int)attDef.HorizontalMode),
            (74, (int)attDef.VerticalMode),
            (2, attDef.Tag),
            (1, attDef.TextString),
            (70, attDef.I(70, 0) & 0xF),
            (10, attDef.Position.TransformBy(blockTransform)),
            (11, attDef.AlignmentPoint.TransformBy(blockTransform)),
            (50, attDef.Rotation + Math.Atan2(ejeX.Y, ejeX.X)));
    }
}

/// <summary>Entidad de definición de atributo (ATTDEF).</summary>
public class AttributeDefinition : DBText
{
    public AttributeDefinition() : base("ATTDEF")
    {
        // New definitions start with an empty tag, an empty prompt and zero flags, so the getters
        // and the Bit helpers find existing entries.
        datos.AddRange(new object[] {
            new EvvoNia.Runtime.DottedPair(2, ""),
            new EvvoNia.Runtime.DottedPair(3, ""),
            new EvvoNia.Runtime.DottedPair(70, 0) });
    }
    public AttributeDefinition(
        Point3d position, string text, string tag, string prompt,
        ObjectId style) : this()
    {
        Position = position;
        TextString = text;
        Tag = tag;
        Prompt = prompt;
        if (!style.IsNull) TextStyleId = style;
    }
    private protected override int CodigoVertical => 74;

    public string Tag
    {
        get => S(2, "");
        set => Poner(2, value.ToUpperInvariant());
    }
    public string Prompt
    {
        get => S(3, "");
        set => Poner(3, value);
    }
    /// <summary>
    /// The Bit pair shares the flags in code 70: reading tests one mask, and writing ORs in or
    /// clears that mask while keeping the rest. For example, setting Preset on flags 1 gives 9.
    /// </summary>
    private bool Bit(int b) => (I(70, 0) & b) != 0;
    private void Bit(int b, bool v) => Poner(70, v ? I(70, 0) | b : I(70, 0) & ~b);
    public bool Invisible
    {
        get => Bit(1);
        set => Bit(1, value);
    }
    public bool Constant
    {
        get => Bit(2);
        set => Bit(2, value);
    }
    public bool Verifiable
    {
        get => Bit(4);
        set => Bit(4, value);
    }
    public bool Preset
    {
        get => Bit(8);
        set => Bit(8, value);
    }
    public bool LockPositionInBlock
    {
        // The position lock is a separate code 280 entry stored as 0 or 1, not a bit of code 70.
        get => I(280, 0) != 0;
        set => Poner(280, value ? 1 : 0);
    }
    /// <summary>Atributos multilínea no soportados.</summary>
    public bool IsMTextAttributeDefinition => false;
}

/// <summary>Entidad de sombreado (HATCH).</summary>
public class Hatch : Entity
{
    public Hatch() : base("HATCH")
    {
        // The order matters because Partes treats everything between the code 91 loop count and
        // the code 75 style entry as loop data. Seeding 91 before 75 lets new loops be placed
        // between them. The loop count starts at 0, and the style and pattern type both start at
        // 1.
        datos.AddRange(new object[] {
            DBObject.Pt(10, Point3d.Origin),
            new object[] { 210, 0.0, 0.0, 1.0 },
            new EvvoNia.Runtime.DottedPair(2, ""),
            new EvvoNia.Runtime.DottedPair(70, 0),
            new EvvoNia.Runtime.DottedPair(71, 0),
            new EvvoNia.Runtime.DottedPair(91, 0),
            new EvvoNia.Runtime.DottedPair(75, 1),
            new EvvoNia.Runtime.DottedPair(76, 1),
            new EvvoNia.Runtime.DottedPair(52, 0.0),
            new EvvoNia.Runtime.DottedPair(41, 1.0) });
    }

    /// <summary>Parte la lista en datos generales, definición de lazos y resto (sin las
    /// líneas del patrón).</summary>
    private (List<object> General,
             List<object> Lazos,
             List<object> Resto) Partes()
    {
        // A negative result from Indice means the entry is absent, as the checks below rely on.
        int iLazos = Indice(91, 0);
        int iPatron = Indice(75, 0);
        // Without a loop count entry, the whole list counts as general data and there are no loops
        // or tail.
        if (iLazos < 0)
            return (datos.ToList(), new List<object>(),
                    new List<object>());
        // If there is no 75 entry, the loops run to the end of the list.
        int finLazos = iPatron < 0 ? datos.Count : iPatron;
        var resto = datos.Skip(finLazos).ToList();
        // In the tail, a code 78 entry starts what the summary calls the pattern lines. That entry
        // and the run of codes 43, 44, 45, 46, 49, 53 and 79 after it are dropped, so no rebuild
        // keeps them.
        int iLineas = resto.FindIndex(x =>
            x is EvvoNia.Runtime.DottedPair dp && dp.Car is int c && c == 78);
        if (iLineas >= 0)
        {
            int finLineas = resto.FindIndex(iLineas + 1, x =>
                !(x is EvvoNia.Runtime.DottedPair dp && dp.Car is int c &&
                  (c is 43 or 44 or 45 or 46 or 49 or 53 or 79)));
            // If the run reaches the end of the list, finLineas is -1 and everything from the 78
            // entry onward is removed. For a tail of [75, 76, 52, 41, 78, 53, 43, 44, 98], entries
            // 78 through 44 are removed and 98 stays.
            resto.RemoveRange(iLineas, (finLineas < 0 ? resto.Count : finLineas) - iLineas);
        }
        // General data stops just before the 91 entry, and loop data starts just after it; the 91
        // entry itself is left out so callers can write a fresh count.
        return (datos.Take(iLazos).ToList(), datos.Skip(iLazos + 1)
            .Take(finLazos - iLazos - 1).ToList(), resto);
    }
    /// <summary>
    /// Replaces every current loop with the given entries and writes the result to the host with
    /// Escribir. Callers pass a count n that matches the loops they built.
    /// </summary>
    private void PonerLazos(List<object> lazos, int n)
    {
        AssertWriteEnabled();
        var (general, _, resto) = Partes();
        datos = new List<object>(general)
        {
            new EvvoNia.Runtime.DottedPair(91, n)
        };
        datos.AddRange(lazos);
        datos.AddRange(resto);
        Escribir();
    }
    /// <summary>
    /// Repeats the PonerLazos rebuild with the existing loops and count, so its only effect is
    /// dropping the pattern lines through Partes. It does not call Escribir itself.
    /// </summary>
    private void QuitarLineas()
    {
        AssertWriteEnabled();
        var (general, lazos, resto) = Partes();
        // With no loop count entry, datos is left untouched.
        if (Indice(91, 0) < 0) return;
        datos = new List<object>(general)
        {
            new EvvoNia.Runtime.DottedPair(91, I(91, 0))
        };
        datos.AddRange(lazos);
        datos.AddRange(resto);
    }

    /// <summary>Nombre del patrón cargado.</summary>
    public string PatternName => S(2, "");
    public HatchPatternType PatternType => (HatchPatternType)I(76, 1);

    public void SetHatchPattern(HatchPatternType patType, string patName)
    {
        // "SOLID" in any letter case sets the code 70 flag to 1, and any other name sets it to 0;
        // the name is stored in upper case. The pattern lines are removed first, so none from the
        // previous pattern remain.
        bool solid = patName.Equals("SOLID", StringComparison.OrdinalIgnoreCase);
        QuitarLineas();
        PonerVarios(
            (2, patName.ToUpperInvariant()),
            (70, solid ? 1 : 0),
            (76, (int)patType));
    }

    public double PatternScale
    {
        get => R(41, 1.0);
        // Like SetHatchPattern, this clears the stored pattern lines before writing the new scale;
        // PatternAngle below does the same for the angle.
        set { QuitarLineas(); Poner(41, value); }
    }
    /// <summary>Ángulo del patrón en radianes.</summary>
    public double PatternAngle
    {
        get => R(52, 0.0);
        set { QuitarLineas(); Poner(52, value); }
    }
    public bool IsSolidFill => I(70, 0) != 0;
    public bool Associative
    {
        get => I(71, 0) != 0;
        set => Poner(71, value ? 1 : 0);
    }
    public HatchStyle HatchStyle
    {
        get => (HatchStyle)I(75, 1);
        set => Poner(75, (int)value);
    }
    public double Elevation
    {
        get => P(10, 0).Z;
        // Writes (0, 0, value) under code 10, so any stored X and Y become zero and only Z carries
        // meaning.
        set => Poner(10, new Point3d(0, 0, value));
    }
    public Vector3d Normal
    {
        get => V(210, Vector3d.ZAxis);
        set => Poner(210, value);
    }
    public int NumberOfLoops => I(91, 0);

    /// <summary>Área calculada por AutoCAD de la hatch.</summary>
    public double Area => id.IsNull ? 0.0 : L.D(L.Call("vlax-get", Vla(), "Area"), 0.0);

    /// <summary>
    /// Builds a polyline loop. Bit 2 is forced on in the loop type, code 72 records whether bulges
    /// are present, code 73 is 1 and code 93 holds the vertex count. Each vertex is a code 10
    /// entry, optionally followed by a code 42 bulge, and code 97 = 0 closes the loop with no
    /// source objects.
    /// </summary>
    public void AppendLoop(
        HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
    {
        var lazos = Partes().Lazos;
        int n = vertices.Count;
        // A final point that repeats the first within the global tolerance is dropped; a square
        // given as 5 points with the last equal to the first is stored with 4.
        if (n > 1 && vertices[0].GetDistanceTo(vertices[n - 1]) < Tolerance.Global.EqualPoint)
            n--;
        // Bulges are written only if one of the first n is nonzero; missing entries past the end
        // of the collection become 0. With 4 vertices and bulges [0, 0.5], the stored bulges are
        // 0, 0.5, 0, 0.
        bool conBultos = bulges.Take(n).Any(b => b != 0);
        lazos.AddRange(new object[] {
            new EvvoNia.Runtime.DottedPair(92, (int)loopType | 2),
            new EvvoNia.Runtime.DottedPair(72, conBultos ? 1 : 0),
            new EvvoNia.Runtime.DottedPair(73, 1),
            new EvvoNia.Runtime.DottedPair(93, n) });
        for (int i = 0; i < n; i++)
        {
            lazos.Add(new object[] { 10, vertices[i].X, vertices[i].Y });
            if (conBultos)
                lazos.Add(new EvvoNia.Runtime.DottedPair(42, i < bulges.Count ? bulges[i] : 0.0));
        }
        lazos.Add(new EvvoNia.Runtime.DottedPair(97, 0));
        // The new count is the current loop count plus one; the existing loops stay in front of
        // the new one.
        PonerLazos(lazos, NumberOfLoops + 1);
    }

    /// <summary>
    /// Builds a loop from existing drawing entities by reading each one's data with entget.
    /// </summary>
    public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjectIds)
    {
        var lazos = Partes().Lazos;
        var objetos = dbObjectIds.Cast<ObjectId>()
            .Select(i => (i, datos: L.Lista(L.Call("entget", i.Lisp())).ToList()))
            .ToList();
        // Caso común: un único contorno polilínea cerrado. Se trata igual que los lazos
        // creados por AppendLoop, guardando todos los vértices (y bultos) como puntos.
        if (objetos.Count == 1 && DBObject.Codigo(objetos[0].datos, 0) as string == "LWPOLYLINE")
        {
            // Each code 10 list entry adds a vertex with zero bulge, and a code 42 pair sets the
            // bulge of the most recent vertex. A bulge that appears before any vertex is ignored.
            // No closing-point check is made here.
            var vertices = new List<(double x, double y, double bulge)>();
            foreach (var o in objetos[0].datos)
            {
                if (o is object[] v && v.Length >= 3 && v[0] is int code && code == 10)
                    vertices.Add((L.D(v[1], 0), L.D(v[2], 0), 0));
                else if (o is EvvoNia.Runtime.DottedPair dp && dp.Car is int c && c == 42 && vertices.Count > 0)
                    vertices[^1] = (vertices[^1].x, vertices[^1].y, L.D(dp.Cdr, 0));
            }
            bool conBultos = vertices.Any(v => v.bulge != 0);
            lazos.AddRange(new object[] {
                new EvvoNia.Runtime.DottedPair(92, (int)loopType | 2),
                new EvvoNia.Runtime.DottedPair(72, conBultos ? 1 : 0),
                new EvvoNia.Runtime.DottedPair(73, 1),
                new EvvoNia.Runtime.DottedPair(93, vertices.Count) });
            foreach (var v in vertices)
            {
                lazos.Add(new object[] { 10, v.x, v.y });
                if (conBultos) lazos.Add(new EvvoNia.Runtime.DottedPair(42, v.bulge));
            }
        }
        else
        {
        // Edge loop: bit 2 is cleared in the loop type, and code 93 counts entities, since each
        // entity adds exactly one edge.
        lazos.AddRange(new object[] {
            new EvvoNia.Runtime.DottedPair(92, (int)loopType & ~2),
            new EvvoNia.Runtime.DottedPair(93, objetos.Count) });
        foreach (var (_, datos) in objetos)
        {
            // The edge start is the entity's code 10 when it is a Point3d and the origin
            // otherwise; only X and Y are stored.
            var origen = DBObject.Codigo(datos, 10) is Point3d p0 ? p0 : Point3d.Origin;
            // Writes an arc edge of type 2: the center, the radius from code 40 (0 if absent), the
            // start and end angles, and code 73 = 1.
            void poner(double ang1, double ang2) => lazos.AddRange(new object[] {
                new EvvoNia.Runtime.DottedPair(72, 2),
                new object[] { 10, origen.X, origen.Y },
                new EvvoNia.Runtime.DottedPair(40, L.D(DBObject.Codigo(datos, 40), 0.0)),
                new EvvoNia.Runtime.DottedPair(50, ang1),
                new EvvoNia.Runtime.DottedPair(51, ang2),
                new EvvoNia.Runtime.DottedPair(73, 1) });
            switch (DBObject.Codigo(datos, 0) as string)
            {
                case "LINE":
                    // A line becomes a type 1 edge from code 10 to code 11; if the end is missing,
                    // the edge has zero length at the start point.
                    var destino = DBObject.Codigo(datos, 11) is Point3d p1 ? p1 : origen;
                    lazos.AddRange(new object[] {
                        new EvvoNia.Runtime.DottedPair(72, 1),
                        new object[] { 10, origen.X, origen.Y },
                        new object[] { 11, destino.X, destino.Y } });
                    break;
                case "CIRCLE":
                    // A circle is stored as a full arc from 0 to 2π.
                    poner(0.0, Math.PI * 2);
                    break;
                case "ARC":
                    poner(L.D(DBObject.Codigo(datos, 50), 0.0),
                          L.D(DBObject.Codigo(datos, 51), 0.0));
                    break;
                // Any other entity type throws, naming the type. The loop entries built so far are
                // discarded because PonerLazos is never reached, so the hatch is unchanged.
                default:
                    throw new EvvoNia.Runtime.Exception(
                        EvvoNia.Runtime.ErrorStatus.NotYetImplemented,
                        "Hatch.AppendLoop " + DBObject.Codigo(datos, 0));
            }
        }
        }

        // Source links are added only if Associative (code 71) is already set when this runs. In
        // that case each entity gets a code 330 reference and code 97 holds their count; otherwise
        // code 97 is 0.
        var asociadas = Associative
            ? objetos.Select(o => (object)new EvvoNia.Runtime.DottedPair(330, o.i.Lisp())).ToList()
            : new List<object>();
        lazos.Add(new EvvoNia.Runtime.DottedPair(97, asociadas.Count));
        lazos.AddRange(asociadas);
        PonerLazos(lazos, NumberOfLoops + 1);
    }

    /// <summary>
    /// Loops are found by their code 92 entries, and a loop spans from its 92 entry up to the next
    /// one or to the end of the loop data. With 92 entries at 0, 14 and 30, index 1 removes entries
    /// 14 through 29.
    /// </summary>
    public void RemoveLoopAt(int loopIndex)
    {
        var lazos = Partes().Lazos;
        var posiciones = lazos.Select((x, i) => (x, i))
            .Where(t => t.x is EvvoNia.Runtime.DottedPair dp && dp.Car is int c && c == 92)
            .Select(t => t.i).ToList();
        if (loopIndex < 0 || loopIndex >= posiciones.Count)
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidIndex);
        int fin = loopIndex + 1 < posiciones.Count ? posiciones[loopIndex + 1] : lazos.Count;
        lazos.RemoveRange(posiciones[loopIndex], fin - posiciones[loopIndex]);
        // The new count comes from the 92 entries actually found, not from the stored code 91
        // value.
        PonerLazos(lazos, posiciones.Count - 1);
    }

    public void EvaluateHatch(bool underEstimateNumLines)
    {
        // Generación interna de trazos no portada; el ensamblado del sombreado lo
        // realiza AutoCAD.
    }

    /// <summary>
    /// Just before being added to the drawing, a hatch with no pattern name becomes a solid fill.
    /// </summary>
    internal override void AntesDeAnadir()
    {
        if (S(2, "").Length == 0)
        {
            PonerVarios((2, "SOLID"), (70, 1));
        }
    }
}

/// <summary>Base abstracta de las cotas.</summary>
public abstract class Dimension : Entity
{
    /// <summary>
    /// Appends the dimension type under code 70 and the text under code 1. A style name goes under
    /// code 3, resolved through the active database, only when a style id is given.
    /// </summary>
    private protected Dimension(
        int tipo, string texto, ObjectId estilo) : base("DIMENSION")
    {
        datos.AddRange(new object[] {
            new EvvoNia.Runtime.DottedPair(70, tipo),
            new EvvoNia.Runtime.DottedPair(1, texto) });
        if (!estilo.IsNull)
            datos.Add(
                new EvvoNia.Runtime.DottedPair(
                    3, Database.Activa.NombreDe(estilo)));
    }
    /// <summary>
    /// Adds no type, text or style entries; RadialDimension's internal constructor relies on it.
    /// </summary>
    private protected Dimension() { }

    public string DimensionText
    {
        get => S(1, "");
        set => Poner(1, value);
    }
    /// <summary>Valor de la medida (calculado por AutoCAD al consultar la cota).</summary>
    public double Measurement => R(42, 0.0);
    public ObjectId DimensionStyle
    {
        // The id is looked up by name on every read, and the setter stores only a name, so reading
        // the id back depends on that name resolving.
        get => DBObject.Estilo("DIMSTYLE", DimensionStyleName);
        set => Poner(
            3, Database.Activa.NombreDe(value));
    }
    public string DimensionStyleName
    {
        // If no style entry exists, the name reads as "Standard".
        get => S(3, "Standard");
        set => Poner(3, value);
    }
    public Point3d TextPosition
    {
        get => P(11, 0);
        set => Poner(11, value);
    }
    public double TextRotation
    {
        get => R(53, 0.0);
        set => Poner(53, value);
    }
    /// <summary>
    /// Bit 128 of code 70 clear means the default text position. The constructors store only 0, 1,
    /// 3 or 4 there, so new dimensions report true.
    /// </summary>
    public bool UsingDefaultTextPosition => (I(70, 0) & 128) == 0;
    public Vector3d Normal
    {
        get => V(210, Vector3d.ZAxis);
        set => Poner(210, value);
    }
    /// <summary>Bloque anónimo de la cota.</summary>
    public ObjectId DimBlockId
        => DBObject.Estilo("BLOCK", S(2, ""));

    /// <summary>Regenera el bloque de la cota; la generación geométrica interna no está
    /// portada.</summary>
    public void RecomputeDimensionBlock(bool forceUpdate)
    {
    }
}

/// <summary>Cota rotada (DIMENSION 70 = 0).</summary>
public class RotatedDimension : Dimension
{
    /// <summary>
    /// Places every point at the origin, with zero rotation, empty text and no style entry.
    /// </summary>
    public RotatedDimension() : this(
        0.0, Point3d.Origin, Point3d.Origin, Point3d.Origin, "", ObjectId.Null)
    {
    }
    public RotatedDimension(
        double rotation, Point3d line1Point, Point3d line2Point,
        Point3d dimensionLinePoint, string dimensionText,
        ObjectId dimensionStyle) : base(0, dimensionText, dimensionStyle)
    {
        // Points go under codes 13, 14 and 10 and the rotation under code 50, the same codes the
        // properties below read.
        datos.AddRange(new object[] {
            DBObject.Pt(13, line1Point),
            DBObject.Pt(14, line2Point),
            DBObject.Pt(10, dimensionLinePoint),
            new EvvoNia.Runtime.DottedPair(50, rotation) });
    }
    public Point3d XLine1Point
    {
        get => P(13, 0);
        set => Poner(13, value);
    }
    public Point3d XLine2Point
    {
        get => P(14, 0);
        set => Poner(14, value);
    }
    public Point3d DimLinePoint
    {
        get => P(10, 0);
        set => Poner(10, value);
    }
    public double Rotation
    {
        get => R(50, 0.0);
        set => Poner(50, value);
    }
    /// <summary>
    /// No constructor adds code 52, so this reads 0.0 until it is set; the same holds for
    /// AlignedDimension.Oblique.
    /// </summary>
    public double Oblique
    {
        get => R(52, 0.0);
        set => Poner(52, value);
    }
}

/// <summary>Cota alineada (DIMENSION 70 = 1).</summary>
public class AlignedDimension : Dimension
{
    /// <summary>
    /// Places every point at the origin, with empty text and no style entry.
    /// </summary>
    public AlignedDimension() : this(
        Point3d.Origin, Point3d.Origin, Point3d.Origin, "", ObjectId.Null)
    {
    }
    public AlignedDimension(
        Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint,
        string dimensionText, ObjectId dimensionStyle)
        : base(1, dimensionText, dimensionStyle)
    {
        datos.AddRange(new object[] {
            DBObject.Pt(13, line1Point),
            DBObject.Pt(14, line2Point),
            DBObject.Pt(10, dimensionLinePoint) });
    }
    public Point3d XLine1Point
    {
        get => P(13, 0);
        set => Poner(13, value);
    }
    public Point3d XLine2Point
    {
        get => P(14, 0);
        set => Poner(14, value);
    }
    public Point3d DimLinePoint
    {
        get => P(10, 0);
        set => Poner(10, value);
    }
    public double Oblique
    {
        get => R(52, 0.0);
        set => Poner(52, value);
    }
}

/// <summary>Cota radial (DIMENSION 70 = 4).</summary>
public class RadialDimension : Dimension
{
    /// <summary>
    /// Type 4, with the center under code 10, the chord point under code 15 and the leader length
    /// under code 40.
    /// </summary>
    public RadialDimension(
        Point3d center, Point3d chordPoint, double leaderLength,
        string dimensionText, ObjectId dimensionStyle)
        : base(4, dimensionText, dimensionStyle)
    {
        datos.AddRange(new object[] {
            DBObject.Pt(10, center),
            DBObject.Pt(15, chordPoint),
            new EvvoNia.Runtime.DottedPair(40, leaderLength) });
    }
    /// <summary>
    /// Instances made this way have no type, text or point entries, so every getter returns its
    /// default until entries are added.
    /// </summary>
    internal RadialDimension() { }

    public Point3d Center
    {
        get => P(10, 0);
        set => Poner(10, value);
    }
    public Point3d ChordPoint
    {
        get => P(15, 0);
        set => Poner(15, value);
    }
    public double LeaderLength
    {
        get => R(40, 0.0);
        set => Poner(40, value);
    }
}
