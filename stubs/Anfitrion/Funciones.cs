/*
 * Stand-in for the host drawing program (not the real one): the Lisp functions that the API calls,
 * answered over the in-memory drawing. Each takes its arguments as the API sends them and returns
 * what the host's own function returns; nil is null. The prompt functions read the next typed line
 * as the user's answer: a point as "x,y[,z]" (or "@dx,dy" from the base point), a number, a
 * keyword given to initget, or an empty line for Enter; "^C" cancels. Of the host's own commands,
 * command runs only those that the API sends.
 */
using System.Globalization;
using EvvoNia.Runtime;

namespace Anfitrion;

internal static class Funciones
{
    private delegate object? Funcion(Anfitrion a, object?[] x);

    // Lo que el último initget dejó para la siguiente petición: bits y palabras clave.
    private static (int bits, string palabras) init = (0, "");
    // Los bits de la petición en curso.
    private static int bits;

    private static readonly Dictionary<string, Funcion> tabla = new(StringComparer.OrdinalIgnoreCase)
    {
        ["getvar"] = (a, x) => Getvar(a.Dibujo, Texto(x, 0)),
        ["setvar"] = (a, x) => Setvar(a.Dibujo, Texto(x, 0), Arg(x, 1)),
        ["princ"] = (a, x) => { if (x.Length > 0) a.Escribe(x[0] as string ?? Lector.Texto(x[0])); return Arg(x, 0); },
        ["alert"] = (a, x) => { a.Escribe("\n** " + Texto(x, 0) + " **\n"); return null; },
        ["initget"] = (a, x) => { init = (x.OfType<int>().FirstOrDefault(), x.OfType<string>().FirstOrDefault() ?? ""); return null; },
        ["getpoint"] = (a, x) => Pedir(a, x, (l, b) => LeerPunto(l, b)),
        ["getcorner"] = (a, x) => Pedir(a, x, (l, b) => LeerPunto(l, b)),
        ["getdist"] = (a, x) => Pedir(a, x, (l, b) => Distancia(a, l, b)),
        ["getangle"] = (a, x) => Pedir(a, x, (l, b) => Angulo(a, l, b, false)),
        ["getorient"] = (a, x) => Pedir(a, x, (l, b) => Angulo(a, l, b, true)),
        ["getreal"] = (a, x) => Pedir(a, x, (l, _) => Numero(l) is { } d ? (object)d : null),
        ["getint"] = (a, x) => Pedir(a, x, (l, _) => int.TryParse(l, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i) && i is >= short.MinValue and <= short.MaxValue ? i : null),
        ["getkword"] = (a, x) => Pedir(a, x, (_, _) => null),
        ["getstring"] = (a, x) => Cadena(a, x),
        ["entsel"] = (a, x) => Entsel(a, x),
        ["nentselp"] = (a, x) => Nentselp(a, x),
        ["getfiled"] = (a, x) => a.LeerLinea(Archivo(x)) is { Length: > 0 } f ? f : null,
        ["findfile"] = (a, x) => Buscar(a.Dibujo, Texto(x, 0)),
        ["ssget"] = (a, x) => Seleccion.Ssget(a, x),
        ["sssetfirst"] = (a, x) => { a.Dibujo.Implicito = Arg(x, 1) as PickSet; return Symbol.T; },
        ["command"] = (a, x) => a.Orden(x),
        ["regen"] = (a, x) => null,
        ["rtos"] = (a, x) => Rtos(a.Dibujo, x),
        ["angtos"] = (a, x) => Angtos(a.Dibujo, x),
        ["entget"] = (a, x) => a.Dibujo.Vivo(Arg(x, 0)) is { } o ? a.Dibujo.Lista(o, Arg(x, 1) as object?[]) : null,
        ["entmod"] = (a, x) => a.Dibujo.Entmod(Lista(x, 0)) ? x[0] : null,
        ["entmake"] = (a, x) => a.Dibujo.Entmake(Lista(x, 0)) is not null ? x[0] : null,
        ["entmakex"] = (a, x) => a.Dibujo.Entmake(Lista(x, 0)) is { H: > 0 } o ? Dibujo.E(o.H) : null,
        ["entdel"] = (a, x) => a.Dibujo.Entdel(Arg(x, 0)),
        ["entnext"] = (a, x) => a.Dibujo.Entnext(Arg(x, 0)),
        ["entlast"] = (a, x) => a.Dibujo.Entlast(),
        ["handent"] = (a, x) => a.Dibujo.Handent(Texto(x, 0)),
        ["tblsearch"] = (a, x) => a.Dibujo.Registro(Texto(x, 0), Texto(x, 1))?.Datos.ToArray(),
        ["tblobjname"] = (a, x) => a.Dibujo.Registro(Texto(x, 0), Texto(x, 1)) is { } o ? Dibujo.E(o.H) : null,
        ["regapp"] = (a, x) => a.Dibujo.Entmake([Dibujo.Par(0, "APPID"), Dibujo.Par(2, Texto(x, 0)), Dibujo.Par(70, 0)]) is not null ? x[0] : null,
        ["namedobjdict"] = (a, x) => Dibujo.E(a.Dibujo.Diccionario),
        ["dictsearch"] = (a, x) => Entrada(a.Dibujo, x) is { } e && a.Dibujo.Vivo(e) is { } o ? a.Dibujo.Lista(o) : null,
        ["dictadd"] = (a, x) => Dictadd(a.Dibujo, x),
        ["dictremove"] = (a, x) => Dictremove(a.Dibujo, x),
        ["dictrename"] = (a, x) => Dictrename(a.Dibujo, x),
        ["vlax-get-acad-object"] = (a, x) => a.NuevoVla("VLA-OBJECT IAcadApplication", "APLICACION"),
        ["vla-get-ActiveDocument"] = (a, x) => a.NuevoVla("VLA-OBJECT IAcadDocument", "DOCUMENTO"),
        ["vla-get-TextStyles"] = (a, x) => a.NuevoVla("VLA-OBJECT IAcadTextStyles", "STYLE"),
        ["vla-item"] = (a, x) => a.Dibujo.Registro(Coleccion(x), Texto(x, 1)) is { } o
            ? a.NuevoVla("VLA-OBJECT", Dibujo.E(o.H)) : throw new ArgumentException("clave no encontrada: " + x[1]),
        ["vla-add"] = (a, x) => a.NuevoVla("VLA-OBJECT", Dibujo.E((a.Dibujo.Registro(Coleccion(x), Texto(x, 1))
            ?? a.Dibujo.Entmake([Dibujo.Par(0, Coleccion(x)), Dibujo.Par(2, Texto(x, 1))])
            ?? throw new ArgumentException("nombre no válido: " + x[1])).H)),
        ["vlax-ename->vla-object"] = (a, x) => a.NuevoVla("VLA-OBJECT", Dibujo.E(a.Dibujo.Obj(Arg(x, 0)).H)),
        ["vla-GetExtensionDictionary"] = (a, x) => Extension(a, x),
        ["vlax-put"] = (a, x) => Poner(a.Dibujo, x),
        ["vlax-get"] = (a, x) => Texto(x, 1).ToUpperInvariant() switch
        {
            "AREA" => Geometria.Area(a.Dibujo.Lista(a.Dibujo.Obj(Arg(x, 0))).ToList()),
            "VOLUME" => Geometria.Volumen(a.Dibujo.Lista(a.Dibujo.Obj(Arg(x, 0))).ToList()),
            _ => throw new ArgumentException("propiedad desconocida: " + x[1]),
        },
        ["vlax-invoke"] = (a, x) => Invocar(a, x),
        ["net--tabla"] = (a, x) => Array.Exists(Dibujo.Tablas, t => t.Equals(Texto(x, 0), StringComparison.OrdinalIgnoreCase))
            ? (object[])[Dibujo.E(a.Dibujo.Tabla(Texto(x, 0))), .. a.Dibujo.Registros(Texto(x, 0)).Select(o => (object)Dibujo.E(o.H))] : null,
        ["net--caja"] = (a, x) => Geometria.Caja(a.Dibujo.Lista(a.Dibujo.Obj(Arg(x, 0))).ToList()) is var (mn, mx)
            ? new object[] { mn.Cast<object>().ToArray(), mx.Cast<object>().ToArray() } : null,
        ["net--transformar"] = (a, x) => Transformar(a.Dibujo, x),
        ["net--atributo"] = (a, x) => a.Dibujo.Atributo(Arg(x, 0), Lista(x, 1)) is { } o ? Dibujo.E(o.H) : null,
        ["net--xrecord"] = (a, x) => Xrecord(a.Dibujo, x),
        ["net--bloque"] = (a, x) => a.Dibujo.Contenido(Bloque(a.Dibujo, Arg(x, 0)).H).Select(h => (object)Dibujo.E(h)).ToArray(),
        ["net--entmake"] = (a, x) => a.Dibujo.Entmake(Lista(x, 1), Bloque(a.Dibujo, Arg(x, 0)).H) is { H: > 0 } o ? Dibujo.E(o.H) : null,
        ["net--eventos"] = (a, x) => a.PedirAvisos(Texto(x, 0)),
    };

