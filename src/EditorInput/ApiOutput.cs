/*
 * Result objects carry what a prompt hands back to its caller. PromptResult holds the status and
 * the keyword text, which is never null, and each subclass adds the value for its kind of prompt.
 * The entity result adds the picked object and point, and the nested result adds a transform and
 * the chain of containing blocks. Selection prompts return a PromptSelectionResult holding a
 * SelectionSet, which keeps a plain array of ids and builds a SelectedObject on each read. Every
 * result constructor is internal, while SelectionSet.FromObjectIds and the public SelectedObject
 * constructor let callers build sets and items of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoNia.DatabaseServices;
using EvvoNia.Geometry;
using EvvoNia.Runtime;

namespace EvvoNia.EditorInput;

/// <summary>
/// Results of an operation to select points, drag something or restricted selection of points.
/// </summary>
public class PromptResult
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptResult"/>.
    /// </summary>
    /// <param name="status">The status of the operation.</param>
    /// <param name="stringResult">The value associated by keywords.</param>
    internal PromptResult(PromptStatus status, string? stringResult = null)
    {
        Status = status;
        // A missing keyword text becomes "", so StringResult is never null and callers can test
        // its Length without a null check. ToString shows both properties; for status OK with no
        // text it gives "(OK,)".
        StringResult = stringResult ?? "";
    }

    /// <summary>
    /// Gets the status of the operation.
    /// </summary>
    public PromptStatus Status { get; }

    /// <summary>
    /// Gets the value associated with a keyword.
    /// </summary>
    public string StringResult { get; }

    /// <summary>
    /// A string representation of the value of <see cref="PromptResult"/>.
    /// </summary>
    public override string ToString()
        => $"({Status},{StringResult})";
}

/// <summary>
/// Specifies a <see cref="Point3d"/> and the result of a <see cref="PromptResult.Status">Status</see>.
/// </summary>
public sealed class PromptPointResult : PromptResult
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptPointResult"/>.
    /// </summary>
    /// <param name="s">The status of the operation.</param>
    /// <param name="value">The point entered.</param>
    /// <param name="texto">The value associated with a keyword.</param>
    internal PromptPointResult(PromptStatus s, Point3d value = default, string? texto = null) : base(s, texto)
        => Value = value;

    /// <summary>
    /// Gets the point entered.
    /// </summary>
    public Point3d Value { get; }
}

/// <summary>
/// Specifies a <see cref="double"/> and the result of its <see cref="PromptResult.Status">Status</see>.
/// </summary>
public sealed class PromptDoubleResult : PromptResult
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptDoubleResult"/>.
    /// </summary>
    /// <param name="s">The status of the operation.</param>
    /// <param name="value">The value entered.</param>
    /// <param name="texto">The value associated with a keyword.</param>
    internal PromptDoubleResult(PromptStatus s, double value = 0, string? texto = null) : base(s, texto)
        => Value = value;

    /// <summary>
    /// Gets the value entered.
    /// </summary>
    public double Value { get; }
}

/// <summary>
/// Specifies a <b>integer</b> and the result of its <see cref="PromptResult.Status">Status</see>.
/// </summary>
public sealed class PromptIntegerResult : PromptResult
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptIntegerResult"/>.
    /// </summary>
    /// <param name="s">The status of the operation.</param>
    /// <param name="value">The value entered.</param>
    /// <param name="texto">The value associated with a keyword.</param>
    internal PromptIntegerResult(PromptStatus s, int value = 0, string? texto = null) : base(s, texto)
        => Value = value;

    /// <summary>
    /// Gets the value entered.
    /// </summary>
    public int Value { get; }
}

/// <summary>
/// Specifies an <see cref="ObjectId"/> of a selected entity and the result of
/// its <see cref="PromptResult.Status">Status</see>.
/// </summary>
public class PromptEntityResult : PromptResult
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptEntityResult"/>.
    /// </summary>
    /// <param name="s">The status of the operation.</param>
    /// <param name="id">The <see cref="ObjectId"/> of the selected object.</param>
    /// <param name="p">The point selected on the object.</param>
    /// <param name="texto">The value associated with a keyword.</param>
    internal PromptEntityResult
        (PromptStatus s, ObjectId id = default, Point3d p = default, string? texto = null) : base(s, texto)
    {
        // Callers that pass only a status leave ObjectId and PickedPoint at the default values of
        // their types, because the optional parameters use default.
        ObjectId = id;
        PickedPoint = p;
    }

    /// <summary>
    /// Gets the <see cref="ObjectId"/> of the selected object.
    /// </summary>
    public ObjectId ObjectId { get; }

    /// <summary>
    /// Gets the point, expressed in World Coordinate System (WCS) , selected on the object.
    /// </summary>
    public Point3d PickedPoint { get; }
}

/// <summary>
/// Specifies an <see cref="ObjectId"/> of a nested selected entity on a block and the result of
/// its <see cref="PromptResult.Status">Status</see>.
/// </summary>
public sealed class PromptNestedEntityResult : PromptEntityResult
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptNestedEntityResult"/>.
    /// </summary>
    /// <param name="s">The status of the operation.</param>
    /// <param name="id">The <see cref="ObjectId"/> of the selected object.</param>
    /// <param name="p">The point selected on the object.</param>
    /// <param name="m">The transform matrix to be applied to the selected entity.</param>
    /// <param name="c">The list of the blocks to get to the entity selected.</param>
    /// <param name="texto">The value associated with a keyword.</param>
    internal PromptNestedEntityResult
        (
            PromptStatus s,
            ObjectId id = default,
            Point3d p = default,
            Matrix3d m = default,
            ObjectId[]? c = null,
            string? texto = null
        ) : base(s, id, p, texto)
    {
        Transform = m;
        // A null container list becomes an empty array, so GetContainers always returns an array,
        // which is empty when no containing blocks were given.
        contenedores = c ?? Array.Empty<ObjectId>();
    }

    /// <summary>
    /// Kept private and exposed only through GetContainers, which allocates a fresh clone on each
    /// call, so callers cannot replace the entries of the stored array.
    /// </summary>
    private readonly ObjectId[] contenedores;

    /// <summary>
    /// Gets the transform matrix to be applied to the selected entity.
    /// </summary>
    public Matrix3d Transform { get; }

    /// <summary>
    /// The list of the blocks to get to the entity selected.
    /// </summary>
    public ObjectId[] GetContainers()
        => (ObjectId[])this.contenedores.Clone();
}

/// <summary>
/// Specifies a <see cref="SelectionSet"/> and the result of its <see cref="Status"/>.
/// </summary>
public sealed class PromptSelectionResult
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptSelectionResult"/>.
    /// </summary>
    /// <param name="s">The status of the operation.</param>
    /// <param name="v">Entity selection set.</param>
    internal PromptSelectionResult (PromptStatus s, SelectionSet v)
    {
        // This class does not derive from PromptResult, so it carries only Status and Value and
        // has no StringResult; the set is stored as passed.
        Status = s;
        Value = v;
    }

    /// <summary>
    /// Gets the status of the operation.
    /// </summary>
    public PromptStatus Status { get; }

    /// <summary>
    /// Gets selection set.
    /// </summary>
    public SelectionSet Value { get; }
}

/// <summary>
/// Specifies the route of a file and the result of its <see cref="PromptResult.Status"/>.
/// </summary>
public sealed class PromptFileNameResult : PromptResult
{
    /// <summary>
    /// Constructs a new instance of a <see cref="PromptFileNameResult"/>.
    /// </summary>
    /// <param name="s">The status of the operation.</param>
    /// <param name="texto">The value associated with a keyword (probably an absolute route to the file).</param>
    internal PromptFileNameResult(PromptStatus s, string? texto = null) : base(s, texto) {}

    /// <summary>
    /// Gets whether the file must be opened in read-only mode.
    /// </summary>
    public bool ReadOnly => false;
}

/// <summary>
/// Defines an element of the <see cref="SelectionSet"/> collection.
/// </summary>
public sealed class SelectedObject
{
    /// <summary>
    /// Constructs a new instance of a <see cref="SelectedObject"/>.
    /// </summary>
    /// <param name="id">The <see cref="ObjectId"/> of the object.</param>
    /// <param name="method">The method used to select the object.</param>
    /// <param name="gsMarker">The pointer to the graphics system marker.</param>
    public SelectedObject(ObjectId id, SelectionMethod method, nint gsMarker)
    {
        // Any method and marker given here are kept as they are, whereas SelectionSet always
        // builds its items with NonGraphical and a zero marker.
        ObjectId = id;
        SelectionMethod = method;
        GraphicsSystemMarker = gsMarker;
    }

    /// <summary>
    /// Gets the <see cref="ObjectId"/> of the element.
    /// </summary>
    public ObjectId ObjectId { get; }

    /// <summary>
    /// Gets the method used to select the object.
    /// </summary>
    public SelectionMethod SelectionMethod { get; }

    /// <summary>
    /// Gets the pointer to the graphics system marker.
    /// </summary>
    public nint GraphicsSystemMarker { get; }

    /// <summary>
    /// Returns the text of the <see cref="ObjectId"/> of this instance.
    /// </summary>
    public override string ToString()
        => ObjectId.ToString();
}

/// <summary>
/// A set of entities in a given database.
/// </summary>
public class SelectionSet : IEnumerable<SelectedObject>
{
    /// <summary>
    /// The ids of the set, in order. Count, the indexer, CopyTo, enumeration and Lisp all read this
    /// one array, which is never reassigned after construction.
    /// </summary>
    private readonly ObjectId[] ids;

    /// <summary>
    /// Stores the array itself without copying, so later changes made by the internal caller show
    /// through. FromObjectIds clones the array first and GetObjectIds hands out clones, so public
    /// callers never hold the stored array.
    /// </summary>
    internal SelectionSet(ObjectId[] ids)
        => this.ids = ids;

    /// <summary>
    /// Construir un conjunto de seleccion a partir de un array de <see cref="ObjectId"/>.
    /// </summary>
    /// <param name="ids">The list of the <see cref="ObjectId"/>.</param>
    public static SelectionSet FromObjectIds(ObjectId[] ids)
        => new((ObjectId[])ids.Clone());

    /// <summary>
    /// Gets the number of entities in the selection set.
    /// </summary>
    public int Count => ids.Length;

    /// <summary>
    /// Gets the selected entity selection set by index.
    /// </summary>
    /// <param name="index">The index in the <see cref="SelectionSet"/> of the requested object.</param>
    public SelectedObject this[int index]
        => new(ids[index], SelectionMethod.NonGraphical, nint.Zero);

    /// <summary>
    /// Returns the list of entity <see cref="ObjectId"/> of the selection set.
    /// </summary>
    public ObjectId[] GetObjectIds()
        => (ObjectId[])ids.Clone();

    /// <summary>
    /// Copy the elements of this <see cref="SelectionSet"/> to an array of <see cref="SelectedObject"/>,
    /// starting at the array index passed in.
    /// </summary>
    /// <param name="array">An array to copy the contents of this <c>SelectionSet</c> to.</param>
    /// <param name="index">The index in the <paramref name="array"/> parameter at which to begin.</param>
    public void CopyTo(SelectedObject[] array, int index)
    {
        // Writes Count items starting at array[index]. For Count 3 and index 2 it fills array[2]
        // to array[4], so the array needs a length of at least 5; otherwise the access past the
        // end throws after the earlier items are already written.
        for (var i = 0; i<ids.Length; i++)
        {
            // Each item comes from the indexer, so it is a new SelectedObject with NonGraphical
            // and a zero marker.
            array[index+i] = this[i];
        }
    }

    /// <summary>
    /// Returns an enumerator over the selected objects.
    /// </summary>
    public IEnumerator<SelectedObject> GetEnumerator()
    {
        // An iterator: nothing runs until the first MoveNext, and each step builds a new
        // SelectedObject, so two enumerations give equal ids but distinct objects.
        for (var i = 0; i<ids.Length; i++)
        {
            yield return this[i];
        }
    }

    /// <summary>
    /// The non-generic IEnumerable forwards to the generic enumerator, so both yield the same
    /// sequence.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();

    /// <summary>
    /// This method in EvvoNia does not exist in ObjectARX.
    /// </summary>
    internal object Lisp()
    {
        List<EntityName> rs = [];
        // One EntityName is created per id, in set order, each built from the id's Handle.Valor.
        rs.AddRange(ids.Select(i => new EntityName(i.Handle.Valor)));

        // Returned as object; the PickSet wraps the list of entity names, and an empty set gives
        // an empty list.
        return new PickSet(rs);
    }
}
