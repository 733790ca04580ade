/*
 * Compacts a partition's seq files and serves the reader cache and the range primitives used by
 * queries. MergePartitionCore reads every seq file through the cached readers and gathers each
 * series' points, minus tombstoned ones. It writes one time-sorted file through the shared temp
 * path, logs a merge marker, renames the file, and deletes the old files after closing their
 * readers. CollectChunks, GetSeqReader, CollectRange and FirstAt give the query side its chunk
 * list, cached readers, merged window and next neighbour. The bucket helpers map times to bucket
 * indexes and edges.
 */
namespace Selvirio.TsFile.Core;

public sealed partial class TsDatabase
{
    /// <summary>
    /// 分区合并：把全部 seq 文件合成一个新文件（按序列归并、过滤墓碑），先写 engine.log 合并标记再 rename，随后删除旧文件。
    /// 非强制时按 MergeSeqThreshold 触发；强制时至少两个文件才合并。未合并返回 null。
    /// </summary>
    private string? MergePartitionCore(PartitionState state, bool force = false)
    {
        // A threshold of 0 or below disables automatic merges. With threshold 4, the flush that
        // creates the fourth file triggers the merge.
        if (!force && (_config.MergeSeqThreshold <= 0 || state.SeqFiles.Count < _config.MergeSeqThreshold))
        {
            return null;
        }

        if (force && state.SeqFiles.Count < 2)
        {
            return null;
        }

        // Ordinal name order is creation order, so each series' points usually arrive already
        // ascending.
        var oldFiles = state.SeqFiles.OrderBy(f => f, StringComparer.Ordinal).ToList();
        var accumulators = new Dictionary<string, ChunkAccumulator>(StringComparer.Ordinal);
        long oldBytes = 0;
        foreach (var file in oldFiles)
        {
            oldBytes += new FileInfo(Path.Combine(state.DirectoryPath, file)).Length;
            var reader = GetSeqReader(state.Id, file);
            foreach (var info in reader.GetAllChunks())
            {
                var chunk = reader.ReadChunk(info);
                var key = SeriesRegistry.Key(chunk.DeviceId, chunk.MeasurementId);
                if (!accumulators.TryGetValue(key, out var acc))
                {
                    acc = new ChunkAccumulator(chunk.DeviceId, chunk.MeasurementId, chunk.DataType);
                    accumulators[key] = acc;
                }

                foreach (var point in chunk.Points)
                {
                    // Tombstoned points are dropped from disk here, while the marks themselves
                    // stay in memory and in the engine log.
                    if (!IsDeleted(chunk.DeviceId, chunk.MeasurementId, point.TimeUs))
                    {
                        acc.Points.Add(point);
                    }
                }
            }
        }

        var chunks = new List<ChunkData>(accumulators.Count);
        foreach (var acc in accumulators.Values
                     .OrderBy(a => a.Device, StringComparer.Ordinal)
                     .ThenBy(a => a.Measurement, StringComparer.Ordinal))
        {
            // A series with no surviving points gets no chunk in the new file.
            if (acc.Points.Count == 0)
            {
                continue;
            }

            // The order check skips sorting when file order is already ascending. When sorting is
            // needed, OrderBy is stable, so equal timestamps keep their file order.
            var sorted = true;
            for (var i = 1; i < acc.Points.Count; i++)
            {
                if (acc.Points[i].TimeUs < acc.Points[i - 1].TimeUs)
                {
                    sorted = false;
                    break;
                }
            }

            var points = sorted ? acc.Points : acc.Points.OrderBy(p => p.TimeUs).ToList();
            chunks.Add(new ChunkData(acc.Device, acc.Measurement, acc.DataType, points));
        }

        // The output takes the next seq number, so its name sorts after every file it replaces.
        var seqName = $"seq-{state.NextSeq:D6}.tsfile";
        var tempPath = Path.Combine(state.DirectoryPath, FlushTempName);
        var finalPath = Path.Combine(state.DirectoryPath, seqName);

        using (var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                   FileOptions.WriteThrough))
        {
            var writer = new TsFileWriter(file, _config.Compressor, TsFileConstants.PageSizeBytes, TsFileConstants.ChunkSizeBytes);
            writer.Write(new FlushBatch(chunks));
            file.Flush(flushToDisk: true);
        }

        // 合并标记落盘后再 rename；旧文件在标记之后才删除
        _log.AppendMergeMarker(state.Id, seqName, oldFiles);
        File.Move(tempPath, finalPath);
        // The counter gets the net change, which is negative when the merge shrinks the data.
        _seqBytesWritten += new FileInfo(finalPath).Length - oldBytes;
        foreach (var old in oldFiles)
        {
            // Each cached reader is closed before its file is deleted, because the cached handle
            // holds the file open.
            CloseSeqReader(state.Id, old);
            File.Delete(Path.Combine(state.DirectoryPath, old));
        }

