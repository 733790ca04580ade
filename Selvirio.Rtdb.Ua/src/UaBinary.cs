/*
 * Provides the little-endian byte primitives that every UA type is built on. UaWriter appends to a
 * growing in-memory stream, and UaReader walks a fixed byte array with a cursor, throwing
 * UaCodecException whenever a read would pass End. The two mirror each other method for method, so
 * a value written with one method is read back by the same-named method in the same order. Strings
 * and byte strings share an Int32 length prefix, and timestamps are 100ns ticks in UTC.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace Selvirio.Rtdb.Ua;

/// <summary>
/// Thrown for every out-of-range read and every unknown encoding byte in this codec, so callers can
/// catch one exception type for a bad packet.
/// </summary>
public sealed class UaCodecException : Exception
{
    public UaCodecException(string message) : base(message) { }
}

/// <summary>小端序写缓冲。</summary>
public sealed class UaWriter
{
    readonly System.IO.MemoryStream _ms = new();

    public void Byte(byte v) => _ms.WriteByte(v);
    /// <summary>
    /// Each fixed-width write goes through a small stack buffer with BinaryPrimitives, so the byte
    /// order is little-endian on any host.
    /// </summary>
    public void UInt16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); _ms.Write(b); }
    public void Int16(short v) => UInt16(unchecked((ushort)v));
    public void UInt32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _ms.Write(b); }
    public void Int32(int v) => UInt32(unchecked((uint)v));
    public void UInt64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); _ms.Write(b); }
    public void Int64(long v) => UInt64(unchecked((ulong)v));
    public void Float(float v) => UInt32(BitConverter.SingleToUInt32Bits(v));
    public void Double(double v) => UInt64(BitConverter.DoubleToUInt64Bits(v));

    /// <summary>String：UTF-8，Int32 长度前缀；null → -1。</summary>
    public void String(string? v)
    {
        if (v == null) { Int32(-1); return; }
        // The prefix counts UTF-8 bytes rather than characters, so a two-character string of
        // three-byte characters gets the prefix 6.
        var b = Encoding.UTF8.GetBytes(v);
        Int32(b.Length);
        _ms.Write(b);
    }

    public void ByteString(byte[]? v)
    {
        if (v == null) { Int32(-1); return; }
        Int32(v.Length);
        _ms.Write(v);
    }

    /// <summary>DateTime → 自 1601-01-01 的 100ns tick。</summary>
    public void DateTime(System.DateTime v)
    {
        // 必须锚定 UTC。
        var u = v.Kind == DateTimeKind.Utc ? v : v.ToUniversalTime();
        const long epochDiff = 504911232000000000L; // 0001-01-01 → 1601-01-01
        // Non-UTC inputs are converted first, and ToUniversalTime treats Unspecified kind as local
        // time; the epoch instant itself encodes as 0, and anything earlier gives negative ticks.
        Int64(u.Ticks - epochDiff);
    }

    public void Guid(System.Guid g)
    {
        // GUID 在 UA 里按它自身的字节布局编码（Data1 Data2 Data3 为 little-endian）。
        _ms.Write(g.ToByteArray());
    }

    public void Bytes(ReadOnlySpan<byte> b) => _ms.Write(b);
    /// <summary>ns=0 的数值 NodeId 紧凑编码：≤255 → TwoByte，其余 → Numeric。</summary>
    public void TypeId(uint id)
    {
        // Example: id 85 is written as 00 55, while id 300 takes the Numeric form 02, 00 00, 2C 01
        // 00 00 (namespace 0, then 300 little-endian).
        if (id <= 255) { Byte(0x00); Byte((byte)id); return; }
        Byte(0x02); UInt16(0); UInt32(id);
    }

    public byte[] ToArray() => _ms.ToArray();
    public long Length => _ms.Length;

    /// <summary>在指定偏移处覆盖写入（用于回填消息长度字段）。</summary>
    public void Raw(int offset, ReadOnlySpan<byte> b)
    {
        // The position is restored afterwards so later writes still append at the end; writing
        // past the current length would extend the stream instead of patching it.
        var cur = _ms.Position;
        _ms.Position = offset;
        _ms.Write(b);
        _ms.Position = cur;
    }
}

/// <summary>安全的只读缓冲读取器：越界抛 <see cref="UaCodecException"/>（勿让坏包击穿解码）。</summary>
public sealed class UaReader
{
    readonly byte[] _b;
    int _pos;
    public int End { get; }

    public UaReader(byte[] buffer, int offset = 0, int length = -1)
    {
        _b = buffer;
        _pos = offset;
        // End is an absolute index into the buffer, and a negative length means reading to the
        // buffer's end.
        End = length < 0 ? buffer.Length : offset + length;
    }

    public int Position => _pos;
    public int Remaining => End - _pos;
    public bool Eof => _pos >= End;

    /// <summary>
    /// Only moves the cursor back, which lets a decoder peek at a byte that the next decoder must
    /// read again.
    /// </summary>
    public void Back(int n) => _pos -= n;

    void Require(int n)
    {
        // Checking the remaining bytes before every read turns a truncated packet into
        // UaCodecException rather than an index error from the array.
        if (End - _pos < n) throw new UaCodecException($"读取越界（需 {n}，余 {End - _pos}）");
    }

    public byte Byte() { Require(1); return _b[_pos++]; }
    public ushort UInt16() { Require(2); var v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(_pos)); _pos += 2; return v; }

    /// <summary>NodeId 用：拒绝超范围 NamespaceIndex（&gt;1024）。</summary>
    public ushort UInt16Checked()
    {
        var v = UInt16();
        // Applied only to the two-byte namespace of NodeId forms; the FourByte form reads a
        // one-byte namespace, which cannot exceed 255.
        if (v > 1024) throw new UaCodecException($"命名空间索引越界：{v}");
        return v;
    }
    public uint UInt32() { Require(4); var v = BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(_pos)); _pos += 4; return v; }
    public int Int32() => unchecked((int)UInt32());
    public ulong UInt64() { Require(8); var v = BinaryPrimitives.ReadUInt64LittleEndian(_b.AsSpan(_pos)); _pos += 8; return v; }
    public long Int64() => unchecked((long)UInt64());
    public float Float() => BitConverter.UInt32BitsToSingle(UInt32());
    public double Double() => BitConverter.UInt64BitsToDouble(UInt64());

    /// <summary>String：-1→null（调用方可区分 null 与空串）。</summary>
    public string? String()
    {
        var n = Int32();
        // Any negative length, not only -1, is taken as null.
        if (n < 0) return null;
        Require(n);
        var s = Encoding.UTF8.GetString(_b, _pos, n);
        _pos += n;
        return s;
    }

    public byte[]? ByteString()
    {
        var n = Int32();
        if (n < 0) return null;
        Require(n);
        var a = new byte[n];
        Array.Copy(_b, _pos, a, 0, n);
        _pos += n;
        return a;
    }

    public System.DateTime DateTime()
    {
        // UA DateTime 是 UTC 锚定；用 UTC 重建，绝不随本地时区偏移显示。
        // 超界的 Int64 返回 MinValue，不抛异常。
        var ticks = Int64();
        const long epochDiff = 504911232000000000L;
        var utcTicks = ticks + epochDiff;
        if (utcTicks < System.DateTime.MinValue.Ticks || utcTicks > System.DateTime.MaxValue.Ticks)
            return System.DateTime.MinValue;
        return new System.DateTime(utcTicks, DateTimeKind.Utc);
    }

    public System.Guid Guid()
    {
        Require(16);
        var a = new byte[16];
        Array.Copy(_b, _pos, a, 0, 16);
        _pos += 16;
        // The Guid(byte[]) constructor is the inverse of ToByteArray, so a value written by
        // UaWriter.Guid reads back equal.
        return new System.Guid(a);
    }

    /// <summary>按长度字段切一段（调用方自行解码该段）。</summary>
    public byte[] Take(int n) { Require(n); var seg = new byte[n]; Array.Copy(_b, _pos, seg, 0, n); _pos += n; return seg; }
}
