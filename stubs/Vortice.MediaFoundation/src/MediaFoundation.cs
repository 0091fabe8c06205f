/*
 * Stand-in for the Vortice.MediaFoundation package, which is not served. It holds only the members
 * RemoteConnect's H264Encoder and VideoDecoder call: attribute stores, media types, samples and
 * buffers, the transform enumeration and the result codes. The transforms it offers do their
 * H.264 (and HEVC decoding) work through FFmpeg; see Transforms.cs. No hardware transform exists.
 */
using System.Collections;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class ResultCode
{
    public static readonly Result TransformNeedMoreInput = new(0xC00D6D72u);
    public static readonly Result TransformStreamChange = new(0xC00D6D61u);
    public static readonly Result Notaccepting = new(0xC00D36B5u);
    public static readonly Result NoMoreTypes = new(0xC00D36B9u);
    public static readonly Result InvalidMediaType = new(0xC00D36B4u);
    public static readonly Result AttributeNotFound = new(0xC00D36E6u);
    public static readonly Result Fail = new(0x80004005u);
    public static readonly Result NoInterface = new(0x80004002u);
}

public enum TMessageType
{
    MessageCommandFlush = 0,
    MessageCommandDrain = 1,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
    CommandFlush = MessageCommandFlush,
    CommandDrain = MessageCommandDrain,
    NotifyBeginStreaming = MessageNotifyBeginStreaming,
    NotifyEndOfStream = MessageNotifyEndOfStream,
    NotifyStartOfStream = MessageNotifyStartOfStream,
}

public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
    TransformDrainComplete = 603,
}

[Flags]
public enum EnumFlag : uint
{
    SyncMft = 0x1, Hardware = 0x4, LocalMft = 0x10, SortAndFilter = 0x40,
}

[Flags]
public enum ProcessOutputFlags { None = 0 }

[Flags]
public enum ProcessOutputStatus { None = 0 }

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public IMFCollection? Events;
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Hevc = new("43564548-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MinimumDisplayAperture = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    public static readonly Guid GeometricAperture = new("66758743-7e5f-400d-980a-aa8596c85696");
    public static readonly Guid YuvMatrix = new("3e5d0d0b-7ab0-4c1b-8a9c-aa5f4d6a0e5c");
    public static readonly Guid VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}

/// <summary>A key-value store, as every Media Foundation object carries.</summary>
public class IMFAttributes : IDisposable
{
    private readonly Dictionary<Guid, object> _values = [];

    public void Set(Guid key, uint value) { lock (_values) _values[key] = value; }
    public void Set(Guid key, ulong value) { lock (_values) _values[key] = value; }
    public void Set(Guid key, Guid value) { lock (_values) _values[key] = value; }
    public void Set(Guid key, string value) { lock (_values) _values[key] = value; }

    /// <summary>
    /// A value stored under another type also throws AttributeNotFound in this stub, whereas the
    /// real getters report a type mismatch (MF_E_INVALIDTYPE).
    /// </summary>
    private T Get<T>(Guid key)
    {
        lock (_values)
            return _values.TryGetValue(key, out var value) && value is T typed
                ? typed
                : throw new SharpGenException(ResultCode.AttributeNotFound, "attribute not set", null);
    }

    public Guid GetGUID(Guid key) => Get<Guid>(key);
    public ulong GetUInt64(Guid key) => Get<ulong>(key);
    public byte[] GetBlob(Guid key) => Get<byte[]>(key);
    public string? GetAllocatedString(Guid key) => Get<string>(key);

    internal bool TryGet<T>(Guid key, out T value)
    {
        lock (_values)
        {
            if (_values.TryGetValue(key, out var found) && found is T typed) { value = typed; return true; }
            value = default!;
            return false;
        }
    }

    /// <summary>
    /// Disposing releases nothing in this stub; the Vortice wrapper releases its COM reference.
    /// </summary>
    public virtual void Dispose() { }
}

public sealed class IMFMediaType : IMFAttributes;

public sealed class IMFCollection : IDisposable
{
    public void Dispose() { }
}

/// <summary>Memory held on the pinned heap, so a lock's pointer stays valid.</summary>
public class IMFMediaBuffer : IDisposable
{
    internal readonly byte[] Data;

    internal IMFMediaBuffer(int maxLength) => Data = GC.AllocateArray<byte>(maxLength, pinned: true);

    public int CurrentLength { get; set; }

    public unsafe void Lock(out nint data, out int maxLength, out int currentLength)
    {
        data = (nint)System.Runtime.CompilerServices.Unsafe.AsPointer(ref Data[0]);
        maxLength = Data.Length;
        currentLength = CurrentLength;
    }

    public void Unlock() { }

