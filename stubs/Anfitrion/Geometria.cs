/*
 * Stand-in for the host drawing program (not the real one): the geometry the host computes for
 * the entities of its in-memory drawing. It answers the curve functions (points, parameters,
 * distances, closest point, derivatives, area) for lines, circles, arcs and lightweight and
 * old-style (POLYLINE) polylines of straight segments, and gives their extents and their
 * transformed, offset and exploded copies (no transformed or offset POLYLINE). It also builds the
 * XY outline of an entity that window selection and picking test, the area of a hatch from its
 * straight polyline loops, the measurement of a dimension and the volume of a primitive solid.
 * What it cannot compute exactly (other entity types, polylines with bulges, entities whose
 * normal is not +Z) gives null.
 */
using System.Collections;
using EvvoNia.Runtime;

namespace Anfitrion;

internal static class Geometria
{
    private const double Tol = 1e-6;   // distancia máxima de un punto a la curva
    private const double DosPi = 2 * Math.PI;

    private enum Tipo { Linea, Circulo, Arco, Polilinea }

    // Curva leída de una entidad. Cada tipo usa sus campos.
    private sealed class Forma
    {
        public Tipo Tipo;
        public double[] P0 = new double[3], P1 = new double[3];   // línea
        public double[] C = new double[3];                         // centro de círculo y arco
        public double R, A0, A1;                                   // radio y ángulos, A1 >= A0
        public List<double[]> V = new();                           // vértices, z = elevación
        public bool Cerrada;

        public int NSeg => Cerrada ? V.Count : V.Count - 1;
        public double[] Ini(int i) => V[i];
        public double[] Fin(int i) => V[(i + 1) % V.Count];
        public double[] Dir => Unitario(Resta(P1, P0));

        public double ParamIni => Tipo == Tipo.Arco ? A0 : 0;
        public double ParamFin => Tipo switch
        {
            Tipo.Linea => Dist(P0, P1),
            Tipo.Polilinea => NSeg,
            _ => A1,
        };
        public double Longitud => DistEn(ParamFin);

        // Segmento de la polilínea que contiene el parámetro t.
        private int Seg(double t) => Math.Clamp((int)Math.Floor(t), 0, NSeg - 1);

        public double[] PuntoEn(double t)
        {
            switch (Tipo)
            {
                case Tipo.Linea: return Suma(P0, Por(Dir, t));
                case Tipo.Polilinea:
                    var i = Seg(t);
                    return Suma(Ini(i), Por(Resta(Fin(i), Ini(i)), t - i));
                default: return new[] { C[0] + R * Math.Cos(t), C[1] + R * Math.Sin(t), C[2] };
            }
        }

        public double[] Derivada(double t, int orden)
        {
            switch (Tipo)
            {
                case Tipo.Linea: return orden == 1 ? Dir : new double[3];
                case Tipo.Polilinea:
                    var i = Seg(t);
                    return orden == 1 ? Resta(Fin(i), Ini(i)) : new double[3];
                default:
                    return orden == 1
                        ? new[] { -R * Math.Sin(t), R * Math.Cos(t), 0 }
                        : new[] { -R * Math.Cos(t), -R * Math.Sin(t), 0 };
            }
        }

        public double DistEn(double t)
        {
            switch (Tipo)
            {
                case Tipo.Linea: return t;
                case Tipo.Polilinea:
                    var i = Seg(t);
                    double s = 0;
                    for (var k = 0; k < i; k++) s += Dist(Ini(k), Fin(k));
                    return s + (t - i) * Dist(Ini(i), Fin(i));
                default: return R * (t - A0);
            }
        }

        public double ParamEnDist(double s)
        {
            switch (Tipo)
            {
                case Tipo.Linea: return s;
                case Tipo.Polilinea:
                    if (s <= 0) return 0;
                    double acum = 0;
                    for (var i = 0; i < NSeg; i++)
                    {
                        var l = Dist(Ini(i), Fin(i));
                        if (l > 0 && s <= acum + l) return i + (s - acum) / l;
                        acum += l;
                    }
                    return NSeg;
                default: return R > 0 ? A0 + s / R : A0;
            }
        }

