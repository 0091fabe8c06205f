/*
 * Create starts Media Foundation once and enumerates H.264 encoder transforms that accept NV12,
 * hardware first unless disallowed. It returns the first one whose construction succeeds. The
 * constructor puts CBR, low-latency, GOP and no-B-frame settings on the transform attributes, sets
 * the output type and then the input type, and begins streaming. Encode copies each frame into a
 * new sample. A software encoder gets it via ProcessInput and is drained on the calling thread. A
 * hardware encoder gets it through a one-slot inbox that the event thread feeds on NeedInput; that
 * thread pulls output on HaveOutput. Encoded bytes leave through Output on whichever thread pulled
 * them. Dispose stops both paths and drains.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using RemoteConnect.Windows.Infrastructure;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
namespace RemoteConnect.Windows.Agent;
/// <summary>Media Foundation H.264 encoder. Prefers the GPU's hardware MFT,
/// falls back to a software encoder.
/// Input is NV12, output is H.264.
///
/// The two MFT flavours behave differently: a software MFT runs synchronously on the
/// calling thread, but a hardware one is asynchronous: it must be unlocked and
/// needs input/output events as they happen.</summary>
internal sealed partial class H264Encoder : IDisposable
{
    // Private codec-API properties, none exposed by the managed ICodecAPI wrapper.
    private static readonly Guid CodecApiRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid CodecApiMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CodecApiGopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid CodecApiBufferSize = new("0db96574-b6a4-4c8b-8106-3773de0310cd");
    private static readonly Guid CodecApiForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    private static readonly Guid CodecApiBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid CodecApiLowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid CodecApiInterface = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    /// <summary>
    /// _started is read and written only under this lock, so concurrent first callers run MFStartup
    /// once.
    /// </summary>
    private static readonly object StartupGate = new();
    private static bool _started;

    private const ushort VariantUInt32 = 19;
    private const uint RateControlCbr = 0;
    private const uint H264ProfileMain = 77;
    private const uint InterlaceProgressive = 2;
    /// <summary>
    /// Either flag in the output stream info means the encoder allocates its own output samples.
    /// </summary>
    private const int ProvidesSamples = 256;
    private const int CanProvideSamples = 512;

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct Variant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public uint UInt32;
    }
    private readonly IMFTransform _transform;
    /// <summary>
    /// Set only for hardware encoders; Encode uses it to choose the asynchronous inbox path over
    /// the synchronous one.
    /// </summary>
    private readonly IMFMediaEventGenerator? _events;
    private readonly int _width, _height;
    private readonly long _frameDuration;
    private readonly bool _providesSamples;
    private readonly int _outputBufferSize;
    /// <summary>
    /// Created lazily in TryProcessOutput for encoders that need caller-supplied samples, reused
    /// for every call, and released in Dispose.
    /// </summary>
    private IMFSample? _outputSample;
    private readonly Thread? _eventThread;
    /// <summary>
    /// Capacity one means at most one captured frame waits for the hardware encoder.
    /// </summary>
    private readonly BlockingCollection<IMFSample> _inbox = new(boundedCapacity: 1);
    /// <summary>
    /// Written by Dispose and read on the capture and event threads, hence volatile.
    /// </summary>
    private volatile bool _stopping;

    public string Name { get; }
    public bool IsHardware { get; }
    public event Action<byte[], long>? Output;

    private H264Encoder(IMFTransform transform, string name, bool hardware,
        int width, int height, int fps, int bitrate)
    {
        _transform = transform;
        Name = name;
        IsHardware = hardware;
        _width = width;
        _height = height;
        // Durations are in 100 ns units: 30 fps gives 10,000,000 / 30 = 333,333; fps of 0 or less
        // is treated as 1, giving one second.
        _frameDuration = 10_000_000L / Math.Max(1, fps);

        // Encoder settings go on the transform's attributes, before the media types.
        IMFAttributes attributes = _transform.Attributes;
        if (hardware)
        {
            // Hardware MFTs are asynchronous and reject calls until unlocked through this
            // attribute.
            attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u); // 1 = MF_TRUE
        }
        attributes.Set(CodecApiLowLatency, 1u);

        attributes.Set(CodecApiRateControlMode, RateControlCbr);
        attributes.Set(CodecApiMeanBitRate, (uint)bitrate);
        // One keyframe per 60 seconds of frames, e.g. 30 fps → 1800, unless ForceKeyframe asks
        // sooner.
        attributes.Set(CodecApiGopSize, (uint)(fps * 60));
        // The rate-control buffer holds a quarter second of the mean rate, e.g. 4,000,000 →
        // 1,000,000.
        attributes.Set(CodecApiBufferSize, (uint)(bitrate / 4));
        attributes.Set(CodecApiBPictureCount, 0u);

        // The output type is set before the input type, as Media Foundation encoders expect.
        using (IMFMediaType output = MediaFactory.MFCreateMediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
            output.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            output.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
            output.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            output.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceProgressive);
            output.Set(MediaTypeAttributeKeys.Mpeg2Profile, H264ProfileMain);
            _transform.SetOutputType(0, output, 0);
        }
        using (IMFMediaType input = MediaFactory.MFCreateMediaType())
        {
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            input.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            input.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
            input.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            input.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceProgressive);
            // A stride equal to the width means the NV12 passed to Encode must be tightly packed,
            // width × height × 3 / 2 bytes.
            input.Set(MediaTypeAttributeKeys.DefaultStride, (uint)width);
            _transform.SetInputType(0, input, 0);
        }

        OutputStreamInfo info = _transform.GetOutputStreamInfo(0);
        _providesSamples = (info.Flags & (ProvidesSamples | CanProvideSamples)) != 0;
        // If the encoder reports no size, one raw NV12 frame is used: 1920×1080 → 3,110,400 bytes.
        _outputBufferSize = info.Size > 0 ? info.Size : width * height * 3 / 2;

        // Any throw from here back to the attributes makes Create dispose this transform and try
        // the next candidate.
        _transform.ProcessMessage(TMessageType.NotifyBeginStreaming, nuint.Zero);
        _transform.ProcessMessage(TMessageType.NotifyStartOfStream, nuint.Zero);

        if (hardware)
        {
            // The event thread starts last, after streaming has begun, so the constructor has no
            // later step that could fail with the thread already running.
            _events = _transform.QueryInterface<IMFMediaEventGenerator>();
            _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "encoder-events" };
            _eventThread.SetApartmentState(ApartmentState.MTA);
            _eventThread.Start();
        }
    }

    /// <summary>
    /// Width or numerator goes in the high 32 bits: Pack(1920, 1080) = (1920 &lt;&lt; 32) | 1080.
    /// Casting through uint keeps a negative value from sign-extending into the high word.
    /// </summary>
    private static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>Starts the Media Foundation runtime exactly once per process, callers
    /// on any thread may race to do it.</summary>
    internal static void EnsureStarted()
    {
        lock (StartupGate)
        {
            if (_started) return;
            MediaFactory.MFStartup(false).CheckError();
            _started = true;
        }
    }

    /// <summary>Creates and configures an encoder. Tries hardware MFTs first and falls
    /// back to software.</summary>
    public static H264Encoder Create(int width, int height, int fps, int bitrate, bool allowHardware = true)
    {
        EnsureStarted();
        var failures = new List<string>();

        // With allowHardware false, only the software pass runs.
        foreach (bool hardware in allowHardware ? new[] { true, false } : new[] { false })
        {
            using IMFActivateCollection? activates = EnumerateActivates(hardware);
            // Null means enumeration threw; that pass is skipped.
            if (activates == null) continue;
            foreach (IMFActivate activate in activates)
            {
                string name = FriendlyName(activate, hardware);
                try
                {
                    IMFTransform transform = activate.ActivateObject<IMFTransform>();
                    // This inner catch disposes the transform only when construction fails, then
                    // rethrows. The outer catch records the failure and moves to the next
                    // candidate.
                    try
                    {
                        var encoder = new H264Encoder(transform, name, hardware, width, height, fps, bitrate);
                        Log.Info($"encoder: {name} ({(hardware ? "hardware" : "software")}) {width}×{height}@{fps} {bitrate / 1000} kbps");
                        return encoder;
                    }
                    catch
                    {
                        transform.Dispose();
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    failures.Add($"{name}: {ex.Message}");
                    Log.Warn($"encoder {name} unusable: {ex.Message}");
                }
            }
        }
        // An empty failure list means no candidate was enumerated at all, as opposed to every
        // candidate failing.
        throw new InvalidOperationException(failures.Count == 0
            ? "No H.264 encoder found. On Windows \"N\" editions, install the Media Feature Pack."
            : "No usable H.264 encoder: " + string.Join("; ", failures));
    }

    private static IMFActivateCollection? EnumerateActivates(bool hardware)
    {
        var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 };
        var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
        // The software pass is limited to synchronous, in-process MFTs, matching the direct
        // ProcessInput/ProcessOutput path that Encode uses when _events is null.
        EnumFlag flags = hardware
            ? EnumFlag.Hardware | EnumFlag.SortAndFilter
            : EnumFlag.SyncMft | EnumFlag.LocalMft | EnumFlag.SortAndFilter;
        try
        {
            return MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, (uint)flags, input, output);
        }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            Log.Warn($"MFTEnumEx({(hardware ? "hardware" : "software")}) failed: {ex.Message}");
            return null;
        }
    }

    private static string FriendlyName(IMFActivate activate, bool hardware)
    {
        string fallback = hardware ? "Hardware H.264 encoder" : "Software H.264 encoder";
        // The generic fallback name is used when the attribute is absent or reading it throws.
        try { return activate.GetAllocatedString(TransformAttributeKeys.MftFriendlyNameAttribute) ?? fallback; }
        catch (SharpGen.Runtime.SharpGenException) { return fallback; }
    }

    /// <summary>What the enumeration would use, for diagnostics.</summary>
    public static List<string> Describe()
    {
        EnsureStarted();
        var found = new List<string>();
        foreach (bool hardware in new[] { true, false })
        {
            using IMFActivateCollection? activates = EnumerateActivates(hardware);
            if (activates == null) continue;
            foreach (IMFActivate activate in activates)
            {
                found.Add($"{FriendlyName(activate, hardware)} ({(hardware ? "hardware" : "software")})");
            }
        }
        return found;
    }
    /// <summary>
    /// The frame is copied into a new sample before anything else, so the caller may reuse its span
    /// once Encode returns.
    /// </summary>
    public void Encode(ReadOnlySpan<byte> nv12, long timeHns)
    {
        IMFSample sample = CreateSample(nv12, timeHns);
        if (_events != null)
        {
            // Keep at most one frame pending: if the capture thread runs ahead of a
            // slow encoder, drop the stale frame instead of queueing lag.
            while (!_inbox.TryAdd(sample))
            {
                // If the event thread took the queued frame meanwhile, TryTake finds nothing and
                // the loop retries the add. A dropped frame is disposed here.
                if (_inbox.TryTake(out IMFSample? stale)) stale.Dispose();
            }
            return;
        }
        // On the synchronous path the sample is released right after ProcessInput, and any
        // resulting output is raised through Output before Encode returns.
        using (sample)
        {
            _transform.ProcessInput(0, sample, 0);
        }
        DrainSync();
    }
    /// <summary>Changes the mean bitrate through the codec API.</summary>
    public bool SetBitrate(int bitrate) => SetCodecValue(CodecApiMeanBitRate, (uint)bitrate);
    /// <summary>Asks the encoder for a keyframe.</summary>
    public bool ForceKeyframe() => SetCodecValue(CodecApiForceKeyFrame, 1);
    /// <summary>
    /// ICodecAPI::SetValue (vtable slot 9, after IUnknown's three and six others) with a VT_UI4
    /// variant; false when the encoder has no codec API or refuses the value.
    /// </summary>
    private unsafe bool SetCodecValue(Guid api, uint value)
    {
        if (_transform.QueryInterface(CodecApiInterface, out nint codecApi).Failure) return false;
        try
        {
            var variant = new Variant { Type = VariantUInt32, UInt32 = value };
            var setValue = (delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)(*(nint**)codecApi)[9];
            return setValue(codecApi, &api, &variant) >= 0;
        }
        finally { ((delegate* unmanaged[Stdcall]<nint, uint>)(*(nint**)codecApi)[2])(codecApi); }
    }
    private unsafe IMFSample CreateSample(ReadOnlySpan<byte> nv12, long timeHns)
    {
        IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(nv12.Length);
        buffer.Lock(out nint data, out int maxLength, out int currentLength);
        nv12.CopyTo(new Span<byte>((void*)data, nv12.Length));
        buffer.Unlock();
        // A new memory buffer reports zero valid bytes until CurrentLength is set.
        buffer.CurrentLength = nv12.Length;
        IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // This releases only the local reference; the sample holds its own reference to the
        // buffer.
        buffer.Dispose();
        sample.SampleTime = timeHns;
        sample.SampleDuration = _frameDuration;
        return sample;
    }
    /// <summary>
    /// The _stopping check ends draining once Dispose has begun.
    /// </summary>
    private void DrainSync()
    {
        // Pull output until the encoder needs more input.
        while (!_stopping && TryProcessOutput()) { }
    }
    /// <summary>Returns false once more input is needed.</summary>
    private bool TryProcessOutput()
    {
        // An encoder that provides its own output samples gets none; otherwise one
        // sample with one buffer is created once and reused.
        IMFSample? allocated = null;
        if (!_providesSamples)
        {
            if (_outputSample == null)
            {
                _outputSample = MediaFactory.MFCreateSample();
                using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
                _outputSample.AddBuffer(buffer);
            }
            allocated = _outputSample;
        }

        var output = new OutputDataBuffer { StreamID = 0, Sample = allocated };
        Result result = _transform.ProcessOutput(ProcessOutputFlags.None, 1,
            ref output, out ProcessOutputStatus status);
        try
        {
            // NeedMoreInput is the normal end of a drain, not an error.
            if (result == ResultCode.TransformNeedMoreInput) return false;
            // Returning true makes DrainSync call again, so output is retried under the new type.
            if (result == ResultCode.TransformStreamChange)
            {
                // The encoder changed its output format: take the new one.
                using IMFMediaType outputType = _transform.GetOutputAvailableType(0, 0);
                _transform.SetOutputType(0, outputType, 0);
                return true;
            }
            // Any other failure throws. From Encode it reaches the caller; on the event thread it
            // ends the loop and is logged.
            result.CheckError();

            IMFSample? sample = output.Sample;
            if (sample != null) Emit(sample);
            return true;
        }
        finally
        {
            // Only encoder-allocated samples are released here; the reused _outputSample stays for
            // the next call.
            if (_providesSamples && output.Sample != null) output.Sample.Dispose();
            output.Events?.Dispose();
        }
    }
    private void Emit(IMFSample sample)
    {
        using IMFMediaBuffer media = sample.ConvertToContiguousBuffer();
        media.Lock(out nint data, out int maxLength, out int length);
        var copy = new byte[length];
        Marshal.Copy(data, copy, 0, length);
        media.Unlock();
        // The bytes are copied to a managed array, so handlers keep them after Unlock and reuse.
        // Empty outputs are skipped, and the timestamp is the sample time in 100 ns units.
        if (copy.Length > 0) Output?.Invoke(copy, sample.SampleTime);
    }
    /// <summary>Hardware encoders are asynchronous: they announce when they want a
    /// frame and when one is ready, and must never be pushed faster.</summary>
    private void EventLoop()
    {
        try
        {
            while (!_stopping)
            {
                using IMFMediaEvent? evt = _events!.GetEvent(0); // 0 = blocking
                // Event types other than these three are ignored.
                switch (evt.EventType)
                {
                    case MediaEventTypes.TransformNeedInput:
                    {
                        IMFSample sample;
                        // Take blocks until Encode supplies a frame. After CompleteAdding with an
                        // empty inbox it throws, which ends the loop.
                        try { sample = _inbox.Take(); }
                        catch (InvalidOperationException) { return; }
                        using (sample) _transform.ProcessInput(0, sample, 0);
                        break;
                    }
                    case MediaEventTypes.TransformHaveOutput:
                        // Each HaveOutput event pulls one output, and the result is not checked.
                        TryProcessOutput();
                        break;
                    case MediaEventTypes.TransformDrainComplete:
                        return;
                }
            }
        }
        catch (Exception ex) when (_stopping)
        {
            Log.Info("encoder event loop ended: " + ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("encoder event loop failed", ex);
        }
    }
    public void Dispose()
    {
        // Setting _stopping and completing the inbox ends both loops and wakes an event thread
        // blocked in Take.
        _stopping = true;
        _inbox.CompleteAdding();
        // Exceptions from these messages are swallowed so the rest of disposal still runs.
        try
        {
            _transform.ProcessMessage(TMessageType.NotifyEndOfStream, nuint.Zero);
            _transform.ProcessMessage(TMessageType.CommandDrain, nuint.Zero);
        }
        catch (SharpGen.Runtime.SharpGenException) { }
        // The event thread gets at most one second to finish. Frames still in the inbox are
        // released afterwards, before the event generator and transform.
        _eventThread?.Join(1000);
        // The reused output sample goes only once the event thread has stopped draining into it.
        _outputSample?.Dispose();
        _outputSample = null;
        while (_inbox.TryTake(out IMFSample? leftover)) leftover.Dispose();
        _events?.Dispose();
        _transform.Dispose();
    }
}
