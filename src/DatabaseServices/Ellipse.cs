/*
 * Stores an ellipse in the entity's data list as arrays for the centre, major axis and normal,
 * plus dotted pairs for the ratio and the two angles. The radii and the minor axis are derived
 * from the major axis length and the ratio. Closure is judged from the two angles alone.
 */
using System;
using SysMath = System.Math;

namespace EvvoNia.DatabaseServices;

/// <summary>
/// Elipse (<c>ELLIPSE</c>): centro (código 10), eje mayor (11), normal (210), relación entre
/// los radios (40) y ángulos inicial y final (41 y 42).
/// </summary>
public class Ellipse : Curve
{
    public Ellipse() : base("ELLIPSE")
    {
    }

    public Ellipse(Geometry.Point3d center, Geometry.Vector3d unitNormal, Geometry.Vector3d majorAxis,
        double radiusRatio, double startAngle, double endAngle) : this()
    {
        // Appended without any checks; the normal is stored as given, not normalised.
        datos.AddRange(new object[]
        {
            new object[] { 10, center.X, center.Y, center.Z },
            new object[] { 11, majorAxis.X, majorAxis.Y, majorAxis.Z },
            new object[] { 210, unitNormal.X, unitNormal.Y, unitNormal.Z },
            new EvvoNia.Runtime.DottedPair(40, radiusRatio),
            new EvvoNia.Runtime.DottedPair(41, startAngle),
            new EvvoNia.Runtime.DottedPair(42, endAngle),
        });
    }

    /// <summary>Fija a la vez el centro, la normal, el eje mayor, la relación de radios y los ángulos.</summary>
    public void Set(Geometry.Point3d center, Geometry.Vector3d unitNormal, Geometry.Vector3d majorAxis,
        double radiusRatio, double startAngle, double endAngle)
    {
        PonerVarios((10, center), (11, majorAxis), (210, unitNormal), (40, radiusRatio), (41, startAngle), (42, endAngle));
    }

    public Geometry.Point3d Center
    {
        get => P(10);
        set => Poner(10, value);
    }

    public Geometry.Vector3d MajorAxis
    {
        get => V(11, Geometry.Vector3d.XAxis);
        set => Poner(11, value);
    }

    /// <summary>
    /// Eje menor: perpendicular a la normal y al eje mayor, con la longitud del radio menor.
    /// </summary>
    public Geometry.Vector3d MinorAxis
    {
        get
        {
            // Normal × MajorAxis is perpendicular to both vectors. With normal Z, major axis
            // (2,0,0) and ratio 0.5 it is (0,2,0), which normalised and scaled by the minor radius
            // 2·0.5 = 1 gives (0,1,0).
            Geometry.Vector3d perpendicular = Normal.CrossProduct(MajorAxis);
            return perpendicular.GetNormal() * MinorRadius;
        }
    }

    /// <summary>
    /// The length of the major axis vector is the major radius, so a (2,0,0) axis means radius 2.
    /// </summary>
    public double MajorRadius => MajorAxis.Length;

    public double MinorRadius => MajorRadius * RadiusRatio;

    public double RadiusRatio
    {
        get => R(40, 1);
        set => Poner(40, value);
    }

    public Geometry.Vector3d Normal
    {
        get => V(210, Geometry.Vector3d.ZAxis);
        set => Poner(210, value);
    }

    public double StartAngle
    {
        get => R(41);
        set => Poner(41, value);
    }

    public double EndAngle
    {
        get => R(42, 2 * SysMath.PI);
        set => Poner(42, value);
    }

    public override double StartParam => StartAngle;

    /// <summary>
    /// Parameters are the raw angles. Closed compares their difference with 2π: start π/2 with end
    /// 5π/2 is closed, while start 2π with end 0 differs by -2π and is not.
    /// </summary>
    public override double EndParam => EndAngle;

    /// <summary>Una elipse completa abarca 2π entre sus ángulos inicial y final, con una tolerancia de 1e-9.</summary>
    public override bool Closed => SysMath.Abs(EndAngle - StartAngle - 2 * SysMath.PI) < 1e-9;
}
