/*
 * Stand-in for the host drawing program (not the real one): the start of the console host. It
 * connects to the API, loads the plug-in named on the command line and then runs the lines typed
 * on standard input until it ends.
 */
namespace Anfitrion;

internal static class Programa
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("uso: Anfitrion <complemento.dll>");
            return 2;
        }
        // Con la entrada redirigida se repite lo leído, para que la salida se lea como una sesión.
        var anfitrion = new Anfitrion(Console.In, Console.Out) { Eco = Console.IsInputRedirected };
        anfitrion.Cargar(args[0]);
        anfitrion.Sesion();
        return 0;
    }
}
