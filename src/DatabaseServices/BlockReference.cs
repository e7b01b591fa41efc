/*
 * Exposes a block insertion through its group codes: name, position, per-axis scale, rotation and
 * normal. BlockTransform composes these with the block definition's origin into one matrix.
 * ExplodeToOwnerSpace requires the reference to already be in the database.
 */
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices;

public class BlockReference : Entity
{
    internal BlockReference()
    {
    }

    public BlockReference(Geometry.Point3d position, ObjectId blockTableRecord) : base("INSERT")
    {
        // The block is stored by name, and the scales start at 1 with rotation 0, so a fresh
        // reference is an unscaled, unrotated copy placed at position.
        datos.AddRange([
            new DottedPair(2, Database.Activa.NombreDe(blockTableRecord)),
            Pt(10, position),
            new DottedPair(41, 1.0),
            new DottedPair(42, 1.0),
            new DottedPair(43, 1.0),
            new DottedPair(50, 0.0)
        ]);
    }

    /// <summary>
    ///     Gets and sets the position of the block reference (3D).
    /// </summary>
    public Geometry.Point3d Position { get => P(10);
        set => Poner(10, value); }

    /// <summary>
    ///     Gets and sets the block reference rotation angle (in radians).
    /// </summary>
    public double Rotation { get => R(50);
        set => Poner(50, value); }

    /// <summary>
    ///     Gets and sets the x, y and z axes scale factors at the same time.
    /// </summary>
    public Geometry.Scale3d ScaleFactors { get => new(R(41, 1), R(42, 1), R(43, 1));
        // All three scale codes are written in a single PonerVarios call.
        set => PonerVarios((41, value.X), (42, value.Y), (43, value.Z)); }

    /// <summary>
    ///     Gets and sets the normal.
    /// </summary>
    public Geometry.Vector3d Normal { get => V(210, Geometry.Vector3d.ZAxis);
        set => Poner(210, value); }

    /// <summary>
    ///     Gets the block's name.
    /// </summary>
    public string Name { get => S(2, ""); }

    /// <summary>
    ///     Gets and sets the block's table record id.
    /// </summary>
    public ObjectId BlockTableRecord { get => Estilo("BLOCK", Name);
        // The id is resolved from the stored name on each get, and setting it stores only the
        // name.
        set => Poner(2, Database.Activa.NombreDe(value)); }

    /// <summary>
    ///     Tell if the block is a dynamic block
    /// </summary>
    public bool IsDynamicBlock => false;

    /// <summary>
    ///     Return the objectId of the dynamic block effectively referenced by the block.
    /// </summary>
    public ObjectId DynamicBlockTableRecord => BlockTableRecord;

    /// <summary>
    ///     Gets an AttributeCollection containing all of the AttributeReference objects associated with the block
    ///     reference.
    /// </summary>
    public AttributeCollection AttributeCollection => new(this);

    /// <summary>
    ///     Gets the block transform (rotate*scale*translate) to transform the block definition into this object's space.
    /// </summary>
    public Geometry.Matrix3d BlockTransform
    {
        get
        {
            Geometry.Scale3d s = ScaleFactors;
            // A row-major 4x4 matrix with the scale factors on the diagonal.
            Geometry.Matrix3d scaleMat = new(new[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1.0 });
            ObjectId btrId = BlockTableRecord;
            // A null block id makes the world origin the base point. Otherwise the definition is
            // opened to read its base point.
            Geometry.Point3d origin = btrId.IsNull
                ? Geometry.Point3d.Origin
                : ((BlockTableRecord)DBObject.Abrir(btrId)).Origin;

            // Applied right to left: the point is shifted so the definition's base point is at
            // zero, then scaled, rotated about Z, moved to Position, and finally placed in the
            // plane of Normal. With base point (1, 0, 0), scale 2, rotation 0 and position (10, 0,
            // 0), the definition point (2, 0, 0) becomes (12, 0, 0) before the plane step.
            return Geometry.Matrix3d.PlaneToWorld(Normal)
                * Geometry.Matrix3d.Displacement(Position.GetAsVector())
                * Geometry.Matrix3d.Rotation(Rotation, Geometry.Vector3d.ZAxis, Geometry.Point3d.Origin)
                * scaleMat
                * Geometry.Matrix3d.Displacement(-origin.GetAsVector());
        }
    }

    /// <summary>
    ///     Explodes block into owner space.
    /// </summary>
    public void ExplodeToOwnerSpace()
    {
        // A reference that is not in the database throws NotInDatabase, because the Explode
        // request needs a database object.
        if (id.IsNull)
            throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        L.Call("vlax-invoke", Vla(), "Explode");
    }

    /// <summary>
    ///     Changes dynamic block reference properties to the current default values.
    /// </summary>
    public void ResetBlock()
    {
    }
}
