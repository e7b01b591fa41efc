/*
 * Holds selection filter criteria as an array of typed values. It hands copies to callers and,
 * internally, converts each criterion for Lisp calls.
 */
using System.Linq;
using EvvoNia.DatabaseServices;

namespace EvvoNia.EditorInput;

/// <summary>
/// Defines a filter criterion in selection sets.
/// </summary>
public sealed class SelectionFilter
{
    /// <summary>
    /// Stored as passed, without a copy; GetFilter clones it, and Lisp maps each item in order
    /// through its own Lisp().
    /// </summary>
    private readonly TypedValue[] filter;

    /// <summary>
    /// Constructs a new instance of a <see cref="SelectionFilter"/>.
    /// </summary>
    /// <param name="value">Filter criterion.</param>
    public SelectionFilter(TypedValue[] value)
        => filter = value;

    /// <summary>
    /// Returns the list of filter criteria.
    /// </summary>
    /// <returns>List of filter criteria.</returns>
    public TypedValue[] GetFilter()
        => (TypedValue[])filter.Clone();

    /// <summary>
    /// This method of EvvoNia does not exist in ObjectARX.
    /// </summary>
    internal object[] Lisp()
        => this.filter.Select(t => t.Lisp()).ToArray();
}
