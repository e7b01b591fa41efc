/*
 * The geometry and colour maths, called directly: points and vectors, 3D and 2D matrices, planes
 * and frames, lines, rays, segments and arcs in 3D and 2D, and colours. Then the rules they rest
 * on: cross product sign, tolerances, composition order, pivot swaps and the singular threshold,
 * the arbitrary axes, linear bounds, arc sweeps and each branch of the ACI palette.
 */
using EvvoNia.Colors;
using EvvoNia.Geometry;
using Xunit;

namespace EvvoNia.Tests;

public class GeometriaTests
{
    private const double Pi = Math.PI;
    private static readonly Vector3d X = Vector3d.XAxis, Y = Vector3d.YAxis, Z = Vector3d.ZAxis;
    private static readonly Point3d O = Point3d.Origin;
    /// <summary>
    /// Every comparison here uses this tolerance. It is loose enough to absorb the rounding in
    /// trigonometric results.
    /// </summary>
    private static readonly Tolerance Fina = new(1e-9, 1e-9);

    private static Point3d P(double x, double y, double z = 0) => new(x, y, z);
    private static Vector3d V(double x, double y, double z = 0) => new(x, y, z);
    private static Point2d Q(double x, double y) => new(x, y);

    // Igualdad de puntos o vectores a 1e-9.
    private static void Igual(Point3d esperado, Point3d real)
        => Assert.True(esperado.IsEqualTo(real, Fina), $"esperado {esperado}, salió {real}");
    /// <summary>
    /// Vectors are compared as points with the same coordinates, under the same 1e-9 tolerance.
    /// </summary>
    private static void Igual(Vector3d esperado, Vector3d real)
        => Igual(P(esperado.X, esperado.Y, esperado.Z), P(real.X, real.Y, real.Z));

    // Los puntos de un corte en cualquier orden; sin esperados, null.
    private static void Corte(Point3d[]? real, params Point3d[] esperados)
    {
        // An empty list of expected points means the intersection must be null, not an empty
        // array.
        if (esperados.Length == 0) { Assert.Null(real); return; }
        Assert.NotNull(real);
        Assert.Equal(esperados.Length, real.Length);
        // Each expected point must be among the results; together with the length check, this
        // fixes the set up to order.
        foreach (var e in esperados) Assert.Contains(real, r => r.IsEqualTo(e, Fina));
    }

