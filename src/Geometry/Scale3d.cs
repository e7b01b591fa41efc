/*
 * Immutable value types for per-axis scale factors and for a coordinate frame. Scale equality
 * compares each factor within the global EqualVector tolerance, and Scale3d can produce the
 * diagonal 4×4 matrix of its factors.
 */
using System.Globalization;

namespace EvvoNia.Geometry;

/// <summary>Factores de escala en los tres ejes. Inmutable: objeto valor.</summary>
public readonly struct Scale3d : IEquatable<Scale3d>
{
  public Scale3d(double s) : this(s, s, s) { }
  public Scale3d(double x, double y, double z)
  { X = x; Y = y; Z = z; }

  public static Scale3d Identity => new(1);

  public double X { get; }
  public double Y { get; }
  public double Z { get; }

  /// <summary>¿X=Y=Z?</summary>
  public bool IsProportional(Tolerance? tol = null)
  {
    var t = tol ?? Tolerance.Global;
    // Compares X with Y and X with Z, each within tolerance, so nearly equal factors count as
    // proportional.
    return Math.Abs(X - Y) <= t.EqualVector && Math.Abs(X - Z) <= t.EqualVector;
  }

  /// <summary>Matriz que implementa esta escala (sin rotación ni traslación).</summary>
  public Matrix3d GetMatrix() => new(new double[]
  {
    X, 0, 0, 0,
    0, Y, 0, 0,
    0, 0, Z, 0,
    0, 0, 0, 1,
  });

  /// <summary>
  /// A zero factor gives an infinite component under floating-point division, not an exception.
  /// </summary>
  public Scale3d Inverse() => new(1 / X, 1 / Y, 1 / Z);

  public double[] ToArray() => new[] { X, Y, Z };

  /// <summary>
  /// Componentwise product: (2,3,1)·(0.5,2,4) gives (1,6,4).
  /// </summary>
  public static Scale3d operator *(Scale3d a, Scale3d b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);

  /// <summary>
  /// Equality holds within the global tolerance per component, not only for exact values.
  /// </summary>
  public static bool operator ==(Scale3d a, Scale3d b)
    => Math.Abs(a.X - b.X) <= Tolerance.Global.EqualVector
    && Math.Abs(a.Y - b.Y) <= Tolerance.Global.EqualVector
    && Math.Abs(a.Z - b.Z) <= Tolerance.Global.EqualVector;
  public static bool operator !=(Scale3d a, Scale3d b) => !(a == b);

  public bool Equals(Scale3d other) => this == other;
  public override bool Equals(object? obj) => obj is Scale3d o && this == o;
  /// <summary>
  /// Equality allows the tolerance, so values that compare equal may differ in every component:
  /// none can feed the hash, and all values hash alike.
  /// </summary>
  public override int GetHashCode() => 0;
  public override string ToString() => Geo.Texto(CultureInfo.InvariantCulture, null, X, Y, Z);
}

/// <summary>Factores de escala en los dos ejes. Inmutable: objeto valor.</summary>
public readonly struct Scale2d : IEquatable<Scale2d>
{
  public Scale2d(double s) : this(s, s) { }
  public Scale2d(double x, double y)
  { X = x; Y = y; }

  public double X { get; }
  public double Y { get; }

  public bool IsProportional(Tolerance? tol = null)
    => Math.Abs(X - Y) <= (tol ?? Tolerance.Global).EqualVector;

  /// <summary>
  /// As in Scale3d, a zero factor yields an infinite component.
  /// </summary>
  public Scale2d Inverse() => new(1 / X, 1 / Y);

  public double[] ToArray() => new[] { X, Y };

  public static bool operator ==(Scale2d a, Scale2d b)
    => Math.Abs(a.X - b.X) <= Tolerance.Global.EqualVector
    && Math.Abs(a.Y - b.Y) <= Tolerance.Global.EqualVector;
  public static bool operator !=(Scale2d a, Scale2d b) => !(a == b);

  public bool Equals(Scale2d other) => this == other;
  public override bool Equals(object? obj) => obj is Scale2d o && this == o;
  /// <summary>As in Scale3d, equality allows the tolerance and all values hash alike.</summary>
  public override int GetHashCode() => 0;
  public override string ToString() => Geo.Texto(CultureInfo.InvariantCulture, null, X, Y);
}

/// <summary>Marco de referencia: origen + tres ejes.</summary>
public readonly struct CoordinateSystem3d
{
  /// <summary>
  /// The axes are stored as given, without normalizing them or checking that they are
  /// perpendicular.
  /// </summary>
  public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
  {
    Origin = origin;
    Xaxis = xAxis;
    Yaxis = yAxis;
    Zaxis = zAxis;
  }

  public Point3d Origin { get; }
  public Vector3d Xaxis { get; }
  public Vector3d Yaxis { get; }
  public Vector3d Zaxis { get; }
}
