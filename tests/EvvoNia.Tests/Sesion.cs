/*
 * The harness: one stand-in host for the whole run, which loads this test assembly as its plug-in
 * through Puente.Llamar (op "cargar"). A test queues the lines a user would type and runs its code
 * inside the command T_CORRER (op "invocar"), as a plug-in's code runs; what the code throws there
 * reaches the test.
 */
using System.Runtime.ExceptionServices;
using EvvoNia.Runtime;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoNia.Tests;

/// <summary>Lo que el usuario va a escribir; sin más líneas, la entrada se acaba.</summary>
internal sealed class Teclado : TextReader
{
    public readonly Queue<string> Lineas = new();
    public override string? ReadLine() => Lineas.TryDequeue(out var l) ? l : null;
}

public static class Sesion
{
    private static readonly Teclado teclado = new();
    private static readonly StringWriter salida = new();
    internal static readonly Anfitrion.Anfitrion Host;
    /// <summary>Lo que el anfitrión escribió al cargar este ensamblado.</summary>
    public static readonly string Carga;
    private static Action? accion;
    private static System.Exception? fallo;

    static Sesion()
    {
        Host = new Anfitrion.Anfitrion(teclado, salida);
        Host.Cargar(typeof(Sesion).Assembly.Location);
        Carga = Leida();
    }

    /// <summary>Lo escrito desde la última lectura.</summary>
    public static string Leida()
    {
        var s = salida.ToString();
        salida.GetStringBuilder().Clear();
        return s;
    }

    /// <summary>Un dibujo nuevo, sin respuestas pendientes.</summary>
    public static void Nuevo()
    {
        Host.DibujoNuevo();
        teclado.Lineas.Clear();
        Leida();
    }

    /// <summary>Una línea escrita en la línea de comandos con las respuestas a sus peticiones; devuelve lo escrito.</summary>
    public static string Escribir(string linea, params string[] respuestas)
    {
        foreach (var r in respuestas) teclado.Lineas.Enqueue(r);
        Host.Linea(linea);
        return Leida();
    }

    /// <summary>Ejecuta el código dentro de la orden T_CORRER.</summary>
    public static void Correr(Action a, params string[] respuestas)
    {
        (accion, fallo) = (a, null);
        Escribir("T_CORRER", respuestas);
        if (fallo is not null) ExceptionDispatchInfo.Throw(fallo);
    }

    public static T Correr<T>(Func<T> f, params string[] respuestas)
    {
        T r = default!;
        Correr(() => { r = f(); }, respuestas);
        return r;
    }

    [CommandMethod("T_CORRER")]
    public static void Orden()
    {
        try { accion!(); }
        catch (System.Exception e) { fallo = e; throw; }
    }
}
