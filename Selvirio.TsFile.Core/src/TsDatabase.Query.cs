/*
 * Answers read queries over the combined contents of seq files and MemTables, always under the
 * write lock. Range and Aggregate build WindowSource lists from CollectChunks and per-partition
 * MemTable slices. CollectRange orders those sources and drops tombstoned points, while LastAt and
 * FirstAt find neighbouring points outside a window. Aggregate assigns points to fixed-width
 * buckets starting at fromUs. When only count, min and max are asked for and the series has no
 * tombstones, it can assign whole chunk statistics instead. Seq chunks are read through the cached
 * readers from GetSeqReader.
 */
namespace Selvirio.TsFile.Core;

/// <summary>多分区出口合并 + 墓碑过滤 + 窗口聚合。</summary>
public sealed partial class TsDatabase
{
    /// <summary>
    /// Names are matched case-sensitively, so MIN is rejected as unknown.
    /// </summary>
    private static readonly HashSet<string> AggregateFunctions = new(StringComparer.Ordinal)
    {
        "min", "max", "avg", "sum", "count", "first", "last", "step",
    };

    /// <summary>闭区间查询，可选 before/after 邻点（区间外最近一点）；limit 保留最晚 N 条；desc 降序。返回 <see cref="RangeResult"/>。</summary>
    public RangeResult Range(string deviceId, string measurementId, long fromUs, long toUs,
        bool withBounds = false, int limit = 0, bool desc = false)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            // CollectRange returns points in ascending time with tombstoned points already
            // removed.
            var inWindow = CollectRange(deviceId, measurementId, fromUs, toUs);
            var dropAsc = 0;
            // A limit of 0 or below keeps everything; for example, 10 points with limit 3 give
            // dropAsc 7 and keep indices 7 to 9.
            if (limit > 0 && inWindow.Count > limit)
            {
                dropAsc = inWindow.Count - limit;         // 截掉升序前 N-limit 条 = 保留最晚 limit 条
                inWindow = inWindow.GetRange(dropAsc, limit);
            }

            // Reversal happens after the limit, so desc returns the newest limit points, newest
            // first.
            var ordered = desc ? inWindow.AsEnumerable().Reverse().ToList() : inWindow;

            if (!withBounds)
            {
                return new RangeResult { Points = ordered };
            }

