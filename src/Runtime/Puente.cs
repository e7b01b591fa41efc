/*
 * Takes JSON requests from a native caller, dispatches them by their "op" field to load an
 * assembly, invoke a registered method, fire an event or shut down, and hands back a JSON reply in
 * unmanaged memory that the caller returns through Liberar. Loading scans the assembly for command
 * and script-function methods and stores each valid one in a list whose index becomes the id sent
 * back. After that it creates and initializes extension applications. Invoking looks up that id,
 * creates one cached instance per declaring type for instance methods, and decodes arguments and
 * encodes results with Codec.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json.Nodes;

namespace EvvoNia.Runtime;

/// <summary>Un fallo de una ejecución de AutoLISP que lleva su código AutoCAD.</summary>
public class Exception : System.Exception
{
	/// <summary>
	/// The message is the enum member's name, so a bare status still produces readable text.
	/// </summary>
	public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString())
	{
		ErrorStatus = errorStatus;
	}

	public Exception(ErrorStatus errorStatus, string message) : base(message)
	{
		ErrorStatus = errorStatus;
	}

	public ErrorStatus ErrorStatus { get; }
}

/// <summary>
/// Un tipo gráfico en ejecución. La clase conoce a su madre: un tipo
/// sabe desde qué tipo nace.
/// </summary>
public sealed class RXClass
{
	private readonly System.Type tipo;

	/// <summary>
	/// Instances are built only through De, which keeps exactly one per C# type.
	/// </summary>
	private RXClass(System.Type t)
	{
		tipo = t;
		(Name, DxfName) = DatabaseServices.DBObject.Info(t);
	}

	/// <summary>
	/// Cache from C# type to its wrapper; repeated lookups for the same type return the same
	/// object.
	/// </summary>
	private static readonly Dictionary<System.Type, RXClass> porTipo = [];

	internal static RXClass De(System.Type t)
	{
		// The lock makes check-and-insert atomic, so two threads asking for the same type can't
		// end up with different wrappers.
		lock (porTipo)
		{
			if (!porTipo.TryGetValue(t, out var c)) porTipo[t] = c = new RXClass(t);
			return c;
		}
	}

	public string Name { get; }
	public string DxfName { get; }

	/// <summary>La clase madre. Solo lo tiene quien nace de un tipo propio.</summary>
	public RXClass? MyParent
	{
		get
		{
			// The chain stops at RXObject itself: for a class deriving directly from RXObject this
			// yields RXObject's class, and RXObject's own base, DisposableWrapper, yields null.
			var b = tipo.BaseType;
			return b is not null && typeof(RXObject).IsAssignableFrom(b) ? De(b) : null;
		}
	}

	/// <summary>
	/// A class counts as derived from itself, since IsAssignableFrom is true for identical types.
	/// </summary>
	public bool IsDerivedFrom(RXClass other) => other.tipo.IsAssignableFrom(tipo);

	/// <summary>El tipo C# detrás de la clase.</summary>
	public System.Type GetRuntimeType() => tipo;

	public override string ToString() => Name;
}

/// <summary>
/// Un tipo gráfico de AutoCAD hecho de C#, con su clase de ejecución.
/// </summary>
public abstract class RXObject : DisposableWrapper
{
	/// <summary>La clase de ejecución de un tipo C#.</summary>
	public static RXClass GetClass(System.Type type) => RXClass.De(type);
	public RXClass GetRXClass() => RXClass.De(GetType());
}

/// <summary>
/// El envoltorio gestionado de AutoCAD. Solo queda marcado como cerrado;
/// los descendientes anulan <see cref="Dispose(bool)"/>.
/// </summary>
public abstract class DisposableWrapper : IDisposable
{
	/// <summary>Cierto desde el primer <c>Dispose</c>.</summary>
	public bool IsDisposed { get; private set; }

	public void Dispose()
	{
		// A second call returns here, so Dispose(bool) runs at most once per object.
		if (IsDisposed) return;
		IsDisposed = true;
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Does nothing here; overrides release their own resources.
	/// </summary>
	protected virtual void Dispose(bool disposing) { }
}

/// <summary>
/// Puente entre el ejecutor AutoLISP y las órdenes de C#: el ejecutor recibe
/// peticiones JSON por un puntero anclado y aquí se cargan ensamblados
/// gestionados, se registran y se invocan los miembros encontrados.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class Puente
{
	/// <summary>Una entrada del registro: un método y cómo llegó hasta él.</summary>
	private sealed record Entrada(MethodInfo Metodo, bool Comando, CommandFlags Flags);

	/// <summary>
	/// Keyed by full path, case-insensitively, so loading the same file twice is a no-op.
	/// </summary>
	private static readonly Dictionary<string, Assembly> cargados = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Registered methods in registration order; a method's position here is the id the caller
	/// later passes to Invocar.
	/// </summary>
	private static readonly List<Entrada> entradas = [];
	/// <summary>
	/// One instance per declaring type, shared by every instance command and function of that type.
	/// </summary>
	private static readonly Dictionary<System.Type, object> instancias = [];
	/// <summary>
	/// Applications in creation order; Terminar calls Terminate on each and then empties the list.
	/// </summary>
	private static readonly List<IExtensionApplication> apps = [];
	/// <summary>Carpetas de los ensamblados cargados, para acompañar sus dependencias.</summary>
	private static readonly List<string> carpetas = [];

	/// <summary>Las banderas de la orden que corre, leíbles desde su código.</summary>
	[ThreadStatic]
	internal static CommandFlags? FlagsActuales;

	// --- Mitad nativa: lo único que el ejecutor sabe de esto ---

	/// <summary>Una petición y su respuesta, ambas JSON, anclada la respuesta.</summary>
	[UnmanagedCallersOnly]
	public static unsafe int Llamar(byte* entrada, int n, byte** salida, int* nSalida)
	{
		JsonObject r;

		// Any exception, including malformed JSON, becomes an error reply, so the native side only
		// ever receives a reply.
		try
		{
			r = Atender(JsonNode.Parse(new ReadOnlySpan<byte>(entrada, n))!.AsObject());
		}
		catch (System.Exception e)
		{
			r = Error(e);
		}

		var datos = Encoding.UTF8.GetBytes(r.ToJsonString());
		// Ownership of this buffer passes to the caller; it must be freed with Liberar. At least
		// one byte is requested even for an empty payload.
		var p = (byte*)NativeMemory.Alloc((nuint)Math.Max(datos.Length, 1));
		datos.CopyTo(new Span<byte>(p, datos.Length));
		*salida = p;
		*nSalida = datos.Length;
		// Success and failure both return 0; errors travel inside the JSON.
		return 0;
	}

	[UnmanagedCallersOnly]
	public static unsafe void Liberar(byte* p) => NativeMemory.Free(p);

	// --- La otra dirección: las peticiones de C# al ejecutor ---

	/// <summary>La función del ejecutor que atiende una petición, y la que libera su respuesta.</summary>
	private static unsafe delegate* unmanaged<byte*, int, byte**, int*, int> ejecutor;
	private static unsafe delegate* unmanaged<byte*, void> ejecutorLiberar;

	/// <summary>
	/// The host calls this once at start-up with its own request function, which has the same
	/// shape as Llamar, and the function that frees the replies it hands back.
	/// </summary>
	[UnmanagedCallersOnly]
	public static unsafe void Conectar(delegate* unmanaged<byte*, int, byte**, int*, int> llamar, delegate* unmanaged<byte*, void> liberar)
	{
		ejecutor = llamar;
		ejecutorLiberar = liberar;
	}

	/// <summary>Una petición al ejecutor y su respuesta, ambas JSON.</summary>
	internal static unsafe JsonObject LlamarRust(JsonObject req)
	{
		if (ejecutor == null) throw new InvalidOperationException("El ejecutor no se ha conectado (Puente.Conectar).");
		var datos = Encoding.UTF8.GetBytes(req.ToJsonString());
		byte* salida = null;
		int n = 0;
		fixed (byte* p = datos) ejecutor(p, datos.Length, &salida, &n);
		try { return JsonNode.Parse(new ReadOnlySpan<byte>(salida, n))!.AsObject(); }
		finally { ejecutorLiberar(salida); }
	}

	/// <summary>Una línea destinada a la consola de AutoLISP.</summary>
	internal static void Tx(string que) =>
		Lisp.Enviar(new JsonObject { ["tx"] = que });

	/// <summary>Despacho de una petición según su operación.</summary>
	private static JsonObject Atender(JsonObject req) => req["op"]?.GetValue<string>() switch
	{
		"cargar" => Cargar(req["ruta"]!.GetValue<string>()),
		"invocar" => Invocar(req["id"]!.GetValue<int>(), req["a"] as JsonArray),
		"terminar" => Terminar(),
		"evento" => Evento(req["n"]!.GetValue<string>(), req["a"]),
		var x => new JsonObject { ["e"] = "op " + x + "?" }
	};

	/// <summary>El fallo convertido en la respuesta que cruza a AutoLISP.</summary>
	private static JsonObject Error(System.Exception e) => e switch
	{
		TargetInvocationException when e.InnerException is { } i => Error(i),
		LispException l => new JsonObject { ["e"] = l.Message, ["c"] = l.Cancelled },
		OperationCanceledException => new JsonObject { ["e"] = e.Message, ["c"] = true },
		_ => new JsonObject { ["e"] = e.GetType().FullName + ": " + e.Message }
	};

	// --- Mitad gestionada ---

	/// <summary>Busca una dependencia en las carpetas de los ensamblados cargados.</summary>
	private static Assembly? Resolver(AssemblyLoadContext ctx, AssemblyName nombre)
	{
		// Folders are tried in the order assemblies were first loaded from them, and the first
		// matching file wins; null lets the load fail normally.
		foreach (var c in carpetas)
		{
			var ruta = Path.Combine(c, nombre.Name + ".dll");
			if (File.Exists(ruta)) return ctx.LoadFromAssemblyPath(ruta);
		}
		return null;
	}

	private static JsonObject Cargar(string ruta)
	{
		// Normalizing makes relative and absolute spellings of one file hit the same key.
		ruta = Path.GetFullPath(ruta);
		var comandos = new JsonArray();
		var funciones = new JsonArray();
		var avisos = new JsonArray();
		var r = new JsonObject { ["comandos"] = comandos, ["funciones"] = funciones, ["avisos"] = avisos };
		// A repeated load answers with three empty lists.
		if (cargados.ContainsKey(ruta)) return r;
		// The folder list is empty only before the first load, so the handler is subscribed
		// exactly once.
		if (carpetas.Count == 0) AssemblyLoadContext.Default.Resolving += Resolver;
		var c = Path.GetDirectoryName(ruta)!;
		if (!carpetas.Contains(c, StringComparer.OrdinalIgnoreCase)) carpetas.Add(c);
		var ensamblado = AssemblyLoadContext.Default.LoadFromAssemblyPath(ruta);
		cargados[ruta] = ensamblado;
		System.Type[] tipos;
		try
		{
			tipos = ensamblado.GetTypes();
		}
		catch (ReflectionTypeLoadException ex)
		{
			// Types that failed to load are null in this array and are dropped; only the first
			// loader message is reported.
			tipos = ex.Types.OfType<System.Type>().ToArray();
			avisos.Add(ex.LoaderExceptions.FirstOrDefault()?.Message ?? ex.Message);
		}

		// Si el ensamblado marca sus clases de órdenes, solo esas se recorren;
		// donde no hay marca, se recorren todos sus tipos.
		var marcados = ensamblado.GetCustomAttributes<CommandClassAttribute>().Select(a => a.Type).ToArray();
		// DeclaredOnly keeps inherited methods from being registered again under each derived
		// type.
		foreach (var m in (marcados.Length > 0 ? marcados : tipos).SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
		{
			var parametros = m.GetParameters();

			// A method may carry several attributes; each adds its own entry and id.
			foreach (var comando in m.GetCustomAttributes<CommandMethodAttribute>())
			{
				// Rejected: any parameters, generic definitions, or instance methods on abstract
				// types, which Invocar couldn't instantiate.
				if (parametros.Length > 0 || m.IsGenericMethodDefinition || !m.IsStatic && m.DeclaringType!.IsAbstract)
				{
					avisos.Add($"{m.DeclaringType}.{m.Name}: CommandMethod");
					continue;
				}

				// The id is read before Add, so it equals the new entry's index.
				comandos.Add(new JsonObject { ["n"] = comando.GlobalName.ToUpperInvariant(), ["id"] = entradas.Count, ["f"] = (int)comando.Flags });
				entradas.Add(new(m, true, comando.Flags));
			}

			foreach (var f in m.GetCustomAttributes<LispFunctionAttribute>())
			{
				// Accepted shapes are no parameters, or exactly one parameter of type object[] or
				// ResultBuffer, not generic, and as for commands no instance method on an abstract type.
				if (parametros.Length > 0 && (parametros.Length != 1 || (parametros[0].ParameterType != typeof(object[]) && parametros[0].ParameterType != typeof(DatabaseServices.ResultBuffer))) || m.IsGenericMethodDefinition || !m.IsStatic && m.DeclaringType!.IsAbstract)
				{
					avisos.Add($"{m.DeclaringType}.{m.Name}: LispFunction");
					continue;
				}

				funciones.Add(new JsonObject { ["n"] = f.GlobalName, ["id"] = entradas.Count });
				// Flags are stored but unused, because Comando is false.
				entradas.Add(new(m, false, CommandFlags.Modal));
			}
		}

		// Por último los inicializadores, cuando ya están los comandos.
		var app = ensamblado.GetCustomAttribute<ExtensionApplicationAttribute>();
		// With the assembly attribute, only its named type is used, or none if it is null; without
		// it, every concrete class implementing IExtensionApplication.
		IEnumerable<System.Type> inits = app is null
			? tipos.Where(t => t is not null && t.IsClass && !t.IsAbstract && typeof(IExtensionApplication).IsAssignableFrom(t))
			: (app.Type is not null ? [app.Type] : []);
		foreach (var t in inits)
		{
			try
			{
				var a = (IExtensionApplication)Activator.CreateInstance(t)!;
				// Added before Initialize, so Terminate is still called later even if Initialize
				// throws.
				apps.Add(a);
				a.Initialize();
			}
			catch (System.Exception e) { avisos.Add(Error(e)["e"]!.GetValue<string>()); }
		}

		return r;
	}

	private static JsonObject Invocar(int id, JsonArray? args)
	{
		// An out-of-range id throws outside the try below; Llamar turns that into an error reply.
		var e = entradas[id];
		// Saved and restored in finally, so a nested invocation leaves the outer command's flags
		// intact.
		var antes = FlagsActuales;

		try
		{
			object? obj = null;
			if (!e.Metodo.IsStatic)
			{
				var tipo = e.Metodo.DeclaringType!;
				// Created on first use with the parameterless constructor and reused afterwards.
				if (!instancias.TryGetValue(tipo, out obj))
					instancias[tipo] = obj = Activator.CreateInstance(tipo)!;
			}
			if (e.Comando) FlagsActuales = e.Flags;
			var p = e.Metodo.GetParameters();
			// A method with no parameters gets no arguments, and whatever the request sent is
			// ignored.
			var cr = p is [var x] ? x.ParameterType : null;
			// Missing arguments read as an empty array, so a function receives an array of length
			// 0.
			var a = cr is null ? null : (object?[])Codec.Leer(args ?? [])!;
			// Si el parámetro es un ResultBuffer, los argumentos llegan
			// armados en uno; si no, como object[].
			var ar = cr is null ? null : new object?[] { cr == typeof(DatabaseServices.ResultBuffer) ? DatabaseServices.ResultBuffer.DeArgumentos(a!) : a };
			var r = e.Metodo.Invoke(obj, ar);
			if (r is DatabaseServices.ResultBuffer rb) r = rb.ALisp();

			// Un comando no devuelve valor a AutoLISP.
			return new JsonObject { ["v"] = e.Comando ? null : Codec.Escribir(r) };
		}
		catch (System.Exception ex) { return Error(ex); }
		finally { FlagsActuales = antes; }
	}

	/// <summary>Un evento llegado de AutoLISP, disparado hacia sus suscriptores.</summary>
	private static JsonObject Evento(string n, JsonNode? datos)
	{
		// A successful event answers with an empty object.
		try { ApplicationServices.Eventos.Disparar(n, Codec.Leer(datos)); return new JsonObject(); }
		catch (System.Exception e) { return Error(e); }
	}

	private static JsonObject Terminar()
	{
		// Failures are swallowed so every application gets its Terminate call; clearing makes a
		// second shutdown a no-op.
		foreach (var a in apps) { try { a.Terminate(); } catch { } }
		apps.Clear();
		return new JsonObject();
	}
}

/// <summary>Paso de datos entre AutoLISP y el código gestionado.</summary>
internal static class Codec
{
	/// <summary>
	/// Un real; los infinitos y no numéricos cruzan como nulo.
	/// </summary>
	private static JsonObject Real(double d) =>
		new() { ["r"] = double.IsFinite(d) ? d : null };

	/// <summary>
	/// Order matters: string precedes IEnumerable, or text would be sent as a list of characters.
	/// False and a null ObjectId become nil. A long of 3000000000 exceeds int and travels as the
	/// real {"r":3000000000}; non-finite reals travel as {"r":null}.
	/// </summary>
	public static JsonNode? Escribir(object? v) => v switch
	{
		null => null,
		bool b => b ? true : null,
		int or short or byte or sbyte or ushort or char => Convert.ToInt32(v),
		long x when x is >= int.MinValue and <= int.MaxValue => (int)x,
		long or uint or ulong => Real(Convert.ToDouble(v)),
		double or float or decimal => Real(Convert.ToDouble(v)),
		string s => s,
		Symbol s => new JsonObject { ["s"] = s.Name },
		EntityName e => new JsonObject { ["e"] = e.Handle },
		DatabaseServices.Entity e => Escribir(e.ObjectId),
		Geometry.Point3d p => new JsonArray(Real(p.X), Real(p.Y), Real(p.Z)),
		Geometry.Point2d p => new JsonArray(Real(p.X), Real(p.Y)),
		Geometry.Vector3d v3 => new JsonArray(Real(v3.X), Real(v3.Y), Real(v3.Z)),
		DatabaseServices.ObjectId id => id.IsNull ? null : Escribir(id.Lisp()),
		EditorInput.SelectionSet s => Escribir(s.Lisp()),
		DatabaseServices.TypedValue tv => Escribir(tv.Lisp()),
		DottedPair d => new JsonObject { ["d"] = new JsonArray(Escribir(d.Car), Escribir(d.Cdr)) },
		PickSet ps => new JsonObject { ["ss"] = new JsonArray(ps.Entities.Select(e => (JsonNode?)e.Handle).ToArray()) },
		LispObject o => new JsonObject { ["o"] = o.Id },
		System.Collections.IEnumerable e => new JsonArray(e.Cast<object?>().Select(Escribir).ToArray()),
		_ => throw new ArgumentException("AutoLISP no admite " + v.GetType().FullName)
	};

	/// <summary>
	/// Objects are tested by key in the order r, s, d, e, ss, o; {"r":null} reads back as NaN.
	/// Among plain values int is tried first, so 5 gives int and 5.5 gives double; true becomes
	/// Symbol.T and false becomes null.
	/// </summary>
	public static object? Leer(JsonNode? n) => n switch
	{
		null => null,
		JsonArray a => a.Select(Leer).ToArray(),
		JsonObject { } o when o.TryGetPropertyValue("r", out var r) => r?.GetValue<double>() ?? double.NaN,
		JsonObject { } o when o["s"] is { } s => new Symbol(s.GetValue<string>()),
		JsonObject { } o when o["d"] is JsonArray d => new DottedPair(Leer(d[0]), Leer(d[1])),
		JsonObject { } o when o["e"] is { } h => new EntityName(h.GetValue<ulong>()),
		JsonObject { } o when o["ss"] is JsonArray ss => new PickSet(new System.Collections.ObjectModel.ReadOnlyCollection<EntityName>(ss.Select(h => new EntityName(h!.GetValue<ulong>())).ToList())),
		JsonObject { } o when o["o"] is { } id => new LispObject(id.GetValue<long>(), o["t"]?.GetValue<string>() ?? ""),
		JsonValue v when v.TryGetValue<int>(out var i) => i,
		JsonValue v when v.TryGetValue<string>(out var s) => s,
		JsonValue v when v.TryGetValue<bool>(out var b) => b ? (object?)Symbol.T : null,
		JsonValue v => v.GetValue<double>(),
		_ => throw new ArgumentException(n.ToJsonString())
	};
}
