/*
 * A host and a viewer session over loopback: the admission paths, video reaching the viewer,
 * input reaching the host's media, and files moving between them.
 */
using RemoteConnect.Core.Host;
using RemoteConnect.Core.Protocol;
using Xunit;

namespace RemoteConnect.Tests;

/// <summary>
/// Each fact builds a connected host and viewer through Loopback.StartAsync and admits the viewer
/// by its password, by the host's approval, or not at all. Instead of sleeping, the facts await the
/// listener's task completions. Once streaming starts, video is pushed into the media sink the host
/// started and read back at the viewer, input travels the other way, and files move through
/// FileSender, whose statuses come back on the listener's FileStatuses queue. Until is the shared
/// polling helper, also used by the relay and Windows tests.
/// </summary>
public sealed class SessionTests
{
    [Fact]
    public async Task Password_admits_the_viewer_and_video_reaches_it()
    {
        var pair = await Loopback.StartAsync(password: "correct horse");
        // True here means the host asked the viewer for a password.
        Assert.True(await pair.Listener.AwaitingApproval.Task.WaitAsync(Loopback.Wait));
        pair.Viewer.SubmitPassword("correct horse");

        var host = await pair.Listener.Streaming.Task.WaitAsync(Loopback.Wait);
        Assert.Equal("Host", host.Name);
        Assert.Equal(7u, (await pair.Listener.Displays.Task.WaitAsync(Loopback.Wait)).Selected);
        // A correct password adds exactly one trusted device.
        Assert.Single(pair.Trust.All);

        var sink = await pair.Media.Started.Task.WaitAsync(Loopback.Wait);
        // Config goes before the keyframe, as the viewer needs the parameter sets to decode it.
        sink.Config(new VideoConfigMessage { PixelWidth = 640, PixelHeight = 360, ParameterSets = [[0x67, 1], [0x68, 2]] });
        sink.Packet(new VideoPacket { PresentationTimeMicros = 33_333, IsKeyframe = true, SampleData = [0, 0, 0, 1, 0x65] });

        var config = await pair.Listener.Config.Task.WaitAsync(Loopback.Wait);
        // The codec reaches the viewer as "h264" even though the sink's config did not set it.
        Assert.Equal((640, 360, "h264"), (config.PixelWidth, config.PixelHeight, config.Codec));
        Assert.Equal([0x68, 2], config.ParameterSets[1]);
        // This pair was started without a file store, so the config does not advertise file
        // receiving.
        Assert.Null(config.ReceivesFiles);
        var packet = await pair.Listener.Frame.Task.WaitAsync(Loopback.Wait);
        Assert.Equal((33_333UL, true), (packet.PresentationTimeMicros, packet.IsKeyframe));
        Assert.Equal([0, 0, 0, 1, 0x65], packet.SampleData);
        Assert.Contains(HostSessionState.Streaming, pair.HostStates);

        pair.Viewer.Send(new InputEvent.KeyDown(0, KeyModifiers.Shift), new InputEvent.Text("é"));
        // Input arrives at the host asynchronously, so the test polls until both events are there.
        await Until(() => pair.Media.Input.Count == 2);
        Assert.Equal([new InputEvent.KeyDown(0, KeyModifiers.Shift), new InputEvent.Text("é")], pair.Media.Input);
    }

    [Fact]
    public async Task Approval_at_the_host_admits_and_trusts_the_viewer()
    {
        var pair = await Loopback.StartAsync(canPrompt: true);
        // False means no password is asked for; the host prompts its user instead.
        Assert.False(await pair.Listener.AwaitingApproval.Task.WaitAsync(Loopback.Wait));
        await Until(() => pair.HostStates.Contains(HostSessionState.AwaitingApproval));
        // alwaysAllow adds the viewer to the trust list, which the last line checks by name.
        pair.Host.Approve(alwaysAllow: true);

        await pair.Listener.Streaming.Task.WaitAsync(Loopback.Wait);
        Assert.Equal("Viewer", Assert.Single(pair.Trust.All).DeviceName);
    }

