/*
 * Wraps a POINT entity whose properties map directly onto group codes: 10 position, 39 thickness,
 * 210 normal defaulting to the Z axis, and 50 rotation; the positional constructor writes group 10
 * at creation.
 */
using EvvoNia.Colors;

namespace EvvoNia.DatabaseServices;

// Un punto de AutoCAD (entidad POINT en el DXF): una posición en el
// espacio, opcionalmente con un grosor vertical (39) y una dirección
// normal (210) para extruirlo.
public class DBPoint : Entity
{
    public DBPoint() : base("POINT") { }
    public DBPoint(Geometry.Point3d position) : this()
    {
        datos.Add(new object[] { 10, position.X, position.Y, position.Z });
    }

    public Geometry.Point3d Position { get => P(10); set => Poner(10, value); }
    public double Thickness { get => R(39); set => Poner(39, value); }
    public Geometry.Vector3d Normal { get => V(210, Geometry.Vector3d.ZAxis); set => Poner(210, value); }

    // Rotación ECS (grupo 50)
    public double EcsRotation { get => R(50); set => Poner(50, value); }
}
