/*
 * Converts values between the scripting engine's argument form and an ordered list of TypedValue
 * entries, in both directions. DeArgumentos walks each argument through Valor, which flattens
 * nested lists and dotted pairs into ListBegin, DottedPair and ListEnd marker entries. ALisp
 * reverses this: Leer consumes entries through a shared cursor and rebuilds the nesting. Pares and
 * DePares convert each entry one by one for storage in object data.
 */
using System.Collections;
using System.Globalization;
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices;

/// <summary>
/// A multi-purpose buffer of TypedValue entries for messaging between Lisp and .NET.
/// </summary>
public sealed class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
{
    /// <summary>
    /// Insertion order is kept, and the list markers depend on it: Leer rebuilds nesting only from
    /// the order of the markers.
    /// </summary>
    private readonly List<TypedValue> _v = [];

    public ResultBuffer()
    {
    }

    public ResultBuffer(params TypedValue[] values)
    {
        _v.AddRange(values);
    }

    /// <summary>
    /// Adds a value to this buffer.
    /// </summary>
    /// <param name="value"></param>
    public void Add(TypedValue value)
    {
        _v.Add(value);
    }

    /// <summary>
    /// Adds a value to this buffer; the value must be a TypedValue.
    /// </summary>
    /// <param name="value"></param>
    public void Add(object value)
    {
        // Anything that is not a TypedValue throws ArgumentException, so the list only ever holds
        // TypedValue entries.
        _v.Add(value is TypedValue v ? v : throw new ArgumentException(nameof(TypedValue), nameof(value)));
    }

    /// <summary>
    ///     Gets the buffer as an array.
    /// </summary>
    public TypedValue[] AsArray() => _v.ToArray();

    public IEnumerator<TypedValue> GetEnumerator() => _v.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _v.GetEnumerator();

    /// <summary>
    /// Entries are joined with commas inside parentheses, each in its own ToString form.
    /// </summary>
    public override string ToString() => "(" + string.Join(",", _v) + ")";

    /// <summary>
    /// Converts each entry on its own with TypedValue.Lisp, keeping the order, with no nesting or
    /// marker handling.
    /// </summary>
    internal object[] Pares() => _v.Select(t => t.Lisp()).ToArray();

    internal static ResultBuffer DePares(IEnumerable<object> pares)
    {
        return new ResultBuffer(pares.Select(TypedValue.DeLisp).ToArray());
    }

    /// <summary>
    /// Create the buffer from an AutoLisp's parameters
    /// </summary>
    internal static ResultBuffer DeArgumentos(object[] args)
    {
        // An empty argument array yields null rather than an empty buffer, so callers must check
        // for null.
        if (args.Length == 0)
            return null;
        ResultBuffer b = new();
        foreach (object a in args)
        {
            b.Valor(a);
        }

        return b;
    }

    private void Valor(object a)
    {
        switch (a)
        {
            case null:
                Add(new TypedValue((int)LispDataType.Nil));
                break;
            case Symbol { Name: "T" }:
                Add(new TypedValue((int)LispDataType.T_atom));
                break;
            case Symbol s:
                Add(new TypedValue((int)LispDataType.Text, s.Name));
                break;
            case string s:
                Add(new TypedValue((int)LispDataType.Text, s));
                break;
            // Integers that fit in 16 bits become Int16, and the rest become Int32: -5 gives
            // Int16, 40000 gives Int32.
            case int i:
                Add(i is >= short.MinValue and <= short.MaxValue
                    ? new TypedValue((int)LispDataType.Int16, (short)i)
                    : new TypedValue((int)LispDataType.Int32, i));
                break;
            case double d:
                Add(new TypedValue((int)LispDataType.Double, d));
                break;
            case EntityName en:
                Add(new TypedValue((int)LispDataType.ObjectId, ObjectId.De(en.Handle)));
                break;
            case PickSet ss:
                Add(new TypedValue((int)LispDataType.SelectionSet, new EditorInput.SelectionSet(ss.Entities.Select(e => ObjectId.De(e.Handle)).ToArray())));
                break;
            // This case comes before the general array case, so any three-number list such as (1 2
            // 3.5) becomes a Point3d and not a list. Two-number lists likewise become a Point2d.
            case object[] l when l is [_, _, _] && l.All(x => x is int or double):
                Add(new TypedValue((int)LispDataType.Point3d, Geometry.Point3d.FromLisp(l)));
                break;
            case object[] l when l is [_, _] && l.All(x => x is int or double):
                Add(new TypedValue((int)LispDataType.Point2d, new Geometry.Point2d(l[0].D(), l[1].D())));
                break;
            // Any other array is framed by ListBegin and ListEnd, and each element is recursed
            // into, so nested arrays nest their markers.
            case object[] l:
            {
                Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (object x in l)
                    Valor(x);

                Add(new TypedValue((int)LispDataType.ListEnd));
                break;
            }
            // A pair becomes ListBegin, car, DottedPair marker, cdr, ListEnd, which is the exact
            // shape Leer looks for to rebuild a DottedPair.
            case DottedPair pair:
                Add(new TypedValue((int)LispDataType.ListBegin));
                Valor(pair.Car);
                Add(new TypedValue((int)LispDataType.DottedPair));
                Valor(pair.Cdr);
                Add(new TypedValue((int)LispDataType.ListEnd));
                break;
            default:
                // Unknown types fall back to their text form, formatted with the invariant culture
                // so numbers do not depend on the user's locale.
                Add(new TypedValue((int)LispDataType.Text, Convert.ToString(a, CultureInfo.InvariantCulture)));
                break;
        }
    }

    internal object ALisp()
    {
        int k = 0;
        List<object> l = new();
        while (k < _v.Count)
        {
            l.Add(Leer(ref k));
        }

        // A single top-level value is returned unwrapped, and several are returned as an array.
        if (l.Count == 1)
            return l[0];
        return l.ToArray();
    }

    /// <summary>
    /// Reads one value starting at k and leaves k just past it, so nested calls share one cursor.
    /// For example, ListBegin, Int16 1, DottedPair, Text "a", ListEnd is read as DottedPair(1,
    /// "a").
    /// </summary>
    private object Leer(ref int k)
    {
        TypedValue v = _v[k++];
        switch ((LispDataType)v.TypeCode)
        {
            case LispDataType.ListBegin:
            {
                List<object> l = new();
                while (k < _v.Count && _v[k].TypeCode != (int)LispDataType.ListEnd)
                {
                    TypedValue next = _v[k];
                    // On the dotted marker, the next value is read as the cdr, and the following
                    // entry, expected to be ListEnd, is stepped over.
                    if (next.TypeCode == (int)LispDataType.DottedPair)
                    {
                        k++;
                        object second = Leer(ref k);
                        if (k < _v.Count)
                            k++;
                        return l.Count != 1 ? l.Append(second).ToArray() : new DottedPair(l[0], second);
                    }

                    l.Add(Leer(ref k));
                }

                // Skips the ListEnd that ended the loop.
                k++;
                return l.ToArray();
            }
            case LispDataType.None:
            case LispDataType.Void:
            case LispDataType.Nil:
                return null;
            case LispDataType.T_atom:
                return Symbol.T;
            case LispDataType.ObjectId when v.Value is ObjectId id:
                return id.Lisp();
            case LispDataType.SelectionSet when v.Value is EditorInput.SelectionSet ss:
                return ss.Lisp();
            default:
                object o = v.Value;
                // Int16 values widen to int and floats widen to double, matching the types that
                // Valor accepts.
                return o switch
                {
                    short s => (int)s,
                    float f => (double)f,
                    _ => o,
                };
        }
    }
}
