/*
 * Turns lists of input events into one byte array and back. Encode walks the batch and, through
 * BigEndianWriter, writes a two-byte event count and then, for each event, a one-byte opcode
 * followed by that event's fields in a fixed order. Decode mirrors this with BigEndianReader,
 * which keeps a single offset into the input and turns any short read into
 * MalformedFrameException. Multi-byte integers are big-endian and doubles travel as their 64-bit
 * pattern, so the field order for each opcode must stay identical in Encode and Decode.
 */
using System.Buffers.Binary;
using System.Text;

namespace RemoteConnect.Core.Protocol;

/// <summary>The device input vocabulary. Coordinates travel as IEEE-754 doubles on the wire — never promote them to a wider representation.</summary>
public abstract record InputEvent
{
    public sealed record PointerMoveAbsolute(double X, double Y) : InputEvent;

    public sealed record PointerMoveRelative(double Dx, double Dy) : InputEvent;

    public sealed record PointerDown(PointerButton Button) : InputEvent;

    public sealed record PointerUp(PointerButton Button) : InputEvent;

    public sealed record Scroll(double Dx, double Dy, bool Precise) : InputEvent;

    public sealed record KeyDown(ushort KeyCode, KeyModifiers Modifiers) : InputEvent;

    public sealed record KeyUp(ushort KeyCode, KeyModifiers Modifiers) : InputEvent;

    public sealed record Text(string Value) : InputEvent;
}

public static class InputEventCodec
{
    /// <summary>
    /// These byte values are the opcodes on the wire; renumbering one breaks decoding of data
    /// written with the old value, and Decode rejects any byte not listed here, including 0.
    /// </summary>
    private enum Opcode : byte
    {
        PointerMoveAbsolute = 1,
        PointerMoveRelative = 2,
        PointerDown = 3,
        PointerUp = 4,
        Scroll = 5,
        KeyDown = 6,
        KeyUp = 7,
        Text = 8,
    }

    /// <summary>Serializes a batch of input events: <c>u16 count</c> followed by one record per event. Unknown event types are a programming error, not bad peer input.</summary>
    public static byte[] Encode(IReadOnlyList<InputEvent> events)
    {
        var writer = new BigEndianWriter();
        // The count comes before any record; for example, a batch holding one KeyDown is 2 count
        // bytes plus opcode, two-byte key code and modifier byte, 6 bytes in total.
        writer.UInt16((ushort)events.Count);
        foreach (var ev in events)
        {
            switch (ev)
            {
                case InputEvent.PointerMoveAbsolute e:
                    writer.Byte((byte)Opcode.PointerMoveAbsolute);
                    writer.Double(e.X);
                    writer.Double(e.Y);
                    break;
                case InputEvent.PointerMoveRelative e:
                    writer.Byte((byte)Opcode.PointerMoveRelative);
                    writer.Double(e.Dx);
                    writer.Double(e.Dy);
                    break;
                case InputEvent.PointerDown e:
                    writer.Byte((byte)Opcode.PointerDown);
                    writer.Byte((byte)e.Button);
                    break;
                case InputEvent.PointerUp e:
                    writer.Byte((byte)Opcode.PointerUp);
                    writer.Byte((byte)e.Button);
                    break;
                case InputEvent.Scroll e:
                    writer.Byte((byte)Opcode.Scroll);
                    writer.Double(e.Dx);
                    writer.Double(e.Dy);
                    // A Scroll record is 18 bytes: the opcode, two doubles, then this flag as 1 or
                    // 0.
                    writer.Byte(e.Precise ? (byte)1 : (byte)0);
                    break;
                case InputEvent.KeyDown e:
                    writer.Byte((byte)Opcode.KeyDown);
                    writer.UInt16(e.KeyCode);
                    writer.Byte((byte)e.Modifiers);
                    break;
                case InputEvent.KeyUp e:
                    writer.Byte((byte)Opcode.KeyUp);
                    writer.UInt16(e.KeyCode);
                    writer.Byte((byte)e.Modifiers);
                    break;
                case InputEvent.Text e:
                    // The length prefix is the UTF-8 byte count, not the character count, so "hi"
                    // becomes the opcode, 00 00 00 02, then two bytes.
                    var utf8 = Encoding.UTF8.GetBytes(e.Value);
                    writer.Byte((byte)Opcode.Text);
                    writer.UInt32((uint)utf8.Length);
                    writer.Bytes(utf8);
                    break;
                default:
                    throw new ArgumentException($"unknown input event {ev.GetType().Name}");
            }
        }
        return writer.ToArray();
    }

