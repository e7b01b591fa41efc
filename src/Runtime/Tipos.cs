/*
 * The small types of the runtime that plug-ins name: the error codes that Runtime.Exception
 * carries, the flags of a command, the entry point a plug-in assembly may implement and the type
 * codes of a ResultBuffer that carries Lisp arguments.
 */
namespace EvvoNia.Runtime;

/// <summary>Códigos de error que lleva Runtime.Exception.</summary>
public enum ErrorStatus
{
    NotImplementedYet = 1,
    NotYetImplemented,
    NotApplicable,
    InvalidInput,
    InvalidIndex,
    KeyNotFound,
    DuplicateKey,
    NullObjectId,
    WasErased,
    NotInDatabase,
    AlreadyInDb,
    NotOpenForWrite,
    NoActiveTransactions,
    InvalidSymbolTableName,
    FileNotFound,
}

/// <summary>Banderas de un comando.</summary>
[Flags]
public enum CommandFlags
{
    Modal = 0,
    UsePickSet = 2,
}

/// <summary>Punto de entrada de un plug-in: Puente lo crea al cargar y lo cierra al terminar.</summary>
public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

/// <summary>Los códigos de tipo de un ResultBuffer con argumentos de Lisp.</summary>
public enum LispDataType : short
{
    None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Text = 5005, ObjectId = 5006,
    SelectionSet = 5007, Point3d = 5009, Int32 = 5010, Void = 5014, ListBegin = 5016, ListEnd = 5017,
    DottedPair = 5018, Nil = 5019, T_atom = 5021,
}
