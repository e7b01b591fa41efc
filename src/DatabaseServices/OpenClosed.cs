/*
 * Wraps engine entity names as 64-bit handles in ObjectId. Its erased check and its open calls go
 * through the active Database, that database's top Transaction and Lisp calls such as entget.
 * TypedValue converts group-code/value pairs to and from Lisp shapes: point codes become flat
 * lists, everything else becomes a dotted pair, and some integer codes are narrowed back to short
 * on the way in. Extents3d and Extents2d are mutable boxes grown one point at a time.
 * SymbolUtilityServices looks up reserved table records and checks names against one shared set of
 * forbidden characters, and L shortens Lisp calls.
 */
using System.Collections;
using System.Collections.ObjectModel;

using EvvoNia.Geometry;
using EvvoNia.Runtime;

namespace EvvoNia.DatabaseServices
{
    /// <summary>Identificador ligero de un objeto de BD.</summary>
    public readonly struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        /// <summary>
        /// Raw handle value; 0 means null, so default(ObjectId), Null and IsNull all agree.
        /// </summary>
        private readonly ulong h;
        private ObjectId(ulong h) { this.h = h; }

        internal static ObjectId De(ulong h) => new ObjectId(h);
        /// <summary>
        /// Any argument that is not an EntityName, including null, yields Null rather than
        /// throwing.
        /// </summary>
        internal static ObjectId De(object? ename) => ename is EntityName en ? new ObjectId(en.Handle) : Null;

        public static ObjectId Null => default;
        public bool IsNull => h == 0;
        /// <summary>No nulo y no borrado.</summary>
        public bool IsValid => !IsNull && !IsErased;
        /// <summary>True si no es una tabla y no existe (entget nil).</summary>
        public bool IsErased => !IsNull && !Database.Activa.EsTabla(this) && Runtime.Lisp.Call("entget", Lisp()) == null;
        public bool IsEffectivelyErased => IsErased;
        /// <summary>
        /// IsResident and IsWellBehaved only test for null, not whether the object still exists.
        /// </summary>
        public bool IsResident => !IsNull;
        public bool IsWellBehaved => !IsNull;

        public Handle Handle => new((long)h);
        /// <summary>
        /// Always the active database, whatever database the id was obtained from.
        /// </summary>
        public Database Database => Database.Activa;
        /// <summary>Clase del objeto — interrogación dinámica (como ObjectId.ObjectClass).</summary>
        public RXClass ObjectClass => RXClass.De(DBObject.TipoDe(this));
        /// <summary>
        /// Reinterprets the unsigned handle as long, so handles above long.MaxValue come out
        /// negative.
        /// </summary>
        public long OldId => (long)h;

