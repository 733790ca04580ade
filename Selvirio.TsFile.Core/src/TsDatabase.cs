/*
 * Runs the write path and recovery of a partitioned store. Open validates the config, opens the
 * engine log and calls Recover, which rebuilds series types, deletion marks, each partition's seq
 * file list and each MemTable from the WAL. Append passes the whole batch through Prepare. It then
 * writes each partition's WAL before applying the points to that MemTable, and flushes every
 * partition once the summed MemTable estimate exceeds the budget. A flush writes a temp file, logs
 * a flush marker, renames the file to the next seq name, deletes the WAL, clears the MemTable and
 * may then merge. Mutating entry points hold _writeLock and fail through ThrowIfDisposed after
 * Dispose or SimulateCrash.
 */
namespace Selvirio.TsFile.Core;

/// <summary>
/// 多分区引擎：
/// - 写入按 DeviceID+时间戳 路由到 <see cref="PartitionId"/> 分区目录；每分区独立 WAL、MemTable、seq 文件；
/// - <b>顺序写保证</b>：batch 内与每序列已写入最大时间比较；点所在分区早于"活跃分区"（最近写入点所在分区）→
///   <see cref="TsFileException.OutOfPartition"/>；
/// - <b>删除墓碑</b>：<see cref="DeleteRange"/> 先写 engine.log，再登记区间表，读出口过滤；
/// - 读出口：Range 跨分区归并。
/// </summary>
public sealed partial class TsDatabase : IDisposable
{
    /// <summary>
    /// Collects the surviving points of one series during a merge; points arrive file by file in
    /// name order and are sorted only when that order is not already ascending in time.
    /// </summary>
    private sealed class ChunkAccumulator
    {
        public ChunkAccumulator(string device, string measurement, TsDataType dataType)
        {
            Device = device;
            Measurement = measurement;
            DataType = dataType;
        }

        public string Device { get; }
        public string Measurement { get; }
        public TsDataType DataType { get; }
        public List<PointData> Points { get; } = new();
    }

    /// <summary>单个分区的运行时状态。</summary>
    private sealed class PartitionState
    {
        public PartitionState(string id, string directoryPath)
        {
            Id = id;
            DirectoryPath = directoryPath;
            WalPath = Path.Combine(directoryPath, WalFileName);
        }

        public string Id { get; }
        public string DirectoryPath { get; }
        public string WalPath { get; }
        public MemTable Mem { get; } = new();
        /// <summary>
        /// Opened lazily by AppendWal on the first write after open or after a flush; a flush
        /// disposes it and sets it back to null, so null means no open WAL handle.
        /// </summary>
        public WalWriter? Wal { get; set; }
        /// <summary>
        /// Next LSN to assign. Append advances it once per applied point, and Recover sets it to
        /// one past the highest flushed or replayed LSN.
        /// </summary>
        public long NextLsn { get; set; } = 1;
        /// <summary>
        /// Numeric suffix for the next seq file. TrackSeqNumber keeps it above every known file, so
        /// after seq-000007 it is at least 8 and names never repeat.
        /// </summary>
        public int NextSeq { get; set; } = 1;
        /// <summary>
        /// Seq file names for this partition; a merge replaces the whole list with its single
        /// output file.
        /// </summary>
        public List<string> SeqFiles { get; set; } = new();
    }

    private const string WalFileName = "active.wal";
    /// <summary>
    /// Shared temp name for flush and merge output. Only one can exist at a time because both run
    /// under the write lock, and Recover deletes a leftover.
    /// </summary>
    private const string FlushTempName = ".flush-tmp.tsfile";
    private const string EngineLogFile = "mlog.log";
    private const string TrashDirName = "trash";
    /// <summary>
    /// Marker placed inside each trashed partition directory; it holds the move time in ticks and
    /// is read back by ReadTrashedAt.
    /// </summary>
    private const string TrashMarkerName = ".trashed";

    private readonly TsDatabaseConfig _config;
    private readonly EngineLog _log;
    private readonly object _writeLock = new();
    /// <summary>
    /// Ordinal keys. Dictionary iteration order is not sorted, so code that needs a stable order
    /// sorts by Id or uses PartitionIds.
    /// </summary>
    private readonly Dictionary<string, PartitionState> _partitions = new(StringComparer.Ordinal);
    private readonly SeriesRegistry _series = new();
    /// <summary>
    /// Tombstones in arrival order. Nothing here removes them, and every lookup scans the whole
    /// list.
    /// </summary>
    private readonly List<DeleteMark> _deleteRanges = new();
    private bool _disposed;

