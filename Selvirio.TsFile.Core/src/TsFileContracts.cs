/*
 * Checks the chunks drained for one flush and describes each chunk's place in a file. FlushBatch
 * copies the chunks into a list and validates every point at construction, throwing Corrupt at the
 * first violation, so any existing batch has passed these checks. ChunkInfo is an immutable index
 * entry built for each chunk.
 */
using Selvirio.TsFile.Core.Encoding;

namespace Selvirio.TsFile.Core;

/// <summary>
/// Flush 批：一个 seal 周期从 MemTable 倒出的 chunk 集合。
/// 构造时校验：deviceId/measurementId 非空；同序列时间非降序；值类型与序列类型一致。
/// </summary>
public sealed class FlushBatch
{
    private readonly List<ChunkData> _chunks;

    public FlushBatch(IEnumerable<ChunkData> chunks)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        // Copying first means later changes to the source collection cannot reach the batch after
        // it has been validated.
        _chunks = chunks.ToList();
        Validate();
    }

    public IReadOnlyList<ChunkData> Chunks => _chunks;

    private void Validate()
    {
        foreach (var chunk in _chunks)
        {
            if (string.IsNullOrEmpty(chunk.DeviceId) || string.IsNullOrEmpty(chunk.MeasurementId))
            {
                throw TsFileException.Corrupt("deviceId/measurementId 不能为空");
            }

            // The first flag lets the first point pass whatever its time. Equal times are allowed:
            // 5, 5, 7 passes, while 5, 4 throws.
            long previousTime = long.MinValue;
            var first = true;
            foreach (var point in chunk.Points)
            {
                if (!first && point.TimeUs < previousTime)
                {
                    throw TsFileException.Corrupt("同序列时间必须非降序（MemTable 保证有序；乱序拒绝 out_of_order）");
                }

                // The type check runs for every point, including the first.
                ValidateValueType(chunk.DataType, point.Value);
                previousTime = point.TimeUs;
                first = false;
            }
        }
    }

    /// <summary>
    /// Requires an exact CLR type. A null value falls to the default arm and is reported as "null",
    /// and an int in an Int64 chunk fails.
    /// </summary>
    private static void ValidateValueType(TsDataType type, object? value)
    {
        var ok = (type, value) switch
        {
            (TsDataType.Boolean, bool) => true,
            (TsDataType.Int32, int) => true,
            (TsDataType.Int64, long) => true,
            (TsDataType.Float, float) => true,
            (TsDataType.Double, double) => true,
            (TsDataType.Text, string) => true,
            _ => false,
        };
        if (!ok)
        {
            throw TsFileException.Corrupt($"值类型 {value?.GetType().Name ?? "null"} 与序列类型 {type} 不符（type_mismatch）");
        }
    }
}

/// <summary>chunk 索引条目：序列、类型、压缩、时间范围、文件内偏移与长度、点数、页数及统计。</summary>
public sealed class ChunkInfo(string deviceId, string measurementId, TsDataType dataType, TsCompressor compressor, long startTimeUs, long endTimeUs, long offset, long length, int pointsNum, int pageCount, PageStat stat)
{
    public string DeviceId { get; } = deviceId;
    public string MeasurementId { get; } = measurementId;
    public TsDataType DataType { get; } = dataType;
    public TsCompressor Compressor { get; } = compressor;
    public long StartTimeUs { get; } = startTimeUs;
    public long EndTimeUs { get; } = endTimeUs;
    public long Offset { get; } = offset;
    public long Length { get; } = length;
    public int PointsNum { get; } = pointsNum;
    public int PageCount { get; } = pageCount;
    public PageStat Stat { get; } = stat;
}
