/*
 * The base of the prompt options, the point and corner options, the keyword list that initget
 * takes, and the status of a prompt. A keyword has a global name, which the code sees, and a local
 * name, which the user types; SetMessageAndKeywords reads the local names from the brackets of the
 * message, "Pick [Yes/No]: ", and pairs them in order with the global names.
 */
using EvvoNia.Geometry;
using EvvoNia.Runtime;

namespace EvvoNia.EditorInput;

public enum PromptStatus { None, OK, Cancel, Error, Keyword }

public enum SelectionMethod { NonGraphical }

/// <summary>Las palabras clave de una petición.</summary>
public sealed class KeywordCollection
{
    private readonly List<(string global, string local)> palabras = [];

    /// <summary>La palabra que vale cuando el usuario pulsa Intro, o null.</summary>
    public string? Default { get; set; }

    public void Add(string globalName) => Agregar(globalName, globalName);

    internal void Agregar(string global, string local) => palabras.Add((global, local));

    internal int Count => palabras.Count;

    /// <summary>The global name of a typed local or global name, ignoring case; null when none matches.</summary>
    internal string? Global(string typed)
        => palabras.FirstOrDefault(p => p.local.Equals(typed, StringComparison.OrdinalIgnoreCase)
                                     || p.global.Equals(typed, StringComparison.OrdinalIgnoreCase)).global;

    /// <summary>
    /// The list that initget takes: the local names and, when any differs, "_" and the global
    /// names, as in "Si No _Yes No".
    /// </summary>
    internal string Initget()
    {
        var locales = string.Join(" ", palabras.Select(p => p.local));
        return palabras.All(p => p.local == p.global) ? locales : locales + " _" + string.Join(" ", palabras.Select(p => p.global));
    }

    /// <summary>Los nombres locales como se muestran: "[Si/No]".</summary>
    internal string Mostrar() => "[" + string.Join("/", palabras.Select(p => p.local)) + "]";
}

/// <summary>Lo común a todas las peticiones: mensaje y palabras clave.</summary>
public abstract class PromptOptions
{
    // Cierto cuando las palabras ya vienen escritas en el mensaje.
    private bool enMensaje;

    protected PromptOptions(string message) => Message = message;

    public string Message { get; set; }

    public KeywordCollection Keywords { get; } = new();

    /// <summary>
    /// The local names are the text between the brackets split on '/', the global names are
    /// split on spaces; without brackets the local names are the global ones.
    /// </summary>
    public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
    {
        Message = messageAndKeywords;
        var globales = globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int a = messageAndKeywords.IndexOf('['), b = messageAndKeywords.IndexOf(']', a + 1);
        var locales = a >= 0 && b > a ? messageAndKeywords[(a + 1)..b].Split('/', StringSplitOptions.RemoveEmptyEntries) : globales;
        if (locales.Length != globales.Length)
            throw new Runtime.Exception(ErrorStatus.InvalidInput, messageAndKeywords);
        for (int i = 0; i < globales.Length; i++) Keywords.Agregar(globales[i], locales[i].Trim());
        enMensaje = a >= 0;
    }

    /// <summary>El valor por defecto como se muestra entre &lt;&gt;, o null.</summary>
    internal virtual string? DefectoTexto => null;

    /// <summary>
    /// The text shown to the user: the message with the keywords added with Add and the default
    /// value put before its closing colon, "Radius [Diameter] &lt;2.5&gt;: ".
    /// </summary>
    internal string Pregunta()
    {
        var extra = (Keywords.Count > 0 && !enMensaje ? " " + Keywords.Mostrar() : "") + (DefectoTexto is { } d ? " <" + d + ">" : "");
        if (extra.Length == 0) return Message;
        var m = Message.TrimEnd();
        return m.EndsWith(':') ? m[..^1] + extra + ": " : m + extra;
    }
}

/// <summary>Petición de un punto.</summary>
public sealed class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }

    public bool AllowNone { get; set; }
    public bool UseDashedLine { get; set; }
    public bool AllowArbitraryInput { get; set; }
    public bool UseBasePoint { get; set; }
    public Point3d BasePoint { get; set; }
}

/// <summary>Petición de la esquina opuesta de un rectángulo que parte de BasePoint.</summary>
public sealed class PromptCornerOptions : PromptOptions
{
    public PromptCornerOptions(string message, Point3d basePoint) : base(message) => BasePoint = basePoint;

    public bool AllowNone { get; set; }
    public Point3d BasePoint { get; set; }
}
