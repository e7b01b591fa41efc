/*
 * A line stored as a start point in group 10 and an end point in group 11. Length, angle and delta
 * are computed from those two points, and its parameter runs from 0 to the length.
 */
namespace EvvoNia.DatabaseServices;

// Una línea: siempre tiene origen y fin, representada en LINE de tipo DXF.
// Sobrescribe StartPoint/EndPoint: StartParam es 0 y EndParam la longitud.
public class Line : Curve
{
    public Line() : base("LINE") { }
    public Line(Geometry.Point3d pointer1, Geometry.Point3d pointer2) : this()
    {
        datos.AddRange(
        [
            new object[] { 10, pointer1.X, pointer1.Y, pointer1.Z },
            new object[] { 11, pointer2.X, pointer2.Y, pointer2.Z }
        ]);
    }

    // Sobrescritura de propiedades de límites
    public override Geometry.Point3d StartPoint { get => P(10); set => Poner(10, value); }
    public override Geometry.Point3d EndPoint { get => P(11); set => Poner(11, value); }
    // Longitud (distancia en el mundo entre extremos)
    public double Length => StartPoint.DistanceTo(EndPoint);
    // Ángulo de la línea en el plano XY, entre 0 y 2π
    public double Angle
    {
        get
        {
            // Atan2 gives a value in (-π, π]; negatives are shifted by 2π, so the line from (0,0)
            // to (0,-1) gives -π/2, which is returned as 3π/2.
            double a = Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X);
            return a < 0 ? a + 2 * Math.PI : a;
        }
    }
    // Vector del punto inicial al final
    public Geometry.Vector3d Delta => EndPoint - StartPoint;
    // Dimensión del grosor de la línea
    public double Thickness { get => R(39); set => Poner(39, value); }
    // Normal a la línea (por defecto el eje Z)
    public Geometry.Vector3d Normal { get => V(210, Geometry.Vector3d.ZAxis); set => Poner(210, value); }
    // Sobrescritura de los parámetros para líneas
    public override double StartParam => 0.0;
    /// <summary>
    /// Parameter equals distance along the line, so EndParam follows Length after any change of the
    /// end points.
    /// </summary>
    public override double EndParam => Length;
    public override bool Closed => false;
}
