/*
 * Listens for TCP on an OS-chosen port on all IPv4 interfaces and runs a background accept loop
 * that wraps each accepted client in a FrameConnection and raises Connection. Port is only valid
 * after Start, and Dispose stops both the loop and the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace RemoteConnect.Core.Transport;

/// <summary>
/// 该类角色：局域网直连入口。
///
/// 在本机随机端口上监听所有网卡，每进来一条连接就包成 <see cref="FrameConnection"/> 交给调用方。
/// </summary>
public sealed class LanListener : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Any, 0);
    private readonly CancellationTokenSource _cts = new();

    /// <summary>一个玩家 dial 进来了。由调用方决定怎么把这条连接交给对应的 session。</summary>
    public event Action<FrameConnection>? Connection;

    public int Port { get; private set; }

    /// <summary>启动监听，实际占用的端口见 <see cref="Port"/>。
    /// 端口号是临时端口且只活在这个进程里（重启就换），不能写进任何持久连接信息。</summary>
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
