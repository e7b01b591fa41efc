/*
 * Stand-in for the host drawing program (not the real one): ssget and its filter lists, picking an
 * entity at a point (a block reference by the outlines of its block's entities), and the wildcard
 * match of names. A filter list is ANDed; -4 pairs open and
 * close <AND, <OR, <XOR and <NOT groups or put a relational test ("=", "!=", "<", ">=", "*" ...)
 * before the next pair; text is matched as a case-insensitive wildcard pattern; (-3 ("APP")) asks
 * for extended data of that application.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using EvvoNia.Runtime;

namespace Anfitrion;

internal static class Seleccion
{
    /// <summary>
    /// ssget. Modes: _X all, _I the implied selection, _L the last entity, _P the previous set,
    /// _W/_C a window or crossing window of two points, _WP/_CP a polygon, _F a fence; with no
    /// mode (or only ":S", ":L", ":$" options) the user picks. A filter list may come last.
    /// </summary>
    internal static PickSet? Ssget(Anfitrion a, object?[] args)
    {
        var dib = a.Dibujo;
        var l = args.ToList();
        object?[]? filtro = l.Count > 0 && l[^1] is object[] f && f.Length > 0 && f.All(EsPar) ? f : null;
        if (filtro is not null) l.RemoveAt(l.Count - 1);
        var modo = l.Count > 0 && l[0] is string m ? m.TrimStart('_').ToUpperInvariant() : "";
        IEnumerable<Objeto> r;
        switch (modo)
        {
            case "X":
                r = dib.Principales();
                break;
            case "I":
                r = Objetos(dib, dib.Implicito);
                break;
            case "L":
                r = dib.Entlast() is { } u ? [dib.Objetos[u.Handle]] : [];
                break;
            case "P":
                r = Objetos(dib, dib.Previo);
                break;
            case "W" or "C":
                var (p1, p2) = (Punto(l[1]), Punto(l[2]));
                r = EnArea(dib, [p1, [p2[0], p1[1], 0], p2, [p1[0], p2[1], 0]], modo == "C", true);
                break;
            case "WP" or "CP" or "F":
                var poligono = ((object?[])l[1]!).Select(Punto).ToList();
                r = EnArea(dib, poligono, modo != "WP", modo != "F");
                break;
            default:
                r = Elegir(a, modo, l.Count > 1 && l[1] is object[] { Length: > 0 } msg ? msg[0] as string : null);
                break;
        }
        var lista = r.Where(o => filtro is null || Cumple(dib, o, filtro))
            .Where(o => !modo.Contains(":L") || !Bloqueada(dib, o)).Select(o => Dibujo.E(o.H)).Distinct().ToList();
        if (lista.Count == 0) return null;
        return dib.Previo = new PickSet(lista);
    }

    private static bool EsPar(object? x) => x is DottedPair { Car: int } || x is object[] { Length: > 1 } a && a[0] is int;

    private static IEnumerable<Objeto> Objetos(Dibujo dib, PickSet? ps)
        => ps?.Entities.Select(e => dib.Vivo(e)).OfType<Objeto>() ?? [];

    internal static double[] Punto(object? p) => p is object[] { Length: 2 or 3 } a && a.All(x => x is int or double)
        ? [N(a[0]), N(a[1]), a.Length > 2 ? N(a[2]) : 0]
        : throw new ArgumentException("punto erróneo: " + Lector.Texto(p));

    internal static double N(object? x) => x is int i ? i : x is double d ? d : throw new ArgumentException("número erróneo: " + Lector.Texto(x));

    /// <summary>Dentro del polígono o, si cruzar, también lo que lo cruza (con cerrado false es un borde abierto).</summary>
    private static IEnumerable<Objeto> EnArea(Dibujo dib, List<double[]> poligono, bool cruzar, bool cerrado)
        => dib.Principales().Where(o => Trazos(dib, o) is { Count: > 0 } t
            && (cerrado && t.All(x => Geometria.Dentro(x, poligono)) || cruzar && t.Any(x => Geometria.Cruza(x, poligono, cerrado))));

    /// <summary>
    /// The XY outlines that selection and picking test: an INSERT's are those of its block's
    /// entities, moved by the insert's own transform (its insertion point when the block has none).
    /// </summary>
    internal static List<List<double[]>> Trazos(Dibujo dib, Objeto o)
    {
        if (o.Tipo == "INSERT" && dib.Registro("BLOCK", o.Nombre) is { } blk)
        {
            var m = dib.Transformacion(o);
            var r = dib.Contenido(blk.H).SelectMany(h => Trazos(dib, dib.Objetos[h]))
                .Select(t => t.Select(p => Geometria.Aplicar(m, p)).ToList()).ToList();
            if (r.Count > 0) return r;
        }
        return Geometria.Trazo(dib.Lista(o).ToList()) is { } trazo ? [trazo] : [];
    }

    private static bool Bloqueada(Dibujo dib, Objeto o)
        => dib.Registro("LAYER", o.G(8) as string ?? "0")?.G(70) is int f && (f & 4) != 0;

    /// <summary>
    /// The user's picks, one line at a time until an empty line (one line with ":S"): entity
    /// handles separated by spaces, or two corners "x,y x,y" for a window (a crossing one when
    /// drawn right to left).
    /// </summary>
    private static IEnumerable<Objeto> Elegir(Anfitrion a, string modo, string? mensaje)
    {
        var r = new List<Objeto>();
        while (true)
        {
            var linea = a.LeerLinea("\n" + (mensaje ?? "Designe objetos: "));
            if (linea.Length == 0) break;
            var partes = linea.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 2 && partes.All(p => p.Contains(',')))
            {
                var (p1, p2) = (Punto(Lector.Leer("(" + partes[0].Replace(',', ' ') + ")")[0]), Punto(Lector.Leer("(" + partes[1].Replace(',', ' ') + ")")[0]));
                r.AddRange(EnArea(a.Dibujo, [p1, [p2[0], p1[1], 0], p2, [p1[0], p2[1], 0]], p2[0] < p1[0], true));
            }
            else
                foreach (var p in partes)
                {
                    if (a.Dibujo.Handent(p) is { } e && a.Dibujo.Objetos[e.Handle] is var o && a.Dibujo.EnEspacio(o)) r.Add(o);
                    else a.Escribe("No se encuentra " + p + ".\n");
                }
            if (modo.Contains(":S")) break;
        }
        return r;
    }

    /// <summary>La entidad más cercana al punto, dentro de PICKBOX unidades, de las dadas.</summary>
    internal static Objeto? Designar(Dibujo dib, IEnumerable<Objeto> candidatas, double[] p)
    {
        double tol = Convert.ToDouble(dib.Variables["PICKBOX"], CultureInfo.InvariantCulture);
        return candidatas.Select(o => (o, d: Trazos(dib, o).Select(t => Geometria.Distancia(t, p)).DefaultIfEmpty(double.MaxValue).Min()))
            .Where(x => x.d <= tol).OrderBy(x => x.d).Select(x => x.o).FirstOrDefault();
    }

    // --- Filtros ---

    internal static bool Cumple(Dibujo dib, Objeto o, object?[] filtro)
    {
        int i = 0;
        return Terminos(dib, o, filtro, ref i, null).All(x => x);
    }

    private static List<bool> Terminos(Dibujo dib, Objeto o, object?[] f, ref int i, string? fin)
    {
        var r = new List<bool>();
        string? rel = null;
        while (i < f.Length)
        {
            var x = f[i++];
            if (x is DottedPair { Car: -4, Cdr: string op })
            {
                var u = op.Trim().ToUpperInvariant();
                // Solo <AND <OR <XOR <NOT abren un grupo y AND> OR> XOR> NOT> lo cierran; lo demás es una relación.
                if (u is "<AND" or "<OR" or "<XOR" or "<NOT")
                {
                    var g = Terminos(dib, o, f, ref i, u[1..] + ">");
                    r.Add(u[1..] switch
                    {
                        "AND" => g.All(b => b),
                        "OR" => g.Any(b => b),
                        "XOR" when g.Count == 2 => g[0] != g[1],
                        "NOT" when g.Count == 1 => !g[0],
                        _ => throw new ArgumentException("filtro erróneo: " + op),
                    });
                }
                else if (u is "AND>" or "OR>" or "XOR>" or "NOT>")
                    return u == fin ? r : throw new ArgumentException("filtro erróneo: " + op);
                else rel = op.Trim();
                continue;
            }
            r.Add(Prueba(dib, o, x, rel));
            rel = null;
        }
        return fin is null ? r : throw new ArgumentException("filtro sin cerrar: <" + fin[..^1]);
    }

    private static bool Prueba(Dibujo dib, Objeto o, object? x, string? rel)
    {
        if (x is object[] { Length: > 1 } x3 && x3[0] is -3)
            return x3.Skip(1).OfType<object[]>().All(g => o.Xdatos.Any(a => Coincide(a[0] as string ?? "", g[0] as string ?? "")));
        var (codigo, patron) = x switch
        {
            DottedPair { Car: int c } p => (c, p.Cdr),
            object[] a => ((int)a[0]!, (object?)a[1..]),
            _ => throw new ArgumentException("filtro erróneo: " + Lector.Texto(x)),
        };
        // Sin color es PORCAPA (256); sin tipo de línea, ByLayer.
        var valor = codigo == 0 ? o.Tipo : o.G(codigo) ?? codigo switch { 62 => 256, 6 => "ByLayer", 8 => "0", _ => null };
        if (valor is object[] pt) valor = pt[1..];
        if (rel == "*") return true;
        switch (valor, patron)
        {
            case (string s, string w):
                bool c = Coincide(s, w);
                return rel is null or "=" ? c : rel is "!=" or "/=" or "<>" ? !c : throw new ArgumentException("relación de texto: " + rel);
            case (int or double, int or double):
                return Comparar(N(valor), N(patron), rel ?? "=");
            case (object[] v, object[] w):
                var ops = (rel ?? "=").Split(',');
                return v.Length >= w.Length && w.Select((y, k) => Comparar(N(v[k]), N(y), ops[Math.Min(k, ops.Length - 1)])).All(b => b);
            case (EntityName e1, EntityName e2):
                return e1 == e2;
            default:
                return false;
        }
    }

    private static bool Comparar(double a, double b, string op) => op.Trim() switch
    {
        "=" => Math.Abs(a - b) <= 1e-10,
        "!=" or "/=" or "<>" => Math.Abs(a - b) > 1e-10,
        "<" => a < b,
        "<=" => a <= b,
        ">" => a > b,
        ">=" => a >= b,
        "*" => true,
        "&" => ((int)a & (int)b) != 0,
        "&=" => ((int)a & (int)b) == (int)b,
        _ => throw new ArgumentException("relación errónea: " + op),
    };

    /// <summary>
    /// Wildcard match, ignoring case: alternatives separated by commas, a leading ~ negates,
    /// * any text, ? one character, # a digit, @ a letter, . neither, [..] one of (with ~ none of),
    /// ` quotes the next character.
    /// </summary>
    internal static bool Coincide(string texto, string patron)
    {
        foreach (var alternativa in Partir(patron))
        {
            bool no = alternativa.StartsWith('~');
            var sb = new StringBuilder("^");
            var p = no ? alternativa[1..] : alternativa;
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                if (c == '[' && p.IndexOf(']', i + 1) is var j && j > i + 1)
                {
                    var clase = p[(i + 1)..j];
                    sb.Append('[').Append(clase.StartsWith('~') ? "^" + Regex.Escape(clase[1..]) : Regex.Escape(clase)).Append(']');
                    i = j;
                    continue;
                }
                sb.Append(c switch
                {
                    '*' => ".*",
                    '?' => ".",
                    '#' => "[0-9]",
                    '@' => "\\p{L}",
                    '.' => "[^\\p{L}0-9]",
                    '`' when i + 1 < p.Length => Regex.Escape(p[++i].ToString()),
                    _ => Regex.Escape(c.ToString()),
                });
            }
            sb.Append('$');
            if (Regex.IsMatch(texto, sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline) != no) return true;
        }
        return false;
    }

    /// <summary>Las alternativas de un patrón: las comas que no van citadas con `.</summary>
    private static IEnumerable<string> Partir(string patron)
    {
        int ini = 0;
        for (int i = 0; i < patron.Length; i++)
        {
            if (patron[i] == '`') i++;
            else if (patron[i] == ',') { yield return patron[ini..i]; ini = i + 1; }
        }
        yield return patron[ini..];
    }
}
