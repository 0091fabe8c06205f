/*
 * Converts H.264 access units between start-code framing and length-prefixed framing.
 * SplitNalUnits finds the units between start codes. ToAvcc uses it to drop SEI and delimiter
 * units, lift out the SPS and PPS, and length-prefix what remains. In the other direction,
 * AnnexBLength and WriteAnnexB share one walk, LengthPrefixedUnits, so the size computed and the
 * bytes written agree. FromLengthPrefixed calls the two in that order to fill a new array.
 */
using System.Buffers.Binary;

namespace RemoteConnect.Core.Media;

/// <summary>
/// An access unit in AVCC form, with the keyframe's H.264 parameter sets peeled out as raw
/// (unescaped) NAL units so they can travel out of band.
/// </summary>
public sealed record AvccAccessUnit(byte[]? Sps, byte[]? Pps, byte[] Avcc, bool IsKeyframe);

/// <summary>
/// H.264 NAL framing between two byte formats: Annex B (0x00000001 start codes, SPS/PPS
/// travelling inline in the stream) and AVCC (length prefixes).
/// </summary>
public static class AnnexB
{
    // SEI and access unit delimiters carry no picture data and are dropped on conversion.
    public const byte NalIdr = 5, NalSei = 6, NalSps = 7, NalPps = 8, NalAud = 9;

    /// <summary>
    /// Splits an Annex B stream into NAL units — start codes and their trailing zero padding
    /// stripped. Views into <paramref name="data"/>: the caller keeps that alive while they live.
    /// </summary>
    public static List<ReadOnlyMemory<byte>> SplitNalUnits(ReadOnlyMemory<byte> data)
    {
        var units = new List<ReadOnlyMemory<byte>>();
        var span = data.Span;
        // Stays -1 until the first start code is seen, so bytes before it, such as the leading
        // zero of a four-byte 00 00 00 01, never form a unit.
        int unitStart = -1;

        int i = 0;
        while (i + 2 < span.Length)
        {
            // Only the three-byte pattern is matched. In a four-byte start code the extra zero
            // sits at the tail of the previous unit, and Trim removes it: 67 AA 00 00 00 01 68
            // gives a first unit of 67 AA.
            if (span[i] == 0 && span[i + 1] == 0 && span[i + 2] == 1)
            {
                if (unitStart >= 0) units.Add(Trim(data, unitStart, i));
                i += 3;
                unitStart = i;
            }
            else
            {
                i++;
            }
        }
        // The final unit runs to the end of the data. A start code right at the end adds nothing.
        if (unitStart >= 0 && unitStart < span.Length)
            units.Add(Trim(data, unitStart, span.Length));
        return units;
    }

    /// <summary>Drops the zero bytes before the next start code off this unit's tail.</summary>
    private static ReadOnlyMemory<byte> Trim(ReadOnlyMemory<byte> data, int start, int end)
    {
        var span = data.Span;
        while (end > start && span[end - 1] == 0) end--;
        return data.Slice(start, end - start);
    }