            // Neighbours come from outside the window, at or before fromUs-1 and at or after
            // toUs+1, and skip deleted points.
            var before = LastAt(deviceId, measurementId, fromUs - 1);
            var after = FirstAt(deviceId, measurementId, toUs + 1);
            return new RangeResult { Before = before, Points = ordered, After = after };
        }
    }

    /// <summary>
    /// 窗口聚合。
    /// 只请求 count/min/max 且序列无墓碑时，完全落入单个桶的 chunk 直接使用 chunk 统计；其余情况读点累积。
    /// </summary>
    public List<AggregateBucket> Aggregate(string deviceId, string measurementId, long fromUs, long toUs,
        long intervalUs, IReadOnlyList<string> funcs, int maxBuckets = 5000)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            foreach (var f in funcs)
            {
                if (!AggregateFunctions.Contains(f))
                {
                    throw TsFileException.Corrupt($"未知聚合函数 {f}");
                }
            }

            if (intervalUs <= 0 || toUs < fromUs)
            {
                throw TsFileException.Corrupt($"aggregate 参数非法：interval={intervalUs} window=[{fromUs},{toUs}]");
            }

            // The count includes a partial last bucket. For example, window [0,25] with interval
            // 10 gives 25/10+1 = 3 buckets: [0,10), [10,20) and [20,30).
            var bucketSpan = (toUs - fromUs) / intervalUs + 1;
            if (bucketSpan > maxBuckets)
            {
                // The limit is checked on the long value before the cast to int.
                throw TsFileException.OutOfRange($"分桶数 {bucketSpan} 超上限 {maxBuckets}");
            }

            var bucketCount = (int)bucketSpan;

            var want = new HashSet<string>(funcs, StringComparer.Ordinal);
            // Chunk statistics feed only count, min and max, so the shortcut is allowed only when
            // nothing else is requested.
            var chunkStatsEligible = want.Count > 0 && want.All(f => f is "count" or "min" or "max");
            // An unregistered series throws instead of producing empty buckets.
            var seriesType = Series.Find(deviceId, measurementId) ?? throw TsFileException.UnknownSeries(
                $"序列 {SeriesRegistry.Display(deviceId, measurementId)} 未注册");
            var numeric = IsNumeric(seriesType);
            var hasDeletes = HasDeletesFor(deviceId, measurementId);
            chunkStatsEligible &= !hasDeletes; // 墓碑是否命中必须按行判定，不能用 chunk 统计替代

            // 各桶累积器
            var accs = new BucketAccumulator[bucketCount];
            for (var i = 0; i < bucketCount; i++)
            {
                accs[i] = new BucketAccumulator();
            }

            var sources = BuildWindowSources(deviceId, measurementId, fromUs, toUs, chunkStatsEligible);
            foreach (var source in sources)
            {
                // A chunk that lies inside the window and whose start and end fall in the same
                // bucket contributes its stats without decoding. For example, with from 0 and
                // interval 10, a chunk spanning 12..18 maps to bucket 1 at both ends.
                if (chunkStatsEligible && source.Chunk is not null && source.End <= toUs && source.Start >= fromUs)
                {
                    var bucket = BucketIndexOf(source.Start, fromUs, intervalUs);
                    if (bucket >= 0 && bucket < bucketCount && BucketIndexOf(source.End, fromUs, intervalUs) == bucket)
                    {
                        accs[bucket].ApplyChunkStats(source.Chunk!.Stat, numeric);
                        continue;
                    }
                }

                // Other sources are decoded. A lazy chunk is read only here, clipped to the
                // window.
                foreach (var point in source.Resolve(this))
                {
                    if (point.TimeUs < fromUs || point.TimeUs > toUs)
                    {
                        continue;
                    }

                    if (hasDeletes && IsDeleted(deviceId, measurementId, point.TimeUs))
                    {
                        continue;
                    }

                    var bucket = BucketIndexOf(point.TimeUs, fromUs, intervalUs);
                    if (bucket >= 0 && bucket < bucketCount)
                    {
                        accs[bucket].Apply(point, numeric);
                    }
                }
            }

            var buckets = new List<AggregateBucket>(bucketCount);
            for (var i = 0; i < bucketCount; i++)
            {
                // BucketEndUs is the exclusive right edge from+(i+1)×interval; for example, from
                // 0, interval 10 and i=2 give 30. It saturates at long.MaxValue.
                var bucket = new AggregateBucket { BucketEndUs = SafeBucketEnd(fromUs, intervalUs, i) };
                accs[i].Materialize(want, bucket);
                buckets.Add(bucket);
            }

            return buckets;
        }
    }

    /// <summary>每个时间戳取 at-or-before 的快照（非插值）；输出与输入等长。</summary>
    public List<PointData?> Sample(string deviceId, string measurementId, IReadOnlyList<long> timesUs)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();

            var results = new PointData?[timesUs.Count];
            // Lookups run in ascending time, but each result is stored at its original index, so
            // output order matches the input; duplicate times get the same answer.
            foreach (var (index, timeUs) in timesUs
                         .Select((time, index) => (Index: index, Time: time))
                         .OrderBy(item => item.Time)
                         .ToArray())
            {
                // LastAt takes _writeLock again, which works because C# lock is re-entrant on the
                // same thread.
                results[index] = LastAt(deviceId, measurementId, timeUs);
            }

            return results.ToList();
        }
    }


    /// <summary>最后写入点（MAX_TIME 判据底层）。</summary>
    public PointData? Last(string deviceId, string measurementId)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            // long.MaxValue as the bound makes this the newest undeleted point.
            return LastAt(deviceId, measurementId, long.MaxValue);
        }
    }

    /// <summary>时间 ≤ atOrBeforeUs 的最后一个未删点（seq 文件 + MemTable）；无则 null。</summary>
    public PointData? LastAt(string deviceId, string measurementId, long atOrBeforeUs)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            PointData? best = null;
            // Chunks are visited with the newest start first. Chunks starting after the bound are
            // skipped, and so are chunks that cannot beat the best candidate so far: chunks may
            // overlap, so an earlier-starting chunk can still end later.
            foreach (var (partition, file, chunk) in CollectChunks(deviceId, measurementId)
                         .OrderByDescending(item => item.Chunk.StartTimeUs)
                         .ToList())
            {
                if (chunk.StartTimeUs > atOrBeforeUs ||
                    (best is not null && Math.Min(chunk.EndTimeUs, atOrBeforeUs) <= best.Value.TimeUs))
                {
                    continue;
                }

                // The bound and a tombstone predicate go to the reader, so deleted points inside
                // the chunk are passed over.
                var candidate = GetSeqReader(partition, file).ReadChunkLastPoint(chunk, atOrBeforeUs,
                    point => !IsDeleted(deviceId, measurementId, point.TimeUs));
                if (candidate is null)
                {
                    continue;
                }

                if (best is null || candidate.Value.TimeUs > best.Value.TimeUs)
                {
                    best = candidate;
                }
            }

            // MemTable points of every partition can replace the disk result when they are
            // strictly newer and not deleted.
            foreach (var state in _partitions.Values)
            {
                foreach (var point in state.Mem.GetPoints(deviceId, measurementId))
                {
                    if (point.TimeUs <= atOrBeforeUs && !IsDeleted(deviceId, measurementId, point.TimeUs) &&
                        (best is null || point.TimeUs > best.Value.TimeUs))
                    {
                        best = point;
                    }
                }
            }

            return best;
        }
    }

    /// <summary>枚举已注册的时序（ListTimeSeries）。返回 <see cref="SeriesInfo"/>。</summary>
    public List<SeriesInfo> ListSeries(string? devicePrefix = null, int limit = 1000)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            var result = new List<SeriesInfo>();
            // Ordinal key order makes the limit cut the same on every call.
            foreach (var (seriesKey, type) in Series.All.OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                var (device, measurement) = SeriesRegistry.Split(seriesKey);
                if (devicePrefix is not null && !device.StartsWith(devicePrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // 计算该序列的实际时间范围（seq 文件统计 + MemTable 点边界）
                var from = long.MaxValue;
                var to = long.MinValue;
                foreach (var (_, _, chunk) in CollectChunks(device, measurement))
                {
                    from = Math.Min(from, chunk.StartTimeUs);
                    to = Math.Max(to, chunk.EndTimeUs);
                }

                foreach (var state in _partitions.Values)
                {
                    var points = state.Mem.GetPoints(device, measurement);
                    if (points.Count > 0)
                    {
                        // The MemTable list is taken as time-ordered, so its first and last
                        // elements give the bounds.
                        from = Math.Min(from, points[0].TimeUs);
                        to = Math.Max(to, points[^1].TimeUs);
                    }
                }

                if (to == long.MinValue)
                {
                    continue; // 无数据的序列不展示
                }

                result.Add(new SeriesInfo(device, measurement, type, from, to));
                if (result.Count >= limit)
                {
                    break;
                }
            }

            return result;
        }
    }

    /// <summary>收集窗口内各数据源：seq chunk（lazyChunks 时延迟读点）+ MemTable 区间切片；返回按起始时间升序的源序列。</summary>
    private List<WindowSource> BuildWindowSources(string deviceId, string measurementId, long fromUs, long toUs,
        bool lazyChunks = false)
    {
        var result = new List<WindowSource>();
        foreach (var (partition, file, chunk) in CollectChunks(deviceId, measurementId))
        {
            // Chunks that do not overlap [fromUs, toUs] are skipped using metadata only.
            if (chunk.EndTimeUs < fromUs || chunk.StartTimeUs > toUs)
            {
                continue;
            }

            if (lazyChunks)
            {
                result.Add(new WindowSource(chunk.StartTimeUs, chunk.EndTimeUs, chunk, partition, file, null, fromUs, toUs));
            }
            else
            {
                // The eager path reads only in-window points and drops chunks that yield none.
                var points = GetSeqReader(partition, file).ReadChunkRange(chunk, fromUs, toUs);
                if (points.Count > 0)
                {
                    result.Add(new WindowSource(chunk.StartTimeUs, chunk.EndTimeUs, chunk, partition, file, points, fromUs, toUs));
                }
            }
        }

        // Each partition's MemTable contributes at most one source, whose Start and End are its
        // first and last in-window points.
        foreach (var state in _partitions.Values)
        {
            var memPoints = state.Mem.GetPoints(deviceId, measurementId);
            List<PointData>? slice = null;
            foreach (var point in memPoints)
            {
                if (point.TimeUs >= fromUs && point.TimeUs <= toUs)
                {
                    slice ??= new List<PointData>();
                    slice.Add(point);
                }
            }

            if (slice is { Count: > 0 })
            {
                result.Add(new WindowSource(slice[0].TimeUs, slice[^1].TimeUs, null, null, null, slice, fromUs, toUs));
            }
        }

        // Sorting by Start lets CollectRange detect overlap in one pass. List.Sort is unstable, so
        // sources with equal starts may come in any order.
        result.Sort((a, b) => a.Start.CompareTo(b.Start));
        return result;
    }

}
