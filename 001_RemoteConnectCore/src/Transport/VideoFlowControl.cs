/*
 * Paces video sending from per-frame acknowledgements, and encodes those acks as an 8-byte
 * big-endian PTS. DidSend records frames in flight; DidAck measures RTT against the oldest
 * matching send and keeps a minimum-RTT baseline. ShouldSendFrame drops frames when the oldest
 * unacked frame has waited longer than the baseline plus 0.2 s. Congestion is flagged by these
 * checks unless the frame falls in the grace period after a keyframe. AdjustBitrate, called from
 * DidAck, changes the target at most once per second. All state is guarded by _gate.
 */
using System.Diagnostics;

namespace RemoteConnect.Core.Transport;

/// <summary>
/// Back-pressure for the video stream.
///
/// <para>It works on the <b>sending side</b>, driven by a light application-level ack that confirms a frame's PTS.</para>
///
/// <para>Delay budget: when the head of the queue has waited longer than the base RTT plus
/// <see cref="QueueAllowance"/> seconds, frames are dropped and congestion is noted; the bitrate changes at most
/// once a second.</para>
/// </summary>
public sealed class VideoFlowControl
{
    public const double QueueAllowance = 0.2;
    public const int MinBitrate = 1_500_000;
    public const double KeyframeGrace = 0.6;

    private double? _baseRtt;
    /// <summary>The base RTT holds only for a limited time: after the relay route or the link changes, an old baseline
    /// would make every queue check read as congestion. With no lower sample for 10 seconds the baseline counts as
    /// stale and the current sample replaces it.</summary>
    private double _baseRttMeasuredAt;

    private int _maxBitrate;
    private int _bitrate;
    // No sent frame acknowledged for this long means the other end is gone.
    public const double LostAfter = 2.0;
    /// <summary>When the bitrate was last adjusted. It starts at the construction time (on the same clock as
    /// <see cref="Now"/>), or an adjustment would happen before any ack arrived.</summary>
    private double _lastAdjustment;
    private bool _congestedSinceAdjustment;
    private bool _active;

    /// <summary>A monotonic clock in seconds. Never the wall clock: time synchronisation can move it backwards.</summary>
    public static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public VideoFlowControl(int maxBitrate, double? now = null)
    {
        _maxBitrate = maxBitrate;
        _bitrate = maxBitrate;
        // Starting at the construction time keeps the first adjustment at least one second away.
        _lastAdjustment = now ?? Now;
    }

    /// <summary>Active once the other end has acked a frame; until then everything is let through.</summary>
    public bool IsActive { get { lock (_gate) return _active; } }
    public int CurrentBitrate { get { lock (_gate) return _bitrate; } }

    /// <summary>The user changed the target bitrate in the settings; it applies without waiting for the next
    /// adjustment. The current bitrate is kept: it carries the latest congestion evidence, so what the connection
    /// has learnt stays.</summary>
    public void SetMaxBitrate(int value)
    {
        lock (_gate)
        {
            // The ceiling is never allowed below MinBitrate.
            _maxBitrate = Math.Max(MinBitrate, value);
            if (_bitrate > _maxBitrate) _bitrate = _maxBitrate;
            // Until active, the new ceiling is taken as it is.
            if (!_active) _bitrate = _maxBitrate;
        }
    }

    private readonly object _gate = new();
    private readonly List<(ulong pts, double sentAt, int bytes)> _inFlight = new();
    private readonly List<(double at, int bytes)> _delivered = new();
    /// <summary>
    /// NegativeInfinity means no keyframe grace applies before the first keyframe is sent.
    /// </summary>
    private double _lastKeyframe = double.NegativeInfinity;
    /// <summary>
    /// NegativeInfinity lets the first clean adjustment raise the bitrate without waiting two
    /// seconds.
    /// </summary>
    private double _lastCongestion = double.NegativeInfinity;

    /// <summary>Records a frame that was really sent. A dropped frame must never be recorded here:
    /// it would never be acked, and would drag the baseline out into "congestion".</summary>
    public void DidSend(ulong pts, int bytes = 0, bool isKeyframe = false, double? now = null)
    {
        var t = now ?? Now;
        lock (_gate)
        {
            _inFlight.Add((pts, t, bytes));
            // At most the newest 600 sends are kept; older entries are dropped unacknowledged.
            if (_inFlight.Count > 600) _inFlight.RemoveRange(0, _inFlight.Count - 600);
            if (isKeyframe) _lastKeyframe = t;
        }
    }

