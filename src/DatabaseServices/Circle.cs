/*
 * A circle stored as center (10), radius (40) and normal (210, defaulting to the Z axis).
 * Diameter, circumference and area derive from the radius, and the curve overrides make it closed,
 * with its parameter running from 0 to 2π.
 */
namespace EvvoNia.DatabaseServices;

// Círculo en el espacio
public class Circle : Curve
{
    public Circle() : base("CIRCLE") { }
    public Circle(Geometry.Point3d center, Geometry.Vector3d normal, double radius) : this()
    {
        datos.AddRange(
        [
            new object[] { 10, center.X, center.Y, center.Z },
            new Runtime.DottedPair(40, radius),
            new object[] { 210, normal.X, normal.Y, normal.Z }
        ]);
    }
    public Geometry.Point3d Center { get => P(10); set => Poner(10, value); }
    public double Radius { get => R(40); set => Poner(40, value); }
    public double Diameter { get => 2.0 * Radius; set => Radius = value / 2.0; }
    /// <summary>
    /// Setting a circumference of 2π stores radius 1; a diameter is likewise halved into group 40.
    /// </summary>
    public double Circumference { get => 2.0 * Math.PI * Radius; set => Radius = value / (2.0 * Math.PI); }
    public Geometry.Vector3d Normal { get => V(210, Geometry.Vector3d.ZAxis); set => Poner(210, value); }
    public double Thickness { get => R(39); set => Poner(39, value); }
    // Un círculo es una curva cerrada: StartPoint=EndPoint (el punto paramétrico
    // t=0 es el este: center+(r,0,0)). Sobrescritura de Curve
    public override Geometry.Point3d StartPoint => Center + new Geometry.Vector3d(Radius, 0.0, 0.0);
    /// <summary>
    /// Start and end coincide because the curve is closed.
    /// </summary>
    public override Geometry.Point3d EndPoint => StartPoint;
    public override double StartParam => 0.0;
    public override double EndParam => 2 * Math.PI;
    public override bool Closed => true;
    /// <summary>
    /// The area comes from the radius alone, without the Lisp call the base class uses.
    /// </summary>
    public override double Area => Math.PI * Radius * Radius;
}
