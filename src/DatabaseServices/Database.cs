/*
 * Presents the drawing database as one object whose properties read or write through getvar,
 * setvar, tblobjname, entget, handent and dictsearch calls instead of holding drawing data of
 * their own. Symbol table ids are resolved lazily by Tabla and cached in two dictionaries, tablas
 * by name and porId by id, so that TablaDe and EsTabla can map an id back to its table.
 * System-variable getters pattern-match the raw value and fall back to a default when the type
 * does not match. Object events live in private delegates that Objeto raises from a notification
 * name, and the shared instance is Activa.
 */
using EvvoNia.ApplicationServices;
using EvvoNia.Colors;
using EvvoNia.Geometry;
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices;

/// <summary>
/// La base de datos del dibujo. Todas las bases que abres acaban siendo el único
/// dibujo que tiene el LISP.
/// </summary>
public sealed class Database : DisposableWrapper
{
    /// <summary>
    /// Delegate fields behind the three object events; only Objeto invokes them.
    /// </summary>
    private ObjectEventHandler? anadido;
    private ObjectEventHandler? modificado;
    private ObjectErasedEventHandler? borrado;
    /// <summary>
    /// Name-to-id cache, case-insensitive so "layer" and "LAYER" share one entry; porId is its
    /// reverse, and Tabla always fills both together.
    /// </summary>
    private readonly Dictionary<string, ObjectId> tablas = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ObjectId, string> porId = new();

    /// <summary>
    /// Used only for Activa; both constructors just create a TransactionManager.
    /// </summary>
    private Database() => TransactionManager = new TransactionManager();

    /// <summary>
    /// Both arguments are ignored, so a new Database reads the same drawing as Activa through its
    /// properties.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument) =>
        TransactionManager = new TransactionManager();

    public TransactionManager TransactionManager { get; }

    // El id de la tabla lo da net--tabla. Si no hay ninguno, se inventa uno desde el
    // final del rango, distinto para cada tabla, que es mejor que el id nulo.
    internal ObjectId Tabla(string t)
    {
        // A table resolved once keeps its id for the life of this instance, including an invented
        // one.
        if (tablas.TryGetValue(t, out var id)) { return id; }
        // The first element of the net--tabla list is taken as the table id.
        var real = ObjectId.De(L.Lista(L.Call("net--tabla", t)).FirstOrDefault());
        // With an empty cache a missing table gets ulong.MaxValue; with two tables already cached
        // it gets ulong.MaxValue - 2, and because Count grows by one per new entry, invented ids
        // differ from one another.
        id = !real.IsNull ? real : ObjectId.De(ulong.MaxValue - (ulong)tablas.Count);
        // Both maps are written here so that TablaDe can find the id later.
        tablas[t] = id; porId[id] = t;
        return id;
    }

    // El recíproco: qué tabla es un id. Antes registra todas las tablas conocidas.
    internal string? TablaDe(ObjectId id)
    {
        // An id not yet known registers the known tables first, whichever of them Tabla resolved
        // before; the loop costs nothing once they are all cached.
        if (!porId.ContainsKey(id))
        {
            foreach (var t in new[] { "BLOCK", "LAYER", "STYLE", "LTYPE", "DIMSTYLE", "APPID", "VIEW", "UCS" })
            {
                Tabla(t);
            }
        }
        // Ids that are not table ids give null, which is what EsTabla tests.
        return porId.GetValueOrDefault(id);
    }

    internal bool EsTabla(ObjectId id) => TablaDe(id) != null;

    // Los registros de una tabla: lo que sigue al id de la tabla en net--tabla.
    internal IEnumerable<ObjectId> Registros(string t) =>
        L.Lista(L.Call("net--tabla", t)).Skip(1).Select(ObjectId.De);