    internal ReadOnlySpan<byte> Span => Data.AsSpan(0, CurrentLength);

    /// <summary>These buffers are plain memory: none is a 2D buffer.</summary>
    public T? QueryInterfaceOrNull<T>() where T : class => this as T;

    public void Dispose() { }
}

public sealed class IMF2DBuffer : IMFMediaBuffer
{
    private IMF2DBuffer() : base(1) { }

    /// <summary>
    /// Always throws in this stub, where the real Lock2D returns the first scanline and its pitch.
    /// </summary>
    public void Lock2D(out nint scanline0, out int pitch) => throw new NotSupportedException();
    public void Unlock2D() { }
}

public sealed class IMFSample : IMFAttributes
{
    private readonly List<IMFMediaBuffer> _buffers = [];

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => _buffers.Add(buffer);

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        if (_buffers.Count == 1) return _buffers[0];
        var joined = new IMFMediaBuffer(Math.Max(1, _buffers.Sum(b => b.CurrentLength)));
        foreach (var buffer in _buffers)
        {
            buffer.Span.CopyTo(joined.Data.AsSpan(joined.CurrentLength));
            joined.CurrentLength += buffer.CurrentLength;
        }
        _buffers.Clear();
        _buffers.Add(joined);
        return joined;
    }
}

public sealed class IMFMediaEvent : IDisposable
{
    public MediaEventTypes EventType { get; init; }
    public void Dispose() { }
}

/// <summary>Only asynchronous (hardware) transforms raise events, and this stand-in has none.</summary>
public abstract class IMFMediaEventGenerator : IDisposable
{
    public abstract IMFMediaEvent GetEvent(uint flags);
    public void Dispose() { }
}

public sealed class IMFActivate : IMFAttributes
{
    private readonly Func<IMFTransform> _create;

    internal IMFActivate(string name, Func<IMFTransform> create)
    {
        _create = create;
        Set(TransformAttributeKeys.MftFriendlyNameAttribute, name);
    }

    /// <summary>
    /// Creates a new transform on every call, unlike the real ActivateObject, which returns the
    /// same instance on later calls until the object is shut down or detached.
    /// </summary>
    public T ActivateObject<T>() where T : IMFTransform => (T)_create();
}

public sealed class IMFActivateCollection(List<IMFActivate> items) : IEnumerable<IMFActivate>, IDisposable
{
    public IEnumerator<IMFActivate> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public static class MediaFactory
{
    /// <summary>
    /// Ignores lite and initialises nothing, always returning Ok, where the real MFStartup starts
    /// up Media Foundation.
    /// </summary>
    public static Result MFStartup(bool lite) => Result.Ok;

    public static IMFMediaType MFCreateMediaType() => new();

    public static IMFSample MFCreateSample() => new();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(Math.Max(1, maxLength));

    public static ulong PackSize(uint width, uint height) => ((ulong)width << 32) | height;

    public static void UnpackSize(ulong packed, out uint width, out uint height)
    {
        width = (uint)(packed >> 32);
        height = (uint)packed;
    }

    public static uint MFGetAttributeUInt32(IMFAttributes attributes, Guid key, uint defaultValue) =>
        attributes.TryGet<uint>(key, out var value) ? value : defaultValue;

    /// <summary>
    /// The FFmpeg transforms matching the category and types. Hardware asks find nothing here;
    /// a machine without FFmpeg's libraries fails the call as the real enumeration fails.
    /// </summary>
    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? input, RegisterTypeInfo? output)
    {
        var found = new List<IMFActivate>();
        if ((flags & (uint)EnumFlag.Hardware) != 0) return new IMFActivateCollection(found);
        try
        {
            if (category == TransformCategoryGuids.VideoEncoder && output?.GuidSubtype == VideoFormatGuids.H264
                && (input is null || input.Value.GuidSubtype == VideoFormatGuids.NV12)
                && FFmpegEncoderTransform.Available() is { } encoder)
                found.Add(new IMFActivate($"FFmpeg {encoder} H.264 encoder", () => new FFmpegEncoderTransform(encoder)));
            if (category == TransformCategoryGuids.VideoDecoder && input?.GuidSubtype is { } subtype
                && (subtype == VideoFormatGuids.H264 || subtype == VideoFormatGuids.Hevc))
            {
                var name = subtype == VideoFormatGuids.H264 ? "h264" : "hevc";
                if (FFmpegDecoderTransform.Available(name))
                    found.Add(new IMFActivate($"FFmpeg {name} decoder", () => new FFmpegDecoderTransform(name)));
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or NotSupportedException)
        {
            throw new SharpGenException(ResultCode.Fail, "FFmpeg's libraries can't be loaded: " + e.Message, e);
        }
        return new IMFActivateCollection(found);
    }
}
