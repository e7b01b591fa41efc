/*
 * Symbol tables and their records are looked up by name through Database.Activa, and each table
 * uses its nombre field to say which table it is. A record built in memory keeps its name and some
 * settings in private fields until it is added. Add checks the name and rejects duplicates. It
 * then calls the record's Crear hook to build the record in the host, finds the new id by name,
 * and runs Recargar and Creado. BlockTableRecord lists its entities through the host. AppendEntity
 * writes an entity's pairs with an entmake call, assigns its id and applies any pending transform.
 */
using System.Collections;
using EvvoNia.Geometry;
using EvvoNia.Runtime;
using Exception = EvvoNia.Runtime.Exception;

namespace EvvoNia.DatabaseServices;

/// <summary>
/// Tabla de símbolos; los registros se buscan por su nombre (<c>Has</c>,
/// indizador).
/// </summary>
public abstract class SymbolTable : DBObject, IEnumerable
{
    /// <summary>
    /// Passed to Registro and Registros to pick the table searched, so every lookup and Has call
    /// depends on it.
    /// </summary>
    internal string nombre = "";

    protected SymbolTable() { }

    /// <summary>
    /// Uses the non-throwing indexer, so a missing name gives false instead of KeyNotFound.
    /// </summary>
    public bool Has(string key) => !this[key, false].IsNull;

    /// <summary>
    /// Builds a fresh list of the table's records on each call and searches it.
    /// </summary>
    public bool Has(ObjectId id) => Database.Activa.Registros(nombre).Contains(id);

    public ObjectId this[string key] => this[key, true];

    private ObjectId this[string key, bool lanzar]
    {
        get
        {
            ObjectId id = Database.Activa.Registro(nombre, key);
            // When lanzar is true, a missing key throws KeyNotFound; otherwise it returns
            // ObjectId.Null.
            return id.IsNull
                ? lanzar ? throw new Exception(ErrorStatus.KeyNotFound, key) : ObjectId.Null
                : id;
        }
    }

    /// <summary>Devuelve la misma tabla.</summary>
    public SymbolTable IncludingErased => this;

    public ObjectId Add(SymbolTableRecord value)
    {
        AssertWriteEnabled();
        // A record that already has an id is already in the database and cannot be added twice.
        if (!value.ObjectId.IsNull)
        {
            throw new Exception(ErrorStatus.AlreadyInDb);
        }

        SymbolUtilityServices.ValidateSymbolName(value.Name, false);
        if (Has(value.Name))
        {
            throw new Exception(ErrorStatus.DuplicateKey, value.Name);
        }

        // Records that do not override Crear, such as ViewTableRecord, fail here with
        // NotImplementedYet before anything is written.
        value.Crear();
        // Crear returns nothing, so the id is found by looking the name up again. A null result
        // means the host did not create the record.
        value.id = Database.Activa.Registro(nombre, value.Name);
        if (value.id.IsNull)
        {
            throw new Exception(ErrorStatus.InvalidInput, value.Name);
        }

        // Creado runs only after the id is set and the data reloaded, so overrides can write to
        // the host object by name.
        value.Recargar();
        value.Creado();
        return value.id;
    }

    /// <summary>
    /// Enumerates a snapshot list, so records added during the loop are not seen.
    /// </summary>
    public IEnumerator GetEnumerator() => Database.Activa.Registros(nombre).ToList().GetEnumerator();
}

/// <summary>
/// Registro de tabla de símbolos.
/// </summary>
public abstract class SymbolTableRecord : DBObject
{
    private string? nuevo;

    protected SymbolTableRecord() { }

    private protected SymbolTableRecord(string dxf) : base(dxf) { }

    public string Name
    {
        // Before insertion the name comes from nuevo, or "" if it was never set; afterwards it
        // comes from code 2.
        get => !id.IsNull ? S(2) : nuevo ?? "";
        set
        {
            // Before insertion the name is only stored. Afterwards, renaming requires write access
            // and goes through the Renombrar override.
            if (id.IsNull)
            {
                nuevo = value;
            }
            else
            {
                AssertWriteEnabled();
                Renombrar(value);
            }
        }
    }

    public bool IsDependent => (I(70) & 0x10) != 0;

    /// <summary>
    /// True when bit 0x20 of code 70 is set, or when the record is not dependent at all.
    /// </summary>
    public bool IsResolved => (I(70) & 0x20) != 0 || !IsDependent;

    private protected virtual void Renombrar(string n) => Poner(2, n);

    internal virtual void Crear() => throw new Exception(ErrorStatus.NotImplementedYet, GetType().Name + ".Add");

    internal virtual void Creado() { }
}

/// <summary>Tabla de bloques.</summary>
public sealed class BlockTable : SymbolTable
{
}

/// <summary>Tabla de capas.</summary>
public sealed class LayerTable : SymbolTable
{
    /// <summary>
    /// No hace nada: <c>IsUsed</c> se calcula al consultarlo.
    /// </summary>
    public void GenerateUsageData()
    {
    }
}

/// <summary>Tabla de estilos de texto.</summary>
public sealed class TextStyleTable : SymbolTable
{
}

