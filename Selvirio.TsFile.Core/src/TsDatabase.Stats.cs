/*
 * Keeps cumulative counters, updated by Append, AppendWal, flush and merge, and turns them into a
 * DatabaseStats snapshot. The daily volume prediction multiplies the smoothed ingest rate by
 * seconds per day, by WAL bytes per point and by the clamped seq/WAL byte ratio. The remaining
 * figure divides the free budget by that prediction.
 */
namespace Selvirio.TsFile.Core;

/// <summary>只读统计与写入速率。</summary>
public sealed partial class TsDatabase
{
    private long _pointsWritten;
    private long _walBytesWritten;      // 累计 WAL 字节（WPA 分母）
    private long _seqBytesWritten;      // 累计 seq 字节（WPA 分子）
    private long _emaLastTickMs = -1;
    private double _pointsPerSecEma;


    /// <summary>构造统计快照（调用方持有 _writeLock，不改引擎状态）：seq 文件磁盘大小、MemTable 估算与累计的写入速率。</summary>
    private DatabaseStats BuildStatsCore()
    {
        // WAL bytes per point; for example, 2,000,000 WAL bytes over 100,000 points give 20.
        var walBytesPerPoint = _pointsWritten > 0 ? (double)_walBytesWritten / _pointsWritten : 0d;
        double ratio = _walBytesWritten > 0
            ? Math.Clamp((double)_seqBytesWritten / _walBytesWritten, 0.02, 4.0)
            : 1.0; // seq/WAL 实测压缩比，限定在 [0.02, 4]；尚无 WAL 字节时取 1
        // For example, 50 points/s × 86400 × 20 × 0.5 gives 43,200,000 bytes.
        var predicted = (long)Math.Round(_pointsPerSecEma * 86400 * walBytesPerPoint * ratio);
        var volumeUsed = VolumeUsedBytesCore();
        // Null when no budget is set or no prediction exists yet; it becomes zero once usage
        // already exceeds the budget.
        long? remainingDays = _config.VolumeBudgetBytes <= 0 || predicted <= 0
            ? null
            : Math.Max(0L, (_config.VolumeBudgetBytes - volumeUsed) / predicted);
        return new DatabaseStats(
            _config.Database,
            _partitions.Count,
            _partitions.Values.Sum(p => p.SeqFiles.Count),
            _series.All.Count,
            MemTablePoints,
            MemTableBytes,
            _deleteRanges.Count,
            MaxTimeUs,
            OldestTimeUsCore(),
            _pointsPerSecEma,
            walBytesPerPoint,
            predicted,
            volumeUsed,
            TrashBytesCore(),
            _config.RetentionDays,
            remainingDays);
    }

    /// <summary>最旧数据时间戳 min(seq 文件 StartTimeUs, MemTable 最早点)；空库 null。</summary>
    private long? OldestTimeUsCore()
    {
        long? oldest = null;
        foreach (var (partitionId, state) in _partitions)
        {
            foreach (var file in state.SeqFiles)
            {
                foreach (var chunk in GetSeqReader(partitionId, file).GetAllChunks())
                {
                    if (oldest is null || chunk.StartTimeUs < oldest.Value)
                    {
                        oldest = chunk.StartTimeUs;
                    }
                }
            }

            var memMin = state.Mem.FirstTimeUs;
            if (memMin is not null && (oldest is null || memMin.Value < oldest.Value))
            {
                oldest = memMin;
            }
        }
        return oldest;
    }

    /// <summary>写入速率 EMA：每批按距上次写入的间隔估算瞬时速率，以 0.2 权重平滑。</summary>
    private void UpdateIngestRate(int points)
    {
        _pointsWritten += points;
        var now = Environment.TickCount64;
        // The first batch only sets the time base, so the rate stays 0 until the second batch.
        if (_emaLastTickMs < 0)
        {
            _emaLastTickMs = now;
            return;
        }

        // The interval is in seconds with a 1 ms floor, so batches in the same tick never divide
        // by zero; for example, 500 points after 250 ms give 2000 points/s.
        var dt = Math.Max(1, now - _emaLastTickMs) / 1000.0;
        var inst = points / dt;
        _pointsPerSecEma = _pointsPerSecEma <= 0 ? inst : _pointsPerSecEma * 0.8 + inst * 0.2;
        _emaLastTickMs = now;
    }
}
