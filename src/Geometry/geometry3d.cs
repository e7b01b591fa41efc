/*
 * Implements the curve geometry in 3D. Every curve is parametric: it reports its parameter
 * interval, evaluates points, finds closest points and exposes a constant Speed. From these,
 * Curve3d derives start points, end points and lengths. Linear entities share one formula,
 * PointOnLine plus t times a unit Direction, so t is a distance. Lo and Hi alone make the
 * difference between a line, a ray and a segment.
 */
namespace EvvoNia.Geometry;

using System;

// ---------------------------------------------------------------------------
// Curvas 3D: base y concretas.
// ---------------------------------------------------------------------------

/// <summary>Resultado de GetClosestPointTo: punto de la curva y su parámetro.</summary>
public sealed class PointOnCurve3d
{
    internal PointOnCurve3d(Point3d point, double parameter) { Point = point; Parameter = parameter; }
    public Point3d Point { get; }
    public double Parameter { get; }
}

/// <summary>Base de las curvas 3D.</summary>
public abstract class Curve3d : Entity3d
{
    /// <summary>
    /// Length per unit of parameter; GetLength assumes it is constant along the curve.
    /// </summary>
    internal abstract double Speed { get; }
    public abstract Interval GetInterval();
    public abstract Point3d EvaluatePoint(double parameter);
    public abstract PointOnCurve3d GetClosestPointTo(Point3d point);

    internal Curve3d() { }

    public bool HasStartPoint => GetInterval().IsBoundedBelow;
    public bool HasEndPoint => GetInterval().IsBoundedAbove;
    /// <summary>
    /// Lines and rays have unbounded ends here, so reading these properties throws instead of
    /// evaluating at infinity.
    /// </summary>
    public virtual Point3d StartPoint =>
        HasStartPoint ? EvaluatePoint(GetInterval().LowerBound) : throw new InvalidOperationException("La curva no tiene punto inicial.");
    public virtual Point3d EndPoint =>
        HasEndPoint ? EvaluatePoint(GetInterval().UpperBound) : throw new InvalidOperationException("La curva no tiene punto final.");
    /// <summary>
    /// The order of the parameters does not matter: from 2 to 5 and from 5 to 2 both give 3 at
    /// speed 1.
    /// </summary>
    public double GetLength(double fromParameter, double toParameter, double tolerance = 1e-10) =>
        Math.Abs(toParameter - fromParameter) * Speed;
}

/// <summary>Entidades lineales: recta, semirrecta y segmento.</summary>
public abstract class LinearEntity3d : Curve3d
{
    internal abstract double Lo { get; }
    internal abstract double Hi { get; }

    internal LinearEntity3d(Point3d point, Vector3d direction)
    {
        PointOnLine = point;
        // Normalizing makes t a distance, which is why LineSegment3d can use its length as Hi.
        Direction = direction.GetNormal();
    }
    public Point3d PointOnLine { get; }
    public Vector3d Direction { get; }
    internal override double Speed => 1;

    public override Interval GetInterval() => new(Lo, Hi, Tolerance.Global.EqualPoint);
    public override Point3d EvaluatePoint(double parameter) => PointOnLine + Direction * parameter;
    public override PointOnCurve3d GetClosestPointTo(Point3d point)
    {
        // Projects onto the unit direction and clamps to the range. For the segment
        // (0,0,0)-(4,0,0) and the point (6,2,0), the projection is 6, which is clamped to 4,
        // giving (4,0,0).
        var t = Math.Clamp((point - PointOnLine).DotProduct(Direction), Lo, Hi);
        return new PointOnCurve3d(EvaluatePoint(t), t);
    }
    public bool IsOn(Point3d point, Tolerance? tol = default) => GetClosestPointTo(point).Point.IsEqualTo(point, tol);
    public bool IsParallelTo(LinearEntity3d other, Tolerance? tol = default) => Direction.IsParallelTo(other.Direction, tol);

    public Point3d[]? IntersectWith(LinearEntity3d other)
    {
        var n = Direction.CrossProduct(other.Direction);
        if (n.Length <= Tolerance.Global.EqualVector) return null;   // paralelas o degeneradas
        var d = other.PointOnLine - PointOnLine;
        // t1 and t2 are the parameters of the closest points on each carrier line. For this line
        // along X from the origin and the other along Y from (2,-3,0), n is the Z axis, t1 is 2
        // and t2 is 3, and both reach (2,0,0).
        var t1 = d.CrossProduct(other.Direction).DotProduct(n) / n.LengthSqrd;
        var t2 = d.CrossProduct(Direction).DotProduct(n) / n.LengthSqrd;
        var tol = Tolerance.Global.EqualPoint;
        // Parameters outside either entity's range, allowing a point tolerance of slack, mean the
        // carrier lines meet beyond a segment's ends or behind a ray's origin.
        if (t1 < Lo - tol || t1 > Hi + tol || t2 < other.Lo - tol || t2 > other.Hi + tol) return null;
        var p1 = EvaluatePoint(t1);
        var p2 = other.EvaluatePoint(t2);
        if (!p1.IsEqualTo(p2)) return null;            // alabeadas: sin intersección
        return new[] { p1 };
    }
}

/// <summary>Recta 3D.</summary>
public sealed class Line3d : LinearEntity3d
{
    public Line3d(Point3d point, Vector3d direction) : base(point, direction) { }
    public Line3d(Point3d p1, Point3d p2) : base(p1, p2 - p1) { }
    internal override double Lo => double.NegativeInfinity;
    internal override double Hi => double.PositiveInfinity;
}

/// <summary>Semirrecta.</summary>
public sealed class Ray3d : LinearEntity3d
{
    public Ray3d(Point3d point, Vector3d direction) : base(point, direction) { }
    public Ray3d(Point3d origin, Point3d through) : base(origin, through - origin) { }
    internal override double Lo => 0;
    internal override double Hi => double.PositiveInfinity;
}

/// <summary>Segmento.</summary>
public sealed class LineSegment3d : LinearEntity3d
{
    private readonly Point3d end;
    /// <summary>
    /// The end point is kept because Direction is normalized and has lost the length.
    /// </summary>
    public LineSegment3d(Point3d p1, Point3d p2) : base(p1, p2 - p1) => end = p2;
    internal override double Lo => 0;
    internal override double Hi => Length;
    /// <summary>
    /// Returns the stored points rather than evaluating, so the ends equal the given points
    /// exactly.
    /// </summary>
    public override Point3d StartPoint => PointOnLine;
    public override Point3d EndPoint => end;
    public Point3d MidPoint => PointOnLine + (end - PointOnLine) / 2;
    public double Length => (end - PointOnLine).Length;
}
