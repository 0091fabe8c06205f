/*
 * The wire formats the jobs rest on: frames split across reads, input event batches, modifier
 * tracking, the receiver's refusals, the sealed channel refusing replays, and video flow control
 * on a long clean link.
 */
using System.Reflection;
using System.Security.Cryptography;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Host;
using RemoteConnect.Core.Input;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;
using Xunit;

namespace RemoteConnect.Tests;

/// <summary>
/// Each fact drives one protocol component directly with hand-built input and checks both the
/// accepted output and the exception for bad input; no socket is opened. The flow-control fact
/// reads the private _delivered collection through reflection, so renaming or retyping that field
/// breaks it. The sealed-channel fact builds both ends of a handshake in memory by handing each
/// side the other's SessionInit and public signing key.
/// </summary>
public sealed class ProtocolTests
{
    [Fact]
    public void Frames_split_across_reads_come_out_whole_and_a_bad_length_is_refused()
    {
        // Two frames are concatenated and then fed one byte per Append, so the decoder must buffer
        // partial headers and payloads across calls.
        var bytes = new WireFrame(FrameType.Ping, [1, 2, 3]).Encode().Concat(WireFrame.Empty(FrameType.Pong).Encode()).ToArray();
        var decoder = new WireFrameDecoder();
        var frames = new List<WireFrame>();
        foreach (var b in bytes)
        {
            // TryRead is drained in a loop after each Append because a single byte can complete a
            // frame.
            decoder.Append([b]);
            while (decoder.TryRead(out var frame)) frames.Add(frame);
        }
        Assert.Equal([FrameType.Ping, FrameType.Pong], frames.Select(f => f.Type));
        Assert.Equal([1, 2, 3], frames[0].Payload);

        // These five bytes carry a length the decoder rejects; Append takes them without complaint
        // and the failure surfaces from TryRead.
        decoder.Append([0, 0, 0, 0, 1]);
        Assert.Throws<MalformedFrameException>(() => decoder.TryRead(out _));
        // Truncated JSON in a control message is reported as MalformedFrameException rather than
        // as a JSON parser exception.
        Assert.Throws<MalformedFrameException>(() => ControlCoding.Decode<PairProofMessage>("{"u8));
    }

    [Fact]
    public void Input_events_round_trip_and_bad_input_is_malformed()
    {
        // The batch includes a negative zero, a fractional scroll, combined modifier flags and
        // text with a multi-byte UTF-8 character.
        InputEvent[] events =
        [
            new InputEvent.PointerMoveAbsolute(0.25, -0.0), new InputEvent.PointerMoveRelative(3, -4),
            new InputEvent.PointerDown(PointerButton.Middle), new InputEvent.PointerUp(PointerButton.Right),
            new InputEvent.Scroll(1.5, -2, true), new InputEvent.KeyDown(56, KeyModifiers.Shift | KeyModifiers.Command),
            new InputEvent.KeyUp(56, KeyModifiers.None), new InputEvent.Text("hi ✓"),
        ];
        var encoded = InputEventCodec.Encode(events);
        // Events are records, so the whole batch is compared element by element.
        Assert.Equal(events, InputEventCodec.Decode(encoded));

        // Dropping the last byte leaves the final event incomplete, which must fail rather than
        // decode a shorter batch.
        Assert.Throws<MalformedFrameException>(() => InputEventCodec.Decode(encoded[..^1]));
        // Short hand-built batches whose bytes do not form valid events are refused as well.
        Assert.Throws<MalformedFrameException>(() => InputEventCodec.Decode([0, 1, 9]));
        Assert.Throws<MalformedFrameException>(() => InputEventCodec.Decode([0, 1, 3, 3]));
    }

