/*
 * Shared storage for rays and xlines: group 10 holds the base point and group 11 a direction,
 * which default to the origin and the X axis.
 */
namespace EvvoNia.DatabaseServices;

// Base abstracta para entidades "lineales" en el sentido de AutoCAD
// (XLine, Ray): ambas son rectas infinitas, solo que en un sentido
// (Ray, solo semiinfinita) o en los dos (XLine). El grupo 10 guarda el
// punto base y el 11 la dirección.
public abstract class LineaInfinita : Curve
{
    private protected LineaInfinita(string dxf)
        : base(dxf)
    {
        datos.AddRange(
        [
            new object[] { 10, 0.0, 0.0, 0.0 }, new object[] { 11, 1.0, 0.0, 0.0 }
        ]);
    }
    public Geometry.Point3d BasePoint
    {
        get => P(10);
        set => Poner(10, value);
    }
    /// <summary>
    /// Group 11 is a direction, not a point: setting base (1,1,0) and then SecondPoint (4,5,0)
    /// stores (3,4,0), and UnitDir then reads (0.6,0.8,0). Set BasePoint first, since the
    /// difference uses the current base.
    /// </summary>
    public Geometry.Point3d SecondPoint
    {
        get => BasePoint + V(11, Geometry.Vector3d.XAxis);
        set => Poner(11, value - BasePoint);
    }
    public Geometry.Vector3d UnitDir
    {
        get => V(11, Geometry.Vector3d.XAxis).GetNormal();
        set => Poner(11, value.GetNormal());
    }
    public override bool Closed => false;
}

public class Xline : LineaInfinita
{
    public Xline() : base("XLINE") { }
}

public class Ray : LineaInfinita
{
    public Ray() : base("RAY") { }
}
