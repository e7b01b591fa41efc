/*
 * Tests of the bridge (src/Runtime/Puente.cs): op "cargar", "invocar" (with Codec's encoding of
 * arguments and results), "evento" and "terminar", Lisp.Call/Eval and system variables.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using EvvoNia.ApplicationServices;
using EvvoNia.Colors;
using EvvoNia.DatabaseServices;
using EvvoNia.EditorInput;
using EvvoNia.Geometry;
using EvvoNia.Runtime;
using Xunit;
using static EvvoNia.Tests.PuenteOrdenes;

namespace EvvoNia.Tests;

/// <summary>Formas que la carga rechaza (con aviso) o acepta.</summary>
public abstract class PuenteFormas
{
    /// <summary>
    /// Takes an int parameter, so loading skips it with an "Aviso ... ConArgumento: CommandMethod"
    /// line and T_PUENTE_CONARG never reaches the command list.
    /// </summary>
    [CommandMethod("T_PUENTE_CONARG")] public static void ConArgumento(int x) { }
    /// <summary>
    /// A generic method is expected to be rejected with a warning, like the parameterised command
    /// above.
    /// </summary>
    [CommandMethod("T_PUENTE_GENERICO")] public static void Generico<T>() { }
    /// <summary>
    /// An instance method on an abstract type has no instance to call it on, and loading is
    /// expected to reject it with a warning.
    /// </summary>
    [CommandMethod("T_PUENTE_ABSTRACTO")] public void DeInstancia() { }
    /// <summary>
    /// Takes a string instead of the argument array, so loading warns and skips it.
    /// </summary>
    [LispFunction("T-PUENTE-CADENA")] public static object? ConCadena(string x) => null;
    /// <summary>
    /// Has two parameters where a Lisp function may take at most one, so loading warns and skips
    /// it.
    /// </summary>
    [LispFunction("T-PUENTE-DOS")] public static object? DosArgumentos(object[] a, object[] b) => null;
    /// <summary>
    /// Generic Lisp functions are rejected with a warning, like generic commands.
    /// </summary>
    [LispFunction("T-PUENTE-GEN")] public static object? FuncionGenerica<T>(object[] a) => null;
    // Estático en un tipo abstracto: vale. Dos atributos, dos entradas.
    [CommandMethod("t_puente_minus"), CommandMethod("T_PUENTE_OTRO")] public static void Estatico() { }
    /// <summary>
    /// Takes no parameters and is still accepted; its name keeps its mixed case, and a call with
    /// extra arguments such as (t-Puente-Mixta 1 2) prints 7.
    /// </summary>
    [LispFunction("t-Puente-Mixta")] public static object? Mixta() => 7;
}

/// <summary>Una aplicación que anota su inicio y su final.</summary>
public sealed class PuenteApp : IExtensionApplication
{
    /// <summary>
    /// Counts Initialize calls; the tests expect 1 even after the assembly is loaded again.
    /// </summary>
    public static int Inicios;
    /// <summary>
    /// Records CLAYER as read through Lisp during Initialize, which shows that a Lisp call already
    /// works at that point; a fresh session gives "0".
    /// </summary>
    public static object? CapaAlIniciar;
    /// <summary>
    /// Shared with PuenteAppMala, so each Terminate can see whether it ran first; whichever runs
    /// first throws when the count reaches 1.
    /// </summary>
    public static readonly List<string> Finales = [];
    /// <summary>
    /// Increments the counter before the Lisp call, so the count stays right even if that call
    /// throws.
    /// </summary>
    public void Initialize() { Inicios++; CapaAlIniciar = Lisp.Call("getvar", "CLAYER"); }
    // El primer Terminate que corre falla: los demás deben correr igual.
    public void Terminate() { Finales.Add("buena"); if (Finales.Count == 1) throw new InvalidOperationException("fin"); }
}

/// <summary>Una aplicación cuyo Initialize falla.</summary>
public sealed class PuenteAppMala : IExtensionApplication
{
    /// <summary>
    /// Throws on load; the load output must contain this message as an "Aviso:" line, and Terminate
    /// must still be called at shutdown.
    /// </summary>
    public void Initialize() => throw new InvalidOperationException("inicio fallido");
    /// <summary>
    /// Logs into PuenteApp.Finales rather than its own list, so one list shows both shutdowns; it
    /// throws when it happens to run first.
    /// </summary>
    public void Terminate() { PuenteApp.Finales.Add("mala"); if (PuenteApp.Finales.Count == 1) throw new InvalidOperationException("fin"); }
}

/// <summary>Órdenes y funciones de instancia: una sola instancia compartida.</summary>
public sealed class PuenteContador
{
    /// <summary>
    /// Counts constructions across all tests; one instance must serve every instance command and
    /// function.
    /// </summary>
    public static int Creados;
    public int Veces;
    public PuenteContador() => Creados++;
    /// <summary>
    /// Instance command: each T_PUENTE_CUENTA typed raises Veces on the shared instance.
    /// </summary>
    [CommandMethod("T_PUENTE_CUENTA")] public void Cuenta() => Veces++;
    /// <summary>
    /// Reads the same counter as Cuenta, which lets a test check that both members share one
    /// object.
    /// </summary>
    [LispFunction("T-PUENTE-VECES")] public int LeerVeces(object[] a) => Veces;
}

/// <summary>Las órdenes y funciones de estas pruebas, y lo que dejan anotado.</summary>
public static class PuenteOrdenes
{
    /// <summary>
    /// A property, so each access reads the active document again rather than holding one captured
    /// at type load.
    /// </summary>
    internal static Editor Ed => Application.DocumentManager.MdiActiveDocument.Editor;
    /// <summary>
    /// Resolved on every access, for the same reason as Ed.
    /// </summary>
    internal static Database Db => Application.DocumentManager.MdiActiveDocument.Database;

    /// <summary>
    /// Holds the last arguments that T-PUENTE-ARGS received; the function also returns them, so the
    /// printed echo and the stored array can both be checked.
    /// </summary>
    public static object?[]? Recibidos;
    /// <summary>
    /// Set to whatever buffer T-PUENTE-RB received; the tests expect null when the function is
    /// called without arguments.
    /// </summary>
    public static ResultBuffer? RbRecibido;
    /// <summary>
    /// Result of SelectImplied as seen inside T_PUENTE_PICKSET.
    /// </summary>
    public static PromptSelectionResult? Implicita;
    /// <summary>
    /// Shared log for event handlers and commands; the entry "lanzar" also tells ConPickSet to
    /// throw.
    /// </summary>
    public static readonly List<string> Avisos = [];

    // --- Órdenes y funciones del complemento ---

    [LispFunction("T-PUENTE-ARGS")] public static object?[] Argumentos(object?[] a) => Recibidos = a;
    /// <summary>
    /// Echoes the buffer it receives, so the printed result shows how the arguments were converted
    /// and RbRecibido shows their type codes.
    /// </summary>
    [LispFunction("T-PUENTE-RB")] public static ResultBuffer? Rb(ResultBuffer rb) => RbRecibido = rb;

    /// <summary>
    /// The first argument picks the failure: "lisp" expects only the message to be printed,
    /// "cancelada" expects "Función cancelada", and anything else expects the exception type
    /// followed by its message.
    /// </summary>
    [LispFunction("T-PUENTE-LANZA")]
    public static object? Lanza(object[] a) => throw ((string)a[0] switch
    {
        "lisp" => new LispException("mensaje lisp", false),
        "cancelada" => new OperationCanceledException("parada"),
        _ => (System.Exception)new InvalidOperationException("fallo adrede"),
    });

    /// <summary>
    /// Returns one value per key so the theory test can check how each .NET type prints in Lisp,
    /// for example 3000000000L is above the Int32 limit of 2147483647 and prints as the real 3E+09,
    /// while 5L prints 5.
    /// </summary>
    [LispFunction("T-PUENTE-VALOR")]
    public static object? Valor(object[] a) => (string)a[0] switch
    {
        "long" => 3000000000L,
        "longcorto" => 5L,
        "infinito" => double.PositiveInfinity,
        "falso" => false,
        "cierto" => true,
        "cadena" => "abc",
        "lista" => new List<object?> { 1, "x", null },
        "par" => new DottedPair(1, "b"),
        "simbolo" => new Symbol("FOO"),
        "punto" => new Point3d(1, 2, 3),
        "punto2d" => new Point2d(1, 2),
        "id" => Db.LayerZero,
        "idnulo" => ObjectId.Null,
        "entidad" => Nueva(new DBPoint(new Point3d(1, 1, 0))),
        "entidadnueva" => new Line(Point3d.Origin, new Point3d(1, 1, 0)),
        "typedvalue" => new TypedValue(8, "0"),
        "rbuno" => new ResultBuffer(new TypedValue((int)LispDataType.Int16, (short)9)),
        _ => new object(),
    };

    /// <summary>
    /// UsePickSet is the flag that lets this command see a selection made before it starts.
    /// </summary>
    [CommandMethod("T_PUENTE_PICKSET", CommandFlags.UsePickSet)]
    public static void ConPickSet()
    {
        // Saved for the test before anything else runs, so the status reflects this command's own
        // flags.
        Implicita = Ed.SelectImplied();
        // Una función Lisp no cambia las banderas de la orden que la llama.
        Avisos.Add("funcion:" + Lisp.Eval("(T-PUENTE-IMPLICITA)"));
        // Throws only after the selection and the log entry are recorded, so a test can check that
        // the outer command's flags come back after a nested failure.
        if (Avisos.Contains("lanzar")) throw new InvalidOperationException("adrede");
    }

    /// <summary>
    /// Reports the status as text: inside a command without UsePickSet this is "Error", and outside
    /// any command it is "OK" when a selection exists.
    /// </summary>
    [LispFunction("T-PUENTE-IMPLICITA")] public static string Estado() => Ed.SelectImplied().Status.ToString();

    /// <summary>
    /// Ends normally; used to check the start and end events.
    /// </summary>
    [CommandMethod("T_PUENTE_BIEN")] public static void Bien() { }
    /// <summary>
    /// Throws, which should raise CommandFailed instead of CommandEnded.
    /// </summary>
    [CommandMethod("T_PUENTE_MAL")] public static void Mal() => throw new InvalidOperationException("adrede");
    /// <summary>
    /// Waits for a string, so answering "^C" cancels the command and raises CommandCancelled.
    /// </summary>
    [CommandMethod("T_PUENTE_PIDE")] public static void Pide() => Lisp.Call("getstring", "Texto: ");

    // --- Ayudas ---

    internal static Entity Nueva(Entity e)
    {
        // Always works in the active document's model space.
        var doc = Application.DocumentManager.MdiActiveDocument;
        using var tr = doc.TransactionManager.StartTransaction();
        // Model space is opened for write because the entity is appended to it.
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
        ms.AppendEntity(e);
        // Registers the new entity with the transaction, so it is committed along with the append.
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        // Returns the same object, which now has an ObjectId the callers read.
        return e;
    }

    /// <summary>
    /// Takes the first output line that starts with the header, trims its trailing whitespace, cuts
    /// off the header and splits on spaces; "Comandos: A B\r" gives ["A","B"], and First throws if
    /// no line matches.
    /// </summary>
    internal static string[] Lista(string salida, string cabecera) =>
        salida.Split('\n').First(l => l.StartsWith(cabecera)).TrimEnd()[cabecera.Length..].Split(' ');

    /// <summary>
    /// Trailing whitespace is trimmed so that results compare against one printed value.
    /// </summary>
    internal static string Linea(string escrito) => Sesion.Escribir(escrito).TrimEnd();
}

/// <summary>
/// Most tests start with Sesion.Nuevo, and each one clears the shared static logs before it checks
/// them.
/// </summary>
public class PuenteTests
{
    // --- 1. Carga ---

    [Fact]
    public void CargaListaOrdenesFuncionesAvisosEInicializa()
    {
        Sesion.Nuevo();
        // The command and function lists come from the text that the first load printed.
        var comandos = Lista(Sesion.Carga, "Comandos: ");
        var funciones = Lista(Sesion.Carga, "Funciones: ");
        Assert.Contains("T_PUENTE_CUENTA", comandos);
        Assert.Contains("T-PUENTE-ARGS", funciones);
        // A rejected method appears only as a warning, never in the list.
        Assert.DoesNotContain("T_PUENTE_CONARG", comandos);
        Assert.Contains("Aviso: EvvoNia.Tests.PuenteFormas.ConArgumento: CommandMethod", Sesion.Carga);
        Assert.Contains("Aviso: EvvoNia.Tests.PuenteFormas.ConCadena: LispFunction", Sesion.Carga);
        // Initialize corrió una vez, ya con el anfitrión a la escucha.
        Assert.Equal(1, PuenteApp.Inicios);
        // "0" is the current layer in a new drawing, read by Initialize.
        Assert.Equal("0", PuenteApp.CapaAlIniciar);
    }

    [Fact]
    public void CargaRechazaFormasYNormalizaNombres()
    {
        Sesion.Nuevo();
        var comandos = Lista(Sesion.Carga, "Comandos: ");
        var funciones = Lista(Sesion.Carga, "Funciones: ");
        // Each rejected form is named by its type, method and attribute in its warning.
        foreach (var m in new[] { "Generico: CommandMethod", "DeInstancia: CommandMethod", "DosArgumentos: LispFunction", "FuncionGenerica: LispFunction" })
            Assert.Contains("Aviso: EvvoNia.Tests.PuenteFormas." + m, Sesion.Carga);
        // Estático en tipo abstracto vale; un atributo, una entrada; la orden va en mayúsculas.
        Assert.Contains("T_PUENTE_MINUS", comandos);
        // Two attributes on one method give two commands, and the lowercase one is listed in upper
        // case.
        Assert.Contains("T_PUENTE_OTRO", comandos);
        // Function names keep the case they were written with, unlike command names.
        Assert.Contains("t-Puente-Mixta", funciones);
        Assert.Equal("7", Linea("(t-Puente-Mixta 1 2)"));
        // El Initialize que falla deja su aviso.
        Assert.Contains("Aviso: System.InvalidOperationException: inicio fallido", Sesion.Carga);
    }

    [Fact]
    public void CargaRepetidaNoRegistraNada()
    {
        Sesion.Nuevo();
        // Loads the same assembly file that the session has already loaded.
        var ruta = typeof(PuenteTests).Assembly.Location;
        Sesion.Host.Cargar(ruta);
        var otra = Sesion.Leida();
        // A repeated load through the host prints the same command list and no warnings.
        Assert.Equal(Lista(Sesion.Carga, "Comandos: "), Lista(otra, "Comandos: "));
        Assert.DoesNotContain("Aviso:", otra);
        // La misma ruta escrita de otras formas es la misma carga: tres listas vacías.
        foreach (var r in new[] { Path.GetRelativePath(Directory.GetCurrentDirectory(), ruta), ruta.ToUpperInvariant() })
        {
            // A relative path and an upper-case path must both be seen as the same load, so the
            // reply holds three empty arrays.
            var res = Anfitrion.Anfitrion.Pedir(new JsonObject { ["op"] = "cargar", ["ruta"] = r });
            Assert.Equal("""{"comandos":[],"funciones":[],"avisos":[]}""", res.ToJsonString());
        }
        // No repeated load calls Initialize again.
        Assert.Equal(1, PuenteApp.Inicios);
    }

    // --- 2. Invocar una orden ---

    [Fact]
    public void OrdenDeInstanciaYSeleccionImplicita()
    {
        Sesion.Nuevo();
        // The count is read first instead of assumed to be 0, because Veces lives on the shared
        // instance that other calls may have changed.
        int antes = (int)Sesion.Host.Evaluar("(T-PUENTE-VECES)")!;
        Sesion.Escribir("T_PUENTE_CUENTA");
        Sesion.Escribir("T_PUENTE_CUENTA");
        Assert.Equal(antes + 2, Sesion.Host.Evaluar("(T-PUENTE-VECES)"));
        // Two invocations and a function call still leave a single instance.
        Assert.Equal(1, PuenteContador.Creados);

        // T_CORRER no tiene UsePickSet: Error sin preguntar; la que lo tiene recibe la selección.
        var (id, r) = Sesion.Correr(() =>
        {
            // The line is created so there is an object to select.
            var id = Nueva(new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0))).ObjectId;
            Ed.SetImpliedSelection([id]);
            return (id, Ed.SelectImplied());
        });
        // The selection was set, but code inside Correr gets Error because that command lacks
        // UsePickSet.
        Assert.Equal(PromptStatus.Error, r.Status);
        // Clearing removes any "lanzar" left behind, so ConPickSet does not throw here.
        Avisos.Clear();
        Sesion.Escribir("T_PUENTE_PICKSET");
        Assert.Equal(PromptStatus.OK, Implicita!.Status);
        // The command with UsePickSet receives exactly the id that was set.
        Assert.Equal([id], Implicita.Value.GetObjectIds());
    }

    [Fact]
    public void BanderasDeLaOrdenEnCursoSeRestauran()
    {
        Sesion.Nuevo();
        Avisos.Clear();
        // Leaves an implied selection in place for the calls that follow.
        Sesion.Correr(() => Ed.SetImpliedSelection([Nueva(new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0))).ObjectId]));
        // Fuera de toda orden no hay banderas: se pregunta a ssget.
        Assert.Equal("\"OK\"", Linea("(T-PUENTE-IMPLICITA)"));
        // Makes the nested T_PUENTE_PICKSET throw once it has recorded its results.
        Avisos.Add("lanzar");
        var dentro = Sesion.Correr(() =>
        {
            var antes = Ed.SelectImplied().Status;
            // Una orden anidada que falla deja las banderas de la de fuera.
            Sesion.Host.Linea("T_PUENTE_PICKSET");
            return (antes, Ed.SelectImplied().Status, (string)Lisp.Eval("(T-PUENTE-IMPLICITA)")!);
        });
        // Error before, Error after and Error from Lisp: the failed inner command did not leave
        // its UsePickSet flag in place.
        Assert.Equal((PromptStatus.Error, PromptStatus.Error, "Error"), dentro);
        Assert.Equal(PromptStatus.OK, Implicita!.Status);
        // Inside the inner command, the Lisp function had seen OK.
        Assert.Contains("funcion:OK", Avisos);
    }

    // --- 3. Invocar una función Lisp ---

    [Fact]
    public void FuncionConArgumentosYResultBuffer()
    {
        Sesion.Nuevo();
        // The echo reprints the arguments as Lisp read them.
        Assert.Equal("(1 2.5 \"a\" (1 2 3) (1 . 2) T nil)", Linea("(T-PUENTE-ARGS 1 2.5 \"a\" '(1 2 3) '(1 . 2) T nil)"));
        // Integers arrive as int, reals as double, lists as object[], a dotted pair as DottedPair,
        // T as Symbol.T and nil as null.
        Assert.Equal(new object?[] { 1, 2.5, "a", new object[] { 1, 2, 3 }, new DottedPair(1, 2), Symbol.T, null }, Recibidos);

        // In a ResultBuffer 40000 no longer fits Int16 and becomes Int32; a list of three or two
        // numbers becomes a point, so it prints as reals, and any other list is framed by
        // ListBegin and ListEnd.
        Assert.Equal("(1 40000 2.5 \"a\" (1.0 2.0 3.0) (1.0 2.0) (1 \"b\") (1 . 2) T nil)",
            Linea("(T-PUENTE-RB 1 40000 2.5 \"a\" '(1 2 3) '(1 2) '(1 \"b\") '(1 . 2) T nil)"));
        // Short names for the expected type codes; the dotted pair reads as ListBegin, Int16,
        // DottedPair, Int16, ListEnd.
        var d = LispDataType.ListBegin; var f = LispDataType.ListEnd; var s = LispDataType.Int16;
        Assert.Equal(new[] { s, LispDataType.Int32, LispDataType.Double, LispDataType.Text, LispDataType.Point3d, LispDataType.Point2d,
                d, s, LispDataType.Text, f, d, s, LispDataType.DottedPair, s, f, LispDataType.T_atom, LispDataType.Nil },
            RbRecibido!.AsArray().Select(t => (LispDataType)t.TypeCode));

        // Any other exception prints as its full type name followed by its message.
        Assert.Equal("; error: System.InvalidOperationException: fallo adrede", Linea("(T-PUENTE-LANZA \"x\")"));
    }

    [Fact]
    public void ArgumentosLeidosYErroresDeUnaFuncion()
    {
        Sesion.Nuevo();
        // The point gives (entlast) an entity, whose name prints as 20.
        Sesion.Correr(() => Nueva(new DBPoint(new Point3d(1, 1, 0))));
        // Covers NaN, a real written as 5.0, a quoted symbol, an entity name, a selection set and
        // a VLA object.
        Assert.Equal("(NaN 5.0 abc <Entity name: 20> <Selection set: 1> #<VLA-OBJECT IAcadApplication>)",
            Linea("(T-PUENTE-ARGS NaN 5.0 'abc (entlast) (ssget \"_X\") (vlax-get-acad-object))"));
        // NaN must arrive as a double NaN, and 5.0 as a double rather than an int.
        Assert.True(Recibidos![0] is double n && double.IsNaN(n));
        Assert.IsType<double>(Recibidos[1]);
        Assert.Equal(new Symbol("abc"), Recibidos[2]);
        Assert.Equal(new EntityName(0x20), Recibidos[3]);
        // The selection set arrives as a PickSet that holds the one entity.
        Assert.Equal([new EntityName(0x20)], Assert.IsType<PickSet>(Recibidos[4]).Entities);
        Assert.Equal("VLA-OBJECT IAcadApplication", Assert.IsType<LispObject>(Recibidos[5]).Type);
        // Sin argumentos: un object[] vacío, y un ResultBuffer nulo.
        Linea("(T-PUENTE-ARGS)");
        // With no arguments the function still gets an array, just an empty one.
        Assert.Empty(Recibidos);
        // Set to a non-null value first, so the null that follows proves the call stored it.
        RbRecibido = new ResultBuffer();
        Assert.Equal("nil", Linea("(T-PUENTE-RB)"));
        Assert.Null(RbRecibido);
        // Un ResultBuffer de un solo valor vuelve sin lista.
        Assert.Equal("9", Linea("(T-PUENTE-VALOR \"rbuno\")"));
        // LispException pasa su mensaje; una cancelación llega como tal.
        Assert.Equal("; error: mensaje lisp", Linea("(T-PUENTE-LANZA \"lisp\")"));
        // Cancellation does not print the exception type, unlike the generic case.
        Assert.Equal("; error: Función cancelada", Linea("(T-PUENTE-LANZA \"cancelada\")"));
    }

    /// <summary>
    /// For example "id" is layer zero, whose handle b prints as an entity name; "entidadnueva" has
    /// no database and prints nil, and an infinite double prints as NaN.
    /// </summary>
    [Theory]
    [InlineData("long", "3E+09")]
    [InlineData("longcorto", "5")]
    [InlineData("infinito", "NaN")]
    [InlineData("falso", "nil")]
    [InlineData("cierto", "T")]
    [InlineData("cadena", "\"abc\"")]
    [InlineData("lista", "(1 \"x\" nil)")]
    [InlineData("par", "(1 . \"b\")")]
    [InlineData("simbolo", "FOO")]
    [InlineData("punto", "(1.0 2.0 3.0)")]
    [InlineData("punto2d", "(1.0 2.0)")]
    [InlineData("id", "<Entity name: b>")]
    [InlineData("idnulo", "nil")]
    [InlineData("entidad", "<Entity name: 20>")]
    [InlineData("entidadnueva", "nil")]
    [InlineData("typedvalue", "(8 . \"0\")")]
    [InlineData("otro", "; error: System.ArgumentException: AutoLISP no admite System.Object")]
    public void ResultadoCodificado(string clave, string impreso)
    {
        Sesion.Nuevo();
        // Each case starts a new session, so entity handles such as 20 are repeatable.
        Assert.Equal(impreso, Linea($"(T-PUENTE-VALOR \"{clave}\")"));
    }

    // --- 4. Avisos del anfitrión ---

    [Fact]
    public void AvisosLleganASusManejadores()
    {
        Sesion.Nuevo();
        var dm = Application.DocumentManager;
        var doc = dm.MdiActiveDocument;
        // Each handler logs its event with the global command name.
        CommandEventHandler ini = (_, e) => Avisos.Add("inicio " + e.GlobalCommandName), fin = (_, e) => Avisos.Add("fin " + e.GlobalCommandName),
            fallo = (_, e) => Avisos.Add("fallo " + e.GlobalCommandName), cancel = (_, e) => Avisos.Add("cancelada " + e.GlobalCommandName);
        DocumentCollectionEventHandler creado = (_, e) => Avisos.Add("creado"), activado = (_, e) => Avisos.Add("activado"), destruir = (_, e) => Avisos.Add("destruir");
        // Object handlers log the type and handle so appends, changes and erasures can be told
        // apart.
        ObjectEventHandler anadido = (_, e) => Avisos.Add("añadido " + e.DBObject.GetType().Name + " " + e.DBObject.Handle),
            modificado = (_, e) => Avisos.Add("modificado " + e.DBObject.Handle);
        ObjectErasedEventHandler borrado = (_, e) => Avisos.Add("borrado " + e.DBObject.ObjectId.Handle + " " + e.Erased);
        // Handlers are attached inside Correr and removed the same way in finally, so they don't
        // stay attached for later tests.
        Sesion.Correr(() =>
        {
            doc.CommandWillStart += ini; doc.CommandEnded += fin; doc.CommandFailed += fallo; doc.CommandCancelled += cancel;
            dm.DocumentCreated += creado; dm.DocumentActivated += activado; dm.DocumentToBeDestroyed += destruir;
            Db.ObjectAppended += anadido; Db.ObjectModified += modificado; Db.ObjectErased += borrado;
        });
        try
        {
            // Cleared only after the handlers are attached, so only the commands below are logged.
            Avisos.Clear();
            Sesion.Escribir("T_PUENTE_BIEN");
            Sesion.Escribir("T_PUENTE_MAL");
            // "^C" answers the getstring prompt, so the command is cancelled.
            Sesion.Escribir("T_PUENTE_PIDE", "^C");
            // Lines starting with "!" send a host event by name; ENDDWGOPEN should raise created
            // and then activated.
            Sesion.Escribir("!ENDDWGOPEN");
            // BEGINCLOSE should raise DocumentToBeDestroyed.
            Sesion.Escribir("!BEGINCLOSE");
            Assert.Equal(["inicio T_PUENTE_BIEN", "fin T_PUENTE_BIEN", "inicio T_PUENTE_MAL", "fallo T_PUENTE_MAL",
                "inicio T_PUENTE_PIDE", "cancelada T_PUENTE_PIDE", "creado", "activado", "destruir"], Avisos);

            // Correr runs as a command itself, so its start and end entries are filtered out
            // below.
            Sesion.Correr(() =>
            {
                Avisos.Clear();
                // Nueva commits on its own, which raises the append before the second transaction
                // starts.
                var l = (Line)Nueva(new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)));
                using var tr = doc.TransactionManager.StartTransaction();
                // Reopened for write so the change and the erasure are both reported.
                var w = (Line)tr.GetObject(l.ObjectId, OpenMode.ForWrite);
                w.EndPoint = new Point3d(2, 0, 0);
                w.Erase();
                tr.Commit();
            });
            // All three events carry handle 20, and the erasure reports Erased as true.
            Assert.Equal(["añadido Line 20", "modificado 20", "borrado 20 True"], Avisos.Where(a => !a.StartsWith("inicio") && !a.StartsWith("fin")));
        }
        finally
        {
            Sesion.Correr(() =>
            {
                doc.CommandWillStart -= ini; doc.CommandEnded -= fin; doc.CommandFailed -= fallo; doc.CommandCancelled -= cancel;
                dm.DocumentCreated -= creado; dm.DocumentActivated -= activado; dm.DocumentToBeDestroyed -= destruir;
                Db.ObjectAppended -= anadido; Db.ObjectModified -= modificado; Db.ObjectErased -= borrado;
            });
        }
    }

    [Fact]
    public void EventoConListaSinDatoODesconocido()
    {
        Sesion.Nuevo();
        var doc = Application.DocumentManager.MdiActiveDocument;
        // Brackets the name so that an empty name shows up as "[]".
        CommandEventHandler fin = (_, e) => Avisos.Add("[" + e.GlobalCommandName + "]");
        Sesion.Correr(() => doc.CommandEnded += fin);
        try
        {
            Avisos.Clear();
            // The first element of "a" is reported as the command name; the 2 does not show in the
            // handler's output.
            var a = Anfitrion.Anfitrion.Pedir(new JsonObject { ["op"] = "evento", ["n"] = "COMMANDENDED", ["a"] = new JsonArray("LINEA", 2) });
            // Without "a" the handler still runs, with an empty command name.
            var b = Anfitrion.Anfitrion.Pedir(new JsonObject { ["op"] = "evento", ["n"] = "COMMANDENDED" });
            // Both event requests reply with an empty object.
            Assert.Equal(("{}", "{}"), (a.ToJsonString(), b.ToJsonString()));
            Assert.Equal(["[LINEA]", "[]"], Avisos);
        }
        finally { Sesion.Correr(() => doc.CommandEnded -= fin); }
        // Unknown event names come back as an ArgumentException message.
        Assert.Equal("; error: System.ArgumentException: evento FOO?", Linea("!FOO"));
        // Operación desconocida e id fuera de rango: respuestas de error, no excepciones.
        Assert.Equal("""{"e":"op nada?"}""", Anfitrion.Anfitrion.Pedir(new JsonObject { ["op"] = "nada" }).ToJsonString());
        // An id that matches no registered entry comes back in the "e" field, not as a thrown
        // exception.
        Assert.StartsWith("System.ArgumentOutOfRangeException",
            Anfitrion.Anfitrion.Pedir(new JsonObject { ["op"] = "invocar", ["id"] = 99999 })["e"]!.GetValue<string>());
    }

    // --- 5. Terminar ---

    [Fact]
    public void TerminarLlamaUnaSolaVez()
    {
        Sesion.Nuevo();
        // Cleared because the count check in the Terminate methods depends on the list starting
        // empty.
        PuenteApp.Finales.Clear();
        // The reply is "{}" even though one Terminate throws.
        Assert.Equal("{}", Anfitrion.Anfitrion.Pedir(new JsonObject { ["op"] = "terminar" }).ToJsonString());
        // Las dos, aunque la primera falle y aunque el Initialize de la mala fallara.
        Assert.Equal(["buena", "mala"], PuenteApp.Finales.Order());
        Anfitrion.Anfitrion.Pedir(new JsonObject { ["op"] = "terminar" });
        // A second "terminar" adds nothing, since the count is still 2.
        Assert.Equal(2, PuenteApp.Finales.Count);
    }

    // --- 6. Lisp.Call y Lisp.Eval ---

    [Fact]
    public void LispCallYEvalDesdeUnComplemento()
    {
        Sesion.Nuevo();
        // Call takes a function name plus arguments, and Eval takes source text; TEXTSIZE is 2.5
        // in a new session.
        var (capa, altura) = Sesion.Correr(() => (Lisp.Call("getvar", "CLAYER"), Lisp.Eval("(getvar \"TEXTSIZE\")")));
        Assert.Equal("0", capa);
        Assert.Equal(2.5, altura);
        // An undefined function comes back as a LispException that is not marked cancelled.
        var e = Assert.Throws<LispException>(() => Sesion.Correr(() => Lisp.Call("no-existe", 1)));
        Assert.Equal("no hay definición de función: no-existe", e.Message);
        Assert.False(e.Cancelled);
        // Answering "^C" to the prompt gives a LispException with Cancelled set.
        Assert.True(Assert.Throws<LispException>(() => Sesion.Correr(() => Lisp.Call("getstring", "Texto: "), "^C")).Cancelled);
    }

    /// <summary>
    /// NoInlining keeps the first LispObject in this method's own frame, so it can be collected
    /// once the method returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static LispObject Gemelo()
    {
        // Dos LispObject del mismo objeto; el primero se pierde.
        var a = (LispObject)Lisp.Call("vlax-get-acad-object")!;
        // Passing the same object twice and keeping the second copy leaves two wrappers for one
        // object.
        return (LispObject)((object?[])Lisp.Call("T-PUENTE-ARGS", a, a)!)[1]!;
    }

    [Fact]
    public void ObjetoFinalizadoSeLiberaEnElSiguienteViaje()
    {
        Sesion.Nuevo();
        var e = Assert.Throws<LispException>(() => Sesion.Correr(() =>
        {
            // Only the second wrapper stays referenced.
            var b = Gemelo();
            Assert.Equal("#<VLA-OBJECT IAcadApplication>", b.ToString());
            GC.Collect();
            // Runs the first wrapper's finaliser before the next call to Lisp.
            GC.WaitForPendingFinalizers();
            // Per the test name, a finalised object is freed on the next trip, which should
            // release the object both wrappers share.
            Lisp.Call("getvar", "CLAYER");
            Lisp.Call("T-PUENTE-ARGS", b);
        }));
        // The surviving wrapper now refers to a released object and fails with this message.
        Assert.Equal("objeto liberado", e.Message);
    }

    // --- 7. Variables de sistema ---

    [Fact]
    public void VariablesDeSistema()
    {
        Sesion.Nuevo();
        var (capa, altura) = Sesion.Correr(() =>
        {
            // SetSystemVariable writes a value that GetSystemVariable then reads back.
            Application.SetSystemVariable("TEXTSIZE", 3.5);
            return (Application.GetSystemVariable("CLAYER"), Application.GetSystemVariable("TEXTSIZE"));
        });
        Assert.Equal(("0", (object)3.5), (capa, altura));
        // A name that does not exist is rejected with a LispException.
        var e = Assert.Throws<LispException>(() => Sesion.Correr(() => Application.SetSystemVariable("NOEXISTE", 1)));
        Assert.Equal("variable rechazada: NOEXISTE", e.Message);
    }

    [Fact]
    public void PropiedadesDeLaBaseSobreGetvar()
    {
        Sesion.Nuevo();
        var r = Sesion.Correr(() =>
        {
            // The starting values are the layer handle 0xB, ByLayer lineweight, millimetres and a
            // ByLayer colour.
            var l = new List<object?> { Db.Clayer.Handle.Value, Db.Celweight, Db.Insunits, Db.Cecolor.ColorMethod };
            // Setting CECOLOR through Lisp must show up in Db.Cecolor, which becomes ByBlock with
            // index 0.
            Lisp.Call("setvar", "CECOLOR", "BYBLOCK");
            l.AddRange([Db.Cecolor.ColorMethod, Db.Cecolor.ColorIndex]);
            // "3" becomes an ACI colour with index 3.
            Lisp.Call("setvar", "CECOLOR", "3");
            l.AddRange([Db.Cecolor.ColorMethod, Db.Cecolor.ColorIndex]);
            // Setting the property directly must show up through getvar, which returns "BYBLOCK".
            Db.Cecolor = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            l.Add(Lisp.Call("getvar", "CECOLOR"));
            Db.Celweight = LineWeight.LineWeight025;
            Db.Insunits = UnitsValue.Meters;
            // Setting Meters must make getvar report INSUNITS as 6.
            l.AddRange([Db.Celweight, Lisp.Call("getvar", "INSUNITS")]);
            return l;
        });
        Assert.Equal(new object?[] { 0xBL, LineWeight.ByLayer, UnitsValue.Millimeters, ColorMethod.ByLayer, ColorMethod.ByBlock, (short)0,
            ColorMethod.ByAci, (short)3, "BYBLOCK", LineWeight.LineWeight025, 6 }, r);
    }
}