    /// <summary>
    /// Callers detect a missing record by testing IsNull on the result, as LoadLineTypeFile does.
    /// </summary>
    internal ObjectId Registro(string t, string nombre) =>
        ObjectId.De(L.Call("tblobjname", t, nombre));

    // El nombre del registro lo sabe entget (código 2); sin él, la entrada no es válida.
    internal string NombreDe(ObjectId id)
    {
        // A null id yields an empty name without calling entget.
        if (id.IsNull) { return ""; }
        // The group 2 value must be a string, otherwise InvalidInput is thrown; the setters of
        // Clayer, Textstyle, Dimstyle and Celtype depend on this.
        return DBObject.Codigo(L.Lista(L.Call("entget", id.Lisp())).ToList(), 2) as string ??
            throw new EvvoNia.Runtime.Exception(ErrorStatus.InvalidInput);
    }

    /// <summary>
    /// Returns the raw getvar result, which each caller pattern-matches.
    /// </summary>
    private static object? Var(string n) => L.Call("getvar", n);

    // Tablas de símbolos.
    public ObjectId BlockTableId => Tabla("BLOCK");
    public ObjectId LayerTableId => Tabla("LAYER");
    public ObjectId TextStyleTableId => Tabla("STYLE");
    public ObjectId LinetypeTableId => Tabla("LTYPE");
    public ObjectId DimStyleTableId => Tabla("DIMSTYLE");
    public ObjectId RegAppTableId => Tabla("APPID");
    public ObjectId ViewTableId => Tabla("VIEW");
    public ObjectId UcsTableId => Tabla("UCS");

    public ObjectId NamedObjectsDictionaryId => ObjectId.De(L.Call("namedobjdict"));
    /// <summary>
    /// Looks the name up in the named object dictionary and takes group -1, the entity name, from
    /// the entry that dictsearch returns.
    /// </summary>
    private ObjectId Diccionario(string n) =>
        ObjectId.De(DBObject.Codigo(L.Lista(L.Call("dictsearch", L.Call("namedobjdict"), n)).ToList(), -1));

    /// <summary>
    /// These keys are the standard entries of the named object dictionary.
    /// </summary>
    public ObjectId LayoutDictionaryId => Diccionario("ACAD_LAYOUT");
    public ObjectId GroupDictionaryId => Diccionario("ACAD_GROUP");
    public ObjectId MLStyleDictionaryId => Diccionario("ACAD_MLINESTYLE");
    public ObjectId TableStyleDictionaryId => Diccionario("ACAD_TABLESTYLE");
    public ObjectId MLeaderStyleDictionaryId => Diccionario("ACAD_MLEADERSTYLE");

    // El espacio del dibujo que se edita: papel si las vistas paperspace están activas.
    public ObjectId CurrentSpaceId =>
        Registro("BLOCK", Var("TILEMODE") is 0 && Var("CVPORT") is 1 ? "*Paper_Space" : "*Model_Space");

    /// <summary>
    /// Looked up again on every read; nothing is cached.
    /// </summary>
    public ObjectId LayerZero => Registro("LAYER", "0");

    /// <summary>
    /// The getter falls back to layer "0" when CLAYER is not a string; the setter writes the record
    /// name, so the id must point at an entry that has group 2.
    /// </summary>
    public ObjectId Clayer { get => Registro("LAYER", Var("CLAYER") as string ?? "0"); set => L.Call("setvar", "CLAYER", NombreDe(value)); }
    public ObjectId Textstyle { get => Registro("STYLE", Var("TEXTSTYLE") as string ?? "Standard"); set => L.Call("setvar", "TEXTSTYLE", NombreDe(value)); }
    /// <summary>
    /// Unlike the other setters, DIMSTYLE is changed through the -DIMSTYLE command's _R option
    /// rather than through setvar.
    /// </summary>
    public ObjectId Dimstyle { get => Registro("DIMSTYLE", Var("DIMSTYLE") as string ?? "Standard"); set => L.Call("command", "_.-DIMSTYLE", "_R", NombreDe(value)); }
    public ObjectId Celtype { get => Registro("LTYPE", Var("CELTYPE") as string ?? "ByLayer"); set => L.Call("setvar", "CELTYPE", NombreDe(value)); }

