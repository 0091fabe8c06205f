/*
 * The Windows program's parts that run on any machine: the viewer's self-test over the embedded
 * stream, the agent's H.264 encoder feeding the viewer's decoder (both through the Media
 * Foundation stand-in), the viewer's key translation, and its remote screen's keys in a headless
 * Avalonia app.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using RemoteConnect.Core.Media;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Windows.Agent;
using RemoteConnect.Windows.Diagnostics;
using RemoteConnect.Windows.Ui;
using RemoteConnect.Windows.Viewer;
using Xunit;
using AvaloniaModifiers = Avalonia.Input.KeyModifiers;
using KeyModifiers = RemoteConnect.Core.Protocol.KeyModifiers;

namespace RemoteConnect.Tests;

/// <summary>
/// The facts exercise Windows-side components without a display or graphics hardware. The self-test
/// is called through reflection on its private static Test method, so changing that method's name
/// or parameters breaks it. The encoder fact pushes a flat colour frame through software encoding,
/// rebuilds a video config from the first parameter sets, and decodes every packet to check size,
/// colour and keyframe placement. The last two facts check modifier mapping and what a RemoteScreen
/// sends, in a headless Avalonia session that runs on its dispatcher.
/// </summary>
public sealed class WindowsTests
{
    [Fact]
    public void Viewer_self_test_decodes_the_embedded_stream()
    {
        var lines = new List<string>();
        var test = typeof(ViewerSelfTest).GetMethod("Test", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Test takes the argument list and a line sink and returns an exit code; zero means
        // success, and the collected lines explain a failure.
        var code = (int)test.Invoke(null, [Array.Empty<string>(), (Action<string>)lines.Add])!;
        Assert.True(code == 0, string.Join("\n", lines));
        Assert.Contains("[ok]   viewer decoder works", lines);
    }

    [Fact]
    public void Encoded_frames_decode_at_their_size_and_colour_and_a_forced_keyframe_comes_out()
    {
        const int width = 320, height = 176;
        var packets = new List<VideoPacket>();
        VideoConfigMessage? config = null;
        // allowHardware: false keeps the run on the software encoder, so the result does not
        // depend on the machine's GPU.
        using (var encoder = H264Encoder.Create(width, height, 30, 1_000_000, allowHardware: false))
        {
            encoder.Output += (annexB, time) =>
            {
                // The encoder emits Annex B; the first unit carrying parameter sets fills the
                // config once, through ??=.
                var unit = AnnexB.ToAvcc(annexB);
                if (unit.Sps is not null)
                    config ??= new VideoConfigMessage { PixelWidth = width, PixelHeight = height, ParameterSets = [unit.Sps, unit.Pps!] };
                // Times are in 100 ns units, so dividing by 10 gives microseconds: frame 1 at
                // 333_333 becomes 33_333 µs, one frame at 30 fps.
                packets.Add(new VideoPacket { PresentationTimeMicros = (ulong)time / 10, IsKeyframe = unit.IsKeyframe, SampleData = unit.Avcc });
            };
            var bgra = new byte[width * height * 4];
            // Every pixel is B=40, G=160, R=220.
            for (var i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = (40, 160, 220, 255);
            var nv12 = new byte[FrameConverter.Nv12Size(width, height)];
            FrameConverter.BgraToNv12(bgra, width, height, width * 4, nv12, width, height);
            for (var frame = 0; frame < 6; frame++)
            {
                // Both calls must report success; the keyframe forced at frame 4 accounts for the
                // second true below.
                if (frame == 4) Assert.True(encoder.ForceKeyframe() && encoder.SetBitrate(500_000));
                encoder.Encode(nv12, frame * 333_333L);
            }
        }
        Assert.Equal([true, false, false, false, true, false], packets.Select(p => p.IsKeyframe));

        var frames = new List<DecodedFrame>();
        using var decoder = new VideoDecoder();
        decoder.FrameDecoded += frame => { lock (frames) frames.Add(frame); };
        decoder.Configure(config!);
        foreach (var packet in packets) decoder.Decode(packet);
        // Decoding completes on another thread, so the test blocks until the decoder is idle and
        // has produced at least one frame.
        SessionTests.Until(() => { lock (frames) return decoder.IsIdle && frames.Count > 0; }).Wait();
        var last = frames[^1];
        Assert.Equal((width, height), (last.Width, last.Height));
        // Row 88 and column 160 of the 320x176 frame: 88 rows of Stride bytes plus 160 × 4 bytes,
        // taking the B, G and R bytes.
        var middle = last.Bgra.AsSpan((height / 2 * last.Stride) + width / 2 * 4, 3).ToArray();
        // ±12 allows for lossy coding and the two colour conversions.
        Assert.All(middle.Zip(new byte[] { 40, 160, 220 }), pair => Assert.InRange(pair.First, pair.Second - 12, pair.Second + 12));
    }

    [Fact]
    public void Key_translation_swaps_control_and_command_only_for_a_Mac_host()
    {
        var keys = AvaloniaModifiers.Control | AvaloniaModifiers.Alt | AvaloniaModifiers.Shift;
        Assert.Equal(KeyModifiers.Control | KeyModifiers.Option | KeyModifiers.Shift, KeyTranslator.Modifiers(keys, macHost: false));
        // For a Mac host, Control becomes Command while Alt and Shift map as before.
        Assert.Equal(KeyModifiers.Command | KeyModifiers.Option | KeyModifiers.Shift, KeyTranslator.Modifiers(keys, macHost: true));
        // Meta maps to Command even when the host is not a Mac.
        Assert.Equal(KeyModifiers.Command, KeyTranslator.Modifiers(AvaloniaModifiers.Meta, macHost: false));
        Assert.Equal((ushort)59, KeyTranslator.KeyCode(Avalonia.Input.PhysicalKey.ControlLeft, macHost: false));
    }

    [Fact]
    public async Task A_typed_letter_goes_out_as_text_and_Ctrl_C_as_a_key()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(UiApp));
        var (sent, handled) = await session.Dispatch(() =>
        {
            var sent = new List<InputEvent>();
            var handled = new List<bool>();
            var screen = new RemoteScreen { Send = batch => sent.AddRange(batch) };
            var window = new Window { Content = screen };
            // handledEventsToo makes the bubbling handler see every KeyDown and record whether the
            // screen marked it handled.
            window.AddHandler(InputElement.KeyDownEvent, (_, e) => handled.Add(e.Handled), RoutingStrategies.Bubble, handledEventsToo: true);
            window.Show();
            screen.Focus();
            // A handled KeyDown stops the platform's text input, so the letter's KeyDown must stay unhandled.
            window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.None);
            window.KeyTextInput("a");
            window.KeyReleaseQwerty(PhysicalKey.A, RawInputModifiers.None);
            window.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.Control);
            return (sent, handled);
        }, CancellationToken.None);
        // Only the two presses are KeyDown events: the letter stays unhandled and Ctrl+C is
        // handled.
        Assert.Equal([false, true], handled);
        // The letter goes out once, as text from the text input, while Ctrl+C goes out as a key
        // with the Control flag.
        Assert.Equal(new InputEvent[] { new InputEvent.Text("a"), new InputEvent.KeyDown(8, KeyModifiers.Control) }, sent);
    }
}
