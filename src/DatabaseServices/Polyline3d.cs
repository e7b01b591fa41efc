/*
 * Builds a heavy 3D POLYLINE, marked by bit 8 of code 70, with one full 3D point per vertex, and
 * reads its closed and spline bits from the same flags.
 */
using System;

namespace EvvoNia.DatabaseServices;

/// <summary>
/// Polilínea 3D pesada: <c>POLYLINE</c> con el valor 8 en el code 70. Los vértices se guardan
/// como puntos (código 10).
/// </summary>
public class Polyline3d : Curve
{
    public Polyline3d() : base("POLYLINE")
    {
        // Every instance starts with the 3D flag, and the second constructor relies on this entry
        // when it overwrites it.
        datos.Add(new EvvoNia.Runtime.DottedPair(70, 8));
    }

    public Polyline3d(Poly3dType type, Geometry.Point3dCollection vertices, bool closed) : this()
    {
        if (type != Poly3dType.SimplePoly)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.NotImplementedYet, "Polyline3d.Poly3dType");
        }

        if (vertices.Count < 2)
        {
            throw new EvvoNia.Runtime.Exception(EvvoNia.Runtime.ErrorStatus.InvalidInput, "Polyline3d");
        }

        // 9 is the 3D flag plus the closed bit; 8 leaves the polyline open.
        datos[Indice(70)] = new EvvoNia.Runtime.DottedPair(70, closed ? 9 : 8);
        foreach (Geometry.Point3d v in vertices)
        {
            datos.Add(new object[] { 10, v.X, v.Y, v.Z });
        }
    }

    /// <summary>Polilínea 3D cerrada (valor 1 del code 70).</summary>
    public bool Closed
    {
        get => (I(70) & 1) != 0;
        // Only bit 1 changes, so the 3D flag stays: 8 becomes 9 and back again.
        set => Poner(70, value ? I(70) | 1 : I(70) & ~1);
    }

    /// <summary>Tipo de la polilínea: 3D simple si no tiene el bit 4 del code 70.</summary>
    public Poly3dType PolyType => (I(70) & 4) == 0 ? Poly3dType.SimplePoly : Poly3dType.CubicSplinePoly;
}