    // CECOLOR es una cadena: "BYLAYER", "BYBLOCK" o "1" a "255". Ni rgb ni true color.
    public Color Cecolor
    {
        // "3" parses as ACI 3; "BYBLOCK" gives ByBlock, where FromColorIndex replaces the 256 with
        // index 0; anything else, including "BYLAYER" or a non-string, gives ByLayer. getvar is
        // read twice on the non-numeric path.
        get => Var("CECOLOR") is string s && int.TryParse(s, out var aci)
            ? Color.FromColorIndex(ColorMethod.ByAci, (short)aci)
            : Color.FromColorIndex(Var("CECOLOR") as string == "BYBLOCK" ? ColorMethod.ByBlock : ColorMethod.ByLayer, 256);
        // ByLayer becomes "BYLAYER" and ACI 5 becomes "5"; a true colour is written as "R,G,B"
        // text.
        set => L.Call("setvar", "CECOLOR", value.ColorNameForDisplay.ToUpperInvariant());
    }
    /// <summary>
    /// A non-integer result falls back to ByLayer, and the cast accepts any integer without
    /// checking it.
    /// </summary>
    public LineWeight Celweight { get => Var("CELWEIGHT") is int i ? (LineWeight)i : LineWeight.ByLayer; set => L.Call("setvar", "CELWEIGHT", (int)value); }
    private double Real(string n) => L.D(Var(n));
    public double Ltscale { get => Real("LTSCALE"); set => L.Call("setvar", "LTSCALE", value); }
    public double Textsize { get => Real("TEXTSIZE"); set => L.Call("setvar", "TEXTSIZE", value); }
    /// <summary>
    /// Non-integer results fall back to Undefined here and to Metric in Measurement.
    /// </summary>
    public UnitsValue Insunits { get => Var("INSUNITS") is int i ? (UnitsValue)i : UnitsValue.Undefined; set => L.Call("setvar", "INSUNITS", (int)value); }
    public MeasurementValue Measurement { get => Var("MEASUREMENT") is int i ? (MeasurementValue)i : MeasurementValue.Metric; set => L.Call("setvar", "MEASUREMENT", (int)value); }
    /// <summary>
    /// True for any value other than integer 0, including a null result.
    /// </summary>
    public bool TileMode { get => Var("TILEMODE") is not 0; set => L.Call("setvar", "TILEMODE", value ? 1 : 0); }
    public int Pdmode { get => Var("PDMODE") is int i ? i : 0; set => L.Call("setvar", "PDMODE", value); }
    public double Pdsize { get => Real("PDSIZE"); set => L.Call("setvar", "PDSIZE", value); }

    /// <summary>
    /// When FromLisp yields null, the origin is returned, and the same holds for Extmax.
    /// </summary>
    public Point3d Extmin => Point3d.FromLisp(Var("EXTMIN")) ?? Point3d.Origin;
    public Point3d Extmax => Point3d.FromLisp(Var("EXTMAX")) ?? Point3d.Origin;

    // El dibujo por su ruta.
    public string Filename => (Var("DWGPREFIX") as string) + (Var("DWGNAME") as string);

    /// <summary>
    /// Always reports Current, whatever the drawing.
    /// </summary>
    public DwgVersion OriginalFileVersion => DwgVersion.Current;

    /// <summary>
    /// createIfNotFound and identifier are ignored; an unknown handle throws KeyNotFound.
    /// </summary>
    public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
    {
        var id = ObjectId.De(L.Call("handent", objHandle.ToString()));
        // handent no encuentra el handle: no se crea nada.
        if (id.IsNull) { throw new EvvoNia.Runtime.Exception(ErrorStatus.KeyNotFound); }
        return id;
    }