        // Punto de la curva más cercano a p y su parámetro; extender prolonga la línea sin fin,
        // el arco a su círculo y los extremos de una polilínea abierta.
        public (double t, double[] punto) Cercano(double[] p, bool extender)
        {
            switch (Tipo)
            {
                case Tipo.Linea:
                {
                    var t = Escalar(Resta(p, P0), Dir);
                    if (!extender) t = Math.Clamp(t, 0, ParamFin);
                    return (t, PuntoEn(t));
                }
                case Tipo.Polilinea:
                {
                    (double t, double[] punto) mejor = (0, V[0]);
                    var dmin = double.MaxValue;
                    for (var i = 0; i < NSeg; i++)
                    {
                        var e = Resta(Fin(i), Ini(i));
                        var l2 = Escalar(e, e);
                        var s = l2 > 0 ? Escalar(Resta(p, Ini(i)), e) / l2 : 0;
                        var bajo = extender && !Cerrada && i == 0 ? double.NegativeInfinity : 0;
                        var alto = extender && !Cerrada && i == NSeg - 1 ? double.PositiveInfinity : 1;
                        s = Math.Clamp(s, bajo, alto);
                        var q = Suma(Ini(i), Por(e, s));
                        var dq = Dist(p, q);
                        if (dq < dmin) { dmin = dq; mejor = (i + s, q); }
                    }
                    return mejor;
                }
                default:
                {
                    double dx = p[0] - C[0], dy = p[1] - C[1];
                    var ang = dx == 0 && dy == 0 ? A0 : Math.Atan2(dy, dx);
                    var t = A0 + Modulo(ang - A0, DosPi);
                    if (Tipo == Tipo.Arco && !extender && t > A1)
                        t = Dist(p, PuntoEn(A0)) <= Dist(p, PuntoEn(A1)) ? A0 : A1;
                    return (t, PuntoEn(t));
                }
            }
        }

        public double Area()
        {
            switch (Tipo)
            {
                case Tipo.Linea: return 0;
                case Tipo.Circulo: return Math.PI * R * R;
                case Tipo.Arco:
                    var th = A1 - A0;
                    return R * R / 2 * (th - Math.Sin(th));
                default:
                    double s = 0;
                    for (var i = 0; i < V.Count; i++)
                    {
                        var (a, b) = (V[i], V[(i + 1) % V.Count]);
                        s += a[0] * b[1] - b[0] * a[1];
                    }
                    return Math.Abs(s) / 2;
            }
        }
    }

    private static readonly HashSet<string> Funciones = new(StringComparer.OrdinalIgnoreCase)
    {
        "getStartPoint", "getEndPoint", "getStartParam", "getEndParam", "isClosed", "isPeriodic",
        "isPlanar", "getArea", "getPointAtParam", "getParamAtPoint", "getDistAtParam",
        "getParamAtDist", "getPointAtDist", "getDistAtPoint", "getClosestPointTo",
        "getFirstDeriv", "getSecondDeriv",
    };

    // Las funciones vlax-curve-*: f sin el prefijo, a los argumentos tras la entidad.
    internal static object? Curva(string f, List<object> d, object?[] a)
    {
        if (!Funciones.Contains(f)) throw new ArgumentException("función de curva desconocida: " + f);
        var c = Leer(d);
        if (c == null) return null;
        switch (f.ToLowerInvariant())
        {
            case "getstartpoint": return Lista(c.PuntoEn(c.ParamIni));
            case "getendpoint": return Lista(c.PuntoEn(c.ParamFin));
            case "getstartparam": return c.ParamIni;
            case "getendparam": return c.ParamFin;
            case "isclosed": return Logico(c.Tipo == Tipo.Circulo || c.Tipo == Tipo.Polilinea && c.Cerrada);
            case "isperiodic": return Logico(c.Tipo == Tipo.Circulo);
            case "isplanar": return Symbol.T;
            case "getarea": return c.Area();
            case "getclosestpointto":
                return Lista(c.Cercano(PuntoArg(Arg(a, 0)), a.Length > 1 && a[1] != null).punto);
            case "getparamatpoint":
            case "getdistatpoint":
            {
                var p = PuntoArg(Arg(a, 0));
                var (t, q) = c.Cercano(p, false);
                if (Dist(p, q) > Tol) return null;
                return f.Equals("getParamAtPoint", StringComparison.OrdinalIgnoreCase) ? t : c.DistEn(t);
            }
            case "getparamatdist":
            case "getpointatdist":
            {
                var s = Num(Arg(a, 0));
                if (!EnRango(ref s, 0, c.Longitud)) return null;
                var t = c.ParamEnDist(s);
                return f.Equals("getParamAtDist", StringComparison.OrdinalIgnoreCase) ? t : Lista(c.PuntoEn(t));
            }
            default:
            {
                // Funciones de un parámetro.
                var t = Num(Arg(a, 0));
                if (!EnRango(ref t, c.ParamIni, c.ParamFin)) return null;
                return f.ToLowerInvariant() switch
                {
                    "getpointatparam" => Lista(c.PuntoEn(t)),
                    "getdistatparam" => c.DistEn(t),
                    "getfirstderiv" => Lista(c.Derivada(t, 1)),
                    _ => Lista(c.Derivada(t, 2)),
                };
            }
        }
    }

