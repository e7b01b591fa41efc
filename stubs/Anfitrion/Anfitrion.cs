/*
 * Stand-in for the host drawing program (not the real one). It does the host's part of the bridge
 * and no more: it hands Puente its own request function, loads a plug-in with op "cargar", runs
 * typed lines as a user at the command line would, and answers every request that the API sends
 * back (a Lisp function call, a Lisp expression or a transaction mark) over the in-memory drawing
 * of Dibujo. Values cross as JSON in the API's own encoding: reals as {"r":x}, symbols {"s":n},
 * entity names {"e":h}, dotted pairs {"d":[a,b]}, selection sets {"ss":[...]}, objects {"o":id}.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using EvvoNia.Runtime;

namespace Anfitrion;

/// <summary>Un objeto del lado Lisp que C# conoce por su número (los VLA-OBJECT).</summary>
internal sealed record Vla(long Id, string Tipo, object? Destino);

/// <summary>Lo que el usuario cancela con ^C o al acabarse la entrada.</summary>
internal sealed class Cancelado() : System.Exception("Función cancelada");

internal sealed class Anfitrion
{
    /// <summary>El anfitrión que atiende las peticiones que llegan por el puntero.</summary>
    internal static Anfitrion? Actual;

    private readonly TextReader entrada;
    private readonly TextWriter salida;

    // Comandos y funciones del complemento, por su nombre.
    private readonly Dictionary<string, int> comandos = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> funciones = new(StringComparer.OrdinalIgnoreCase);
    // Los grupos de avisos que el complemento ha pedido.
    private readonly HashSet<string> avisos = new(StringComparer.OrdinalIgnoreCase);
    // Los VLA-OBJECT entregados, por número.
    private readonly Dictionary<long, Vla> vlas = [];
    private long ultimoVla;
    // Las respuestas que command deja a las peticiones de la orden que arranca.
    private Queue<string> pendientes = new();

    internal Dibujo Dibujo { get; private set; }

    /// <summary>Repite en la salida cada línea leída.</summary>
    public bool Eco { get; init; }

    public Anfitrion(TextReader entrada, TextWriter salida)
    {
        this.entrada = entrada;
        this.salida = salida;
        Dibujo = new Dibujo(this);
        Actual = this;
        Conectar();
    }

    /// <summary>Un dibujo nuevo, con lo que ya se ha pedido al anfitrión.</summary>
    internal void DibujoNuevo() => Dibujo = new Dibujo(this);

    // --- El puntero: lo que el anfitrión nativo hace con hostfxr ---

    private static unsafe void Conectar()
    {
        delegate* unmanaged<delegate* unmanaged<byte*, int, byte**, int*, int>, delegate* unmanaged<byte*, void>, void> conectar = &Puente.Conectar;
        conectar(&Atender, &Liberar);
    }

    [UnmanagedCallersOnly]
    private static unsafe int Atender(byte* e, int n, byte** s, int* ns)
    {
        JsonObject r;
        try
        {
            r = Actual!.Responder(JsonNode.Parse(new ReadOnlySpan<byte>(e, n))!.AsObject());
        }
        catch (System.Exception ex)
        {
            r = Error(ex);
        }
        var datos = Encoding.UTF8.GetBytes(r.ToJsonString());
        var p = (byte*)NativeMemory.Alloc((nuint)Math.Max(datos.Length, 1));
        datos.CopyTo(new Span<byte>(p, datos.Length));
        *s = p;
        *ns = datos.Length;
        return 0;
    }

    [UnmanagedCallersOnly]
    private static unsafe void Liberar(byte* p) => NativeMemory.Free(p);

    private static JsonObject Error(System.Exception e) => e is Cancelado
        ? new JsonObject { ["e"] = e.Message, ["c"] = true }
        : new JsonObject { ["e"] = e.Message };

    /// <summary>Una petición al API, por Puente.Llamar, como la hace el anfitrión nativo.</summary>
    internal static unsafe JsonObject Pedir(JsonObject req)
    {
        delegate* unmanaged<byte*, int, byte**, int*, int> llamar = &Puente.Llamar;
        delegate* unmanaged<byte*, void> liberar = &Puente.Liberar;
        var datos = Encoding.UTF8.GetBytes(req.ToJsonString());
        byte* s = null;
        int n = 0;
        fixed (byte* p = datos) llamar(p, datos.Length, &s, &n);
        try { return JsonNode.Parse(new ReadOnlySpan<byte>(s, n))!.AsObject(); }
        finally { liberar(s); }
    }

    // --- Lo que llega del API ---

    private JsonObject Responder(JsonObject req)
    {
        if (req["free"] is JsonArray libres)
            foreach (var id in libres) vlas.Remove(id!.GetValue<long>());
        try
        {
            if (req["tx"] is { } tx)
            {
                Dibujo.Transaccion(tx.GetValue<string>());
                return new JsonObject { ["v"] = null };
            }
            if (req["eval"] is { } src)
                return new JsonObject { ["v"] = Escribir(Evaluar(src.GetValue<string>())) };
            var args = Leer(req["a"]) as object?[] ?? [];
            return new JsonObject { ["v"] = Escribir(Llamar(req["f"]!.GetValue<string>(), args)) };
        }
        catch (System.Exception e) { return Error(e); }
    }

    // --- Carga, sesión y avisos ---

    /// <summary>Op "cargar": lista lo que el complemento registra y sus avisos.</summary>
    public void Cargar(string ruta)
    {
        var r = Pedir(new JsonObject { ["op"] = "cargar", ["ruta"] = Path.GetFullPath(ruta) });
        if (r["e"] is { } e) { salida.WriteLine("; error: " + e); return; }
        foreach (var c in r["comandos"]!.AsArray()) comandos[c!["n"]!.GetValue<string>()] = c["id"]!.GetValue<int>();
        foreach (var f in r["funciones"]!.AsArray()) funciones[f!["n"]!.GetValue<string>()] = f["id"]!.GetValue<int>();
        salida.WriteLine("Comandos: " + string.Join(" ", comandos.Keys));
        salida.WriteLine("Funciones: " + string.Join(" ", funciones.Keys));
        foreach (var a in r["avisos"]!.AsArray()) salida.WriteLine("Aviso: " + a);
    }

    /// <summary>Las líneas escritas hasta el final de la entrada; después, op "terminar".</summary>
    public void Sesion()
    {
        while (true)
        {
            salida.Write("Comando: ");
            var linea = entrada.ReadLine();
            if (linea is null) break;
            if (Eco) salida.WriteLine(linea);
            Linea(linea.Trim());
        }
        salida.WriteLine();
        Pedir(new JsonObject { ["op"] = "terminar" });
    }

    /// <summary>Una línea escrita en la línea de comandos.</summary>
    public void Linea(string linea)
    {
        if (linea.Length == 0) return;
        try
        {
            if (linea.StartsWith('('))
                salida.WriteLine(Lector.Texto(Evaluar(linea)));
            else if (linea.StartsWith('!'))
                Aviso(linea[1..].Trim().ToUpperInvariant(), null, true);
            else if (comandos.TryGetValue(linea, out var id))
                Comando(linea.ToUpperInvariant(), id);
            else
                salida.WriteLine("Comando desconocido \"" + linea + "\".");
        }
        catch (System.Exception e) { salida.WriteLine("; error: " + e.Message); }
    }

    /// <summary>Op "invocar" de un comando, entre sus avisos de inicio y de fin.</summary>
    private void Comando(string nombre, int id)
    {
        var (nombres, activa) = (Dibujo.Variables["CMDNAMES"], Dibujo.Variables["CMDACTIVE"]);
        Dibujo.Variables["CMDNAMES"] = nombre;
        Dibujo.Variables["CMDACTIVE"] = 1;
        try
        {
            Aviso("COMMANDWILLSTART", nombre);
            var r = Pedir(new JsonObject { ["op"] = "invocar", ["id"] = id });
            if (r["e"] is { } e) salida.WriteLine("; error: " + e);
            Aviso(r["e"] is null ? "COMMANDENDED" : r["c"]?.GetValue<bool>() == true ? "COMMANDCANCELLED" : "COMMANDFAILED", nombre);
        }
        finally
        {
            Dibujo.Variables["CMDNAMES"] = nombres;
            Dibujo.Variables["CMDACTIVE"] = activa;
        }
    }

    /// <summary>
    /// command: echoes the command and its arguments. A command of the plug-in runs as a typed one,
    /// the arguments after its name answering its prompts in order; the host's own commands do
    /// their part in Funciones.Orden. A leading "_" and "." are prefixes the host ignores.
    /// </summary>
    internal object? Orden(object?[] x)
    {
        var textos = x.Select(Tecleado).ToList();
        salida.WriteLine("Comando: " + string.Join(" ", textos));
        if (textos.Count == 0) return null;
        var nombre = textos[0].TrimStart('_', '.');
        if (!comandos.TryGetValue(nombre, out var id)) return Funciones.Orden(this, nombre, x[1..]);
        var antes = pendientes;
        pendientes = new Queue<string>(textos.Skip(1));
        try { Comando(nombre.ToUpperInvariant(), id); }
        finally { pendientes = antes; }
        return null;
    }

    /// <summary>Un argumento de command como se teclea: un punto "x,y,z", una entidad por su handle, nil vacío.</summary>
    private static string Tecleado(object? v) => v switch
    {
        null => "",
        string s => s,
        double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        EntityName e => e.Handle.ToString("X"),
        object[] p => string.Join(",", p.Select(Tecleado)),
        _ => Lector.Texto(v),
    };

    /// <summary>Op "invocar" de una función Lisp del complemento.</summary>
    private object? Funcion(int id, object?[] args)
    {
        var r = Pedir(new JsonObject { ["op"] = "invocar", ["id"] = id, ["a"] = Escribir(args) ?? new JsonArray() });
        if (r["e"] is { } e) throw r["c"]?.GetValue<bool>() == true ? new Cancelado() : new InvalidOperationException(e.GetValue<string>());
        return Leer(r["v"]);
    }

    /// <summary>
    /// Op "evento". Notifications of a group go out only once the plug-in has asked for that
    /// group with net--eventos, except those typed with '!'.
    /// </summary>
    internal void Aviso(string nombre, object? dato, bool siempre = false)
    {
        var grupo = nombre switch
        {
            "COMMANDWILLSTART" or "COMMANDENDED" or "COMMANDCANCELLED" or "COMMANDFAILED" => "COMANDOS",
            "OBJECTAPPENDED" or "OBJECTMODIFIED" or "OBJECTERASED" => "OBJETOS",
            _ => "DIBUJOS",
        };
        if (!siempre && !avisos.Contains(grupo)) return;
        var r = Pedir(new JsonObject { ["op"] = "evento", ["n"] = nombre, ["a"] = Escribir(dato) });
        if (r["e"] is { } e) salida.WriteLine("; error: " + e);
    }

    /// <summary>net--eventos: desde ahora se envían los avisos de ese grupo.</summary>
    internal object? PedirAvisos(string grupo)
    {
        avisos.Add(grupo);
        return Symbol.T;
    }

    internal Vla NuevoVla(string tipo, object? destino)
    {
        var v = new Vla(++ultimoVla, tipo, destino);
        vlas[v.Id] = v;
        return v;
    }

    // --- Lisp: lectura, evaluación y llamadas ---

    /// <summary>Evalúa cada expresión del texto y devuelve el valor de la última.</summary>
    internal object? Evaluar(string texto)
    {
        object? r = null;
        foreach (var x in Lector.Leer(texto)) r = Evaluar(x);
        return r;
    }

    private object? Evaluar(object? x) => x switch
    {
        Symbol { Name: var n } when n.Equals("nil", StringComparison.OrdinalIgnoreCase) => null,
        Symbol { Name: var n } when n.Equals("T", StringComparison.OrdinalIgnoreCase) => Symbol.T,
        Symbol => null,
        object[] and [Symbol { Name: var q }, var c] when q.Equals("quote", StringComparison.OrdinalIgnoreCase) => Citado(c),
        object[] and [Symbol { Name: var f }, .. var a] => Llamar(f, a.Select(Evaluar).ToArray()),
        object[] { Length: 0 } => null,
        object[] => throw new InvalidOperationException("función errónea"),
        _ => x,
    };

    /// <summary>Una lista citada: T y nil pasan a sus valores; los demás símbolos quedan.</summary>
    private static object? Citado(object? x) => x switch
    {
        Symbol { Name: var n } when n.Equals("nil", StringComparison.OrdinalIgnoreCase) => null,
        Symbol { Name: var n } when n.Equals("T", StringComparison.OrdinalIgnoreCase) => Symbol.T,
        object[] l => l.Select(Citado).ToArray(),
        _ => x,
    };

    /// <summary>Una función del complemento o del anfitrión, por su nombre.</summary>
    internal object? Llamar(string f, object?[] a)
    {
        if (funciones.TryGetValue(f, out var id)) return Funcion(id, a);
        return Funciones.Llamar(this, f, a);
    }

    // --- JSON, en la codificación del API ---

    internal object? Leer(JsonNode? n) => n switch
    {
        null => null,
        JsonArray a => a.Select(Leer).ToArray(),
        JsonObject o when o.TryGetPropertyValue("r", out var r) => r?.GetValue<double>() ?? double.NaN,
        JsonObject o when o["s"] is { } s => s.GetValue<string>() == "T" ? Symbol.T : new Symbol(s.GetValue<string>()),
        JsonObject o when o["d"] is JsonArray d => new DottedPair(Leer(d[0]), Leer(d[1])),
        JsonObject o when o["e"] is { } h => new EntityName(h.GetValue<ulong>()),
        JsonObject o when o["ss"] is JsonArray ss => new PickSet(ss.Select(h => new EntityName(h!.GetValue<ulong>())).ToList()),
        JsonObject o when o["o"] is { } id => vlas.GetValueOrDefault(id.GetValue<long>()) ?? throw new InvalidOperationException("objeto liberado"),
        JsonValue v when v.TryGetValue<int>(out var i) => i,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? Symbol.T : null,
        JsonValue v => v.GetValue<double>(),
        _ => throw new ArgumentException(n.ToJsonString()),
    };

    /// <summary>Una lista vacía es nil, como en Lisp.</summary>
    internal static JsonNode? Escribir(object? v) => v switch
    {
        null => null,
        bool b => b ? true : null,
        int or short => Convert.ToInt32(v),
        long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
        double or float or long => new JsonObject { ["r"] = double.IsFinite(Convert.ToDouble(v)) ? Convert.ToDouble(v) : null },
        string s => s,
        Symbol s => new JsonObject { ["s"] = s.Name },
        EntityName e => new JsonObject { ["e"] = e.Handle },
        DottedPair d => new JsonObject { ["d"] = new JsonArray(Escribir(d.Car), Escribir(d.Cdr)) },
        PickSet ps => new JsonObject { ["ss"] = new JsonArray(ps.Entities.Select(e => (JsonNode?)e.Handle).ToArray()) },
        Vla o => new JsonObject { ["o"] = o.Id, ["t"] = o.Tipo },
        System.Collections.IEnumerable l when l.Cast<object?>().ToArray() is { Length: > 0 } a => new JsonArray(a.Select(Escribir).ToArray()),
        System.Collections.IEnumerable => null,
        _ => throw new ArgumentException("sin codificación: " + v.GetType().Name),
    };

    // --- La línea de comandos para las funciones de petición ---

    internal void Escribe(string texto) => salida.Write(texto);

    /// <summary>La siguiente línea escrita; ^C o el final de la entrada cancelan.</summary>
    internal string LeerLinea(string pregunta)
    {
        salida.Write(pregunta);
        // Lo que dejó command va antes que lo escrito, y se ve como escrito.
        bool dada = pendientes.TryDequeue(out var l);
        if (!dada) l = entrada.ReadLine();
        if (l is not null && (Eco || dada)) salida.WriteLine(l);
        if (l is null || l.Trim() == "^C") { salida.WriteLine("*Cancelar*"); throw new Cancelado(); }
        return l.Trim();
    }
}
