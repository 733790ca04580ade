/*
 * Opens a sealed time-series file from a seekable stream and answers chunk reads against it. The
 * constructor runs Load once. Load checks the 12-byte head and the 24-byte tail, finds the index
 * from the tail's length field, and fills the device list, the per-device chunk map and the Bloom
 * filter. The query methods only read that state. Every chunk read goes through ReadChunkHead,
 * which seeks the shared stream and brings the whole chunk body into memory, and PageLength finds
 * the page boundaries inside that body. Because every read seeks and reads the one stream, calls
 * on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selvirio.TsFile.Core;

/// <summary>
/// Selvirio 时序文件读取：
/// 两段式打开——尾块（末 24 字节）校验 →<c>indexOffset</c> 定位 device-index →反序列化设备目录
/// →设备布隆过滤器。之后按 DeviceId[]+chunk 偏移随机读取。
/// 任何结构校验失败抛 <see cref="TsFileException"/>——读失败时不猜测，整文件不可用。
/// </summary>
public sealed class TsFileReader : IDisposable
{
    /// <summary>
    /// Pairs a device with its chunk list in index order; the same list object is also stored in
    /// _chunksByDevice.
    /// </summary>
    private sealed record DeviceEntry(string DeviceId, List<ChunkInfo> Chunks);

    private readonly Stream _input;
    private readonly List<DeviceEntry> _devices = [];
    /// <summary>
    /// Ordinal comparison matches device IDs character for character; if the index lists a device
    /// twice, the later entry replaces the earlier one here while _devices keeps both.
    /// </summary>
    private readonly Dictionary<string, List<ChunkInfo>> _chunksByDevice =
        new(StringComparer.Ordinal);

    public TsFileReader(Stream input)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        // Load and every chunk read seek to absolute offsets, so a forward-only or write-only
        // stream is rejected before any parsing.
        if (!input.CanSeek || !input.CanRead)
        {
            throw TsFileException.Corrupt("TsFileReader 要求可读可定位的流");
        }
        Load();
    }

    public ushort FormatVersion { get; private set; }

    public long FileTotalLen { get; private set; }

    /// <summary>设备布隆过滤器。</summary>
    public DeviceBloom Bloom { get; private set; } = DeviceBloom.Build([]);

    /// <summary>文件内设备 ID（按索引顺序）。</summary>
    public IReadOnlyList<string> Devices => _devices.Select(d => d.DeviceId).ToList();

    /// <summary>
    /// Returns the stored list itself, or an empty array for a device not in the index, never null.
    /// </summary>
    public IReadOnlyList<ChunkInfo> GetChunks(string deviceId) =>
        _chunksByDevice.TryGetValue(deviceId, out var list) ? list : Array.Empty<ChunkInfo>();

    public IReadOnlyList<ChunkInfo> GetAllChunks() =>
        _devices.SelectMany(d => d.Chunks).ToList();

    /// <summary>按索引解码整个 chunk。</summary>
    public ChunkData ReadChunk(ChunkInfo info)
    {
        var chunk = ReadChunkHead(info);
        var measurement = chunk.Measurement;
        var dataType = chunk.DataType;
        var compressor = chunk.Compressor;
        var pointsNum = chunk.PointsNum;
        var startTime = chunk.StartTimeUs;
        var endTime = chunk.EndTimeUs;
        var body = chunk.Body;
        // Capacity is clamped to the body length so a corrupt pointsNum in the chunk head cannot
        // force a huge allocation before the count check below.
        var points = new List<PointData>(Math.Clamp(pointsNum, 0, body.Length));
        var pos = 0;
        for (var page = 0; page < info.PageCount; page++)
        {
            // Pages sit back to back, so each page's length gives the start of the next;
            // info.PageCount from the index decides how many pages are walked.
            var pageTotal = PageLength(body, pos);
            var (_, pagePoints) = PageCodec.ParsePage(
                body.AsMemory(pos, pageTotal), dataType, compressor);
            points.AddRange(pagePoints);
            pos += pageTotal;
        }
        // Cross-checks the decoded point count, the head's time range and the measurement against
        // the index entry; any mismatch fails the whole chunk rather than returning part of it.
        if (points.Count != pointsNum || startTime != info.StartTimeUs || endTime != info.EndTimeUs
            || measurement != info.MeasurementId)
        {
            throw TsFileException.Corrupt("chunk 头与索引不一致");
        }
        return new ChunkData(info.DeviceId, measurement, dataType, points);
    }

    /// <summary>
    /// 范围读取：逐页判时间区间，仅解码命中页，返回落在 [fromUs, toUs] 内的点。
    /// </summary>
    public List<PointData> ReadChunkRange(ChunkInfo info, long fromUs, long toUs)
    {
        var chunk = ReadChunkHead(info);
        var body = chunk.Body;
        var points = new List<PointData>();
        var pos = 0;
        for (var page = 0; page < info.PageCount; page++)
        {
            var pageTotal = PageLength(body, pos);
            var pageMemory = body.AsMemory(pos, pageTotal);
            // Parses only the header, without CRC verification, to get the page's time stats
            // cheaply.
            var stat = PageCodec.ParsePageHeader(pageMemory, false).Stat;
            // Overlap test for closed ranges: a page spanning 100–200 is decoded for a query of
            // 150–300 (200 >= 150 and 100 <= 300) but skipped for 201–300.
            if (stat.MaxTimeUs >= fromUs && stat.MinTimeUs <= toUs)
            {
                var header = PageCodec.ParsePageHeader(pageMemory, verifyCrc: true);
                foreach (var p in PageCodec.DecodePageBody(pageMemory, header, chunk.DataType, chunk.Compressor))
                {
                    // A page that overlaps the range can still hold points outside it, so each
                    // point is filtered again.
                    if (p.TimeUs >= fromUs && p.TimeUs <= toUs)
                    {
                        points.Add(p);
                    }
                }
            }
            pos += pageTotal;
        }
        return points;
    }

    /// <summary>
    /// atOrBefore 查询：chunk 倒序逐页——先读 64B stat 头，minTimeUs > T 的页整页跳过；
    /// 命中后解码该页、页内点再倒序取首个满足 timeUs&lt;=T 且通过过滤器的点。
    /// </summary>
    public PointData? ReadChunkLastPoint(
        ChunkInfo info, long atOrBeforeUs, Func<PointData, bool>? accept = null)
    {
        var chunk = ReadChunkHead(info);
        var body = chunk.Body;
        // 预扫页边界（页长在 bodyLen 内，不必解码）
        var starts = new int[info.PageCount];
        var pos = 0;
        // Page lengths are only known by walking forward from the first page, so all start offsets
        // are collected before the backward pass.
        for (var page = 0; page < info.PageCount; page++)
        {
            starts[page] = pos;
            pos += PageLength(body, pos);
        }
        for (var page = info.PageCount - 1; page >= 0; page--)
        {
            // The last page runs to the end of the body; every other page ends where the next one
            // starts.
            var len = (page + 1 < info.PageCount ? starts[page + 1] : body.Length) - starts[page];
            var pageMemory = body.AsMemory(starts[page], len);
            // 先读 64B stat 头：页整页时间都晚于 T 则连 CRC/位图/页体都不碰
            if (PageCodec.ParsePageHeader(pageMemory, false).Stat.MinTimeUs > atOrBeforeUs)
            {
                continue;
            }
            // Only pages that might hold a point at or before the time are fully verified and
            // decoded.
            var header = PageCodec.ParsePageHeader(pageMemory, verifyCrc: true);
            var pagePoints = PageCodec.DecodePageBody(pageMemory, header, chunk.DataType, chunk.Compressor);
            // 按页内倒序逐点判
            for (var i = pagePoints.Length - 1; i >= 0; i--)
            {
                var pt = pagePoints[i];
                // If no point in this page passes both the time bound and accept, the search moves
                // to the previous page; null means no point in the whole chunk qualified.
                if (pt.TimeUs <= atOrBeforeUs && (accept is null || accept(pt)))
                {
                    return pt;
                }
            }
        }
        return null;
    }

    private void Load()
    {
        var fileLen = _input.Length;
        // 36 is the 12-byte head plus the 24-byte tail, the smallest file that can hold an empty
        // index region.
        if (fileLen < 36)
        {
            throw TsFileException.Corrupt("文件过短");
        }
        // 头魔数
        _input.Seek(0, SeekOrigin.Begin);
        var head = new TsBinaryReader(ReadExactly(12));
        RequireMagic(System.Text.Encoding.ASCII.GetString(head.ReadRawBytes(8).ToArray()), "head");
        FormatVersion = head.ReadUInt16();
        if (FormatVersion != TsFileConstants.FormatVersion)
        {
            throw TsFileException.BadVersion(FormatVersion);
        }
        head.ReadUInt16(); // 标志保留

        // 尾块 24 字节
        _input.Seek(fileLen - 24, SeekOrigin.Begin);
        // Tail layout is indexLen, then FileTotalLen, then the same 8-byte magic as the head.
        var tail = new TsBinaryReader(ReadExactly(24));
        var indexLen = tail.ReadInt64();
        FileTotalLen = tail.ReadInt64();
        RequireMagic(System.Text.Encoding.ASCII.GetString(tail.ReadRawBytes(8).ToArray()), "tail");
        // A tail whose recorded length differs from the stream's length is treated as corrupt.
        if (FileTotalLen != fileLen)
        {
            throw TsFileException.Corrupt("fileTotalLen 与实际文件长不符");
        }
        // Keeps the index region between the end of the head and the start of the tail.
        if (indexLen < 0 || indexLen > fileLen - 36)
        {
            throw TsFileException.Corrupt("indexLen 越界");
        }
        // The index ends right before the tail: with fileLen 1000 and indexLen 100 it starts at
        // 876.
        var indexOffset = fileLen - 24 - indexLen;
        _input.Seek(indexOffset, SeekOrigin.Begin);
        // checked throws OverflowException for an index longer than int.MaxValue instead of
        // wrapping to a negative size.
        var index = new TsBinaryReader(ReadExactly(checked((int)indexLen)));
        var deviceCount = (long)index.ReadVarUInt();
        for (var d = 0; d < deviceCount; d++)
        {
            var deviceId = index.ReadVarString();
            var chunkCount = (long)index.ReadVarUInt();
            // Each chunk entry takes more than one byte, so a count above indexLen cannot be
            // valid; the check also bounds the list capacity.
            if (chunkCount < 0 || chunkCount > indexLen)
            {
                throw TsFileException.Corrupt("chunkCount 越界");
            }
            var chunks = new List<ChunkInfo>((int)chunkCount);
            for (var c = 0; c < chunkCount; c++)
            {
                var measurement = index.ReadVarString();
                var type = (TsDataType)index.ReadByte();
                var compressor = (TsCompressor)index.ReadByte();
                var start = index.ReadInt64();
                var end = index.ReadInt64();
                var offset = index.ReadInt64();
                var length = index.ReadInt64();
                var points = index.ReadInt32();
                var pages = index.ReadInt32();
                // 索引块 stat 条目 = chunk 级聚合
                var aggregate = PageStat.ReadFrom(ref index);
                chunks.Add(new ChunkInfo(
                    deviceId, measurement, type, compressor,
                    start, end, offset, length, points, pages, aggregate));
            }
            _devices.Add(new DeviceEntry(deviceId, chunks));
            _chunksByDevice[deviceId] = chunks;
        }
        // 布隆过滤器
        Bloom = DeviceBloom.ReadFrom(ref index);
    }

    /// <summary>
    /// Both ends must carry the same fixed magic string; the error names which end failed and what
    /// was read.
    /// </summary>
    private static void RequireMagic(string magic, string where)
    {
        if (magic != TsFileConstants.Magic)
        {
            throw TsFileException.BadMagic(where + ":" + magic);
        }
    }

    /// <summary>取 chunk 各页 stat（只读页头，不解码页体）。</summary>
    public PageStat[] ReadPageStats(ChunkInfo info)
    {
        // Still reads and copies the whole chunk body, even though only page headers are parsed.
        var body = ReadChunkHead(info).Body;
        var stats = new PageStat[info.PageCount];
        var pos = 0;
        for (var page = 0; page < info.PageCount; page++)
        {
            // Called only for its bounds checks on the 64-byte header at pos; the returned length
            // is not used.
            PageLength(body, pos);
            var reader = new TsBinaryReader(body.AsMemory(pos, PageCodec.PageHeaderSize));
            stats[page] = PageStat.ReadFrom(ref reader);
            reader.ReadInt32(); // rawLength
            var bodyLen = reader.ReadInt32();
            pos += PageCodec.PageHeaderSize + bodyLen;
        }
        return stats;
    }

    /// <summary>
    /// Decoded chunk head fields plus the full body bytes that follow them.
    /// </summary>
    private readonly struct ChunkHead(
        string measurement, TsDataType dataType, TsCompressor compressor, int pointsNum,
        long startTimeUs, long endTimeUs, byte[] body)
    {
        public string Measurement { get; } = measurement;
        public TsDataType DataType { get; } = dataType;
        public TsCompressor Compressor { get; } = compressor;
        public int PointsNum { get; } = pointsNum;
        public long StartTimeUs { get; } = startTimeUs;
        public long EndTimeUs { get; } = endTimeUs;
        public byte[] Body { get; } = body;
    }

    /// <summary>
    /// Returns header plus body length for the page at pos. It first checks that the 64-byte header
    /// fits, then that the body length read at header offset 56 fits in the rest of the chunk body.
    /// For example, at pos 0 in a 200-byte body, a bodyLen over 136 is rejected.
    /// </summary>
    private static int PageLength(byte[] body, int pos)
    {
        if (pos < 0 || pos > body.Length - PageCodec.PageHeaderSize)
        {
            throw TsFileException.Corrupt("页越界（chunk bodyLen 与页头不符）");
        }
        var bodyLen = BitConverter.ToInt32(body, pos + 52 + 4);
        if (bodyLen < 0 || bodyLen > body.Length - pos - PageCodec.PageHeaderSize)
        {
            throw TsFileException.Corrupt("页越界（chunk bodyLen 与页头不符）");
        }
        return PageCodec.PageHeaderSize + bodyLen;
    }

    private ChunkHead ReadChunkHead(ChunkInfo info)
    {
        // Written as Offset > Length - info.Length so that Offset + Length is never computed and
        // cannot overflow.
        if (info.Offset < 0 || info.Length < 0 || info.Offset > _input.Length - info.Length)
        {
            throw TsFileException.Corrupt("chunk 偏移/长度越界");
        }
        _input.Seek(info.Offset, SeekOrigin.Begin);
        // 首次最多读 64KiB，覆盖 chunk 头
        var first = ReadExactlyBytes((int)Math.Min(info.Length, 65_536));
        var reader = new TsBinaryReader(first);
        var measurement = reader.ReadVarString();
        var type = (TsDataType)reader.ReadByte();
        var encoding = reader.ReadByte();
        var compressor = (TsCompressor)reader.ReadByte();
        var flags = reader.ReadByte();
        // Only encoding value 1 is accepted, and a set flag bit 0 is rejected as unsupported.
        if (encoding != TsFileConstants.EncodingV0)
        {
            throw TsFileException.Corrupt("未知 encoding 字节 " + encoding);
        }
        if ((flags & 0x01) != 0)
        {
            throw TsFileException.Unsupported("aligned chunk（D7-C 预留位）v0 不产生");
        }
        var pointsNum = reader.ReadInt32();
        var start = reader.ReadInt64();
        var end = reader.ReadInt64();
        var bodyLen = checked((long)reader.ReadVarUInt());
        var bodyStart = reader.Position;
        // Bounds the body against the rest of the file, not against info.Length.
        if (bodyLen > _input.Length - info.Offset - bodyStart)
        {
            throw TsFileException.Corrupt("chunk bodyLen 越界");
        }
        // 组合出 chunk 全体字节（可能跨第一次读取缓冲）
        var body = new byte[bodyLen];
        // Body bytes already in the first buffer are copied, and the rest is read straight on from
        // the stream, whose position sits just past the first read.
        var inFirst = Math.Min(body.Length, first.Length - bodyStart);
        first.AsSpan(bodyStart, inFirst).CopyTo(body);
        if (inFirst < body.Length)
        {
            ReadInto(body, inFirst, body.Length - inFirst);
        }
        // Every page has at least a 64-byte header, so more pages than body.Length / 64 cannot
        // fit.
        if (info.PageCount < 0 || info.PageCount > body.Length / PageCodec.PageHeaderSize)
        {
            throw TsFileException.Corrupt("pageCount 越界");
        }
        return new ChunkHead(measurement, type, compressor, pointsNum, start, end, body);
    }

    /// <summary>
    /// The reader owns the stream passed to its constructor and disposes it.
    /// </summary>
    public void Dispose() => _input.Dispose();

    private ReadOnlyMemory<byte> ReadExactly(int count) =>
        ReadExactlyBytes(count);

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it loops; a zero return means end of
    /// stream and is reported as corruption.
    /// </summary>
    private byte[] ReadExactlyBytes(int count)
    {
        var buffer = new byte[count];
        var filled = 0;
        while (filled < count)
        {
            var read = _input.Read(buffer, filled, count - filled);
            if (read <= 0)
            {
                throw TsFileException.Corrupt("读取不足：需要 " + count + " 字节");
            }
            filled += read;
        }
        return buffer;
    }

    /// <summary>
    /// Same loop as ReadExactlyBytes, but it fills an existing buffer starting at offset.
    /// </summary>
    private void ReadInto(byte[] buffer, int offset, int count)
    {
        var filled = 0;
        while (filled < count)
        {
            var read = _input.Read(buffer, offset + filled, count - filled);
            if (read <= 0)
            {
                throw TsFileException.Corrupt("读取不足：需要 " + count + " 字节");
            }
            filled += read;
        }
    }
}