    /// <summary>An ack from the receiving end. Returns the new target bitrate, or null when it did not change.</summary>
    public int? DidAck(ulong pts, double? now = null)
    {
        var arrivedAt = now ?? Now;
        lock (_gate)
        {
            _active = true;
            var index = _inFlight.FindIndex(f => f.pts == pts);
            if (index < 0)
            {
                // An ack for an unknown PTS still retires every older entry and may still trigger
                // an adjustment.
                _inFlight.RemoveAll(f => f.pts < pts);
                return AdjustBitrate(arrivedAt);
            }

            var sample = _inFlight[index];
            var rtt = arrivedAt - sample.sentAt;
            // Acks are cumulative: the bytes of every frame up to and including the acked one
            // count as delivered now. Only the last 2 seconds, which DeliveryRate reads, are kept.
            _delivered.RemoveAll(d => arrivedAt - d.at > 2);
            _delivered.Add((arrivedAt, _inFlight.Take(index + 1).Sum(f => f.bytes)));
            _inFlight.RemoveRange(0, index + 1);

            // The baseline is replaced by any lower sample, or by the current sample once it is
            // more than 10 seconds old.
            if (_baseRtt == null || rtt < _baseRtt.Value || arrivedAt - _baseRttMeasuredAt > 10)
            {
                _baseRtt = rtt;
                _baseRttMeasuredAt = arrivedAt;
            }

            // Example: with a 0.05 s baseline, an RTT above 0.25 s is counted as congestion.
            if (rtt > (_baseRtt ?? rtt) + QueueAllowance && !AfterKeyframe(sample.sentAt))
                NoteCongestion(arrivedAt);

            return AdjustBitrate(arrivedAt);
        }
    }

    /// <summary>The other end is gone when a frame in flight has gone unacked past <see cref="LostAfter"/>: the
    /// in-flight list is cleared, congestion is noted, and true tells the caller to start over.</summary>
    public bool ResetIfStalled(double? now = null)
    {
        var t = now ?? Now;
        lock (_gate)
        {
            // A stall means the oldest unacked frame is more than 2 seconds old; the check does
            // nothing before the first ack.
            if (!_active || _inFlight.Count == 0 || t - _inFlight[0].sentAt <= LostAfter) return false;
            _inFlight.Clear();
            NoteCongestion(t);
            return true;
        }
    }

    /// <summary>Whether to send this frame. When the head of the queue has waited past the budget, sending it would
    /// be wasted, so it is dropped.</summary>
    public bool ShouldSendFrame(double? now = null)
    {
        var t = now ?? Now;
        lock (_gate)
        {
            if (!_active || _inFlight.Count == 0) return true;
            // Before any RTT sample the baseline defaults to 0.1 s, so a head frame older than 0.3
            // s causes a drop.
            if (t - _inFlight[0].sentAt > (_baseRtt ?? 0.1) + QueueAllowance)
            {
                if (!AfterKeyframe(_inFlight[0].sentAt)) NoteCongestion(t);
                return false;
            }
            return true;
        }
    }

    /// <summary>The frame was sent within <see cref="KeyframeGrace"/> seconds of the latest keyframe: keyframes are
    /// large and a long wait behind one is normal, so it does not count as congestion.</summary>
    private bool AfterKeyframe(double sentAt) => sentAt >= _lastKeyframe && sentAt - _lastKeyframe < KeyframeGrace;

    private int DeliveryRate(double now)
    {
        _delivered.RemoveAll(d => now - d.at > 2);
        // Bytes delivered in the last 2 seconds × 8 ÷ 2 gives bits per second, e.g. 500,000 bytes
        // → 2,000,000 bit/s.
        return (int)(_delivered.Sum(d => (long)d.bytes) * 8L / 2);
    }

    private void NoteCongestion(double now) { _lastCongestion = now; _congestedSinceAdjustment = true; }

    /// <summary>Adjusts at most once a second: down after congestion, up 20% after two seconds without any.</summary>
    private int? AdjustBitrate(double now)
    {
        // Returns early within a second of the last adjustment and leaves the congestion flag set
        // for the next adjustment.
        if (now - _lastAdjustment < 1) return null;
        _lastAdjustment = now;

        var before = _bitrate;
        if (_congestedSinceAdjustment)
        {
            // A cut is at most 30%: at 10 Mbit/s with 6 Mbit/s delivered, min(10M, 5.4M) = 5.4M
            // loses to 7M; with 10 Mbit/s delivered, 9M wins.
            _bitrate = Math.Max(MinBitrate, Math.Max((int)(_bitrate * 0.7), Math.Min(_bitrate, (int)(DeliveryRate(now) * 0.9))));
        }
        else if (now - _lastCongestion >= 2)
        {
            // Example: 5,000,000 rises to 6,000,000, capped at _maxBitrate.
            _bitrate = Math.Min(_maxBitrate, (int)(_bitrate * 1.2));
        }
        _congestedSinceAdjustment = false;
        // Null when nothing changed, e.g. an increase while already at the ceiling.
        return _bitrate == before ? null : _bitrate;
    }
}

/// <summary>The byte form of a video ack: the frame's PTS as a big-endian u64.</summary>
public static class VideoAck
{
    public static byte[] Encode(ulong pts)
    {
        var w = new Protocol.BigEndianWriter();
        w.UInt64(pts);
        return w.ToArray();
    }

    /// <summary>
    /// Reads exactly one 8-byte big-endian value from the start of the span.
    /// </summary>
    public static ulong Decode(ReadOnlySpan<byte> data) => new Protocol.BigEndianReader(data).UInt64();
}
