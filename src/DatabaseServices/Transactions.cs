/*
 * Transactions live on their manager's pila list. Creating one signals the host and pushes it onto
 * the list, and Commit or Abort signals the host and removes it. Closing an outer transaction
 * first aborts every transaction above it. Each transaction caches the objects it opens by id, so
 * repeated GetObject calls return the same instance, reloaded. The manager forwards GetObject and
 * AddNewlyCreatedDBObject to the top transaction and throws when there is none.
 */
using EvvoNia.Runtime;
using Exception = EvvoNia.Runtime.Exception;

namespace EvvoNia.DatabaseServices;

public class Transaction : DisposableWrapper
{
    /// <summary>Objetos abiertos en la transacción.</summary>
    private readonly Dictionary<ObjectId, DBObject> abiertos = new();
    /// <summary>
    /// Once true, GetObject and Commit throw and Abort does nothing.
    /// </summary>
    private bool cerrada;

    internal Transaction(TransactionManager tm)
    {
        TransactionManager = tm;
        // Signals the host before the push, so TopTransaction names this transaction only after
        // the host has started it.
        Puente.Tx("inicio");
        tm.pila.Add(this);
    }

    public TransactionManager TransactionManager { get; }

    public virtual DBObject GetObject(ObjectId id, OpenMode mode)
    {
        return GetObject(id, mode, false, false);
    }

    public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        return GetObject(id, mode, openErased, false);
    }

    public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        if (cerrada)
        {
            throw new Exception(ErrorStatus.NoActiveTransactions);
        }

        // Reuses a cached, undisposed object and reloads it. A ForWrite request upgrades it, while
        // a ForRead request leaves its current mode unchanged.
        if (abiertos.TryGetValue(id, out DBObject? ya) && !ya.IsDisposed)
        {
            if (mode == OpenMode.ForWrite)
            {
                ya.UpgradeOpen();
            }

            ya.Recargar();
            return ya;
        }

        // Opens a new object and caches it, replacing any disposed entry under the same id.
        DBObject nuevo = DBObject.Abrir(id, mode, openErased, this);
        abiertos[id] = nuevo;
        return nuevo;
    }

    /// <summary>Objetos obtenidos en la transacción (<c>GetAllObjects</c>).</summary>
    public DBObjectCollection GetAllObjects()
    {
        var coleccion = new DBObjectCollection();
        foreach (DBObject obj in abiertos.Values)
        {
            coleccion.Add(obj);
        }

        return coleccion;
    }

    public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        // Objects without an id, or with add set to false, are ignored; otherwise the object is
        // tied to this transaction and cached.
        if (add && !obj.ObjectId.IsNull)
        {
            obj.tr = this;
            abiertos[obj.ObjectId] = obj;
        }
    }

    public virtual void Commit()
    {
        if (cerrada)
        {
            throw new Exception(ErrorStatus.NoActiveTransactions);
        }

        Cerrar("fin");
    }

    public virtual void Abort()
    {
        if (!cerrada)
        {
            Cerrar("abortar");
        }
    }

    private void Cerrar(string como)
    {
        // Cerrar la más externa cierra las interiores sin procesar.
        List<Transaction> pila = TransactionManager.pila;
        // Aborts the entries above this one until it is on top, since each Abort removes itself.
        // For example, with A, B and C stacked, A.Commit aborts C, then B, then sends "fin" for A.
        while (pila.Count > 0 && pila[^1] != this)
        {
            pila[^1].Abort();
        }

        Puente.Tx(como);
        pila.Remove(this);
        cerrada = true;
    }

    /// <summary>
    /// Disposing after Commit does nothing because cerrada is set; disposing without a commit
    /// aborts.
    /// </summary>
    protected override void Dispose(bool disposing) => Abort();
}

public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(TransactionManager tm) : base(tm)
    {
    }
}

public class TransactionManager
{
    internal readonly List<Transaction> pila = new();

    internal TransactionManager()
    {
    }

    public Transaction StartTransaction() => new(this);

    public OpenCloseTransaction StartOpenCloseTransaction() => new(this);

    /// <summary>
    /// The last transaction started and not yet closed, or null when none is open.
    /// </summary>
    public Transaction? TopTransaction => pila.Count > 0 ? pila[^1] : null;

    public int NumberOfActiveTransactions => pila.Count;

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        return GetObject(id, mode, openErased, false);
    }

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        // Throws NoActiveTransactions when no transaction is open; otherwise the top transaction
        // opens and caches the object.
        return (TopTransaction ?? throw new Exception(ErrorStatus.NoActiveTransactions))
            .GetObject(id, mode, openErased, forceOpenOnLockedLayer);
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        (TopTransaction ?? throw new Exception(ErrorStatus.NoActiveTransactions))
            .AddNewlyCreatedDBObject(obj, add);
    }

    /// <remarks>No hace nada en EvvoNia.</remarks>
    public void QueueForGraphicsFlush()
    {
    }

    /// <summary>No hace nada en EvvoNia (véase <see cref="QueueForGraphicsFlush"/>).</summary>
    public void FlushGraphics()
    {
    }

    /// <remarks>No hace nada en EvvoNia.</remarks>
    public void EnableGraphicsFlush(bool doEnable)
    {
    }
}
