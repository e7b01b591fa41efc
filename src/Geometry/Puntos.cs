/*
 * Immutable value types for 3D and 2D points and vectors, the global comparison tolerance and a
 * parameter interval. Points transform with the translation of a Matrix3d and vectors without it,
 * both through the matrix's own Pt and Vec. A 2D point lifts to 3D at z=0, or onto the plane of
 * a normal and an elevation through Matrix3d.PlaneToWorld.
 */
using System.Globalization;

namespace EvvoNia.Geometry;

/// <summary>Tolerancias de comparación: distancia entre puntos y margen de los vectores.</summary>
public readonly struct Tolerance
{
  public Tolerance(double equalVector, double equalPoint)
  {
    EqualVector = equalVector;
    EqualPoint = equalPoint;
  }

  /// <summary>Tolerancia global (1e-10 para ambas).</summary>
  public static Tolerance Global { get; } = new(1e-10, 1e-10);

  public double EqualVector { get; }
  public double EqualPoint { get; }
}

/// <summary>Intervalo de parámetros [LowerBound, UpperBound]; un extremo infinito no está acotado.</summary>
public readonly struct Interval
{
  public Interval(double lowerBound, double upperBound, double tolerance)
  {
    LowerBound = lowerBound;
    UpperBound = upperBound;
    Tolerance = tolerance;
  }

  public double LowerBound { get; }
  public double UpperBound { get; }
  public double Tolerance { get; }

  public bool IsBoundedBelow => double.IsFinite(LowerBound);
  public bool IsBoundedAbove => double.IsFinite(UpperBound);
}

/// <summary>Punto 3D. Inmutable: objeto valor.</summary>
public readonly struct Point3d : IEquatable<Point3d>
{
  public Point3d(double x, double y, double z)
  {
    X = x;
    Y = y;
    Z = z;
  }

  public static Point3d Origin => default;

  public double X { get; }
  public double Y { get; }
  public double Z { get; }

  /// <summary>
  /// Reads a list returned by Lisp, two or three numbers (int or double); a missing Z is 0.
  /// Anything else gives null.
  /// </summary>
  public static Point3d? FromLisp(object? value)
  {
    if (value is not object[] { Length: 2 or 3 } a || !a.All(x => x is int or double))
      return null;
    double N(object x) => x is int i ? i : (double)x;
    return new Point3d(N(a[0]), N(a[1]), a.Length == 3 ? N(a[2]) : 0);
  }

  public Vector3d GetAsVector() => new(X, Y, Z);

  public double DistanceTo(Point3d p) => (p - this).Length;

  /// <summary>Igualdad dentro de <c>EqualPoint</c> (distancia).</summary>
  public bool IsEqualTo(Point3d p, Tolerance? tol = null)
    => DistanceTo(p) <= (tol ?? Tolerance.Global).EqualPoint;

  /// <summary>Con traslación.</summary>
  public Point3d TransformBy(Matrix3d m) => m.Pt(this);

  public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
  public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
  /// <summary>Vector de b a a.</summary>
  public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

  /// <summary>Igualdad con la tolerancia global, como <see cref="IsEqualTo"/>.</summary>
  public static bool operator ==(Point3d a, Point3d b) => a.IsEqualTo(b);
  public static bool operator !=(Point3d a, Point3d b) => !a.IsEqualTo(b);

  public bool Equals(Point3d other) => this == other;
  public override bool Equals(object? obj) => obj is Point3d o && this == o;
  /// <summary>
  /// Equality allows the tolerance, so values that compare equal may differ in every component:
  /// none can feed the hash, and all values hash alike.
  /// </summary>
  public override int GetHashCode() => 0;
  public override string ToString() => Geo.Texto(CultureInfo.InvariantCulture, null, X, Y, Z);
}

