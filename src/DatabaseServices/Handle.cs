/*
 * Holds a 64-bit handle as a value type that is equal only by its number, prints as uppercase
 * hexadecimal without a prefix, and has an unsigned view for internal use.
 */
namespace EvvoNia.DatabaseServices;

using System.Globalization;

/// <summary>
/// A 64-bit handle, shown in hexadecimal.
/// </summary>
public readonly struct Handle : IEquatable<Handle>
{
    public Handle(long value) => Value = value;

    public long Value { get; }

    /// <summary>
    /// A negative Value becomes a large unsigned number; for example, -1 becomes
    /// 0xFFFFFFFFFFFFFFFF.
    /// </summary>
    internal ulong Valor => (ulong)Value;

    public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
    public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;

    public bool Equals(Handle other) => Value == other.Value;
    public override bool Equals(object obj) => obj is Handle h && Equals(h);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
}
