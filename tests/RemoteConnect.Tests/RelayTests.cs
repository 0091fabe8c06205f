/*
 * The host's RelayAgent and the viewer's RelayDialer, RelayPresence and RelayWake against the relay
 * stand-in on a loopback port: a registered host reached directly and through the tunnel, presence
 * and an unknown ID, and a wake request passed to a neighbour.
 */
using System.Net;
using System.Net.Sockets;
using RelayServerStub;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;
using RemoteConnect.Core.Viewer;
using Xunit;

namespace RemoteConnect.Tests;

// Shares UDP port 9 with the wake-on-LAN test, which would otherwise take the magic packets.
[Collection("UDP port 9")]
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh relay on a port the OS chooses, started in the constructor,
    /// and a RelayServer that points the viewer-side calls (dial, presence, wake) at it. Agents and
    /// listeners created by a test go into _owned, and Dispose closes them before it stops the
    /// relay. RegisterAsync starts an agent for a loopback identity, signing its registration with
    /// that identity's key, then polls presence until the relay lists it, so each fact begins with
    /// a host the relay already knows.
    /// </summary>
    private readonly Relay _relay = new(0);
    private readonly RelayServer _server;
    private readonly List<IDisposable> _owned = [];

    public RelayTests()
    {
        _relay.Start();
        _server = new RelayServer("127.0.0.1", _relay.Port);
    }

    public void Dispose()
    {
        // Owned agents and listeners close first, and the relay they connect to stops last.
        foreach (var owned in _owned) owned.Dispose();
        _relay.Dispose();
    }

    /// <summary>A host's agent registered the way HostRuntime registers it, once the relay lists it.</summary>
    private async Task<(RelayAgent Agent, string Id)> RegisterAsync(string name, int lanPort = 0, string mac = "", bool wakes = false)
    {
        var identity = Loopback.Identity(name);
        // The registration message is passed as a delegate rather than a value; the agent signs
        // with the identity's private key, and the relay receives the matching public key.
        var agent = new RelayAgent("127.0.0.1", _relay.Port, () => new RelayRegisterMessage
        {
            DeviceId = identity.DeviceId,
            Name = identity.DeviceName,
            LanAddresses = ["127.0.0.1"],
            LanPort = lanPort,
            MacAddresses = [mac],
            WakesNeighbors = wakes,
            SigningKey = identity.SigningKey.PublicKey
        }, sign: identity.SigningKey.Sign);
        _owned.Add(agent);
        agent.Start();
        // Registration is asynchronous, so the helper returns only after presence shows the device
        // online.
        await UntilOnline(identity.DeviceId, true);
        return (agent, identity.DeviceId);
    }

    private Task UntilOnline(string id, bool online) =>
        SessionTests.Until(async () => (await RelayPresence.QueryAsync([id], _server))?.Contains(id) == online);

    [Fact]
    public async Task A_registered_host_is_dialed_directly_and_through_the_relay_tunnel()
    {
        // The LAN listener's port is registered as the host's LanPort, which is what the direct
        // dial reaches.
        var lan = new LanListener();
        _owned.Add(lan);
        var direct = new TaskCompletionSource<FrameConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
        lan.Connection += connection => direct.TrySetResult(connection);
        lan.Start();
        var (agent, id) = await RegisterAsync("Office", lan.Port);
        var dialBack = new TaskCompletionSource<FrameConnection>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A relayed dial reaches the host through the agent's IncomingConnection rather than
        // through the LAN listener.
        agent.IncomingConnection += connection => dialBack.TrySetResult(connection);

        var first = Assert.IsType<DialResult.Direct>(await RelayDialer.DialAsync(id, _server));
        Assert.Equal("Office", first.HostName);
        (await direct.Task.WaitAsync(Loopback.Wait)).Close();
        first.Connection.Close();

        // forceRelay skips the direct attempt, so the connection must travel through the relay
        // tunnel.
        var relayed = Assert.IsType<DialResult.Relayed>(await RelayDialer.DialAsync(id, _server, forceRelay: true));
        // The two tunnel ends are paired as host and viewer sessions, and the full password
        // admission then runs over the relay.
        var pair = Loopback.Start(await dialBack.Task.WaitAsync(Loopback.Wait), relayed.Connection, password: "over the relay");
        Assert.True(await pair.Listener.AwaitingApproval.Task.WaitAsync(Loopback.Wait));
        pair.Viewer.SubmitPassword("over the relay");
        Assert.Equal("Host", (await pair.Listener.Streaming.Task.WaitAsync(Loopback.Wait)).Name);
    }

    [Fact]
    public async Task Presence_lists_only_registered_devices_and_an_unknown_ID_is_not_online()
    {
        var (_, id) = await RegisterAsync("Den");

        // The unknown ID is left out of the answer instead of being reported offline.
        Assert.Equal([id], await RelayPresence.QueryAsync([id, "123456789"], _server));
        var failed = Assert.IsType<DialResult.Failed>(await RelayDialer.DialAsync("123456789", _server));
        Assert.Contains("not online", failed.Message);
    }

    [Fact]
    public async Task A_wake_request_for_an_offline_device_reaches_a_neighbour_that_sends_the_magic_packet()
    {
        using var listener = new UdpClient();
        listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Bound before any device registers, so the neighbour's magic packet cannot arrive before
        // the socket exists.
        listener.Client.Bind(new IPEndPoint(IPAddress.Any, 9));
        var (sleeper, sleeperId) = await RegisterAsync("Laptop", mac: "02:00:5E:10:00:2A");
        await RegisterAsync("Desktop", wakes: true);
        // Disposing the sleeper's agent takes it offline; the wake request must target a device
        // the relay no longer lists.
        sleeper.Dispose();
        await UntilOnline(sleeperId, false);

        // The relay reports "sent" once it has passed the request to the Desktop, the neighbour
        // that accepts wake requests.
        Assert.Equal("sent", (await RelayWake.RequestAsync(sleeperId, _server))?.Status);

        byte[] mac = [0x02, 0x00, 0x5E, 0x10, 0x00, 0x2A];
        listener.Client.ReceiveTimeout = 5000;
        var remote = new IPEndPoint(IPAddress.Any, 0);
        // Other traffic may reach port 9; the sleeper's packet is the one with its MAC.
        while (!listener.Receive(ref remote).AsSpan(6, 6).SequenceEqual(mac)) { }
    }
}