/// <summary>Tabla de tipos de línea.</summary>
public sealed class LinetypeTable : SymbolTable
{
}

/// <summary>Tabla de estilos de cota.</summary>
public sealed class DimStyleTable : SymbolTable
{
}

/// <summary>Tabla de aplicaciones registradas.</summary>
public sealed class RegAppTable : SymbolTable
{
}

/// <summary>Tabla de vistas.</summary>
public sealed class ViewTable : SymbolTable
{
}

/// <summary>Tabla de sistemas de coordenadas de usuario.</summary>
public sealed class UcsTable : SymbolTable
{
}

/// <summary>
/// Definición de bloque; al recorrerla se obtienen las entidades que
/// contiene.
/// </summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";

    /// <summary>
    /// Holds the origin until insertion, when Crear writes it; setting it afterwards throws.
    /// </summary>
    private Point3d origen;

    public BlockTableRecord()
    {
    }

    public string Comments { get; set; } = "";

    public Point3d Origin
    {
        get => id.IsNull ? origen : P(10);
        set
        {
            if (id.IsNull)
            {
                origen = value;
            }
            else
            {
                throw new Exception(ErrorStatus.NotImplementedYet, "BlockTableRecord.Origin");
            }
        }
    }

    /// <summary>
    /// Compares case-insensitively; paper space matches by prefix, so any name starting with
    /// *Paper_Space counts.
    /// </summary>
    public bool IsLayout => Name.Equals(ModelSpace, StringComparison.OrdinalIgnoreCase) ||
                            Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);

    public bool IsAnonymous => (I(70) & 1) != 0;

    public bool IsFromExternalReference => (I(70) & 4) != 0;

    public bool IsFromOverlayReference => (I(70) & 8) != 0;

    /// <summary>Siempre falso (no hay bloques dinámicos).</summary>
    public bool IsDynamicBlock => false;

    public bool Explodable => true;

    /// <summary>Ruta del fichero de bloque externo (si es una referencia externa).</summary>
    public string PathName => S(1);

    /// <summary>Siempre nulo.</summary>
    public ObjectId LayoutId => ObjectId.Null;

    private IEnumerable<ObjectId> Contenido()
    {
        // A record not yet added has no host block, so it yields an empty sequence.
        return id.IsNull ? [] : L.Lista(L.Call("net--bloque", id.Lisp())).Select(ObjectId.De);
    }

    public bool HasAttributeDefinitions =>
        Contenido().Any(e => DBObject.Codigo([.. L.Lista(L.Call("entget", [e.Lisp()]))], 0) as string == "ATTDEF");

    public ObjectId AppendEntity(Entity entity)
    {
        if (id.IsNull)
        {
            throw new Exception(ErrorStatus.NotInDatabase);
        }

        if (!entity.ObjectId.IsNull)
        {
            throw new Exception(ErrorStatus.AlreadyInDb);
        }

        // Runs the entity's pre-add check first, so a Solid3d without a primitive fails before
        // anything is written.
        entity.AntesDeAnadir();
        // Any result other than an entity name is treated as a failed creation and throws
        // InvalidInput.
        EntityName nombre = L.Call("net--entmake", [id.Lisp(), entity.datos.ToArray()]) is EntityName creado
            ? creado
            : throw new Exception(ErrorStatus.InvalidInput, "AppendEntity " + entity.DxfName);
        entity.id = ObjectId.De(nombre.Handle);
        entity.Recargar();
        // A transform recorded while the entity had no id is cleared and then applied to the added
        // entity.
        if (entity.pendiente is Matrix3d t)
        {
            entity.pendiente = null;
            entity.TransformBy(t);
        }

        entity.DespuesDeAnadir();
        return entity.id;
    }

    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
    {
        // Selects every INSERT in the drawing whose block name equals this record's name; if
        // nothing is selected, the result is an empty collection.
        var ss = L.Call("ssget", "_X",
            new object[] { new DottedPair(0, "INSERT"), new DottedPair(2, L.Literal(Name)) }) as PickSet;
        var ids = ss?.Entities.Select(x => ObjectId.De(x.Handle)) ?? Array.Empty<ObjectId>();
        return new ObjectIdCollection(ids.ToArray());
    }

    public ObjectIdCollection GetAnonymousBlockIds() => [];

    public IEnumerator GetEnumerator() => Contenido().ToList().GetEnumerator();

    /// <summary>
    /// Passes the current Name as the old name to the rename command, then reloads the new name.
    /// </summary>
    private protected override void Renombrar(string n) { L.Call("command", "_.-RENAME", "_B", Name, n); Recargar(); }

    internal override void Crear()
    {
        // Emits a BLOCK header with the name, flags 0 and the stored origin under code 10, then
        // ENDBLK, which leaves an empty definition.
        L.Entmake(
            new DottedPair(0, "BLOCK"),
            new DottedPair(2, Name),
            new DottedPair(70, 0),
            new object[] { 10, origen.X, origen.Y, origen.Z });
        L.Entmake(new DottedPair(0, "ENDBLK"));
    }
}
