/*
 * Holds the helpers that Aggregate, CollectRange and FirstAt use. WindowSource either carries
 * points already read or reads its chunk, clipped to the window, on the first Resolve and keeps
 * them. BucketAccumulator gathers one bucket's values from points or from chunk statistics, and
 * Materialize copies only the requested functions into the result bucket.
 */
namespace Selvirio.TsFile.Core;

/// <summary>私有结构类型。</summary>
public sealed partial class TsDatabase
{
    /// <summary>窗口数据源：MemTable 切片已物化，seq chunk 可延迟到首次使用时读点。</summary>
    private sealed class WindowSource
    {
        private readonly string? _partition;

        private readonly string? _file;

        private readonly long _from;

        private readonly long _to;

        public WindowSource(long start, long end, ChunkInfo? chunk, string? partition, string? file,
            List<PointData>? points, long from, long to)
        {
            Start = start;
            End = end;
            Chunk = chunk;
            _partition = partition;
            _file = file;
            Points = points;
            _from = from;
            _to = to;
        }

        public long Start { get; }

        public long End { get; }

        public ChunkInfo? Chunk { get; }

        public List<PointData>? Points { get; private set; }

        /// <summary>
        /// The result is cached in Points, so later calls do no further reads. MemTable sources
        /// always supply their points up front and never reach the reader.
        /// </summary>
        public List<PointData> Resolve(TsDatabase db) =>
            Points ??= db.GetSeqReader(_partition!, _file!).ReadChunkRange(Chunk!, _from, _to);
    }

    /// <summary>单桶聚合累积器：count/min/max/sum/avg 与 first/last/step 点值。</summary>
    private sealed class BucketAccumulator
    {
        private long _count;

        private double _min = double.PositiveInfinity;

        private double _max = double.NegativeInfinity;

        private double _sum;

        private long _numericCount;

        private bool _hasNumeric;

        private bool _hasFirst;

        private object? _first;

        private object? _last;

        public void Apply(PointData point, bool numeric)
        {
            _count++;
            if (numeric)
            {
                // A null value is typed as Text before conversion. Every point is counted, but NaN
                // results are left out of min, max, sum and the avg divisor.
                var value = PageStat.ToNumeric(point.Value is null ? TsDataType.Text : TsValueTypes.TypeOf(point.Value), point.Value);
                if (!double.IsNaN(value))
                {
                    _min = Math.Min(_min, value);
                    _max = Math.Max(_max, value);
                    _sum += value;
                    _numericCount++;
                    _hasNumeric = true;
                }
            }

            if (!_hasFirst)
            {
                _first = point.Value;
                _hasFirst = true;
            }

            _last = point.Value;
        }

        /// <summary>
        /// Adds only count, min and max and leaves sum, first and last untouched, which matches
        /// Aggregate's count/min/max-only shortcut.
        /// </summary>
        public void ApplyChunkStats(PageStat stat, bool numeric)
        {
            _count += stat.Count;
            if (numeric && stat.Count > 0)
            {
                _min = Math.Min(_min, stat.MinValue);
                _max = Math.Max(_max, stat.MaxValue);
                _hasNumeric = true;
            }
        }

        public void Materialize(HashSet<string> want, AggregateBucket bucket)
        {
            // An empty bucket leaves every field of the AggregateBucket at its default.
            if (_count == 0)
            {
                return;
            }

            if (want.Contains("count"))
            {
                bucket.Count = _count;
            }

            if (want.Contains("min") && _hasNumeric)
            {
                bucket.Min = _min;
            }

            if (want.Contains("max") && _hasNumeric)
            {
                bucket.Max = _max;
            }

            if (want.Contains("sum") && _hasNumeric)
            {
                bucket.Sum = _sum;
            }

            if (want.Contains("avg") && _hasNumeric && _count > 0)
            {
                // Sum over the non-NaN point count; for example, sum 30 over 4 points gives 7.5.
                bucket.Avg = _sum / _numericCount;
            }

            if (want.Contains("first"))
            {
                bucket.First = _first;
            }

            if (want.Contains("last"))
            {
                bucket.Last = _last;
            }

            if (want.Contains("step"))
            {
                // step reports the bucket's last value, the same as last.
                bucket.Step = _last;
            }
        }
    }
}
