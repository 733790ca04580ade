/*
 * Provides the byte-level encoding the format is built on. TsBinaryWriter appends little-endian
 * fixed-width integers, doubles as raw 64-bit patterns, LEB128-style varints, zigzag signed
 * varints and varint-length-prefixed byte strings to a growing memory buffer. TsBinaryReader reads
 * the same encodings back from a memory block while advancing a position. Every read checks the
 * remaining length first and reports a shortage as a corrupt-file error, so truncated input fails
 * instead of reading past the end.
 */
using System.Buffers.Binary;
using System.Text;

namespace Selvirio.TsFile.Core;

/// <summary>
/// 定宽与 varint 编码的二进制写入流（小端）。
/// </summary>
public sealed class TsBinaryWriter
{
    private readonly MemoryStream _stream = new();

    public long Length => _stream.Length;

    public TsBinaryWriter WriteByte(byte value) { _stream.WriteByte(value); return this; }
    public TsBinaryWriter WriteUInt16(ushort value) => WriteRaw(value, 2);
    public TsBinaryWriter WriteInt32(int value) => WriteRaw((uint)value, 4);
    /// <summary>
    /// Writes the two's-complement bits low byte first; ReadInt64 casts them back, so negative
    /// values round-trip.
    /// </summary>
    public TsBinaryWriter WriteInt64(long value)
    {
        var bits = (ulong)value;
        for (var index = 0; index < 8; index++)
        {
            _stream.WriteByte((byte)(bits & 0xFF));
            bits >>= 8;
        }
        return this;
    }
    public TsBinaryWriter WriteDouble(double value) => WriteInt64(BitConverter.DoubleToInt64Bits(value));
    /// <summary>
    /// Seven bits per byte, low group first, with the high bit set on every byte but the last.
    /// Example: 300 becomes 0xAC (44 plus the continuation bit) then 0x02.
    /// </summary>
    public TsBinaryWriter WriteVarUInt(ulong value)
    {
        while (value >= 0x80)
        {
            _stream.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }
        _stream.WriteByte((byte)value);
        return this;
    }
    /// <summary>
    /// Zigzag keeps small magnitudes short: 0→0, -1→1, 1→2, -2→3.
    /// </summary>
    public TsBinaryWriter WriteVarInt(long value) => WriteVarUInt((ulong)((value << 1) ^ (value >> 63)));
    /// <summary>
    /// The prefix counts UTF-8 bytes, not characters.
    /// </summary>
    public TsBinaryWriter WriteVarString(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        WriteVarUInt((ulong)bytes.Length);
        _stream.Write(bytes, 0, bytes.Length);
        return this;
    }
    public TsBinaryWriter WriteBytes(ReadOnlySpan<byte> bytes)
    {
        _stream.Write(bytes);
        return this;
    }
    // 长度前缀 + 内容
    public TsBinaryWriter WriteLengthPrefixed(ReadOnlySpan<byte> bytes)
    {
        WriteVarUInt((ulong)bytes.Length);
        _stream.Write(bytes);
        return this;
    }

    public byte[] ToArray() => _stream.ToArray();

    private TsBinaryWriter WriteRaw(uint value, int bytes)
    {
        for (var index = 0; index < bytes; index++)
        {
            _stream.WriteByte((byte)(value & 0xFF));
            value >>= 8;
        }
        return this;
    }
}

/// <summary>
/// 配套读取器。
/// </summary>
public ref struct TsBinaryReader
{
    /// <summary>
    /// Because the reader is a ref struct, a callee's reads advance the caller's position only when
    /// it is passed by ref, as PageStat.ReadFrom does.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _data;
    private int _position;

    public TsBinaryReader(ReadOnlyMemory<byte> data)
    {
        _data = data;
        _position = 0;
    }

    public int Position => _position;
    public long Remaining => _data.Length - _position;
    public bool End => _position >= _data.Length;

    public byte ReadByte()
    {
        Require(1);
        return _data.Span[_position++];
    }
    public ushort ReadUInt16() => (ushort)ReadRaw(2);
    public int ReadInt32() => (int)ReadRaw(4);
    public long ReadInt64() => (long)ReadRaw(8);
    public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadInt64());

    /// <summary>
    /// Accepts at most 10 bytes; a continuation bit still set on the tenth byte is reported as
    /// corrupt.
    /// </summary>
    public ulong ReadVarUInt()
    {
        ulong result = 0;
        var shift = 0;
        while (true)
        {
            var b = ReadByte();
            result |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) 
                return result;
            shift += 7;
            if (shift > 63) 
                throw TsFileException.Corrupt("varint 超长");
        }
    }

    public long ReadVarInt()
    {
        var u = ReadVarUInt();
        // Reverses zigzag, for example 3 → 1 xor -1 = -2.
        return (long)(u >> 1) ^ -(long)(u & 1);
    }

    public string ReadVarString()
    {
        var memory = ReadBytesBlock();
        return System.Text.Encoding.UTF8.GetString(memory.Span);
    }

    /// <summary>
    /// Returns a slice of the underlying memory rather than a copy. A length above int.MaxValue
    /// throws OverflowException from the checked cast before the shortage check runs.
    /// </summary>
    public ReadOnlyMemory<byte> ReadBytesBlock()
    {
        var length = checked((int)ReadVarUInt());
        Require(length);
        var result = _data.Slice(_position, length);
        _position += length;
        return result;
    }

    public ReadOnlyMemory<byte> ReadRawBytes(int length)
    {
        Require(length);
        var result = _data.Slice(_position, length);
        _position += length;
        return result;
    }

    /// <summary>
    /// Assembles bytes low first. ReadInt32 and ReadUInt16 truncate the result, so signs come back
    /// from the stored bit pattern.
    /// </summary>
    private ulong ReadRaw(int bytes)
    {
        Require(bytes);
        ulong result = 0;
        for (var index = 0; index < bytes; index++)
            result |= (ulong)_data.Span[_position + index] << (8 * index);
        _position += bytes;
        return result;
    }

    private void Require(int count)
    {
        if (Remaining < count)
            throw TsFileException.Corrupt("数据不足：需要 " + count + " 字节，剩余 " + Remaining);
    }
}
