/*
 * Models a circular arc as a center, unit normal, unit reference direction, radius and a
 * counterclockwise angle range, and evaluates it as Center + R·(cos t·Ref + sin t·Y). The
 * closest-point and intersection queries first project vectors into the local frame (Ref, Y,
 * Normal) through Loc. ParamOf then turns points into angles, and Covers keeps only those inside
 * the sweep. Intersections return null, not an empty array, when nothing is found.
 */
namespace EvvoNia.Geometry;

/// <summary>Arco circular en el espacio. <c>StartAngle</c> y <c>EndAngle</c> en el sentido ANTIHORARIO del plano (Normal, ReferenceVector).</summary>
public sealed class CircularArc3d : Curve3d
{
  public CircularArc3d(Point3d center, Vector3d normal, double radius)
    : this(center, normal, Matrix3d.ArbitraryAxes(normal).xAxis, radius, 0, Math.Tau)
  {
  }

  /// <param name="referenceVector">Se ortogonaliza respecto a <paramref name="normal"/> y se normaliza.</param>
  public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector,
                       double radius, double startAngle, double endAngle)
  {
    Center = center;
    Normal = normal.GetNormal();
    ReferenceVector = referenceVector.OrthoProject(Normal).GetNormal();
    Radius = radius;
    StartAngle = startAngle;
    EndAngle = endAngle;
  }

  /// <summary>Arco por tres puntos; el orden p1→p2→p3 define el barrido.</summary>
  public CircularArc3d(Point3d p1, Point3d p2, Point3d p3)
  {
    Vector3d a = p2 - p1, b = p3 - p1, n = a.CrossProduct(b);
    // Compares |a×b| with tolerance·|a|·|b|, which is the sine of the angle between the chords, so
    // the test does not depend on scale.
    if (n.Length <= Tolerance.Global.EqualVector * a.Length * b.Length)
      throw new ArgumentException("Los tres puntos están alineados.");
    // Circumcenter of the triangle: for p1=(0,0,0), p2=(2,0,0), p3=(0,2,0) this gives n=(0,0,4)
    // and Center=(1,1,0).
    Center = p1
      + (b.CrossProduct(n) * a.LengthSqrd + n.CrossProduct(a) * b.LengthSqrd)
        / (2.0 * n.LengthSqrd);
    Normal = n.GetNormal();
    // The sweep starts at p1, and because the normal follows a×b, p2 lies on the counterclockwise
    // way from p1 to p3.
    ReferenceVector = (p1 - Center).GetNormal();
    Radius = (p1 - Center).Length;
    StartAngle = 0;
    // In the example, p3 sits at angle −π/2 in the local frame, which normalizes to EndAngle=3π/2,
    // and p2 at π/2 falls inside the sweep.
    double sin = (p3 - Center).DotProduct(Normal.CrossProduct(ReferenceVector));
    double cos = (p3 - Center).DotProduct(ReferenceVector);
    EndAngle = Geo.Norm2Pi(Math.Atan2(sin, cos));
  }

  public Point3d Center { get; }
  public double Radius { get; }
  public Vector3d Normal { get; }
  public Vector3d ReferenceVector { get; }
  public double StartAngle { get; }
  public double EndAngle { get; }

  /// <summary>
  /// Third axis of the local frame, of unit length because Normal and ReferenceVector are unit and
  /// perpendicular.
  /// </summary>
  private Vector3d Y => Normal.CrossProduct(ReferenceVector);

  public bool IsClosed() => EndAngle - StartAngle >= Math.Tau - Tolerance.Global.EqualVector;

  public double GetLength() => Radius * (EndAngle - StartAngle);

  public override Interval GetInterval()
    => new(StartAngle, EndAngle, Tolerance.Global.EqualVector);

  public override Point3d EvaluatePoint(double parameter)
    => Center
      + ReferenceVector * (Radius * Math.Cos(parameter))
      + Y * (Radius * Math.Sin(parameter));

  /// <summary>
  /// Length of the derivative of EvaluatePoint, which is constant because the parameter is the
  /// angle.
  /// </summary>
  internal override double Speed => Radius;

  /// <summary>
  /// Components of v along ReferenceVector, Y and Normal; the z part is the distance off the arc's
  /// plane.
  /// </summary>
  private (double x, double y, double z) Loc(Vector3d v)
    => (v.DotProduct(ReferenceVector), v.DotProduct(Y), v.DotProduct(Normal));

  private double ParamOf(Point3d p)
  {
    // The z component is ignored, so a point off the plane is mapped by its projection.
    var (lx, ly, lz) = Loc(p - Center);
    // Parámetro en [StartAngle, StartAngle+2π).
    return StartAngle + Geo.Norm2Pi(Math.Atan2(ly, lx) - StartAngle);
  }

  private bool Covers(Point3d p)
  {
    double t = ParamOf(p);
    // ParamOf never returns less than StartAngle, so the second test only accepts angles within
    // 1e-9 of a full turn, that is, points just before StartAngle that wrapped around.
    return t <= EndAngle + 1e-9 || t - Math.Tau >= StartAngle - 1e-9;
  }

  public override PointOnCurve3d GetClosestPointTo(Point3d point)
  {
    double t = ParamOf(point);
    // Outside the sweep, the nearer end by angle is chosen: with sweep 0..π/2 and t=3π/2, the gap
    // to EndAngle is π and to StartAngle+2π is π/2, so StartAngle is returned.
    if (t > EndAngle)
      t = t - EndAngle < StartAngle + Math.Tau - t ? EndAngle : StartAngle;
    return new(EvaluatePoint(t), t);
  }

  /// <summary>Puntos de intersección con una recta/segmento (arco acotado en su barrido).</summary>
  public Point3d[]? IntersectWith(LinearEntity3d line)
  {
    var (px, py, pz) = Loc(line.PointOnLine - Center);
    var (dx, dy, dz) = Loc(line.Direction);
    var ts = new List<double>();
    // A line parallel to the plane meets the arc only if it lies in the plane; the circle equation
    // is then solved in local x, y.
    if (Math.Abs(dz) <= Tolerance.Global.EqualVector)
    {
      if (Math.Abs(pz) > Tolerance.Global.EqualPoint)
        return null;
      // Roots of t² + 2a·t + b = 0, whose leading coefficient is 1 when the direction has unit
      // length; a near-zero discriminant yields a single tangent point.
      double a = px * dx + py * dy,
             b = px * px + py * py - Radius * Radius,
             d = a * a - b;
      if (d < -1e-10)
        return null;
      double r = Math.Sqrt(Math.Max(d, 0));
      ts.Add(-a - r);
      if (r > 1e-10)
        ts.Add(-a + r);
    }
    else
    {
      // Otherwise the line crosses the plane at one parameter, kept only if that point is at
      // Radius from the center within tolerance.
      double tc = -pz / dz;
      if (Math.Abs(Math.Sqrt((px + tc * dx) * (px + tc * dx) + (py + tc * dy) * (py + tc * dy))
                   - Radius) > Tolerance.Global.EqualPoint)
        return null;
      ts.Add(tc);
    }
    double tol = Tolerance.Global.EqualPoint;
    // Keeps parameters within the line's Lo..Hi bounds, then only points inside the arc's sweep.
    var pts = ts.Where(t => t >= line.Lo - tol && t <= line.Hi + tol)
                .Select(t => line.EvaluatePoint(t))
                .Where(p => Covers(p)).ToArray();
    return pts.Length == 0 ? null : pts;
  }

  /// <summary>Intersección con otro arco coplanar.</summary>
  public Point3d[]? IntersectWith(CircularArc3d other)
  {
    // Requires the other center to lie in this plane and the normals to be parallel in either
    // sense, where Loc(other.Normal).z is ±1 for a unit normal.
    var o = Loc(other.Center - Center);
    double ox = o.x, oy = o.y;
    if (Math.Abs(o.z) > Tolerance.Global.EqualPoint
        || Math.Abs(Loc(other.Normal).z) < 1.0 - 1e-9)
      return null; // solo arcos coplanares en este plano
    double d = Math.Sqrt(ox * ox + oy * oy);
    // Rejects concentric circles, circles too far apart and one circle inside the other.
    if (d < 1e-10 || d > Radius + other.Radius + 1e-10 || d < Math.Abs(Radius - other.Radius) - 1e-10)
      return null;
    // a is the distance from Center along the center line to the common chord and h is half the
    // chord: with radii 5 and 5 and d=8, a=4 and h=3.
    double a = (Radius * Radius - other.Radius * other.Radius + d * d) / (2 * d);
    double h = Math.Sqrt(Math.Max(Radius * Radius - a * a, 0));
    double ex = ox / d, ey = oy / d;
    Point3d P(double x, double y) => Center + ReferenceVector * x + Y * y;
    var raw = h > 1e-10
      ? new[] { P(a * ex - h * ey, a * ey + h * ex), P(a * ex + h * ey, a * ey - h * ex) }
      : new[] { P(a * ex, a * ey) };
    // Each point must lie inside both sweeps.
    var pts = raw.Where(p => Covers(p) && other.Covers(p)).ToArray();
    return pts.Length == 0 ? null : pts;
  }
}
