/*
 * The transforms of this stand-in: an H.264 encoder and H.264/HEVC decoders working through
 * FFmpeg (FFmpeg.AutoGen over the libavcodec the system carries). They behave as synchronous
 * Media Foundation transforms that provide their own output samples: input goes in with
 * ProcessInput, each ProcessOutput hands back one access unit or NV12 picture, or says that more
 * input is needed, or (decoder) that the output size changed. ICodecAPI is reached as on Windows,
 * through QueryInterface and a native vtable, for the few values the program sets.
 * The bindings are made for FFmpeg 7.1 while Debian's libavcodec is 5.1, so codec settings go
 * through av_opt_* by name and only the leading AVFrame/AVPacket fields the two share are touched.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using FFmpeg.AutoGen;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public abstract class IMFTransform : IDisposable
{
    internal static readonly Guid CodecApiInterface = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");

    public IMFAttributes Attributes { get; } = new();

    public abstract void SetInputType(int streamId, IMFMediaType type, int flags);
    public abstract void SetOutputType(int streamId, IMFMediaType type, int flags);
    public abstract IMFMediaType GetOutputAvailableType(int streamId, int typeIndex);
    public abstract IMFMediaType GetOutputCurrentType(int streamId);
    /// <summary>
    /// Fixed in this stub for every stream id: the flags are 0x100 (the transform provides its own
    /// samples) and the size and alignment stay zero, where a Windows transform reports its own
    /// values.
    /// </summary>
    public OutputStreamInfo GetOutputStreamInfo(int streamId) => new() { Flags = 0x100 }; // provides samples
    public abstract void ProcessMessage(TMessageType message, nuint param);
    public abstract void ProcessInput(int streamId, IMFSample sample, int flags);
    public abstract Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffers, out ProcessOutputStatus status);

    /// <summary>
    /// This stub only casts this object, while the Vortice method calls the native QueryInterface
    /// and wraps the interface it returns.
    /// </summary>
    public T QueryInterface<T>() where T : class =>
        this as T ?? throw new SharpGenException(ResultCode.NoInterface, typeof(T).Name + " is not supported", null);

    /// <summary>A native interface pointer; ICodecAPI is the one this stand-in has.</summary>
    public Result QueryInterface(Guid iid, out nint pointer)
    {
        pointer = iid == CodecApiInterface ? CodecApi.Create(this) : 0;
        return pointer != 0 ? Result.Ok : ResultCode.NoInterface;
    }

    /// <summary>ICodecAPI::SetValue with the variant's value.</summary>
    internal virtual Result SetCodecValue(Guid api, ulong value) => new(0x80004001u); // E_NOTIMPL

    /// <summary>
    /// This stub's Dispose is empty, unlike the Vortice wrapper, which releases its native
    /// reference; the two FFmpeg transforms override it to free their codec context, packet and
    /// frame.
    /// </summary>
    public virtual void Dispose() { }

    protected static void Check(int error, string what)
    {
        if (error < 0) throw new SharpGenException(ResultCode.Fail, what + ": " + FFmpegLibraries.Describe(error), null);
    }

    protected static IMFMediaType VideoType(Guid subtype, int width, int height)
    {
        var type = new IMFMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, subtype);
        type.Set(MediaTypeAttributeKeys.FrameSize, MediaFactory.PackSize((uint)width, (uint)height));
        type.Set(MediaTypeAttributeKeys.DefaultStride, (uint)width);
        return type;
    }
}

/// <summary>Finds the system's FFmpeg libraries and points the bindings at their versions.</summary>
internal static class FFmpegLibraries
{
    private static readonly object Gate = new();
    private static bool _loaded;

    public static void Load()
    {
        lock (Gate)
        {
            if (_loaded) return;
            string[] folders = [Environment.GetEnvironmentVariable("REMOTECONNECT_FFMPEG") ?? "", AppContext.BaseDirectory,
                "/usr/lib/x86_64-linux-gnu", "/usr/lib/aarch64-linux-gnu", "/usr/lib64", "/usr/lib"];
            foreach (var folder in folders.Where(Directory.Exists))
            {
                var versions = Directory.GetFiles(folder)
                    .Select(file => Regex.Match(Path.GetFileName(file), @"^(?:lib)?(avcodec|avutil|swresample|swscale)(?:\.so\.|-)(\d+)(?:\.dll)?$"))
                    .Where(match => match.Success)
                    .ToDictionary(match => match.Groups[1].Value, match => int.Parse(match.Groups[2].Value));
                if (!versions.ContainsKey("avcodec")) continue;
                foreach (var (library, version) in versions) ffmpeg.LibraryVersionMap[library] = version;
                ffmpeg.RootPath = folder;
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
                _loaded = true;
                return;
            }
            throw new DllNotFoundException("libavcodec not found");
        }
    }

    public static unsafe string Describe(int error)
    {
        var text = stackalloc byte[256];
        ffmpeg.av_strerror(error, text, 256);
        return Marshal.PtrToStringUTF8((nint)text) ?? error.ToString();
    }
}

internal sealed unsafe class FFmpegEncoderTransform : IMFTransform
{
    private static readonly Guid CodecApiMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CodecApiGopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid CodecApiForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    private static readonly Guid CodecApiLowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    private readonly string _codecName;
    private AVCodecContext* _context;
    private AVPacket* _packet;
    private IMFMediaType? _output;
    private int _width, _height;
    private volatile bool _forceKeyframe;

    public FFmpegEncoderTransform(string codecName) => _codecName = codecName;

    /// <summary>The first H.264 encoder the library has, or null.</summary>
    public static string? Available()
    {
        FFmpegLibraries.Load();
        return new[] { "libx264", "libopenh264" }.FirstOrDefault(name => ffmpeg.avcodec_find_encoder_by_name(name) != null);
    }

    /// <summary>
    /// The type is only stored, with no check of subtype or size. SetInputType later reads its
    /// average bit rate as the rate to use when none was set through ICodecAPI, so this call has to
    /// come first for that rate to count.
    /// </summary>
    public override void SetOutputType(int streamId, IMFMediaType type, int flags) => _output = type;

    /// <summary>
    /// The flags argument is ignored, so a test-only call still allocates and opens an encoder; in
    /// Media Foundation, MFT_SET_TYPE_TEST_ONLY only checks the type.
    /// </summary>
    public override void SetInputType(int streamId, IMFMediaType type, int flags)
    {
        if (type.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12)
            throw new SharpGenException(ResultCode.InvalidMediaType, "NV12 input only", null);
        MediaFactory.UnpackSize(type.GetUInt64(MediaTypeAttributeKeys.FrameSize), out var width, out var height);
        MediaFactory.UnpackSize(type.GetUInt64(MediaTypeAttributeKeys.FrameRate), out var rateNum, out var rateDen);
        (_width, _height) = ((int)width, (int)height);
        var fps = (int)Math.Max(1, rateNum / Math.Max(1, rateDen));
        var bitrate = MediaFactory.MFGetAttributeUInt32(Attributes, CodecApiMeanBitRate,
            _output is null ? 4_000_000u : MediaFactory.MFGetAttributeUInt32(_output, MediaTypeAttributeKeys.AvgBitrate, 4_000_000u));

        var codec = ffmpeg.avcodec_find_encoder_by_name(_codecName);
        _context = ffmpeg.avcodec_alloc_context3(codec);
        Check(ffmpeg.av_opt_set(_context, "video_size", $"{_width}x{_height}", 0), "video_size");
        Check(ffmpeg.av_opt_set(_context, "pixel_format", "nv12", 0), "pixel_format");
        Check(ffmpeg.av_opt_set_q(_context, "time_base", new AVRational { num = 1, den = 10_000_000 }, 0), "time_base");
        // Without a frame rate the encoder takes one frame per tick of the time base, which leaves
        // no bits for any frame: ticks per frame carries the rate in 100 ns units.
        Check(ffmpeg.av_opt_set_int(_context, "ticks_per_frame", 10_000_000 / fps, 0), "ticks_per_frame");
        Check(ffmpeg.av_opt_set_int(_context, "b", bitrate, 0), "b");
        Check(ffmpeg.av_opt_set_int(_context, "maxrate", bitrate, 0), "maxrate");
        Check(ffmpeg.av_opt_set_int(_context, "bufsize", bitrate / 4, 0), "bufsize");
        Check(ffmpeg.av_opt_set_int(_context, "g", MediaFactory.MFGetAttributeUInt32(Attributes, CodecApiGopSize, (uint)fps * 2), 0), "g");
        Check(ffmpeg.av_opt_set_int(_context, "bf", 0, 0), "bf");
        // Private options of libx264; another encoder keeps its defaults.
        ffmpeg.av_opt_set(_context, "preset", "veryfast", ffmpeg.AV_OPT_SEARCH_CHILDREN);
        ffmpeg.av_opt_set(_context, "tune", "zerolatency", ffmpeg.AV_OPT_SEARCH_CHILDREN);
        ffmpeg.av_opt_set(_context, "profile", "main", ffmpeg.AV_OPT_SEARCH_CHILDREN);
        ffmpeg.av_opt_set_int(_context, "forced-idr", 1, ffmpeg.AV_OPT_SEARCH_CHILDREN);
        Check(ffmpeg.avcodec_open2(_context, codec, null), "opening " + _codecName);
        _packet = ffmpeg.av_packet_alloc();
    }

    public override IMFMediaType GetOutputAvailableType(int streamId, int typeIndex) =>
        typeIndex == 0 ? VideoType(VideoFormatGuids.H264, _width, _height)
            : throw new SharpGenException(ResultCode.NoMoreTypes, "no more types", null);

    public override IMFMediaType GetOutputCurrentType(int streamId) => GetOutputAvailableType(streamId, 0);

    /// <summary>
    /// Messages other than drain and flush are ignored here. Before SetInputType has opened a
    /// context, every message is ignored.
    /// </summary>
    public override void ProcessMessage(TMessageType message, nuint param)
    {
        if (_context == null) return;
        if (message == TMessageType.MessageCommandDrain) ffmpeg.avcodec_send_frame(_context, null);
        else if (message == TMessageType.MessageCommandFlush) ffmpeg.avcodec_flush_buffers(_context);
    }

    public override void ProcessInput(int streamId, IMFSample sample, int flags)
    {
        var nv12 = sample.ConvertToContiguousBuffer().Span;
        if (nv12.Length < _width * _height * 3 / 2)
            throw new SharpGenException(ResultCode.Fail, "NV12 frame too small", null);
        var frame = ffmpeg.av_frame_alloc();
        try
        {
            frame->width = _width;
            frame->height = _height;
            frame->format = (int)AVPixelFormat.AV_PIX_FMT_NV12;
            Check(ffmpeg.av_frame_get_buffer(frame, 0), "frame buffer");
            for (var row = 0; row < _height; row++)
                nv12.Slice(row * _width, _width).CopyTo(new Span<byte>(frame->data[0] + row * frame->linesize[0], _width));
            for (var row = 0; row < _height / 2; row++)
                nv12.Slice(_width * _height + row * _width, _width).CopyTo(new Span<byte>(frame->data[1] + row * frame->linesize[1], _width));
            frame->pts = sample.SampleTime;
            if (_forceKeyframe)
            {
                _forceKeyframe = false;
                frame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
            }
            var sent = ffmpeg.avcodec_send_frame(_context, frame);
            if (sent == ffmpeg.AVERROR(ffmpeg.EAGAIN)) throw new SharpGenException(ResultCode.Notaccepting, "output waiting", null);
            Check(sent, "encoding");
        }
        finally { ffmpeg.av_frame_free(&frame); }
    }

    /// <summary>
    /// The flags and count arguments are not read, and status is always None.
    /// </summary>
    public override Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffers, out ProcessOutputStatus status)
    {
        status = ProcessOutputStatus.None;
        if (_context == null) return ResultCode.TransformNeedMoreInput;
        var received = ffmpeg.avcodec_receive_packet(_context, _packet);
        if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) return ResultCode.TransformNeedMoreInput;
        if (received < 0) return ResultCode.Fail;
        try
        {
            var buffer = MediaFactory.MFCreateMemoryBuffer(_packet->size);
            new ReadOnlySpan<byte>(_packet->data, _packet->size).CopyTo(buffer.Data);
            buffer.CurrentLength = _packet->size;
            var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            sample.SampleTime = _packet->pts;
            if ((_packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0) sample.Set(SampleAttributeKeys.CleanPoint, 1u);
            buffers.Sample = sample;
            return Result.Ok;
        }
        finally { ffmpeg.av_packet_unref(_packet); }
    }

    internal override Result SetCodecValue(Guid api, ulong value)
    {
        if (api == CodecApiForceKeyFrame) _forceKeyframe = value != 0;
        else if (api == CodecApiMeanBitRate && _context != null)
        {
            // libx264 picks a changed rate up on its next frame.
            ffmpeg.av_opt_set_int(_context, "b", (long)value, 0);
            ffmpeg.av_opt_set_int(_context, "maxrate", (long)value, 0);
        }
        else if (api != CodecApiLowLatency) return base.SetCodecValue(api, value);
        return Result.Ok;
    }

    public override void Dispose()
    {
        var context = _context;
        var packet = _packet;
        _context = null;
        if (context != null) ffmpeg.avcodec_free_context(&context);
        if (packet != null) ffmpeg.av_packet_free(&packet);
        _packet = null;
    }
}

internal sealed unsafe class FFmpegDecoderTransform(string codecName) : IMFTransform
{
    private AVCodecContext* _context;
    private AVPacket* _packet;
    private AVFrame* _frame;
    /// <summary>A decoded picture not yet handed out, held across a stream change.</summary>
    private bool _pending;
    private int _width, _height;
    private bool _fullRange;

    public static bool Available(string name)
    {
        FFmpegLibraries.Load();
        return ffmpeg.avcodec_find_decoder_by_name(name) != null;
    }

    public override void SetInputType(int streamId, IMFMediaType type, int flags)
    {
        if (type.TryGet<ulong>(MediaTypeAttributeKeys.FrameSize, out var size))
        {
            MediaFactory.UnpackSize(size, out var width, out var height);
            (_width, _height) = ((int)width, (int)height);
        }
        var codec = ffmpeg.avcodec_find_decoder_by_name(codecName);
        _context = ffmpeg.avcodec_alloc_context3(codec);
        Check(ffmpeg.av_opt_set(_context, "flags", "+low_delay", 0), "flags");
        Check(ffmpeg.av_opt_set_int(_context, "threads", 1, 0), "threads");
        Check(ffmpeg.avcodec_open2(_context, codec, null), "opening " + codecName);
        _packet = ffmpeg.av_packet_alloc();
        _frame = ffmpeg.av_frame_alloc();
    }

    public override IMFMediaType GetOutputAvailableType(int streamId, int typeIndex)
    {
        if (typeIndex > 0) throw new SharpGenException(ResultCode.NoMoreTypes, "no more types", null);
        var type = VideoType(VideoFormatGuids.NV12, _width, _height);
        if (_fullRange) type.Set(MediaTypeAttributeKeys.VideoNominalRange, 1u);
        return type;
    }

    public override void SetOutputType(int streamId, IMFMediaType type, int flags)
    {
        if (type.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12)
            throw new SharpGenException(ResultCode.InvalidMediaType, "NV12 output only", null);
    }

    public override IMFMediaType GetOutputCurrentType(int streamId) => GetOutputAvailableType(streamId, 0);

    public override void ProcessMessage(TMessageType message, nuint param)
    {
        if (_context == null) return;
        if (message == TMessageType.MessageCommandFlush)
        {
            ffmpeg.avcodec_flush_buffers(_context);
            if (_pending) ffmpeg.av_frame_unref(_frame);
            _pending = false;
        }
        else if (message == TMessageType.MessageCommandDrain) ffmpeg.avcodec_send_packet(_context, null);
    }

    public override void ProcessInput(int streamId, IMFSample sample, int flags)
    {
        var data = sample.ConvertToContiguousBuffer().Span;
        Check(ffmpeg.av_new_packet(_packet, data.Length), "packet");
        try
        {
            data.CopyTo(new Span<byte>(_packet->data, data.Length));
            _packet->pts = sample.SampleTime;
            var sent = ffmpeg.avcodec_send_packet(_context, _packet);
            if (sent == ffmpeg.AVERROR(ffmpeg.EAGAIN)) throw new SharpGenException(ResultCode.Notaccepting, "output waiting", null);
            Check(sent, "decoding");
        }
        finally { ffmpeg.av_packet_unref(_packet); }
    }

    public override Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffers, out ProcessOutputStatus status)
    {
        status = ProcessOutputStatus.None;
        if (_context == null) return ResultCode.TransformNeedMoreInput;
        if (!_pending)
        {
            var received = ffmpeg.avcodec_receive_frame(_context, _frame);
            if (received == ffmpeg.AVERROR(ffmpeg.EAGAIN) || received == ffmpeg.AVERROR_EOF) return ResultCode.TransformNeedMoreInput;
            if (received < 0) return ResultCode.Fail;
            _pending = true;
        }
        var format = (AVPixelFormat)_frame->format;
        if (format is not (AVPixelFormat.AV_PIX_FMT_YUV420P or AVPixelFormat.AV_PIX_FMT_YUVJ420P or AVPixelFormat.AV_PIX_FMT_NV12))
        {
            ffmpeg.av_frame_unref(_frame);
            _pending = false;
            return ResultCode.Fail;
        }
        var fullRange = format == AVPixelFormat.AV_PIX_FMT_YUVJ420P;
        if (_frame->width != _width || _frame->height != _height || fullRange != _fullRange)
        {
            (_width, _height, _fullRange) = (_frame->width, _frame->height, fullRange);
            return ResultCode.TransformStreamChange;
        }

        var chromaRows = (_height + 1) / 2;
        var buffer = MediaFactory.MFCreateMemoryBuffer(_width * (_height + chromaRows));
        var nv12 = buffer.Data.AsSpan();
        for (var row = 0; row < _height; row++)
            new ReadOnlySpan<byte>(_frame->data[0] + row * _frame->linesize[0], _width).CopyTo(nv12.Slice(row * _width));
        var chroma = nv12.Slice(_width * _height);
        for (var row = 0; row < chromaRows; row++)
        {
            var target = chroma.Slice(row * _width, _width);
            if (format == AVPixelFormat.AV_PIX_FMT_NV12)
            {
                new ReadOnlySpan<byte>(_frame->data[1] + row * _frame->linesize[1], _width).CopyTo(target);
                continue;
            }
            var u = _frame->data[1] + row * _frame->linesize[1];
            var v = _frame->data[2] + row * _frame->linesize[2];
            for (var x = 0; x < _width / 2; x++)
            {
                target[2 * x] = u[x];
                target[2 * x + 1] = v[x];
            }
        }
        buffer.CurrentLength = buffer.Data.Length;
        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = _frame->pts;
        ffmpeg.av_frame_unref(_frame);
        _pending = false;
        buffers.Sample = sample;
        return Result.Ok;
    }

    /// <summary>
    /// This stub answers every ICodecAPI setting with success, whatever the value, and changes
    /// nothing.
    /// </summary>
    internal override Result SetCodecValue(Guid api, ulong value) => Result.Ok; // low latency: threads are 1 already

    public override void Dispose()
    {
        var context = _context;
        var packet = _packet;
        var frame = _frame;
        _context = null;
        if (context != null) ffmpeg.avcodec_free_context(&context);
        if (packet != null) ffmpeg.av_packet_free(&packet);
        if (frame != null) ffmpeg.av_frame_free(&frame);
        _packet = null;
        _frame = null;
    }
}

/// <summary>
/// A native ICodecAPI object over a transform: a vtable of IUnknown's three slots, six that answer
/// E_NOTIMPL, then SetValue; the object holds the vtable, a handle to the transform and a count.
/// </summary>
internal static unsafe class CodecApi
{
    private static readonly nint* Vtable = CreateVtable();

    private static nint* CreateVtable()
    {
        var table = (nint*)NativeMemory.AllocZeroed(10, (nuint)sizeof(nint));
        table[0] = (nint)(delegate* unmanaged<nint, Guid*, nint*, int>)&QueryInterface;
        table[1] = (nint)(delegate* unmanaged<nint, uint>)&AddRef;
        table[2] = (nint)(delegate* unmanaged<nint, uint>)&Release;
        for (var slot = 3; slot < 9; slot++) table[slot] = (nint)(delegate* unmanaged<nint, int>)&NotImplemented;
        table[9] = (nint)(delegate* unmanaged<nint, Guid*, byte*, int>)&SetValue;
        return table;
    }

    public static nint Create(IMFTransform owner)
    {
        var self = (nint*)NativeMemory.Alloc(3, (nuint)sizeof(nint));
        self[0] = (nint)Vtable;
        self[1] = GCHandle.ToIntPtr(GCHandle.Alloc(owner));
        self[2] = 1;
        return (nint)self;
    }

    [UnmanagedCallersOnly]
    private static int QueryInterface(nint self, Guid* iid, nint* result)
    {
        if (*iid != IMFTransform.CodecApiInterface) { *result = 0; return unchecked((int)0x80004002); }
        ((nint*)self)[2]++;
        *result = self;
        return 0;
    }

    [UnmanagedCallersOnly]
    private static uint AddRef(nint self) => (uint)++((nint*)self)[2];

    [UnmanagedCallersOnly]
    private static uint Release(nint self)
    {
        var fields = (nint*)self;
        var count = --fields[2];
        if (count == 0)
        {
            GCHandle.FromIntPtr(fields[1]).Free();
            NativeMemory.Free(fields);
        }
        return (uint)count;
    }

    [UnmanagedCallersOnly]
    private static int NotImplemented(nint self) => unchecked((int)0x80004001);

    /// <summary>The VARIANT's type is at offset 0 and its value at 8: VT_UI4 (19) or VT_BOOL (11).</summary>
    [UnmanagedCallersOnly]
    private static int SetValue(nint self, Guid* api, byte* variant)
    {
        try
        {
            var type = *(ushort*)variant;
            ulong value = type switch
            {
                19 => *(uint*)(variant + 8),
                11 => *(short*)(variant + 8) != 0 ? 1UL : 0UL,
                _ => *(ulong*)(variant + 8),
            };
            var owner = (IMFTransform)GCHandle.FromIntPtr(((nint*)self)[1]).Target!;
            return owner.SetCodecValue(*api, value).Code;
        }
        catch (Exception)
        {
            return unchecked((int)0x80004005);
        }
    }
}
