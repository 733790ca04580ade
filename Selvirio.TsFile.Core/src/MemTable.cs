/*
 * Tracks series types and buffers incoming points in memory. SeriesRegistry maps a composite
 * device-and-measurement key to the value type and refuses a second type for a series. MemTable
 * groups WAL records by the same key, keeps point totals, earliest time and highest LSN, and hands
 * out copied point lists in a FlushBatch.
 */
namespace Selvirio.TsFile.Core;

/// <summary>内存序列注册表。</summary>
public sealed class SeriesRegistry
{
    private readonly Dictionary<string, TsDataType> _series = new(StringComparer.Ordinal);

    private const char Separator = '\u0001';

    public static string Key(string deviceId, string measurementId) => deviceId + Separator + measurementId;

    public static (string DeviceId, string MeasurementId) Split(string seriesKey)
    {
        int idx = seriesKey.IndexOf(Separator);
        return (seriesKey[..idx], seriesKey[(idx + 1)..]);
    }

    public static string Display(string deviceId, string measurementId) => deviceId + "." + measurementId;

    public IReadOnlyDictionary<string, TsDataType> All => _series;

    public TsDataType? Find(string deviceId, string measurementId)
    {
        return _series.TryGetValue(Key(deviceId, measurementId), out TsDataType type) ? type : null;
    }

    /// <summary>
    /// Returns true when the series is newly registered, false when it exists with the same type,
    /// and throws a type-mismatch TsFileException when the stored type differs.
    /// </summary>
    public bool Ensure(string deviceId, string measurementId, TsDataType dataType)
    {
        if (_series.TryGetValue(Key(deviceId, measurementId), out TsDataType existing))
        {
            if (existing != dataType)
            {
                throw TsFileException.TypeMismatch(
                    $"序列 {Display(deviceId, measurementId)} 类型 {existing}，写入值 {dataType}");
            }
            return false;
        }

        _series[Key(deviceId, measurementId)] = dataType;
        return true;
    }
}

/// <summary>内存表：按序列缓存点。</summary>
public sealed class MemTable
{
    private sealed class SeriesBuffer
    {
        public SeriesBuffer(TsDataType dataType) => DataType = dataType;

        public TsDataType DataType { get; }
        public List<PointData> Points { get; } = [];
    }

    private readonly Dictionary<string, SeriesBuffer> _series = new(StringComparer.Ordinal);

    /// <summary>MemTable 中最后一条 WAL 记录 LSN。</summary>
    public long LastLsn { get; private set; }

    public long TotalPoints { get; private set; }

    public long? FirstTimeUs { get; private set; }

    /// <summary>刷盘阈值估计。</summary>
    public long EstimatedBytes { get; private set; }

    public bool IsEmpty => TotalPoints == 0;

    public IEnumerable<string> SeriesKeys => _series.Keys;

    /// <summary>
    /// The indexer throws KeyNotFoundException for a key with no buffer.
    /// </summary>
    public TsDataType TypeOf(string seriesKey) => _series[seriesKey].DataType;

    /// <summary>
    /// Returns the live buffer list, not a copy, so later Apply calls show through it; an unknown
    /// series gives an empty array.
    /// </summary>
    public IReadOnlyList<PointData> GetPoints(string deviceId, string measurementId)
    {
        return _series.TryGetValue(SeriesRegistry.Key(deviceId, measurementId), out SeriesBuffer? buffer)
            ? buffer.Points
            : Array.Empty<PointData>();
    }

    /// <summary>
    /// Gives the time of the last appended point, which is the latest time only if points arrived
    /// in time order; Apply does not sort.
    /// </summary>
    public long? LastTimeUs(string seriesKey)
    {
        return _series.TryGetValue(seriesKey, out SeriesBuffer? buffer) && buffer.Points.Count > 0
            ? buffer.Points[^1].TimeUs
            : null;
    }

    public void Apply(WalRecord record)
    {
        WritePoint point = record.Point;
        string key = point.SeriesKey;
        if (!_series.TryGetValue(key, out SeriesBuffer? buffer))
        {
            // The first point's value fixes the buffer type; later values are not checked here,
            // and byte estimates use this type.
            buffer = new SeriesBuffer(TsValueTypes.TypeOf(point.Value));
            _series[key] = buffer;
        }

        buffer.Points.Add(new PointData(point.TimeUs, point.Status, point.Value));
        EstimatedBytes += TsDataTypeInfo.EstimatedPointBytes(buffer.DataType, point.Value);
        TotalPoints++;
        // FirstTimeUs keeps the minimum time seen, e.g. times 50 then 30 leave 30; LastLsn keeps
        // the maximum LSN, so out-of-order records cannot lower it.
        if (FirstTimeUs is null || point.TimeUs < FirstTimeUs)
        {
            FirstTimeUs = point.TimeUs;
        }

        if (record.Lsn > LastLsn)
        {
            LastLsn = record.Lsn;
        }
    }

    /// <summary>
    /// ToList copies each point list so the batch survives Clear emptying the buffers; chunk order
    /// follows dictionary enumeration.
    /// </summary>
    public FlushBatch BuildFlushBatch(string deviceIdHint = "")
    {
        var chunks = new List<ChunkData>(_series.Count);
        foreach (var pair in _series)
        {
            (string deviceId, string measurementId) = SeriesRegistry.Split(pair.Key);
            chunks.Add(new ChunkData(deviceId, measurementId, pair.Value.DataType,
                pair.Value.Points.ToList()));
        }

        return new FlushBatch(chunks);
    }

    /// <summary>清空内存表。</summary>
    public void Clear()
    {
        _series.Clear();
        TotalPoints = 0;
        EstimatedBytes = 0;
        FirstTimeUs = null;
    }
}