    // Extensión de la entidad, exacta para arcos.
    internal static (double[] min, double[] max)? Caja(List<object> d)
    {
        var c = Leer(d);
        if (c == null) return null;
        var puntos = c.Tipo switch
        {
            Tipo.Linea => new List<double[]> { c.P0, c.P1 },
            Tipo.Polilinea => c.V,
            _ => new List<double[]>(),
        };
        if (c.Tipo != Tipo.Linea && c.Tipo != Tipo.Polilinea)
        {
            puntos.Add(c.PuntoEn(c.A0));
            puntos.Add(c.PuntoEn(c.A1));
            // Los cuadrantes por los que pasa el arco (todos en el círculo).
            for (var k = 0; k < 8; k++)
            {
                var ang = k * Math.PI / 2;
                if (c.Tipo == Tipo.Circulo || ang >= c.A0 && ang <= c.A1) puntos.Add(c.PuntoEn(ang));
            }
        }
        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        foreach (var p in puntos)
            for (var k = 0; k < 3; k++) { min[k] = Math.Min(min[k], p[k]); max[k] = Math.Max(max[k], p[k]); }
        return (min, max);
    }

    // Copia transformada por la matriz 4x4 m (por filas, puntos como columnas).
    internal static List<object>? Transformar(List<object> d, double[] m)
    {
        if (m.Length != 16 || m[12] != 0 || m[13] != 0 || m[14] != 0 || m[15] != 1) return null;
        var c = Leer(d);
        if (c == null || NombreTipo(d) == "POLYLINE") return null;
        double[] T(double[] p) => Aplicar(m, p);
        if (c.Tipo == Tipo.Linea)
            return Copia(d, false, (cod, e) => e is object[] && cod == 10 ? Pto(10, T(c.P0))
                : e is object[] && cod == 11 ? Pto(11, T(c.P1)) : e);

        // Los planos paralelos a XY deben seguir siéndolo; la parte XY, una semejanza.
        double ex = Math.Sqrt(m[0] * m[0] + m[4] * m[4]), ey = Math.Sqrt(m[1] * m[1] + m[5] * m[5]);
        double det = m[0] * m[5] - m[1] * m[4], n = Math.Max(ex, ey), tol = 1e-9 * Math.Max(1, n);
        if (Math.Abs(det) <= 1e-12 * n * n || Math.Abs(m[8]) > tol || Math.Abs(m[9]) > tol) return null;
        var semejanza = Math.Abs(ex - ey) <= tol && Math.Abs(m[0] * m[1] + m[4] * m[5]) <= tol * n;

        if (c.Tipo == Tipo.Polilinea)
        {
            var anchos = d.Any(e => Codigo(e) is 40 or 41 or 43 && e is DottedPair p && Num(p.Cdr) != 0);
            if (!semejanza && anchos) return null;
            var elev = m[10] * c.V[0][2] + m[11];
            var i = 0;
            var r = Copia(d, false, (cod, e) => cod switch
            {
                10 when e is object[] => PtoXY(T(c.V[i++])),
                38 => new DottedPair(38, elev),
                40 or 41 or 43 when e is DottedPair p => new DottedPair(cod, Num(p.Cdr) * ex),
                _ => e,
            });
            if (elev != 0 && !d.Any(e => Codigo(e) == 38))
                r.Insert(Math.Max(0, r.FindIndex(e => e is object[] && Codigo(e) == 10)), new DottedPair(38, elev));
            return r;
        }

        if (!semejanza) return null;
        var phi = Math.Atan2(m[4], m[0]);
        var (a0, a1) = det > 0 ? (c.A0 + phi, c.A1 + phi) : (phi - c.A1, phi - c.A0);
        return Copia(d, false, (cod, e) => cod switch
        {
            10 when e is object[] => Pto(10, T(c.C)),
            40 => new DottedPair(40, c.R * ex),
            50 => new DottedPair(50, Modulo(a0, DosPi)),
            51 => new DottedPair(51, Modulo(a1, DosPi)),
            _ => e,
        });
    }

