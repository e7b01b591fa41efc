/*
 * Sends each request as a JSON object through Puente.LlamarRust. Call puts the function name under
 * "f" and the encoded arguments under "a", and Eval sends the source text under "eval".
 */
namespace EvvoNia.Runtime;

using System.Collections.Concurrent;
using System.Text.Json.Nodes;

/// <summary>Puente hacia el intérprete Lisp de EVVONIA. Cada viaje lleva, además de la
/// solicitud, los identificadores de los objetos que han dejado de alcanzables en C#.</summary>
public static class Lisp
{
    public static object? Call(string function, params object?[] args) =>
        Enviar(new JsonObject { ["f"] = function, ["a"] = Codec.Escribir(args) });

    public static object? Eval(string expression) =>
        Enviar(new JsonObject { ["eval"] = expression });

    internal static object? Enviar(JsonObject req)
    {
        // Drains every identifier queued by finalized LispObject instances into "free"; an empty
        // queue adds no field.
        if (!Sueltos.IsEmpty)
        {
            var lista = new JsonArray();
            while (Sueltos.TryDequeue(out long id)) lista.Add(id);
            req["free"] = lista;
        }
        var rpta = Puente.LlamarRust(req);
        // An "e" field means failure and takes precedence over "v".
        if (rpta["e"] is { } e)
            throw new LispException(e.GetValue<string>(),
                rpta["c"]?.GetValue<bool>() == true);
        return Codec.Leer(rpta["v"]);
    }

    internal static readonly ConcurrentQueue<long> Sueltos = new();
}
