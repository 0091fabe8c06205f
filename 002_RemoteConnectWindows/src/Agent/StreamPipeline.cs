/*
 * Capture, encode and send for one display at a time. Start (re)starts a capture thread for the
 * requested display: it follows the input desktop, captures through DXGI (or GDI when duplication
 * can't be had), scales and converts each picture to NV12 and feeds the H.264 encoder at up to the
 * requested frame rate. Each encoded access unit becomes a VideoPacket; a new SPS/PPS first goes
 * out as a VideoConfigMessage. VideoFlowControl, fed by the viewer's acks, drops frames and moves
 * the bitrate when the link is congested. Unless the viewer hides it, the pointer is drawn into each
 * picture before it is converted.
 */
using System.Diagnostics;
using RemoteConnect.Core.Media;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Ipc;

namespace RemoteConnect.Windows.Agent;

internal sealed class StreamPipeline(
    Action<VideoConfigMessage> config,
    Action<VideoPacket> packet,
    Action<AgentStatus> status,
    Action<MonitorInfo> monitorSelected) : IDisposable
{
    private Thread? _thread;
    private volatile bool _stopping;
    private volatile bool _keyframeWanted;
    private VideoFlowControl? _flow;
    private H264Encoder? _encoder;

    public void Start(AgentStart start)
    {
        Stop();
        _stopping = false;
        _thread = new Thread(() => Run(start)) { IsBackground = true, Name = "capture" };
        _thread.Start();
    }

    public void Stop()
    {
        _stopping = true;
        _thread?.Join();
        _thread = null;
    }

    public void RequestKeyframe() => _keyframeWanted = true;

    public void VideoAcked(ulong pts)
    {
        if (_flow?.DidAck(pts) is { } bitrate) _encoder?.SetBitrate(bitrate);
    }

    public void Dispose() => Stop();

    private void Run(AgentStart start)
    {
        string captureName = "", encoderName = "";
        using var desktop = new DesktopTracker();
        try
        {
            desktop.Sync();
            var monitors = Monitors.Enumerate();
            var monitor = monitors.FirstOrDefault(m => m.Id == start.DisplayId)
                ?? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault()
                ?? throw new InvalidOperationException("no display to capture");
            monitorSelected(monitor);
            var (width, height) = FrameConverter.TargetSize(monitor.Width, monitor.Height, start.MaxLongEdge);
            var fps = Math.Clamp(start.MaxFrameRate, 1, 60);
            _flow = new VideoFlowControl(start.Bitrate);
            using var encoder = _encoder = H264Encoder.Create(width, height, fps, start.Bitrate);
            encoderName = encoder.Name;
            byte[]? sps = null, pps = null;
            encoder.Output += (annexB, timeHns) =>
            {
                var unit = AnnexB.ToAvcc(annexB);
                if (unit.Sps is not null && unit.Pps is not null
                    && (sps is null || !unit.Sps.AsSpan().SequenceEqual(sps) || !unit.Pps.AsSpan().SequenceEqual(pps)))
                {
                    (sps, pps) = (unit.Sps, unit.Pps);
                    config(new VideoConfigMessage
                    {
                        Codec = "h264", PixelWidth = width, PixelHeight = height, NalUnitHeaderLength = 4,
                        ParameterSets = [sps, pps], AcksFrames = true,
                    });
                }
                if (sps is null || unit.Avcc.Length == 0) return;
                var pts = (ulong)Math.Max(0, timeHns / 10);
                _flow.DidSend(pts, unit.Avcc.Length, unit.IsKeyframe);
                packet(new VideoPacket { PresentationTimeMicros = pts, IsKeyframe = unit.IsKeyframe, SampleData = unit.Avcc });
            };

            var capturer = OpenCapturer(monitor);
            captureName = capturer.Name;
            status(new AgentStatus(captureName, encoderName, desktop.CurrentName, ""));
            using var surface = new FrameSurface(monitor.Width, monitor.Height);
            var nv12 = new byte[FrameConverter.Nv12Size(width, height)];
            var clock = Stopwatch.StartNew();
            var frameInterval = TimeSpan.FromSeconds(1.0 / fps);
            var next = TimeSpan.Zero;
            var haveFrame = false;
            try
            {
                while (!_stopping)
                {
                    if (desktop.Sync())
                    {
                        // The input desktop changed (lock screen, UAC): duplication must be made anew.
                        capturer.Dispose();
                        capturer = OpenCapturer(monitor);
                        status(new AgentStatus(capturer.Name, encoderName, desktop.CurrentName, ""));
                    }
                    var result = capturer.Capture(surface, timeoutMs: 50);
                    if (result == CaptureResult.Lost)
                    {
                        capturer.Dispose();
                        capturer = OpenCapturer(monitor);
                        continue;
                    }
                    if (result == CaptureResult.Frame) haveFrame = true;
                    // An idle screen still sends a picture now and then, so a viewer that joins sees one.
                    if (!haveFrame || clock.Elapsed < next) continue;
                    next = clock.Elapsed + frameInterval;
                    if (_flow.ResetIfStalled()) _keyframeWanted = true;
                    if (!_flow.ShouldSendFrame()) continue;
                    if (_keyframeWanted)
                    {
                        _keyframeWanted = false;
                        encoder.ForceKeyframe();
                    }
                    FrameConverter.BgraToNv12(start.HideCursor ? surface.Pixels : surface.WithCursor(monitor.Left, monitor.Top),
                        surface.Width, surface.Height, surface.Stride, nv12, width, height);
                    encoder.Encode(nv12, clock.Elapsed.Ticks);
                }
            }
            finally { capturer.Dispose(); }
        }
        catch (Exception e)
        {
            Log.Error("streaming failed", e);
            status(new AgentStatus(captureName, encoderName, desktop.CurrentName, e.Message));
        }
        finally { _encoder = null; }
    }

    /// <summary>Desktop duplication where it works, else GDI.</summary>
    private static IScreenCapturer OpenCapturer(MonitorInfo monitor)
    {
        try { return new DxgiCapturer(monitor); }
        catch (Exception e)
        {
            Log.Warn("DXGI capture unavailable, using GDI: " + e.Message);
            return new GdiCapturer(monitor);
        }
    }
}
