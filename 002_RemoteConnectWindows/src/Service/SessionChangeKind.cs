/*
 * The session changes the service passes on to the host runtime.
 */
namespace RemoteConnect.Windows.Service;

internal enum SessionChangeKind { Lock, Unlock, ConsoleChanged, Other }
