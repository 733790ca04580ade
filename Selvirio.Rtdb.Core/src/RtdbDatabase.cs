/*
 * Fronts the in-memory TagStore and, when EmbedEngine is on, the embedded TsDatabase engine.
 * Writes update the tag store at once and reach the engine through RtdbPipeline's queue. History
 * reads, deletes, flush and merge call the engine directly. Opening with an engine first rebuilds
 * the tag store from each series' last stored point, then starts a one-second loop that flushes
 * and applies retention. That loop shares _config with the runtime interval setters, so their
 * changes take effect on its next tick. Without an engine, writes only update tags, and engine
 * calls throw storage_off.
 */
using Selvirio.TsFile.Core;

namespace Selvirio.Rtdb.Core;

/// <summary>
/// RTDB 合并层：TagStore 负责当前值 / 状态 / WS；内嵌 selvirio-tsfile Core 引擎负责持久化。
/// EmbedEngine=false 时保持纯内存模式（测试与降级），写入/历史查询报 storage_off。
/// 持久化独立于 HTTP 请求线程，避免请求取消撕裂落盘。
/// </summary>
public sealed class RtdbDatabase : IDisposable
{
    private readonly RtdbConfig _config;
    private readonly TsDatabase? _engine;
    private readonly RtdbPipeline? _pipeline;
    private readonly CancellationTokenSource _loopsCts = new();
    private readonly DateTime _startedUtc;
    private long _backfilledTags;
    /// <summary>
    /// -1 means no batch has been timed yet; the first UpdateIngestRate call only records the tick
    /// and adds nothing to the rate.
    /// </summary>
    private long _emaLastTickMs = -1;
    /// <summary>
    /// Smoothed ingest rate in points per second, reported by GetStats.
    /// </summary>
    private double _ingestEma;
    private readonly object _rateLock = new();
    private bool _disposed;

    private RtdbDatabase(RtdbConfig config, TsDatabase? engine)
    {
        _config = config;
        _engine = engine;
        Tags = new TagStore();
        _startedUtc = DateTime.UtcNow;
        if (_engine is not null)
        {
            _pipeline = new RtdbPipeline(_engine, config.QueueCapacityBatches)
            {
                DrainTimeoutMs = config.ShutdownDrainTimeoutMs,
            };
            // 启动回填：从引擎最近点重建每点的当前值 / 状态机。
            BackfillFromEngine();
            // Started only after the backfill scan returns, so periodic flush and retention never
            // overlap the rebuild.
            StartEngineLoops();
        }
    }

    public static RtdbDatabase Open(RtdbConfig config)
    {
        // With EmbedEngine=false the engine is null, and the constructor then creates no pipeline
        // and no loops.
        var engine = config.EmbedEngine ? TsDatabase.Open(BuildEngineConfig(config)) : null;
        return new RtdbDatabase(config, engine);
    }

    // ------------------------------------------------------------------ 属性 ---

    public RtdbConfig Config => _config;
    public TagStore Tags { get; }
    public long BackfilledTags => Interlocked.Read(ref _backfilledTags);
    public DateTime StartedUtc => _startedUtc;
    public bool EngineEnabled => _engine is not null;
    public RtdbPipeline? Pipeline => _pipeline;

    // ------------------------------------------------------------------ 写入 ---

