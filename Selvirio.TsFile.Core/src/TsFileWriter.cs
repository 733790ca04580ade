/*
 * Serializes a FlushBatch into one file stream in a single forward pass. Series are grouped by
 * device and measurement, both in ordinal order, and cut into chunks made of whole pages by
 * estimated size. Each chunk's pages are built and compressed in ChunkPlan before anything is
 * written. Write then emits the header, the device count, every device's chunks, an index, a bloom
 * filter of device ids and a fixed 24-byte footer. WriteChunk stores each chunk's stream offset
 * and length on its ChunkPlan, and BuildIndexBytes reads them back, so the index can only be built
 * after all chunks are written.
 */
using System.Text;
using K4os.Compression.LZ4;
using Selvirio.TsFile.Core.Encoding;

namespace Selvirio.TsFile.Core;

/// <summary>
/// 把一个内存 FlushBatch 编码为一个紧凑的 .tsfile：
///   Header(12) | DeviceStore ... | DeviceIndex | Bloom | Footer(24)
/// 同设备的所有 measurement chunk 布局在连续区域内，提升范围扫描性能。
/// </summary>
public sealed class TsFileWriter
{
    /// <summary>
    /// The stream must report Position, since chunk offsets and the returned byte count are read
    /// from it; this class never disposes it.
    /// </summary>
    private readonly Stream _output;
    private readonly TsCompressor _compressor;
    /// <summary>
    /// Both limits apply to estimated sizes from TsDataTypeInfo.EstimatedPointBytes taken before
    /// encoding and compression, not to the bytes actually written.
    /// </summary>
    private readonly int _pageSizeBytes;
    private readonly int _chunkSizeBytes;

