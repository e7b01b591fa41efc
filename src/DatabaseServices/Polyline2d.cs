/*
 * Builds and reads a heavy 2D POLYLINE whose flags, default widths and vertices are kept as tagged
 * entries in the entity's data list. The constructor writes the closed flag, then the default
 * widths, then one point per vertex with the shared elevation as Z, each followed by its bulge
 * when that bulge is nonzero. The properties read and set single codes and decode the bits of code
 * 70.
 */
using System;

namespace EvvoNia.DatabaseServices;

/// <summary>
/// Polilínea 2D pesada (<c>POLYLINE</c>). Los vértices se guardan como puntos (código 10) con
/// la elevación en Z y, si lo tienen, su abultamiento (código 42).
/// </summary>
public class Polyline2d : Curve
{
    public Polyline2d() : base("POLYLINE")
    {
    }

    public Polyline2d(Poly2dType type, Geometry.Point3dCollection vertices, double elevation, bool closed,
        double startWidth, double endWidth, Geometry.DoubleCollection? bulges) : this()
    {
        // Only simple polylines can be built: fit and spline types throw NotImplementedYet, and
        // fewer than two vertices throw InvalidInput.
        if (type != Poly2dType.SimplePoly)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.NotImplementedYet, "Polyline2d.Poly2dType");
        }

        if (vertices.Count < 2)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidInput, "Polyline2d");
        }

        datos.Add(new EvvoNia.Runtime.DottedPair(70, closed ? 1 : 0));
        if (startWidth != 0)
        {
            datos.Add(new EvvoNia.Runtime.DottedPair(40, startWidth));
        }

        if (endWidth != 0)
        {
            datos.Add(new EvvoNia.Runtime.DottedPair(41, endWidth));
        }

        for (int i = 0; i < vertices.Count; i++)
        {
            // The Z of each input point is dropped in favour of elevation, so all vertices lie at
            // one height.
            datos.Add(new object[] { 10, vertices[i].X, vertices[i].Y, elevation });
            // A null or shorter bulge collection leaves the remaining segments straight, and zero
            // bulges are not written.
            if (bulges is not null && i < bulges.Count && bulges[i] != 0)
            {
                datos.Add(new EvvoNia.Runtime.DottedPair(42, bulges[i]));
            }
        }
    }

    /// <summary>Polilínea cerrada (valor 1 del code 70).</summary>
    public bool Closed
    {
        get => (I(70) & 1) != 0;
        set => Poner(70, value ? I(70) | 1 : I(70) & ~1);
    }

    /// <summary>Tipo de ajuste de la polilínea, según los bits 2 y 4 del code 70.</summary>
    public Poly2dType PolyType
    {
        get
        {
            int flags = I(70);
            // Bit 4 is tested before bit 2, so flags 6 read as CubicSplinePoly.
            if ((flags & 4) != 0)
            {
                return Poly2dType.CubicSplinePoly;
            }

            return (flags & 2) != 0 ? Poly2dType.FitCurvePoly : Poly2dType.SimplePoly;
        }
    }

    public double Elevation => P(10).Z;

    public Geometry.Vector3d Normal
    {
        get => V(210, Geometry.Vector3d.ZAxis);
        set => Poner(210, value);
    }

    public double DefaultStartWidth
    {
        get => R(40);
        set => Poner(40, value);
    }

    public double DefaultEndWidth
    {
        get => R(41);
        set => Poner(41, value);
    }

    public bool LinetypeGenerationOn
    {
        // Bit 128 of code 70. As with Closed, the setter changes only its own bit and keeps the
        // others.
        get => (I(70) & 128) != 0;
        set => Poner(70, value ? I(70) | 128 : I(70) & ~128);
    }
}
