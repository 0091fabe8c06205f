/*
 * Listens for TCP on an OS-chosen port on all IPv4 interfaces and runs a background accept loop
 * that wraps each accepted client in a FrameConnection and raises Connection. Port is only valid
 * after Start, and Dispose stops both the loop and the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace RemoteConnect.Core.Transport;

/// <summary>
/// The entry point for direct LAN connections.
///
/// Listens on all interfaces on a random local port and hands each incoming connection to the caller as a
/// <see cref="FrameConnection"/>.
/// </summary>
public sealed class LanListener : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Any, 0);
    private readonly CancellationTokenSource _cts = new();

    /// <summary>A viewer dialed in. The caller decides which session gets the connection.</summary>
    public event Action<FrameConnection>? Connection;

    public int Port { get; private set; }

    /// <summary>Starts listening; the port actually taken is in <see cref="Port"/>.
    /// The port is ephemeral and lives only as long as this process (a restart changes it), so it must not go into
    /// any stored connection details.</summary>
    public void Start()
    {
        _listener.Start();
        // Port 0 lets the OS pick the port, so the real value can only be read after Start.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                    Connection?.Invoke(new FrameConnection(client));
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { }
            }
        });
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