    /// <summary>合并与查询共用的 seq reader 缓存（"partitionId/seq文件名" → reader）；出口统一释放。</summary>
    private readonly Dictionary<string, TsFileReader> _seqReaders =
        new(StringComparer.Ordinal);

    /// <summary>
    /// 释放本引擎缓存的某个 seq 文件读取器（合并删除旧文件前调用）。
    /// </summary>
    private void CloseSeqReader(string partitionId, string seqFileName)
    {
        // The key format partitionId/fileName must match the one in GetSeqReader, or the cached
        // instance would not be found and disposed.
        var key = partitionId + "/" + seqFileName;
        if (_seqReaders.TryGetValue(key, out var reader))
        {
            reader.Dispose();
            _seqReaders.Remove(key);
        }
    }

    private TsDatabase(TsDatabaseConfig config, string databaseDir, EngineLog log)
    {
        _config = config;
        DatabaseDir = databaseDir;
        _log = log;
    }

    /// <summary>数据库数据目录（data/database）。</summary>
    public string DatabaseDir { get; }

    /// <summary>序列注册表（只读视图）。</summary>
    public SeriesRegistry Series => _series;

    /// <summary>全局最大时间戳（µs，路由判据）；空库为 null。</summary>
    public long? MaxTimeUs { get; private set; }

    /// <summary>全部分区（升序）。</summary>
    public IReadOnlyList<string> PartitionIds =>
        _partitions.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

    /// <summary>全部分区 MemTable 总点数。</summary>
    public long MemTablePoints => _partitions.Values.Sum(p => p.Mem.TotalPoints);

    /// <summary>全部分区 MemTable 估算内存。</summary>
    public long MemTableBytes => _partitions.Values.Sum(p => p.Mem.EstimatedBytes);

    /// <summary>指定分区的 seq 文件名列表（测试/诊断用）。</summary>
    public IReadOnlyList<string> SeqFilesOf(string partitionId)
    {
        if (!_partitions.TryGetValue(partitionId, out var state))
        {
            // An unknown id throws instead of creating the partition, so these diagnostic calls
            // never add directories.
            throw TsFileException.Corrupt($"未知分区 {partitionId}");
        }

        return state.SeqFiles;
    }

    /// <summary>打开（按需创建）数据库，并按 engine.log、seq 文件与 WAL 恢复状态。</summary>
    public static TsDatabase Open(TsDatabaseConfig config)
    {
        config.Validate();
        var dir = Path.Combine(config.DataRoot, config.Database);
        // Creates data/database on first open; the engine log lives directly in this directory.
        Directory.CreateDirectory(dir);
        var (log, logRecords) = EngineLog.Open(Path.Combine(dir, EngineLogFile));
        var db = new TsDatabase(config, dir, log);
        // Recover runs before the instance is returned, so series types, tombstones and MemTables
        // are in place for the first Append.
        db.Recover(logRecords);
        return db;
    }

    /// <summary>
    /// 写入一批点（可跨分区）。整体校验通过后才落盘；任一违规整批拒绝且不落盘。
    /// </summary>
    public AppendResult Append(IReadOnlyList<WritePoint> batch)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            // Prepare throws before any WAL write, so a rejected batch writes nothing to the WAL
            // or the MemTables.
            var prepared = Prepare(batch);
            var flushed = 0;

            // GroupBy keeps input order inside each group, so each partition receives its points
            // in batch order, which the per-series time checks assumed.
            foreach (var group in prepared.GroupBy(item => item.partition, StringComparer.Ordinal))
            {
                var state = GetOrCreatePartition(group.Key);
                var points = group.Select(item => item.point).ToList();
                // The WAL is written before the MemTable so a crash after this line is recovered
                // by replay. LSNs run consecutively from firstLsn; for example, firstLsn 41 with
                // three points gives 41, 42 and 43.
                var firstLsn = AppendWal(state, points, out _);
                for (var i = 0; i < points.Count; i++)
                {
                    state.Mem.Apply(new WalRecord(firstLsn + i, points[i]));
                    // Keeps NextLsn in step with the writer, so a WAL reopened after a flush
                    // continues from the next unused LSN.
                    state.NextLsn++;
                }
            }

