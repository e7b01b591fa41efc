/*
 * Gives each drawing object a local copy of its coded property list, read from the host with
 * entget and written back with entmod. It also maps each stored object to a .NET class through the
 * Tipos table. Abrir asks TipoDeDxf for the class, builds an instance through its parameterless
 * constructor, public or not, and fills in its list, id, write flag and transaction. Typed getters
 * read that list by code. Setters go through PonerVarios, which edits the list, sends it with
 * Escribir and then reloads it from the host. Objects with a null id are new and keep their list
 * only in memory.
 */
using System.Globalization;
using System.Linq;
using EvvoNia.Runtime;
using EvvoNia.Geometry;
using System;
using System.Collections.Generic;
namespace EvvoNia.DatabaseServices
{
	public abstract class DBObject : RXObject
	{
		/// <summary>
		/// Each entry pairs a lookup key with a class name and a .NET type. Keys are drawing type
		/// names, with a "TABLE:" prefix for symbol tables or a ":" suffix for refined variants,
		/// and entries with an empty key serve only the type-to-name lookup. The static constructor
		/// fills the list once.
		/// </summary>
		internal static readonly List<(string dxf, string adx, Type type)> Tipos;
		private static (string dxf, string adx, Type type)[] TiposCurvas => [("ARC", "AcDbArc", typeof(Arc)), ("LWPOLYLINE", "AcDbPolyline", typeof(Polyline)), ("POLYLINE", "AcDb2dPolyline", typeof(Polyline2d)), ("POLYLINE:3D", "AcDb3dPolyline", typeof(Polyline3d)), ("ELLIPSE", "AcDbEllipse", typeof(Ellipse)), ("SPLINE", "AcDbSpline", typeof(Spline)),
		("XLINE", "AcDbXline", typeof(Xline)), ("RAY", "AcDbRay", typeof(Ray)), ("POINT", "AcDbPoint", typeof(DBPoint))];
		// --------------------------------------------------------------
		internal ObjectId id;
		/// <summary>
		/// Set only by Abrir.
		/// </summary>
		internal Transaction? tr;
		/// <summary>
		/// Local copy of the property list: dotted pairs (code . value) and, for points and the
		/// extended-data block, arrays whose first element is the code.
		/// </summary>
		internal List<object> datos = new();
		internal Matrix3d? pendiente;
		/// <summary>
		/// Starts true so new objects can be filled before they are in the database; Abrir sets it
		/// from the open mode.
		/// </summary>
		private bool escritura = true;
		protected DBObject() { }
		/// <summary>
		/// Seeds the list with group 0, the type name later read by DxfName and by the type lookup.
		/// </summary>
		private protected DBObject(string dxf) => datos.Add(new DottedPair(0, dxf));
		// --------------------------------------------------------------
		internal static (string adx, string dxf) Info(Type t)
		{
			// The first matching entry wins. For an unlisted type the search walks up the base
			// classes that still derive from DBObject; with none left, it falls back to "AcDb"
			// plus the class name, paired with an empty string.
			foreach (var x in Tipos)
				if (x.type == t)
					return (x.adx, x.dxf.Split(':')[0]);
			return t.BaseType is var b && b != null && typeof(DBObject).IsAssignableFrom(b)
			? Info(b)
			: ("AcDb" + t.Name, "");
		}
		// --------------------------------------------------------------
		internal static Type TipoDeDxf(string dxf, IReadOnlyList<object> d)
		{
			// The table lookup ignores case and skips the abstract classes' empty keys. Afinar runs
			// on the upper-cased name and, when it finds a refinement, overrides the table. With
			// neither, an empty name or DICTIONARY gives ObjetoDesconocido and anything else gives
			// Desconocida.
			var t = Tipos.FirstOrDefault(x => x.dxf.Length > 0 && x.dxf.Equals(dxf, StringComparison.OrdinalIgnoreCase)).type;
			return Afinar(dxf.ToUpperInvariant(), d) ?? t ?? (dxf.Length <= 0 || dxf.Equals("DICTIONARY", StringComparison.OrdinalIgnoreCase) ? typeof(ObjetoDesconocido) : typeof(Desconocida));
		}
		private static void AfinarTipo(string dxf, IReadOnlyList<object> d, ref Type? t)
		{
			// Bit 8 of group 70 marks a 3D polyline: 70 = 9 gives 9 & 8 = 8 and so Polyline3d.
			// Otherwise t stays null and the table's POLYLINE entry applies.
			if (dxf == "POLYLINE")
				if (Codigo(d, 70, 0) is int c && (c & 8) != 0) t = typeof(Polyline3d);
			// The low four bits of group 70 pick the dimension class: 70 = 33 gives 33 & 0xF = 1,
			// an aligned dimension. A missing 70 counts as 0, a rotated dimension, and unlisted
			// values give OtraCota.
			if (dxf == "DIMENSION") t = (Codigo(d, 70, 0) is int c ? c & 0xF : 0) switch { 0 => typeof(RotatedDimension), 1 => typeof(AlignedDimension), 3 => typeof(DiametricDimension), 4 => typeof(RadialDimension), _ => typeof(OtraCota) };
		}
		private static Type? Afinar(string dxf, IReadOnlyList<object> d)
		{
			Type? t = null;
			AfinarTipo(dxf, d, ref t);
			return t;
		}
		internal static Type TipoDe(ObjectId id)
		{
			// A null id has no stored data, so it maps to the base class.
			if (id.IsNull)
				return typeof(DBObject);
			// Symbol tables are not read with entget; their key is "TABLE:" plus the table name,
			// looked up with an empty list.
			if (Database.Activa.TablaDe(id) is string tabla)
				return TipoDeDxf("TABLE:" + tabla, []);
			var d = L.Lista(L.Call("entget", id.Lisp())).ToList();
			return TipoDeDxf(Codigo(d, 0, 0) as string ?? "", d);
		}
		internal static DBObject Abrir(ObjectId id, OpenMode modo = OpenMode.ForRead, bool borrado = false, Transaction? t = null)
		{
			if (id.IsNull)
				throw new EvvoNia.Runtime.Exception(ErrorStatus.NullObjectId);
			DBObject r;
			if (Database.Activa.TablaDe(id) is string tabla)
			{
				// Tables get no property list; the name is all they keep.
				r = (DBObject)Activator.CreateInstance(TipoDeDxf("TABLE:" + tabla, []), true)!;
				((SymbolTable)r).nombre = tabla;
			}
			else
			{
				// The "*" filter also asks for extended data of every application, so XData sees
				// all of it.
				var d = L.Lista(L.Call("entget", id.Lisp(), new object[] { "*" })).ToList();
				// An empty reply means the host has no live object under this id.
				if (d.Count == 0)
					throw new EvvoNia.Runtime.Exception(ErrorStatus.WasErased);
				r = (DBObject)Activator.CreateInstance(TipoDeDxf(Codigo(d, 0, 0) as string ?? "", d), true)!;
				r.datos = d;
			}
			r.id = id;
			r.escritura = modo == OpenMode.ForWrite;
			r.tr = t;
			return r;
		}
		internal static object? Codigo(IReadOnlyList<object> d, int c, int n = 0)
		{
			// Returns the value of the n-th occurrence of code c, counting from 0: the Cdr of a
			// dotted pair, or a Point3d built from the coordinates of a list entry. For example,
			// Codigo(d, 10, 1) returns the second group 10. The empty else keeps the following
			// else-if attached to the outer type test rather than to the counter check.
			foreach (object x in d)
				if (x is DottedPair p && p.Car is int i && i == c)
					if (n-- == 0)
						return p.Cdr;
					else { }
				else if (x is object[] a && a.Length > 1 && a[0] is int e && e == c)
					if (n-- == 0)
						return Point3d.FromLisp(a[1..]);
			return null;
		}
		internal object? G(int c, int n = 0) => Codigo(datos, c, n);
		internal Point3d P(int c, int n = 0) => (G(c, n) is Point3d p ? p : Point3d.Origin);
		internal Vector3d V(int c, Vector3d def) => (G(c) is Point3d p ? p.GetAsVector() : def);
		internal double R(int c, double def = 0) => L.D(G(c), def);
		internal int I(int c, int def = 0) => (G(c) is int i ? i : def);
		internal string S(int c, string def = "") => G(c) as string ?? def;
		internal int Indice(int c, int n = 0)
		{
			// Matches the same way as Codigo but returns the list position, or -1; PonerVarios
			// uses it to replace entries in place.
			for (int i = 0; i < datos.Count; i++)
				if (datos[i] is DottedPair p && p.Car is int a && a == c || datos[i] is object[] l && l.Length > 0 && l[0] is int b && b == c)
					if (n-- == 0)
						return i;
			return -1;
		}
		internal void Poner(int c, object? v) => PonerVarios((c, v));
		internal void PonerVarios(params (int c, object? v)[] cambios)
		{
			AssertWriteEnabled();
			foreach (var (c, d) in cambios)
			{
				// Each value becomes the list form the host expects: points and vectors as (code x
				// y z), 2D points as (code x y), ids through Lisp, and booleans as 1 or 0. Short,
				// byte and long become int, and Convert.ToInt32 throws OverflowException for a
				// long outside the int range.
				object e = d switch
				{
					Point3d p => new object[] { c, p.X, p.Y, p.Z },
					Vector3d v => new object[] { c, v.X, v.Y, v.Z },
					Point2d p => new object[] { c, p.X, p.Y },
					ObjectId o => new DottedPair(c, o.Lisp()),
					bool b => new DottedPair(c, b ? 1 : 0),
					short or byte or long => new DottedPair(c, Convert.ToInt32(d, CultureInfo.InvariantCulture)),
					_ => new DottedPair(c, d)
				};
				// Only the first occurrence of a code is replaced; a code not yet present is
				// appended.
				int f = Indice(c);
				if (f >= 0)
					datos[f] = e;
				else
					datos.Add(e);
			}
			// All changes go to the host in a single write.
			Escribir();
		}
		internal void Escribir()
		{
			// New objects have no host entity, so their list stays in memory only.
			if (id.IsNull)
				return;
			// entmod returns nil when it rejects the list, which becomes an exception naming the
			// type.
			if (L.Call("entmod", new object[] { datos.ToArray() }) == null)
				throw new EvvoNia.Runtime.Exception(ErrorStatus.InvalidInput, "entmod " + S(0, ""));
			// Reloading picks up whatever the host stored, which may differ from what was sent.
			Recargar();
		}
		internal void Recargar()
		{
			// Symbol tables have no entget list, so their data is left as it is.
			if (!id.IsNull && Database.Activa.TablaDe(id) == null)
				datos = L.Lista(L.Call("entget", id.Lisp(), new object[] { "*" })).ToList();
		}
		public ObjectId ObjectId => id;
		public ObjectId Id => id;
		public Handle Handle => id.Handle;
		public ObjectId OwnerId => ObjectId.De(G(330));
		public Database? Database => id.IsNull ? null : Database.Activa;
		public bool IsNewObject => id.IsNull;
		public bool IsReadEnabled => true;
		/// <summary>
		/// New objects count as writable whatever the flag holds.
		/// </summary>
		public bool IsWriteEnabled => escritura || id.IsNull;
		public bool IsErased => id.IsErased;
		public bool IsModified => escritura;
		public bool IsTransactionResident => tr != null;
		internal string DxfName => S(0, "");
		public void AssertWriteEnabled()
		{
			if (!IsWriteEnabled)
				throw new EvvoNia.Runtime.Exception(ErrorStatus.NotOpenForWrite);
		}
		public void AssertReadEnabled()
		{
			if (!id.IsNull && id.IsErased)
				throw new EvvoNia.Runtime.Exception(ErrorStatus.WasErased);
		}
		public void UpgradeOpen() => escritura = true;
		public void DowngradeOpen() => escritura = false;
		public void UpgradeFromNotify() => escritura = true;
		public void Erase() => Erase(true);
		public virtual void Erase(bool erasing)
		{
			AssertWriteEnabled();
			if (id.IsNull)
				throw new EvvoNia.Runtime.Exception(ErrorStatus.NotInDatabase);
			// entdel toggles the erased state, so it is called only when the requested state
			// differs from the current one.
			if (erasing != IsErased)
				L.Call("entdel", id.Lisp());
		}
		public virtual object Clone()
		{
			var c = (DBObject)Activator.CreateInstance(GetType(), true)!;
			// Drops the codes that tie data to one database object (-1 name, 5 handle, 102 groups,
			// 330 and 360 owners). The fresh instance has a null id, so it is a new object.
			c.datos = datos.Where(x => x is not DottedPair p || p.Car is not int cod || cod switch { -1 or 5 or 102 or 330 or 360 => false, _ => true }).ToList();
			// A transform still waiting for the original's first AppendEntity waits for the copy's.
			c.pendiente = pendiente;
			return c;
		}
		public override string ToString() => GetType().FullName ?? GetType().Name;
		// ----------- Datos extendidos y diccionario de extensión -----------
		public ObjectId ExtensionDictionary
		{
			get
			{
				// The dictionary is the 360 pair that immediately follows the 102
				// "{ACAD_XDICTIONARY" marker; any other layout reads as Null.
				int i = datos.FindIndex(x => x is DottedPair { Car: 102, Cdr: "{ACAD_XDICTIONARY" });
				return i >= 0 && i + 1 < datos.Count && datos[i + 1] is DottedPair { Car: 360, Cdr: EntityName n }
				? ObjectId.De(n.Handle) : ObjectId.Null;
			}
		}
		public void CreateExtensionDictionary()
		{
			AssertWriteEnabled();
			if (id.IsNull)
				throw new EvvoNia.Runtime.Exception(ErrorStatus.NotInDatabase);
			if (!ExtensionDictionary.IsNull)
				return;
			// The reload brings the new 102/360 entries into the local list.
			L.Call("vla-GetExtensionDictionary", L.Call("vlax-ename->vla-object", id.Lisp()));
			Recargar();
		}
		public ResultBuffer? XData
		{
			get
			{
				// Extended data is the list headed by -3; each element after it is an application
				// list whose first item is the application name.
				if (datos.FirstOrDefault(x => x is object[] { Length: > 0 } g && g[0] is -3) is not object[] ruta)
					return null;
				var r = new ResultBuffer();
				// Flattens to a 1001 name followed by that application's values, so (-3 ("A" x))
				// gives 1001 "A" and then x.
				foreach (object[] g in ruta.Skip(1).OfType<object[]>())
				{
					r.Add(new TypedValue(1001, g[0]));
					foreach (object c in g.Skip(1))
						r.Add(TypedValue.DeLisp(c));
				}
				return r;
			}
			set
			{
				AssertWriteEnabled();
				var ruta = new List<object> { -3 };
				List<object>? g = null;
				// Groups the flat buffer by 1001: [1001 "A", 1000 "x", 1001 "B", 1070 5] becomes
				// (-3 ("A" x) ("B" 5)). A value before any 1001 throws, and a null buffer gives an
				// empty -3 list.
				foreach (var c in value ?? new ResultBuffer())
					if (c.TypeCode == 1001) { if (g != null) ruta.Add(g.ToArray()); g = [c.Value as string ?? ""]; }
					else (g ?? throw new EvvoNia.Runtime.Exception(ErrorStatus.InvalidInput, "XData sin 1001")).Add(c.Lisp());
				// The last open group is added only here, after the loop.
				if (g != null) ruta.Add(g.ToArray());
				// Any earlier block is replaced, not merged, and the new one goes at the end of
				// the list.
				datos.RemoveAll(x => x is object[] { Length: > 0 } a && a[0] is -3);
				datos.Add(ruta.ToArray());
				if (!id.IsNull)
				{
					// Xrecords and dictionaries outside symbol tables refuse extended-data writes.
					if (Database.Activa.TablaDe(id) is null && Codigo(datos, 0) is ("XRECORD" or "DICTIONARY"))
						throw new EvvoNia.Runtime.Exception(ErrorStatus.NotImplementedYet, "XData de " + Codigo(datos, 0)?.ToString());
					Escribir();
				}
			}
		}
		// Devuelve la ruta XDATA de una aplicación como ResultBuffer; el valor 1001 es el nombre y los
		// demás son los elementos. null si la aplicación no está en la entidad.
		public ResultBuffer? GetXDataForApplication(string applicationName)
		{
			// Objects in the database are re-read from the host with a filter for this
			// application; new objects use the local list.
			var a = id.IsNull ? datos : L.Lista(L.Call("entget", id.Lisp(), new object[] { L.Literal(applicationName) })).ToList();
			var ruta = a.FirstOrDefault(x => x is object[] { Length: > 0 } g && g[0] is -3) as object[];
			if (ruta == null)
				return null;
			// Application names match ignoring case.
			var aplicacion = ruta.Skip(1).OfType<object[]>().FirstOrDefault(g => g[0] is string n && n.Equals(applicationName, StringComparison.OrdinalIgnoreCase));
			if (aplicacion != null)
			{
				var vals = new List<TypedValue> { new(1001, aplicacion[0]) };
				vals.AddRange(aplicacion.Skip(1).Select(TypedValue.DeLisp));
				return new ResultBuffer(vals.ToArray());
			}
			return null;
		}
		// --------------------------------------------------------------
		private static (string dxf, string adx, Type type)[] TiposEntidades => [
		("", "AcDbDimension", typeof(Dimension)),
		("TEXT", "AcDbText", typeof(DBText)),
		("MTEXT", "AcDbMText", typeof(MText)),
		("INSERT", "AcDbBlockReference", typeof(BlockReference)),
		("ATTRIB", "AcDbAttribute", typeof(AttributeReference)),
		("ATTDEF", "AcDbAttributeDefinition", typeof(AttributeDefinition)),
		("HATCH", "AcDbHatch", typeof(Hatch)),
		("DIMENSION", "AcDbRotatedDimension", typeof(RotatedDimension)),
		("DIMENSION:1", "AcDbAlignedDimension", typeof(AlignedDimension)),
		("DIMENSION:3", "AcDbDiametricDimension", typeof(DiametricDimension)),
		("DIMENSION:4", "AcDbRadialDimension", typeof(RadialDimension)),
		("SOLID", "AcDbTrace", typeof(Solid)),
		("3DFACE", "AcDbFace", typeof(Face)),
		("3DSOLID", "AcDb3dSolid", typeof(Solid3d)),
		("XRECORD", "AcDbXrecord", typeof(Xrecord)),
		("DICTIONARY", "AcDbDictionary", typeof(DBDictionary)),
		];
		/// <summary>
		/// Builds the (code x y z) list form used for point groups.
		/// </summary>
		internal static object[] Pt(int c, Point3d p) => [c, p.X, p.Y, p.Z];
		/// <summary>
		/// An empty name gives a null id instead of a lookup.
		/// </summary>
		internal static ObjectId Estilo(string tabla, string nombre) => nombre.Length == 0 ? ObjectId.Null : Database.Activa.Registro(tabla, nombre);
		static DBObject()
		{
			// Order matters: both lookups take the first match, so keys listed more than once
			// resolve to their earliest entry.
			Tipos = [
			("", "AcDbObject", typeof(DBObject)),("", "AcDbEntity", typeof(Entity)),("", "AcDbCurve", typeof(Curve)),("", "AcDbSymbolTable", typeof(SymbolTable)),("", "AcDbSymbolTableRecord", typeof(SymbolTableRecord)),
			("BLOCK_RECORD", "AcDbBlockTableRecord", typeof(BlockTableRecord)),
			("BLOCK", "AcDbBlockTableRecord", typeof(BlockTableRecord)),
			("LAYER", "AcDbLayerTableRecord", typeof(LayerTableRecord)),
			("STYLE", "AcDbTextStyleTableRecord", typeof(TextStyleTableRecord)),("LTYPE", "AcDbLinetypeTableRecord", typeof(LinetypeTableRecord)),
			("DIMSTYLE", "AcDbDimStyleTableRecord", typeof(DimStyleTableRecord)),("APPID", "AcDbRegAppTableRecord", typeof(RegAppTableRecord)),("VIEW", "AcDbViewTableRecord", typeof(ViewTableRecord)),("UCS", "AcDbUCSTableRecord", typeof(UcsTableRecord)),
			("TABLE:BLOCK", "AcDbBlockTable", typeof(BlockTable)),("TABLE:LAYER", "AcDbLayerTable", typeof(LayerTable)),("TABLE:STYLE", "AcDbTextStyleTable", typeof(TextStyleTable)),("TABLE:LTYPE", "AcDbLinetypeTable", typeof(LinetypeTable)),
			("TABLE:DIMSTYLE", "AcDbDimStyleTable", typeof(DimStyleTable)),("TABLE:APPID", "AcDbRegAppTable", typeof(RegAppTable)),("TABLE:VIEW", "AcDbViewTable", typeof(ViewTable)),("TABLE:UCS", "AcDbUCSTable", typeof(UcsTable)),
			("LINE", "AcDbLine", typeof(Line)),("CIRCLE", "AcDbCircle", typeof(Circle))
			];
			// Curves and the other entity entries follow the core entries.
			Tipos.AddRange(TiposCurvas);
			Tipos.AddRange(TiposEntidades);
		}
	}
}
