/*
 * Gives plug-ins typed collections of points, vectors and numbers, and 2D curves that hold no
 * geometry of their own. Each 2D curve builds a 3D counterpart by lifting its inputs with
 * Convert3d, keeps it in C and forwards every query to it. It turns 3D points back into 2D by
 * keeping X and Y. Subclasses cast C to the 3D type they created, so closest points, lengths and
 * intersections all come from the 3D code.
 */
namespace EvvoNia.Geometry;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

// ---------------------------------------------------------------------------
// API geométrica del complemento: colecciones y curvas 2D.
// ---------------------------------------------------------------------------

/// <summary>Colección de geometría con semántica AddRange.</summary>
public abstract class GeoCollection<T> : Collection<T>
{
    protected GeoCollection() { }
    /// <summary>
    /// Copies the items first, so adding a collection to itself doubles it instead of failing on a
    /// changed enumeration; a null argument throws. Each item goes through Add, and so through
    /// InsertItem.
    /// </summary>
    public void AddRange(IEnumerable<T> items) { foreach (var x in items.ToArray()) Add(x); }
}

public sealed class Point3dCollection : GeoCollection<Point3d>
{
    public Point3dCollection() { }
    public Point3dCollection(Point3d[] points) { AddRange(points); }
}

public sealed class Point2dCollection : GeoCollection<Point2d>
{
    public Point2dCollection() { }
    public Point2dCollection(Point2d[] points) { AddRange(points); }
}

public sealed class Vector3dCollection : GeoCollection<Vector3d>
{
    public Vector3dCollection() { }
    public Vector3dCollection(Vector3d[] vectors) { AddRange(vectors); }
}

public sealed class Vector2dCollection : GeoCollection<Vector2d>
{
    public Vector2dCollection() { }
    public Vector2dCollection(Vector2d[] vectors) { AddRange(vectors); }
}

public sealed class DoubleCollection : GeoCollection<double>
{
    public DoubleCollection() { }
    public DoubleCollection(double[] values) { AddRange(values); }
}

public sealed class IntegerCollection : GeoCollection<int>
{
    public IntegerCollection() { }
    public IntegerCollection(int[] values) { AddRange(values); }
}

// ---------------------------------------------------------------------------
// Curvas 2D: resultado, base y concretas.
// ---------------------------------------------------------------------------

/// <summary>Resultado de GetClosestPointTo: punto de la curva y su parámetro.</summary>
public sealed class PointOnCurve2d
{
    internal PointOnCurve2d(Point2d point, double parameter) { Point = point; Parameter = parameter; }
    public Point2d Point { get; }
    public double Parameter { get; }
}

/// <summary>Base de las curvas 2D.</summary>
public abstract class Curve2d : Entity2d
{
    /// <summary>
    /// The 3D curve that does all the work; subclasses cast it back to the exact type their
    /// constructor passed in.
    /// </summary>
    internal Curve2d(Curve3d curve) { C = curve; }
    internal Curve3d C { get; }

    // Conversiones en el borde: la geometría se implementa una vez en 3D.
    internal static Point2d V(Point3d p) => new(p.X, p.Y);
    /// <summary>
    /// Null passes through as null, which is how an intersection with no result stays null in 2D.
    /// </summary>
    internal static Point2d[]? V(Point3d[]? p) => p?.Select(V).ToArray();

    public Interval GetInterval() => C.GetInterval();
    public Point2d EvaluatePoint(double parameter) => V(C.EvaluatePoint(parameter));
    public PointOnCurve2d GetClosestPointTo(Point2d point)
    {
        // The parameter is the 3D curve's own parameter, returned unchanged.
        var r = C.GetClosestPointTo(point.Convert3d());
        return new PointOnCurve2d(V(r.Point), r.Parameter);
    }
    public bool HasStartPoint => C.HasStartPoint;
    public bool HasEndPoint => C.HasEndPoint;
    public Point2d StartPoint => V(C.StartPoint);
    public Point2d EndPoint => V(C.EndPoint);
    /// <summary>
    /// Forwards to the 3D length, so the result depends only on the parameter span and the curve's
    /// speed.
    /// </summary>
    public double GetLength(double fromParameter, double toParameter, double tolerance = 1e-10) =>
        C.GetLength(fromParameter, toParameter, tolerance);
}

/// <summary>Entidades lineales: recta, semirrecta y segmento.</summary>
public abstract class LinearEntity2d : Curve2d
{
    internal LinearEntity2d(LinearEntity3d line) : base(line) { }
    private LinearEntity3d L => (LinearEntity3d)C;

