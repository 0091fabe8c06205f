/*
 * Where the relay server is, and what a dial through it came to. The default endpoint can be
 * pointed elsewhere with the REMOTECONNECT_RELAY environment variable, as host:port.
 */
using RemoteConnect.Core.Transport;

namespace RemoteConnect.Core.Viewer;

public sealed record RelayServer(string Host, int Port)
{
    public const string DefaultEndpoint = "203.0.113.10:9876";

    public static RelayServer Default => Parse(Environment.GetEnvironmentVariable("REMOTECONNECT_RELAY") ?? DefaultEndpoint);

    private static RelayServer Parse(string endpoint)
    {
        var split = endpoint.LastIndexOf(':');
        return new RelayServer(endpoint[..split], int.Parse(endpoint[(split + 1)..]));
    }
}

/// <summary>How <see cref="RelayDialer.DialAsync"/> ended.</summary>
public abstract record DialResult
{
    public sealed record Direct(FrameConnection Connection, string HostName) : DialResult;

    public sealed record Relayed(FrameConnection Connection, string HostName) : DialResult;

    public sealed record Failed(string Message) : DialResult;
}
