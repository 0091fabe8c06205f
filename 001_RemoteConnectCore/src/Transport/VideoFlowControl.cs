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
/// 视频流的背压控制。
///
/// <para>作用在<b>发送侧</b>，靠一条很轻的应用层 ack 返回：确认的是这一帧的 PTS。</para>
///
/// <para>延迟预算：队首积压超过基线 RTT 加 <see cref="QueueAllowance"/> 秒就丢帧，并记为拥塞；
/// 码率每秒至多调整一次。</para>
/// </summary>
public sealed class VideoFlowControl
{
    public const double QueueAllowance = 0.2;
    public const int MinBitrate = 1_500_000;
    public const double KeyframeGrace = 0.6;

    private double? _baseRtt;
    /// <summary>base RTT 只该在一个**合理的窗口**内保留——中继换路、链路切换之后的旧基线会把
    /// 队列判定全部误判成拥塞。10 秒没有更低的样本就认定基线过期，用当前值重立。</summary>
    private double _baseRttMeasuredAt;

    private int _maxBitrate;
    private int _bitrate;
    // 无出站帧被确认超过这么久 → 判定此端已断。
    public const double LostAfter = 2.0;
    /// <summary>上一次调整的时刻。初值取构造时刻（与 <see cref="Now"/> 同一时钟），
    /// 否则还没拿到任何确认就会先调整一次。</summary>
    private double _lastAdjustment;
    private bool _congestedSinceAdjustment;
    private bool _active;

    /// <summary>单调时钟，单位秒。决不能用墙上时钟——它会被 NTP 校时往回打。</summary>
    public static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public VideoFlowControl(int maxBitrate, double? now = null)
    {
        _maxBitrate = maxBitrate;
        _bitrate = maxBitrate;
        // Starting at the construction time keeps the first adjustment at least one second away.
        _lastAdjustment = now ?? Now;
    }

    /// <summary>收到过对端确认才启用；在此之前一切直接放行。</summary>
    public bool IsActive { get { lock (_gate) return _active; } }
    public int CurrentBitrate { get { lock (_gate) return _bitrate; } }

    /// <summary>用户在设置里改了目标码率。不等到下一次调整才生效。
    /// 不扔掉当前码率：它是从最近的拥塞证据带着走的，连接期间学到的东西留着。</summary>
    public void SetMaxBitrate(int value)
    {
        lock (_gate)
        {
            // The ceiling is never allowed below MinBitrate.
            _maxBitrate = Math.Max(MinBitrate, value);
            if (_bitrate > _maxBitrate) _bitrate = _maxBitrate;
            // 尚未启用时直接采用新上限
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

    /// <summary>记录一帧真正发出去了。丢弃的帧绝不能记在这里
    /// ——它永远不会被确认，会把基线拉出去写成"拥塞"。</summary>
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

    /// <summary>收到端侧的确认。返回新的目标码率（调整了才有值）。</summary>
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

    /// <summary>端已断：在飞帧超过最长允许时间仍无确认 → 清空飞行表、按拥塞处理，返回 true 让调用方触发重连。</summary>
    public bool ResetIfStalled(double? now = null)
    {
        var elapsed = now ?? Now;
        lock (_gate)
        {
            // A stall means the oldest unacked frame is more than 2 seconds old; the check does
            // nothing before the first ack.
            if (!_active || _inFlight.Count == 0 || elapsed - _inFlight[0].sentAt <= LostAfter) return false;
            _inFlight.Clear();
            NoteCongestion(elapsed);
            return true;
        }
    }

    /// <summary>该不该发送这一帧。队首已经积压了预算以上的时长 → 这一帧是白送的，丢掉。</summary>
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

    /// <summary>该帧发于最近一个关键帧之后 <see cref="KeyframeGrace"/> 秒内：关键帧体积大，排队久是正常的，
    /// 不计为拥塞。</summary>
    private bool AfterKeyframe(double sentAt) => sentAt >= _lastKeyframe && sentAt - _lastKeyframe < KeyframeGrace;

    private int DeliveryRate(double now)
    {
        _delivered.RemoveAll(d => now - d.at > 2);
        // Bytes delivered in the last 2 seconds × 8 ÷ 2 gives bits per second, e.g. 500,000 bytes
        // → 2,000,000 bit/s.
        return (int)(_delivered.Sum(d => (long)d.bytes) * 8L / 2);
    }

    private void NoteCongestion(double now) { _lastCongestion = now; _congestedSinceAdjustment = true; }

    /// <summary>每秒至多调整一次：期间有拥塞则下调，两秒无拥塞则上调 20%。</summary>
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

/// <summary>端侧 VideoFeedback 的字节格式——一个 u64 的 PTS，大端。</summary>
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