    public Point2d PointOnLine => V(L.PointOnLine);
    /// <summary>
    /// Returns the X and Y of the normalized 3D direction, not the vector given to the constructor.
    /// </summary>
    public Vector2d Direction => new(L.Direction.X, L.Direction.Y);
    /// <summary>
    /// Tests the closest point on the 3D entity, so a point beyond a segment's ends or behind a
    /// ray's origin is not on it.
    /// </summary>
    public bool IsOn(Point2d point, Tolerance? tol = default) => L.IsOn(point.Convert3d(), tol);
    /// <summary>
    /// Reads other.L directly; the private member is visible because both objects are
    /// LinearEntity2d.
    /// </summary>
    public bool IsParallelTo(LinearEntity2d other, Tolerance? tol = default) => L.IsParallelTo(other.L, tol);
    /// <summary>Intersección: el punto, o null si no se cortan.</summary>
    public Point2d[]? IntersectWith(LinearEntity2d other) => V(L.IntersectWith(other.L));
}

/// <summary>Recta en el plano.</summary>
public sealed class Line2d : LinearEntity2d
{
    public Line2d(Point2d point, Vector2d direction) : base(new Line3d(point.Convert3d(), direction.Convert3d())) { }
    /// <summary>
    /// The direction runs from p1 to p2.
    /// </summary>
    public Line2d(Point2d p1, Point2d p2) : base(new Line3d(p1.Convert3d(), p2.Convert3d())) { }
}

/// <summary>Semirrecta.</summary>
public sealed class Ray2d : LinearEntity2d
{
    public Ray2d(Point2d point, Vector2d direction) : base(new Ray3d(point.Convert3d(), direction.Convert3d())) { }
    /// <summary>
    /// The ray starts at origin and passes through the second point.
    /// </summary>
    public Ray2d(Point2d origin, Point2d through) : base(new Ray3d(origin.Convert3d(), through.Convert3d())) { }
}

/// <summary>Segmento.</summary>
public sealed class LineSegment2d : LinearEntity2d
{
    public LineSegment2d(Point2d p1, Point2d p2) : base(new LineSegment3d(p1.Convert3d(), p2.Convert3d())) { }
    /// <summary>
    /// Both read the stored 3D segment directly, so Length is the distance between the two given
    /// points.
    /// </summary>
    public Point2d MidPoint => V(((LineSegment3d)C).MidPoint);
    public double Length => ((LineSegment3d)C).Length;
}

/// <summary>Arco circular; un círculo es un arco de ángulo completo.</summary>
public sealed class CircularArc2d : Curve2d
{
    /// <summary>Círculo de centro y radio dados, recorrido en sentido antihorario.</summary>
    public CircularArc2d(Point2d center, double radius)
        : base(new CircularArc3d(center.Convert3d(), Vector3d.ZAxis, Vector3d.XAxis, radius, 0, 2 * Math.PI)) { }

    /// <summary>
    /// isClockWise becomes the sign of the 3D normal: negative Z for clockwise, positive Z
    /// otherwise.
    /// </summary>
    public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle,
        Vector2d referenceVector, bool isClockWise)
        : base(new CircularArc3d(center.Convert3d(), isClockWise ? -Vector3d.ZAxis : Vector3d.ZAxis,
                  referenceVector.Convert3d(), radius, startAngle, endAngle)) { }

    /// <summary>Por tres puntos.</summary>
    public CircularArc2d(Point2d p1, Point2d p2, Point2d p3)
        : base(new CircularArc3d(p1.Convert3d(), p2.Convert3d(), p3.Convert3d())) { }

    private CircularArc3d A => (CircularArc3d)C;
    public Point2d Center => V(A.Center);
    public double Radius => A.Radius;
    public double StartAngle => A.StartAngle;
    public double EndAngle => A.EndAngle;
    public Vector2d ReferenceVector => new(A.ReferenceVector.X, A.ReferenceVector.Y);
    /// <summary>
    /// Reads back the sign chosen in the constructor; the full-circle constructor uses positive Z,
    /// so a circle built that way reports false.
    /// </summary>
    public bool IsClockWise => A.Normal.Z < 0;
    public bool IsClosed() => A.IsClosed();
    public double GetLength() => A.GetLength();
    /// <summary>
    /// line.C is cast to LinearEntity3d, which holds because every LinearEntity2d passes a 3D
    /// linear entity to its base.
    /// </summary>
    public Point2d[]? IntersectWith(LinearEntity2d line) => V(A.IntersectWith((LinearEntity3d)line.C));
    public Point2d[]? IntersectWith(CircularArc2d other) => V(A.IntersectWith(other.A));
}
