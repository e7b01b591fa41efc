/*
 * Base for drawing entities whose common properties, such as layer, color, linetype, weight,
 * visibility and transparency, are read and written as group codes in the object's data list.
 * Table references resolve by name through the active database. Extents, transforms and exploding
 * call the Lisp layer and need the entity to have an id; a transform on an entity without an id is
 * composed into a pending matrix instead. Explode walks the drawing after its last entity to find
 * what the command created, turns each entity into a detached C# object and deletes it from the
 * drawing.
 */
using EvvoNia.Colors;
using EvvoNia.Runtime;


namespace EvvoNia.DatabaseServices;

// Una entidad gráfica (hereda de DBObject). Cada propiedad lee/escribe su
// grupo DXF ([Poner]/[G]); las operaciones geométricas se delegan en la
// capa Lisp.
public abstract class Entity : DBObject
{
    protected Entity() { }

    // Constructor interno: las nuevas entidades creadas en el código C# llaman a este constructor
    private protected Entity(string dxf) : base(dxf) { }

    public string Layer
    {
        get => S(8, "0");
        set => Poner(8, value);
    }
    public ObjectId LayerId
    {
        get => Database.Activa.Registro("LAYER", Layer);
        set => Layer = Database.Activa.NombreDe(value);
    }
    public Colors.Color Color
    {
        // 256 es ByLayer
        get => Colors.Color.De(I(62, 256), G(420) as int?);
        set
        {
            // Group 420 is cleared first so that a color without RGB does not keep an old true
            // color; with RGB, both the index and the 420 value are written together.
            datos.RemoveAll(x => x is Runtime.DottedPair p && p.Car is int n && n == 420);
            if (value.Rgb24 is { } verdadero)
            {
                PonerVarios((62, (int)value.ColorIndex), (420, verdadero));
            }
            else
            {
                Poner(62, (int)value.ColorIndex);
            }
        }
    }
    public int ColorIndex
    {
        get => I(62, 256);
        set
        {
            // Dropping 420 makes the new index take effect, since Color reads 420 alongside 62.
            datos.RemoveAll(x => x is Runtime.DottedPair p && p.Car is int n && n == 420);
            Poner(62, value);
        }
    }
    public string Linetype
    {
        get => S(6, "ByLayer");
        set => Poner(6, value);
    }
    public ObjectId LinetypeId
    {
        get => Database.Activa.Registro("LTYPE", Linetype);
        set => Linetype = Database.Activa.NombreDe(value);
    }
    public double LinetypeScale
    {
        get => R(48, 1.0);
        set => Poner(48, value);
    }
    public LineWeight LineWeight { get => (LineWeight)I(370, (int)LineWeight.ByLayer); set => Poner(370, (int)value); }
    // Grupo DXF 60:
    // 0: Visible
    // 1: Oculto
    public bool Visible
    {
        get => I(60) == 0;
        set => Poner(60, value ? 0 : 1);
    }
    public Colors.Transparency Transparency
    {
        get
        {
            // DxfCode.Transparency
            if (G(440) is int t)
            {
                return new Colors.Transparency((byte)t);
            }
            return default;
        }
        // Example: ByAlpha with alpha 127 stores 0x0200007F, and the getter's byte cast recovers
        // 127 from the low eight bits.
        set
        {
            // Codigo DXF 440: 0x02000000 | alfa cuando la transparencia es ByAlpha; 0 en otro caso
            Poner(440, value.IsByAlpha ? 0x02000000 | value.Alpha : 0);
        }
    }
    public string Material => "ByLayer";
    // BlockId == OwnerId de la base (el bloque donde vive la entidad)
    public ObjectId BlockId => OwnerId;
    public string BlockName => !OwnerId.IsNull ? Database.Activa.NombreDe(OwnerId) : "";
    /// <summary>
    /// Throws when the entity has no id or when the Lisp call does not return exactly two points,
    /// which are taken as the minimum and maximum corners.
    /// </summary>
    public Extents3d GeometricExtents => !id.IsNull && L.Call("net--caja", id.Lisp()) is object[] a
            && a.Length == 2 && Geometry.Point3d.FromLisp(a[0]) is { } mn && Geometry.Point3d.FromLisp(a[1]) is { } mx
        ? new Extents3d(mn, mx)
        : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidExtents");