            // The nullable Max yields null for an empty batch. The lifted comparison on the next
            // line is then false, so a non-null MaxTimeUs stays unchanged.
            var batchMax = prepared.Max(item => (long?)item.point.TimeUs);
            // MaxTimeUs only grows; Prepare derives the active partition from it to reject points
            // that belong to older partitions.
            MaxTimeUs = MaxTimeUs is null || MaxTimeUs.Value < batchMax ? batchMax : MaxTimeUs.Value;
            UpdateIngestRate(batch.Count);

            // 全数据库 MemTable 估算超预算 → 整体 flush 一次（按分区落盘）
            if (MemTableBytes > _config.MemBudgetBytes)
            {
                // Counts partitions written. Each flush may also trigger a merge of that
                // partition.
                flushed = FlushAllPartitionsCore();
            }

            return new AppendResult { Accepted = batch.Count, FlushedPartitions = flushed };
        }
    }

    /// <summary>手动刷盘全部分区；返回刷盘的分区数。</summary>
    public int Flush()
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            return FlushAllPartitionsCore();
        }
    }

    /// <summary>
    /// 手动合并：先全量 flush 再合并各分区。
    /// 返回实际发生合并的分区数。
    /// </summary>
    public int MergeAll()
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            // Flushing first puts MemTable points into seq files, so they take part in the merge.
            FlushAllPartitionsCore();
            var merged = 0;
            foreach (var state in _partitions.Values)
            {
                // force merges every partition that has at least two seq files, ignoring the
                // threshold.
                if (MergePartitionCore(state, force: true) is not null)
                {
                    merged++;
                }
            }

            return merged;
        }
    }

    /// <summary>读某序列的全部点（磁盘 + MemTable，按分区与文件顺序，不过滤墓碑）。</summary>
    public List<PointData> ReadSeries(string deviceId, string measurementId)
    {
        lock (_writeLock)
        {
            var result = new List<PointData>();
            // Disk points of all partitions come first and MemTable points after them. With
            // unflushed data in more than one partition, the output is therefore not one ascending
            // sequence.
            foreach (var partitionId in PartitionIds)
            {
                var state = _partitions[partitionId];
                foreach (var file in state.SeqFiles)
                {
                    // Uses a fresh stream per file instead of the reader cache; the stream is
                    // disposed at the end of each file's iteration.
                    using var stream = File.OpenRead(Path.Combine(state.DirectoryPath, file));
                    var reader = new TsFileReader(stream);
                    foreach (var chunk in reader.GetChunks(deviceId)
                                 .Where(chunk => chunk.MeasurementId == measurementId)
                                 .OrderBy(chunk => chunk.StartTimeUs)
                                 .ToList())
                    {
                        result.AddRange(reader.ReadChunk(chunk).Points);
                    }
                }
            }

            foreach (var state in _partitions.Values.OrderBy(p => p.Id, StringComparer.Ordinal))
            {
                result.AddRange(state.Mem.GetPoints(deviceId, measurementId));
            }

            return result;
        }
    }

    /// <summary>
    /// 删除墓碑：时间点删除 from==to；先写 engine.log 持久化，再登记内存区间表（读出口过滤）。
    /// 序列必须已存在；from>to → Corrupt。
    /// </summary>
    public void DeleteRange(string deviceId, string measurementId, long fromUs, long toUs)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            // Both ends are inclusive, so a point delete is from == to; for example, [100,100]
            // marks only time 100.
            if (fromUs > toUs)
            {
                throw TsFileException.Corrupt($"删除区间非法：from={fromUs} > to={toUs}");
            }

            if (Series.Find(deviceId, measurementId) is null)
            {
                throw TsFileException.UnknownSeries($"序列 {SeriesRegistry.Display(deviceId, measurementId)} 未注册");
            }

            // The log record is written before the in-memory mark, so an accepted delete is
            // reapplied by Recover after a restart.
            _log.AppendDeleteRange(deviceId, measurementId, fromUs, toUs);
            _deleteRanges.Add(new DeleteMark(deviceId, measurementId, fromUs, toUs));
        }
    }

    /// <summary>某时间点是否被删除（暴露给测试/诊断）。</summary>
    public bool IsDeleted(string deviceId, string measurementId, long timeUs)
    {
        // Linear scan with inclusive bounds. Overlapping marks do no harm because any hit returns
        // true. The lock keeps DeleteRange from adding to the list during the scan.
        lock (_writeLock)
        {
            foreach (var mark in _deleteRanges)
            {
                if (mark.Device == deviceId && mark.Measurement == measurementId &&
                    timeUs >= mark.FromUs && timeUs <= mark.ToUs)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>某序列是否有墓碑。</summary>
    private bool HasDeletesFor(string deviceId, string measurementId)
    {
        foreach (var mark in _deleteRanges)
        {
            if (mark.Device == deviceId && mark.Measurement == measurementId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>获取只读统计视图。</summary>
    public DatabaseStats GetStats()
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            return BuildStatsCore();
        }
    }


    /// <summary>只读打开某 seq 文件（测试/诊断接口）。</summary>
    public TsFileReader OpenSeqFile(string partitionId, string seqFileName)
    {
        if (!_partitions.TryGetValue(partitionId, out var state))
        {
            throw TsFileException.Corrupt($"未知分区 {partitionId}");
        }

        return new TsFileReader(File.OpenRead(Path.Combine(state.DirectoryPath, seqFileName)));
    }

    /// <summary>关闭：全分区落盘后释放 engine.log 与缓存的读取器。</summary>
    public void Dispose()
    {
        lock (_writeLock)
        {
            if (_disposed)
            {
                return;
            }

            // The flush runs before _disposed is set, because the core flush does not check the
            // flag. If it throws, _disposed stays false and Dispose can be called again.
            FlushAllPartitionsCore();
            _disposed = true;
            _log.Dispose();
            CloseSeqReaders();
        }
    }

    /// <summary>测试专用：模拟崩溃 — 只关 WAL/engine.log 句柄，不 flush（数据只存在于 WAL）。</summary>
    public void SimulateCrash()
    {
        lock (_writeLock)
        {
            if (_disposed)
            {
                return;
            }

            foreach (var state in _partitions.Values)
            {
                // Only the handles close; MemTable contents go with the instance, so a reopen must
                // rebuild them from the WAL.
                state.Wal?.Dispose();
                state.Wal = null;
            }

            _disposed = true;
            _log.Dispose();
            CloseSeqReaders();
        }
    }

    /// <summary>按 engine.log + 磁盘 seq 文件 + 各分区 WAL 恢复状态。</summary>
    private void Recover(List<EngineLogRecord> logRecords)
    {
        // 先按 engine.log 顺序恢复各分区的磁盘 seq 文件集合；flush 点由 marker 提供。
        var flushThroughByPartition = new Dictionary<string, long>(StringComparer.Ordinal);
        // Flush and merge records are grouped per partition and keep log order inside each group.
        var eventsByPartition = new Dictionary<string, List<EngineLogRecord>>(StringComparer.Ordinal);
        foreach (var record in logRecords)
        {
            if (record.Type == EngineLogRecordType.CreateSeries)
            {
                // CreateSeries and DeleteRange records are not tied to a partition and are applied
                // before any partition work.
                _series.Ensure(record.Device, record.Measurement, record.DataType);
            }
            else if (record.Type == EngineLogRecordType.DeleteRange)
            {
                _deleteRanges.Add(new DeleteMark(record.Device, record.Measurement, record.FromUs, record.ToUs));
            }
            else
            {
                if (!eventsByPartition.TryGetValue(record.Partition, out var events))
                {
                    events = new List<EngineLogRecord>();
                    eventsByPartition[record.Partition] = events;
                }

                events.Add(record);
            }
        }

        foreach (var entry in eventsByPartition)
        {
            // 分区目录已不存在（如已挪入回收站）→ 跳过其日志事件
            if (!Directory.Exists(Path.Combine(DatabaseDir, entry.Key)))
            {
                continue;
            }

            // Only partitions whose directory still exists get a state entry from their log
            // events.
            var state = GetOrCreatePartition(entry.Key);
            var restored = new List<string>();
            // A merge record always follows the flushes it consumed, so its inputs are gathered
            // before the walk; flush records naming them are then not treated as missing.
            var alreadyMerged = entry.Value.Where(e => e.Type == EngineLogRecordType.Merge)
                .SelectMany(e => e.ReplacedSeqFiles!).ToHashSet(StringComparer.Ordinal);
            // Highest LSN confirmed on disk for this partition; it is later passed to
            // WalWriter.Replay as the flush point.
            long throughLsn = 0;
            foreach (var record in entry.Value)
            {
                var path = Path.Combine(state.DirectoryPath, record.SeqFileName);
                if (record.Type == EngineLogRecordType.Flush)
                {
                    // A flush record counts if its file exists or a merge consumed it; its
                    // ThroughLsn then raises the partition's flush point.
                    if (File.Exists(path))
                    {
                        restored.Add(record.SeqFileName);
                    }
                    else if (!alreadyMerged.Contains(record.SeqFileName))
                    {
                        // seq 缺失且未被后续 merge 覆盖 → 停止恢复，保证一致状态
                        break;
                    }
                    // else：该 flush 已被后续 merge 消费并删除（语义等价，幂等继续）

                    throughLsn = Math.Max(throughLsn, record.ThroughLsn);
                }
                else
                {
                    // A merge record: its output replaces the listed inputs in the restored list.
                    if (!File.Exists(path))
                    {
                        break; // 合并输出缺失 → 停止，旧文件仍在，等下次合并重试
                    }

                    foreach (var old in record.ReplacedSeqFiles)
                    {
                        restored.Remove(old);
                        // 合并输出已就位：补删崩溃时残留的旧文件，免得下方补集把它们再收回
                        File.Delete(Path.Combine(state.DirectoryPath, old));
                    }

                    restored.Add(record.SeqFileName);
                }
            }

            // Restored files keep log order, and TrackSeqNumber keeps NextSeq past every restored
            // name.
            foreach (var file in restored)
            {
                state.SeqFiles.Add(file);
                TrackSeqNumber(state, file);
            }

            // Recorded even when it is zero, in which case Replay receives 0 as the flush point.
            flushThroughByPartition[state.Id] = throughLsn;
        }

        // seq 文件幂等补集：marker 缺失（极端情况）按文件名顺序补齐
        foreach (var directory in Directory.EnumerateDirectories(DatabaseDir))
        {
            var partitionId = Path.GetFileName(directory);
            // Dot-prefixed directories and the trash folder never become partitions.
            if (partitionId.StartsWith('.') || partitionId == TrashDirName)
            {
                continue;
            }

            var state = GetOrCreatePartition(partitionId);
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                var name = Path.GetFileName(file);
                // A leftover temp file comes from an interrupted flush or merge. Its points are
                // still in the WAL or in the seq files it was meant to replace, so it is deleted.
                if (name == FlushTempName)
                {
                    File.Delete(file);
                    continue;
                }

                // Adopts any seq- file the log walk did not restore, including files after a point
                // where the walk stopped.
                if (name.StartsWith("seq-", StringComparison.Ordinal) && !state.SeqFiles.Contains(name))
                {
                    state.SeqFiles.Add(name);
                    TrackSeqNumber(state, name);
                }
            }

            // Re-sorted by name. With six-digit zero padding, ordinal order equals numeric order
            // up to 999999.
            state.SeqFiles = state.SeqFiles.OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        // 每分区 WAL 恢复
        long? maxTime = null;
        foreach (var state in _partitions.Values.OrderBy(p => p.Id, StringComparer.Ordinal))
        {
            var throughLsn = flushThroughByPartition.TryGetValue(state.Id, out var value) ? value : 0L;
            // Replay receives the partition's flush point; the records it returns are applied to
            // the MemTable below.
            var records = WalWriter.Replay(state.WalPath, throughLsn);
            if (records.Count == 0 && File.Exists(state.WalPath))
            {
                File.Delete(state.WalPath); // WAL 已全部落盘或为空 → 清理
            }

            var lastLsn = throughLsn;
            foreach (var record in records)
            {
                // Series seen in the WAL are registered with the type of their stored value.
                _series.Ensure(record.Point.DeviceId, record.Point.MeasurementId, TsValueTypes.TypeOf(record.Point.Value));
                state.Mem.Apply(record);
                lastLsn = Math.Max(lastLsn, record.Lsn);
                maxTime = maxTime is null || maxTime.Value < record.Point.TimeUs ? record.Point.TimeUs : maxTime;
            }

            // LSNs continue after both flushed and replayed records; for example, flush point 50
            // and replayed 51..53 give NextLsn 54.
            state.NextLsn = lastLsn + 1;

            // seq 文件 ChunkInfo 中的时间也计入 maxTime（WAL 截断后仍能决定活跃分区）
            foreach (var file in state.SeqFiles)
            {
                // Each seq file is opened again outside the reader cache, only to read chunk end
                // times.
                using var stream = File.OpenRead(Path.Combine(state.DirectoryPath, file));
                var reader = new TsFileReader(stream);
                foreach (var chunk in reader.GetAllChunks())
                {
                    maxTime = maxTime is null || maxTime.Value <= chunk.EndTimeUs ? chunk.EndTimeUs : maxTime;
                }
            }
        }

        MaxTimeUs = maxTime;
    }

    /// <summary>整批校验：类型收敛、batch 内乱序、与 MemTable 中序列最大时间比较、活跃分区判据。整体通过后才登记新序列类型。</summary>
    /// <remarks>
    /// 返回每个点的分区 ID，避免落盘时重复计算。类型在整批校验成功后才进入 SeriesRegistry，
    /// 因此同批内冲突不会在失败时留下半成品。
    /// </remarks>
    private List<(WritePoint point, TsDataType type, string partition)> Prepare(IReadOnlyList<WritePoint> batch)
    {
        // Returning an empty list leaves MaxTimeUs unchanged in Append, because the batch max is
        // then null.
        if (batch.Count == 0)
        {
            return new List<(WritePoint, TsDataType, string)>();
        }

        var lastInBatch = new Dictionary<string, long>(StringComparer.Ordinal);
        var newTypes = new Dictionary<string, TsDataType>(StringComparer.Ordinal); // 同批首次出现的新序列
        var result = new List<(WritePoint, TsDataType, string)>(batch.Count);
        // Null on a database with no data, so the first batch may go to any partition.
        var activePartition = MaxTimeUs is null ? null : PartitionId.FromTimeUs(MaxTimeUs.Value, _config.Partition);
        foreach (var point in batch)
        {
            if (string.IsNullOrEmpty(point.DeviceId) || string.IsNullOrEmpty(point.MeasurementId))
            {
                throw TsFileException.Corrupt("deviceId/measurementId 不能为空");
            }

            var type = TsValueTypes.TypeOf(point.Value);
            var registered = Series.Find(point.DeviceId, point.MeasurementId);
            // Two points of a new series in the same batch must agree. The first point's type
            // waits in newTypes until the whole batch passes.
            if (registered is null && newTypes.TryGetValue(point.SeriesKey, out var pending) && pending != type)
            {
                throw TsFileException.TypeMismatch($"同批内序列 {SeriesRegistry.Display(point.DeviceId, point.MeasurementId)} 类型不一致");
            }

            if (registered is not null && registered.Value != type)
            {
                throw TsFileException.TypeMismatch(
                    $"序列 {SeriesRegistry.Display(point.DeviceId, point.MeasurementId)} 类型 {registered}，写入值 {type}");
            }

            if (registered is null)
            {
                newTypes[point.SeriesKey] = type;
            }

            // 乱序检测：当前点早于 batch 内前序点或 MemTable 中该序列最大时间 → 整批拒绝
            long? lastTime;
            // The reference time is the previous point of the same series in this batch. Without
            // one, it is the highest MemTable time across all partitions; seq files are not
            // consulted here.
            if (lastInBatch.TryGetValue(point.SeriesKey, out var batchLast))
            {
                lastTime = batchLast;
            }
            else
            {
                lastTime = null;
                foreach (var state in _partitions.Values)
                {
                    var memLast = state.Mem.LastTimeUs(point.SeriesKey);
                    if (memLast is not null && (lastTime is null || memLast.Value > lastTime.Value))
                    {
                        lastTime = memLast;
                    }
                }
            }

            // Equal times pass; for example, a tail of 100 accepts 100 and rejects 99.
            if (lastTime is not null && point.TimeUs < lastTime.Value)
            {
                throw TsFileException.OutOfOrder(
                    $"序列 {SeriesRegistry.Display(point.DeviceId, point.MeasurementId)} 时间 {point.TimeUs} < 尾 {lastTime.Value}");
            }

            lastInBatch[point.SeriesKey] = point.TimeUs;

            var partition = PartitionId.FromTimeUs(point.TimeUs, _config.Partition);
            // Compared with the partition of MaxTimeUs as it was before this batch, so a batch may
            // move the active partition forward but never place points behind it.
            if (activePartition is not null && PartitionId.Compare(partition, activePartition) < 0)
            {
                throw TsFileException.OutOfPartition($"点分区 {partition} 早于活跃分区 {activePartition}");
            }

            result.Add((point, type, partition));
        }

        // Reached only when every point passed, so the registry and the engine log gain series
        // only for accepted batches.
        foreach (var (seriesKey, type) in newTypes)
        {
            var (device, measurement) = SeriesRegistry.Split(seriesKey);
            _series.Ensure(device, measurement, type);
            _log.AppendCreateSeries(device, measurement, type);
        }

        return result;
    }

    /// <summary>写分区级 WAL。</summary>
    private long AppendWal(PartitionState state, List<WritePoint> points, out int count)
    {
        // The WAL is reopened lazily after a flush deleted it, numbering from the partition's
        // NextLsn.
        state.Wal ??= WalWriter.Open(state.WalPath, state.NextLsn);
        var beforeBytes = state.Wal.WrittenBytes;
        var firstLsn = state.Wal.Append(points);
        // The byte delta feeds the cumulative WAL counter used by the capacity statistics.
        _walBytesWritten += state.Wal.WrittenBytes - beforeBytes;
        count = points.Count;
        return firstLsn;
    }

    /// <summary>全分区落盘（确定序）；返回落盘分区数。</summary>
    private int FlushAllPartitionsCore()
    {
        var flushed = 0;
        foreach (var state in _partitions.Values.OrderBy(p => p.Id, StringComparer.Ordinal))
        {
            if (FlushPartitionCore(state))
            {
                flushed++;
            }
        }

        return flushed;
    }

    /// <summary>分区落盘：写临时文件 → engine.log flush 标记 → rename → 清 WAL 与 MemTable，随后按阈值合并。</summary>
    private bool FlushPartitionCore(PartitionState state)
    {
        if (state.Mem.IsEmpty)
        {
            return false;
        }

        // The flush point is the MemTable's last LSN. It is logged with the marker so that
        // recovery knows which WAL records this file covers.
        var throughLsn = state.Mem.LastLsn;
        var batch = state.Mem.BuildFlushBatch("");

        // D6 padding gives names such as seq-000012.tsfile, which sort correctly under ordinal
        // comparison.
        var seqName = $"seq-{state.NextSeq:D6}.tsfile";
        var tempPath = Path.Combine(state.DirectoryPath, FlushTempName);
        var finalPath = Path.Combine(state.DirectoryPath, seqName);

        // WriteThrough plus Flush(true) puts the file on disk before the marker is logged.
        using (var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                   FileOptions.WriteThrough))
        {
            var writer = new TsFileWriter(file, _config.Compressor, TsFileConstants.PageSizeBytes, TsFileConstants.ChunkSizeBytes);
            writer.Write(batch);
            file.Flush(flushToDisk: true);
        }

        // engine.log 持久化完成标记（flush 点）；marker 未落盘前崩溃则 WAL 仍在 → 重放
        _log.AppendFlushMarker(state.Id, seqName, throughLsn);

        // marker 落盘后再 rename 到正式文件名
        File.Move(tempPath, finalPath);
        _seqBytesWritten += new FileInfo(finalPath).Length;
        // The WAL is removed only after the marker and the rename, so its records stay replayable
        // until the seq file is in place.
        state.Wal?.Dispose();
        if (File.Exists(state.WalPath))
        {
            File.Delete(state.WalPath);
        }

        state.Wal = null;
        state.Mem.Clear();
        state.SeqFiles.Add(seqName);
        TrackSeqNumber(state, seqName);
        state.NextSeq++;

        // The merge applies the threshold rule and may replace the file just written.
        MergePartitionCore(state);
        return true;
    }

    private PartitionState GetOrCreatePartition(string partitionId)
    {
        if (!_partitions.TryGetValue(partitionId, out var state))
        {
            var dir = Path.Combine(DatabaseDir, partitionId);
            // The directory is created on first use, so every partition in _partitions has a
            // directory on disk.
            Directory.CreateDirectory(dir);
            state = new PartitionState(partitionId, dir);
            _partitions[partitionId] = state;
        }

        return state;
    }

    private static void TrackSeqNumber(PartitionState state, string seqFileName)
    {
        // Strips the four-character prefix and the .tsfile suffix, then parses the rest. For
        // example, seq-000012.tsfile gives 12, and NextSeq becomes at least 13; names that do not
        // parse are ignored.
        if (int.TryParse(seqFileName.Substring(4, seqFileName.Length - 4 - ".tsfile".Length), out var n) &&
            n >= state.NextSeq)
        {
            state.NextSeq = n + 1;
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw TsFileException.Corrupt("TsDatabase 已关闭");
        }
    }
}
