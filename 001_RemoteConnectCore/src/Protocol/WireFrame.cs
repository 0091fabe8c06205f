/*
 * One frame on the wire: a big-endian u32 length that counts the type byte and the payload, the
 * type byte, then the payload. WireFrameDecoder gathers stream bytes until a whole frame is there.
 * ControlCoding carries control messages as UTF-8 JSON payloads, and FileData prefixes each chunk
 * of a file with its transfer id.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteConnect.Core.Protocol;

/// <summary>A frame whose bytes or JSON could not be read.</summary>
public sealed class MalformedFrameException : Exception
{
    public MalformedFrameException(string message) : base(message) { }
}

public sealed record WireFrame(FrameType Type, byte[] Payload)
{
    /// <summary>The largest length field accepted, type byte included.</summary>
    public const int MaxLength = 64 * 1024 * 1024;

    public static WireFrame Empty(FrameType type) => new(type, []);

    public byte[] Encode()
    {
        var bytes = new byte[5 + Payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)(1 + Payload.Length));
        bytes[4] = (byte)Type;
        Payload.CopyTo(bytes, 5);
        return bytes;
    }
}

/// <summary>Splits a byte stream into frames; bytes of a partial frame wait for the next Append.</summary>
public sealed class WireFrameDecoder
{
    private byte[] _buffer = new byte[64 * 1024];
    private int _start;
    private int _end;

    public void Append(ReadOnlySpan<byte> data)
    {
        if (_buffer.Length - _end < data.Length)
        {
            var held = _end - _start;
            var grown = held + data.Length > _buffer.Length ? new byte[Math.Max(_buffer.Length * 2, held + data.Length)] : _buffer;
            Buffer.BlockCopy(_buffer, _start, grown, 0, held);
            _buffer = grown;
            _start = 0;
            _end = held;
        }
        data.CopyTo(_buffer.AsSpan(_end));
        _end += data.Length;
    }

    public bool TryRead(out WireFrame frame)
    {
        frame = null!;
        if (_end - _start < 4) return false;
        var length = BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(_start));
        if (length < 1 || length > WireFrame.MaxLength) throw new MalformedFrameException($"bad frame length {length}");
        if (_end - _start - 4 < length) return false;
        frame = new WireFrame((FrameType)_buffer[_start + 4], _buffer.AsSpan(_start + 5, (int)length - 1).ToArray());
        _start += 4 + (int)length;
        if (_start == _end) _start = _end = 0;
        return true;
    }
}

/// <summary>JSON control messages inside frames.</summary>
public static class ControlCoding
{
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static WireFrame Frame<T>(FrameType type, T message) =>
        new(type, JsonSerializer.SerializeToUtf8Bytes(message, Options));

    public static T Decode<T>(ReadOnlySpan<byte> payload)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(payload, Options)
                ?? throw new MalformedFrameException("empty " + typeof(T).Name);
        }
        catch (JsonException e)
        {
            throw new MalformedFrameException($"bad {typeof(T).Name}: {e.Message}");
        }
    }
}

/// <summary>A FileData payload: the u32 transfer id, then the chunk's bytes.</summary>
public static class FileData
{
    public static byte[] Encode(uint id, ReadOnlySpan<byte> data)
    {
        var w = new BigEndianWriter();
        w.UInt32(id);
        w.Bytes(data);
        return w.ToArray();
    }

    public static (uint Id, byte[] Data) Decode(ReadOnlySpan<byte> payload)
    {
        var r = new BigEndianReader(payload);
        var id = r.UInt32();
        return (id, r.Bytes(r.Remaining));
    }
}