        /// <summary>Abre el DBObject de este id (proxy). null si no existe.</summary>
        public DBObject? GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject? GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        /// <summary>Abre el objeto pasando por la transacción activa, o directamente si no hay ninguna.</summary>
        public DBObject? GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            // With a top transaction, the transaction opens the object and receives
            // forceOpenOnLockedLayer; without one, DBObject.Abrir is used and that flag is
            // dropped.
            Transaction? tr = Database.Activa.TransactionManager.TopTransaction;
            return tr is null ? DBObject.Abrir(this, mode, openErased) : tr.GetObject(this, mode, openErased, forceOpenOnLockedLayer);
        }

        /// <summary>
        /// Open bypasses any active transaction.
        /// </summary>
        public DBObject? Open(OpenMode mode) => DBObject.Abrir(this, mode, false);
        public DBObject? Open(OpenMode mode, bool openErased) => DBObject.Abrir(this, mode, openErased);

        internal EntityName Lisp() => new(h);

        public static bool operator ==(ObjectId a, ObjectId b) => a.h == b.h;
        public static bool operator !=(ObjectId a, ObjectId b) => a.h != b.h;
        /// <summary>
        /// Ordering is by raw handle value and matches CompareTo, so sorted ids follow handle
        /// order.
        /// </summary>
        public static bool operator <(ObjectId a, ObjectId b) => a.h < b.h;
        public static bool operator >(ObjectId a, ObjectId b) => a.h > b.h;
        public bool Equals(ObjectId other) => h == other.h;
        public override bool Equals(object? obj) => obj is ObjectId x && Equals(x);
        public override int GetHashCode() => h.GetHashCode();
        public int CompareTo(ObjectId other) => h.CompareTo(other.h);
        /// <summary>
        /// For example, handle 42 prints as "(42)" in every culture.
        /// </summary>
        public override string ToString() => "(" + h.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>Colección de ObjectId.</summary>
    public sealed class ObjectIdCollection : Collection<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) => AddRange(ids);
        /// <summary>
        /// Adds one item at a time and keeps duplicates.
        /// </summary>
        public void AddRange(IEnumerable<ObjectId> ids) { foreach (var id in ids) Add(id); }
        public ObjectId[] ToArray() => System.Linq.Enumerable.ToArray(this);
    }

    /// <summary>Conjunto de DBObjects; al liberarse (Dispose) libera los que no están en BD.</summary>
    public sealed class DBObjectCollection : Collection<DBObject>, IDisposable
    {
        public DBObjectCollection() { }
        public void Dispose()
        {
            foreach (var o in this)
            {
                // Only objects whose id is null, that is objects not added to the database, are
                // disposed; the collection itself is not cleared.
                if (o.ObjectId.IsNull) o.Dispose();   // los que no están en la BD
            }
        }
    }

    /// <summary>Rectángulo/caja delimitador in-memory. Emula Extents3d.</summary>
    public struct Extents3d : IEquatable<Extents3d>
    {
        /// <summary>
        /// Min and max are stored as given, with no check that min is below max.
        /// </summary>
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        /// <summary>
        /// Grows each axis on its own: box (0,0,0)-(1,1,1) plus (2,-1,0.5) gives (0,-1,0)-(2,1,1);
        /// a default box starts at the origin, so the origin stays inside.
        /// </summary>
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        /// <summary>
        /// Adding both corners is enough because the box is axis-aligned.
        /// </summary>
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public void TransformBy(Matrix3d m)
        {
            var lo = MinPoint;
            var hi = MaxPoint;
            // Parte de la esquina mínima transformada y añade las ocho esquinas transformadas.
            var acc = new Extents3d(lo.TransformBy(m), lo.TransformBy(m));
            foreach (double x in new[] { lo.X, hi.X })
                foreach (double y in new[] { lo.Y, hi.Y })
                    foreach (double z in new[] { lo.Z, hi.Z })
                        acc.AddPoint(new Point3d(x, y, z).TransformBy(m));
            // The properties have private setters, so the whole struct is replaced in one
            // assignment.
            this = acc;
        }
        public readonly bool Equals(Extents3d o) => MinPoint == o.MinPoint && MaxPoint == o.MaxPoint;
        public override readonly bool Equals(object? obj) => obj is Extents3d o && Equals(o);
        public override readonly int GetHashCode() => HashCode.Combine(MinPoint, MaxPoint);
        public static bool operator ==(Extents3d a, Extents3d b) => a.Equals(b);
        public static bool operator !=(Extents3d a, Extents3d b) => !a.Equals(b);
        public override readonly string ToString() => $"({MinPoint},{MaxPoint})";
    }

    /// <summary>Rectángulo 2D in-memory.</summary>
    public struct Extents2d : IEquatable<Extents2d>
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY)
            : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }

        public Point2d MinPoint { get; private set; }
        public Point2d MaxPoint { get; private set; }

        /// <summary>
        /// Same per-axis growth as the 3D box; a default box already includes the origin.
        /// </summary>
        public void AddPoint(Point2d p)
        {
            MinPoint = new Point2d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y));
            MaxPoint = new Point2d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y));
        }

        public readonly bool Equals(Extents2d o) => MinPoint == o.MinPoint && MaxPoint == o.MaxPoint;
        public override readonly bool Equals(object? obj) => obj is Extents2d o && Equals(o);
        public override readonly int GetHashCode() => HashCode.Combine(MinPoint, MaxPoint);
        public static bool operator ==(Extents2d a, Extents2d b) => a.Equals(b);
        public static bool operator !=(Extents2d a, Extents2d b) => !a.Equals(b);
    }

    /// <summary>Par (código, valor) de datos XDATA.</summary>
    public readonly struct TypedValue : IEquatable<TypedValue>
    {
        /// <summary>Código de tipo DXF.</summary>
        public short TypeCode { get; }
        /// <summary>Valor asociado (double, int, string, Point3d, ObjectId, …).</summary>
        public object? Value { get; }
        /// <summary>
        /// The int code is cast to short, so codes outside the short range wrap.
        /// </summary>
        public TypedValue(int typeCode, object? value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }

        // Códigos de grupo cuyo valor es un punto.
        internal static bool EsPunto(int c) => (c >= 1010 && c <= 1013) || (c >= 10 && c <= 18) || c == 110 || c == 111 || c == 112 || c == 210;

        /// <summary>
        /// TypedValue(10, Point3d(1,2,3)) becomes the list {10, 1.0, 2.0, 3.0}; with a non-point
        /// code such as 1, the Point3d stays whole inside a dotted pair. Small integer types and
        /// long pass through Convert.ToInt32, which throws OverflowException for out-of-range
        /// longs. A float widens to double, a Handle is sent as its string, and any other value
        /// goes through unchanged.
        /// </summary>
        internal object Lisp() => Value switch
        {
            Point3d p => EsPunto(TypeCode) ? (object)new object[] { (int)TypeCode, p.X, p.Y, p.Z } : new DottedPair((int)TypeCode, p),
            Point2d p => EsPunto(TypeCode) ? (object)new object[] { (int)TypeCode, p.X, p.Y } : new DottedPair((int)TypeCode, p),
            Vector3d v => EsPunto(TypeCode) ? (object)new object[] { (int)TypeCode, v.X, v.Y, v.Z } : new DottedPair((int)TypeCode, v),
            ObjectId id => new DottedPair((int)TypeCode, id.Lisp()),
            short or byte or sbyte or ushort or long => new DottedPair((int)TypeCode, Convert.ToInt32(Value, System.Globalization.CultureInfo.InvariantCulture)),
            float f => new DottedPair((int)TypeCode, (double)f),
            Handle h => new DottedPair((int)TypeCode, h.ToString()),
            _ => new DottedPair((int)TypeCode, Value)
        };

        /// <summary>
        /// Dotted pairs with an int code: an entity name becomes an ObjectId, and an int under one
        /// of the listed codes becomes short, so (70 . 1) gives (short)1 while (90 . 1) keeps an
        /// int; any other value is kept as is.
        /// </summary>
        internal static TypedValue DeLisp(object par)
        {
            if (par is DottedPair kv && kv.Car is int code)
            {
                object v = kv.Cdr is EntityName en ? (object)ObjectId.De(en.Handle)
                         : kv.Cdr is int i && ((code is >= 60 and <= 79) || (code is >= 170 and <= 179) || (code is >= 270 and <= 289) || (code is >= 370 and <= 389) || (code is >= 400 and <= 409) || code == 1070) ? (short)i
                         : kv.Cdr!;
                return new TypedValue(code, v);
            }
            // A list with an int code and at least three items is read as a point, and falls back
            // to the origin when Point3d.FromLisp returns null.
            if (par is object[] xs && xs.Length >= 3 && xs[0] is int c)
                return new TypedValue(c, Point3d.FromLisp(xs[1..]) ?? Point3d.Origin);
            // Any other shape yields code -9999 with a null value instead of throwing.
            return new TypedValue(-9999);
        }

        /// <summary>
        /// Values are compared with object.Equals, so a boxed (short)1 and an int 1 are not equal.
        /// </summary>
        public bool Equals(TypedValue o) => TypeCode == o.TypeCode && Equals(Value, o.Value);
        public override bool Equals(object? obj) => obj is TypedValue o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
        public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);
        public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);
        public override string ToString() => $"({TypeCode},{Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture)})";
    }

    /// <summary>HostApplicationServices mínimo: rutas de soporte y localizar ficheros.</summary>
    public class HostApplicationServices
    {
        /// <summary>
        /// The setter discards its value; the working database is always the active one.
        /// </summary>
        public static Database WorkingDatabase { get => Database.Activa; set { } }
        /// <summary>Localiza un fichero vía findfile; lanza si no existe.</summary>
        public string FindFile(string fileName, Database? database, FindFileHint hint)
            => Lisp.Call("findfile", fileName) as string ?? throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
        /// <summary>
        /// One shared instance; its FindFile uses only fileName and throws FileNotFound when
        /// findfile returns anything other than a string.
        /// </summary>
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
    }

    /// <summary>SymbolUtilityServices: nombres reservados de espacios y repackaging.</summary>
    public static class SymbolUtilityServices
    {
        public const string BlockModelSpaceName = "*Model_Space";
        public const string BlockPaperSpaceName = "*Paper_Space";

        /// <summary>
        /// Each id is the database's record for the given table and record name.
        /// </summary>
        public static ObjectId GetBlockModelSpaceId(Database db) => db.Registro("BLOCK", BlockModelSpaceName);
        public static ObjectId GetBlockPaperSpaceId(Database db) => db.Registro("BLOCK", BlockPaperSpaceName);
        public static ObjectId GetLinetypeContinuousId(Database db) => db.Registro("LTYPE", "Continuous");
        public static ObjectId GetLinetypeByLayerId(Database db) => db.Registro("LTYPE", "ByLayer");
        public static ObjectId GetLinetypeByBlockId(Database db) => db.Registro("LTYPE", "ByBlock");

        /// <summary>
        /// Model space must match exactly, ignoring case; paper space matches by prefix, so
        /// "*Paper_Space0" also counts.
        /// </summary>
        public static bool IsBlockModelSpaceName(string name) => name.Equals(BlockModelSpaceName, StringComparison.OrdinalIgnoreCase);
        public static bool IsBlockPaperSpaceName(string name) => name.StartsWith(BlockPaperSpaceName, StringComparison.OrdinalIgnoreCase);

        // Caracteres no permitidos en un nombre de símbolo.
        private static readonly char[] Prohibidos = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', ',', '=', '`' };

        /// <summary>
        /// Rejects null, empty or whitespace-only names, any forbidden character, and '|' unless
        /// allowed: "A|B" with allowVerticalBar false throws InvalidSymbolTableName.
        /// </summary>
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Prohibidos) >= 0 || (!allowVerticalBar && name.Contains('|')))
                throw new Runtime.Exception(ErrorStatus.InvalidSymbolTableName, name);
        }
        public static bool IsValidSymbolName(string name, bool allowVerticalBar)
        {
            // Only Runtime.Exception maps to false; any other exception propagates.
            try { ValidateSymbolName(name, allowVerticalBar); return true; }
            catch (Runtime.Exception) { return false; }
        }
        /// <summary>Repackage: sustituye caracteres no válidos por '_'.</summary>
        public static string RepairSymbolName(string name, bool allowVerticalBar)
            => new(name.Select(c => Array.IndexOf(Prohibidos, c) < 0 && (allowVerticalBar || c != '|') ? c : '_').ToArray());
    }

    // ---------------- helpers Lisp ----------------
    internal static class L
    {
        internal static object? Call(string f, params object?[] a) => Lisp.Call(f, a);
        /// <summary>
        /// Only int or double convert; a string such as "3", or null, returns def.
        /// </summary>
        internal static double D(this object? v, double def = 0.0) => v is int or double ? Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) : def;
        /// <summary>
        /// Anything that is not an array, including null, becomes an empty sequence.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<object?> Lista(object? v) => v as object?[] ?? Array.Empty<object?>();
        /// <summary>
        /// The items are wrapped in one array, so entmake receives a single list argument instead
        /// of spread items.
        /// </summary>
        internal static object? Entmake(params object?[] lista) => Call("entmake", new object?[] { lista });
        /// <summary>
        /// A name as a wildcard pattern (ssget filters, entget applications) that matches only
        /// itself: each wildcard character goes behind a back quote.
        /// </summary>
        internal static string Literal(string nombre) => System.Text.RegularExpressions.Regex.Replace(nombre, @"[#@.*?~\[\]`,]", "`$0");
    }
}
