/*
 * Runs two diagnostic tools from command-line arguments: a host check and a viewer-decoder
 * self-test. The host check collects environment, install, network, display, capture and encoder
 * results into one report object. Each probe runs through a wrapper that turns an exception into a
 * failure line, so every later probe still runs. The report, sample encodes and copied logs go
 * into a temporary folder, which is then zipped into the output folder and deleted. The self-test
 * parses a length-prefixed sample stream, feeds it packet by packet to the video decoder, and
 * judges the frames that come back.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Avalonia.Controls;
using Microsoft.Win32;
using RemoteConnect.Core.Media;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Windows.Agent;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;
using RemoteConnect.Windows.Service;
using RemoteConnect.Windows.Ui;
using RemoteConnect.Windows.Viewer;

namespace RemoteConnect.Windows.Diagnostics;

/// <summary>
/// Self-diagnosis: checks the environment, the installed service, the network and the screen-capture
/// and encoder paths, writes the result to a window and a zip on the desktop. The same code runs headless from the command line.
/// </summary>
internal static class Diagnose
{
    /// <summary>
    /// Passing -1 attaches to the parent process's console, so output from a GUI-subsystem
    /// executable still reaches the shell that launched it.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Returns the process exit code. Headless mode returns 0 only when at least one encode check
    /// succeeded; otherwise the exit code is whatever the UI run returns.
    /// </summary>
    public static int Run(string[] args)
    {
        Log.Initialize("diagnose");
        var headless = args.Contains("--headless");
        var softwareOnly = args.Contains("--software-only");
        // "--out" counts only when a value follows it; a trailing "--out" falls back to the
        // desktop folder.
        var outIndex = Array.IndexOf(args, "--out");
        var outDir = outIndex >= 0 && outIndex + 1 < args.Length ? args[outIndex + 1] : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        if (headless)
        {
            AttachConsole(-1);
            var (path, result) = Collect(outDir, softwareOnly);
            Console.WriteLine(result);
            Console.WriteLine("Report: " + path);
            // EncoderOk is set only by a successful TryEncode, so with --software-only the exit
            // code depends on the software encoder alone.
            return result.EncoderOk ? 0 : 1;
        }

        return UiApp.Run(desktop =>
        {
            var window = Kit.Window(Strings.Diagnostics.TrimEnd('…'), 560);
            var status = Kit.Text(Strings.DiagnoseRunning);
            var output = new TextBox { IsReadOnly = true, FontFamily = new Avalonia.Media.FontFamily("Cascadia Mono,Consolas,monospace"), FontSize = 11, Height = 360, TextWrapping = Avalonia.Media.TextWrapping.NoWrap, FlowDirection = Avalonia.Media.FlowDirection.LeftToRight };
            // The click action starts empty and the button starts disabled; the real handler is
            // attached once the zip path is known.
            var show = Kit.Button(Strings.ShowInFolder, () => { }, primary: false);
            show.IsEnabled = false;
            var buttons = Kit.Row(8, Kit.Button(Strings.Close, window.Close), show);
            buttons.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;

            window.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 12,
                Children = { status, new ProgressBar { IsIndeterminate = true }, output, buttons },
            };

            // Collection starts only after the window has opened, so the indeterminate progress
            // bar is visible while the slow probes run on a pool thread.
            window.Opened += async (_, _) =>
            {
                var (path, result) = await Task.Run(() => Collect(outDir, softwareOnly));
                ((ProgressBar)((StackPanel)window.Content).Children[1]).IsVisible = false;
                // Children[1] was the progress bar, which is found by its position in the panel
                // above; reordering those children would break the cast.
                status.Text = Strings.DiagnoseDone(path);
                output.Text = result.ToString();
                show.IsEnabled = true;
                // The /select switch opens Explorer with the zip already highlighted. The path is
                // quoted so that spaces in the output folder survive.
                show.Click += (_, _) => Process.Start("explorer.exe", $"/select,\"{path}\"");
            };

            desktop.MainWindow = window;
            window.Show();
        });
    }

    /// <summary>A plain-text accumulator.</summary>
    private sealed class Report
    {
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Stays false unless some TryEncode call reaches its success path; a failing encode check
        /// leaves it unchanged.
        /// </summary>
        public bool EncoderOk { get; set; }

        public void Section(string title) => _text.AppendLine().AppendLine($"== {title} ==");
        public void Line(string line) => _text.AppendLine(line);

        /// <summary>
        /// Any exception from the probe, including a timeout or a parse error, becomes a "[FAIL]"
        /// line, so one broken probe never stops the later checks.
        /// </summary>
        public void Check(string name, Func<string> check)
        {
            try
            {
                Line("[ok]   " + name + ": " + check());
            }
            catch (Exception ex)
            {
                Line($"[FAIL] {name}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        public override string ToString() => _text.ToString();
    }

    /// <summary>Runs every check and writes the report plus the logs into a zip in the output folder.</summary>
    private static (string Path, Report Result) Collect(string outDir, bool softwareOnly)
    {
        var report = new Report();
        // Everything written here becomes the zip's contents: report.txt, the .h264 samples and
        // the logs folder.
        var work = Directory.CreateTempSubdirectory("remoteconnect-diag-");

        report.Section("Environment");
        report.Line($"{Strings.AppName} {AppPaths.Version} ({AppPaths.CurrentExe})");
        report.Line($"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({Environment.OSVersion.Version}) {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        report.Line($"Machine: {Environment.MachineName}, user: {Environment.UserDomainName}\\{Environment.UserName}, administrator: {Elevation.IsAdministrator}");
        // Comparing the process session with the active console session shows whether this run is
        // in a remote or service session rather than at the physical console.
        report.Line($"Session: {Process.GetCurrentProcess().SessionId}, console session: {Native.WTSGetActiveConsoleSessionId()}");

        report.Section("Install");
        report.Check("installed", () => $"{Installer.IsInstalled} ({AppPaths.InstalledExe})");
        report.Check("service", () =>
        {
            // Throws if no service by this name is installed, and Check records that as a failure.
            using var controller = new ServiceController(Installer.ServiceName);
            return controller.Status.ToString();
        });
        // A missing value reads as null and is reported as "not set" with its consequence, rather
        // than as a failure.
        report.Check("SoftwareSASGeneration", () =>
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "SoftwareSASGeneration", null)?.ToString() ?? "not set (Ctrl+Alt+Del from the phone won't work)");

        report.Section("Network");
        // The relay is expected as host:port. A missing or non-numeric port throws inside the
        // probe below and is recorded as a failure.
        var relay = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RemoteConnect", "RelayServer", null) as string ?? Core.Viewer.RelayServer.DefaultEndpoint;
        report.Check("relay " + relay, () =>
        {
            var parts = relay.Split(':');
            var stopwatch = Stopwatch.StartNew();
            using var tcp = new System.Net.Sockets.TcpClient();
            // Wait returns false after 5 s without cancelling the connect; a refused connection
            // surfaces as an exception from Wait instead.
            if (!tcp.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(TimeSpan.FromSeconds(5)))
                throw new System.TimeoutException("no answer in 5 s (firewall or proxy?)");
            return $"reachable in {stopwatch.ElapsedMilliseconds} ms";
        });
        report.Check("updates", () =>
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Blocking on the async fetch is acceptable here because Collect runs on a pool thread
            // or in headless mode.
            var manifest = UpdateManager.FetchManifestAsync(client).GetAwaiter().GetResult();
            return $"signed manifest OK, latest Windows version {UpdateManager.ForThisPC(manifest)?.Version ?? "—"} (this is {AppPaths.Version})";
        });

        report.Section("Displays");
        var monitors = new List<MonitorInfo>();
        report.Check("monitors", () =>
        {
            // This assigns the outer list so the capture checks below can pick a monitor; if
            // enumeration throws, the list stays empty.
            monitors = Monitors.Enumerate();
            return string.Join("; ", monitors.Select(m => $"#{m.Id} {m.Name} {m.Width}×{m.Height} at {m.Left},{m.Top}{(m.IsPrimary ? " primary" : "")} adapter {m.AdapterIndex}"));
        });
        report.Check("desktop", () =>
        {
            using var tracker = new DesktopTracker();
            tracker.Sync();
            return tracker.CurrentName;
        });

        // Falls back to the first monitor when none is flagged primary. With an empty list both
        // capture checks are skipped silently.
        var primary = monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
        if (primary is not null)
        {
            report.Check("DXGI capture", () => TryCapture(new DxgiCapturer(primary), primary));
            report.Check("GDI capture", () => TryCapture(new GdiCapturer(primary), primary));
        }

        report.Section("Encoder");
        report.Check("available", () => string.Join("; ", H264Encoder.Describe()));
        // The hardware-first run is skipped under --software-only; the software run below always
        // happens.
        if (!softwareOnly)
            report.Check("default (hardware first)", () => TryEncode(allowHardware: true, Path.Combine(work.FullName, "sample-default.h264"), report));
        report.Check("software", () => TryEncode(allowHardware: false, Path.Combine(work.FullName, "sample-software.h264"), report));

        // report.txt is written before the zip, so it holds every check including the encoder
        // lines.
        File.WriteAllText(Path.Combine(work.FullName, "report.txt"), report.ToString());
        CopyLogs(work.FullName);

        Directory.CreateDirectory(outDir);
        // The local-time stamp in the name keeps repeated runs from overwriting each other.
        var zip = Path.Combine(outDir, $"DuoRemotes-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        ZipFile.CreateFromDirectory(work.FullName, zip);
        // A failure to clean up the temporary folder is ignored, because the zip already exists.
        try { work.Delete(true); } catch { }
        Log.Info("diagnostics written to " + zip);
        return (zip, report);
    }

    /// <summary>Captures up to a few frames and reports the mean brightness of the first one, flagging an all-black picture.</summary>
    private static string TryCapture(IScreenCapturer capturer, MonitorInfo monitor)
    {
        // The capturer is owned and disposed here, whether the method returns a result or throws.
        using var _ = capturer;
        using var surface = new FrameSurface(monitor.Width, monitor.Height);
        var stopwatch = Stopwatch.StartNew();

        // 20 attempts with a 100 ms timeout each give the roughly 2 s limit named in the final
        // message. The first real frame ends the loop.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var result = capturer.Capture(surface, timeoutMs: 100);
            if (result == CaptureResult.Lost) throw new InvalidOperationException("capture lost");
            if (result != CaptureResult.Frame) continue;

            // Average a sample of pixels: a blocked capture hands back zeros.
            var pixels = surface.Pixels;
            long total = 0, samples = 0;
            // The step of 97 × 4 bytes samples every 97th four-byte pixel and sums its first three
            // bytes; the fourth byte is ignored.
            for (var i = 0; i < pixels.Length; i += 97 * 4) { total += pixels[i] + pixels[i + 1] + pixels[i + 2]; samples++; }
            // Divides by three channels times samples, giving a 0–255 mean. Math.Max guards
            // against an empty surface dividing by zero.
            var brightness = total / (3.0 * Math.Max(1, samples));
            return $"frame in {stopwatch.ElapsedMilliseconds} ms, mean brightness {brightness:F0}/255" +
                   (brightness < 1 ? " (all black — capture may be blocked)" : "");
        }
        return "no new frame within 2 s (screen idle?)";
    }

    /// <summary>Encodes a synthetic sequence at 720p 30 fps and checks the bytes look like H.264.</summary>
    private static string TryEncode(bool allowHardware, string path, Report report)
    {
        var output = new MemoryStream();
        var packets = 0;
        var keyframes = 0;
        var sawSps = false;
        var bitrateChanged = false;

        // The Output callback can run on the encoder's own thread, so every counter and the stream
        // are touched only under this lock.
        var gate = new object();
        var stopwatch = Stopwatch.StartNew();
        string description;
        // The encoder is asked for 1280×720 at 30 fps and 4 Mbit/s; allowHardware decides whether
        // a hardware encoder may be chosen.
        using (var encoder = H264Encoder.Create(1280, 720, 30, 4_000_000, allowHardware))
        {
            description = encoder.Name + " (" + (encoder.IsHardware ? "hardware" : "software") + ")";
            // Each output is an Annex B access unit. Converting it to AVCC reveals whether it is a
            // keyframe and whether it carries an SPS.
            encoder.Output += (annexB, _) =>
            {
                lock (gate)
                {
                    output.Write(annexB);
                    var access = AnnexB.ToAvcc(annexB);
                    packets++;
                    if (access.IsKeyframe) keyframes++;
                    if (access.Sps is not null) sawSps = true;
                }
            };

            var frame = new byte[FrameConverter.Nv12Size(1280, 720)];
            for (var frameIndex = 0; frameIndex < 30; frameIndex++)
            {
                SyntheticFrame(frame, 1280, 720, frameIndex);
                // Halving the bitrate mid-stream tests live reconfiguration; the returned flag
                // only changes the wording of the result.
                if (frameIndex == 15) bitrateChanged = encoder.SetBitrate(2_000_000);
                // Timestamps are in 100 ns ticks: 10,000,000 / 30 = 333,333 per frame, so frame 15
                // is at 4,999,995.
                encoder.Encode(frame, frameIndex * (10_000_000L / 30));
                // The sleep paces input at about real time, so the 30 frames take about one
                // second.
                Thread.Sleep(33);
            }

            // Wait for the encoder to flush what it accepted.
            var flushed = Stopwatch.StartNew();
            // This waits up to 2 s for at least 28 packets, allowing a couple of frames still held
            // inside the encoder when it is disposed.
            while (flushed.ElapsedMilliseconds < 2000)
            {
                lock (gate) if (packets >= 28) break;
                Thread.Sleep(20);
            }
        }

        // The sample file is written before validation, so even a failed encode leaves its bytes
        // in the zip.
        lock (gate)
        {
            File.WriteAllBytes(path, output.ToArray());
            if (packets == 0) throw new InvalidOperationException(description + " produced no output");
            if (!sawSps || keyframes == 0)
                throw new InvalidOperationException($"{description}: no SPS/keyframe in {packets} packets");

            // Setting the flag on the shared report lets the headless exit code reflect any
            // successful encoder.
            report.EncoderOk = true;
            return $"{description}: {packets} packets, {keyframes} keyframe(s), {output.Length / 1024} KB in {stopwatch.ElapsedMilliseconds} ms, " +
                   $"live bitrate change {(bitrateChanged ? "ok" : "unsupported")}";
        }
    }

    /// <summary>
    /// Writes an NV12 frame: a luma plane of width×height bytes, then interleaved UV pairs filling
    /// another half of that size, so the buffer must hold at least width×height×3/2 bytes.
    /// </summary>
    private static void SyntheticFrame(byte[] nv12, int width, int height, int frame)
    {
        // A moving bright bar over a gradient.
        var bar = frame * 37 % width;
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            for (var x = 0; x < width; x++)
                nv12[row + x] = (byte)(Math.Abs(x - bar) < 24 ? 235 : 16 + (x + y + frame * 4) % 200);
        }
        // Luma is 235 within 24 pixels of the bar and otherwise 16–215. For frame 29 at width
        // 1280, the bar sits at x = 1073.
        var uv = width * height;
        // Each step fills one U,V pair. Both values stay within 108–147, so the chroma varies
        // gently and shifts with the frame index.
        for (var i = 0; i < width * height / 2; i += 2)
        {
            nv12[uv + i] = (byte)(128 + (i / width + frame) % 40 - 20);
            nv12[uv + i + 1] = (byte)(128 + (i % width) % 40 - 20);
        }
    }

    /// <summary>Copies the logs from the app's log folder and the per-user log folder.</summary>
    private static void CopyLogs(string destination)
    {
        var logs = Path.Combine(destination, "logs");
        Directory.CreateDirectory(logs);
        // The app log folder and the per-user log folder are both tried; a folder that does not
        // exist is skipped.
        foreach (var directory in new[] { AppPaths.LogDir, Log.UserLogDir }
                     .Where(Directory.Exists))
        {
            // The "*.log*" pattern also picks up rolled files whose names extend past the .log
            // extension.
            foreach (var file in Directory.GetFiles(directory, "*.log*"))
            {
                try
                {
                    // The file may still be open for writing: read it as it is, sharing everything.
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Files with the same name in both folders end up as one file in the zip; the
                    // second copy wins.
                    using var target = File.Create(Path.Combine(logs, Path.GetFileName(file)));
                    source.CopyTo(target);
                }
                catch (Exception ex) { File.WriteAllText(Path.Combine(logs, Path.GetFileName(file) + ".error.txt"), ex.Message); }
            }
        }
    }
}

/// <summary>
/// A decode-side smoke test for the Windows viewer build: decodes a test stream with the same <see cref="VideoDecoder"/> the app
/// uses and reports what came out: the decoder's name, the decoded size and how many frames carry a picture.
/// </summary>
internal static class ViewerSelfTest
{
    /// <summary>
    /// Same parent-console attach as Diagnose, but here it is done unconditionally, because the
    /// self-test only reports to the console and a file.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Returns 0 when the decoder passes and 1 on any failure, including an exception thrown while
    /// parsing or decoding.
    /// </summary>
    public static int Run(string[] args)
    {
        Log.Initialize("viewer-selftest");
        AttachConsole(-1);

        var report = new StringBuilder();
        int code;
        try
        {
            // The sink collects lines in memory, so the same text can go to the console, the log
            // and the optional --out file.
            code = Test(args, line => { report.AppendLine(line); });
        }
        catch (Exception exception)
        {
            report.AppendLine($"[FAIL] {exception.GetType().Name}: {exception.Message}");
            Log.Error("viewer self-test failed", exception);
            code = 1;
        }

        var text = report.ToString();
        Console.Write(text);
        Log.Info(text.TrimEnd());
        // Unlike Diagnose, --out here names a report file, not a folder.
        var outIndex = Array.IndexOf(args, "--out");
        if (outIndex >= 0 && outIndex + 1 < args.Length)
            File.WriteAllText(args[outIndex + 1], text);
        return code;
    }

    private static int Test(string[] args, Action<string> line)
    {
        var streamIndex = Array.IndexOf(args, "--stream");
        // An explicit --stream file is used when it is given; otherwise the sample embedded in the
        // assembly is decoded.
        var (config, packets) = Parse(streamIndex >= 0 && streamIndex + 1 < args.Length ? File.ReadAllBytes(args[streamIndex + 1]) : EmbeddedStream());
        line($"stream: {config.Codec} {config.PixelWidth}×{config.PixelHeight}, {packets.Count} packets, {packets.Count(p => p.IsKeyframe)} keyframe(s)");

        var gate = new object();
        var frames = 0;
        var nonBlack = 0;
        var keyframeRequests = 0;
        string? failure = null;
        string? size = null;

        using var decoder = new VideoDecoder();
        // The frame is returned to the decoder with Recycle only after its pixels have been
        // inspected and its size recorded.
        decoder.FrameDecoded += frame =>
        {
            var picture = HasPicture(frame);
            lock (gate)
            {
                frames++;
                if (picture) nonBlack++;
                // Only the first frame's dimensions are kept. The final check compares their "W×H"
                // prefix with the configured size.
                size ??= $"{frame.Width}×{frame.Height} (stride {frame.Stride})";
            }
            decoder.Recycle(frame);
        };
        decoder.NeedsKeyframe += () => Interlocked.Increment(ref keyframeRequests);
        // Only the last failure message is kept; any failure turns the result into a fail.
        decoder.Failed += message => { lock (gate) failure = message; };
        decoder.Configure(config);

        foreach (var packet in packets)
        {
            decoder.Decode(packet);
            // Each packet must drain within 5 s, so a decoder that stops accepting input fails
            // fast instead of hanging.
            if (!WaitFor(() => decoder.IsIdle || Volatile.Read(ref failure) is not null, TimeSpan.FromSeconds(5)))
            {
                line("[FAIL] the decoder stopped taking packets");
                return 1;
            }
            if (Volatile.Read(ref failure) is not null) break;
        }
        // Decoding may finish after input goes idle, so frames get up to 2 s more to catch up with
        // the packet count.
        WaitFor(() => Volatile.Read(ref frames) >= packets.Count, TimeSpan.FromSeconds(2));

        lock (gate)
        {
            line("decoder: " + (decoder.DecoderName ?? "(none)") + ", low latency " + (decoder.IsLowLatency ? "on" : "off"));
            line($"frames: {frames} of {packets.Count} decoded, {nonBlack} with a picture, size {size ?? "-"}, keyframe requests {keyframeRequests}");
            if (failure is not null)
            {
                line("[FAIL] " + failure);
                return 1;
            }
            // Passing needs at least half the packets as frames (integer halving, so 25 packets
            // need 12), at least one frame with a picture, and the configured size.
            var ok = frames >= packets.Count / 2 && nonBlack > 0 && size is not null && size.StartsWith($"{config.PixelWidth}×{config.PixelHeight}", StringComparison.Ordinal);
            line(ok ? "[ok]   viewer decoder works" : "[FAIL] too few frames, wrong size, or only black frames");
            return ok ? 0 : 1;
        }
    }

    /// <summary>
    /// Polls every 2 ms. It returns true at once if the condition already holds, and false only
    /// after the deadline has passed.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(2);
        }
        return true;
    }

    private static bool HasPicture(DecodedFrame frame)
    {
        // The step of Height/16 and Width/16 gives about a 16×16 grid. At 1280×720 that is every
        // 45th row and every 80th column.
        for (var y = 0; y < frame.Height; y += Math.Max(1, frame.Height / 16))
        for (var x = 0; x < frame.Width; x += Math.Max(1, frame.Width / 16))
        {
            var offset = y * frame.Stride + x * 4;
            // The pixels are four bytes each; any of the first three bytes above 40 counts as a
            // picture, and the fourth byte is never read.
            if (frame.Bgra[offset] > 40 || frame.Bgra[offset + 1] > 40 || frame.Bgra[offset + 2] > 40)
                return true;
        }
        return false;
    }

    /// <summary>The sample baked into the binary, so the downloaded .exe can prove the decoder without anything alongside it.</summary>
    private static byte[] EmbeddedStream()
    {
        // The resource name must match the embedded resource name exactly, or the self-test fails
        // with this message.
        using var stream = typeof(ViewerSelfTest).Assembly.GetManifestResourceStream("test-stream.bin")
            ?? throw new InvalidOperationException("test-stream.bin isn't embedded");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static (VideoConfigMessage Config, List<VideoPacket> Packets) Parse(byte[] data)
    {
        // Eight bytes is the minimum: the four-byte tag plus the first length field.
        if (data.Length < 8 || Encoding.ASCII.GetString(data, 0, 4) != "RCTS")
            throw new InvalidDataException("not a test stream");

        var offset = 4;
        // Reads a big-endian 32-bit length and advances the shared offset. Truncated data throws
        // here or at the slice, and Run reports that as a failure.
        int Next()
        {
            var value = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
            offset += 4;
            return value;
        }

        // Layout after the tag: config length, config bytes, packet count, then a length and the
        // bytes for each packet.
        var configLength = Next();
        var config = ControlCoding.Decode<VideoConfigMessage>(data[offset..(offset + configLength)]);
        offset += configLength;

        var count = Next();
        var packets = new List<VideoPacket>(count);
        for (var i = 0; i < count; i++)
        {
            var length = Next();
            packets.Add(VideoPacket.Decode(data.AsSpan(offset, length)));
            offset += length;
        }
        return (config, packets);
    }
}
