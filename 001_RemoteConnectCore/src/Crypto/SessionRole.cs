/*
 * Marks which end of a connection a session acts as.
 */
namespace RemoteConnect.Core.Crypto;

public enum SessionRole { Host, Viewer }
