/*
 * Represents the single active document: Database is always Database.Activa, and Name, read-only
 * state and the running command come from getvar. Locks only record a mode. SendStringToExecute
 * sends text either as one LISP expression or as separate (command) arguments. Command events use
 * the same pattern as the other event sources: adding a handler calls Eventos.Comandos(), and
 * Comando raises the handler picked by notification name.
 */
using System.Collections;
using EvvoNia.DatabaseServices;
using EvvoNia.EditorInput;
using EvvoNia.Runtime;

namespace EvvoNia.ApplicationServices;

// El bloqueo no hace nada: solo recuerda el modo.
public sealed class DocumentLock : DisposableWrapper
{
    internal DocumentLock(DocumentLockMode mode) => Mode = mode;
    public DocumentLockMode Mode { get; }
}

public sealed class Document
{
    // Datos de usuario del documento.
    public Hashtable UserData { get; } = new();

    /// <summary>
    /// The Editor is built once, with this document.
    /// </summary>
    private Document() => Editor = new Editor(this);
    private CommandEventHandler? inicio, fin, cancelado, fallido;

    public Editor Editor { get; }
    public Database Database => Database.Activa;
    public TransactionManager TransactionManager => Database.TransactionManager;

    /// <summary>
    /// A null from either variable concatenates as empty.
    /// </summary>
    public string Name => (Lisp.Call("getvar", "DWGPREFIX") as string) + (Lisp.Call("getvar", "DWGNAME") as string);
    public bool IsActive => true;
    /// <summary>
    /// True only when WRITESTAT is integer 0.
    /// </summary>
    public bool IsReadOnly => Lisp.Call("getvar", "WRITESTAT") is 0;
    /// <summary>
    /// Gives an empty string when CMDNAMES is not a string.
    /// </summary>
    public string CommandInProgress => Lisp.Call("getvar", "CMDNAMES") as string ?? "";

    /// <summary>
    /// Neither overload checks anything, and the second ignores every argument except the mode.
    /// </summary>
    public DocumentLock LockDocument() => new(DocumentLockMode.Write);
    public DocumentLock LockDocument(DocumentLockMode lockMode, string? globalCommandName, string? localCommandName, bool promptIfFails)
        => new(lockMode);

    // Lo que empieza por '(' se evalúa tal cual como LISP; lo demás se parte por los
    // espacios y saltos de línea y cada trozo va como argumento de (command).
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
    {
        // Carriage returns go first, so "\r\n" line endings split the same way as "\n".
        var s = command.Replace("\r", "");
        // Leading whitespace is allowed before '(', and the whole string is evaluated without
        // trimming.
        if (s.TrimStart().StartsWith('(')) { Lisp.Eval(s); return; }
        // Los vacíos seguidos del final sobran; uno solo se queda como Intro.
        var tokens = s.Replace('\n', ' ').Split(' ').ToList();
        while (tokens.Count > 1 && tokens[^1].Length == 0 && tokens[^2].Length == 0) { tokens.RemoveAt(tokens.Count - 1); }
        // Empty or blank input trims down to a single empty token, and nothing is sent.
        if (tokens.Count > 0 && tokens[^1].Length == 0 && tokens.Count == 1) { return; }
        // The tokens are passed as the separate arguments of command.
        Lisp.Call("command", [.. tokens]);
    }

    /// <summary>
    /// Each add calls Eventos.Comandos() before storing the handler.
    /// </summary>
    public event CommandEventHandler CommandWillStart { add { Eventos.Comandos(); inicio += value; } remove => inicio -= value; }
    public event CommandEventHandler CommandEnded { add { Eventos.Comandos(); fin += value; } remove => fin -= value; }
    public event CommandEventHandler CommandCancelled { add { Eventos.Comandos(); cancelado += value; } remove => cancelado -= value; }
    public event CommandEventHandler CommandFailed { add { Eventos.Comandos(); fallido += value; } remove => fallido -= value; }

    // El LISP avisa de los cuatro momentos de un comando.
    internal void Comando(string n, string nombre)
    {
        // Any name not matched here, not only a failure notice, raises CommandFailed.
        var args = new CommandEventArgs(nombre);
        (n switch { "COMMANDWILLSTART" => inicio, "COMMANDENDED" => fin, "COMMANDCANCELLED" => cancelado, _ => fallido })?.Invoke(this, args);
    }

    internal static readonly Document Activo = new();
}

/// <summary>
/// Holds the command name that Comando passes in.
/// </summary>
public sealed class CommandEventArgs(string globalCommandName) : EventArgs
{
    public string GlobalCommandName { get; } = globalCommandName;
}

public sealed class DocumentCollectionEventArgs(Document document) : EventArgs
{
    public Document Document { get; } = document;
}
