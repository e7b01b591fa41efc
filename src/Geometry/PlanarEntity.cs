/*
 * Defines abstract roots for 3D and 2D entities and an infinite plane given by a point, a normal
 * and a local frame. PlanarEntity builds distance, projection and line intersection on Normal and
 * PointOnPlane alone, and Plane supplies them with a unit normal and orthonormal axes.
 */
namespace EvvoNia.Geometry;

/// <summary>Raíz de las entidades 3D.</summary>
public abstract class Entity3d
{
  /// <summary>
  /// An internal constructor lets only this assembly derive from these roots.
  /// </summary>
  internal Entity3d()
  {
  }
}

/// <summary>Raíz de las entidades del plano 2D.</summary>
public abstract class Entity2d
{
  internal Entity2d()
  {
  }
}

/// <summary>Plano infinito: punto de apoyo, normal y sistema de referencia local.</summary>
public abstract class PlanarEntity : Entity3d
{
  internal PlanarEntity()
  {
  }

  public abstract Vector3d Normal { get; }

  public abstract Point3d PointOnPlane { get; }

  public abstract CoordinateSystem3d GetCoordinateSystem();

  /// <summary>Distancia con signo (positiva por el lado de la normal).</summary>
  public double SignedDistanceTo(Point3d p)
    => (p - PointOnPlane).DotProduct(Normal);

  public double DistanceTo(Point3d p)
    => Math.Abs(SignedDistanceTo(p));

  public bool IsOn(Point3d p, Tolerance? tol = null)
    => DistanceTo(p) <= (tol ?? Tolerance.Global).EqualPoint;

  /// <summary>
  /// Moves p back along the normal by its signed distance, which is a true distance when Normal has
  /// unit length, as in Plane.
  /// </summary>
  public Point3d ClosestPointTo(Point3d p)
    => p - Normal * SignedDistanceTo(p);

  /// <summary>
  /// Intersección con una recta/segmento (acotada por <c>Lo</c>/<c>Hi</c> de <see cref="LinearEntity3d"/>).
  /// </summary>
  public Point3d[]? IntersectWith(LinearEntity3d line)
  {
    // Solves (P + t·d − Q)·n = 0 for t: the plane z=0 and a line through (0,0,5) with direction
    // (0,0,−1) give t=5 and the point (0,0,0).
    double den = line.Direction.DotProduct(Normal);
    if (Math.Abs(den) <= Tolerance.Global.EqualVector)
      return null; // paralelos
    double t = (PointOnPlane - line.PointOnLine).DotProduct(Normal) / den;
    double tol = Tolerance.Global.EqualPoint;
    // Parameters outside the line's Lo..Hi bounds, widened by the tolerance, give null.
    return t < line.Lo - tol || t > line.Hi + tol
      ? null
      : new[] { line.EvaluatePoint(t) };
  }
}

/// <summary>Plano infinito (clase sellada).</summary>
public sealed class Plane : PlanarEntity
{
  private readonly Point3d origin;
  private readonly Vector3d x, y, n;

  public Plane()
    : this(Point3d.Origin, Vector3d.ZAxis) { }

  public Plane(Point3d point, Vector3d normal)
  {
    origin = point;
    // The local axes come from Matrix3d.ArbitraryAxes, so the in-plane X direction depends on the
    // normal alone.
    n = normal.GetNormal();
    (x, y) = Matrix3d.ArbitraryAxes(n);
  }

  /// <summary>Por tres puntos; el origen es el primero.</summary>
  public Plane(Point3d p1, Point3d p2, Point3d p3)
    : this(p1, p2 - p1, p3 - p1) { }

  public Plane(Point3d point, Vector3d xAxis, Vector3d yAxis)
  {
    origin = point;
    x = xAxis.GetNormal();
    // The normal follows xAxis×yAxis, and y is rebuilt as n×x, so the frame stays orthonormal even
    // when yAxis is not perpendicular to xAxis. The three-point form uses p2−p1 as X.
    n = xAxis.CrossProduct(yAxis).GetNormal();
    y = n.CrossProduct(x);
  }

  public override Vector3d Normal => n;

  public override Point3d PointOnPlane => origin;

  public override CoordinateSystem3d GetCoordinateSystem() => new(origin, x, y, n);
}
