/*
 * Declares the attributes a plug-in puts on methods and on its assembly to mark commands, Lisp
 * functions, the entry point and command classes. It also declares the C# types that carry Lisp
 * values: symbols, entity names, dotted pairs, pick sets, errors and objects held on the Lisp
 * side. LispObject ties into the Lisp bridge: its finalizer queues its identifier in Lisp.Sueltos,
 * and the next request drains that queue so the interpreter can release the object.
 */
namespace EvvoNia.Runtime;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json.Nodes;

/// <summary>Marca un método como comando. Equivalente a CommandMethod.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    /// <summary>
    /// Short form: no group name, and the flags default to CommandFlags.Modal.
    /// </summary>
    public CommandMethodAttribute(string globalName) : this(null, globalName, CommandFlags.Modal) { }
    public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, flags) { }
    public CommandMethodAttribute(string groupName, string globalName, string? localizedNameId, CommandFlags flags) : this(groupName, globalName, flags) { }
    public CommandMethodAttribute(string groupName, string globalName, string? localizedNameId, CommandFlags flags,
        Type? contextMenuExtensionType) : this(groupName, globalName, flags) { }
    public CommandMethodAttribute(string groupName, string globalName, string? localizedNameId, CommandFlags flags,
        Type? contextMenuExtensionType, string? helpFileName, string? helpTopic) : this(groupName, globalName, flags) { }

    /// <summary>
    /// Every other constructor chains to this one, and it is the only place the three properties
    /// are set.
    /// </summary>
    public CommandMethodAttribute(string? groupName, string globalName, CommandFlags flags)
    {
        GroupName = groupName;
        GlobalName = globalName;
        Flags = flags;
    }

    /// <summary>
    /// Null when the attribute was built with the one- or two-argument constructor.
    /// </summary>
    public string? GroupName { get; }
    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}

/// <summary>Marca un método como función Lisp con el nombre dado.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class LispFunctionAttribute : Attribute
{
    public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
    public string GlobalName { get; }
}

/// <summary>Indica el punto de entrada del complemento. Equivalente a ExtensionApplication.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class ExtensionApplicationAttribute : Attribute
{
    public ExtensionApplicationAttribute(Type type) { Type = type; }
    public Type Type { get; }
}

/// <summary>Registra tipos cuyos comandos y funciones se cargan con el complemento.</summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class CommandClassAttribute : Attribute
{
    public CommandClassAttribute(Type type) { Type = type; }
    public Type Type { get; }
}

/// <summary>Error de Lisp propagado a C#; indica si fue una cancelación.</summary>
public sealed class LispException : System.Exception
{
    /// <summary>
    /// Lisp.Enviar sets Cancelled to true only when the reply carries a "c" field equal to true.
    /// </summary>
    public LispException(string message, bool cancelled) : base(message) { Cancelled = cancelled; }
    public bool Cancelled { get; }
}

/// <summary>Valor de Lisp que se representa como el símbolo con ese nombre.</summary>
public readonly record struct Symbol(string Name)
{
    public override string ToString() => Name;

    /// <summary>El símbolo T, verdadero en Lisp.</summary>
    public static Symbol T { get; } = new("T");
}

/// <summary>Identificador de una entidad del modelo, por su manija.</summary>
public readonly record struct EntityName(ulong Handle)
{
    /// <summary>
    /// Prints the handle as uppercase hexadecimal without padding, so a handle of 255 prints as FF.
    /// </summary>
    public override string ToString() => Handle.ToString("X");
}

/// <summary>Par con punto, el resultado de (cons a b) cuando no es una lista.</summary>
public sealed record DottedPair(object? Car, object? Cdr);

/// <summary>Conjunto de entidades, el resultado de ssget.</summary>
public sealed record PickSet(IReadOnlyList<EntityName> Entities);

/// <summary>Objeto del lado Lisp referido por su identificador. El identificador se libera
/// en el siguiente viaje al finalizarse el objeto.</summary>
public sealed class LispObject
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create these objects; Id is
    /// the identifier the interpreter knows the object by.
    /// </summary>
    internal LispObject(long id, string type) { Id = id; Type = type; }

    internal long Id { get; }
    public string Type { get; }
    /// <summary>
    /// Finalizers run on the garbage collector's finalizer thread, which is why the identifier goes
    /// into a concurrent queue. It is sent in the "free" list of the next request, not released
    /// here.
    /// </summary>
    ~LispObject() => Lisp.Sueltos.Enqueue(Id);
    public override string ToString() => "#<" + Type + ">";
}