        // The partition now has exactly one seq file.
        state.SeqFiles = new List<string> { seqName };
        state.NextSeq++;
        return seqName;
    }

    /// <summary>释放全部缓存的 seq 读取器。</summary>
    private void CloseSeqReaders()
    {
        foreach (var reader in _seqReaders.Values)
        {
            reader.Dispose();
        }

        _seqReaders.Clear();
    }

    /// <summary>收集某序列在全部分区 seq 文件中的 chunk。</summary>
    private List<(string Partition, string File, ChunkInfo Chunk)> CollectChunks(string deviceId, string measurementId)
    {
        var chunks = new List<(string Partition, string File, ChunkInfo Chunk)>();
        // Order follows dictionary order and the file lists; callers sort as they need.
        foreach (var partitionId in _partitions.Keys)
        {
            foreach (var file in _partitions[partitionId].SeqFiles)
            {
                foreach (var chunk in GetSeqReader(partitionId, file).GetChunks(deviceId))
                {
                    if (chunk.MeasurementId == measurementId)
                    {
                        chunks.Add((partitionId, file, chunk));
                    }
                }
            }
        }

        return chunks;
    }

    /// <summary>按分区/文件名取缓存的 seq 读取器，缺失时打开并缓存。</summary>
    private TsFileReader GetSeqReader(string partitionId, string seqFileName)
    {
        var key = partitionId + "/" + seqFileName;
        if (!_seqReaders.TryGetValue(key, out var reader))
        {
            reader = OpenSeqFile(partitionId, seqFileName);
            _seqReaders[key] = reader;
        }

        return reader;
    }

    /// <summary>窗口内点集合：源互不重叠时直接拼接，否则按时间多路归并；最后过滤墓碑。</summary>
    private List<PointData> CollectRange(string deviceId, string measurementId, long fromUs, long toUs)
    {
        var sources = BuildWindowSources(deviceId, measurementId, fromUs, toUs, lazyChunks: false);
        var merged = new List<PointData>();
        var disjoint = true;
        var maxEnd = long.MinValue;
        foreach (var source in sources)
        {
            // One pass over sources sorted by Start. A source that starts before the previous End
            // marks overlap; for example, [0,10] followed by [5,20].
            if (source.Start < maxEnd)
            {
                disjoint = false;
                break;
            }

            maxEnd = source.End;
        }

        if (disjoint)
        {
            foreach (var source in sources)
            {
                merged.AddRange(source.Resolve(this));
            }
        }
        else
        {
            var enumerators = sources.Select(s => (IEnumerator<PointData>)s.Resolve(this).GetEnumerator()).ToList();
            // The priority is (time, source index), so equal timestamps come out in source order.
            var heap = new PriorityQueue<int, (long Time, int Index)>();
            for (var i = 0; i < enumerators.Count; i++)
            {
                if (enumerators[i].MoveNext())
                {
                    heap.Enqueue(i, (enumerators[i].Current.TimeUs, i));
                }
            }

            while (heap.Count > 0)
            {
                var i = heap.Dequeue();
                merged.Add(enumerators[i].Current);
                if (enumerators[i].MoveNext())
                {
                    heap.Enqueue(i, (enumerators[i].Current.TimeUs, i));
                }
            }

            foreach (var enumerator in enumerators)
            {
                enumerator.Dispose();
            }
        }

        // Tombstones are applied after merging, and only for series that have marks.
        if (HasDeletesFor(deviceId, measurementId))
        {
            merged.RemoveAll(point => IsDeleted(deviceId, measurementId, point.TimeUs));
        }

        return merged;
    }

    /// <summary>时间 ≥ atOrAfterUs 的首个未删点（跨分区，含 seq 文件，按源升序扫描）。</summary>
    private PointData? FirstAt(string deviceId, string measurementId, long atOrAfterUs)
    {
        // The window runs from atOrAfterUs to long.MaxValue. Sources may overlap, so each one's
        // first undeleted match competes for the earliest; sources are sorted by Start, so the scan
        // ends at the first source that starts at or after the best so far.
        var sources = BuildWindowSources(deviceId, measurementId, atOrAfterUs, long.MaxValue, lazyChunks: false);
        PointData? best = null;
        foreach (var source in sources.TakeWhile(s => best is null || s.Start < best.Value.TimeUs))
        {
            var points = source.Resolve(this);
            for (var i = 0; i < points.Count; i++)
            {
                if (points[i].TimeUs >= atOrAfterUs && !IsDeleted(deviceId, measurementId, points[i].TimeUs))
                {
                    best = best is null || points[i].TimeUs < best.Value.TimeUs ? points[i] : best;
                    break;
                }
            }
        }

        return best;
    }


    /// <summary>定桶：早于窗口起点 → -1。</summary>
    private static int BucketIndexOf(long timeUs, long fromUs, long intervalUs)
    {
        if (timeUs < fromUs)
        {
            return -1;
        }

        // For example, from 100, interval 10 and time 125 give (125-100)/10 = 2.
        return (int)((timeUs - fromUs) / intervalUs);
    }

    /// <summary>桶右端时间；溢出时取 long.MaxValue。</summary>
    private static long SafeBucketEnd(long fromUs, long intervalUs, int index)
    {
        try
        {
            // checked turns overflow into an exception, which is mapped to long.MaxValue.
            return checked(fromUs + ((long)(index + 1) * intervalUs));
        }
        catch (OverflowException)
        {
            return long.MaxValue;
        }
    }

    /// <summary>是否为带数值统计的类型。</summary>
    private static bool IsNumeric(TsDataType type) =>
        TsDataTypeInfo.HasNumericStats(type);
}