/// <summary>Vector 3D. Inmutable: objeto valor.</summary>
public readonly struct Vector3d
{
  public Vector3d(double x, double y, double z)
  {
    X = x;
    Y = y;
    Z = z;
  }

  public static Vector3d XAxis => new(1, 0, 0);
  public static Vector3d YAxis => new(0, 1, 0);
  public static Vector3d ZAxis => new(0, 0, 1);

  public double X { get; }
  public double Y { get; }
  public double Z { get; }

  public double Length => Math.Sqrt(LengthSqrd);
  public double LengthSqrd => X * X + Y * Y + Z * Z;

  /// <summary>Vector unitario; el vector nulo se devuelve tal cual.</summary>
  public Vector3d GetNormal()
  {
    double l = Length;
    return l == 0 ? this : this / l;
  }

  public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

  /// <summary>Regla de la mano derecha: X × Y = Z.</summary>
  public Vector3d CrossProduct(Vector3d v)
    => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

  /// <summary>Proyección sobre el plano de normal <paramref name="planeNormal"/>.</summary>
  public Vector3d OrthoProject(Vector3d planeNormal)
  {
    double nn = planeNormal.LengthSqrd;
    return nn == 0 ? this : this - planeNormal * (DotProduct(planeNormal) / nn);
  }

  /// <summary>
  /// Compares the unit vectors, so the tolerance is roughly the sine of the angle between them;
  /// a zero vector is neither parallel nor perpendicular to anything.
  /// </summary>
  public bool IsParallelTo(Vector3d v, Tolerance? tol = null)
  {
    if (LengthSqrd == 0 || v.LengthSqrd == 0)
      return false;
    return GetNormal().CrossProduct(v.GetNormal()).Length <= (tol ?? Tolerance.Global).EqualVector;
  }

  public bool IsPerpendicularTo(Vector3d v, Tolerance? tol = null)
  {
    if (LengthSqrd == 0 || v.LengthSqrd == 0)
      return false;
    return Math.Abs(GetNormal().DotProduct(v.GetNormal())) <= (tol ?? Tolerance.Global).EqualVector;
  }

  /// <summary>Sin traslación.</summary>
  public Vector3d TransformBy(Matrix3d m) => m.Vec(this);

  public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
  public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
  public static Vector3d operator /(Vector3d v, double s) => new(v.X / s, v.Y / s, v.Z / s);
}

/// <summary>Punto 2D. Inmutable: objeto valor.</summary>
public readonly struct Point2d : IEquatable<Point2d>
{
  public Point2d(double x, double y)
  {
    X = x;
    Y = y;
  }

  public double X { get; }
  public double Y { get; }

  public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));

  /// <summary>El mismo punto en z=0.</summary>
  public Point3d Convert3d() => new(X, Y, 0);

  /// <summary>
  /// Reads (X, Y, elevation) as coordinates in the plane of <paramref name="normal"/>, with the
  /// axes of Matrix3d.PlaneToWorld, and returns the world point.
  /// </summary>
  public Point3d Convert3d(Vector3d normal, double elevation)
    => new Point3d(X, Y, elevation).TransformBy(Matrix3d.PlaneToWorld(normal));

  /// <summary>Con traslación.</summary>
  public Point2d TransformBy(Matrix2d m) => m.Pt(this);

  /// <summary>Vector de b a a.</summary>
  public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);

  /// <summary>Igualdad con la tolerancia global (distancia).</summary>
  public static bool operator ==(Point2d a, Point2d b) => a.GetDistanceTo(b) <= Tolerance.Global.EqualPoint;
  public static bool operator !=(Point2d a, Point2d b) => !(a == b);

  public bool Equals(Point2d other) => this == other;
  public override bool Equals(object? obj) => obj is Point2d o && this == o;
  /// <summary>As in Point3d, equality allows the tolerance and all values hash alike.</summary>
  public override int GetHashCode() => 0;
  public override string ToString() => Geo.Texto(CultureInfo.InvariantCulture, null, X, Y);
}

/// <summary>Vector 2D. Inmutable: objeto valor.</summary>
public readonly struct Vector2d
{
  public Vector2d(double x, double y)
  {
    X = x;
    Y = y;
  }

  public double X { get; }
  public double Y { get; }

  /// <summary>El mismo vector con z=0.</summary>
  public Vector3d Convert3d() => new(X, Y, 0);

  /// <summary>Sin traslación.</summary>
  public Vector2d TransformBy(Matrix2d m) => m.Vec(this);
}

/// <summary>Ayudas comunes de la geometría.</summary>
internal static class Geo
{
  /// <summary>Los elementos de una matriz, que deben ser exactamente <paramref name="n"/>.</summary>
  internal static double[] N(double[] elements, int n)
    => elements?.Length == n ? elements : throw new ArgumentException($"{n} elementos", nameof(elements));

  /// <summary>"(x,y,z)" con el formato y la cultura dados.</summary>
  internal static string Texto(IFormatProvider proveedor, string? formato, params double[] valores)
    => "(" + string.Join(",", valores.Select(v => v.ToString(formato, proveedor))) + ")";

  /// <summary>El ángulo llevado a [0, 2π).</summary>
  internal static double Norm2Pi(double a)
  {
    a %= 2 * Math.PI;
    return a < 0 ? a + 2 * Math.PI : a;
  }
}
