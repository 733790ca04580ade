/*
 * Turns columns of a series into byte blocks and back again. Each encoder writes a varint count
 * through TsBinaryWriter, then its payload. Each decoder reads with TsBinaryReader and first
 * rejects a block whose count differs from the one the caller passes in. The floating-point codecs
 * pack their per-value bits with BitWriter and read them back with BitReader. Every decoder has to
 * rebuild the same running state its encoder kept (previous value, delta, bit window); otherwise
 * every later value comes out shifted.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;

namespace Selvirio.TsFile.Core.Encoding;

/// <summary>
/// Gathers bits into a growing byte list, most significant bit first. The partial byte lives in
/// _current, with _bitCount counting how many of its bits are filled.
/// </summary>
public sealed class BitWriter
{
    private readonly List<byte> _bytes = new();
    private int _current;
    private int _bitCount;

    public void WriteBit(bool bit)
    {
        // Shifts the new bit into the low end of _current. After eight bits the byte is flushed
        // and the accumulator is reset. This bit order matches BitReader, which reads each byte
        // from bit 7 downward.
        _current = (_current << 1) | (bit ? 1 : 0);
        if (++_bitCount == 8)
        {
            _bytes.Add((byte) _current);
            _current = 0;
            _bitCount = 0;
        }
    }

    /// <summary>
    /// Emits the low valueBits bits of value, highest first; for example, value 5 with valueBits 4
    /// writes 0, 1, 0, 1. Bits above valueBits are ignored, and a valueBits of 0 writes nothing.
    /// </summary>
    public void WriteBits(ulong value, int valueBits)
    {
        for (var i = valueBits - 1; i >= 0; i--)
        {
            WriteBit(((value >> i) & 1UL) != 0UL);
        }
    }

    public byte[] ToArray()
    {
        // Copies the flushed bytes so the writer stays usable. It then left-aligns any partial
        // byte and pads it with zeros, so three pending bits 101 become 10100000. A reader cannot
        // tell padding from data, so the caller's count decides where decoding stops.
        var result = new List<byte>(_bytes);
        if (_bitCount > 0)
        {
            result.Add((byte) (_current << (8 - _bitCount)));
        }
        return result.ToArray();
    }
}

/// <summary>
/// Reads bits in the same order BitWriter wrote them, starting at bit 7 of the first byte.
/// </summary>
public ref struct BitReader
{
    private readonly ReadOnlyMemory<byte> _data;
    private int _bytePosition;
    private int _bitPosition;

    public BitReader(ReadOnlyMemory<byte> data)
    {
        _data = data;
        _bytePosition = 0;
        _bitPosition = 7;
    }

    public bool ReadBit()
    {
        // Past the last byte this throws Corrupt, so a truncated stream fails instead of yielding
        // zeros.
        if (_bytePosition >= _data.Length)
        {
            throw TsFileException.Corrupt("位流越界");
        }
        var bit = ((_data.Span[_bytePosition] >> _bitPosition) & 1) != 0;
        // Moving below bit 0 advances to bit 7 of the next byte.
        if (--_bitPosition < 0)
        {
            _bitPosition = 7;
            _bytePosition++;
        }
        return bit;
    }

    /// <summary>
    /// Builds the value most significant bit first, mirroring WriteBits. The count must be at most
    /// 64, or the earlier bits shift out.
    /// </summary>
    public ulong ReadBits(int count)
    {
        ulong value = 0;
        for (var i = 0; i < count; i++)
        {
            value = (value << 1) | (ReadBit() ? 1UL : 0UL);
        }
        return value;
    }
}

public static class TimeCodec
{
    /// <summary>
    /// Stores the count, then the first time as a fixed Int64, then the first delta, then each
    /// change in delta as a signed varint. Evenly spaced times therefore encode as zero after the
    /// first delta.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<long> times)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong) times.Length);
        if (times.Length == 0)
        {
            return writer.ToArray();
        }
        writer.WriteInt64(times[0]);
        if (times.Length == 1)
        {
            return writer.ToArray();
        }
        var prevDelta = times[1] - times[0];
        writer.WriteVarInt(prevDelta);
        // Example: the times 100, 110, 120, 135 are written as count 4, then 100, delta 10, then 0
        // and 5.
        for (var i = 2; i < times.Length; i++)
        {
            var delta = times[i] - times[i - 1];
            writer.WriteVarInt(delta - prevDelta);
            prevDelta = delta;
        }
        return writer.ToArray();
    }

    /// <summary>
    /// Rebuilds the times by carrying the running delta. With the example above, prevDelta 10 gives
    /// 110; adding 0 keeps the delta at 10 for 120; adding 5 makes it 15 for 135.
    /// </summary>
    public static long[] Decode(ReadOnlyMemory<byte> block, int count)
    {
        var reader = new TsBinaryReader(block);
        var encoded = (long) reader.ReadVarUInt();
        // The stored count must equal the one the caller expects; a mismatch means the block and
        // its metadata disagree.
        if (encoded != count)
        {
            throw TsFileException.Corrupt($"时间列点数不一致：{encoded} vs {count}");
        }
        var times = new long[count];
        if (count == 0)
        {
            return times;
        }
        times[0] = reader.ReadInt64();
        if (count == 1)
        {
            return times;
        }
        var prevDelta = reader.ReadVarInt();
        times[1] = times[0] + prevDelta;
        for (var i = 2; i < count; i++)
        {
            prevDelta += reader.ReadVarInt();
            times[i] = times[i - 1] + prevDelta;
        }
        return times;
    }
}

/// <summary>
/// Encodes status values as runs, each a varint run length followed by a fixed UInt16; for example,
/// 7, 7, 7, 2 becomes count 4, then (3, 7) and (1, 2).
/// </summary>
public static class StatusCodec
{
    public static byte[] Encode(ReadOnlySpan<ushort> statuses)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong) statuses.Length);
        var i = 0;
        while (i < statuses.Length)
        {
            var current = statuses[i];
            var runLength = 1;
            // Extends the run while the next value matches, so each pair covers a maximal run and
            // i always advances by at least one.
            while (i + runLength < statuses.Length && statuses[i + runLength] == current)
            {
                runLength++;
            }
            writer.WriteVarUInt((ulong) runLength);
            writer.WriteUInt16(current);
            i += runLength;
        }
        return writer.ToArray();
    }

    public static ushort[] Decode(ReadOnlyMemory<byte> block, int count)
    {
        var reader = new TsBinaryReader(block);
        var encoded = (long) reader.ReadVarUInt();
        if (encoded != count)
        {
            throw TsFileException.Corrupt($"状态列点数不一致：{encoded} vs {count}");
        }
        var result = new ushort[count];
        var i = 0;
        while (i < count)
        {
            // checked makes an oversized length throw instead of wrapping to a negative number.
            var runLength = checked((int) reader.ReadVarUInt());
            var status = reader.ReadUInt16();
            // Rejects zero-length runs, which would loop forever, and runs that pass count, which
            // would write beyond the array.
            if (runLength <= 0 || i + runLength > count)
            {
                throw TsFileException.Corrupt("状态游程长度非法");
            }
            for (var j = 0; j < runLength; j++)
            {
                result[i++] = status;
            }
        }
        return result;
    }
}

public static class ValueCodec
{
    /// <summary>
    /// Dispatches on the column type. values must hold boxed values of exactly the matching CLR
    /// type, because each encoder unboxes them and a mismatch throws InvalidCastException.
    /// </summary>
    public static byte[] Encode(TsDataType type, IReadOnlyList<object> values) => type switch
    {
        TsDataType.Boolean => EncodeBoolean(values),
        TsDataType.Int32 => EncodeInt32(values),
        TsDataType.Int64 => EncodeInt64(values),
        TsDataType.Double => EncodeDouble(values),
        TsDataType.Float => EncodeFloat(values),
        TsDataType.Text => EncodeText(values),
        _ => throw TsFileException.Corrupt($"unknown dataType {(byte) type}"),
    };

    /// <summary>
    /// Returns boxed values of the same CLR types the encoder accepts, so a round trip gives back
    /// equal objects.
    /// </summary>
    public static object[] Decode(TsDataType type, ReadOnlyMemory<byte> block, int count) => type switch
    {
        TsDataType.Boolean => DecodeBoolean(block, count),
        TsDataType.Int32 => DecodeInt32(block, count),
        TsDataType.Int64 => DecodeInt64(block, count),
        TsDataType.Double => DecodeDouble(block, count),
        TsDataType.Float => DecodeFloat(block, count),
        TsDataType.Text => DecodeText(block, count),
        _ => throw TsFileException.Corrupt($"unknown dataType {(byte) type}"),
    };

    /// <summary>
    /// Uses the same run layout as StatusCodec, but with one byte per run: 1 for true, 0 for false.
    /// </summary>
    private static byte[] EncodeBoolean(IReadOnlyList<object> values)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong) values.Count);
        var i = 0;
        while (i < values.Count)
        {
            var current = (bool) values[i];
            var runLength = 1;
            while (i + runLength < values.Count && (bool) values[i + runLength] == current)
            {
                runLength++;
            }
            writer.WriteVarUInt((ulong) runLength);
            writer.WriteByte(current ? (byte) 1 : (byte) 0);
            i += runLength;
        }
        return writer.ToArray();
    }

    private static object[] DecodeBoolean(ReadOnlyMemory<byte> block, int count)
    {
        var reader = new TsBinaryReader(block);
        ExpectCount(ref reader, count);
        var result = new object[count];
        var i = 0;
        while (i < count)
        {
            var runLength = checked((int) reader.ReadVarUInt());
            // Any nonzero byte reads as true.
            var value = reader.ReadByte() != 0;
            for (var j = 0; j < runLength; j++)
            {
                result[i++] = value;
            }
        }
        return result;
    }

    /// <summary>
    /// Writes each value as its signed difference from the previous one, starting from 0. The
    /// subtraction is done in long, so Int32 extremes cannot overflow it. Example: 1000, 1003, 998
    /// becomes 1000, 3, -5.
    /// </summary>
    private static byte[] EncodeInt32(IReadOnlyList<object> values)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong) values.Count);
        var prev = 0;
        foreach (int value in values)
        {
            writer.WriteVarInt((long) value - prev);
            prev = value;
        }
        return writer.ToArray();
    }

    private static object[] DecodeInt32(ReadOnlyMemory<byte> block, int count)
    {
        var reader = new TsBinaryReader(block);
        ExpectCount(ref reader, count);
        var result = new object[count];
        var prev = 0L;
        for (var i = 0; i < count; i++)
        {
            prev += reader.ReadVarInt();
            // The running sum is kept in long; checked turns a sum outside the Int32 range into an
            // OverflowException instead of a silent truncation.
            result[i] = checked((int) prev);
        }
        return result;
    }

    /// <summary>
    /// Uses the same delta scheme as Int32, with the first value stored as its difference from 0.
    /// </summary>
    private static byte[] EncodeInt64(IReadOnlyList<object> values)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong) values.Count);
        var prev = 0L;
        foreach (long value in values)
        {
            writer.WriteVarInt(value - prev);
            prev = value;
        }
        return writer.ToArray();
    }

    private static object[] DecodeInt64(ReadOnlyMemory<byte> block, int count)
    {
        var reader = new TsBinaryReader(block);
        ExpectCount(ref reader, count);
        var result = new object[count];
        var prev = 0L;
        for (var i = 0; i < count; i++)
        {
            prev += reader.ReadVarInt();
            result[i] = prev;
        }
        return result;
    }

    /// <summary>
    /// Stores the first double as its raw 64-bit pattern. Every later value is stored as its XOR
    /// with the previous pattern, inside a length-prefixed bit block. Per value, a 0 bit means
    /// unchanged. The prefix 10 means the XOR fits the last window and only those bits follow. The
    /// prefix 11 means a new window: 5 bits of leading zeros, 6 bits of trailing zeros, then the
    /// bits in between.
    /// </summary>
    private static byte[] EncodeDouble(IReadOnlyList<object> values)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong) values.Count);
        if (values.Count == 0)
        {
            return writer.ToArray();
        }
        var bits = new BitWriter();
        var prev = (ulong) BitConverter.DoubleToInt64Bits((double) values[0]);
        writer.WriteInt64((long) prev);
        // A prevLeading of -1 means there is no window yet, which forces the first nonzero XOR
        // onto the 11 path.
        int prevLeading = -1, prevTrailing = 0;
        for (var i = 1; i < values.Count; i++)
        {
            var cur = (ulong) BitConverter.DoubleToInt64Bits((double) values[i]);
            var xor = prev ^ cur;
            if (xor == 0)
            {
                bits.WriteBit(false);
            }
            else
            {
                bits.WriteBit(true);
                // Clamped to 31 because the field has only 5 bits. For an XOR of 0x0F00 the true
                // leading count is 52, so 31 is stored, trailing is 8, and 25 bits are written,
                // including the extra high zeros.
                var leading = Math.Min(BitOperations.LeadingZeroCount(xor), 31);
                var trailing = BitOperations.TrailingZeroCount(xor);
                // The window is reused only when the XOR's set bits lie inside it, so shifting
                // right by prevTrailing and keeping sig bits loses nothing.
                if (prevLeading >= 0 && leading >= prevLeading && trailing >= prevTrailing)
                {
                    bits.WriteBit(false);
                    var sig = 64 - prevLeading - prevTrailing;
                    bits.WriteBits(xor >> prevTrailing, sig);
                }
                else
                {
                    bits.WriteBit(true);
                    bits.WriteBits((ulong) leading, 5);
                    bits.WriteBits((ulong) trailing, 6);
                    var sig = 64 - leading - trailing;
                    bits.WriteBits(xor >> trailing, sig);
                    // The window changes only on this path, and the decoder updates its own at the
                    // same point, so both sides stay in step.
                    prevLeading = leading;
                    prevTrailing = trailing;
                }
            }
            prev = cur;
        }
        // Length-prefixing the bit block keeps its padding byte apart from anything written after
        // it.
        writer.WriteLengthPrefixed(bits.ToArray());
        return writer.ToArray();
    }

    private static object[] DecodeDouble(ReadOnlyMemory<byte> block, int count)
    {
        var reader = new TsBinaryReader(block);
        ExpectCount(ref reader, count);
        var result = new object[count];
        if (count == 0)
        {
            return result;
        }
        var prev = reader.ReadInt64();
        result[0] = BitConverter.Int64BitsToDouble(prev);
        // The bit reader gets only the prefixed block, so reading past its end throws Corrupt
        // instead of consuming other data.
        var bits = new BitReader(reader.ReadBytesBlock());
        int prevLeading = -1, prevTrailing = 0;
        for (var i = 1; i < count; i++)
        {
            if (bits.ReadBit())
            {
                long xor;
                if (bits.ReadBit())
                {
                    var leading = (int) bits.ReadBits(5);
                    var trailing = (int) bits.ReadBits(6);
                    // In blocks the encoder wrote, leading plus trailing is at most 63, so at
                    // least one bit is read; the bits are shifted back up by trailing.
                    xor = (long) bits.ReadBits(64 - leading - trailing) << trailing;
                    prevLeading = leading;
                    prevTrailing = trailing;
                }
                else
                {
                    xor = (long) bits.ReadBits(64 - prevLeading - prevTrailing) << prevTrailing;
                }
                // When the control bit is 0 this is skipped, which leaves prev as the repeated
                // value.
                prev ^= xor;
            }
            result[i] = BitConverter.Int64BitsToDouble(prev);
        }
        return result;
    }

    /// <summary>
    /// Applies the same XOR scheme to the 32-bit pattern, with the first value stored as a fixed
    /// Int32. Both header fields take 5 bits, and no clamp is needed: a nonzero 32-bit XOR has at
    /// most 31 leading or trailing zeros.
    /// </summary>
    private static byte[] EncodeFloat(IReadOnlyList<object> values)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong) values.Count);
        if (values.Count == 0)
        {
            return writer.ToArray();
        }
        var bits = new BitWriter();
        uint prev = (uint) BitConverter.SingleToInt32Bits((float) values[0]);
        writer.WriteInt32((int) prev);
        int prevLeading = -1, prevTrailing = 0;
        for (var i = 1; i < values.Count; i++)
        {
            var cur = (uint) BitConverter.SingleToInt32Bits((float) values[i]);
            var xor = prev ^ cur;
            if (xor == 0)
            {
                bits.WriteBit(false);
            }
            else
            {
                bits.WriteBit(true);
                var leading = BitOperations.LeadingZeroCount(xor);
                var trailing = BitOperations.TrailingZeroCount(xor);
                if (prevLeading >= 0 && leading >= prevLeading && trailing >= prevTrailing)
                {
                    bits.WriteBit(false);
                    var sig = 32 - prevLeading - prevTrailing;
                    bits.WriteBits(xor >> prevTrailing, sig);
                }
                else
                {
                    bits.WriteBit(true);
                    bits.WriteBits((uint) leading, 5);
                    bits.WriteBits((uint) trailing, 5);
                    var sig = 32 - leading - trailing;
                    bits.WriteBits(xor >> trailing, sig);
                    prevLeading = leading;
                    prevTrailing = trailing;
                }
            }
            prev = cur;
        }
        writer.WriteLengthPrefixed(bits.ToArray());
        return writer.ToArray();
    }

    private static object[] DecodeFloat(ReadOnlyMemory<byte> block, int count)
    {
        var reader = new TsBinaryReader(block);
        ExpectCount(ref reader, count);
        var result = new object[count];
        if (count == 0)
        {
            return result;
        }
        uint prev = (uint) reader.ReadInt32();
        result[0] = BitConverter.Int32BitsToSingle((int) prev);
        var bits = new BitReader(reader.ReadBytesBlock());
        int prevLeading = -1, prevTrailing = 0;
        for (var i = 1; i < count; i++)
        {
            if (bits.ReadBit())
            {
                uint xor;
                if (bits.ReadBit())
                {
                    var leading = (int) bits.ReadBits(5);
                    var trailing = (int) bits.ReadBits(5);
                    // ReadBits returns a ulong, so the shift happens in 64 bits before the result
                    // is narrowed to uint.
                    xor = (uint) (bits.ReadBits(32 - leading - trailing) << trailing);
                    prevLeading = leading;
                    prevTrailing = trailing;
                }
                else
                {
                    xor = (uint) (bits.ReadBits(32 - prevLeading - prevTrailing) << prevTrailing);
                }
                prev ^= xor;
            }
            result[i] = BitConverter.Int32BitsToSingle((int) prev);
        }
        return result;
    }

    private static byte[] EncodeText(IReadOnlyList<object> values)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong) values.Count);
        // The foreach unboxes each element to string; a non-string element throws
        // InvalidCastException.
        foreach (string value in values)
        {
            writer.WriteVarString(value);
        }
        return writer.ToArray();
    }

    private static object[] DecodeText(ReadOnlyMemory<byte> block, int count)
    {
        var reader = new TsBinaryReader(block);
        ExpectCount(ref reader, count);
        var result = new object[count];
        for (var i = 0; i < count; i++)
        {
            result[i] = reader.ReadVarString();
        }
        return result;
    }

    /// <summary>
    /// Every value block starts with its own count, which is checked here against the caller's
    /// count before any payload is read.
    /// </summary>
    private static void ExpectCount(ref TsBinaryReader reader, int count)
    {
        var encoded = (long) reader.ReadVarUInt();
        if (encoded != count)
        {
            throw TsFileException.Corrupt($"值列点数不一致：{encoded} vs {count}");
        }
    }
}
