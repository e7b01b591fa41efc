/*
 * Stand-in for the host drawing program (not the real one): the in-memory drawing. Entities,
 * table records and dictionaries are association lists of (code . value) pairs and (code x y z)
 * points, keyed by handle and kept in creation order; the entity name of an object is its handle.
 * A new drawing holds what a new drawing has: the eight symbol tables with layer "0", text and
 * dimension style "Standard", linetypes ByBlock, ByLayer and Continuous, the model and paper
 * space blocks, and the named object dictionary with its group and layout dictionaries. A
 * transaction mark saves a copy of the drawing that an abort puts back.
 */
using System.Globalization;
using EvvoNia.Runtime;

namespace Anfitrion;

/// <summary>Un objeto del dibujo: sus datos sin -1, 5 ni 330, que se añaden al leerlo.</summary>
internal sealed class Objeto
{
    public ulong H;
    public List<object> Datos = [];
    public ulong Dueno;
    public bool Borrado;
    // Datos extendidos: cada uno es ("APLICACION" pares...).
    public List<object?[]> Xdatos = [];

    public string Tipo => Datos.Count > 0 && Datos[0] is DottedPair { Cdr: string t } ? t : "";

    public object? G(int c) => Datos.FirstOrDefault(x => x is DottedPair p && p.Car is int i && i == c) is DottedPair p2 ? p2.Cdr
        : Datos.FirstOrDefault(x => x is object[] a && a.Length > 1 && a[0] is int i && i == c);

    public string Nombre => G(2) as string ?? "";

    public Objeto Copia() => new() { H = H, Datos = [.. Datos], Dueno = Dueno, Borrado = Borrado, Xdatos = [.. Xdatos] };
}

