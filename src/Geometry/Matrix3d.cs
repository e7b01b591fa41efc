/*
 * Provides 4×4 and 3×3 affine transforms stored row by row in a private array, where a null array
 * stands for the identity, so default(Matrix3d) and default(Matrix2d) are usable identities.
 * Factory methods build displacements, rotations, scalings, mirrorings and frame changes, and
 * ConCentro supplies the translation for 3D rotations and scalings about a center. Matrices act on
 * column vectors through Pt and Vec, so a*b applies b first. For Matrix3d, inverse, determinant
 * and singularity all come from one Gauss-Jordan routine, while Matrix2d inverts its linear part
 * in closed form.
 */
namespace EvvoNia.Geometry;

/// <summary>Matriz afín 4×4 (rotación, traslación y escala). <c>this[row, column]</c>.</summary>
public readonly struct Matrix3d : IEquatable<Matrix3d>
{
  /// <summary>Matriz identidad.</summary>
  private static readonly double[] Id = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

  /// <summary>Elementos por filas (row*4+column). Nulo = identidad.</summary>
  private readonly double[]? m;

  /// <param name="elements">16 elementos, por filas.</param>
  public Matrix3d(double[] elements)
  {
    // Copies the caller's array so that later changes to it do not alter the matrix.
    m = (double[])Geo.N(elements, 16).Clone();
  }

  /// <summary>
  /// Takes ownership of e without copying; the bool only selects this overload, and each caller
  /// passes a freshly built array.
  /// </summary>
  private Matrix3d(double[] e, bool _)
  {
    m = e;
  }

  /// <summary>Valor canónico: las matrices "por defecto" (m nulo) son la identidad.</summary>
  private double[] A => m ?? Id;

  /// <summary>
  /// The default struct has a null array, which A reads as the identity.
  /// </summary>
  public static Matrix3d Identity => default;

  public double this[int row, int column] => A[row * 4 + column];

  public double ElementAt(int row, int column) => this[row, column];

  public double[] ToArray() => (double[])A.Clone();

  /// <summary>
  /// Column c of the upper 3×3, which is the image of the c-th unit axis.
  /// </summary>
  private Vector3d Col(int c) => new(A[c], A[4 + c], A[8 + c]);

  public Vector3d Translation => Col(3);

  /// <summary>
  /// The origin comes from the translation column and the axes from the first three columns,
  /// unnormalized.
  /// </summary>
  public CoordinateSystem3d CoordinateSystem3d
    => new(new Point3d(A[3], A[7], A[11]), Col(0), Col(1), Col(2));

  public static Matrix3d Displacement(Vector3d v) => new(new double[]
  {
    1, 0, 0, v.X,
    0, 1, 0, v.Y,
    0, 0, 1, v.Z,
    0, 0, 0, 1,
  }, false);

  /// <summary>Giro de <paramref name="angle"/> alrededor del eje que pasa por <paramref name="center"/>.</summary>
  public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
  {
    // Rodrigues rotation matrix about the unit axis n, following the right-hand rule for positive
    // angles.
    Vector3d n = axis.GetNormal();
    var (s, c) = Math.SinCos(angle);
    double t = 1 - c;
    return ConCentro(new double[]
    {
      c + n.X * n.X * t,    n.X * n.Y * t - n.Z * s, n.X * n.Z * t + n.Y * s, 0,
      n.Y * n.X * t + n.Z * s, c + n.Y * n.Y * t,    n.Y * n.Z * t - n.X * s, 0,
      n.Z * n.X * t - n.Y * s, n.Z * n.Y * t + n.X * s, c + n.Z * n.Z * t,    0,
      0, 0, 0, 1,
    }, center);
  }

  public static Matrix3d Scaling(double scale, Point3d center) => ConCentro(new double[]
  {
    scale, 0, 0, 0,
    0, scale, 0, 0,
    0, 0, scale, 0,
    0, 0, 0, 1,
  }, center);

  /// <summary>
  /// Sets the translation to center − R·center so that center maps to itself. The translation
  /// entries of r are still zero when Pt runs, so p is the pure linear image. Example: scale 2
  /// about (1,0,0) gives p=(2,0,0) and translation (−1,0,0). The array r is modified in place and
  /// kept.
  /// </summary>
  private static Matrix3d ConCentro(double[] r, Point3d center)
  {
    // Trasladar lo necesario para que 'center' siga fijo.
    Point3d p = new Matrix3d(r, false).Pt(center);
    r[3] = center.X - p.X;
    r[7] = center.Y - p.Y;
    r[11] = center.Z - p.Z;
    return new Matrix3d(r, false);
  }

  public static Matrix3d Mirroring(Plane plane)
  {
    // Householder reflection I − 2nnᵀ plus the offset 2(n·P)n, valid for a unit normal: for the
    // plane z=3 with normal (0,0,1), d=6 and z maps to 6−z.
    Vector3d n = plane.Normal;
    double d = 2 * n.DotProduct(plane.PointOnPlane.GetAsVector());
    return new Matrix3d(new double[]
    {
      1 - 2 * n.X * n.X, -2 * n.X * n.Y,    -2 * n.X * n.Z,    d * n.X,
      -2 * n.Y * n.X,    1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z,    d * n.Y,
      -2 * n.Z * n.X,    -2 * n.Z * n.Y,    1 - 2 * n.Z * n.Z, d * n.Z,
      0, 0, 0, 1,
    }, false);
  }

  /// <summary>
  /// Point reflection p → 2c − p.
  /// </summary>
  public static Matrix3d Mirroring(Point3d p) => new(new double[]
  {
    -1, 0, 0, 2 * p.X,
    0, -1, 0, 2 * p.Y,
    0, 0, -1, 2 * p.Z,
    0, 0, 0, 1,
  }, false);

  /// <summary>Reflejo 180º alrededor de la recta.</summary>
  public static Matrix3d Mirroring(Line3d line)
    => Rotation(Math.PI, line.Direction, line.PointOnLine);

  /// <summary>
  /// Ejes ortonormales cuyo tercer eje es <paramref name="normal"/>. También la usa <c>Plane</c>.
  /// </summary>
  internal static (Vector3d xAxis, Vector3d yAxis) ArbitraryAxes(Vector3d normal)
  {
    // The helper axis is world Y when both the X and Y components of the normal are below 1/64,
    // otherwise world Z, and it is then crossed with the normal. For normal (0,0,1) this returns
    // X=(1,0,0) and Y=(0,1,0).
    Vector3d z = normal.GetNormal();
    Vector3d v = Math.Abs(z.X) < 1.0 / 64.0 && Math.Abs(z.Y) < 1.0 / 64.0
      ? Vector3d.YAxis : Vector3d.ZAxis;
    Vector3d xa = v.CrossProduct(z).GetNormal();
    return (xa, z.CrossProduct(xa));
  }

  /// <summary>
  /// Places the axes as columns and the origin as the translation, so Pt maps a frame's local
  /// coordinates to world coordinates.
  /// </summary>
  private static Matrix3d Frame(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new(new double[]
  {
    x.X, y.X, z.X, o.X,
    x.Y, y.Y, z.Y, o.Y,
    x.Z, y.Z, z.Z, o.Z,
    0, 0, 0, 1,
  }, false);

  public static Matrix3d PlaneToWorld(Vector3d normal)
  {
    var (x, y) = ArbitraryAxes(normal);
    return Frame(Point3d.Origin, x, y, normal.GetNormal());
  }

  public static Matrix3d PlaneToWorld(Plane plane)
  {
    CoordinateSystem3d cs = plane.GetCoordinateSystem();
    return Frame(cs.Origin, cs.Xaxis, cs.Yaxis, cs.Zaxis);
  }

  /// <summary>
  /// The inverse of the frame maps world coordinates into the plane's local frame.
  /// </summary>
  public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

  public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();

  /// <summary>Matriz que lleva el marco 1 sobre el marco 2.</summary>
  public static Matrix3d AlignCoordinateSystem(
    Point3d origin1, Vector3d x1, Vector3d y1, Vector3d z1,
    Point3d origin2, Vector3d x2, Vector3d y2, Vector3d z2)
    => Frame(origin2, x2, y2, z2) * Frame(origin1, x1, y1, z1).Inverse();

  /// <summary>Transformación de un punto (interna).</summary>
  internal Point3d Pt(Point3d p) => new(
    A[0] * p.X + A[1] * p.Y + A[2] * p.Z + A[3],
    A[4] * p.X + A[5] * p.Y + A[6] * p.Z + A[7],
    A[8] * p.X + A[9] * p.Y + A[10] * p.Z + A[11]);

  /// <summary>Transformación de un vector (sin traslación).</summary>
  internal Vector3d Vec(Vector3d v) => new(
    A[0] * v.X + A[1] * v.Y + A[2] * v.Z,
    A[4] * v.X + A[5] * v.Y + A[6] * v.Z,
    A[8] * v.X + A[9] * v.Y + A[10] * v.Z);

  /// <summary>
  /// Row-by-column product; because points are column vectors, (a*b).Pt(p) equals a.Pt(b.Pt(p)).
  /// </summary>
  public static Matrix3d operator *(Matrix3d a, Matrix3d b)
  {
    var r = new double[16];
    for (int i = 0; i < 4; i++)
      for (int j = 0; j < 4; j++)
        for (int k = 0; k < 4; k++)
          r[i * 4 + j] += a.A[i * 4 + k] * b.A[k * 4 + j];
    return new Matrix3d(r, false);
  }

  /// <summary>
  /// Applies this first, then m.
  /// </summary>
  public Matrix3d PreMultiplyBy(Matrix3d m) => m * this;

  /// <summary>
  /// Applies m first, then this.
  /// </summary>
  public Matrix3d PostMultiplyBy(Matrix3d m) => this * m;

  public Matrix3d Transpose()
  {
    var r = new double[16];
    for (int i = 0; i < 16; i++)
      r[i] = A[i % 4 * 4 + i / 4];
    return new Matrix3d(r, false);
  }

  public Matrix3d Inverse()
  {
    // A singular matrix throws instead of returning a value.
    double[] inv = Gauss(A, out _) ?? throw new InvalidOperationException("Matriz singular.");
    return new Matrix3d(inv, false);
  }

  public double GetDeterminant()
  {
    // Returns 0 whenever a pivot falls below the threshold, even if the exact determinant is small
    // but nonzero.
    Gauss(A, out double det);
    return det;
  }

  /// <summary>
  /// Runs the full elimination only to test for a null result.
  /// </summary>
  public bool IsSingular => Gauss(A, out _) is null;

  /// <summary>Gauss-Jordan con pivote parcial. Devuelve la inversa o nulo si es singular.</summary>
  private static double[]? Gauss(double[] src, out double det)
  {
    var a = (double[])src.Clone();
    var inv = (double[])Id.Clone();
    // The largest magnitude in the upper 3×3 sets the relative pivot threshold 1e-12·max, so the
    // test scales with the matrix.
    double max = 0;
    for (int i = 0; i < 3; i++)
      for (int j = 0; j < 3; j++)
        max = Math.Max(max, Math.Abs(a[i * 4 + j]));
    det = 1;
    // Partial pivoting picks the row with the largest entry in the column. Each swap flips the
    // sign of det, and each pivot is multiplied into it: Scaling(2, origin) gives pivots 2,2,2,1
    // and det 8.
    for (int col = 0; col < 4; col++)
    {
      int pivote = col;
      for (int r = col + 1; r < 4; r++)
        if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivote * 4 + col]))
          pivote = r;
      if (Math.Abs(a[pivote * 4 + col]) <= 1e-12 * max)
      {
        det = 0;
        return null;
      }
      if (pivote != col)
      {
        for (int k = 0; k < 4; k++)
        {
          (a[col * 4 + k], a[pivote * 4 + k]) = (a[pivote * 4 + k], a[col * 4 + k]);
          (inv[col * 4 + k], inv[pivote * 4 + k]) = (inv[pivote * 4 + k], inv[col * 4 + k]);
        }
        det = -det;
      }
      double d = a[col * 4 + col];
      det *= d;
      // Normalizing the pivot row and eliminating the column from every other row turn a into the
      // identity, and the same steps applied to inv produce the inverse.
      for (int k = 0; k < 4; k++)
      {
        a[col * 4 + k] /= d;
        inv[col * 4 + k] /= d;
      }
      for (int r = 0; r < 4; r++)
        if (r != col)
        {
          double f = a[r * 4 + col];
          for (int k = 0; k < 4; k++)
          {
            a[r * 4 + k] -= f * a[col * 4 + k];
            inv[r * 4 + k] -= f * inv[col * 4 + k];
          }
        }
    }
    return inv;
  }

  /// <summary>Los tres ejes son perpendiculares entre sí (la escala puede no ser proporcional).</summary>
  public bool IsScaledOrtho()
  {
    // Checks the columns, the images of the axes, for mutual perpendicularity, ignoring their
    // lengths.
    Vector3d x = Col(0), y = Col(1), z = Col(2);
    return x.IsPerpendicularTo(y) && x.IsPerpendicularTo(z) && y.IsPerpendicularTo(z);
  }

  /// <summary>Ortogonal y proporcional.</summary>
  public bool IsUniscaledOrtho()
  {
    Vector3d x = Col(0), y = Col(1), z = Col(2);
    // Also requires equal column lengths within tolerance.
    return IsScaledOrtho()
      && Math.Abs(x.Length - y.Length) <= Tolerance.Global.EqualVector
      && Math.Abs(x.Length - z.Length) <= Tolerance.Global.EqualVector;
  }

  /// <summary>Factores de escala de la matriz (longitud de cada eje).</summary>
  public Scale3d GetScale() => new(Col(0).Length, Col(1).Length, Col(2).Length);

  /// <summary>
  /// Compares all elements within EqualPoint; a default matrix and an explicit identity compare
  /// equal because both are read through A.
  /// </summary>
  public bool IsEqualTo(Matrix3d o, Tolerance? tol = null)
    => A.Zip(o.A).All(t => Math.Abs(t.First - t.Second) <= (tol ?? Tolerance.Global).EqualPoint);

  public static bool operator ==(Matrix3d a, Matrix3d b) => a.IsEqualTo(b);
  public static bool operator !=(Matrix3d a, Matrix3d b) => !a.IsEqualTo(b);

  public bool Equals(Matrix3d other) => this == other;
  public override bool Equals(object? obj) => obj is Matrix3d o && this == o;
  /// <summary>
  /// Equality allows the tolerance, so values that compare equal may differ in every component:
  /// none can feed the hash, and all values hash alike.
  /// </summary>
  public override int GetHashCode() => 0;
}

