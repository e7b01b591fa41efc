/*
 * Stand-in for the host drawing program (not the real one): reads the Lisp that is typed at its
 * command line or sent with "eval" (numbers, strings, symbols, lists and quotes) and prints values
 * the way a Lisp console shows them.
 */
using System.Globalization;
using System.Text;
using EvvoNia.Runtime;

namespace Anfitrion;

internal static class Lector
{
    /// <summary>Las expresiones del texto; los símbolos llegan como Symbol.</summary>
    internal static List<object?> Leer(string texto)
    {
        int i = 0;
        var r = new List<object?>();
        while (Saltar(texto, ref i)) r.Add(Uno(texto, ref i));
        return r;
    }

    private static bool Saltar(string t, ref int i)
    {
        while (i < t.Length && (char.IsWhiteSpace(t[i]) || t[i] == ';'))
            if (t[i++] == ';') while (i < t.Length && t[i] != '\n') i++;
        return i < t.Length;
    }

    private static object? Uno(string t, ref int i)
    {
        char c = t[i];
        if (c == '\'') { i++; Saltar(t, ref i); return new object?[] { new Symbol("quote"), Uno(t, ref i) }; }
        if (c == ')') throw new FormatException("')' de más");
        if (c == '(')
        {
            i++;
            var l = new List<object?>();
            while (true)
            {
                if (!Saltar(t, ref i)) throw new FormatException("falta ')'");
                if (t[i] == ')') { i++; return l.ToArray(); }
                // (a . b) es un par con punto.
                if (t[i] == '.' && i + 1 < t.Length && (char.IsWhiteSpace(t[i + 1]) || t[i + 1] == '(') && l.Count == 1)
                {
                    i++;
                    Saltar(t, ref i);
                    var cdr = Uno(t, ref i);
                    Saltar(t, ref i);
                    if (i >= t.Length || t[i++] != ')') throw new FormatException("par con punto mal cerrado");
                    return new DottedPair(l[0], cdr);
                }
                l.Add(Uno(t, ref i));
            }
        }
        if (c == '"')
        {
            var sb = new StringBuilder();
            for (i++; i < t.Length && t[i] != '"'; i++)
            {
                if (t[i] == '\\' && i + 1 < t.Length)
                    sb.Append(t[++i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', var x => x });
                else sb.Append(t[i]);
            }
            if (i++ >= t.Length) throw new FormatException("falta '\"'");
            return sb.ToString();
        }
        int ini = i;
        while (i < t.Length && !char.IsWhiteSpace(t[i]) && t[i] is not ('(' or ')' or '\'' or '"' or ';')) i++;
        var atomo = t[ini..i];
        if (int.TryParse(atomo, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)) return n;
        if (double.TryParse(atomo, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        return new Symbol(atomo);
    }

    /// <summary>Un valor como lo imprime Lisp.</summary>
    internal static string Texto(object? v) => v switch
    {
        null => "nil",
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        int i => i.ToString(CultureInfo.InvariantCulture),
        double d => Real(d),
        Symbol s => s.Name,
        EntityName e => "<Entity name: " + e.Handle.ToString("x") + ">",
        DottedPair p => "(" + Texto(p.Car) + " . " + Texto(p.Cdr) + ")",
        PickSet ps => "<Selection set: " + ps.Entities.Count + ">",
        Vla o => "#<" + o.Tipo + ">",
        object[] l => "(" + string.Join(" ", l.Select(Texto)) + ")",
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>Seis cifras significativas, y siempre con punto: 2.0, 0.333333.</summary>
    internal static string Real(double d)
    {
        var s = d.ToString("G6", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') || s.Contains('N') || s.Contains('∞') ? s : s + ".0";
    }
}