    // El punto p por la matriz afín 4x4 m (por filas).
    internal static double[] Aplicar(double[] m, double[] p) => new[]
    {
        m[0] * p[0] + m[1] * p[1] + m[2] * p[2] + m[3],
        m[4] * p[0] + m[5] * p[1] + m[6] * p[2] + m[7],
        m[8] * p[0] + m[9] * p[1] + m[10] * p[2] + m[11],
    };

    // Copias desplazadas, como Offset: a la izquierda del sentido de la curva si dist > 0.
    internal static List<List<object>>? Desplazar(List<object> d, double dist)
    {
        var c = Leer(d);
        if (c == null || NombreTipo(d) == "POLYLINE") return null;
        switch (c.Tipo)
        {
            case Tipo.Linea:
            {
                var n = Izquierda(c.P0, c.P1);
                if (n == null) return null;
                var v = Por(n, dist);
                return new() { Copia(d, true, (cod, e) => e is not object[] ? e
                    : cod == 10 ? Pto(10, Suma(c.P0, v)) : cod == 11 ? Pto(11, Suma(c.P1, v)) : e) };
            }
            case Tipo.Polilinea:
            {
                // Normal de cada segmento (null si no tiene longitud en XY).
                var normales = Enumerable.Range(0, c.NSeg).Select(i => Izquierda(c.Ini(i), c.Fin(i))).ToList();
                double[]? Buscar(int desde, int paso)
                {
                    for (int k = 0, i = desde; k < c.NSeg; k++, i += paso)
                    {
                        if (c.Cerrada) i = Modulo(i, c.NSeg);
                        else if (i < 0 || i >= c.NSeg) return null;
                        if (normales[i] != null) return normales[i];
                    }
                    return null;
                }
                var nuevos = new List<double[]>();
                for (var j = 0; j < c.V.Count; j++)
                {
                    var (n1, n2) = (Buscar(j - 1, -1), Buscar(j, 1));
                    if (n1 == null && n2 == null) return null;
                    double[] desp;
                    if (n1 == null || n2 == null) desp = Por(n1 ?? n2!, dist);
                    else
                    {
                        // Inglete: el punto a distancia dist de ambos segmentos.
                        var den = 1 + Escalar(n1, n2);
                        desp = den < 1e-9 ? Por(n2, dist) : Por(Suma(n1, n2), dist / den);
                    }
                    nuevos.Add(Suma(c.V[j], desp));
                }
                // Un segmento que se invierte o desaparece pediría recortes: no se responde.
                for (var i = 0; i < c.NSeg; i++)
                {
                    if (normales[i] == null) continue;
                    var a = Resta(c.Fin(i), c.Ini(i));
                    var b = Resta(nuevos[(i + 1) % nuevos.Count], nuevos[i]);
                    if (a[0] * b[0] + a[1] * b[1] <= 1e-12 * (a[0] * a[0] + a[1] * a[1])) return null;
                }
                var j2 = 0;
                return new() { Copia(d, true, (cod, e) => e is object[] && cod == 10 ? PtoXY(nuevos[j2++]) : e) };
            }
            default:
                if (c.R + dist <= 0) return null;
                return new() { Copia(d, true, (cod, e) => cod == 40 ? new DottedPair(40, c.R + dist) : e) };
        }
    }