    [Fact]
    public void Flow_control_keeps_only_two_seconds_of_deliveries_on_a_clean_link()
    {
        var flow = new VideoFlowControl(8_000_000, now: 0);
        // 20 seconds at 30 frames a second, each acked 50 ms later: no congestion ever.
        for (ulong frame = 0; frame < 600; frame++)
        {
            // Frames go out every 1/30 s and each ack comes 50 ms later, so the measured delay
            // never grows.
            flow.DidSend(frame, 10_000, now: frame / 30.0);
            flow.DidAck(frame, now: frame / 30.0 + 0.05);
        }
        var delivered = (System.Collections.ICollection)typeof(VideoFlowControl)
            .GetField("_delivered", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(flow)!;
        // Two seconds at 30 frames a second is 60 deliveries; the 61st allows for the frame on the
        // window's edge, so older records must have been pruned rather than kept for all 600
        // frames.
        Assert.InRange(delivered.Count, 60, 61);
    }

    [Fact]
    public void Modifier_tracker_presses_flags_before_a_key_and_releases_everything_held()
    {
        var tracker = new ModifierTracker();
        var a = WindowsKeyMap.Lookup(0)!.Value;
        // Missing modifiers are pressed before the key itself, Control first, then Alt.
        var steps = tracker.Apply(a, KeyModifiers.Control | KeyModifiers.Option, down: true);
        Assert.Equal([(WindowsKeyMap.LeftControl, true), (WindowsKeyMap.LeftAlt, true), (a, true)], steps);

        var rightShift = WindowsKeyMap.Lookup(60)!.Value;
        // Right Shift already supplies the Shift flag, so only that key is pressed.
        Assert.Equal([(rightShift, true)], tracker.Apply(rightShift, KeyModifiers.Control | KeyModifiers.Option | KeyModifiers.Shift, down: true));
        // Pressing Left Shift while Right Shift is held releases Right Shift first, so the tracker
        // keeps one held key per modifier.
        Assert.Equal([(rightShift, false), (WindowsKeyMap.LeftShift, true)],
            tracker.Apply(WindowsKeyMap.LeftShift, KeyModifiers.Control | KeyModifiers.Option | KeyModifiers.Shift, down: true));

        // Option has dropped out of the flags, so after the key is released Left Alt is released
        // too, while Control and Shift stay held.
        Assert.Equal([(a, false), (WindowsKeyMap.LeftAlt, false)], tracker.Apply(a, KeyModifiers.Control | KeyModifiers.Shift, down: false));
        // ReleaseAll lets go of whatever modifiers remain, in the order they were pressed.
        Assert.Equal([(WindowsKeyMap.LeftControl, false), (WindowsKeyMap.LeftShift, false)], tracker.ReleaseAll());
        Assert.Empty(tracker.Down);
    }

    [Fact]
    public void Receiver_refuses_too_many_open_files_bad_names_and_short_files()
    {
        var receiver = new FileReceiver(new FolderStore(Loopback.TempDir()));
        // Each FileStart must yield exactly one status message, which Assert.Single enforces.
        FileStatusMessage Start(uint id, string name, ulong size = 10) => Assert.Single(receiver.Handle(
            ControlCoding.Frame(FrameType.FileStart, new FileStartMessage { Id = id, Name = name, Size = size })));

        // Up to MaxOpen transfers can be open at once; the next one is refused with TooMany.
        for (uint id = 1; id <= FileReceiver.MaxOpen; id++) Assert.NotEqual("failed", Start(id, $"f{id}").State);
        Assert.Equal(FileTransferError.TooMany, Start(999, "one more").Error);
        // DiscardAll closes every open transfer, so ids 1 and 2 can be reused below.
        receiver.DiscardAll();

        // A name that climbs out of the folder is refused.
        Assert.Equal("failed", Start(1, "../escape").State);
        Start(2, "short");
        // Data frames produce no status; the receiver only reports at start and end.
        Assert.Empty(receiver.Handle(new WireFrame(FrameType.FileData, FileData.Encode(2, [1, 2, 3]))));
        var end = Assert.Single(receiver.Handle(ControlCoding.Frame(FrameType.FileEnd, new FileEndMessage { Id = 2 })));
        // Only 3 of the declared 10 bytes arrived, so FileEnd reports the transfer failed.
        Assert.Equal(("failed", FileTransferError.Failed), (end.State, end.Error));
    }

    [Fact]
    public void Sealed_frames_open_once_and_a_forged_signature_fails_the_handshake()
    {
        var hostKey = Curve25519.SigningKey.Generate();
        var viewerKey = Curve25519.SigningKey.Generate();
        var host = new SecureSession(SessionRole.Host);
        var viewer = new SecureSession(SessionRole.Viewer);
        // The host's init is kept so the last line can replay it to a fresh viewer.
        var hostInit = host.SessionInit(hostKey);
        host.Establish(viewer.SessionInit(viewerKey), viewerKey.PublicKey);
        viewer.Establish(hostInit, hostKey.PublicKey);

        var sealedFrame = host.Seal(new WireFrame(FrameType.Clipboard, [42]));
        Assert.Equal(new byte[] { 42 }, viewer.Open(sealedFrame).Payload);
        // Opening the same sealed frame a second time must throw, so a replayed frame is refused.
        Assert.Throws<CryptographicException>(() => viewer.Open(sealedFrame));
        // The viewer expects the host's init to be signed by the viewer's own public key; that
        // signature check fails and the handshake is refused.
        Assert.Throws<HandshakeException>(() => new SecureSession(SessionRole.Viewer).Establish(hostInit, viewerKey.PublicKey));
    }
}
