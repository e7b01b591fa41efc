/*
 * The small types of the application services that plug-ins name: the lock mode of a document and
 * the delegates of the command and document events.
 */
namespace EvvoNia.ApplicationServices;

public enum DocumentLockMode { Write }

public delegate void CommandEventHandler(object sender, CommandEventArgs e);

public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