    // Descomposición de una polilínea en líneas; el resto lo resuelve quien llama.
    internal static List<List<object>>? Descomponer(List<object> d)
    {
        var c = Leer(d);
        if (c == null || c.Tipo != Tipo.Polilinea) return null;
        var propias = d.Where(e => e is DottedPair && Codigo(e) is 8 or 62 or 6 or 370).ToList();
        var lineas = new List<List<object>>();
        for (var i = 0; i < c.NSeg; i++)
        {
            var l = new List<object> { new DottedPair(0, "LINE") };
            l.AddRange(propias);
            l.Add(Pto(10, c.Ini(i)));
            l.Add(Pto(11, c.Fin(i)));
            lineas.Add(l);
        }
        return lineas;
    }

    // Área, como getArea, de círculos, arcos y polilíneas; la de un sombreado por sus lazos.
    internal static double? Area(List<object> d)
    {
        if (NombreTipo(d) == "HATCH") return AreaSombreado(d);
        var c = Leer(d);
        return c == null || c.Tipo == Tipo.Linea ? null : c.Area();
    }

    // Lazos de polilínea rectos (bit 2 de 92, vértices 10 hasta 97); un lazo dentro de un número
    // impar de otros es una isla y resta. Un lazo de aristas o con arcos da null.
    private static double? AreaSombreado(List<object> d)
    {
        var lazos = new List<List<double[]>>();
        List<double[]>? lazo = null;
        foreach (var e in d)
        {
            switch (Codigo(e))
            {
                case 92 when e is DottedPair p:
                    if (((int)Num(p.Cdr) & 2) == 0) return null;
                    lazos.Add(lazo = new());
                    break;
                case 97: lazo = null; break;
                case 10 when lazo != null && e is object[] a: lazo.Add(new[] { Num(a[1]), Num(a[2]), 0 }); break;
                case 42 when lazo != null && e is DottedPair b && Num(b.Cdr) != 0: return null;
            }
        }
        return lazos.Where(l => l.Count >= 3).Sum(l => new Forma { Tipo = Tipo.Polilinea, V = l, Cerrada = true }.Area()
            * (lazos.Count(o => o != l && o.Count >= 3 && Interior(l[0], o)) % 2 == 0 ? 1 : -1));
    }

    // La medida de una cota (grupo 42): la longitud proyectada en la rotada, la distancia entre
    // sus puntos en la alineada, el radio y el diámetro de 15 a 10.
    internal static double? Medida(List<object> d)
    {
        if (NombreTipo(d) != "DIMENSION") return null;
        var (p10, p13, p14, p15) = (Punto(d, 10), Punto(d, 13), Punto(d, 14), Punto(d, 15));
        switch ((int)Num(Valor(d, 70) ?? 0) & 7)
        {
            case 0 when p13 != null && p14 != null:
                var r = Valor(d, 50) is { } a ? Num(a) : 0;
                return Math.Abs((p14[0] - p13[0]) * Math.Cos(r) + (p14[1] - p13[1]) * Math.Sin(r));
            case 1 when p13 != null && p14 != null: return Dist(p13, p14);
            case 3 or 4 when p10 != null && p15 != null: return Dist(p10, p15);
            default: return null;
        }
    }

    // El volumen del sólido primitivo (grupo 1, medidas desde 40).
    internal static double? Volumen(List<object> d)
    {
        double M(int c) => Valor(d, c) is { } v ? Num(v) : 0;
        return (Valor(d, 1) as string)?.ToUpperInvariant() switch
        {
            "BOX" => M(40) * M(41) * M(42),
            "WEDGE" => M(40) * M(41) * M(42) / 2,
            "SPHERE" => 4 * Math.PI * Math.Pow(M(40), 3) / 3,
            // Tronco elíptico: la cara superior es la inferior a escala k.
            "FRUSTUM" when M(41) > 0 && M(43) / M(41) is var k => Math.PI * M(40) * M(41) * M(42) * (1 + k + k * k) / 3,
            "TORUS" => 2 * Math.PI * Math.PI * M(40) * M(41) * M(41),
            _ => null,
        };
    }