    // Un punto 2D por la matriz, leída por sus elementos.
    private static Point2d En(Matrix2d m, Point2d p)
        => new(m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2], m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2]);

    [Fact]
    public void Vectores_ProductoVectorialYProyeccion()
    {
        // Right-hand rule: X×Y = Z, and reversing the order flips the sign.
        Igual(Z, X.CrossProduct(Y));
        Igual(-Z, Y.CrossProduct(X));
        Igual(Y, Z.CrossProduct(X));
        Igual(V(-1, -2, 0), P(1, 2) - P(2, 4));
        // Projecting onto the plane with normal (0,0,2) removes the Z part and leaves (1,2,0).
        Igual(V(1, 2, 0), V(1, 2, 3).OrthoProject(V(0, 0, 2)));
        // A zero normal leaves the vector unchanged, and the normal of a zero vector is zero.
        Igual(V(1, 2, 3), V(1, 2, 3).OrthoProject(default));
        Igual(default, default(Vector3d).GetNormal());
    }

    [Fact]
    public void Vectores_ParalelosYPerpendiculares_ConTolerancia()
    {
        var holgada = new Tolerance(1e-5, 1e-5);
        Assert.True(X.IsParallelTo(V(-3, 0, 0)));
        // A Y of 1e-6 on a unit X is about 1e-6 rad off; the default tolerance refuses it, and
        // 1e-5 accepts it.
        Assert.False(X.IsParallelTo(V(1, 1e-6, 0)));
        Assert.True(X.IsParallelTo(V(1, 1e-6, 0), holgada));
        Assert.True(X.IsPerpendicularTo(V(0, 2, 5)));
        Assert.False(X.IsPerpendicularTo(V(1e-6, 1, 0)));
        Assert.True(X.IsPerpendicularTo(V(1e-6, 1, 0), holgada));
        // The zero vector counts as neither parallel nor perpendicular.
        Assert.False(X.IsParallelTo(default));
        Assert.False(default(Vector3d).IsPerpendicularTo(X));
    }

    [Fact]
    public void Punto_FromLisp_DosOTresNumeros()
    {
        // Two numbers give Z = 0; int and double values are both read as numbers.
        Assert.Equal<Point3d?>(P(1, 2.5, 0), Point3d.FromLisp(new object[] { 1, 2.5 }));
        Assert.Equal<Point3d?>(P(1, 2, -3), Point3d.FromLisp(new object[] { 1.0, 2, -3 }));
        // Rejected inputs: one number, four numbers, a string element, a long element, a List
        // instead of an array, a plain string, and null.
        foreach (var malo in new object?[] { new object[] { 1 }, new object[] { 1, 2, 3, 4 },
                     new object[] { 1, "2" }, new object[] { 1L, 2 }, new List<object> { 1, 2 }, "1,2", null })
            Assert.Null(Point3d.FromLisp(malo));
    }

    [Fact]
    public void Punto2d_Convert3d_EjesArbitrariosDeLaNormal()
    {
        var p = Q(2, 3);
        // Normal Z keeps the plane's axes and puts the elevation 5 on Z; with -Z the elevation
        // runs along the normal, so z is -5.
        Igual(P(2, 3, 5), p.Convert3d(Z, 5));
        // Normal X: ejes Y y Z del mundo (eje auxiliar Z).
        Igual(P(5, 2, 3), p.Convert3d(V(2, 0, 0), 5));
        // Normal -Z: el eje X del plano es -X.
        Igual(P(-2, 3, -5), p.Convert3d(-Z, 5));
    }

    [Fact]
    public void Matriz_Giro_ManoDerechaYCentro()
    {
        // Only the direction of (0,0,3) is used. (2,1) is +X from the centre (1,1); a quarter turn
        // makes it +Y, giving (1,2).
        var r = Matrix3d.Rotation(Pi / 2, V(0, 0, 3), P(1, 1));
        Igual(P(1, 2), P(2, 1).TransformBy(r));
        // Vectors ignore the centre: X turns to Y.
        Igual(Y, X.TransformBy(r));
        Igual(Z, Y.TransformBy(Matrix3d.Rotation(Pi / 2, X, O)));
    }

    [Fact]
    public void Matriz_EscalaYSimetrias()
    {
        // 3 is 2 from the centre at 1; doubled to 4, it lands at 5.
        Igual(P(5, 0, 0), P(3, 0, 0).TransformBy(Matrix3d.Scaling(2, P(1, 0, 0))));
        // Mirroring in z = 3 sends z 5 to 1.
        Igual(P(1, 2, 1), P(1, 2, 5).TransformBy(Matrix3d.Mirroring(new Plane(P(0, 0, 3), Z))));
        // The plane passes through (1,1) with normal (1,1); the origin is √2 from it and lands at
        // (2,2).
        Igual(P(2, 2), O.TransformBy(Matrix3d.Mirroring(new Plane(P(1, 1), V(1, 1)))));
        // A point mirror at (1,1,1) turns each coordinate c into 2 - c.
        Igual(P(0, -1, -2), P(2, 3, 4).TransformBy(Matrix3d.Mirroring(P(1, 1, 1))));
        // Mirroring in the line y = 1, z = 0 along X keeps x, turns y 3 into -1 and z 4 into -4.
        Igual(P(2, -1, -4), P(2, 3, 4).TransformBy(Matrix3d.Mirroring(new Line3d(P(0, 1), X))));
    }

    [Fact]
    public void Matriz_Composicion_AplicaPrimeroLaDerecha()
    {
        var d = Matrix3d.Displacement(V(10, 0, 0));
        var r = Matrix3d.Rotation(Pi / 2, Z, O);
        // d * r first turns (1,0) to (0,1) and then moves it to (10,1); r * d first moves it to
        // (11,0) and then turns it to (0,11).
        Igual(P(10, 1), P(1, 0).TransformBy(d * r));
        Igual(P(0, 11), P(1, 0).TransformBy(r * d));
        // PreMultiplyBy(d) puts d on the left, the same as d * r; PostMultiplyBy puts it on the
        // right.
        Igual(P(10, 1), P(1, 0).TransformBy(r.PreMultiplyBy(d)));
        Igual(P(0, 11), P(1, 0).TransformBy(r.PostMultiplyBy(d)));
        // Vectors skip the displacement, so only the turn acts.
        Igual(Y, X.TransformBy(d * r));
    }

    [Fact]
    public void Matriz_Inversa_DeshaceYUmbralRelativo()
    {
        var m = Matrix3d.Displacement(V(1, 2, 3)) * Matrix3d.Rotation(0.7, V(1, 2, 2), P(1, 0, -1))
            * Matrix3d.Scaling(3, P(0, 1, 0));
        // The matrix combines a displacement, a turn about an axis off the origin, and a scale;
        // its product with the inverse is the identity to 1e-9.
        Assert.True((m * m.Inverse()).IsEqualTo(Matrix3d.Identity, Fina));
        var r = Matrix3d.Rotation(0.7, V(1, 2, 2), O);
        Assert.True(r.Inverse().IsEqualTo(Matrix3d.Rotation(-0.7, V(1, 2, 2), O), Fina));
        // A pure rotation is orthonormal, so its transpose is its inverse.
        Assert.True(r.Transpose().IsEqualTo(r.Inverse(), Fina));
        Assert.Throws<InvalidOperationException>(() => Matrix3d.Scaling(0, O).Inverse());
        // One axis at 1e-13 beside two at 1 counts as singular.
        Assert.True(new Scale3d(1, 1, 1e-13).GetMatrix().IsSingular);
        // El umbral es relativo: una escala diminuta pero uniforme se invierte.
        var chica = new Scale3d(1e-20).GetMatrix();
        Assert.False(chica.IsSingular);
        // The inverse of a uniform 1e-20 scale has 1e20 on the diagonal, so multiplying back by
        // 1e-20 gives 1.
        Assert.Equal(1, chica.Inverse()[0, 0] * 1e-20, 9);
        // The 16 values are read by rows; laid out as the identity, they compare equal with ==.
        var id = new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        Assert.True(Matrix3d.Identity == id);
    }

    [Fact]
    public void Matriz_Determinante_SignoDeIntercambios()
    {
        // The centre does not matter: three axes each scaled by 2 give 2³ = 8.
        Assert.Equal(8, Matrix3d.Scaling(2, P(5, 5, 5)).GetDeterminant(), 9);
        // Giro de 90º: un intercambio de filas y un pivote negativo.
        Assert.Equal(1, Matrix3d.Rotation(Pi / 2, Z, O).GetDeterminant(), 9);
        // Simetría que cambia X por Y: un intercambio.
        Assert.Equal(-1, Matrix3d.Mirroring(new Plane(O, V(1, -1))).GetDeterminant(), 9);
        // A zero axis gives exactly 0.
        Assert.Equal(0, new Scale3d(2, 3, 0).GetMatrix().GetDeterminant());
    }

    [Fact]
    public void Matriz_Ortogonalidad_YEscala()
    {
        var s = new Scale3d(1, 2, 3).GetMatrix();
        // The axes stay perpendicular but scale by 1, 2 and 3, so the matrix is scaled ortho but
        // not uniscaled.
        Assert.True(s.IsScaledOrtho());
        Assert.False(s.IsUniscaledOrtho());
        var g = Matrix3d.Scaling(2, P(1, 1, 1)) * Matrix3d.Rotation(0.5, Z, O);
        Assert.True(g.IsUniscaledOrtho());
        // A uniform scale of 2 after a turn keeps one scale, reported as 2.
        Assert.True(g.GetScale() == new Scale3d(2));
        // The first row adds y to x, a shear, so the axes are no longer perpendicular.
        var corte = new Matrix3d(new double[] { 1, 1, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        Assert.False(corte.IsScaledOrtho());
    }

    [Fact]
    public void Matriz_CambioDeMarco_PlanoYAlineacion()
    {
        var pl = new Plane(P(0, 0, 5), V(0, 0, 2));
        // The plane sits at z = 5 with normal Z, so a point on it maps to z = 0, and back again.
        Igual(P(1, 2, 0), P(1, 2, 5).TransformBy(Matrix3d.WorldToPlane(pl)));
        Igual(P(1, 2, 8), P(1, 2, 3).TransformBy(Matrix3d.PlaneToWorld(pl)));
        // With normal X the plane's axes are Y and Z, so world (5,2,3) reads as 2 along Y, 3 along
        // Z and 5 along the normal.
        Igual(P(2, 3, 5), P(5, 2, 3).TransformBy(Matrix3d.WorldToPlane(X)));
        // Maps the frame at (1,1) with axes X, Y onto the frame at (5,0) with axes Y, -X. (2,1) is
        // one step along X and becomes one step along Y, giving (5,1); (1,2) is one step along Y
        // and becomes one step along -X, giving (4,0).
        var a = Matrix3d.AlignCoordinateSystem(P(1, 1), X, Y, Z, P(5, 0), Y, -X, Z);
        Igual(P(5, 1), P(2, 1).TransformBy(a));
        Igual(P(4, 0), P(1, 2).TransformBy(a));
        // The matrix's frame is the image of the world frame. O is (-1,-1) from (1,1), which gives
        // -1·Y - 1·(-X) = (1,-1); adding (5,0) gives (6,-1).
        Igual(P(6, -1), a.CoordinateSystem3d.Origin);
        Igual(Y, a.CoordinateSystem3d.Xaxis);
    }

    [Fact]
    public void Matriz2d_GiroEscalaComposicionEInversa()
    {
        var r = Matrix2d.Rotation(Pi / 2, Q(1, 0));
        var s = Matrix2d.Scaling(3, Q(2, 0));
        // Relative to (1,0), the point (2,0) lies along +X; a quarter turn makes it (1,1).
        Assert.True(Q(1, 1) == En(r, Q(2, 0)));
        // Relative to (2,0), the point (3,1) is (1,1) away; tripled to (3,3), it lands at (5,3).
        Assert.True(Q(5, 3) == En(s, Q(3, 1)));
        // s acts first and gives (5,3). That is (4,3) from (1,0), which turns to (-3,4), giving
        // (-2,4).
        Assert.True(Q(-2, 4) == En(r * s, Q(3, 1)));
        Assert.True(Q(1, 1) == Q(2, 0).TransformBy(r));
        // The vector (1,1) turns to (-1,1), and the centre is ignored.
        Assert.Equal(-1, new Vector2d(1, 1).TransformBy(r).X, 9);
        Assert.Equal(1, new Vector2d(1, 1).TransformBy(r).Y, 9);
        // Scale 3 on two axes gives 3² = 9.
        Assert.Equal(9, s.GetDeterminant(), 9);
        var m = r * s * Matrix2d.Displacement(new Vector2d(1, 2));
        Assert.True((m.Inverse() * m).IsEqualTo(Matrix2d.Identity, Fina));
        Assert.Throws<InvalidOperationException>(() => Matrix2d.Scaling(0, Q(1, 1)).Inverse());
    }

    [Fact]
    public void Plano_DistanciaConSignoYProyeccion()
    {
        var pl = new Plane(P(0, 0, 2), V(0, 0, 10));
        // The normal (0,0,10) is used as a unit normal: 5 - 2 = 3 above the plane and -1 - 2 = -3
        // below it; DistanceTo drops the sign.
        Assert.Equal(3, pl.SignedDistanceTo(P(1, 1, 5)), 9);
        Assert.Equal(-3, pl.SignedDistanceTo(P(1, 1, -1)), 9);
        Assert.Equal(3, pl.DistanceTo(P(1, 1, -1)), 9);
        Igual(P(1, 1, 2), pl.ClosestPointTo(P(1, 1, 5)));
        Assert.True(pl.IsOn(P(7, -4, 2)));
        // A point 0.001 off the plane lies outside the default tolerance.
        Assert.False(pl.IsOn(P(0, 0, 2.001)));
    }

    [Fact]
    public void Plano_TresPuntosYEjes_SiguenElOrden()
    {
        // The normal follows the point order: (1,0) then (0,1) gives +Z, and swapping them gives
        // -Z.
        Igual(Z, new Plane(O, P(1, 0), P(0, 1)).Normal);
        Igual(-Z, new Plane(O, P(0, 1), P(1, 0)).Normal);
        // El eje Y se rehace perpendicular a X.
        var cs = new Plane(P(1, 1, 1), V(2, 0, 0), V(1, 1, 0)).GetCoordinateSystem();
        Igual(X, cs.Xaxis);
        Igual(Y, cs.Yaxis);
        Igual(Z, cs.Zaxis);
    }

    [Fact]
    public void Plano_CorteConRecta_SegunLimites()
    {
        // A default plane is z = 0 with normal Z, as the crossings below show.
        var pl = new Plane();
        Corte(pl.IntersectWith(new Line3d(P(1, 2, 5), -Z)), P(1, 2));
        // From (0,0,4) the line falls 2 in z for every 2 in x, so it reaches z = 0 at x = 4.
        Corte(pl.IntersectWith(new Line3d(P(0, 0, 4), P(2, 0, 2))), P(4, 0));
        // A line parallel to the plane, a segment that ends at z = 1 and a ray going up all miss,
        // giving null.
        Corte(pl.IntersectWith(new Line3d(P(0, 0, 1), X)));
        Corte(pl.IntersectWith(new LineSegment3d(P(0, 0, 5), P(0, 0, 1))));
        Corte(pl.IntersectWith(new Ray3d(P(0, 0, 5), Z)));
        Corte(pl.IntersectWith(new Ray3d(P(0, 0, 5), -Z)), O);
    }

    [Fact]
    public void Recta_PuntoMasCercano_AcotadoPorTipo()
    {
        var seg = new LineSegment3d(O, P(4, 0));
        var rec = new Line3d(O, P(4, 0));
        var ray = new Ray3d(O, V(2, 0));
        // The segment clamps at its end (4,0); the parameter 4 is the distance from the start.
        var c = seg.GetClosestPointTo(P(6, 2));
        Igual(P(4, 0), c.Point);
        Assert.Equal(4, c.Parameter, 9);
        Igual(O, seg.GetClosestPointTo(P(-1, 1)).Point);
        Igual(P(6, 0), rec.GetClosestPointTo(P(6, 2)).Point);
        // A ray clamps at its start for points behind it.
        Igual(O, ray.GetClosestPointTo(P(-1, 1)).Point);
        Assert.False(seg.IsOn(P(5, 0)));
        Assert.True(rec.IsOn(P(5, 0)));
        // El parámetro es distancia.
        Igual(P(0, 0, 2), new Line3d(O, P(0, 0, 5)).EvaluatePoint(2));
        // The length between parameters 5 and 2 is 3, whichever comes first.
        Assert.Equal(3, rec.GetLength(5, 2), 9);
        // An unbounded line has no start point and a ray has no end point; asking for either
        // throws.
        Assert.Throws<InvalidOperationException>(() => rec.StartPoint);
        Igual(O, ray.StartPoint);
        Assert.Throws<InvalidOperationException>(() => ray.EndPoint);
    }

    [Fact]
    public void Recta_Interseccion_CasosDeRechazo()
    {
        var x = new Line3d(O, X);
        // The X axis meets the vertical line through (2,-3) at (2,0).
        Corte(x.IntersectWith(new Line3d(P(2, -3), Y)), P(2, 0));
        // A parallel line, a skew line at z = 1, and a segment that stops at x = 1 all give null.
        Corte(x.IntersectWith(new Line3d(P(0, 1), V(5, 0))));
        Corte(x.IntersectWith(new Line3d(P(2, -3, 1), Y)));
        Corte(new LineSegment3d(O, P(1, 0)).IntersectWith(new Line3d(P(2, -3), Y)));
        // A ray from (2,1) going up misses the X axis; going down, it reaches (2,0).
        Corte(x.IntersectWith(new Ray3d(P(2, 1), Y)));
        Corte(x.IntersectWith(new Ray3d(P(2, 1), -Y)), P(2, 0));
        // Opposite directions still count as parallel.
        Assert.True(x.IsParallelTo(new Line3d(P(0, 5), V(-2, 0))));
    }

    [Fact]
    public void Arco_TresPuntos_CentroYSentido()
    {
        // O, (2,0) and (0,2) lie on the circle with centre (1,1) and radius √2. Counterclockwise
        // from O at 225°, through (2,0) at 315°, to (0,2) at 135° sweeps 270°, so the length is
        // √2·3π/2.
        var a = new CircularArc3d(O, P(2, 0), P(0, 2));
        Igual(P(1, 1), a.Center);
        Igual(Z, a.Normal);
        Assert.Equal(3 * Pi / 2, a.EndAngle, 9);
        Assert.Equal(Math.Sqrt(2) * 3 * Pi / 2, a.GetLength(), 9);
        // Parameters count from the start point: π/2 past O is (2,0).
        Igual(P(2, 0), a.EvaluatePoint(Pi / 2));
        // En sentido horario: la normal es -Z.
        var b = new CircularArc3d(O, P(1, 1), P(2, 0));
        Igual(P(1, 0), b.Center);
        Igual(-Z, b.Normal);
        Assert.Equal(Pi, b.EndAngle, 9);
        Igual(P(1, 1), b.EvaluatePoint(Pi / 2));
        // Three collinear points define no circle.
        Assert.Throws<ArgumentException>(() => new CircularArc3d(O, P(1, 1, 1), P(3, 3, 3)));
    }

    [Fact]
    public void Arco_EvaluarYPuntoMasCercano_ExtremoMasProximo()
    {
        // About the normal -Z, a quarter turn from X goes to -Y, so at radius 2 the point is
        // (0,-2).
        Igual(P(0, -2), new CircularArc3d(O, -Z, X, 2, 0, Pi / 2).EvaluatePoint(Pi / 2));
        // La referencia se proyecta sobre el plano: queda X.
        var a = new CircularArc3d(O, Z, V(3, 0, 3), 1, 0, Pi / 2);
        // (2,2,5) projects onto the plane at 45°, so the nearest point on the unit arc is (√0.5,
        // √0.5), at parameter π/4.
        var c = a.GetClosestPointTo(P(2, 2, 5));
        Igual(P(Math.Sqrt(0.5), Math.Sqrt(0.5)), c.Point);
        Assert.Equal(Pi / 4, c.Parameter, 9);
        // (0,-3) lies outside the quarter arc; the end (1,0) is √10 away and the end (0,1) is 4
        // away, so (1,0) wins.
        Igual(P(1, 0), a.GetClosestPointTo(P(0, -3)).Point);
        // (-3,0.1) is about 3.13 from (0,1) and about 4 from (1,0), so (0,1) wins.
        Igual(P(0, 1), a.GetClosestPointTo(P(-3, 0.1)).Point);
        Assert.False(a.IsClosed());
        var circ = new CircularArc3d(O, Z, 1);
        Assert.True(circ.IsClosed());
        // A full circle has no ends, so the nearest point is straight below.
        Igual(P(0, -1), circ.GetClosestPointTo(P(0, -3)).Point);
    }

    [Fact]
    public void Arco_CorteConRecta_SecanteTangenteYBarrido()
    {
        var c = new CircularArc3d(O, Z, 5);
        // y = 3 meets the radius-5 circle at x = ±4; y = 5 only touches it, and y = 6 misses.
        Corte(c.IntersectWith(new Line3d(P(0, 3), X)), P(-4, 3), P(4, 3));
        Corte(c.IntersectWith(new Line3d(P(0, 5), X)), P(0, 5));
        Corte(c.IntersectWith(new Line3d(P(0, 6), X)));
        // The segment from x = 0 to 10 holds only the +4 crossing.
        Corte(c.IntersectWith(new LineSegment3d(P(0, 3), P(10, 3))), P(4, 3));
        Corte(c.IntersectWith(new Line3d(P(0, 3, 1), X)));
        // Lines along Z count only where they pierce the curve itself: (3,4) is on it (9 + 16 =
        // 25), while (1,1) is inside it.
        Corte(c.IntersectWith(new Line3d(P(3, 4, -2), Z)), P(3, 4));
        Corte(c.IntersectWith(new Line3d(P(1, 1, -2), Z)));
        var media = new CircularArc3d(O, Z, X, 5, 0, Pi);
        // The half arc spans 0 to π, all above y = 0, so y = -3 misses.
        Corte(media.IntersectWith(new Line3d(P(0, -3), X)));
    }

    [Fact]
    public void Arco_CorteConArco_PosicionDeLosCentros()
    {
        CircularArc3d C(double x, double r, double z = 0) => new(P(x, 0, z), Z, r);
        // The centres are 8 apart and both radii are 5, so the common chord lies at x = 4 with y =
        // ±3. A reversed normal gives the same points.
        Corte(C(0, 5).IntersectWith(C(8, 5)), P(4, 3), P(4, -3));
        Corte(C(0, 5).IntersectWith(new CircularArc3d(P(8, 0), -Z, 5)), P(4, 3), P(4, -3));
        // Touching circles meet once: externally at (1,0) and internally at (5,0).
        Corte(C(0, 1).IntersectWith(C(2, 1)), P(1, 0));
        Corte(C(0, 5).IntersectWith(C(3, 2)), P(5, 0));
        // Circles too far apart, one inside the other, concentric circles, and circles in
        // different planes all give no points.
        Corte(C(0, 5).IntersectWith(C(11, 5)));
        Corte(C(0, 5).IntersectWith(C(1, 1)));
        Corte(C(0, 5).IntersectWith(C(0, 3)));
        Corte(C(0, 5).IntersectWith(C(8, 5, 1)));
        // The upper half arc keeps only (4,3).
        Corte(new CircularArc3d(O, Z, X, 5, 0, Pi).IntersectWith(C(8, 5)), P(4, 3));
    }

    [Fact]
    public void Curvas2d_ReenvianA3d()
    {
        // Lifts 2D results to 3D so that Corte can check them.
        static Point3d[]? A3(Point2d[]? p) => p?.Select(q => q.Convert3d()).ToArray();
        // With the clockwise flag, π/2 from X goes to (0,-1).
        var h = new CircularArc2d(Q(0, 0), 1, 0, Pi / 2, new Vector2d(1, 0), true);
        Assert.True(h.IsClockWise);
        Assert.True(Q(0, -1) == h.EvaluatePoint(Pi / 2));
        Assert.True(new CircularArc2d(Q(0, 0), Q(1, 1), Q(2, 0)).IsClockWise);
        var l = new Line2d(Q(0, 3), Q(1, 3));
        Corte(A3(new CircularArc2d(Q(0, 0), 5).IntersectWith(l)), P(-4, 3), P(4, 3));
        Corte(A3(new Line2d(Q(0, 0), new Vector2d(1, 1))
            .IntersectWith(new Line2d(Q(2, 0), new Vector2d(0, 1)))), P(2, 2));
        var c = new LineSegment2d(Q(0, 0), Q(4, 0)).GetClosestPointTo(Q(6, 2));
        Assert.True(Q(4, 0) == c.Point);
        Assert.Equal(4, c.Parameter, 9);
    }

    [Fact]
    public void Coleccion_AddRange_ConsigoMismaLaDuplica()
    {
        var c = new Point3dCollection(new[] { P(1, 0), P(2, 0) });
        // Adding the collection to itself appends its two points once, giving four, the last of
        // which is (2,0).
        c.AddRange(c);
        Assert.Equal(4, c.Count);
        Igual(P(2, 0), c[3]);
    }

    // Método, índice, RGB y nombre de un color.
    private static string Txt(Color c) => $"{c.ColorMethod} {c.ColorIndex} {c.Red},{c.Green},{c.Blue} {c}";

    [Fact]
    public void Color_MetodoIndiceYVerdadero()
    {
        // ByLayer reports index 256 and ByBlock reports 0, both with RGB 0,0,0; a colour made with
        // ByColor from an index reports ByAci.
        Assert.Equal("ByLayer 256 0,0,0 ByLayer", Txt(Color.FromColorIndex(ColorMethod.ByLayer, 5)));
        Assert.Equal("ByBlock 0 0,0,0 ByBlock", Txt(Color.FromColorIndex(ColorMethod.ByBlock, 5)));
        Assert.Equal("ByAci 5 0,0,255 5", Txt(Color.FromColorIndex(ColorMethod.ByColor, 5)));
        // Verdadero: índice más cercano; en empate, el menor.
        var rojo = Color.FromRgb(255, 0, 0);
        Assert.Equal("ByColor 1 255,0,0 255,0,0", Txt(rojo));
        // A true colour takes the nearest index: (255,0,0) gives 1 and (250,250,250) gives 7.
        Assert.Equal(7, Color.FromRgb(250, 250, 250).ColorIndex);
        Assert.Equal(20, Color.FromRgb(255, 64, 0).ColorIndex);
        // True colours compare by RGB, so one unit off is unequal, and a true colour differs from
        // the index colour with the same RGB.
        Assert.NotEqual(rojo, Color.FromRgb(254, 0, 0));
        Assert.NotEqual(rojo, Color.FromColorIndex(ColorMethod.ByAci, 1));
        // Alpha is dropped: ARGB (10,255,0,0) equals red.
        Assert.Equal(rojo, Color.FromColor(System.Drawing.Color.FromArgb(10, 255, 0, 0)));
    }

    /// <summary>
    /// In the rows below, index i has hue (i/10 - 1)·15°. For example, 80 gives 105°, in the
    /// 60–120° sector, so green is full and red is 255·15/60 ≈ 64. Index 13 keeps 12's red of 166
    /// and sets the other two channels to half of it, 83.
    /// </summary>
    private static void Rgb(short i, int r, int g, int b)
        => Assert.Equal($"ByAci {i} {r},{g},{b} {i}", Txt(Color.FromColorIndex(ColorMethod.ByAci, i)));

    // Un índice por sector de 60º del matiz (15º por decena, x = c/4).
    [Theory]
    [InlineData(20, 255, 64, 0)]
    [InlineData(80, 64, 255, 0)]
    [InlineData(100, 0, 255, 64)]
    [InlineData(160, 0, 64, 255)]
    [InlineData(180, 64, 0, 255)]
    [InlineData(240, 255, 0, 64)]
    public void Color_Aci_CadaSectorDelMatiz(short i, int r, int g, int b) => Rgb(i, r, g, b);

    // Fijos, luminosidad por el último dígito (impar: media croma) y grises.
    [Theory]
    [InlineData(1, 255, 0, 0)]
    [InlineData(9, 192, 192, 192)]
    [InlineData(12, 166, 0, 0)]
    [InlineData(13, 166, 83, 83)]
    [InlineData(19, 38, 19, 19)]
    [InlineData(250, 51, 51, 51)]
    [InlineData(300, 255, 255, 255)]
    public void Color_Aci_FijosLuminosidadYGrises(short i, int r, int g, int b) => Rgb(i, r, g, b);
}
