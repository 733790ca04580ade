/*
 * Turns microsecond timestamps into partition names and defines the values that pass between
 * writers, queries, retention and stats. PartitionId floors a time to a UTC instant and formats it
 * as a month or day name. Within one granularity these names sort by time under an ordinal
 * compare. WritePoint carries one point and derives its series key. TsValueTypes maps a CLR value
 * to one of six data types, which the WAL uses to encode values. TsDatabaseConfig holds the
 * defaults, and its Validate checks only the root and the database name.
 */
using System.Globalization;

namespace Selvirio.TsFile.Core;

/// <summary>分区标识：由微秒时间戳按月（yyyy-MM）或按天（yyyyMMdd）生成。</summary>
public static class PartitionId
{
    private static readonly DateTimeOffset UnixEpoch = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// UnixEpoch has a zero offset and adding a TimeSpan keeps it, so the name is always a UTC
    /// date. For example, timeUs = 1_500_000 gives 1970-01-01T00:00:01.5, which is "1970-01" for
    /// Month and "19700101" for any other granularity.
    /// </summary>
    public static string FromTimeUs(long timeUs, PartitionGranularity granularity)
    {
        var instant = UnixEpoch + FloorDivMicroseconds(timeUs);
        return granularity == PartitionGranularity.Month
            ? instant.ToString("yyyy-MM", CultureInfo.InvariantCulture)
            : instant.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both formats are fixed-width, zero-padded digits with the largest field first, so ordinal
    /// order matches time order for names of the same granularity.
    /// </summary>
    public static int Compare(string left, string right) =>
        string.CompareOrdinal(left, right);

    /// <summary>
    /// Math.DivRem truncates toward zero, so a negative time would land in the next second;
    /// decrementing gives the floor. For example, -1 gives seconds 0 and remainder -1, and seconds
    /// becomes -1, which is 1969-12-31T23:59:59. The negative fraction is then clamped to 0 and not
    /// added back, which cannot change the day or month named. Times beyond what DateTimeOffset can
    /// hold make the addition throw.
    /// </summary>
    private static TimeSpan FloorDivMicroseconds(long timeUs)
    {
        var seconds = Math.DivRem(timeUs, 1_000_000L, out var remainder);
        if (remainder < 0)
        {
            seconds--;
        }

        return TimeSpan.FromSeconds(seconds) + TimeSpan.FromMicroseconds(Math.Max(0L, remainder));
    }
}

/// <summary>对外写点；内部 WAL/MemTable 存储模型是 SeriesKey→PointData。</summary>
public readonly struct WritePoint(string deviceId, string measurementId, long timeUs, ushort status, object value)
{
    public string DeviceId { get; } = deviceId;
    public string MeasurementId { get; } = measurementId;
    public long TimeUs { get; } = timeUs;
    public ushort Status { get; } = status;
    public object Value { get; } = value;

    /// <summary>存储键（SeriesId）= device + sep + measurement。</summary>
    public string SeriesKey => SeriesRegistry.Key(DeviceId, MeasurementId);
}

public sealed class AppendResult
{
    public int Accepted { get; init; }
    public int FlushedPartitions { get; init; }
}

/// <summary>
/// The trash lists are get-only and start empty, so callers add to them rather than replace them;
/// FreedBytes and TrimmedByBudget stay settable after init.
/// </summary>
public sealed class RetentionReport
{
    public DateTime AtUtc { get; init; }
    public List<string> MovedToTrash { get; } = [];
    public List<string> DeletedFromTrash { get; } = [];
    public long FreedBytes { get; set; }
    public bool TrimmedByBudget { get; set; }
}

public sealed record DatabaseStats(
    string Database,
    int Partitions,
    int SeqFiles,
    int SeriesCount,
    long MemPoints,
    long MemBytes,
    int DeleteMarks,
    long? MaxTimeUs,
    long? OldestTimeUs,
    double PointsPerSec,
    double AvgPointWalBytes,
    long EstimatedDailyBytes,
    long VolumeUsedBytes,
    long TrashBytes,
    int RetentionDays,
    long? RemainingDays);

/// <summary>数据库构造参数（保留期/配额由内核管控）。</summary>
public sealed class TsDatabaseConfig
{
    /// <summary>
    /// The empty default makes Validate fail until a root is set.
    /// </summary>
    public string DataRoot { get; set; } = string.Empty;
    public string Database { get; set; } = "selvirio";
    public PartitionGranularity Partition { get; set; }
    /// <summary>
    /// 64L &lt;&lt; 20 is 67,108,864 bytes.
    /// </summary>
    public long MemBudgetBytes { get; set; } = 64L << 20;
    public TsCompressor Compressor { get; set; } = TsCompressor.Lz4;
    /// <summary>clear-partitions 移 trash 的分钟数，后台按此回收（trash 只在 DataRoot 内部）。</summary>
    public int TrashRetentionMinutes { get; set; } = 60;
    /// <summary>顺序末端压实阈值；达到上限后才合并顺序文件。</summary>
    public int MergeSeqThreshold { get; set; } = 8;
    /// <summary>保留期（天，>0）；刷盘 seal / 压实 merge 时裁剪。</summary>
    public int RetentionDays { get; set; }
    /// <summary>数据区配额字节（>0 时生效）。</summary>
    public long VolumeBudgetBytes { get; set; }

