/*
 * What the application offers beside its documents: system variables through getvar and setvar,
 * the host's alert, the main window and the version of this API.
 */
using EvvoNia.Runtime;

namespace EvvoNia.Core;

internal static class Application
{
    internal static object? GetSystemVariable(string name) => Lisp.Call("getvar", name);

    internal static void SetSystemVariable(string name, object value) => Lisp.Call("setvar", name, value);

    internal static void ShowAlertDialog(string message) => Lisp.Call("alert", message);

    // Una sola ventana principal.
    internal static Windows.Window MainWindow { get; } = new();

    internal static Version? Version => typeof(Application).Assembly.GetName().Version;
}
