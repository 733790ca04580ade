/*
 * Enforces retention by moving whole partition directories into a trash folder and deleting trash
 * entries after a grace period. ApplyRetention runs three steps in order under the write lock. It
 * purges expired trash, moves partitions older than the TTL boundary, and then moves the oldest
 * partitions while used bytes exceed the budget. Each move flushes the partition, closes its WAL
 * and cached readers, drops it from _partitions and writes the marker that later purges read.
 */
using System.Globalization;

namespace Selvirio.TsFile.Core;

public sealed partial class TsDatabase
{
    /// <summary>运行时调整保留天数（负值按 0）。</summary>
    public int RetentionDays
    {
        get
        {
            lock (_writeLock)
            {
                return _config.RetentionDays;
            }
        }
        set
        {
            lock (_writeLock)
            {
                // Negative values are stored as 0, which disables the TTL step in ApplyRetention.
                _config.RetentionDays = Math.Max(0, value);
            }
        }
    }

    /// <summary>运行库保留回收：先清理过期回收站条目，再按 TTL 挪分区入回收站，最后按预算补挪最旧分区。Utc 注入，与真实时钟解耦。</summary>
    public RetentionReport ApplyRetention(DateTime utcNow)
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            var report = new RetentionReport { AtUtc = utcNow };
            var trashDir = Path.Combine(DatabaseDir, TrashDirName);
            if (Directory.Exists(trashDir))
            {
                foreach (var entry in Directory.EnumerateDirectories(trashDir))
                {
                    // 回收站留置按"被挪入时刻"计（无标记时回退文件夹创建时刻）
                    if (utcNow - ReadTrashedAt(entry) >=
                        TimeSpan.FromMinutes(Math.Max(0, _config.TrashRetentionMinutes)))
                    {
                        report.FreedBytes += DirectorySize(entry);
                        report.DeletedFromTrash.Add(Path.GetFileName(entry));
                        Directory.Delete(entry, recursive: true);
                    }
                }
            }

            // TTL：早于边界时刻所在分区的分区挪入回收站（边界所在分区保留）
            if (_config.RetentionDays > 0)
            {
                // The boundary is now in µs since the Unix epoch (ticks / 10) minus the retention
                // period; 7 days subtracts 604,800,000,000 µs. Only partitions strictly before the
                // boundary's partition move.
                var boundary = PartitionId.FromTimeUs(
                    (utcNow - DateTime.UnixEpoch).Ticks / 10L - _config.RetentionDays * 86_400_000_000L,
                    _config.Partition);
                foreach (var id in PartitionIds) // PartitionIds 按字典序升序，最旧在前
                {
                    if (PartitionId.Compare(id, boundary) < 0)
                    {
                        MovePartitionToTrash(id, utcNow, report);
                    }
                }
            }

            // 预算回收：最旧分区先挪回收站（至少保留一个分区）；回收站字节不计入预算
            while (_config.VolumeBudgetBytes > 0 && _partitions.Count > 1 &&
                   VolumeUsedBytesCore() > _config.VolumeBudgetBytes)
            {
                // PartitionIds is recomputed on every pass, so index 0 is always the oldest
                // remaining partition; the last partition is never moved, even when over budget.
                MovePartitionToTrash(PartitionIds[0], utcNow, report);
                report.TrimmedByBudget = true;
            }

            return report;
        }
    }

    /// <summary>数据库目录占用字节——库级、排除回收站；运行中的文件按磁盘现状计。</summary>
    public long VolumeUsedBytes()
    {
        lock (_writeLock)
        {
            ThrowIfDisposed();
            return VolumeUsedBytesCore();
        }
    }

    private void MovePartitionToTrash(string partitionId, DateTime utcNow, RetentionReport report)
    {
        var state = _partitions[partitionId];
        FlushPartitionCore(state); // 回收前落盘：MemTable 里的点随分区一起挪走
        state.Wal?.Dispose();
        // Cached readers for this partition are disposed so their files are no longer held open by
        // this instance when the directory moves.
        ClosePartitionReaders(partitionId);
        var trashDir = Path.Combine(DatabaseDir, TrashDirName);
        Directory.CreateDirectory(trashDir);
        // The millisecond stamp lets the same partition id be trashed more than once without a
        // name clash, provided the moves happen in different milliseconds.
        var stamp = utcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        var target = Path.Combine(trashDir, $"{partitionId}-{stamp}");
        Directory.Move(state.DirectoryPath, target);
        // Written after the move so the marker lives inside the trashed directory; the purge step
        // reads its ticks.
        File.WriteAllText(Path.Combine(target, TrashMarkerName), utcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        _partitions.Remove(partitionId);
        report.MovedToTrash.Add(partitionId);
    }

    private void ClosePartitionReaders(string partitionId)
    {
        var prefix = partitionId + "/";
        foreach (var key in _seqReaders.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
        {
            _seqReaders[key].Dispose();
            _seqReaders.Remove(key);
        }
    }

    /// <summary>回收站条目的入站时刻：读标记文件；缺失或解析失败回退文件夹创建时刻。</summary>
    private static DateTime ReadTrashedAt(string trashEntryDir)
    {
        var marker = Path.Combine(trashEntryDir, TrashMarkerName);
        // Only positive ticks within the DateTime range are accepted; anything else falls back to
        // the directory creation time.
        if (File.Exists(marker) && long.TryParse(File.ReadAllText(marker), out var ticks) &&
            ticks > 0 && ticks <= DateTime.MaxValue.Ticks)
        {
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        return Directory.GetCreationTimeUtc(trashEntryDir);
    }

    private static long DirectorySize(string dir)
    {
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            total += new FileInfo(file).Length;
        }

        return total;
    }

    private long VolumeUsedBytesCore()
    {
        long total = 0;
        // 分区目录（排除回收站与点开头的目录）+ 数据库目录下的引擎文件
        foreach (var dir in Directory.EnumerateDirectories(DatabaseDir))
        {
            var name = Path.GetFileName(dir);
            if (name == TrashDirName || name.StartsWith('.'))
            {
                continue;
            }

            total += DirectorySize(dir);
        }

        // Top-level files such as the engine log count toward usage.
        foreach (var file in Directory.EnumerateFiles(DatabaseDir))
        {
            total += new FileInfo(file).Length;
        }

        return total;
    }

    private long TrashBytesCore()
    {
        var trashDir = Path.Combine(DatabaseDir, TrashDirName);
        return Directory.Exists(trashDir) ? DirectorySize(trashDir) : 0L;
    }
}