    /// <summary>
    /// Only the stream is checked. A limit smaller than one point still yields one point per page,
    /// because a new page is started only when the current one already holds a point.
    /// </summary>
    public TsFileWriter(Stream output, TsCompressor compressor = TsCompressor.Lz4,
        int pageSizeBytes = TsFileConstants.PageSizeBytes, int chunkSizeBytes = TsFileConstants.ChunkSizeBytes)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _compressor = compressor;
        _pageSizeBytes = pageSizeBytes;
        _chunkSizeBytes = chunkSizeBytes;
    }

    public TsFileWriteResult Write(FlushBatch batch)
    {
        // The whole plan, with every page encoded, exists before the first byte is written. A
        // series with no points adds no chunks, so a device whose series are all empty is still
        // written with a chunk count of zero.
        var plans = batch.Chunks
            .GroupBy(c => c.DeviceId, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(group => new DevicePlan(
                group.Key,
                group.OrderBy(c => c.MeasurementId, StringComparer.Ordinal)
                     .SelectMany(series => SplitChunks(series).Select(segment => new ChunkPlan(series, segment, _compressor, _pageSizeBytes))).ToList()))
            .ToList();

        // Twelve bytes of header (tag, version 1, reserved zero), then the device count as a
        // varint.
        Write(MagicHeader());
        var afterHeader = new TsBinaryWriter();
        afterHeader.WriteVarUInt((ulong)plans.Count);
        Write(afterHeader.ToArray());

        var chunkInfos = new List<ChunkInfo>();
        // Each device block is its id and chunk count followed directly by its chunks, in
        // measurement order.
        foreach (var plan in plans)
        {
            var deviceHeader = new TsBinaryWriter();
            deviceHeader.WriteVarString(plan.DeviceId);
            deviceHeader.WriteVarUInt((ulong)plan.Chunks.Count);
            Write(deviceHeader.ToArray());
            foreach (var chunkPlan in plan.Chunks)
                chunkInfos.Add(WriteChunk(plan.DeviceId, chunkPlan));
        }

        // DeviceIndex：全部编码落盘，记录每个 chunk 的精确 offset/length/agg
        var indexBytes = BuildIndexBytes(plans);
        Write(indexBytes);

        var bloomWriter = new TsBinaryWriter();
        // Grouping guarantees each device id appears once in the filter input.
        DeviceBloom.Build(plans.Select(p => p.DeviceId).ToList()).WriteTo(bloomWriter);
        var bloomBytes = bloomWriter.ToArray();
        Write(bloomBytes);

        var fileTotalLen = _output.Position + 16 + 8;
        // Footer is two Int64 values plus the same 8-byte ASCII tag as the header; the first value
        // is the combined length of the index and the bloom filter, the second the file's total
        // length, which TsFileReader checks against the stream length.
        var footer = new TsBinaryWriter();
        footer.WriteInt64(indexBytes.Length + bloomBytes.Length);
        footer.WriteInt64(fileTotalLen);
        footer.WriteBytes(System.Text.Encoding.ASCII.GetBytes(TsFileConstants.Magic));
        Write(footer.ToArray());

        _output.Flush();

        // BytesWritten is the stream position after flushing, which equals the file size only if
        // the stream started at position zero.
        return new TsFileWriteResult
        {
            DeviceCount = plans.Count,
            ChunkCount = chunkInfos.Count,
            BytesWritten = _output.Position,
            Chunks = chunkInfos
        };
    }

    private byte[] MagicHeader()
    {
        var writer = new TsBinaryWriter();
        writer.WriteBytes(System.Text.Encoding.ASCII.GetBytes(TsFileConstants.Magic));
        writer.WriteUInt16(TsFileConstants.FormatVersion);
        writer.WriteUInt16(0); // Reserved
        return writer.ToArray();
    }

    private ChunkInfo WriteChunk(string deviceId, ChunkPlan plan)
    {
        // The offset is taken before the chunk header, so the recorded offset and length cover the
        // header plus all pages.
        var chunkOffset = _output.Position;
        plan.Offset = chunkOffset;

        var chunkHeader = new TsBinaryWriter();
        chunkHeader.WriteVarString(plan.Series.MeasurementId);
        chunkHeader.WriteByte((byte)plan.Series.DataType);
        // The encoding byte is always 1 and the flags byte always 0 in this writer.
        chunkHeader.WriteByte(TsFileConstants.EncodingV0); // Encoding = Plain
        chunkHeader.WriteByte((byte)plan.Compressor);
        chunkHeader.WriteByte(TsFileConstants.ChunkFlagsNone); // Flags
        chunkHeader.WriteInt32(plan.TotalPoints);
        chunkHeader.WriteInt64(plan.StartTimeUs);
        chunkHeader.WriteInt64(plan.EndTimeUs);
        // Total page bytes, each page being 64 header bytes plus its stored body, so a reader can
        // skip a chunk without parsing its pages.
        chunkHeader.WriteVarUInt((ulong)plan.Pages.Sum(p => (long)p.Length));
        Write(chunkHeader.ToArray());

        foreach (var page in plan.Pages)
            Write(page);

        var length = _output.Position - chunkOffset;
        plan.Length = length;

        return new ChunkInfo(
            deviceId, plan.Series.MeasurementId, plan.Series.DataType, plan.Compressor,
            plan.StartTimeUs, plan.EndTimeUs, chunkOffset, length, plan.TotalPoints, plan.Pages.Count, plan.Aggregate);
    }

    /// <summary>
    /// Repeats the data section's device and chunk order. If it ran before WriteChunk, every offset
    /// and length would still be zero.
    /// </summary>
    private static byte[] BuildIndexBytes(List<DevicePlan> plans)
    {
        var writer = new TsBinaryWriter();
        writer.WriteVarUInt((ulong)plans.Count);
        foreach (var plan in plans)
        {
            writer.WriteVarString(plan.DeviceId);
            writer.WriteVarUInt((ulong)plan.Chunks.Count);
            foreach (var chunkPlan in plan.Chunks)
            {
                writer.WriteVarString(chunkPlan.Series.MeasurementId);
                writer.WriteByte((byte)chunkPlan.Series.DataType);
                writer.WriteByte((byte)chunkPlan.Compressor);
                writer.WriteInt64(chunkPlan.StartTimeUs);
                writer.WriteInt64(chunkPlan.EndTimeUs);
                writer.WriteInt64(chunkPlan.Offset);
                writer.WriteInt64(chunkPlan.Length);
                writer.WriteInt32(chunkPlan.TotalPoints);
                writer.WriteInt32(chunkPlan.Pages.Count);
                // The chunk aggregate uses the same 52-byte layout as a page header's statistics.
                chunkPlan.Aggregate.WriteTo(writer);
            }
        }
        return writer.ToArray();
    }

    // 按 page/chunk 编码上限切分
    private List<List<PointData>> SplitChunks(ChunkData series)
    {
        // Packs points into pages and whole pages into chunks, so chunk boundaries always fall on
        // page boundaries. Example with Double points (18 bytes) and default limits: a page closes
        // at 7281 points (131058 bytes; one more would exceed 131072), and a chunk takes 8 pages
        // (1048464 bytes) because a ninth would pass 1048576, giving 58248 points per chunk.
        var chunks = new List<List<PointData>>();
        var current = new List<PointData>();
        long currentBytes = 0;
        var page = new List<PointData>();
        long pageBytes = 0;

        foreach (var point in series.Points)
        {
            var pointBytes = TsDataTypeInfo.EstimatedPointBytes(series.DataType, point.Value);
            // A point larger than the page limit still forms its own page, since a page is closed
            // only when it is non-empty.
            if (page.Count > 0 && pageBytes + pointBytes > _pageSizeBytes)
            {
                // The same rule one level up: an oversized page still goes into an empty chunk.
                if (current.Count > 0 && currentBytes + pageBytes > _chunkSizeBytes)
                {
                    chunks.Add(current);
                    current = [];
                    currentBytes = 0;
                }
                current.AddRange(page);
                currentBytes += pageBytes;
                page = [];
                pageBytes = 0;
            }
            page.Add(point);
            pageBytes += pointBytes;
        }

        // The trailing partial page gets the same chunk-limit check before it is added.
        if (page.Count > 0)
        {
            if (current.Count > 0 && currentBytes + pageBytes > _chunkSizeBytes)
            {
                chunks.Add(current);
                current = [];
            }
            current.AddRange(page);
        }
        if (current.Count > 0)
            chunks.Add(current);

        return chunks;
    }

    private void Write(byte[] bytes) => _output.Write(bytes, 0, bytes.Length);

    private sealed record DevicePlan(string DeviceId, List<ChunkPlan> Chunks);

    private sealed class ChunkPlan
    {
        /// <summary>
        /// Re-splits the segment with the same running-size rule as SplitChunks. Each segment
        /// starts on a page boundary, so the resulting pages match the ones SplitChunks counted.
        /// </summary>
        public ChunkPlan(ChunkData series, List<PointData> points, TsCompressor compressor, int pageSizeBytes)
        {
            Series = series;
            Compressor = compressor;
            var pages = new List<List<PointData>>();
            var current = new List<PointData>();
            long currentBytes = 0;
            foreach (var point in points)
            {
                var pointBytes = TsDataTypeInfo.EstimatedPointBytes(series.DataType, point.Value);
                if (current.Count > 0 && currentBytes + pointBytes > pageSizeBytes)
                {
                    pages.Add(current);
                    current = [];
                    currentBytes = 0;
                }
                current.Add(point);
                currentBytes += pointBytes;
            }
            if (current.Count > 0) pages.Add(current);

            Pages = [];
            PageStats = [];
            foreach (var pageData in pages)
            {
                Pages.Add(PageCodec.BuildPage(series.DataType, pageData, compressor));
                // Page statistics are recomputed from the plain points for the chunk aggregate;
                // each encoded page also carries its own copy in its header.
                var times = pageData.Select(p => p.TimeUs).ToArray();
                var values = pageData.Select(p => p.Value).ToArray();
                PageStats.Add(PageStat.From(series.DataType, times, values));
            }

            TotalPoints = points.Count;
            // Start and end come from the first and last point, so points are assumed to be in
            // time order. An empty segment gives 0 for both.
            StartTimeUs = points.Count > 0 ? points[0].TimeUs : 0;
            EndTimeUs = points.Count > 0 ? points[^1].TimeUs : 0;
            Aggregate = AggregateStats(points.Count, PageStats);
        }

        public ChunkData Series { get; }
        public TsCompressor Compressor { get; }
        public List<byte[]> Pages { get; }
        public List<PageStat> PageStats { get; }
        public int TotalPoints { get; }
        public long StartTimeUs { get; }
        public long EndTimeUs { get; }
        /// <summary>
        /// Offset and Length stay zero until WriteChunk sets them.
        /// </summary>
        public long Offset { get; set; }
        public long Length { get; set; }
        public PageStat Aggregate { get; }

        /// <summary>
        /// The count is the segment's point total, and the time and value bounds are extremes over
        /// all pages. First and last values come from the first and last page. With no pages, every
        /// value is NaN and both times are 0.
        /// </summary>
        private static PageStat AggregateStats(int total, List<PageStat> stats)
        {
            if (stats.Count == 0)
                return new PageStat { Count = 0, MinValue = double.NaN, MaxValue = double.NaN, FirstValue = double.NaN, LastValue = double.NaN };
            return new PageStat
            {
                Count = total,
                MinTimeUs = stats.Min(s => s.MinTimeUs),
                MaxTimeUs = stats.Max(s => s.MaxTimeUs),
                MinValue = stats.Min(s => s.MinValue),
                MaxValue = stats.Max(s => s.MaxValue),
                FirstValue = stats[0].FirstValue,
                LastValue = stats[^1].LastValue
            };
        }
    }
}
