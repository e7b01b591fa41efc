/*
 * Routes the host's notifications, which arrive through Puente with op "evento", to the document,
 * the document collection or the database that raises them. Each group of notifications is asked
 * of the host the first time a plug-in adds a handler for one of its events.
 */
using EvvoNia.DatabaseServices;
using EvvoNia.Runtime;

namespace EvvoNia.ApplicationServices;

internal static class Eventos
{
    // Los grupos que ya se han pedido al ejecutor.
    private static readonly HashSet<string> pedidos = [];

    /// <summary>
    /// Commands carry the command name, as text or as the first item of a list; object
    /// notifications carry the entity name. Any other name is refused.
    /// </summary>
    internal static void Disparar(string n, object? a)
    {
        switch (n)
        {
            case "COMMANDWILLSTART" or "COMMANDENDED" or "COMMANDCANCELLED" or "COMMANDFAILED":
                Document.Activo.Comando(n, (a is object[] { Length: > 0 } l ? l[0] : a) as string ?? "");
                break;
            case "ENDDWGOPEN" or "BEGINCLOSE":
                DocumentCollection.Instancia.Dibujo(n);
                break;
            case "OBJECTAPPENDED" or "OBJECTMODIFIED" or "OBJECTERASED":
                Database.Activa.Objeto(n, ObjectId.De(a));
                break;
            default:
                throw new ArgumentException("evento " + n + "?");
        }
    }

    internal static void Comandos() => Pedir("COMANDOS");
    internal static void Dibujos() => Pedir("DIBUJOS");
    internal static void Objetos() => Pedir("OBJETOS");

    /// <summary>
    /// net--eventos makes the host send that group's notifications from now on; a group is asked
    /// once, and only marked as asked when the host accepted it.
    /// </summary>
    private static void Pedir(string grupo)
    {
        lock (pedidos)
        {
            if (pedidos.Contains(grupo)) return;
            Lisp.Call("net--eventos", grupo);
            pedidos.Add(grupo);
        }
    }
}