    /// <summary>Inverse of <see cref="Encode"/>: reads the opcode, then exactly the fields that opcode carries. A bad opcode, bad button, or truncated payload throws <see cref="MalformedFrameException"/>.</summary>
    public static List<InputEvent> Decode(ReadOnlySpan<byte> data)
    {
        var reader = new BigEndianReader(data);
        var count = reader.UInt16();
        // Capacity comes from the u16 count, so at most 65535 slots are reserved before any record
        // is checked.
        var events = new List<InputEvent>(count);
        for (var i = 0; i < count; i++)
        {
            var opcode = (Opcode)reader.Byte();
            // C# evaluates arguments left to right, so the nested reader calls consume fields in
            // the order Encode wrote them. The Scroll flag is true only for byte 1 and any other
            // value reads as false. A Text length above int.MaxValue turns negative after the
            // cast, and Take rejects it.
            events.Add(opcode switch
            {
                Opcode.PointerMoveAbsolute => new InputEvent.PointerMoveAbsolute(reader.Double(), reader.Double()),
                Opcode.PointerMoveRelative => new InputEvent.PointerMoveRelative(reader.Double(), reader.Double()),
                Opcode.PointerDown => new InputEvent.PointerDown(ReadButton(ref reader)),
                Opcode.PointerUp => new InputEvent.PointerUp(ReadButton(ref reader)),
                Opcode.Scroll => new InputEvent.Scroll(reader.Double(), reader.Double(), reader.Byte() == 1),
                Opcode.KeyDown => new InputEvent.KeyDown(reader.UInt16(), (KeyModifiers)reader.Byte()),
                Opcode.KeyUp => new InputEvent.KeyUp(reader.UInt16(), (KeyModifiers)reader.Byte()),
                Opcode.Text => new InputEvent.Text(Encoding.UTF8.GetString(reader.Bytes((int)reader.UInt32()))),
                _ => throw new MalformedFrameException($"unknown input opcode {(byte)opcode}"),
            });
        }
        return events;
    }

    /// <summary>
    /// Only bytes 0 through 2 are accepted. The reader is passed by ref because it is a struct: a
    /// copy would advance its own offset while the caller's stayed put.
    /// </summary>
    private static PointerButton ReadButton(ref BigEndianReader reader)
    {
        var value = reader.Byte();
        if (value > 2)
            throw new MalformedFrameException($"bad pointer button {value}");
        return (PointerButton)value;
    }
}

/// <summary>
/// Big-endian writer over a <see cref="MemoryStream"/>. The framework's
/// <see cref="System.Buffers.Binary.BinaryPrimitives"/> write only into spans,
/// so a small reused scratch buffer bridges them onto the growable stream.
/// </summary>
internal sealed class BigEndianWriter
{
    private readonly MemoryStream _stream = new();
    /// <summary>
    /// Eight bytes covers the widest write, UInt64, and each write copies out only the prefix it
    /// just filled.
    /// </summary>
    private readonly byte[] _scratch = new byte[8];

    public void Byte(byte value) => _stream.WriteByte(value);
    public void UInt16(ushort value) { BinaryPrimitives.WriteUInt16BigEndian(_scratch, value); _stream.Write(_scratch, 0, 2); }
    public void UInt32(uint value) { BinaryPrimitives.WriteUInt32BigEndian(_scratch, value); _stream.Write(_scratch, 0, 4); }
    public void UInt64(ulong value) { BinaryPrimitives.WriteUInt64BigEndian(_scratch, value); _stream.Write(_scratch, 0, 8); }
    /// <summary>
    /// Doubles go out as their raw bit pattern, so values such as NaN or negative zero round-trip
    /// unchanged.
    /// </summary>
    public void Double(double value) => UInt64(BitConverter.DoubleToUInt64Bits(value));
    public void Bytes(ReadOnlySpan<byte> value) => _stream.Write(value);
    public byte[] ToArray() => _stream.ToArray();
}

/// <summary>Big-endian reader for input-event payloads. Every read bounds-checks and throws <see cref="MalformedFrameException"/> rather than surfacing a raw framework exception.</summary>
internal ref struct BigEndianReader
{
    private readonly ReadOnlySpan<byte> _data;
    /// <summary>
    /// Starts at 0, and only Take advances it.
    /// </summary>
    private int _offset;

    public BigEndianReader(ReadOnlySpan<byte> data)
    {
        _data = data;
    }

    public int Remaining => _data.Length - _offset;

    private ReadOnlySpan<byte> Take(int count)
    {
        // The negative check catches lengths that went below zero in a cast. Both failures throw
        // before the offset moves.
        if (count < 0 || Remaining < count)
            throw new MalformedFrameException("truncated payload");
        var slice = _data.Slice(_offset, count);
        _offset += count;
        return slice;
    }

    public byte Byte() => Take(1)[0];
    public ushort UInt16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    public uint UInt32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public ulong UInt64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
    public double Double() => BitConverter.UInt64BitsToDouble(UInt64());
    /// <summary>
    /// Copies the slice into a new array, so the result outlives the span.
    /// </summary>
    public byte[] Bytes(int count) => Take(count).ToArray();
}
