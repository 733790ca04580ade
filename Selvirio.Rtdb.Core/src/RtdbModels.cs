/*
 * Keeps an in-memory cache of the latest value, quality, timestamp and fixed data type for each
 * device/measurement pair. All access goes through one lock. Apply and Backfill both draw version
 * numbers from a single shared counter. Get and List hand out immutable RtdbTag snapshots built
 * from the stored entries. A tag's data type is set by its first write, and any later write with a
 * different type is rejected.
 */
using Selvirio.TsFile.Core;

namespace Selvirio.Rtdb.Core;

/// <summary>
/// 实时库状态响应。
/// <see cref="BackfilledTags"/> 为回填建立的位号数；<see cref="Engine"/> 来自独立时序引擎快照，不可用时为 null。
/// </summary>
public sealed record RtdbStatsResponse(
    string Database, string EngineStatus, int TagCount, long BackfilledTags,
    int QueueDepth, long QueueRejected, long WritesAccepted,
    long WriteBatches, long WriteErrors, double IngestRatePerSec, double UptimeSec,
    RtdbEngineStats? Engine);

/// <summary>
/// 单个(Device, Measurement)位号的运行时快照，Version/Changes 在每次
/// 成功写入时由库自动维护，不可手工伪造。FromEngine 区分来自独立时序引擎/外部宿主的读值。
/// </summary>
public sealed record RtdbTag(
    string Device, string Measurement, object Value, ushort Quality,
    long TimeUs, TsDataType DataType, long Version, long Changes, bool FromEngine);

/// <summary>
/// 进程内位号缓存：区分(Device, Measurement)，键由 Device 与 Measurement 组合而成。
/// 维护连续 Version 与 Changes 计数。线程安全（写/读并发）。
/// </summary>
public sealed class TagStore
{
    /// <summary>
    /// One lock guards both the dictionary and the version counter, so versions are handed out in
    /// the same order that entries are stored.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, TagEntry> _entries =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The version counter is global, not per tag: writes to different tags share one increasing
    /// sequence, so versions are unique across the store.
    /// </summary>
    private long _versionClock;

    /// <summary>
    /// 写入位号值。首次写入建立位号；同一位号若携带不同的数据类型则拒绝
    /// （抛 <see cref="RtdbException"/>，位号"类型固定"是 TsFile 模型的铁律）。
    /// </summary>
    public RtdbTag Apply(string device, string measurement, object value,
        ushort quality, long timeUs, bool fromEngine = false)
    {
        var type = TsValueTypes.TypeOf(value);
        lock (_gate)
        {
            var key = Key(device, measurement);
            _entries.TryGetValue(key, out var existing);
            // The mismatch check runs before the counter is incremented, so a rejected write uses
            // no version and leaves the entry unchanged.
            if (existing != null && existing.Type != type)
                throw new RtdbException("type_mismatch",
                    $"位号 {device}.{measurement} 类型 {existing.Type}，写入值 {type}");
            // Changes carries forward from the previous entry. A backfilled tag starts at 0, so
            // its first Apply gives Changes 1; if the clock stood at 7, that write gets Version 8.
            var entry = new TagEntry(value, quality, timeUs, type,
                ++_versionClock, (existing?.Changes ?? 0) + 1, fromEngine);
            _entries[key] = entry;
            return new RtdbTag(device, measurement, value, quality, timeUs, type,
                entry.Version, entry.Changes, fromEngine);
        }
    }

    /// <summary>读当前缓存值；未知位号返回 null（库自身不合成虚拟值）。</summary>
    public RtdbTag? Get(string device, string measurement)
    {
        lock (_gate)
            return _entries.TryGetValue(Key(device, measurement), out var e)
                ? ToTag(device, measurement, e) : null;
    }

    /// <summary>按前缀（"Device" 或 "Device.Measurement"）列出已暂存位号。</summary>
    public List<RtdbTag> List(string? prefix = null,
        IReadOnlyList<(string Device, string Measurement)>? names = null)
    {
        lock (_gate)
        {
            var hits = new List<RtdbTag>();
            // When names are given, prefix is ignored. Results follow the caller's order and are
            // not sorted, unknown names are skipped, and a name listed twice appears twice.
            if (names is not null)
            {
                // 精确名单路径：调用方已维护已知位号列表，逐个精确查表。
                foreach (var (device, measurement) in names)
                    if (_entries.TryGetValue(Key(device, measurement), out var entry))
                        hits.Add(ToTag(device, measurement, entry));
                return hits;
            }
            // 通用前缀枚举路径（不传名单）：全量扫描缓存。
            foreach (var kv in _entries)
            {
                var (device, measurement) = Split(kv.Key);
                if (prefix == null || StartsWith(device, measurement, prefix))
                    hits.Add(ToTag(device, measurement, kv.Value));
            }
            // The sort key is the "Device.Measurement" text compared by ordinal, so uppercase
            // letters sort before lowercase.
            hits.Sort((a, b) => string.CompareOrdinal(
                a.Device + "." + a.Measurement, b.Device + "." + b.Measurement));
            return hits;
        }
    }

    /// <summary>已暂存位号数。</summary>
    public int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>
    /// 回填：仅在位号尚不存在时建站并消耗独立版本号；已存在则不覆盖、不占版本，
    /// 返回是否建站（已存在返回 false）。回填的位号 Changes=0、FromEngine=true。
    /// </summary>
    public bool Backfill(string device, string measurement, object value,
        ushort quality, long timeUs)
    {
        lock (_gate)
        {
            var key = Key(device, measurement);
            // If the tag already exists, the method returns here, before the counter is touched,
            // so an existing tag never consumes a version.
            if (_entries.ContainsKey(key)) return false;
            // Classify throws on an unsupported value type before anything is stored, so a failed
            // backfill leaves no entry and uses no version.
            _entries[key] = new TagEntry(value, quality, timeUs, Classify(value),
                ++_versionClock, 0, true);
            return true;
        }
    }

    private static string Key(string device, string measurement) =>
        device + "\u0001" + measurement;

    private static (string Device, string Measurement) Split(string key)
    {
        int i = key.IndexOf('\u0001');
        // Split cuts at the first separator, so any later separator characters stay in the
        // measurement part.
        return (key[..i], key[(i + 1)..]);
    }

    private static bool StartsWith(string device, string measurement, string prefix)
    {
        // With an empty device the match runs on the measurement alone. Device "" with "T1"
        // matches prefix "T", while device "P1" with "T1" becomes "P1.T1".
        var full = device.Length == 0 ? measurement : device + "." + measurement;
        return full.StartsWith(prefix, StringComparison.Ordinal);
    }

    internal static TsDataType Classify(object value) => value switch
    {
        bool => TsDataType.Boolean,
        int => TsDataType.Int32,
        long => TsDataType.Int64,
        float => TsDataType.Float,
        double => TsDataType.Double,
        string => TsDataType.Text,
        _ => throw new RtdbException("type_mismatch",
            "不支持的值类型：" + value.GetType().Name)
    };

    private static RtdbTag ToTag(string device, string measurement, TagEntry e) =>
        new(device, measurement, e.Value, e.Quality, e.TimeUs, e.Type, e.Version,
            e.Changes, e.FromEngine);

    /// <summary>
    /// Each write replaces the whole entry rather than changing fields in place, so a reader under
    /// the lock always sees one complete write.
    /// </summary>
    private sealed record TagEntry(object Value, ushort Quality, long TimeUs,
        TsDataType Type, long Version, long Changes, bool FromEngine);
}