    // Polilínea que aproxima la entidad, para seleccionar por ventana y designar.
    internal static List<double[]>? Trazo(List<object> d)
    {
        if (!NormalZ(d)) return null;
        switch (NombreTipo(d))
        {
            case "POINT" or "TEXT" or "MTEXT" or "INSERT":
                var p = Punto(d, 10);
                return p == null ? null : new() { p };
            case "LWPOLYLINE":
            {
                // Aquí sí se aceptan arcos (42): se aproximan con segmentos.
                var (v, elev, cerrada) = Vertices(d);
                if (v.Count == 0) return null;
                var r = new List<double[]> { new[] { v[0].x, v[0].y, elev } };
                var nseg = cerrada ? v.Count : v.Count - 1;
                for (var i = 0; i < nseg; i++)
                {
                    var (a, b) = (v[i], v[(i + 1) % v.Count]);
                    if (a.b != 0)
                    {
                        var th = 4 * Math.Atan(a.b);
                        double mx = (a.x + b.x) / 2, my = (a.y + b.y) / 2, dx = b.x - a.x, dy = b.y - a.y;
                        var k = (1 - a.b * a.b) / (4 * a.b);   // centro = medio + k * normal izquierda
                        double cx = mx - k * dy, cy = my + k * dx;
                        double rad = Math.Sqrt((a.x - cx) * (a.x - cx) + (a.y - cy) * (a.y - cy));
                        var a0 = Math.Atan2(a.y - cy, a.x - cx);
                        var partes = Math.Max(1, (int)Math.Ceiling(Math.Abs(th) / (DosPi / 32)));
                        for (var s = 1; s < partes; s++)
                        {
                            var ang = a0 + th * s / partes;
                            r.Add(new[] { cx + rad * Math.Cos(ang), cy + rad * Math.Sin(ang), elev });
                        }
                    }
                    r.Add(new[] { b.x, b.y, elev });
                }
                return r;
            }
        }
        var c = Leer(d);
        if (c == null) return null;
        if (c.Tipo == Tipo.Linea) return new() { c.P0, c.P1 };
        if (c.Tipo == Tipo.Polilinea) return c.Cerrada ? c.V.Append(c.V[0]).ToList() : c.V;
        var n = c.Tipo == Tipo.Circulo ? 64 : 32;
        return Enumerable.Range(0, n + 1).Select(k => c.PuntoEn(c.A0 + (c.A1 - c.A0) * k / n)).ToList();
    }

    // Todos los puntos dentro del polígono y ningún tramo cortando su borde.
    internal static bool Dentro(List<double[]> trazo, List<double[]> poligono) =>
        trazo.Count > 0 && poligono.Count >= 3 && trazo.All(p => Interior(p, poligono))
        && !Cortes(trazo, poligono, true, true);

    // Algún punto dentro (si el polígono es cerrado) o algún tramo cortando algún lado.
    internal static bool Cruza(List<double[]> trazo, List<double[]> poligono, bool cerrado) =>
        cerrado && poligono.Count >= 3 && trazo.Any(p => Interior(p, poligono))
        || Cortes(trazo, poligono, cerrado, false);

    // Distancia en XY de p a la polilínea.
    internal static double Distancia(List<double[]> trazo, double[] p)
    {
        if (trazo.Count == 1) return Math.Sqrt(Dist2XY(p, trazo[0]));
        var min = double.PositiveInfinity;
        for (var i = 0; i + 1 < trazo.Count; i++)
        {
            var (a, b) = (trazo[i], trazo[i + 1]);
            double dx = b[0] - a[0], dy = b[1] - a[1], l2 = dx * dx + dy * dy;
            var s = l2 > 0 ? Math.Clamp(((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / l2, 0, 1) : 0;
            min = Math.Min(min, Math.Sqrt(Dist2XY(p, new[] { a[0] + s * dx, a[1] + s * dy })));
        }
        return min;
    }

    // --- Pruebas en XY ---

    // Par-impar con un rayo hacia +X.
    private static bool Interior(double[] p, List<double[]> pol)
    {
        var dentro = false;
        for (int i = 0, j = pol.Count - 1; i < pol.Count; j = i++)
        {
            var (a, b) = (pol[i], pol[j]);
            if (a[1] > p[1] != b[1] > p[1] && p[0] < (b[0] - a[0]) * (p[1] - a[1]) / (b[1] - a[1]) + a[0])
                dentro = !dentro;
        }
        return dentro;
    }

    // ¿Corta algún tramo del trazo algún lado del polígono? estricto: sólo cruces propios.
    private static bool Cortes(List<double[]> trazo, List<double[]> pol, bool cerrado, bool estricto)
    {
        var lados = cerrado ? pol.Count : pol.Count - 1;
        for (var i = 0; i + 1 < trazo.Count; i++)
            for (var j = 0; j < lados; j++)
                if (Corta(trazo[i], trazo[i + 1], pol[j], pol[(j + 1) % pol.Count], estricto)) return true;
        return false;
    }

    private static bool Corta(double[] a, double[] b, double[] c, double[] d, bool estricto)
    {
        double o1 = Giro(a, b, c), o2 = Giro(a, b, d), o3 = Giro(c, d, a), o4 = Giro(c, d, b);
        if (estricto) return o1 * o2 < 0 && o3 * o4 < 0;
        if (o1 == 0 && o2 == 0 && o3 == 0 && o4 == 0)
        {
            // Colineales: se solapan si se solapan sus proyecciones en los dos ejes.
            for (var k = 0; k < 2; k++)
                if (Math.Max(a[k], b[k]) < Math.Min(c[k], d[k]) || Math.Max(c[k], d[k]) < Math.Min(a[k], b[k]))
                    return false;
            return true;
        }
        return o1 * o2 <= 0 && o3 * o4 <= 0;
    }

    private static double Giro(double[] a, double[] b, double[] c) =>
        Math.Sign((b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]));

    private static double Dist2XY(double[] a, double[] b) =>
        (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]);

