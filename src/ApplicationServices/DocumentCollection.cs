/*
 * Forwards application-level calls to Core.Application and exposes a document collection that
 * always holds exactly one document, Document.Activo. Event subscriptions call Eventos.Dibujos()
 * first and store the handlers in private delegates, which Dibujo raises from a notification name.
 */
using EvvoNia.DatabaseServices;
using EvvoNia.EditorInput;

namespace EvvoNia.ApplicationServices;

// La Application: todo lo que no es el gestor de documentos pasa a Core.Application.
public static class Application
{
    /// <summary>
    /// Always returns the one Instancia.
    /// </summary>
    public static DocumentCollection DocumentManager => DocumentCollection.Instancia;
    public static object? GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
    public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
    public static Windows.Window? MainWindow => Core.Application.MainWindow;
    public static Version? Version => Core.Application.Version;
}

// Un único documento: el activo.
public sealed class DocumentCollection : IEnumerable<Document>
{
    /// <summary>
    /// Raised only from Dibujo.
    /// </summary>
    private DocumentCollectionEventHandler? creado;
    private DocumentCollectionEventHandler? activado;
    private DocumentCollectionEventHandler? destruir;

    // Aquí no tiene efecto, el LISP es serie; solo se guarda lo que pongan.
    public bool DocumentActivationEnabled { get; set; } = true;

    private DocumentCollection() { }

    public Document MdiActiveDocument => Document.Activo;
    public Document CurrentDocument => Document.Activo;
    /// <summary>
    /// Fixed at 1, matching the single yield of the enumerator.
    /// </summary>
    public int Count => 1;
    public bool IsApplicationContext => false;

    // Solo la base activa tiene documento.
    public Document? GetDocument(Database db) => ReferenceEquals(db, Database.Activa) ? Document.Activo : null;

    /// <summary>
    /// Yields Document.Activo once, then ends.
    /// </summary>
    public IEnumerator<Document> GetEnumerator() { yield return Document.Activo; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Each add calls Eventos.Dibujos() before storing the handler; remove only detaches it.
    /// </summary>
    public event DocumentCollectionEventHandler DocumentCreated { add { Eventos.Dibujos(); creado += value; } remove => creado -= value; }
    public event DocumentCollectionEventHandler DocumentActivated { add { Eventos.Dibujos(); activado += value; } remove => activado -= value; }
    public event DocumentCollectionEventHandler DocumentToBeDestroyed { add { Eventos.Dibujos(); destruir += value; } remove => destruir -= value; }

    // El LISP avisa de que se ha abierto el dibujo o de que se va a cerrar.
    internal void Dibujo(string n)
    {
        // Every handler receives the same args object.
        var args = new DocumentCollectionEventArgs(Document.Activo);
        // "ENDDWGOPEN" raises DocumentCreated and then DocumentActivated, in that order; any other
        // name raises DocumentToBeDestroyed.
        if (n == "ENDDWGOPEN") { creado?.Invoke(this, args); activado?.Invoke(this, args); return; }
        destruir?.Invoke(this, args);
    }

    internal static readonly DocumentCollection Instancia = new();
}
