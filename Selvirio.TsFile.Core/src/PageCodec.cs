/*
 * Builds and parses single pages. BuildPage encodes times, statuses and values separately, joins
 * them with varint length prefixes, optionally LZ4-compresses the block, and prepends a 64-byte
 * header of statistics, raw and stored lengths and a CRC-32. Readers call ParsePageHeader to check
 * lengths and checksum and read statistics cheaply, then DecodePageBody only for pages they need;
 * ParsePage does both. A page records neither its compressor nor its data type, so callers must
 * pass those from the chunk header.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using K4os.Compression.LZ4;
using Selvirio.TsFile.Core.Encoding;

namespace Selvirio.TsFile.Core;

/// <summary>
/// 编码后的页：
///   页头(64B) | TimeSection | StatusSection | ValueSection
/// 页头 64 字节固定覆盖 minTime/maxTime/min/max/count/CRC，可 O(1) 读取做时间过滤。
/// </summary>
public static class PageCodec
{
    public const int PageHeaderSize = 64;
    /// <summary>
    /// Header layout: bytes 0–51 PageStat, 52–55 raw length, 56–59 stored length, 60–63 CRC.
    /// </summary>
    private const int CrcOffset = 60;

    public static byte[] BuildPage(TsDataType type, IReadOnlyList<PointData> points, TsCompressor compressor)
    {
        var times = new long[points.Count];
        var statuses = new ushort[points.Count];
        var values = new object[points.Count];
        for (var index = 0; index < points.Count; index++)
        {
            times[index] = points[index].TimeUs;
            statuses[index] = points[index].Status;
            values[index] = points[index].Value;
        }

        // Length prefixes let the decoder take the three sections back in order with
        // ReadBytesBlock.
        var sections = new TsBinaryWriter();
        sections.WriteLengthPrefixed(TimeCodec.Encode(times));
        sections.WriteLengthPrefixed(StatusCodec.Encode(statuses));
        sections.WriteLengthPrefixed(ValueCodec.Encode(type, values));
        var raw = sections.ToArray();

        byte[] stored;
        if (compressor == TsCompressor.Lz4)
        {
            // The buffer is sized for the worst case, then trimmed to the bytes actually produced.
            var dest = new byte[LZ4Codec.MaximumOutputSize(raw.Length)];
            var written = LZ4Codec.Encode(raw, 0, raw.Length, dest, 0, dest.Length, LZ4Level.L00_FAST);
            Array.Resize(ref dest, written);
            stored = dest;
        }
        else
        {
            stored = raw;
        }

        // Statistics come from the uncompressed points and fill the first 52 header bytes.
        var rawStat = PageStat.From(type, times, values);
        var writer = new TsBinaryWriter();
        rawStat.WriteTo(writer);
        writer.WriteInt32(raw.Length);   // RawLength
        writer.WriteInt32(stored.Length); // StoredLength
        writer.WriteInt32(0);       // CRC placeholder
        writer.WriteBytes(stored);

        var page = writer.ToArray();
        // The CRC covers the whole page, header included, computed while its own field is still
        // zero and then patched in little-endian.
        var crc = Crc32.HashToUInt32(page.AsSpan());
        page[CrcOffset + 0] = (byte)crc;
        page[CrcOffset + 1] = (byte)(crc >> 8);
        page[CrcOffset + 2] = (byte)(crc >> 16);
        page[CrcOffset + 3] = (byte)(crc >> 24);
        return page;
    }

    public static (PageStat Stat, PointData[] Points) ParsePage(
        ReadOnlyMemory<byte> page, TsDataType type, TsCompressor compressor)
    {
        var header = ParsePageHeader(page, verifyCrc: true);
        return (header.Stat, DecodePageBody(page, header, type, compressor));
    }

    // 只做 CRC 校验 + 64B 页头解析，不解码页体。
    public static PageHeader ParsePageHeader(ReadOnlyMemory<byte> page, bool verifyCrc = true)
    {
        // The page must be passed exactly, because storedLength has to equal everything after the
        // 64-byte header; trailing bytes are rejected.
        if (page.Length < PageHeaderSize)
            throw TsFileException.Corrupt("页长度不足页头");
        var body = page.Slice(PageHeaderSize);

        // Only the first 60 bytes are parsed here; the CRC field is read directly below.
        var reader = new TsBinaryReader(page.Slice(0, CrcOffset));
        var stat = PageStat.ReadFrom(ref reader);
        var rawLength = reader.ReadInt32();
        var storedLength = reader.ReadInt32();
        if (storedLength != body.Length)
            throw TsFileException.Corrupt("页 storedLen 与实际不符");
        if (rawLength < 0)
            throw TsFileException.Corrupt("页 rawLen 非法：" + rawLength);
        if (stat.Count < 0)
            throw TsFileException.Corrupt("页点数非法：" + stat.Count);

        var crc = (uint)(page.Span[CrcOffset + 0] | (page.Span[CrcOffset + 1] << 8) | (page.Span[CrcOffset + 2] << 16))
                | ((uint)page.Span[CrcOffset + 3] << 24);
        if (verifyCrc)
        {
            // Hashes a copy with the CRC field zeroed, matching how BuildPage computed it, since
            // the input memory is read-only.
            var copy = page.ToArray();
            copy[CrcOffset + 0] = copy[CrcOffset + 1] = copy[CrcOffset + 2] = copy[CrcOffset + 3] = 0;
            var calcCrc = Crc32.HashToUInt32(copy);
            if (crc != calcCrc)
                throw TsFileException.BadCrc($"页 CRC 不匹配：expected=0x{crc:X8} actual=0x{calcCrc:X8}");
        }

        return new PageHeader(stat, rawLength, storedLength);
    }

    public static PointData[] DecodePageBody(
        ReadOnlyMemory<byte> page, PageHeader header, TsDataType type, TsCompressor compressor)
    {
        var body = page.Slice(PageHeaderSize);
        byte[] rawSections;
        if (compressor == TsCompressor.Lz4)
        {
            // LZ4 块格式的压缩比上限为 255:1
            if (header.RawLength < 0 || header.RawLength > (long)body.Length * 255)
                throw TsFileException.Corrupt("LZ4 页 rawLen 超出可能范围：" + header.RawLength);
            // The allocation is bounded by the range check above, and decoding must fill exactly
            // RawLength bytes.
            rawSections = new byte[header.RawLength];
            var compressed = body.ToArray();
            var decoded = LZ4Codec.Decode(compressed, 0, compressed.Length, rawSections, 0, header.RawLength);
            if (decoded != header.RawLength)
                throw TsFileException.Corrupt("LZ4 页解压长度不符");
        }
        else
        {
            rawSections = body.ToArray();
        }

        if (header.Stat.Count < 0)
            throw TsFileException.Corrupt("页点数非法：" + header.Stat.Count);

        // Every codec is given the header's point count, so each section must hold exactly Count
        // entries.
        var sectionReader = new TsBinaryReader(rawSections);
        var times = TimeCodec.Decode(sectionReader.ReadBytesBlock(), header.Stat.Count);
        var statuses = StatusCodec.Decode(sectionReader.ReadBytesBlock(), header.Stat.Count);
        var values = ValueCodec.Decode(type, sectionReader.ReadBytesBlock(), header.Stat.Count);

        var points = new PointData[header.Stat.Count];
        for (var index = 0; index < header.Stat.Count; index++)
            points[index] = new PointData(times[index], statuses[index], values[index]);
        return points;
    }

    /// <summary>
    /// PageLength gives the offset of the next page relative to this page's start.
    /// </summary>
    public readonly struct PageHeader
    {
        public PageHeader(PageStat stat, int rawLength, int storedLength)
        {
            Stat = stat;
            RawLength = rawLength;
            StoredLength = storedLength;
        }

        public PageStat Stat { get; }
        public int RawLength { get; }
        public int StoredLength { get; }
        public int PageLength => PageHeaderSize + StoredLength;
    }
}

/// <summary>
/// 页统计信息，写在页头的前 52 字节。
/// </summary>
public struct PageStat
{
    /// <summary>
    /// The field order is the on-disk order: 4 + 2×8 + 4×8 = 52 bytes.
    /// </summary>
    public int Count;
    public long MinTimeUs;
    public long MaxTimeUs;
    public double MinValue;
    public double MaxValue;
    public double FirstValue;
    public double LastValue;

    /// <summary>
    /// The first and last timestamps become the time bounds, so times must be ascending. Empty
    /// input gives zero times and NaN values; Text gives real time bounds but NaN values.
    /// </summary>
    public static PageStat From(TsDataType type, long[] times, object[] values)
    {
        var stat = new PageStat
        {
            Count = times.Length,
        };
        if (times.Length == 0)
        {
            stat.MinTimeUs = stat.MaxTimeUs = 0;
            stat.MinValue = stat.MaxValue = stat.FirstValue = stat.LastValue = double.NaN;
            return stat;
        }

        stat.MinTimeUs = times[0];
        stat.MaxTimeUs = times[^1];
        if (!TsDataTypeInfo.HasNumericStats(type))
        {
            stat.MinValue = stat.MaxValue = stat.FirstValue = stat.LastValue = double.NaN;
            return stat;
        }

        // NaN values are skipped for min and max. If every value is NaN, min stays +Infinity and
        // max stays -Infinity, while first and last are NaN.
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (var value in values)
        {
            var number = ToNumeric(type, value);
            if (double.IsNaN(number)) continue;
            if (number < min) min = number;
            if (number > max) max = number;
        }
        stat.MinValue = min;
        stat.MaxValue = max;
        stat.FirstValue = ToNumeric(type, values[0]);
        stat.LastValue = ToNumeric(type, values[^1]);
        return stat;
    }

    public void WriteTo(TsBinaryWriter writer)
    {
        writer.WriteInt32(Count);
        writer.WriteInt64(MinTimeUs);
        writer.WriteInt64(MaxTimeUs);
        writer.WriteDouble(MinValue);
        writer.WriteDouble(MaxValue);
        writer.WriteDouble(FirstValue);
        writer.WriteDouble(LastValue);
    }

    public static PageStat ReadFrom(ref TsBinaryReader reader)
    {
        return new PageStat
        {
            Count = reader.ReadInt32(),
            MinTimeUs = reader.ReadInt64(),
            MaxTimeUs = reader.ReadInt64(),
            MinValue = reader.ReadDouble(),
            MaxValue = reader.ReadDouble(),
            FirstValue = reader.ReadDouble(),
            LastValue = reader.ReadDouble()
        };
    }

    /// <summary>
    /// Unboxes by the exact declared type, so a value boxed as another type throws
    /// InvalidCastException. Boolean maps to 1 or 0, and other types map to NaN.
    /// </summary>
    public static double ToNumeric(TsDataType type, object value) => type switch
    {
        TsDataType.Boolean => (bool)value ? 1 : 0,
        TsDataType.Int32 => (int)value,
        TsDataType.Int64 => (long)value,
        TsDataType.Float => (float)value,
        TsDataType.Double => (double)value,
        _ => double.NaN
    };
}