    // --- Lectura de entidades ---

    private static Forma? Leer(List<object> d)
    {
        if (!NormalZ(d)) return null;
        switch (NombreTipo(d))
        {
            case "LINE":
                var (p0, p1) = (Punto(d, 10), Punto(d, 11));
                return p0 == null || p1 == null ? null : new Forma { Tipo = Tipo.Linea, P0 = p0, P1 = p1 };
            case "CIRCLE":
            case "ARC":
            {
                var (c, r) = (Punto(d, 10), Valor(d, 40));
                if (c == null || r == null) return null;
                var f = new Forma { Tipo = Tipo.Circulo, C = c, R = Num(r), A0 = 0, A1 = DosPi };
                if (NombreTipo(d) == "ARC")
                {
                    var (a0, a1) = (Valor(d, 50), Valor(d, 51));
                    if (a0 == null || a1 == null) return null;
                    f.Tipo = Tipo.Arco;
                    f.A0 = Num(a0);
                    f.A1 = Num(a1) < f.A0 ? Num(a1) + DosPi : Num(a1);
                }
                return f;
            }
            case "LWPOLYLINE":
            {
                var (v, elev, cerrada) = Vertices(d);
                if (v.Count < 2 || v.Any(x => x.b != 0)) return null;
                return new Forma
                {
                    Tipo = Tipo.Polilinea, Cerrada = cerrada,
                    V = v.Select(x => new[] { x.x, x.y, elev }).ToList(),
                };
            }
            case "POLYLINE":
            {
                // Los vértices en su propia lista, como los escribe el API; la Z de la 2D es su elevación.
                var v = d.OfType<object[]>().Where(e => Codigo(e) == 10).Select(e => new[] { Num(e[1]), Num(e[2]), e.Length > 3 ? Num(e[3]) : 0 }).ToList();
                if (v.Count < 2 || d.Any(e => e is DottedPair { Car: 42 } b && Num(b.Cdr) != 0)) return null;
                return new Forma { Tipo = Tipo.Polilinea, V = v, Cerrada = Valor(d, 70) is { } fl && ((int)Num(fl) & 1) != 0 };
            }
            default: return null;
        }
    }

    // Vértices de una polilínea ligera con su abultamiento (42), elevación y si es cerrada.
    private static (List<(double x, double y, double b)> v, double elev, bool cerrada) Vertices(List<object> d)
    {
        var v = new List<(double x, double y, double b)>();
        foreach (var e in d)
        {
            if (e is object[] p && Codigo(e) == 10) v.Add((Num(p[1]), Num(p[2]), 0));
            else if (e is DottedPair { Car: 42 } b && v.Count > 0) v[^1] = v[^1] with { b = Num(b.Cdr) };
        }
        var elev = Valor(d, 38) is { } z ? Num(z) : 0;
        var cerrada = Valor(d, 70) is { } fl && ((int)Num(fl) & 1) != 0;
        return (v, elev, cerrada);
    }

