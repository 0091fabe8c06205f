/*
 * Stand-in for the relay server, with its state in memory. A host's control connection registers
 * by signing a fresh nonce and stays registered while it lives and keeps sending; a viewer asks for
 * a registered device and both sides get a session token, and two joins with that token are piped
 * to each other frame by frame. Presence queries list the registered devices asked for, and a wake
 * request for a device that went offline goes to a registered neighbour that wakes others and came
 * from the same public address.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;

namespace RelayServerStub;

public sealed class Relay : IDisposable
{
    /// <summary>A connection that says nothing for this long is closed, as RelayAgent does.</summary>
    private const long SilenceLimitMs = 65_000;

    private readonly TcpListener _listener;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly HashSet<Peer> _peers = [];
    private readonly Dictionary<string, Peer> _online = [];
    /// <summary>The last registration of every device seen, kept after it goes offline for waking it.</summary>
    private readonly Dictionary<string, (RelayRegisterMessage Info, string PublicAddress)> _seen = [];
    /// <summary>Issued session tokens, each with the join waiting for its partner, if any.</summary>
    private readonly Dictionary<string, Peer?> _tokens = [];
    private readonly CancellationTokenSource _cts = new();
    private Timer? _sweep;

    public Relay(int port, Action<string>? log = null)
    {
        _listener = TcpListener.Create(port);
        _log = log ?? (_ => { });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _sweep = new Timer(_ => CloseSilent(), null, 5000, 5000);
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) { return; }
            var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            var peer = new Peer(new FrameConnection(client),
                (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString());
            lock (_gate) _peers.Add(peer);
            peer.Connection.Closed += _ => Drop(peer);
            peer.Connection.OnFrame = frame => Handle(peer, frame);
            peer.Connection.Start();
        }
    }

    private void Handle(Peer peer, WireFrame frame)
    {
        Interlocked.Exchange(ref peer.LastHeard, Environment.TickCount64);
        try
        {
            Peer? partner = null;
            lock (_gate)
            {
                switch (frame.Type)
                {
                    case FrameType.RelayRegister:
                        peer.Pending = ControlCoding.Decode<RelayRegisterMessage>(frame.Payload);
                        peer.Nonce = RandomNumberGenerator.GetBytes(32);
                        Send(peer, FrameType.RelayRegisterChallenge, new RelayRegisterChallengeMessage { Nonce = peer.Nonce });
                        break;
                    case FrameType.RelayRegisterProof:
                        Register(peer, ControlCoding.Decode<RelayRegisterProofMessage>(frame.Payload));
                        break;
                    case FrameType.RelayHeartbeat:
                        peer.Connection.Send(WireFrame.Empty(FrameType.RelayHeartbeat));
                        break;
                    case FrameType.RelayConnectRequest:
                        Connect(peer, ControlCoding.Decode<RelayConnectRequestMessage>(frame.Payload).TargetDeviceId);
                        break;
                    case FrameType.RelayJoin:
                        partner = Join(peer, ControlCoding.Decode<RelayJoinMessage>(frame.Payload).SessionToken);
                        break;
                    case FrameType.RelayPresenceQuery:
                        var asked = ControlCoding.Decode<RelayPresenceQueryMessage>(frame.Payload).DeviceIds;
                        Send(peer, FrameType.RelayPresence, new RelayPresenceMessage { Online = [.. asked.Where(_online.ContainsKey).Distinct()] });
                        break;
                    case FrameType.RelayWakeRequest:
                        Wake(peer, ControlCoding.Decode<RelayWakeRequestMessage>(frame.Payload).DeviceId);
                        break;
                }
            }
            // Paired outside the lock: setting a connection's handler waits for its dispatch.
            if (partner != null) Pipe(partner, peer);
        }
        catch (MalformedFrameException e)
        {
            Error(peer, e.Message);
        }
    }

    private void Register(Peer peer, RelayRegisterProofMessage proof)
    {
        var info = peer.Pending;
        peer.Pending = null;
        if (info == null || peer.Nonce == null
            || !Curve25519.Verify(info.SigningKey, [.. RelayRegisterProofMessage.Context, .. peer.Nonce], proof.Signature))
        {
            Error(peer, "registration refused: bad proof");
            return;
        }
        if (peer.Info != null && _online.GetValueOrDefault(peer.Info.DeviceId) == peer) _online.Remove(peer.Info.DeviceId);
        peer.Info = info;
        _online[info.DeviceId] = peer;
        _seen[info.DeviceId] = (info, peer.PublicAddress);
        peer.Connection.Send(WireFrame.Empty(FrameType.RelayRegistered));
        _log($"registered {info.DeviceId} ({info.Name}) from {peer.PublicAddress}");
    }

    private void Connect(Peer viewer, string deviceId)
    {
        if (!_online.TryGetValue(deviceId, out var host))
        {
            Error(viewer, $"device {deviceId} is not online");
            return;
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _tokens[token] = null;
        Send(viewer, FrameType.RelayHostInfo, new RelayHostInfoMessage
        {
            HostName = host.Info!.Name,
            SessionToken = token,
            LanAddresses = host.Info.LanAddresses,
            LanPort = host.Info.LanPort,
            PublicAddress = host.PublicAddress,
        });
        Send(host, FrameType.RelayIncoming, new RelayIncomingMessage { SessionToken = token });
        _log($"session for {deviceId} requested from {viewer.PublicAddress}");
    }

    /// <summary>The first join waits for the second; the second gets back the first to pair with.</summary>
    private Peer? Join(Peer peer, string token)
    {
        if (!_tokens.TryGetValue(token, out var waiting))
        {
            Error(peer, "unknown session");
            return null;
        }
        if (waiting == null)
        {
            _tokens[token] = peer;
            peer.Token = token;
            return null;
        }
        _tokens.Remove(token);
        _peers.Remove(waiting);
        _peers.Remove(peer);
        return waiting;
    }

    private void Pipe(Peer a, Peer b)
    {
        a.Connection.OnFrame = frame => b.Connection.Send(frame);
        b.Connection.OnFrame = frame => a.Connection.Send(frame);
        a.Connection.Closed += _ => b.Connection.Close();
        b.Connection.Closed += _ => a.Connection.Close();
        a.Connection.Send(WireFrame.Empty(FrameType.RelayJoined));
        b.Connection.Send(WireFrame.Empty(FrameType.RelayJoined));
        _log($"session joined: {a.PublicAddress} <-> {b.PublicAddress}");
    }

    private void Wake(Peer peer, string deviceId)
    {
        if (_online.ContainsKey(deviceId))
        {
            Send(peer, FrameType.RelayWakeResult, new RelayWakeResultMessage { Status = "online" });
            return;
        }
        var neighbours = _seen.TryGetValue(deviceId, out var last)
            ? _online.Values.Where(p => p.Info!.WakesNeighbors && p.PublicAddress == last.PublicAddress).ToList()
            : [];
        if (neighbours.Count == 0)
        {
            Error(peer, $"device {deviceId} is not online and no computer on its network can wake it");
            return;
        }
        foreach (var neighbour in neighbours)
            Send(neighbour, FrameType.RelayWake, new RelayWakeMessage { MacAddresses = last.Info.MacAddresses });
        Send(peer, FrameType.RelayWakeResult, new RelayWakeResultMessage { Status = "sent" });
        _log($"wake for {deviceId} sent to {neighbours.Count} neighbour(s)");
    }

    private void Drop(Peer peer)
    {
        lock (_gate)
        {
            _peers.Remove(peer);
            if (peer.Info != null && _online.GetValueOrDefault(peer.Info.DeviceId) == peer)
            {
                _online.Remove(peer.Info.DeviceId);
                _log($"{peer.Info.DeviceId} went offline");
            }
            if (peer.Token != null && _tokens.GetValueOrDefault(peer.Token) == peer) _tokens.Remove(peer.Token);
        }
    }

    private void CloseSilent()
    {
        List<Peer> silent;
        lock (_gate)
            silent = _peers.Where(p => Environment.TickCount64 - Interlocked.Read(ref p.LastHeard) > SilenceLimitMs).ToList();
        foreach (var peer in silent) peer.Connection.Close();
    }

    private static void Send<T>(Peer peer, FrameType type, T message) => peer.Connection.Send(ControlCoding.Frame(type, message));

    private static void Error(Peer peer, string message) =>
        Send(peer, FrameType.RelayError, new RelayErrorMessage { Message = message });

    public void Dispose()
    {
        _cts.Cancel();
        _sweep?.Dispose();
        _listener.Stop();
        List<Peer> peers;
        lock (_gate) peers = [.. _peers];
        foreach (var peer in peers) peer.Connection.Close();
    }

    private sealed class Peer(FrameConnection connection, string publicAddress)
    {
        public FrameConnection Connection { get; } = connection;
        public string PublicAddress { get; } = publicAddress;
        public long LastHeard = Environment.TickCount64;
        public RelayRegisterMessage? Pending;
        public byte[]? Nonce;
        /// <summary>The registration in force on this connection, if any.</summary>
        public RelayRegisterMessage? Info;
        public string? Token;
    }
}