    internal static object? Llamar(Anfitrion a, string f, object?[] x)
    {
        if (f.StartsWith("vlax-curve-", StringComparison.OrdinalIgnoreCase))
            return Geometria.Curva(f["vlax-curve-".Length..], a.Dibujo.Lista(a.Dibujo.Obj(Arg(x, 0))).ToList(), x[1..]);
        return tabla.TryGetValue(f, out var g) ? g(a, x) : throw new InvalidOperationException("no hay definición de función: " + f);
    }

    // --- Argumentos ---

    private static object? Arg(object?[] x, int i) => i < x.Length ? x[i] : null;

    private static string Texto(object?[] x, int i) => Arg(x, i) as string ?? throw new ArgumentException("tipo de argumento erróneo: stringp " + Lector.Texto(Arg(x, i)));

    private static object?[] Lista(object?[] x, int i) => Arg(x, i) switch
    {
        object[] l => l,
        null => [],
        var v => throw new ArgumentException("tipo de argumento erróneo: listp " + Lector.Texto(v)),
    };

    private static double? Numero(string l) => double.TryParse(l, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static object[] Lisp(double[] p) => [p[0], p[1], p[2]];

    // --- Variables de sistema ---

    private static object? Getvar(Dibujo d, string n)
    {
        if (n.Equals("EXTMIN", StringComparison.OrdinalIgnoreCase) || n.Equals("EXTMAX", StringComparison.OrdinalIgnoreCase))
        {
            // Las de un dibujo vacío quedan al revés, como en uno nuevo.
            var cajas = d.Principales().Select(o => Geometria.Caja(d.Lista(o).ToList())).OfType<(double[] min, double[] max)>().ToList();
            bool min = n.Equals("EXTMIN", StringComparison.OrdinalIgnoreCase);
            if (cajas.Count == 0) return Lisp([min ? 1e20 : -1e20, min ? 1e20 : -1e20, min ? 1e20 : -1e20]);
            return Lisp(Enumerable.Range(0, 3).Select(k => min ? cajas.Min(c => c.min[k]) : cajas.Max(c => c.max[k])).ToArray());
        }
        return d.Variables.GetValueOrDefault(n);
    }

    /// <summary>Rechaza la variable desconocida o de solo lectura, el valor de otro tipo y el nombre de un registro que no existe.</summary>
    private static object? Setvar(Dibujo d, string n, object? v)
    {
        if (!d.Variables.TryGetValue(n, out var actual) || Dibujo.SoloLectura.Contains(n))
            throw new ArgumentException("variable rechazada: " + n);
        object? nuevo = (actual, v) switch
        {
            (string, string s) => s,
            (int, int i) => i,
            (double, int or double) => Seleccion.N(v),
            (object[], object?[] p) => Lisp(Seleccion.Punto(p)),
            _ => throw new ArgumentException("valor rechazado para " + n + ": " + Lector.Texto(v)),
        };
        var tablaDe = n.ToUpperInvariant() switch { "CLAYER" => "LAYER", "TEXTSTYLE" => "STYLE", "CELTYPE" => "LTYPE", "DIMSTYLE" => "DIMSTYLE", _ => null };
        if (tablaDe is not null && d.Registro(tablaDe, (string)nuevo!) is null)
            throw new ArgumentException("valor rechazado para " + n + ": " + Lector.Texto(v));
        d.Variables[n] = nuevo;
        return v;
    }

    private static object? Rtos(Dibujo d, object?[] x)
    {
        double n = Seleccion.N(Arg(x, 0));
        int modo = Arg(x, 1) as int? ?? (int)d.Variables["LUNITS"]!, prec = Arg(x, 2) as int? ?? (int)d.Variables["LUPREC"]!;
        return n.ToString((modo == 1 ? "E" : "F") + prec, CultureInfo.InvariantCulture);
    }

    /// <summary>En grados (AUNITS 0) o en radianes (3).</summary>
    private static object? Angtos(Dibujo d, object?[] x)
    {
        double a = Seleccion.N(Arg(x, 0));
        int modo = Arg(x, 1) as int? ?? (int)d.Variables["AUNITS"]!, prec = Arg(x, 2) as int? ?? (int)d.Variables["AUPREC"]!;
        return modo == 3 ? a.ToString("F" + prec, CultureInfo.InvariantCulture) + "r" : (a * 180 / Math.PI).ToString("F" + prec, CultureInfo.InvariantCulture);
    }

    /// <summary>La pregunta de getfiled: el título, el nombre por defecto y el filtro que el diálogo tomaría de las extensiones.</summary>
    private static string Archivo(object?[] x)
        => "\n" + Texto(x, 0) + (Arg(x, 1) is string { Length: > 0 } defecto ? " <" + defecto + ">" : "")
            + (Arg(x, 2) is string { Length: > 0 } ext ? " [" + string.Join(";", ext.Split(';').Select(e => "*." + e.Trim())) + "]" : "") + ": ";

    private static object? Buscar(Dibujo d, string f)
    {
        foreach (var r in new[] { f, Path.Combine((string)d.Variables["DWGPREFIX"]!, f) })
            if (File.Exists(r)) return Path.GetFullPath(r);
        return null;
    }

    // --- Órdenes del anfitrión ---

    /// <summary>
    /// The host's own commands that the API sends: -RENAME _B old new, -DIMSTYLE _R name,
    /// -LINETYPE _L name file and UCS _3 origin xpoint ypoint (in the current UCS). Any other
    /// command or option does nothing; command always answers nil.
    /// </summary>
    internal static object? Orden(Anfitrion a, string nombre, object?[] x)
    {
        var d = a.Dibujo;
        switch (nombre.ToUpperInvariant(), (Arg(x, 0) as string ?? "").TrimStart('_', '.').ToUpperInvariant())
        {
            case ("-RENAME", "B"):
                if (d.Registro("BLOCK", Texto(x, 1)) is { } blk && d.Registro("BLOCK", Texto(x, 2)) is null)
                {
                    // Los INSERT nombran su bloque: toman el nombre nuevo.
                    foreach (var o in d.Objetos.Values.Where(o => o.Tipo == "INSERT" && blk.Nombre.Equals(o.G(2) as string, StringComparison.OrdinalIgnoreCase)).Append(blk))
                        Dibujo.Poner(o.Datos, 2, Texto(x, 2));
                    d.Modificado(blk);
                }
                else a.Escribe("No se puede renombrar el bloque " + Texto(x, 1) + ".\n");
                break;
            case ("-DIMSTYLE", "R"):
                if (d.Registro("DIMSTYLE", Texto(x, 1)) is { } estilo) d.Variables["DIMSTYLE"] = estilo.Nombre;
                else a.Escribe("No se encuentra el estilo de cota " + Texto(x, 1) + ".\n");
                break;
            case ("-LINETYPE", "L"):
                if (TipoDeLinea(d, Texto(x, 1), Texto(x, 2)) is { } tipo) d.Entmake(tipo);
                else a.Escribe("No se encuentra el tipo de línea " + Texto(x, 1) + ".\n");
                break;
            case ("UCS", "3"):
                // Como en la orden real, los puntos están en el SCP actual: se pasan a universales.
                var (so, sx, sy) = (Seleccion.Punto(d.Variables["UCSORG"]), Seleccion.Punto(d.Variables["UCSXDIR"]), Seleccion.Punto(d.Variables["UCSYDIR"]));
                double[] sz = [sx[1] * sy[2] - sx[2] * sy[1], sx[2] * sy[0] - sx[0] * sy[2], sx[0] * sy[1] - sx[1] * sy[0]];
                double[] W(int i) => Geometria.Aplicar([sx[0], sy[0], sz[0], so[0], sx[1], sy[1], sz[1], so[1], sx[2], sy[2], sz[2], so[2]], Seleccion.Punto(Arg(x, i)));
                var o3 = W(1);
                var (ex, v) = (Eje(Geometria.Resta(W(2), o3)), Geometria.Resta(W(3), o3));
                // Y es la parte del tercer punto perpendicular a X.
                (d.Variables["UCSORG"], d.Variables["UCSXDIR"], d.Variables["UCSYDIR"]) = (Lisp(o3), Lisp(ex), Lisp(Eje(Geometria.Resta(v, Geometria.Por(ex, Geometria.Escalar(v, ex))))));
                break;
        }
        return null;
    }

    /// <summary>Un eje del SCP: el vector unitario; sin longitud, los puntos estaban alineados.</summary>
    private static double[] Eje(double[] v)
        => Geometria.Unitario(v) is var u && Geometria.Escalar(u, u) > 0 ? u : throw new ArgumentException("puntos alineados");

    /// <summary>
    /// The LTYPE record of a linetype in a .lin file (found as findfile finds it): its header line
    /// "*NAME,description" and the pattern line "A,dash,..." after it; a dash is positive, a gap
    /// negative and a dot 0. The [..] shapes of complex linetypes are left out. Null when missing.
    /// </summary>
    private static object?[]? TipoDeLinea(Dibujo d, string nombre, string archivo)
    {
        if (Buscar(d, archivo) is not string ruta) return null;
        var lineas = File.ReadAllLines(ruta).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith(';')).ToList();
        int i = lineas.FindIndex(l => l.StartsWith('*') && l[1..].Split(',')[0].Trim().Equals(nombre, StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= lineas.Count || !lineas[i + 1].StartsWith("A,", StringComparison.OrdinalIgnoreCase)) return null;
        var trazos = System.Text.RegularExpressions.Regex.Replace(lineas[i + 1][2..], @"\[[^\]]*\]", "").Split(',')
            .Select(t => Numero(t.Trim())).OfType<double>().ToList();
        return [Dibujo.Par(0, "LTYPE"), Dibujo.Par(2, lineas[i][1..].Split(',')[0].Trim()), Dibujo.Par(70, 0),
            Dibujo.Par(3, lineas[i].Split(',', 2) is [_, var desc] ? desc.Trim() : ""), Dibujo.Par(72, 65),
            Dibujo.Par(73, trazos.Count), Dibujo.Par(40, trazos.Sum(Math.Abs)), .. trazos.Select(t => Dibujo.Par(49, t))];
    }

    // --- Peticiones ---

    /// <summary>
    /// A get function: the base point and the prompt come from the arguments, initget's bits and
    /// keywords apply once. An empty line is nil unless bit 1 refuses it, a keyword answers with
    /// its global name, bits 2 and 4 refuse zero and negative numbers, and with bit 128 any other
    /// text comes back as it was typed; otherwise the prompt is asked again.
    /// </summary>
    private static object? Pedir(Anfitrion a, object?[] x, Func<string, double[]?, object?> leer)
    {
        (bits, var palabras) = init;
        init = (0, "");
        var basePt = x.FirstOrDefault(v => v is object[]) is { } b ? Seleccion.Punto(b) : null;
        var pregunta = x.OfType<string>().FirstOrDefault() ?? "";
        while (true)
        {
            var l = a.LeerLinea(pregunta);
            if (l.Length == 0)
            {
                if ((bits & 1) == 0) return null;
                a.Escribe("Se requiere un valor.\n");
                continue;
            }
            if (Clave(palabras, l) is { } k) return k;
            var v = leer(l, basePt);
            if (v is int or double && ((bits & 2) != 0 && Seleccion.N(v) == 0 || (bits & 4) != 0 && Seleccion.N(v) < 0))
            {
                a.Escribe((Seleccion.N(v) == 0 ? "El valor no puede ser cero." : "El valor debe ser positivo.") + "\n");
                continue;
            }
            if (v is not null) return v;
            if ((bits & 128) != 0) return l;
            a.Escribe("Entrada no válida.\n");
        }
    }

    /// <summary>
    /// The keyword typed, among initget's "Local1 Local2 _Global1 Global2": a whole name or the
    /// start of exactly one, ignoring case; it answers with the global name.
    /// </summary>
    private static string? Clave(string palabras, string l)
    {
        var partes = palabras.Split(" _", 2);
        var locales = partes[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var globales = partes.Length > 1 ? partes[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : locales;
        int i = Array.FindIndex(locales, k => k.Equals(l, StringComparison.OrdinalIgnoreCase));
        if (i < 0) i = Array.FindIndex(globales, k => k.Equals(l, StringComparison.OrdinalIgnoreCase));
        if (i < 0 && locales.Count(k => k.StartsWith(l, StringComparison.OrdinalIgnoreCase)) == 1)
            i = Array.FindIndex(locales, k => k.StartsWith(l, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? (i < globales.Length ? globales[i] : locales[i]) : null;
    }

    /// <summary>"x,y[,z]", o "@dx,dy[,dz]" desde el punto base.</summary>
    private static double[]? Punto(string l, double[]? basePt)
    {
        bool rel = l.StartsWith('@');
        var n = (rel ? l[1..] : l).Split(',').Select(s => Numero(s.Trim())).ToArray();
        if (n.Length is not (2 or 3) || n.Any(v => v is null)) return null;
        var p = new[] { n[0]!.Value, n[1]!.Value, n.Length > 2 ? n[2]!.Value : 0 };
        return rel && basePt is { } b ? [b[0] + p[0], b[1] + p[1], b[2] + p[2]] : p;
    }

    private static object? LeerPunto(string l, double[]? basePt) => Punto(l, basePt) is { } p ? Lisp(p) : null;

    /// <summary>Un número, o la distancia del punto base (o de un primer punto) al punto dado.</summary>
    private static object? Distancia(Anfitrion a, string l, double[]? basePt)
    {
        if (Numero(l) is { } d) return d;
        if (Punto(l, basePt) is not { } p) return null;
        var q = basePt ?? p;
        if (basePt is null && Punto(a.LeerLinea("\nSegundo punto: "), p) is { } p2) (q, p) = (p, p2);
        bool plano = (bits & 64) != 0;
        return Math.Sqrt(Math.Pow(p[0] - q[0], 2) + Math.Pow(p[1] - q[1], 2) + (plano ? 0 : Math.Pow(p[2] - q[2], 2)));
    }

    /// <summary>
    /// Degrees typed, or the direction from the base point (or a first point) to the point given.
    /// Typed angles count from ANGBASE, so getorient adds it and a picked direction has it taken
    /// off in getangle.
    /// </summary>
    private static object? Angulo(Anfitrion a, string l, double[]? basePt, bool orient)
    {
        double angbase = Seleccion.N(a.Dibujo.Variables["ANGBASE"]);
        double r;
        if (Numero(l) is { } g) r = g * Math.PI / 180 + (orient ? angbase : 0);
        else if (Punto(l, basePt) is { } p)
        {
            var q = basePt ?? p;
            if (basePt is null && Punto(a.LeerLinea("\nSegundo punto: "), p) is { } p2) (q, p) = (p, p2);
            r = Math.Atan2(p[1] - q[1], p[0] - q[0]) - (orient ? 0 : angbase);
        }
        else return null;
        r %= 2 * Math.PI;
        return r < 0 ? r + 2 * Math.PI : r;
    }

    /// <summary>getstring: without a true first argument the answer ends at its first space.</summary>
    private static object? Cadena(Anfitrion a, object?[] x)
    {
        init = (0, "");
        bool espacios = x.Length > 1 && x[0] is not null;
        var l = a.LeerLinea(x.OfType<string>().LastOrDefault() ?? "");
        return espacios ? l : l.Split(' ')[0];
    }

    /// <summary>
    /// The entity the user picks: its handle, or a point near it (within PICKBOX units). Nothing
    /// typed sets ERRNO 52, a pick that finds nothing ERRNO 7.
    /// </summary>
    private static (Objeto o, double[] p)? Designar(Anfitrion a, string pregunta, out string? clave)
    {
        var (_, palabras) = init;
        init = (0, "");
        var d = a.Dibujo;
        d.Variables["ERRNO"] = 0;
        var l = a.LeerLinea(pregunta);
        clave = l.Length > 0 ? Clave(palabras, l) : null;
        if (clave is not null) return null;
        (Objeto o, double[] p)? r = l.Length == 0 ? null
            : Punto(l, null) is { } p ? Seleccion.Designar(d, d.Principales(), p) is { } o ? (o, p) : null
            : d.Handent(l) is { } e && d.Objetos[e.Handle] is var o2 && d.EnEspacio(o2) ? (o2, Seleccion.Trazos(d, o2).FirstOrDefault()?[0] ?? [0, 0, 0]) : null;
        if (r is null) d.Variables["ERRNO"] = l.Length == 0 ? 52 : 7;
        return r;
    }

    private static object? Entsel(Anfitrion a, object?[] x)
        => Designar(a, x.OfType<string>().FirstOrDefault() ?? "\nDesigne objeto: ", out var k) is var (o, p)
            ? new object[] { Dibujo.E(o.H), Lisp(p) } : k;

    /// <summary>
    /// nentselp: a pick inside an INSERT answers the entity of the block with the block-to-world
    /// matrix (four rows) and the insert; a point given as argument picks without asking.
    /// </summary>
    private static object? Nentselp(Anfitrion a, object?[] x)
    {
        var d = a.Dibujo;
        (Objeto o, double[] p)? r;
        string? k = null;
        if (x.FirstOrDefault(v => v is object[]) is { } pt)
            r = Seleccion.Punto(pt) is var p && Seleccion.Designar(d, d.Principales(), p) is { } o ? (o, p) : null;
        else r = Designar(a, x.OfType<string>().FirstOrDefault() ?? "\nDesigne objeto: ", out k);
        if (r is not var (ent, punto)) return k;
        if (ent.Tipo == "INSERT" && d.Registro("BLOCK", ent.Nombre) is { } blk)
        {
            var m = d.Transformacion(ent);
            if (Seleccion.Designar(d, d.Contenido(blk.H).Select(h => d.Objetos[h]), Local(m, punto)) is { } dentro)
                return new object[]
                {
                    Dibujo.E(dentro.H), Lisp(punto),
                    Enumerable.Range(0, 4).Select(i => (object)m.Skip(i * 4).Take(4).Cast<object>().ToArray()).ToArray(),
                    new object[] { Dibujo.E(ent.H) },
                };
        }
        return new object[] { Dibujo.E(ent.H), Lisp(punto) };
    }

    /// <summary>El punto del mundo llevado al bloque por la inversa de la matriz afín m.</summary>
    private static double[] Local(double[] m, double[] p)
    {
        double a = m[0], b = m[1], c = m[2], d = m[4], e = m[5], f = m[6], g = m[8], h = m[9], i = m[10];
        double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        double x = p[0] - m[3], y = p[1] - m[7], z = p[2] - m[11];
        return
        [
            ((e * i - f * h) * x - (b * i - c * h) * y + (b * f - c * e) * z) / det,
            (-(d * i - f * g) * x + (a * i - c * g) * y - (a * f - c * d) * z) / det,
            ((d * h - e * g) * x - (a * h - b * g) * y + (a * e - b * d) * z) / det,
        ];
    }

    // --- Diccionarios, tablas y objetos ---

    private static Objeto Diccionario(Dibujo d, object? e)
        => d.Obj(e) is { Tipo: "DICTIONARY" } o ? o : throw new ArgumentException("no es un diccionario: " + Lector.Texto(e));

    /// <summary>El nombre de la entrada de una clave, o null.</summary>
    private static EntityName? Entrada(Dibujo d, object?[] x)
    {
        var dic = Diccionario(d, Arg(x, 0));
        int i = Dibujo.Clave(dic, Texto(x, 1));
        return i >= 0 && i + 1 < dic.Datos.Count && dic.Datos[i + 1] is DottedPair { Cdr: EntityName e } ? e : null;
    }

    private static object? Dictadd(Dibujo d, object?[] x)
    {
        var dic = Diccionario(d, Arg(x, 0));
        var o = d.Obj(Arg(x, 2));
        if (Dibujo.Clave(dic, Texto(x, 1)) >= 0) return null;
        dic.Datos.AddRange([Dibujo.Par(3, Texto(x, 1)), Dibujo.Par(350, Dibujo.E(o.H))]);
        o.Dueno = dic.H;
        d.Modificado(dic);
        return x[2];
    }

    private static object? Dictremove(Dibujo d, object?[] x)
    {
        if (Entrada(d, x) is not { } e) return null;
        var dic = Diccionario(d, Arg(x, 0));
        dic.Datos.RemoveRange(Dibujo.Clave(dic, Texto(x, 1)), 2);
        if (d.Objetos.TryGetValue(e.Handle, out var o)) o.Dueno = 0;
        d.Modificado(dic);
        return e;
    }

    private static object? Dictrename(Dibujo d, object?[] x)
    {
        var dic = Diccionario(d, Arg(x, 0));
        int i = Dibujo.Clave(dic, Texto(x, 1));
        if (i < 0 || Dibujo.Clave(dic, Texto(x, 2)) >= 0) return null;
        dic.Datos[i] = Dibujo.Par(3, Texto(x, 2));
        d.Modificado(dic);
        return x[2];
    }

    private static object? Extension(Anfitrion a, object?[] x)
    {
        var o = a.Dibujo.Obj(Arg(x, 0));
        int i = o.Datos.FindIndex(v => v is DottedPair { Car: 102, Cdr: "{ACAD_XDICTIONARY" });
        var dic = i >= 0 && o.Datos[i + 1] is DottedPair { Cdr: EntityName e } ? a.Dibujo.Obj(e) : a.Dibujo.NuevoDiccionarioDe(o);
        return a.NuevoVla("VLA-OBJECT IAcadDictionary", Dibujo.E(dic.H));
    }

    private static string Coleccion(object?[] x) => Arg(x, 0) is Vla { Destino: string t } ? t : throw new ArgumentException("no es una colección: " + Lector.Texto(Arg(x, 0)));

    private static Objeto Bloque(Dibujo d, object? e)
        => d.Obj(e) is { Tipo: "BLOCK" } o && o.Dueno == d.Tabla("BLOCK") ? o : throw new ArgumentException("no es un bloque: " + Lector.Texto(e));

    /// <summary>vlax-put de las propiedades de un estilo de texto.</summary>
    private static object? Poner(Dibujo d, object?[] x)
    {
        var o = d.Obj(Arg(x, 0));
        int c = (o.Tipo, Texto(x, 1).ToUpperInvariant()) switch
        {
            ("STYLE", "FONTFILE") => 3,
            ("STYLE", "BIGFONTFILE") => 4,
            ("STYLE", "HEIGHT") => 40,
            ("STYLE", "WIDTH") => 41,
            ("STYLE", "OBLIQUEANGLE") => 50,
            _ => throw new ArgumentException("propiedad desconocida: " + x[1]),
        };
        object v = c < 10 ? Texto(x, 2) : Seleccion.N(Arg(x, 2));
        Dibujo.Poner(o.Datos, c, v);
        d.Modificado(o);
        return null;
    }

    /// <summary>Los métodos Offset y Explode: crean las entidades nuevas junto a la original.</summary>
    private static object? Invocar(Anfitrion a, object?[] x)
    {
        var d = a.Dibujo;
        var o = d.Obj(Arg(x, 0));
        var datos = d.Lista(o).ToList();
        List<List<object>>? nuevas = Texto(x, 1).ToUpperInvariant() switch
        {
            "OFFSET" => Geometria.Desplazar(datos, Seleccion.N(Arg(x, 2))),
            "EXPLODE" when o.Tipo == "INSERT" => Explotar(d, o),
            "EXPLODE" => Geometria.Descomponer(datos),
            _ => throw new ArgumentException("método desconocido: " + x[1]),
        };
        return nuevas?.Select(n => (object)a.NuevoVla("VLA-OBJECT", Dibujo.E(d.Copia(n, o.Dueno).H))).ToArray();
    }

    /// <summary>Las entidades del bloque llevadas a donde está el INSERT; en la capa "0" toman la suya.</summary>
    private static List<List<object>>? Explotar(Dibujo d, Objeto ins)
    {
        if (d.Registro("BLOCK", ins.Nombre) is not { } blk) return null;
        var m = d.Transformacion(ins);
        var r = d.Contenido(blk.H).Select(h => Geometria.Transformar(d.Lista(d.Objetos[h]).ToList(), m)).OfType<List<object>>()
            .Select(l => l.Select(v => v is DottedPair { Car: 8, Cdr: "0" } ? Dibujo.Par(8, ins.G(8) ?? "0") : v).ToList()).ToList();
        return r.Count > 0 ? r : null;
    }

    private static object? Transformar(Dibujo d, object?[] x)
    {
        var o = d.Obj(Arg(x, 0));
        var m = Lista(x, 1).Select(Seleccion.N).ToArray();
        if (m.Length != 16) throw new ArgumentException("matriz errónea");
        if (Geometria.Transformar(d.Lista(o).ToList(), m) is not { } nuevo) return null;
        d.Reemplazar(o, nuevo);
        return x[0];
    }

    /// <summary>net--xrecord: los datos nuevos de un Xrecord, tras su marca de subclase y su 280.</summary>
    private static object? Xrecord(Dibujo d, object?[] x)
    {
        var o = d.Obj(Arg(x, 0));
        if (o.Tipo != "XRECORD") throw new ArgumentException("no es un Xrecord: " + Lector.Texto(x[0]));
        int i = o.Datos.FindIndex(v => v is DottedPair { Car: 100, Cdr: "AcDbXrecord" });
        if (i < 0) { o.Datos.Add(Dibujo.Par(100, "AcDbXrecord")); i = o.Datos.Count - 1; }
        if (i + 1 < o.Datos.Count && o.Datos[i + 1] is DottedPair { Car: 280 }) i++;
        o.Datos = [.. o.Datos.Take(i + 1), .. Lista(x, 1).Select(v => v!)];
        d.Modificado(o);
        return x[0];
    }
}