internal sealed class Dibujo
{
    internal static readonly string[] Tablas = ["BLOCK", "LAYER", "STYLE", "LTYPE", "DIMSTYLE", "APPID", "VIEW", "UCS"];
    private static readonly HashSet<string> NoGraficos = new(["XRECORD", "DICTIONARY", .. Tablas], StringComparer.OrdinalIgnoreCase);
    // Los grupos que cada tipo necesita para que entmake lo acepte.
    private static readonly Dictionary<string, int[]> Necesarios = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LINE"] = [10, 11], ["CIRCLE"] = [10, 40], ["ARC"] = [10, 40, 50, 51], ["LWPOLYLINE"] = [10],
        ["POINT"] = [10], ["TEXT"] = [10, 1], ["MTEXT"] = [10, 1], ["INSERT"] = [2, 10],
        ["ATTRIB"] = [10, 1, 2], ["ATTDEF"] = [10, 1, 2, 3],
    };

    private readonly Anfitrion anfitrion;
    internal Dictionary<ulong, Objeto> Objetos = [];
    internal List<ulong> Orden = [];
    private ulong siguiente = 1;
    private readonly Stack<(Dictionary<ulong, Objeto>, List<ulong>)> copias = new();
    // Un bloque que entmake está definiendo: su cabecera y sus entidades, hasta ENDBLK.
    private (List<object> cabecera, List<List<object>> entidades)? bloque;

    internal readonly ulong Modelo, Papel, Diccionario;
    internal PickSet? Implicito, Previo;
    internal readonly Dictionary<string, object?> Variables = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly HashSet<string> SoloLectura = new(["DWGNAME", "DWGPREFIX", "WRITESTAT", "CMDNAMES", "CMDACTIVE", "EXTMIN", "EXTMAX", "UCSORG", "UCSXDIR", "UCSYDIR"], StringComparer.OrdinalIgnoreCase);

    internal Dibujo(Anfitrion a)
    {
        anfitrion = a;
        // Las tablas tienen siempre los números 1 a 8.
        foreach (var t in Tablas) Crear([Par(0, "TABLE"), Par(2, t)], 0);
        Modelo = Crear([Par(0, "BLOCK"), Par(2, "*Model_Space"), Par(70, 0), Pt(10, 0, 0, 0)], Tabla("BLOCK")).H;
        Papel = Crear([Par(0, "BLOCK"), Par(2, "*Paper_Space"), Par(70, 0), Pt(10, 0, 0, 0)], Tabla("BLOCK")).H;
        Crear(Capa("0"), Tabla("LAYER"));
        Crear(Estilo("Standard"), Tabla("STYLE"));
        foreach (var (n, d) in new[] { ("ByBlock", ""), ("ByLayer", ""), ("Continuous", "Solid line") })
            Crear([Par(0, "LTYPE"), Par(2, n), Par(70, 0), Par(3, d), Par(72, 65), Par(73, 0), Par(40, 0.0)], Tabla("LTYPE"));
        Crear([Par(0, "DIMSTYLE"), Par(2, "Standard"), Par(70, 0)], Tabla("DIMSTYLE"));
        var raiz = Crear(NuevoDiccionario(), 0);
        Diccionario = raiz.H;
        foreach (var n in new[] { "ACAD_GROUP", "ACAD_LAYOUT" })
        {
            var d = Crear(NuevoDiccionario(), raiz.H);
            raiz.Datos.AddRange([Par(3, n), Par(350, E(d.H))]);
        }
        foreach (var (n, v) in new (string, object?)[]
        {
            ("CLAYER", "0"), ("TEXTSTYLE", "Standard"), ("DIMSTYLE", "Standard"), ("CELTYPE", "ByLayer"),
            ("CECOLOR", "BYLAYER"), ("CELWEIGHT", -1), ("LTSCALE", 1.0), ("TEXTSIZE", 2.5), ("INSUNITS", 4),
            ("MEASUREMENT", 1), ("TILEMODE", 1), ("CVPORT", 2), ("PDMODE", 0), ("PDSIZE", 0.0),
            ("DWGPREFIX", Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar), ("DWGNAME", "Drawing1.dwg"),
            ("WRITESTAT", 1), ("CMDNAMES", ""), ("CMDACTIVE", 0), ("ERRNO", 0), ("LUNITS", 2), ("LUPREC", 4),
            ("AUNITS", 0), ("AUPREC", 0), ("ANGBASE", 0.0), ("ANGDIR", 0), ("PICKBOX", 3),
            ("UCSORG", new object[] { 0.0, 0.0, 0.0 }), ("UCSXDIR", new object[] { 1.0, 0.0, 0.0 }), ("UCSYDIR", new object[] { 0.0, 1.0, 0.0 }),
        })
            Variables[n] = v;
        // Los objetos que trae el dibujo nuevo no cuentan como creados por nadie.
        siguiente = 0x20;
    }

    internal static DottedPair Par(int c, object? v) => new(c, v);
    internal static object[] Pt(int c, double x, double y, double z) => [c, x, y, z];
    internal static EntityName E(ulong h) => new(h);
    private static List<object> Capa(string n) => [Par(0, "LAYER"), Par(2, n), Par(70, 0), Par(62, 7), Par(6, "Continuous"), Par(370, -3), Par(290, 1)];
    private static List<object> Estilo(string n) => [Par(0, "STYLE"), Par(2, n), Par(70, 0), Par(40, 0.0), Par(41, 1.0), Par(50, 0.0), Par(71, 0), Par(42, 2.5), Par(3, "txt"), Par(4, "")];
    private static List<object> NuevoDiccionario() => [Par(0, "DICTIONARY"), Par(100, "AcDbDictionary"), Par(280, 0), Par(281, 1)];

    internal ulong Tabla(string t) => (ulong)Array.FindIndex(Tablas, x => x.Equals(t, StringComparison.OrdinalIgnoreCase)) + 1 is var h && h > 0 && h <= 8
        ? h : throw new ArgumentException("tabla desconocida: " + t);

    // --- Objetos ---

    /// <summary>Un objeto nuevo, al final del orden o en la posición dada.</summary>
    private Objeto Crear(List<object> datos, ulong dueno, int posicion = -1)
    {
        var o = new Objeto { H = siguiente++, Datos = datos, Dueno = dueno };
        Objetos[o.H] = o;
        if (posicion < 0) Orden.Add(o.H); else Orden.Insert(posicion, o.H);
        return o;
    }

    /// <summary>Crea el objeto y avisa de él.</summary>
    private Objeto Nuevo(List<object> datos, ulong dueno, int posicion = -1)
    {
        var o = Crear(datos, dueno, posicion);
        anfitrion.Aviso("OBJECTAPPENDED", E(o.H));
        return o;
    }

    internal void Modificado(Objeto o) => anfitrion.Aviso("OBJECTMODIFIED", E(o.H));

    /// <summary>El objeto vivo de un nombre de entidad o de un VLA-OBJECT; null si no existe o está borrado.</summary>
    internal Objeto? Vivo(object? e) => e switch
    {
        EntityName n when Objetos.TryGetValue(n.Handle, out var o) && !o.Borrado => o,
        Vla { Destino: EntityName n } => Vivo(n),
        _ => null,
    };

    internal Objeto Obj(object? e) => Vivo(e) ?? throw new ArgumentException("tipo de argumento erróneo: lentityp " + Lector.Texto(e));

    /// <summary>La lista de entget: -1, 0, 330 y 5 delante; los datos extendidos de las aplicaciones pedidas al final.</summary>
    internal object[] Lista(Objeto o, object?[]? apps = null)
    {
        var l = new List<object> { Par(-1, E(o.H)), o.Datos[0] };
        if (o.Dueno != 0) l.Add(Par(330, E(o.Dueno)));
        l.Add(Par(5, o.H.ToString("X", CultureInfo.InvariantCulture)));
        l.AddRange(o.Datos.Skip(1));
        var x = o.Xdatos.Where(a => apps is not null && apps.OfType<string>().Any(p => Seleccion.Coincide(a[0] as string ?? "", p))).ToList();
        if (x.Count > 0) l.Add((object[])[-3, .. x]);
        return l.ToArray();
    }

    /// <summary>Los datos sin -1, 5 ni 330, y los datos extendidos (-3) aparte.</summary>
    private static List<object> Limpiar(object?[] lista, out object?[]? xdatos)
    {
        xdatos = lista.OfType<object[]>().FirstOrDefault(a => a.Length > 0 && a[0] is -3);
        return lista.Where(x => x is DottedPair { Car: not (-1 or 5 or 330) } || x is object[] a && a.Length > 0 && a[0] is int c && c != -3)
            .Select(x => x!).ToList();
    }

    /// <summary>Los datos extendidos de una lista -3; solo de aplicaciones registradas.</summary>
    private bool PonerXdatos(Objeto o, object?[]? xdatos)
    {
        if (xdatos is null) return true;
        var grupos = xdatos.Skip(1).OfType<object[]>().ToList();
        if (grupos.Any(g => g.Length == 0 || g[0] is not string app || Registro("APPID", app) is null)) return false;
        foreach (var g in grupos)
        {
            o.Xdatos.RemoveAll(a => string.Equals(a[0] as string, (string)g[0]!, StringComparison.OrdinalIgnoreCase));
            if (g.Length > 1) o.Xdatos.Add(g);
        }
        return true;
    }

    private static bool Completo(List<object> d, string tipo)
        => !Necesarios.TryGetValue(tipo, out var c) || c.All(x => d.Any(e => e is DottedPair p && p.Car is int i && i == x || e is object[] a && a[0] is int j && j == x));

    // --- entmake, entmod, entdel, entnext ---

    /// <summary>
    /// entmake and entmakex: a table record, a block definition from BLOCK to ENDBLK, or an entity
    /// in the current space (in the block being defined, if any). Non-graphical objects are made
    /// without an owner. Returns the object, or null when the list is refused.
    /// </summary>
    internal Objeto? Entmake(object?[] lista, ulong? dueno = null)
    {
        var d = Limpiar(lista, out var xd);
        if (d.Count == 0 || d[0] is not DottedPair { Car: 0, Cdr: string tipo }) return null;
        tipo = tipo.ToUpperInvariant();
        if (tipo == "BLOCK")
        {
            if (d.All(x => x is not DottedPair { Car: 2, Cdr: string { Length: > 0 } })) return null;
            bloque = (d, []);
            return new Objeto { Datos = d };
        }
        if (tipo == "ENDBLK") return Endblk();
        if (Array.IndexOf(Tablas, tipo) >= 0)
        {
            var nombre = d.OfType<DottedPair>().FirstOrDefault(p => p.Car is 2)?.Cdr as string;
            if (string.IsNullOrEmpty(nombre) || Registro(tipo, nombre) is not null) return null;
            var base0 = tipo switch { "LAYER" => Capa(nombre), "STYLE" => Estilo(nombre), _ => [Par(0, tipo), Par(2, nombre), Par(70, 0)] };
            // Los valores dados sustituyen a los de partida; los que se repiten (49) se añaden todos.
            int partida = base0.Count;
            foreach (var x in d.Skip(1))
            {
                int c = x is DottedPair { Car: int k } ? k : (int)((object?[])x)[0]!;
                int i = base0.FindIndex(0, partida, y => y is DottedPair { Car: int k2 } && k2 == c);
                if (i >= 0) base0[i] = x; else base0.Add(x);
            }
            return Nuevo(base0, Tabla(tipo));
        }
        if (!Completo(d, tipo)) return null;
        Medir(d);
        bool grafico = !NoGraficos.Contains(tipo);
        if (grafico)
        {
            if (tipo == "INSERT" && Registro("BLOCK", d.OfType<DottedPair>().First(p => p.Car is 2).Cdr as string ?? "") is null) return null;
            // Sin capa, la actual; una capa que no existe se crea.
            if (d.OfType<DottedPair>().FirstOrDefault(p => p.Car is 8)?.Cdr is not string capa)
                d.Insert(1, Par(8, capa = (string)Variables["CLAYER"]!));
            if (Registro("LAYER", capa) is null) Nuevo(Capa(capa), Tabla("LAYER"));
            if (bloque is { } b && dueno is null) { b.entidades.Add(d); return new Objeto { Datos = d }; }
        }
        var o = new Objeto { Datos = d };
        if (!PonerXdatos(o, xd)) return null;
        var n = Nuevo(d, dueno ?? (grafico ? EspacioActual : 0));
        n.Xdatos = o.Xdatos;
        return n;
    }

    /// <summary>La medida (42) que el anfitrión calcula para una cota al crearla o cambiarla.</summary>
    private static void Medir(List<object> d)
    {
        if (Geometria.Medida(d) is { } m) Poner(d, 42, m);
    }

    /// <summary>El par (c . v) en lugar del primero de ese código, o al final.</summary>
    internal static void Poner(List<object> d, int c, object v)
    {
        int i = d.FindIndex(x => x is DottedPair { Car: int k } && k == c);
        if (i >= 0) d[i] = Par(c, v); else d.Add(Par(c, v));
    }

    private ulong EspacioActual => Variables["TILEMODE"] is 0 && Variables["CVPORT"] is 1 ? Papel : Modelo;

    /// <summary>ENDBLK: crea el registro del bloque con sus entidades, o redefine uno que ya existe.</summary>
    private Objeto? Endblk()
    {
        if (bloque is not { } b) return null;
        bloque = null;
        var cab = b.cabecera;
        var nombre = (string)cab.OfType<DottedPair>().First(p => p.Car is 2).Cdr!;
        var r = Registro("BLOCK", nombre);
        if (r is null)
            r = Nuevo([Par(0, "BLOCK"), .. cab.Skip(1)], Tabla("BLOCK"));
        else
        {
            foreach (var h in Contenido(r.H)) Objetos[h].Borrado = true;
            r.Datos = [Par(0, "BLOCK"), .. cab.Skip(1)];
        }
        foreach (var e in b.entidades) Nuevo(e, r.H);
        return r;
    }

    /// <summary>entmod: los datos nuevos de un objeto vivo del mismo tipo.</summary>
    internal bool Entmod(object?[] lista)
    {
        var o = Vivo(lista.OfType<DottedPair>().FirstOrDefault(p => p.Car is -1)?.Cdr);
        var d = Limpiar(lista, out var xd);
        if (o is null || d.Count == 0 || d[0] is not DottedPair { Car: 0, Cdr: string tipo } || !tipo.Equals(o.Tipo, StringComparison.OrdinalIgnoreCase) || !Completo(d, tipo))
            return false;
        // Un registro no puede tomar el nombre de otro.
        if (o.Dueno is >= 1 and <= 8 && d.OfType<DottedPair>().FirstOrDefault(p => p.Car is 2)?.Cdr is string n && Registro(Tablas[o.Dueno - 1], n) is { } otro && otro != o)
            return false;
        var copia = o.Copia();
        if (!PonerXdatos(copia, xd)) return false;
        Medir(d);
        o.Datos = d;
        o.Xdatos = copia.Xdatos;
        Modificado(o);
        return true;
    }

    /// <summary>entdel: borra o recupera una entidad u objeto; un INSERT arrastra sus atributos.</summary>
    internal EntityName Entdel(object? e)
    {
        if (e is not EntityName n || !Objetos.TryGetValue(n.Handle, out var o) || o.Dueno is >= 1 and <= 8 || o.Dueno == 0 && o.Tipo == "TABLE")
            throw new ArgumentException("tipo de argumento erróneo: lentityp " + Lector.Texto(e));
        o.Borrado = !o.Borrado;
        if (o.Tipo == "INSERT")
            foreach (var a in Objetos.Values.Where(a => a.Dueno == o.H)) a.Borrado = o.Borrado;
        anfitrion.Aviso(o.Borrado ? "OBJECTERASED" : "OBJECTMODIFIED", n);
        return n;
    }

    /// <summary>Lo que recorre entnext: las entidades de los espacios y los atributos de sus INSERT.</summary>
    internal bool EnEspacio(Objeto o)
        => o.Dueno == Modelo || o.Dueno == Papel
        || o.Tipo == "ATTRIB" && Objetos.TryGetValue(o.Dueno, out var i) && i.Tipo == "INSERT" && EnEspacio(i);

    internal EntityName? Entnext(object? e)
    {
        int i = e is EntityName n ? Orden.IndexOf(n.Handle) + 1 : 0;
        if (e is not null && i == 0) throw new ArgumentException("tipo de argumento erróneo: lentityp " + Lector.Texto(e));
        for (; i < Orden.Count; i++)
            if (Objetos[Orden[i]] is var o && !o.Borrado && EnEspacio(o)) return E(o.H);
        return null;
    }

    /// <summary>Las entidades principales vivas de los espacios (sin atributos), en orden.</summary>
    internal IEnumerable<Objeto> Principales()
        => Orden.Select(h => Objetos[h]).Where(o => !o.Borrado && (o.Dueno == Modelo || o.Dueno == Papel));

    internal EntityName? Entlast() => Principales().LastOrDefault() is { } o ? E(o.H) : null;

    internal EntityName? Handent(string h)
        => ulong.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) && Vivo(E(v)) is not null ? E(v) : null;

    // --- Tablas y bloques ---

    internal IEnumerable<Objeto> Registros(string t)
    {
        var h = Tabla(t);
        return Orden.Select(x => Objetos[x]).Where(o => o.Dueno == h && !o.Borrado);
    }

    internal Objeto? Registro(string t, string nombre)
        => Registros(t).FirstOrDefault(o => o.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));

    /// <summary>Las entidades vivas de un bloque.</summary>
    internal IEnumerable<ulong> Contenido(ulong bloque)
        => Orden.Where(h => Objetos[h] is var o && o.Dueno == bloque && !o.Borrado);

    /// <summary>net--atributo: un ATTRIB del INSERT, detrás de los que ya tiene.</summary>
    internal Objeto? Atributo(object? insert, object?[] lista)
    {
        var ins = Obj(insert);
        var d = Limpiar(lista, out _);
        if (ins.Tipo != "INSERT" || d.Count == 0 || d[0] is not DottedPair { Cdr: "ATTRIB" } || !Completo(d, "ATTRIB")) return null;
        int pos = Orden.IndexOf(ins.H) + 1;
        while (pos < Orden.Count && Objetos[Orden[pos]] is { Tipo: "ATTRIB" } a && a.Dueno == ins.H) pos++;
        if (ins.G(66) is null) ins.Datos.Add(Par(66, 1));
        if (d.OfType<DottedPair>().All(p => p.Car is not 8)) d.Insert(1, Par(8, ins.G(8) ?? "0"));
        return Nuevo(d, ins.H, pos);
    }

    /// <summary>
    /// The 4x4 row-major transform of an INSERT from block to world: the base point to the origin,
    /// then scale, rotation about Z and the insertion point.
    /// </summary>
    internal double[] Transformacion(Objeto ins)
    {
        double N(object? x) => x is int i ? i : x is double d ? d : 0;
        double[] P(object? x) => x is object[] a ? [N(a[1]), N(a[2]), a.Length > 3 ? N(a[3]) : 0] : [0, 0, 0];
        var p = P(ins.G(10));
        var b = P(Registro("BLOCK", ins.G(2) as string ?? "")?.G(10));
        double sx = ins.G(41) is null ? 1 : N(ins.G(41)), sy = ins.G(42) is null ? 1 : N(ins.G(42)), sz = ins.G(43) is null ? 1 : N(ins.G(43));
        var (s, c) = Math.SinCos(N(ins.G(50)));
        return
        [
            c * sx, -s * sy, 0, p[0] - (c * sx * b[0] - s * sy * b[1]),
            s * sx, c * sy, 0, p[1] - (s * sx * b[0] + c * sy * b[1]),
            0, 0, sz, p[2] - sz * b[2],
            0, 0, 0, 1,
        ];
    }

    /// <summary>Una entidad nueva con los datos dados, del mismo dueño que otra.</summary>
    internal Objeto Copia(List<object> datos, ulong dueno) => Nuevo(Limpiar([.. datos], out _), dueno);

    /// <summary>Los datos nuevos de una entidad, ya transformados.</summary>
    internal void Reemplazar(Objeto o, List<object> datos)
    {
        o.Datos = Limpiar([.. datos], out _);
        Modificado(o);
    }

    // --- Diccionarios ---

    internal Objeto NuevoDiccionarioDe(Objeto dueno)
    {
        var d = Nuevo(NuevoDiccionario(), dueno.H);
        dueno.Datos.InsertRange(1, [Par(102, "{ACAD_XDICTIONARY"), Par(360, E(d.H)), Par(102, "}")]);
        Modificado(dueno);
        return d;
    }

    /// <summary>La posición del par 3 de una clave (sin distinguir mayúsculas), o -1.</summary>
    internal static int Clave(Objeto dic, string clave)
        => dic.Datos.FindIndex(x => x is DottedPair { Car: 3, Cdr: string k } && k.Equals(clave, StringComparison.OrdinalIgnoreCase));

    // --- Transacciones ---

    internal void Transaccion(string que)
    {
        switch (que)
        {
            case "inicio":
                copias.Push((Objetos.ToDictionary(p => p.Key, p => p.Value.Copia()), [.. Orden]));
                break;
            case "fin":
                copias.Pop();
                break;
            case "abortar":
                (Objetos, Orden) = copias.Pop();
                break;
            default:
                throw new ArgumentException("tx " + que + "?");
        }
    }
}