    private static string? NombreTipo(List<object> d) => (Valor(d, 0) as string)?.ToUpperInvariant();

    // Normal ausente o (0,0,1).
    private static bool NormalZ(List<object> d)
    {
        var n = Punto(d, 210);
        return n == null || Math.Abs(n[0]) < 1e-9 && Math.Abs(n[1]) < 1e-9 && Math.Abs(n[2] - 1) < 1e-9;
    }

    private static int? Codigo(object e) => e switch
    {
        DottedPair { Car: int c } => c,
        object[] { Length: > 0 } a when a[0] is int c => c,
        _ => null,
    };

    private static object? Valor(List<object> d, int codigo)
    {
        foreach (var e in d)
            if (e is DottedPair p && p.Car is int c && c == codigo) return p.Cdr;
        return null;
    }

    // Punto {código, x, y[, z]}; también se acepta (código . (x y z)).
    private static double[]? Punto(List<object> d, int codigo)
    {
        foreach (var e in d)
        {
            if (e is object[] a && a.Length >= 3 && a[0] is int c && c == codigo)
                return new[] { Num(a[1]), Num(a[2]), a.Length > 3 ? Num(a[3]) : 0 };
            if (e is DottedPair { Car: int c2, Cdr: IList l } && c2 == codigo && l.Count >= 2)
                return new[] { Num(l[0]), Num(l[1]), l.Count > 2 ? Num(l[2]) : 0 };
        }
        return null;
    }

    // Copia de la entidad con cada entrada pasada por cambio; sinIds quita -1, 5 y 330.
    private static List<object> Copia(List<object> d, bool sinIds, Func<int?, object, object> cambio)
    {
        var r = new List<object>(d.Count);
        foreach (var e in d)
        {
            var cod = Codigo(e);
            if (sinIds && cod is -1 or 5 or 330) continue;
            r.Add(cambio(cod, e));
        }
        return r;
    }

    // --- Valores y vectores ---

    private static double Num(object? o) => o switch
    {
        double x => x,
        int i => i,
        long l => l,
        float f => f,
        short s => s,
        _ => throw new ArgumentException("se esperaba un número: " + (o ?? "nil")),
    };

    private static object? Arg(object?[] a, int i) =>
        i < a.Length ? a[i] : throw new ArgumentException("faltan argumentos");

    private static double[] PuntoArg(object? o) =>
        o is IList l && l.Count is 2 or 3
            ? new[] { Num(l[0]), Num(l[1]), l.Count > 2 ? Num(l[2]) : 0 }
            : throw new ArgumentException("se esperaba un punto");

    private static bool EnRango(ref double x, double bajo, double alto)
    {
        var eps = 1e-9 * Math.Max(1, Math.Abs(bajo) + Math.Abs(alto));
        if (x < bajo - eps || x > alto + eps) return false;
        x = Math.Clamp(x, bajo, alto);
        return true;
    }

    private static object? Logico(bool b) => b ? Symbol.T : null;
    private static object[] Lista(double[] p) => new object[] { p[0], p[1], p[2] };
    private static object[] Pto(int codigo, double[] p) => new object[] { codigo, p[0], p[1], p[2] };
    private static object[] PtoXY(double[] p) => new object[] { 10, p[0], p[1] };

    private static double[] Suma(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
    internal static double[] Resta(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    internal static double[] Por(double[] a, double k) => new[] { a[0] * k, a[1] * k, a[2] * k };
    internal static double Escalar(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    private static double Dist(double[] a, double[] b) => Math.Sqrt(Escalar(Resta(a, b), Resta(a, b)));

    internal static double[] Unitario(double[] a)
    {
        var l = Math.Sqrt(Escalar(a, a));
        return l > 0 ? Por(a, 1 / l) : new double[3];
    }

    // Normal unitaria izquierda en XY del tramo a→b, o null si no tiene longitud en XY.
    private static double[]? Izquierda(double[] a, double[] b)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], l = Math.Sqrt(dx * dx + dy * dy);
        return l > 0 ? new[] { -dy / l, dx / l, 0 } : null;
    }

    private static double Modulo(double x, double m) => x - m * Math.Floor(x / m);
    private static int Modulo(int x, int m) => ((x % m) + m) % m;
}
