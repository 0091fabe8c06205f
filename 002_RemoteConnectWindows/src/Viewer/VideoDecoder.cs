/*
 * Decodes H.264 or HEVC packets into BGRA pictures on one background thread, fed through a
 * lock-guarded queue. Configure and Decode are called from other threads and only touch state
 * under _gate; the thread picks up a pending configuration, then drains the queue one packet at a
 * time into the nested Decoder, which wraps a Media Foundation transform. Decoded output travels
 * back through OnOutput to the FrameDecoded event, with BGRA buffers rented from a small pool the
 * window refills through Recycle. Broken input, a full backlog, repeated decode errors and stalls
 * all fall back to clearing the queue and waiting for a keyframe, with keyframe requests
 * rate-limited through one shared timestamp.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RemoteConnect.Core.Media;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Windows.Infrastructure;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace RemoteConnect.Windows.Viewer;

/// <summary>
/// Turns H.264 or HEVC back into picture, on a thread of its own.
///
/// Decoders are MFTs, enumerated and walked down the list until one opens. Low latency is
/// asked for on the attributes interface and, where the transform has one, on ICodecAPI as well.
///
/// The decoder is asked for NV12. The picture is cropped to the display aperture the output
/// type declares; when none is offered, the stream header's size crops the coded frame's
/// padding off. The visible part is converted to BGRA for the window.
///
/// A stream that changes resolution mid-flight is picked up when the decoder reports the new
/// type from ProcessOutput, and the output format is read again.
/// </summary>
internal sealed partial class VideoDecoder : IDisposable
{
    /// <summary>What to show instead of a picture when no HEVC decoder opens.</summary>
    public const string HevcUnavailableMessage =
        "This PC can't decode HEVC video. Install Microsoft's \"HEVC Video Extensions\" from the Microsoft Store.";

    /// <summary>What to show instead of a picture when no H.264 decoder opens.</summary>
    public const string H264UnavailableMessage =
        "This PC has no H.264 video decoder. On Windows \"N\" editions, install the Media Feature Pack.";

    /// <summary>
    /// Packets queued past this many without a keyframe are dropped wholesale and a keyframe is
    /// requested instead.
    /// </summary>
    private const int MaxBacklog = 15;
    // Keyframe requests back off once a second: a decoder with a persistent fault - the surface
    // is gone or the stream won't decode - would otherwise ask on every packet and the host
    // would answer with the full keyframe pipeline on every frame.
    private const long KeyframeIntervalMs = 1000;
    /// <summary>
    /// Input running this many milliseconds ahead of the last output counts as a stall in
    /// CheckStall.
    /// </summary>
    private const long StallMs = 1500;
    /// <summary>
    /// Back-to-back decode exceptions tolerated before Fail; any output from the decoder resets the
    /// count to zero.
    /// </summary>
    private const int MaxConsecutiveErrors = 5;

    /// <summary>
    /// Guards the queue, the config hand-over and every flag below down to _disposed; the
    /// decoder-side fields further down are touched only by the decode thread.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<VideoPacket> _queue = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _thread;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    // Decoded buffers are handed over to the window, which recycles them back. Recently read
    // pictures can still be on their way to the GPU, so the pool is allowed a little slack.
    private readonly ConcurrentQueue<byte[]> _pool = new();
    /// <summary>
    /// Byte length of the BGRA buffers the pool currently holds; written by Rent on the decode
    /// thread and read by Recycle on the window's thread, hence the Volatile accesses.
    /// </summary>
    private int _poolLength;

    /// <summary>
    /// The latest configuration asked for, handed to the thread when _configChanged is set; _active
    /// is the copy the thread is decoding with.
    /// </summary>
    private VideoConfigMessage? _config;
    private bool _configChanged;
    private bool _waitingForKeyframe = true;
    /// <summary>
    /// Starting one interval in the past lets the very first request through: with the clock near
    /// 0, 0 - (-1000) = 1000 is not below the interval.
    /// </summary>
    private long _lastKeyframeRequest = -KeyframeIntervalMs;
    private bool _failed;
    private bool _busy;
    private bool _disposed;

    /// <summary>
    /// These five are owned by the decode thread and read without the lock.
    /// </summary>
    private Decoder? _decoder;
    private VideoConfigMessage? _active;
    private long _lastInput;
    private long _lastOutput;
    private int _errors;

    public event Action<DecodedFrame>? FrameDecoded;
    public event Action? NeedsKeyframe;
    public event Action<string>? Failed;

    /// <summary>The MFT that is decoding, for the title bar.</summary>
    public string? DecoderName { get; private set; }

    /// <summary>
    /// Whether the decoder is actually one-in-one-out. Set as soon as a low-latency switch was
    /// accepted; a codec that refused simply stays unmarked rather than guessed at.
    /// </summary>
    public bool IsLowLatency { get; private set; }

    public VideoDecoder()
    {
        // A background thread won't keep the process alive if Dispose is never reached.
        _thread = new Thread(Run) { IsBackground = true, Name = "video-decode" };
        // The transforms are created and fed on this thread, which runs in the multithreaded
        // apartment rather than inheriting anything from the window's thread.
        if (OperatingSystem.IsWindows())
            _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    /// <summary>
    /// Drops everything queued under the old configuration and clears a previous failure, so a
    /// failed session can be restarted by configuring again.
    /// </summary>
    public void Configure(VideoConfigMessage config)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _config = config;
            _configChanged = true;
            _failed = false;
            _queue.Clear();
            _waitingForKeyframe = true;
        }
        _wake.Set();
    }

    /// <summary>
    /// The outcome is decided under the lock, but the wake-up and the keyframe request happen after
    /// it is released so handlers never run while _gate is held.
    /// </summary>
    public void Decode(VideoPacket packet)
    {
        // Never let the backlog grow without bound behind a broken decoder; resync instead.
        var ask = false;
        var wake = false;
        lock (_gate)
        {
            if (_disposed || _config is null || _failed) return;

            // Delta frames that arrive while waiting for a keyframe are dropped; each may still
            // ask, limited to once a second.
            if (_waitingForKeyframe && !packet.IsKeyframe)
            {
                ask = ShouldAskLocked();
            }
            else if (packet.IsKeyframe)
            {
                // A keyframe supersedes everything still queued, so the backlog is thrown away and
                // decoding restarts from it.
                _waitingForKeyframe = false;
                _queue.Clear();
                _queue.Enqueue(packet);
                wake = true;
            }
            else if (_queue.Count >= MaxBacklog)
            {
                _queue.Clear();
                _waitingForKeyframe = true;
                ask = ShouldAskLocked();
            }
            else
            {
                _queue.Enqueue(packet);
                wake = true;
            }
        }
        if (wake) _wake.Set();
        if (ask) RaiseNeedsKeyframe();
    }

    /// <summary>Gives a displayed picture's buffer back to the decoder; ignored if it isn't ours.</summary>
    public void Recycle(DecodedFrame frame)
    {
        // Only buffers of the current picture size are kept, and at most four of them; anything
        // else is left to the garbage collector.
        if (frame.Bgra.Length == Volatile.Read(ref _poolLength) && _pool.Count < 4)
            _pool.Enqueue(frame.Bgra);
    }

    /// <summary>Whether the thread has nothing queued, nothing in flight and no reconfiguration pending.</summary>
    internal bool IsIdle
    {
        // _busy covers the packet the thread has dequeued but not finished, so an empty queue
        // alone doesn't read as idle.
        get { lock (_gate) return _queue.Count == 0 && !_busy && !_configChanged; }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns here without waking or joining again.
            if (_disposed) return;
            _disposed = true;
            _queue.Clear();
        }
        _wake.Set();
        // The thread may be the one calling Dispose (a reconfiguration that cannot be carried over).
        if (!ReferenceEquals(Thread.CurrentThread, _thread))
            _thread.Join(2_000);
    }

    // ---- keyframe requests -------------------------------------------------------

    private long Now => _clock.ElapsedMilliseconds;

    /// <summary>
    /// Must be called with _gate held; it both decides and records the request time, so a caller
    /// that gets true is expected to raise the event.
    /// </summary>
    private bool ShouldAskLocked(bool force = false)
    {
        var now = Now;
        // With force, the interval is ignored but the timestamp is still updated, which also
        // pushes back the next unforced request.
        if (!force && now - _lastKeyframeRequest < KeyframeIntervalMs) return false;
        _lastKeyframeRequest = now;
        return true;
    }

    private void AskForKeyframe(bool force = false)
    {
        bool ask;
        // The check runs under the lock and the event is raised outside it, the same split Decode
        // uses.
        lock (_gate) ask = ShouldAskLocked(force);
        if (ask) RaiseNeedsKeyframe();
    }

    private void RaiseNeedsKeyframe()
    {
        // A throwing handler is logged and swallowed so it can't take down the decode thread.
        try { NeedsKeyframe?.Invoke(); }
        catch (Exception ex) { Log.Error("NeedsKeyframe handler failed", ex); }
    }

    // ---- the thread --------------------------------------------------------------

    private void Run()
    {
        // Anything that escapes the loop ends decoding for good: the session is failed and the
        // decoder released on this thread.
        try
        {
            Agent.H264Encoder.EnsureStarted();

            while (true)
            {
                VideoConfigMessage? config = null;
                lock (_gate)
                {
                    if (_disposed) break;
                    // The flag is cleared as the config is taken, so a Configure arriving during
                    // Apply sets it again and is applied on the next pass.
                    if (_configChanged) { config = _config; _configChanged = false; }
                }
                if (config is not null)
                    Apply(config);

                // The queue is drained completely before the thread sleeps; TryTake stops early
                // when a new configuration arrives.
                while (TryTake(out var packet, out var morePending))
                {
                    // A picture that is about to be superseded by the next packet is decoded but not converted.
                    try { DecodeOne(packet, !morePending); }
                    finally { lock (_gate) _busy = false; }
                }

                // Runs after every wake-up or timeout, so a stall is noticed even when no packets
                // are arriving.
                CheckStall();
                // The quarter-second timeout keeps the loop and CheckStall ticking without a
                // signal.
                _wake.WaitOne(250);
            }
        }
        catch (Exception ex)
        {
            Log.Error("video decoder thread failed", ex);
            Fail("Video decoding stopped: " + ex.Message);
        }
        finally
        {
            // The transform is released on the thread that created and fed it.
            _decoder?.Dispose();
            _decoder = null;
        }
    }

    private bool TryTake(out VideoPacket packet, out bool more)
    {
        lock (_gate)
        {
            // Pending packets belong to the config they were queued under. Leave the backlog
            // unread rather than handing them to the new decoder.
            if (_disposed || _configChanged || _queue.Count == 0)
            {
                // The caller must not use packet when false is returned.
                packet = null!;
                more = false;
                return false;
            }
            packet = _queue.Dequeue();
            // Whether another packet is waiting decides whether this one's picture is converted at
            // all.
            more = _queue.Count > 0;
            _busy = true;
            return true;
        }
    }

    /// <summary>
    /// Either flushes and keeps the running decoder or builds a new one; the error count only
    /// restarts on a new decoder.
    /// </summary>
    private void Apply(VideoConfigMessage config)
    {
        // The same stream: Flush() discards whatever the decoder is still holding and keeps it configured.
        if (_decoder is not null && _active is not null && SameStream(_active, config))
        {
            // The new message is adopted even though it describes the same stream, so later
            // decodes read its fields.
            _active = config;
            try
            {
                _decoder.Flush();
                return;
            }
            catch (Exception ex)
            {
                // A picture still parked in the decoder would surface as the first frame of the
                // new stream, so the decoder is recreated.
                Log.Warn("flush failed, recreating the decoder: " + ex.Message);
            }
        }

        // Reached for a changed stream, a failed flush, or no decoder at all.
        _decoder?.Dispose();
        _decoder = null;
        _active = config;
        _errors = 0;

        // On failure _decoder stays null, DecodeOne then ignores packets, and Fail has already
        // marked the session failed.
        if (!TryCreateDecoder(config)) return;
        // Both timestamps start equal so CheckStall sees no gap until input is actually fed.
        _lastInput = _lastOutput = Now;
    }

    private bool TryCreateDecoder(VideoConfigMessage config)
    {
        try
        {
            // Walks the registered decoders and throws if none opens.
            _decoder = Decoder.Create(config);
            // Converted pictures are written into buffers from this class's pool rather than fresh
            // arrays.
            _decoder.Allocate = Rent;
            DecoderName = _decoder.Name;
            IsLowLatency = _decoder.LowLatency;
            Log.Info($"viewer decoder: {_decoder.Name} for {config.Codec} {config.PixelWidth}×{config.PixelHeight}, low latency {(_decoder.LowLatency ? "on" : "off")}");
            return true;
        }
        catch (DecoderUnavailableException ex)
        {
            Log.Warn("no decoder for " + config.Codec + ": " + ex.Details);
            // The exception message is meant for the user; Details goes only to the log.
            Fail(ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("creating the " + config.Codec + " decoder failed", ex);
            // The session shows its message, the thread stays up and the next Configure tries again.
            Fail("The video decoder couldn't start: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Whether a new configuration describes the same stream, so the running decoder can be
    /// flushed instead of created again.
    /// </summary>
    private static bool SameStream(VideoConfigMessage a, VideoConfigMessage b) =>
        a.Codec == b.Codec && a.PixelWidth == b.PixelWidth && a.PixelHeight == b.PixelHeight &&
        a.NalUnitHeaderLength == b.NalUnitHeaderLength && a.ParameterSets.Count == b.ParameterSets.Count &&
        a.ParameterSets.Zip(b.ParameterSets).All(p => p.First.AsSpan().SequenceEqual(p.Second));

    private void DecodeOne(VideoPacket packet, bool convert)
    {
        // Local copies, because a failure below replaces _decoder while this call still needs the
        // old one.
        var decoder = _decoder;
        var config = _active;
        if (decoder is null || config is null) return;
        try
        {
            decoder.Decode(packet, config, convert, OnOutput);
            // Only a call that returned normally moves the input clock that CheckStall compares.
            _lastInput = Now;
        }
        catch (Exception ex)
        {
            _errors++;
            Log.Warn($"decode failed ({_errors} in a row): {ex.Message}");
            // On the fifth consecutive failure the session is failed instead of recreating the
            // decoder again.
            if (_errors >= MaxConsecutiveErrors)
            {
                Fail("Video decoding keeps failing: " + ex.Message);
                return;
            }
            // Recreate and resync on the next keyframe; the request bypasses the back-off.
            decoder.Dispose();
            _decoder = null;
            // Packets queued after the bad one depend on it, so they are dropped and decoding
            // waits for a keyframe.
            lock (_gate)
            {
                _queue.Clear();
                _waitingForKeyframe = true;
            }
            if (TryCreateDecoder(config))
                AskForKeyframe(force: true);
        }
    }

    /// <summary>
    /// Called from inside Decoder.Drain for every picture the transform produces, converted or not.
    /// </summary>
    private void OnOutput(DecodedFrame frame)
    {
        _lastOutput = Now;
        // Any output, even an unconverted one, proves the decoder works and clears the error
        // streak.
        _errors = 0;
        if (frame is null) return; // a picture left unconverted because more packets were waiting
        try { FrameDecoded?.Invoke(frame); }
        catch (Exception ex) { Log.Error("FrameDecoded handler failed", ex); }
    }

    /// <summary>Fed input but produced nothing: flush, resync on the next keyframe.</summary>
    private void CheckStall()
    {
        if (_decoder is null) return;
        bool waiting;
        long lastRequest;
        lock (_gate)
        {
            // Copied under the lock so the test below works from one consistent snapshot.
            waiting = _waitingForKeyframe;
            lastRequest = _lastKeyframeRequest;
        }
        var now = Now;
        // A stall is input that has gone on for more than 1.5 s past the last output, while no
        // keyframe is awaited and none was asked for within the last second.
        if (waiting || _lastInput - _lastOutput <= StallMs || now - lastRequest <= KeyframeIntervalMs) return;

        Log.Warn("decoder stalled; flushing and asking for a keyframe");
        // A failed flush is only logged; the resync goes ahead regardless.
        try { _decoder.Flush(); }
        catch (Exception ex) { Log.Warn("flush failed: " + ex.Message); }
        lock (_gate)
        {
            _queue.Clear();
            _waitingForKeyframe = true;
        }
        // Moving the output clock forward keeps the same gap from being reported again on the next
        // tick.
        _lastOutput = now;
        AskForKeyframe();
    }

    /// <summary>
    /// Reports once: _failed stays set until Configure clears it, and while it is set Decode drops
    /// every packet.
    /// </summary>
    private void Fail(string message)
    {
        lock (_gate)
        {
            if (_failed) return;
            _failed = true;
            _queue.Clear();
        }
        // Called on the decode thread, which owns _decoder.
        _decoder?.Dispose();
        _decoder = null;
        try { Failed?.Invoke(message); }
        catch (Exception ex) { Log.Error("Failed handler failed", ex); }
    }

    /// <summary>
    /// Supplied to the decoder as its allocator, so it runs on the decode thread for each converted
    /// picture.
    /// </summary>
    private byte[] Rent(int length)
    {
        // A new size, such as a resolution change, empties the pool; buffers of the old size that
        // come back later fail Recycle's length check.
        if (Volatile.Read(ref _poolLength) != length)
        {
            Volatile.Write(ref _poolLength, length);
            _pool.Clear();
        }
        // The length test also covers a buffer enqueued by Recycle just as the size changed.
        return _pool.TryDequeue(out var buffer) && buffer.Length == length
            ? buffer
            : GC.AllocateUninitializedArray<byte>(length);
    }

    // ---- the decoder MFT ----------------------------------------------------------
    //
    // Input samples are Annex-B, output is NV12 read back through the sample's buffer and
    // converted to BGRA. Low latency is set through the attributes and through ICodecAPI.

    /// <summary>No decoder for the codec is registered, or none of the registered ones would open.</summary>
    private sealed class DecoderUnavailableException(string message, string details) : Exception(message)
    {
        /// <summary>
        /// The decoder names and their errors, joined for the log.
        /// </summary>
        public string Details { get; } = details;
    }

    private sealed unsafe partial class Decoder : IDisposable
    {
        private const ushort VariantBool = 11;
        private const uint InterlaceProgressive = 2; // MFVideoInterlace_Progressive
        /// <summary>
        /// Tested against the output stream info flags to decide who allocates output samples.
        /// </summary>
        private const int ProvidesSamples = 0x100;
        private const int CanProvideSamples = 0x200;
        /// <summary>
        /// Compared with the output type's YUV matrix attribute; any other value, including none at
        /// all, selects BT.601.
        /// </summary>
        private const uint MatrixBt709 = 1;   // MFVideoTransferMatrix_BT709 for the declared HD matrix
        private const uint NominalRangeFull = 1;

        public string Name { get; }
        public bool LowLatency { get; }
        /// <summary>
        /// Replaced by the outer class's Rent right after creation; this default just allocates.
        /// </summary>
        public Func<int, byte[]> Allocate { get; set; } = size => GC.AllocateUninitializedArray<byte>(size);

        [StructLayout(LayoutKind.Explicit, Size = 24)]
        private struct Variant
        {
            // vt at 0, then three reserved ushorts, then the union; __int64 lands on offset 8
            // and the struct is 24 bytes on both bitnesses.
            [FieldOffset(0)]  public ushort Type;
            [FieldOffset(8)]  public short Bool;
        }

        private static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        private static readonly Guid CodecApiInterface = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");

        /// <summary>ICodecAPI::SetValue (vtable slot 9) of the low-latency mode with a VT_BOOL true.</summary>
        private bool SetLowLatencyThroughCodecApi()
        {
            if (_transform.QueryInterface(CodecApiInterface, out nint codecApi).Failure) return false;
            try
            {
                var api = LowLatencyMode;
                var variant = new Variant { Type = VariantBool, Bool = -1 };
                var setValue = (delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)(*(nint**)codecApi)[9];
                return setValue(codecApi, &api, &variant) >= 0;
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, uint>)(*(nint**)codecApi)[2])(codecApi); }
        }

        private readonly IMFTransform _transform;
        /// <summary>
        /// The stream header's size, used to crop padding when the output type declares no
        /// aperture.
        /// </summary>
        private readonly int _configWidth;
        private readonly int _configHeight;

        // When the transform provides its own samples, ProcessOutput allocates them. Otherwise
        // we allocate one sample per output format, and the MFT writes into it.
        private bool _providesSamples;
        /// <summary>
        /// Size of the sample this class allocates, used only when the transform doesn't provide
        /// its own.
        /// </summary>
        private int _outputBufferSize;
        /// <summary>
        /// Kept across Drain calls and dropped whenever the output format is read again, so the
        /// next Drain allocates one of the new size.
        /// </summary>
        private IMFSample? _outputSample;

        // NV12 in the buffer's own layout: `_stride` is the row pitch (chroma starts at
        // stride * planeHeight). The picture is what the display rectangle says it is.
        private int _planeHeight;
        private int _stride;
        /// <summary>
        /// The visible rectangle inside the coded NV12 frame, in pixels.
        /// </summary>
        private int _left, _top, _width, _height;
        private YuvMatrix _matrix;
        private bool _fullRange;

        /// <summary>
        /// Any exception here sends Create on to the next candidate, which disposes this transform.
        /// </summary>
        private Decoder(IMFTransform transform, string name, VideoConfigMessage config, Guid subtype)
        {
            _transform = transform;
            Name = name;
            _configWidth = config.PixelWidth;
            _configHeight = config.PixelHeight;

            // A transform that refuses the attribute may still take low latency through ICodecAPI.
            try
            {
                _transform.Attributes.Set(LowLatencyMode, 1u);
                LowLatency = true;
            }
            catch (SharpGenException) { }
            // Either route succeeding marks the decoder low latency.
            LowLatency |= SetLowLatencyThroughCodecApi();

            using (var inputType = MediaFactory.MFCreateMediaType())
            {
                inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                inputType.Set(MediaTypeAttributeKeys.Subtype, subtype);
                // A zero or negative size leaves the frame size off the input type.
                if (config.PixelWidth > 0 && config.PixelHeight > 0)
                    inputType.Set(MediaTypeAttributeKeys.FrameSize,
                        MediaFactory.PackSize((uint)config.PixelWidth, (uint)config.PixelHeight));
                // H.264 and HEVC both arrive as whole progressive frames.
                inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)InterlaceProgressive);
                // The input type goes in first, since the output types a decoder offers depend on
                // it.
                _transform.SetInputType(0, inputType, 0);
            }

            SelectOutputType();

            // Streaming is started only once both types are set.
            _transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
            _transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
        }

        /// <summary>
        /// Tries the MFTs on offer for the codec in the order Media Foundation sorts them, and
        /// walks down the list until one opens. Opening is what decides: a codec can be
        /// registered and still refuse the configuration.
        /// </summary>
        public static Decoder Create(VideoConfigMessage config)
        {
            // Any codec string other than hevc, in any case, is decoded as H.264.
            var hevc = string.Equals(config.Codec, "hevc", StringComparison.OrdinalIgnoreCase);
            var subtype = hevc ? VideoFormatGuids.Hevc : VideoFormatGuids.H264;
            var unavailable = hevc ? HevcUnavailableMessage : H264UnavailableMessage;

            var failures = new List<string>();
            // A failed enumeration yields null and is handled like an empty list.
            using var candidates = Enumerate(subtype);
            if (candidates is not null)
            {
                foreach (var activate in candidates)
                {
                    var name = FriendlyName(activate, hevc);
                    IMFTransform? transform = null;
                    try
                    {
                        transform = activate.ActivateObject<IMFTransform>();
                        // The first candidate whose activation and construction both succeed is
                        // returned; the rest of the collection is released by the using.
                        return new Decoder(transform, name, config, subtype);
                    }
                    catch (Exception ex)
                    {
                        // A transform that activated but failed to configure is released before
                        // the next candidate is tried.
                        transform?.Dispose();
                        failures.Add(name + ": " + ex.Message);
                    }
                }
            }
            throw new DecoderUnavailableException(unavailable,
                failures.Count == 0 ? "no decoder MFT registered" : string.Join("; ", failures));
        }

        private static IMFActivateCollection? Enumerate(Guid subtype)
        {
            // Synchronous, locally registered decoders, sorted by Media Foundation.
            var criteria = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = subtype };
            var flags = EnumFlag.SyncMft | EnumFlag.LocalMft | EnumFlag.SortAndFilter;
            try
            {
                return MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoDecoder, (uint)flags, criteria, null);
            }
            catch (SharpGenException ex)
            {
                Log.Warn("MFTEnumEx(decoders) failed: " + ex.Message);
                return null;
            }
        }

        private static string FriendlyName(IMFActivate activate, bool hevc)
        {
            var fallback = hevc ? "HEVC decoder" : "H.264 decoder";
            // Used for logging and the title bar; a missing or unreadable name falls back to a
            // generic label.
            try { return activate.GetAllocatedString(TransformAttributeKeys.MftFriendlyNameAttribute) ?? fallback; }
            catch (SharpGenException) { return fallback; }
        }

        private void SelectOutputType()
        {
            // Enumerates output types by index until the transform reports none left; the first
            // NV12 entry is taken.
            for (var index = 0;; index++)
            {
                IMFMediaType available;
                try { available = _transform.GetOutputAvailableType(0, index); }
                catch (SharpGenException ex) when (ex.ResultCode == ResultCode.NoMoreTypes) { break; }

                using (available)
                {
                    if (available.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12)
                        continue;
                    _transform.SetOutputType(0, available, 0);
                }
                // Also runs after a stream change, so the new size, stride and crop replace the
                // old ones.
                ReadOutputFormat();
                return;
            }
            throw new InvalidOperationException("the decoder offers no NV12 output");
        }

        /// <summary>
        /// Reads the negotiated type back rather than trusting the selection: the frame size,
        /// the stride and the aperture are what the transform settled on.
        /// </summary>
        private void ReadOutputFormat()
        {
            using var type = _transform.GetOutputCurrentType(0);
            MediaFactory.UnpackSize(type.GetUInt64(MediaTypeAttributeKeys.FrameSize), out var width, out var height);
            var coded = (int)width;
            _planeHeight = (int)height;
            var reportedStride = (int)MediaFactory.MFGetAttributeUInt32(type, MediaTypeAttributeKeys.DefaultStride, (uint)coded);
            // A reported stride below the coded width, a negative one included, is replaced by the
            // coded width.
            _stride = reportedStride < coded ? coded : reportedStride;

            _left = 0;
            _top = 0;
            _width = coded;
            _height = _planeHeight;
            if (TryAperture(type, MediaTypeAttributeKeys.MinimumDisplayAperture, coded, _planeHeight, out var area) ||
                TryAperture(type, MediaTypeAttributeKeys.GeometricAperture, coded, _planeHeight, out area))
            {
                // The offsets are made even, so presenting never starts inside a chroma block.
                (_left, _top, _width, _height) = area;
            }
            else if (_configWidth > 0 && _configHeight > 0)
            {
                // Without an aperture, the stream header's size crops the block padding off the
                // coded frame.
                _width = Math.Min(_configWidth, coded);
                // Example: a coded frame of 1920×1088 with a 1920×1080 header shows 1920×1080,
                // dropping the eight padding rows.
                _height = Math.Min(_configHeight, _planeHeight);
            }

            // A missing attribute reads as 0 here, which means BT.601 and limited range.
            _matrix = MediaFactory.MFGetAttributeUInt32(type, MediaTypeAttributeKeys.YuvMatrix, 0) == MatrixBt709
                ? YuvMatrix.Bt709 : YuvMatrix.Bt601;
            _fullRange = MediaFactory.MFGetAttributeUInt32(type, MediaTypeAttributeKeys.VideoNominalRange, 0) == NominalRangeFull;

            var info = _transform.GetOutputStreamInfo(0);
            // Either flag means the transform hands back its own samples, so no output sample is
            // allocated.
            _providesSamples = (info.Flags & (ProvidesSamples | CanProvideSamples)) != 0;
            // Example: with no size reported, stride 1920 and 1088 plane rows give 1920 × 1088 × 3
            // / 2 = 3,133,440 bytes.
            _outputBufferSize = info.Size > 0 ? info.Size : _stride * _planeHeight * 3 / 2; // ×1.5 for NV12
            _outputSample?.Dispose();
            _outputSample = null;

            Log.Info($"decoder output: NV12 {coded}×{_planeHeight} stride {_stride}, showing {_width}×{_height} at {_left},{_top}, {_matrix}{(_fullRange ? " full range" : "")}");
        }

        private static bool TryAperture(IMFMediaType type, Guid key, int frameWidth, int frameHeight,
            out (int left, int top, int width, int height) area)
        {
            area = default;
            byte[]? blob;
            try { blob = type.GetBlob(key); }
            catch (SharpGenException) { return false; }
            // Sixteen bytes are needed for two offsets and a size.
            if (blob is null || blob.Length < 16) return false;

            // MFVideoArea: OffsetX, OffsetY as 16.16 fixed point, then Area.cx and Area.cy,
            // little-endian with no padding.
            var left = BitConverter.ToInt16(blob, 2);
            var top = BitConverter.ToInt16(blob, 6);
            var width = BitConverter.ToInt32(blob, 8);
            var height = BitConverter.ToInt32(blob, 12);
            // Clearing the low bit rounds down to even, e.g. an offset of 7 becomes 6.
            left &= ~1;
            top &= ~1;
            // An area that doesn't fit inside the coded frame is rejected, and the caller falls
            // back to the next aperture or the header size.
            if (left < 0 || top < 0 || width <= 0 || height <= 0 || left + width > frameWidth || top + height > frameHeight)
                return false;
            area = (left, top, width, height);
            return true;
        }

        public void Flush()
        {
            // Discards queued input and pending output while keeping the negotiated types.
            _transform.ProcessMessage(TMessageType.MessageCommandFlush, UIntPtr.Zero);
        }

        public void Decode(VideoPacket packet, VideoConfigMessage config, bool convert, Action<DecodedFrame> output)
        {
            var headerLength = config.NalUnitHeaderLength;
            // A prefix length outside 1 to 4 is read as 4 bytes.
            if (headerLength is < 1 or > 4)
                headerLength = 4;

            // The decoders take Annex-B: the stream's length prefixes are rewritten as start codes.
            // A keyframe goes in with its parameter sets.
            var keyframeSets = packet.IsKeyframe ? config.ParameterSets : null;

            // The Annex-B size is computed first so the media buffer can be allocated exactly
            // once.
            var length = AnnexB.AnnexBLength(packet.SampleData, headerLength, keyframeSets);
            // A packet that converts to nothing is skipped without touching the transform.
            if (length == 0) return;

            var sample = MediaFactory.MFCreateSample();
            try
            {
                using (var buffer = MediaFactory.MFCreateMemoryBuffer(length))
                {
                    buffer.Lock(out var pointer, out _, out _);
                    int written;
                    try
                    {
                        written = AnnexB.WriteAnnexB(packet.SampleData, headerLength, keyframeSets,
                            new Span<byte>((void*)pointer, length));
                    }
                    finally { buffer.Unlock(); }
                    // Only the bytes actually written count as the buffer's data.
                    buffer.CurrentLength = written;
                    sample.AddBuffer(buffer);
                }
                // Microseconds to 100-ns units, clamped so the product can't overflow.
                sample.SampleTime = (long)Math.Min(packet.PresentationTimeMicros, 922_337_203_685_477_580UL) * 10;
                if (packet.IsKeyframe)
                    sample.Set(SampleAttributeKeys.CleanPoint, 1u);

                try
                {
                    _transform.ProcessInput(0, sample, 0);
                }
                catch (SharpGenException ex) when (ex.ResultCode == ResultCode.Notaccepting)
                {
                    // Output was ready but not taken: drain, then the input fits.
                    Drain(convert, output);
                    _transform.ProcessInput(0, sample, 0);
                }
                // Every picture the input produced is pulled out right away, which keeps output
                // one-for-one with input on a low-latency decoder.
                Drain(convert, output);
            }
            finally { sample?.Dispose(); }
        }

        private void Drain(bool convert, Action<DecodedFrame> output)
        {
            // The cap keeps a transform that never says it needs more input from looping forever;
            // 64 outputs per call is the most taken.
            for (var safety = 0; safety < 64; safety++)
            {
                IMFSample? provided = null;
                if (!_providesSamples)
                {
                    // We allocate one NV12 buffer of the current size and hand it to the MFT
                    // each call.
                    if (_outputSample is null)
                    {
                        _outputSample = MediaFactory.MFCreateSample();
                        using var buffer = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
                        _outputSample.AddBuffer(buffer);
                    }
                    provided = _outputSample;
                }

                // When the transform provides samples, provided stays null and the transform fills
                // in the sample.
                var buffers = new OutputDataBuffer { StreamID = 0, Sample = provided! };
                var result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref buffers, out _);
                try
                {
                    // The usual way out: everything decodable so far has been delivered.
                    if (result == ResultCode.TransformNeedMoreInput)
                        break;
                    if (result == ResultCode.TransformStreamChange)
                    {
                        // The output format changed, so a new type is chosen and read, and the
                        // loop asks again for output under it.
                        SelectOutputType();
                        continue;
                    }
                    result.CheckError();

                    if (buffers.Sample is { } produced)
                        output(convert ? Convert(produced) : null!);
                }
                finally
                {
                    // A sample we allocate stays ours; one the transform provided is released here.
                    if (_providesSamples && buffers.Sample is not null)
                        buffers.Sample.Dispose();
                    // Any events the transform returned with the output are released each pass.
                    buffers.Events?.Dispose();
                }
            }
        }

        private DecodedFrame Convert(IMFSample sample)
        {
            // Joins a sample's buffers into one, so the planes can be addressed from a single
            // pointer.
            using var contiguous = sample.ConvertToContiguousBuffer();

            // Lock2D where the buffer is a 2D one, for its real pitch; a plain lock otherwise,
            // with the stride from the output type.
            using var buffer2d = contiguous.QueryInterfaceOrNull<IMF2DBuffer>();
            nint pointer;
            int pitch;
            if (buffer2d is not null)
            {
                buffer2d.Lock2D(out pointer, out pitch);
                var capacity = contiguous.CurrentLength;
                // Example: pitch 2048 with 1088 plane rows needs 2048 × 1088 × 3 / 2 = 3,342,336
                // bytes; less than that is rejected before any pixel is read.
                if (pitch <= 0 || (long)pitch * _planeHeight * 3 / 2 > capacity)
                {
                    // Unlocked here because the finally below isn't reached from this branch.
                    buffer2d.Unlock2D();
                    throw new InvalidOperationException($"decoder output is {capacity} bytes, pitch {pitch} × {_planeHeight} rows needs {(long)pitch * _planeHeight * 3 / 2}");
                }
            }
            else
            {
                contiguous.Lock(out pointer, out _, out var capacity);
                pitch = _stride;
                // The plain lock trusts the stride from the output type, so the size check uses
                // it.
                if (capacity < pitch * _planeHeight * 3 / 2)
                {
                    contiguous.Unlock();
                    throw new InvalidOperationException($"decoder output is {capacity} bytes, expected {pitch * _planeHeight * 3 / 2}");
                }
            }

            try
            {
                if (pitch <= 0)
                    throw new InvalidOperationException("bottom-up NV12 output isn't supported");
                // The crop rectangle must fit inside the pitch and plane height actually locked.
                if (_left + _width > pitch || _top + _height > _planeHeight)
                    throw new InvalidOperationException($"picture {_width}×{_height} at {_left},{_top} doesn't fit a {pitch}-byte × {_planeHeight}-row frame");
                var y = (byte*)pointer + (nint)_top * pitch + _left;
                // NV12 chroma starts after pitch × planeHeight bytes and has one row per two luma
                // rows, hence top / 2; interleaved U and V bytes make the horizontal offset equal
                // to left.
                var uv = (byte*)(pointer + (nint)pitch * _planeHeight) + (nint)(_top / 2) * pitch + _left;
                var picturePitch = _width * 4;
                // Rows are packed at four bytes per pixel with no padding, so the buffer size
                // matches what Recycle checks against.
                var bgra = Allocate(picturePitch * _height);
                fixed (byte* target = bgra)
                    FrameConverter.Nv12ToBgra(y, pitch, uv, pitch, _width, _height, target, picturePitch, _matrix, _fullRange);
                return new DecodedFrame(_width, _height, picturePitch, bgra);
            }
            finally
            {
                if (buffer2d is not null) buffer2d.Unlock2D();
                else contiguous.Unlock();
            }
        }

        public void Dispose()
        {
            // End of stream is announced as a courtesy; a transform that refuses it is still
            // released.
            try { _transform.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero); }
            catch (SharpGenException) { }
            _transform.Dispose();
            // The sample this class allocated is released along with the transform.
            _outputSample?.Dispose();
            _outputSample = null;
        }
    }
}