    // Aplica una transformación (Matrix3d).
    public virtual void TransformBy(Geometry.Matrix3d transform)
    {
        AssertWriteEnabled();
        if (id.IsNull) // aún no está en la base: queda pendiente
        {
            // Left-multiplying applies the new transform after the earlier pending ones: a
            // translation followed by a rotation is stored as rotation * translation.
            pendiente = pendiente is { } previa ? transform * previa : transform;
        }
        else
        {
            if (L.Call("net--transformar", id.Lisp(), transform.ToArray().Cast<object>().ToArray()) is null)
            {
                throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);
            }
            // The Lisp call changes the drawing, so the cached group data is reloaded to match it.
            Recargar();
        }
    }
    public virtual Entity GetTransformedCopy(Geometry.Matrix3d transform)
    {
        Entity copia = (Entity)Clone();
        copia.TransformBy(transform);
        return copia;
    }
    public void Highlight() { }
    public void Unhighlight() { }
    
    // Equivalente a SetDatabaseDefaults() del SDK de ObjectARX:
    // rellena de la base activa la capa si la entidad todavía no la tiene,
    // respetando lo ya definido.
    public void SetDatabaseDefaults()
    {
        SetDatabaseDefaults(Database.Activa);
    }
    public void SetDatabaseDefaults(Database db)
    {
        // Only a missing group 8 is filled; when the database has no current layer set, layer "0"
        // is used.
        if (G(8) == null)
        {
            Poner(8, db.Clayer.IsNull ? "0" : db.NombreDe(db.Clayer));
        }
    }
    // Copia las propiedades visibles (layer, color, tipo de línea, visibilidad...) de otra entidad.
    public void SetPropertiesFrom(Entity entity)
    {
        List<(int Codigo, object Valor)> props =
        [
            (8, entity.Layer), (62, entity.ColorIndex), (6, entity.Linetype),
            (48, entity.LinetypeScale), (370, (int)entity.LineWeight), (60, entity.Visible ? 0 : 1)
        ];
        // RGB is copied only when the source has a group 420.
        if (entity.G(420) is int rgb)
        {
            props.Add((420, rgb));
        }
        PonerVarios([.. props]);
    }
    // Rompe la entidad en sus componentes simples (LINE, ARC...) metiéndolas
    // en entitySet; las entidades creadas en el dibujo se borran.
    public void Explode(DBObjectCollection entitySet)
    {
        if (id.IsNull)
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.NotInDatabase);
        }
        // The last entity before the command marks where the newly created ones begin; when the
        // drawing is empty, the walk starts from its first entity.
        object prev = L.Call("entlast");
        L.Call("vlax-invoke", L.Call("vlax-ename->vla-object", id.Lisp()), "Explode");
        List<object> nuevas = [];
        object siguiente = prev == null ? L.Call("entnext") : L.Call("entnext", prev);
        while (siguiente is Runtime.EntityName n)
        {
            // All names that still return data are collected before any is deleted, so deletions
            // do not disturb the entnext walk.
            if (L.Lista(L.Call("entget", n)).Any())
            {
                nuevas.Add(n);
            }
            siguiente = L.Call("entnext", n);
        }
        foreach (object en in nuevas)
        {
            List<object> d = [.. L.Lista(L.Call("entget", en))];
            DBObject o = (DBObject)Activator.CreateInstance(
                TipoDeDxf(Codigo(d, 0, 0) as string ?? "", d), true)!;
            // Dropping groups -1, 5 and 330 (entity name, handle, owner) detaches the copy from
            // the drawing entity that is deleted next.
            o.datos = [.. d.Where(x =>
                !(x is DottedPair b && b.Car is int cc && (cc is -1 or 5 or 330)))];
            entitySet.Add(o);
            L.Call("entdel", en);
        }
    }
    internal object Vla()
    {
        return L.Call("vlax-ename->vla-object", id.Lisp());
    }
    internal virtual void AntesDeAnadir() { }
    internal virtual void DespuesDeAnadir() { }
}