    /// <summary>
    /// Same handent lookup, but it reports failure through the return value instead of throwing.
    /// </summary>
    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        id = ObjectId.De(L.Call("handent", handle.ToString()));
        return !id.IsNull;
    }

    // Leer otro DWG no está implementado.
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) =>
        throw new EvvoNia.Runtime.Exception(ErrorStatus.NotImplementedYet, "Database.ReadDwgFile");

    /// <summary>
    /// Both overloads throw NotImplementedYet.
    /// </summary>
    public void ReadDwgFile(string fileName, System.IO.FileShare mode, bool allowCPConversion, string password) =>
        throw new EvvoNia.Runtime.Exception(ErrorStatus.NotImplementedYet, "Database.ReadDwgFile");

    // Guardar como tampoco.
    public void SaveAs(string fileName, DwgVersion version) =>
        throw new EvvoNia.Runtime.Exception(ErrorStatus.NotImplementedYet, "Database.SaveAs");

    // El comando -LINETYPE no lanza excepción cuando el tipo ya está cargado, así que
    // hay que comprobarlo antes.
    public void LoadLineTypeFile(string ltypeName, string fileName)
    {
        // A linetype that is already loaded throws DuplicateKey before the command runs.
        if (!Registro("LTYPE", ltypeName).IsNull)
        {
            throw new EvvoNia.Runtime.Exception(ErrorStatus.DuplicateKey, ltypeName);
        }
        // The trailing empty string ends the command as Enter would.
        L.Call("command", "_.-LINETYPE", "_L", ltypeName, fileName, "");
        // The record still being absent afterwards is the only sign that the load failed, so it
        // throws InvalidInput.
        if (Registro("LTYPE", ltypeName).IsNull)
        {
            throw new EvvoNia.Runtime.Exception(ErrorStatus.InvalidInput, ltypeName);
        }
    }

    // Los eventos de objetos se publican siempre desde la base activa.
    public event ObjectEventHandler ObjectAppended { add { Eventos.Objetos(); anadido += value; } remove => anadido -= value; }
    /// <summary>
    /// Each add calls Eventos.Objetos() before storing the handler; remove only detaches it.
    /// </summary>
    public event ObjectEventHandler ObjectModified { add { Eventos.Objetos(); modificado += value; } remove => modificado -= value; }
    public event ObjectErasedEventHandler ObjectErased { add { Eventos.Objetos(); borrado += value; } remove => borrado -= value; }

    /// <summary>
    /// "OBJECTERASED" raises borrado with an ObjetoDesconocido that carries only the id, and never
    /// opens the object. Any other name opens the object; "OBJECTAPPENDED" goes to anadido, and
    /// every other name goes to modificado.
    /// </summary>
    internal void Objeto(string n, ObjectId id)
    {
        if (n == "OBJECTERASED")
        {
            borrado?.Invoke(this, new ObjectErasedEventArgs(new ObjetoDesconocido { id = id }, true));
            return;
        }
        var obj = DBObject.Abrir(id, OpenMode.ForRead, borrado: false);
        (n == "OBJECTAPPENDED" ? anadido : modificado)?.Invoke(this, new ObjectEventArgs(obj));
    }

    /// <summary>
    /// The single shared instance that Document.Database returns and that GetDocument compares
    /// against.
    /// </summary>
    internal static readonly Database Activa = new();
}

public class ObjectEventArgs : EventArgs
{
    public ObjectEventArgs(DBObject dbObject) => DBObject = dbObject;
    public DBObject DBObject { get; }
}

/// <summary>
/// When raised from Objeto, Erased is always true.
/// </summary>
public sealed class ObjectErasedEventArgs : ObjectEventArgs
{
    public ObjectErasedEventArgs(DBObject dbObject, bool erased) : base(dbObject) => Erased = erased;
    public bool Erased { get; }
}