    public void Write(IReadOnlyList<WritePoint> points, bool sync)
    {
        ThrowIfDisposed();
        // An empty batch returns before queueing, so it never touches the queue counters or the
        // ingest rate.
        if (points.Count == 0) return;
        if (_engine is null || _pipeline is null)
        {
            ApplyTags(points); // 无引擎：纯内存模式
            return;
        }

        // ToList copies the caller's list, so later changes to it don't reach the worker. Only
        // sync writes get a completion; RunContinuationsAsynchronously keeps continuations from
        // running inline on the worker when it sets the result.
        var job = new RtdbPipeline.WriteJob(points.ToList())
        {
            Completion = sync ? new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously) : null,
        };
        // A full queue is rejected at once rather than blocking. Tags are applied only after a
        // successful publish, so a rejected batch leaves current values unchanged.
        if (!_pipeline.TryPublish(job))
        {
            throw RtdbException.QueueFull(_config.QueueCapacityBatches);
        }
        ApplyTags(points); // 当前值/状态与落盘并行更新（worker 未落盘不影响读）
        UpdateIngestRate(points.Count);
        if (job.Completion is not null)
        {
            // Blocks the calling thread for up to SyncTimeoutMs. On timeout the job stays queued
            // and may still be written later; the caller only receives a timeout error.
            if (!job.Completion.Task.Wait(_config.SyncTimeoutMs))
            {
                throw RtdbException.Timeout(_config.SyncTimeoutMs);
            }
            // The worker returns the Append exception as the result instead of faulting the task.
            // Rethrowing through ExceptionDispatchInfo keeps its original stack trace, and it is
            // not wrapped in RtdbException.
            var ex = job.Completion.Task.Result;
            if (ex is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    private void ApplyTags(IReadOnlyList<WritePoint> points)
    {
        foreach (var p in points)
        {
            Tags.Apply(p.DeviceId, p.MeasurementId, p.Value, p.Status, p.TimeUs, false);
        }
    }

    // ------------------------------------------------------------------ 读共享历史 ---

    public RangeResult Range(string device, string measurement, long fromUs, long toUs, bool withBounds = false, int limit = 0, bool desc = false)
        => RequireEngine().Range(device, measurement, fromUs, toUs, withBounds, limit, desc);

    public List<AggregateBucket> Aggregate(string device, string measurement, long fromUs, long toUs, long intervalUs, IReadOnlyList<string> funcs, int maxBuckets = 5000)
        => RequireEngine().Aggregate(device, measurement, fromUs, toUs, intervalUs, funcs, maxBuckets);

    public List<PointData?> Sample(string device, string measurement, IReadOnlyList<long> timesUs)
        => RequireEngine().Sample(device, measurement, timesUs);

    public PointData? Last(string device, string measurement) => RequireEngine().Last(device, measurement);

    public List<SeriesInfo> ListSeries(string? devicePrefix = null, int limit = 1000)
        => RequireEngine().ListSeries(devicePrefix, limit);

    public void DeleteRange(string device, string measurement, long fromUs, long toUs)
        => RequireEngine().DeleteRange(device, measurement, fromUs, toUs);

    public int Flush() => RequireEngine().Flush();

    /// <summary>
    /// Returns null both when the engine is off and when the series is unknown; unlike the other
    /// reads, it never throws storage_off and skips the disposal check.
    /// </summary>
    public TsDataType? FindSeriesType(string device, string measurement) => _engine?.Series.Find(device, measurement);

    // ---------------------------------------------------------------- 运维控制面 ---

    /// <summary>组合能力统计；存储字段在 embedEngine=false 时为 null（能力存在/出厂关闭语义）。</summary>
    public RtdbStatsResponse GetStats()
    {
        ThrowIfDisposed();
        // Stays null without an engine, and the pipeline counters below then read as zero.
        RtdbEngineStats? engineStats = null;
        if (_engine is not null)
        {
            var s = _engine.GetStats();
            engineStats = new RtdbEngineStats(
                s.Partitions, s.SeqFiles, s.SeriesCount, s.MemPoints, s.MemBytes, s.DeleteMarks,
                s.MaxTimeUs, s.OldestTimeUs, s.PointsPerSec, s.AvgPointWalBytes, s.EstimatedDailyBytes,
                s.VolumeUsedBytes, s.TrashBytes, s.RetentionDays, s.RemainingDays);
        }
        return new RtdbStatsResponse(
            _config.Database, EngineEnabled ? "on" : "off",
            Tags.Count, BackfilledTags,
            _pipeline?.QueueDepth ?? 0, _pipeline?.QueueRejected ?? 0,
            _pipeline?.WritesAccepted ?? 0, _pipeline?.WriteBatches ?? 0, _pipeline?.WriteErrors ?? 0,
            _ingestEma, (DateTime.UtcNow - _startedUtc).TotalSeconds, engineStats);
    }

    /// <summary>运行时调整保留天数（0=永久）并立即应用；返回实际生效值。</summary>
    public int UpdateRetention(int days)
    {
        var engine = RequireEngine();
        // Negative input is clamped to 0, which keeps data forever. Retention runs right away with
        // the current UTC time instead of waiting for the maintenance tick. The returned value is
        // whatever the engine reports after the change.
        engine.RetentionDays = Math.Max(0, days);
        engine.ApplyRetention(DateTime.UtcNow);
        return engine.RetentionDays;
    }

    /// <summary>运行时调整 flush 周期（秒；0=关闭自动 flush）。</summary>
    public int UpdateFlushIntervalS(int seconds)
        => _config.FlushIntervalS = Math.Max(0, seconds);

    /// <summary>运行时调整维护（保留清理 + 容量核算）周期（秒；0=禁用）。</summary>
    public int UpdateMaintenanceIntervalS(int seconds)
        => _config.MaintenanceIntervalS = Math.Max(0, seconds);

    /// <summary>一次性合并全部分区 seq 文件（维护操作；worker 写入期间会等待）。</summary>
    public int MergeAll() => RequireEngine().MergeAll();

    /// <summary>
    /// All engine-backed calls pass through here, so after Dispose they throw storage_off from
    /// ThrowIfDisposed even though _engine is still set.
    /// </summary>
    private TsDatabase RequireEngine()
    {
        ThrowIfDisposed();
        return _engine ?? throw RtdbException.StorageOff();
    }

    private void BackfillFromEngine()
    {
        // Lists every series with no limit and reads the point at each series' LastTimeUs. Series
        // whose last point can't be read are skipped, and only tags that Tags.Backfill reports as
        // applied are counted.
        foreach (var si in _engine!.ListSeries(null, int.MaxValue))
        {
            var p = _engine.LastAt(si.DeviceId, si.MeasurementId, si.LastTimeUs);
            if (p is null) continue;
            if (Tags.Backfill(si.DeviceId, si.MeasurementId, p.Value.Value, p.Value.Status, p.Value.TimeUs))
            {
                Interlocked.Increment(ref _backfilledTags);
            }
        }
    }

    private void StartEngineLoops()
    {
        var engine = _engine!;
        _ = Task.Run(async () =>
        {
            // One-second ticks drive both jobs. With FlushIntervalS=60, a flush runs at ticks 60,
            // 120 and so on. Intervals are re-read every tick, so changing 60 to 45 at tick 100
            // makes the next flush fire at tick 135.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            var tick = 0;
            try
            {
                while (await timer.WaitForNextTickAsync(_loopsCts.Token).ConfigureAwait(false))
                {
                    tick++;
                    var flushS = Math.Max(0, _config.FlushIntervalS);
                    var maintS = Math.Max(0, _config.MaintenanceIntervalS);
                    try
                    {
                        // When both intervals fall on the same tick, flush runs before retention.
                        if (flushS > 0 && tick % flushS == 0) engine.Flush();
                        if (maintS > 0 && tick % maintS == 0) engine.ApplyRetention(DateTime.UtcNow);
                    }
                    catch (TsFileException)
                    {
                        // 引擎已关闭/损坏：循环结束。
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 正常关停。
            }
        });
    }

    /// <summary>
    /// MemBudgetMb is scaled to bytes, so 64 becomes 67,108,864. Only a case-insensitive NONE
    /// disables compression, and only day selects daily partitions; any other text falls back to
    /// LZ4 and monthly.
    /// </summary>
    private static TsDatabaseConfig BuildEngineConfig(RtdbConfig c) => new()
    {
        // A relative DataRoot is taken from AppContext.BaseDirectory; a blank one is passed on
        // blank, so the engine's Validate still refuses it.
        DataRoot = string.IsNullOrWhiteSpace(c.DataRoot) ? c.DataRoot : Path.Combine(AppContext.BaseDirectory, c.DataRoot),
        Database = c.Database,
        MemBudgetBytes = c.MemBudgetMb * 1024L * 1024L,
        RetentionDays = c.RetentionDays,
        VolumeBudgetBytes = c.VolumeBudgetBytes,
        TrashRetentionMinutes = c.TrashRetentionMinutes,
        MergeSeqThreshold = c.MergeSeqThreshold,
        Compressor = string.Equals(c.Compressor, "NONE", StringComparison.OrdinalIgnoreCase)
            ? TsCompressor.None
            : TsCompressor.Lz4,
        Partition = string.Equals(c.Partition, "day", StringComparison.OrdinalIgnoreCase)
            ? PartitionGranularity.Day
            : PartitionGranularity.Month,
    };

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new RtdbException("storage_off", "RtdbDatabase 已关闭");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Order matters here. The loops stop first. The pipeline then drains queued batches into
        // the still-open engine, and only after that is the engine disposed.
        _loopsCts.Cancel();
        _pipeline?.Dispose();
        _engine?.Dispose();
        _loopsCts.Dispose();
    }

    private void UpdateIngestRate(int points)
    {
        // Request threads write concurrently; the lock keeps each read-modify-write of the rate
        // fields whole.
        lock (_rateLock)
        {
            var now = Environment.TickCount64;
            if (_emaLastTickMs < 0)
            {
                _emaLastTickMs = now;
                return;
            }
            // Elapsed time is clamped to at least 1 ms. For example, 500 points arriving 250 ms after
            // the previous batch give an instant rate of 2000 points/s; with an EMA of 1000 the new
            // value is 1000×0.8 + 2000×0.2 = 1200. A non-positive EMA is replaced by the instant rate.
            var dtSeconds = Math.Max(1, now - _emaLastTickMs) / 1000.0;
            var instant = points / dtSeconds;
            _ingestEma = _ingestEma <= 0 ? instant : _ingestEma * 0.8 + instant * 0.2;
            _emaLastTickMs = now;
        }
    }
}