    /// <summary>An Annex B access unit as AVCC, peeling out the parameter sets.</summary>
    public static AvccAccessUnit ToAvcc(ReadOnlyMemory<byte> annexB)
    {
        byte[]? sps = null, pps = null;
        bool keyframe = false;

        using var avcc = new MemoryStream(annexB.Length + 16);
        Span<byte> length = stackalloc byte[4];

        foreach (var nal in SplitNalUnits(annexB))
        {
            if (nal.Length == 0) continue;
            // The NAL type is the low five bits of the header byte: 0x65 gives 5 (IDR), 0x67 gives
            // 7 (SPS) and 0x68 gives 8 (PPS).
            switch ((byte)(nal.Span[0] & 0x1F))
            {
                case NalSei:
                case NalAud:
                    continue;
                // If several are present, only the last SPS and the last PPS are kept. They leave
                // the AVCC payload and go into the record's own fields.
                case NalSps: sps = nal.ToArray(); continue;
                case NalPps: pps = nal.ToArray(); continue;
                // Unlike the cases above, this one breaks rather than continues, so the IDR slice
                // is still written. Types not listed also fall through to the write.
                case NalIdr: keyframe = true; break;
            }
            // Four-byte big-endian length prefix: a 300-byte unit is written as 00 00 01 2C
            // followed by its bytes.
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)nal.Length);
            avcc.Write(length);
            avcc.Write(nal.Span);
        }
        return new AvccAccessUnit(sps, pps, avcc.ToArray(), keyframe);
    }

    // ---- AVCC → Annex B ---------------------------------------------------------------------

    private static ReadOnlySpan<byte> StartCode => [0, 0, 0, 1];

    /// <summary>
    /// Byte count of the Annex B form of a length-prefixed sample: the out-of-band parameter sets
    /// first, as they must precede their first slice. Walks the prefixes exactly as
    /// <see cref="WriteAnnexB"/> writes them.
    /// </summary>
    public static int AnnexBLength(
        ReadOnlySpan<byte> sample, int lengthSize, IReadOnlyList<byte[]>? parameterSets = null)
    {
        int total = 0;
        if (parameterSets is not null)
            foreach (var ps in parameterSets)
                total += StartCode.Length + ps.Length;
        foreach (var (_, length) in LengthPrefixedUnits(sample, lengthSize))
            total += StartCode.Length + length;
        return total;
    }

    /// <summary>
    /// A length-prefixed access unit as Annex B, written into <paramref name="destination"/>.
    /// Returns the bytes written — <paramref name="destination"/> needs at least
    /// <see cref="AnnexBLength"/> bytes.
    /// </summary>
    public static int WriteAnnexB(
        ReadOnlySpan<byte> sample, int lengthSize,
        IReadOnlyList<byte[]>? parameterSets, Span<byte> destination)
    {
        int written = 0;

        if (parameterSets is not null)
            foreach (var ps in parameterSets)
            {
                // The span slicing and CopyTo throw if destination is shorter than AnnexBLength,
                // with the earlier bytes already written.
                StartCode.CopyTo(destination[written..]);
                written += StartCode.Length;
                ps.CopyTo(destination[written..]);
                written += ps.Length;
            }
        foreach (var (start, length) in LengthPrefixedUnits(sample, lengthSize))
        {
            StartCode.CopyTo(destination[written..]);
            written += StartCode.Length;
            sample.Slice(start, length).CopyTo(destination[written..]);
            written += length;
        }
        return written;
    }

    /// <summary>
    /// A length-prefixed access unit as an Annex B array — the allocating form, for callers
    /// that must own the result.
    /// </summary>
    public static byte[] FromLengthPrefixed(
        ReadOnlySpan<byte> sample, int lengthSize, IReadOnlyList<byte[]>? parameterSets = null)
    {
        var output = new byte[AnnexBLength(sample, lengthSize, parameterSets)];
        int written = WriteAnnexB(sample, lengthSize, parameterSets, output);
        // Both calls walk the same units, so written normally equals the array length, and the
        // slice only trims when the two differ.
        return written == output.Length ? output : output[..written];
    }

    /// <summary>
    /// Offsets and lengths of each prefixed unit. Malformed framing ends the walk early: a bad
    /// sample must not hand its decoder garbage, and every unit before the corruption is sound.
    /// </summary>
    private static List<(int Start, int Length)> LengthPrefixedUnits(
        ReadOnlySpan<byte> sample, int lengthSize)
    {
        var units = new List<(int Start, int Length)>();
        // A prefix width outside one to four bytes yields no units, so both callers then produce
        // only the parameter sets.
        if (lengthSize is < 1 or > 4) return units;

        int at = 0;
        while (at + lengthSize <= sample.Length)
        {
            int length = 0;
            for (int i = 0; i < lengthSize; i++)
                length = (length << 8) | sample[at + i];
            at += lengthSize;
            // The walk ends on a zero length, on a four-byte prefix with its top bit set (negative
            // as an int), or on a length that runs past the sample. Units already found are kept.
            if (length <= 0 || length > sample.Length - at)
                break;
            units.Add((at, length));
            at += length;
        }
        return units;
    }
}