    /// <summary>
    /// Only DataRoot and Database are checked here, and both failures are raised as Corrupt. The
    /// name is tested against the current platform's invalid path characters.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DataRoot))
        {
            throw TsFileException.Corrupt("DataRoot 未配置");
        }

        if (string.IsNullOrWhiteSpace(Database) || Database.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw TsFileException.Corrupt($"Database 名非法：{Database}");
        }
    }
}

/// <summary>删除标记（契约：失效区间 + 墓碑区分「写入 null」与「被删除」）。</summary>
public readonly record struct DeleteMark(string Device, string Measurement, long FromUs, long ToUs);

/// <summary>窗口内点 + 判定所需上下邻。</summary>
public sealed class RangeResult
{
    public List<PointData> Points { get; init; } = [];
    public PointData? Before { get; init; }
    public PointData? After { get; init; }
}

/// <summary>aggregate 一格。</summary>
public sealed class AggregateBucket
{
    public long BucketEndUs { get; set; }
    public long? Count { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Sum { get; set; }
    public double? Avg { get; set; }
    public object? First { get; set; }
    public object? Last { get; set; }
    public object? Step { get; set; }
}

/// <summary>序列枚举项（source 拉取用）。</summary>
public readonly struct SeriesInfo(string deviceId, string measurementId, TsDataType dataType, long firstTimeUs, long lastTimeUs)
{
    public string DeviceId { get; } = deviceId;
    public string MeasurementId { get; } = measurementId;
    public TsDataType DataType { get; } = dataType;
    public long FirstTimeUs { get; } = firstTimeUs;
    public long LastTimeUs { get; } = lastTimeUs;
}

/// <summary>
/// 类型契约：序列首次写定类型，后续同名必须一致（TypeMismatch），不隐式转换。
/// 值类型共 6 种：boolean、int32、int64、float、double、text。
/// </summary>
public static class TsValueTypes
{
    /// <summary>由 CLR 值推导类型；null/未知类型抛异常（契约里 null 即未写）。</summary>
    public static TsDataType TypeOf(object value) => value switch
    {
        bool => TsDataType.Boolean,
        int => TsDataType.Int32,
        long => TsDataType.Int64,
        float => TsDataType.Float,
        double => TsDataType.Double,
        string => TsDataType.Text,
        null => throw TsFileException.Corrupt("值不能为 null"),
        _ => throw TsFileException.Unsupported($"不支持的值类型 {value.GetType().Name}"),
    };

    /// <summary>
    /// Goes through TypeOf, so a null or unsupported value throws instead of returning false. The
    /// CLR type must match exactly: an int value against Int64 is false, because there is no
    /// widening.
    /// </summary>
    public static bool Matches(TsDataType type, object value) => TypeOf(value) == type;
}