/// <summary>Transformación afín del plano 2D (2×2 + traslación).</summary>
public readonly struct Matrix2d : IEquatable<Matrix2d>
{
  /// <summary>Matriz identidad.</summary>
  private static readonly double[] Id = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

  /// <summary>Elementos por filas (3×3). Nulo = identidad.</summary>
  private readonly double[]? m;

  /// <param name="elements">9 elementos, por filas.</param>
  public Matrix2d(double[] elements)
  {
    // Copies the caller's array, as Matrix3d does.
    m = (double[])Geo.N(elements, 9).Clone();
  }

  private Matrix2d(double[] e, bool _)
  {
    m = e;
  }

  /// <summary>Valor canónico: las matrices "por defecto" (m nulo) son la identidad.</summary>
  private double[] A => m ?? Id;

  public static Matrix2d Identity => default;

  public double this[int row, int column] => A[row * 3 + column];

  public double[] ToArray() => (double[])A.Clone();

  public static Matrix2d Displacement(Vector2d v) => new(new double[]
  {
    1, 0, v.X,
    0, 1, v.Y,
    0, 0, 1,
  }, false);

  /// <summary>Giro de <paramref name="angle"/> alrededor de <paramref name="center"/>.</summary>
  public static Matrix2d Rotation(double angle, Point2d center)
  {
    // The translation t = center − R·center keeps center fixed: a 90° turn about (1,0) gives
    // R·center=(0,1) and t=(1,−1).
    var (s, c) = Math.SinCos(angle);
    // Manteniendo 'center' fijo: la traslación va dentro de la matriz.
    Vector2d t = center - new Point2d(c * center.X - s * center.Y, s * center.X + c * center.Y);
    return new Matrix2d(new double[] { c, -s, t.X, s, c, t.Y, 0, 0, 1 }, false);
  }

  /// <summary>
  /// The offset center·(1−s) keeps center fixed: scale 3 about (2,0) gives offset −4, and 3·2−4=2.
  /// </summary>
  public static Matrix2d Scaling(double scale, Point2d center) => new(new double[]
  {
    scale, 0, center.X * (1 - scale),
    0, scale, center.Y * (1 - scale),
    0, 0, 1,
  }, false);

  /// <summary>Transformación de un punto (interna).</summary>
  internal Point2d Pt(Point2d p) => new(
    A[0] * p.X + A[1] * p.Y + A[2],
    A[3] * p.X + A[4] * p.Y + A[5]);

  /// <summary>Transformación de un vector (sin traslación).</summary>
  internal Vector2d Vec(Vector2d v) => new(
    A[0] * v.X + A[1] * v.Y,
    A[3] * v.X + A[4] * v.Y);

  /// <summary>Producto de matrices 3×3.</summary>
  public static Matrix2d operator *(Matrix2d a, Matrix2d b)
  {
    var r = new double[9];
    for (int i = 0; i < 3; i++)
      for (int j = 0; j < 3; j++)
        for (int k = 0; k < 3; k++)
          r[i * 3 + j] += a.A[i * 3 + k] * b.A[k * 3 + j];
    return new Matrix2d(r, false);
  }

  /// <summary>Determinante de la parte 2×2.</summary>
  public double GetDeterminant() => A[0] * A[4] - A[1] * A[3];

  /// <summary>Inversa 3×3 con fórmula cerrada. Lanza <see cref="InvalidOperationException"/> si es singular.</summary>
  public Matrix2d Inverse()
  {
    double det = GetDeterminant();
    // This tiny absolute threshold rejects only zero or underflowing determinants, unlike the
    // relative pivot test in Matrix3d.
    if (Math.Abs(det) < 1e-300)
      throw new InvalidOperationException("Matriz singular.");
    // a..d form the inverse of the 2×2 part L, and e, f are −L⁻¹·t; the bottom row is written as
    // 0,0,1.
    double a = A[4] / det, b = -A[1] / det, c = -A[3] / det, d = A[0] / det;
    double e = -(a * A[2] + b * A[5]), f = -(c * A[2] + d * A[5]);
    return new Matrix2d(new double[] { a, b, e, c, d, f, 0, 0, 1 }, false);
  }

  public bool IsEqualTo(Matrix2d o, Tolerance? tol = null)
    => A.Zip(o.A).All(t => Math.Abs(t.First - t.Second) <= (tol ?? Tolerance.Global).EqualPoint);

  public static bool operator ==(Matrix2d a, Matrix2d b) => a.IsEqualTo(b);
  public static bool operator !=(Matrix2d a, Matrix2d b) => !a.IsEqualTo(b);

  public bool Equals(Matrix2d other) => this == other;
  public override bool Equals(object? obj) => obj is Matrix2d o && this == o;
  /// <summary>As in Matrix3d, equality allows the tolerance and all values hash alike.</summary>
  public override int GetHashCode() => 0;
}