    [Fact]
    public async Task Wrong_password_and_unattended_host_are_refused()
    {
        var wrong = await Loopback.StartAsync(password: "right");
        await wrong.Listener.AwaitingApproval.Task.WaitAsync(Loopback.Wait);
        wrong.Viewer.SubmitPassword("wrong");
        Assert.Equal("wrong password", await wrong.Listener.PairFailed.Task.WaitAsync(Loopback.Wait));
        // After a refusal the session never reaches streaming and nothing is trusted.
        Assert.False(wrong.Listener.Streaming.Task.IsCompleted);
        Assert.Empty(wrong.Trust.All);

        var unattended = await Loopback.StartAsync();
        // With no password set and no way to prompt, the host refuses with its fixed unattended
        // message.
        Assert.Equal(HostSession.UnattendedRejection, await unattended.Listener.PairFailed.Task.WaitAsync(Loopback.Wait));
    }

    [Fact]
    public async Task A_file_sent_by_the_viewer_is_saved_whole_and_a_full_disk_refuses_one()
    {
        var root = Loopback.TempDir();
        var store = new FolderStore(root);
        var pair = await Loopback.StartAsync(password: "pw", files: store);
        await pair.Listener.AwaitingApproval.Task.WaitAsync(Loopback.Wait);
        pair.Viewer.SubmitPassword("pw");
        await pair.Listener.Streaming.Task.WaitAsync(Loopback.Wait);

        // 3 MiB plus 17 bytes, so the size is not a whole number of mebibytes.
        var content = new byte[3 * 1024 * 1024 + 17];
        Random.Shared.NextBytes(content);
        var source = Path.Combine(Loopback.TempDir(), "big.bin");
        File.WriteAllBytes(source, content);
        // A file named big.bin already exists, so the incoming copy must be saved under "big
        // (2).bin" rather than overwrite it.
        File.WriteAllText(Path.Combine(root, "big.bin"), "already here");

        var sender = new FileSender(pair.Viewer.SendFileFrame);
        var logged = new List<string>();
        sender.Log += logged.Add;
        // The pump thread feeds statuses to the sender while the test thread enqueues and polls
        // it, so every use of the sender is under lock(sender).
        var pump = Task.Run(() =>
        {
            foreach (var status in pair.Listener.FileStatuses.GetConsumingEnumerable())
                lock (sender) sender.Handle(status);
        });
        lock (sender) sender.Enqueue(OutgoingFiles.Expand([source]));
        await Until(() => { lock (sender) return !sender.IsBusy; });
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "big (2).bin")));

        // From here Create throws with the disk-full code, so no file is made and the sender logs
        // a line ending in that code.
        store.FailWith = FileTransferError.DiskFull;
        lock (sender) sender.Enqueue(OutgoingFiles.Expand([source]));
        await Until(() => { lock (sender) return !sender.IsBusy; });
        Assert.False(File.Exists(Path.Combine(root, "big (3).bin")));
        Assert.Contains(logged, line => line.EndsWith(": " + FileTransferError.DiskFull));
        // CompleteAdding ends GetConsumingEnumerable, letting the pump finish so it can be
        // awaited.
        pair.Listener.FileStatuses.CompleteAdding();
        await pump;
    }

    internal static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    /// <summary>
    /// Checks the condition first, so a condition that is already true returns at once; otherwise
    /// it retries every 20 ms and fails the test once Loopback.Wait has passed.
    /// </summary>
    internal static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow + Loopback.Wait;
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }
}

/// <summary>Receives into a folder through PartFile, or refuses with a chosen code.</summary>
internal sealed class FolderStore(string root) : IFileStore
{
    /// <summary>
    /// When set, Create refuses with this code before touching the disk.
    /// </summary>
    public string? FailWith { get; set; }

    /// <summary>
    /// Folds the parts onto root one by one; an empty path is root itself.
    /// </summary>
    private string PathOf(IEnumerable<string> parts) => parts.Aggregate(root, Path.Combine);

    /// <summary>
    /// A path counts as taken whether a file or a folder holds it.
    /// </summary>
    public bool Exists(IReadOnlyList<string> path) => File.Exists(PathOf(path)) || Directory.Exists(PathOf(path));

    public void MakeFolder(IReadOnlyList<string> path) => Directory.CreateDirectory(PathOf(path));

    public IIncomingFile Create(IReadOnlyList<string> folder, string name, ulong size)
    {
        if (FailWith is { } code) throw new FileStoreException(code);
        var dir = PathOf(folder);
        Directory.CreateDirectory(dir);
        // Data goes to a hidden part file with a unique name, and FileMode.CreateNew throws rather
        // than reuse an existing one.
        var part = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".part");
        return new PartFile(dir, name, new FileStream(part, FileMode.CreateNew), part, null);
    }
}
