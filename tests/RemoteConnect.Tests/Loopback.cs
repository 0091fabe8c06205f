/*
 * Test helpers: a host and a viewer session joined over a real loopback TCP connection, a media
 * source that answers with one display and sends what the test hands it, and a viewer listener
 * that records what reaches it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Host;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;
using RemoteConnect.Core.Viewer;

namespace RemoteConnect.Tests;

internal static class Loopback
{
    /// <summary>
    /// Used here as the connect timeout for the viewer side of the pair.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    public static async Task<(FrameConnection Host, FrameConnection Viewer)> PairAsync()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
        // connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The accept is started before the connect and awaited after it, so the viewer's
        // connection is picked up as soon as it arrives.
        var accept = listener.AcceptTcpClientAsync();
        var viewer = await FrameConnection.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, Wait);
        var host = new FrameConnection(await accept);
        // Only one connection is needed; stopping the listener leaves the accepted client open.
        listener.Stop();
        return (host, viewer);
    }

    public static DeviceIdentity Identity(string name) =>
        new(Curve25519.AgreementKey.Generate(), Curve25519.SigningKey.Generate(), name);

    public static string TempDir()
    {
        // A new GUID in "N" form (32 hex digits) keeps each call's folder apart from other tests
        // and earlier runs.
        var dir = Path.Combine(Path.GetTempPath(), "rc-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A connected pair; the host side gets the given password, prompt answer and stores.</summary>
    public static async Task<Pair> StartAsync(string? password = null, bool canPrompt = false,
        IFileStore? files = null, ICopiedFiles? copied = null)
    {
        var (hostConnection, viewerConnection) = await PairAsync();
        return Start(hostConnection, viewerConnection, password, canPrompt, files, copied);
    }

    /// <summary>Host and viewer sessions over connections made elsewhere.</summary>
    public static Pair Start(FrameConnection hostConnection, FrameConnection viewerConnection, string? password = null,
        bool canPrompt = false, IFileStore? files = null, ICopiedFiles? copied = null)
    {
        // Each pair gets its trust store in a fresh temporary folder, so pairs do not share the
        // store's files.
        var pair = new Pair(new TrustStore(TempDir(), PassthroughProtector.Instance));
        // A null password gives a null verifier, and the prompt callback returns the same
        // canPrompt answer every time it is asked.
        pair.Host = new HostSession(hostConnection, Identity("Host"), pair.Trust,
            password is null ? null : Pairing.Verifier(password), pair.Media, () => canPrompt,
            files: files, copied: copied);
        // The handler is attached before Start so no early state change is missed; a ConcurrentBag
        // does not keep order, so tests can only check which states occurred.
        pair.Host.StateChanged += e => pair.HostStates.Add(e.State);
        pair.Host.Start();
        pair.Viewer = new ViewerSession(viewerConnection, Identity("Viewer"), null, pair.Listener);
        pair.Viewer.Start();
        return pair;
    }

    public sealed class Pair(TrustStore trust)
    {
        public TrustStore Trust { get; } = trust;
        public Media Media { get; } = new();
        public Listener Listener { get; } = new();
        public ConcurrentBag<HostSessionState> HostStates { get; } = [];
        /// <summary>
        /// Both sessions are set by Start right after the pair is built; null! only covers that
        /// gap.
        /// </summary>
        public HostSession Host { get; set; } = null!;
        public ViewerSession Viewer { get; set; } = null!;
    }
}

internal sealed class Media : IHostMedia
{
    /// <summary>
    /// Continuations run asynchronously, so test code awaiting this task does not run inline on the
    /// session thread that calls Start.
    /// </summary>
    public TaskCompletionSource<IVideoSink> Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public ConcurrentQueue<InputEvent> Input { get; } = new();

    public IReadOnlyList<DisplayInfo> GetDisplays() => [new DisplayInfo { Id = 7, Name = "Main", IsMain = true }];
    /// <summary>
    /// Only the first Start's sink is kept; a later call leaves the task unchanged.
    /// </summary>
    public void Start(uint displayId, StreamSettings settings, IVideoSink sink) => Started.TrySetResult(sink);
    public void Stop() { }
    public void RequestKeyframe() { }
    public void ApplyInput(IReadOnlyList<InputEvent> events) { foreach (var e in events) Input.Enqueue(e); }
    public void SetClipboard(string text) { }
    public void PerformSpecialAction(string action) { }
}

internal sealed class Listener : ViewerSession.IListener
{
    private static TaskCompletionSource<T> Source<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TaskCompletionSource<bool> AwaitingApproval { get; } = Source<bool>();
    public TaskCompletionSource<string> PairFailed { get; } = Source<string>();
    public TaskCompletionSource<ViewerSession.HostInfo> Streaming { get; } = Source<ViewerSession.HostInfo>();
    public TaskCompletionSource<DisplayListMessage> Displays { get; } = Source<DisplayListMessage>();
    public TaskCompletionSource<VideoConfigMessage> Config { get; } = Source<VideoConfigMessage>();
    public TaskCompletionSource<VideoPacket> Frame { get; } = Source<VideoPacket>();
    /// <summary>
    /// Blocking collections keep every status and frame in arrival order, so tests can take them
    /// one by one while they wait.
    /// </summary>
    public BlockingCollection<FileStatusMessage> FileStatuses { get; } = [];
    public BlockingCollection<WireFrame> IncomingFileFrames { get; } = [];

    /// <summary>
    /// Only the password flag is recorded; the host name is dropped.
    /// </summary>
    public void OnAwaitingApproval(string hostName, bool passwordAvailable) => AwaitingApproval.TrySetResult(passwordAvailable);
    public void OnPairFailed(string message) => PairFailed.TrySetResult(message);
    public void OnStreaming(ViewerSession.HostInfo host) => Streaming.TrySetResult(host);
    public void OnDisplays(DisplayListMessage message) => Displays.TrySetResult(message);
    public void OnVideoConfig(VideoConfigMessage config) => Config.TrySetResult(config);
    public void OnVideoFrame(VideoPacket packet) => Frame.TrySetResult(packet);
    public void OnFileStatus(FileStatusMessage status) => FileStatuses.Add(status);
    public void OnIncomingFileFrame(WireFrame frame) => IncomingFileFrames.Add(frame);
    /// <summary>
    /// OnFailed and OnPairFailed complete the same task, so whichever reports first supplies the
    /// message.
    /// </summary>
    public void OnFailed(string message) => PairFailed.TrySetResult(message);
}
