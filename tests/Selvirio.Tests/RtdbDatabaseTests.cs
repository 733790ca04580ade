/*
 * Storage jobs through RtdbDatabase as it joins the embedded TsDatabase: current values and Last,
 * range, aggregate, reopen from seq files and from the WAL, delete, merge, retention and stats,
 * then the write rules they rest on (order, type, queue). Each test owns a temp DataRoot.
 */
using Selvirio.Rtdb.Core;
using Selvirio.TsFile.Core;

namespace Selvirio.Tests;

/// <summary>
/// Each test gets a random folder under the temp path, removed in Dispose. Tests that reopen call
/// Open twice on the same root.
/// </summary>
public sealed class RtdbDatabaseTests : IDisposable
{
    /// <summary>2025-06-01T00:00:00Z in µs; every point of a test stays in that month.</summary>
    private const long T0 = 1_748_736_000_000_000L;
    private const long Sec = 1_000_000L;

    private readonly string _root = Path.Combine(Path.GetTempPath(), "selvirio-rtdb-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Every test opens with the same settings; only the queue capacity varies, and the full-queue
    /// test sets it to 1.
    /// </summary>
    private RtdbDatabase Open(int queueCapacity = 4096) => RtdbDatabase.Open(new RtdbConfig
    {
        DataRoot = _root,
        FlushIntervalS = 0,
        MaintenanceIntervalS = 0,
        MergeSeqThreshold = 0,
        QueueCapacityBatches = queueCapacity,
    });

    /// <summary>
    /// Device P1, measurement T1 unless given, status 192; the value's runtime type decides the
    /// series type.
    /// </summary>
    private static WritePoint P(long t, object value, string m = "T1") => new("P1", m, t, 192, value);

    /// <summary>
    /// With sync true a rejected batch surfaces as an exception from this call, as the write-rule
    /// tests show.
    /// </summary>
    private static void Write(RtdbDatabase db, params WritePoint[] points) => db.Write(points, sync: true);

    private static long[] Times(RangeResult r) => r.Points.Select(p => p.TimeUs).ToArray();

    [Fact]
    public void Write_UpdatesCurrentValueAndLast()
    {
        using var db = Open();
        Write(db, P(T0, 1.5), P(T0 + Sec, 2.5));

        var tag = db.Tags.Get("P1", "T1")!;
        Assert.Equal(2.5, tag.Value);
        Assert.Equal(T0 + Sec, tag.TimeUs);
        Assert.Equal(TsDataType.Double, tag.DataType);
        var last = db.Last("P1", "T1")!.Value;
        Assert.Equal(T0 + Sec, last.TimeUs);
        Assert.Equal(2.5, last.Value);
    }

    [Fact]
    public void Range_ReturnsWindowAndNeighbours()
    {
        using var db = Open();
        Write(db, Enumerable.Range(0, 10).Select(i => P(T0 + i * Sec, (double)i)).ToArray());

        // withBounds adds the nearest point on each side. The inclusive window from 3 s to 5 s
        // gives 3, 4 and 5 s, Before at 2 s and After at 6 s.
        var r = db.Range("P1", "T1", T0 + 3 * Sec, T0 + 5 * Sec, withBounds: true);

        Assert.Equal(new[] { T0 + 3 * Sec, T0 + 4 * Sec, T0 + 5 * Sec }, Times(r));
        Assert.Equal(T0 + 2 * Sec, r.Before!.Value.TimeUs);
        Assert.Equal(T0 + 6 * Sec, r.After!.Value.TimeUs);
    }

    [Fact]
    public void Aggregate_FillsBuckets()
    {
        using var db = Open();
        Write(db, Enumerable.Range(0, 6).Select(i => P(T0 + i * Sec, (double)i)).ToArray());
        db.Flush();

        // Six points at 0..5 s over a window from T0 to T0 + 5 s with 3 s buckets. The first
        // bucket takes 0, 1 and 2 (avg 1) and ends at T0 + 3 s. The point at 3 s starts the second
        // bucket, which takes 3, 4 and 5 (avg 4).
        var buckets = db.Aggregate("P1", "T1", T0, T0 + 5 * Sec, 3 * Sec, new[] { "count", "min", "max", "avg" });

        Assert.Equal(2, buckets.Count);
        Assert.Equal((3L, 0d, 2d, 1d), (buckets[0].Count!.Value, buckets[0].Min!.Value, buckets[0].Max!.Value, buckets[0].Avg!.Value));
        Assert.Equal((3L, 3d, 5d, 4d), (buckets[1].Count!.Value, buckets[1].Min!.Value, buckets[1].Max!.Value, buckets[1].Avg!.Value));
        Assert.Equal(T0 + 3 * Sec, buckets[0].BucketEndUs);
    }

    [Fact]
    public void Reopen_AfterFlush_RestoresPointsAndTags()
    {
        using (var db = Open())
        {
            Write(db, P(T0, 1.0), P(T0 + Sec, 2.0));
            // The flush reports 1, and the reopened database sees one seq file.
            Assert.Equal(1, db.Flush());
        }

        using var again = Open();
        Assert.Equal(new[] { T0, T0 + Sec }, Times(again.Range("P1", "T1", T0, T0 + Sec)));
        // The reopened database rebuilt the one tag's current value from stored data, so T1 reads
        // 2.0 without a new write.
        Assert.Equal(1, again.BackfilledTags);
        Assert.Equal(2.0, again.Tags.Get("P1", "T1")!.Value);
        Assert.Equal(1, again.GetStats().Engine!.SeqFiles);
    }

    [Fact]
    public void Reopen_AfterCrash_ReplaysWal()
    {
        // RtdbDatabase keeps its engine private, so the crash is staged on a TsDatabase over the
        // same folder (DataRoot/Database, as RtdbDatabase builds it).
        var engine = TsDatabase.Open(new TsDatabaseConfig { DataRoot = _root, Database = "rtdb" });
        // The values are ints here, so the replayed current value compares equal to the int 8.
        engine.Append(new[] { P(T0, 7), P(T0 + Sec, 8) });
        // The crash leaves the points only in the WAL. After reopening, MemPoints is 2, so the
        // replay put them back in memory, not into a seq file.
        engine.SimulateCrash();

        using var db = Open();
        Assert.Equal(new[] { T0, T0 + Sec }, Times(db.Range("P1", "T1", T0, T0 + Sec)));
        Assert.Equal(8, db.Tags.Get("P1", "T1")!.Value);
        Assert.Equal(2, db.GetStats().Engine!.MemPoints);
    }

    [Fact]
    public void DeleteRange_HidesPoints()
    {
        using var db = Open();
        Write(db, Enumerable.Range(0, 5).Select(i => P(T0 + i * Sec, (double)i)).ToArray());
        db.Flush();

        // Both ends are inclusive, so the points at 3 s and 4 s go, and Last falls back to the
        // point at 2 s.
        db.DeleteRange("P1", "T1", T0 + 3 * Sec, T0 + 4 * Sec);

        Assert.Equal(new[] { T0, T0 + Sec, T0 + 2 * Sec }, Times(db.Range("P1", "T1", T0, T0 + 4 * Sec)));
        Assert.Equal(T0 + 2 * Sec, db.Last("P1", "T1")!.Value.TimeUs);
    }

    [Fact]
    public void MergeAll_CombinesSeqFiles()
    {
        using var db = Open();
        Write(db, P(T0, 1.0));
        db.Flush();
        Write(db, P(T0 + Sec, 2.0));
        db.Flush();
        // Each Flush wrote one seq file; MergeAll reports 1 and leaves a single file holding both
        // points.
        Assert.Equal(2, db.GetStats().Engine!.SeqFiles);

        Assert.Equal(1, db.MergeAll());

        Assert.Equal(1, db.GetStats().Engine!.SeqFiles);
        Assert.Equal(new[] { T0, T0 + Sec }, Times(db.Range("P1", "T1", T0, T0 + Sec)));
    }

    [Fact]
    public void UpdateRetention_MovesOldPartitionToTrash()
    {
        using var db = Open();
        // Milliseconds times 1000 give microseconds; January 2020 and now fall in two month
        // partitions.
        var oldUs = new DateTimeOffset(2020, 1, 15, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds() * 1000;
        var nowUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
        Write(db, P(oldUs, 1.0));
        Write(db, P(nowUs, 2.0));
        Assert.Equal(2, db.GetStats().Engine!.Partitions);

        // UpdateRetention returns the 30 it was given and moves the 2020 partition into rtdb/trash
        // under a name starting with 2020-01. Its point no longer reads back.
        Assert.Equal(30, db.UpdateRetention(30));

        var stats = db.GetStats().Engine!;
        Assert.Equal(1, stats.Partitions);
        Assert.True(stats.TrashBytes > 0);
        Assert.Single(Directory.GetDirectories(Path.Combine(_root, "rtdb", "trash"), "2020-01-*"));
        Assert.Empty(db.Range("P1", "T1", oldUs, oldUs).Points);
    }

    [Fact]
    public void GetStats_CountsWritesAndSeries()
    {
        using var db = Open();
        Write(db, P(T0, 1.0), P(T0, 2, "T2"));
        Write(db, P(T0 + Sec, 3.0));

        var s = db.GetStats();

        // The tag count is 2 (T1 and T2). Three points were accepted over two batches, two series,
        // all still in memory, and the newest time is T0 + 1 s.
        Assert.Equal(("rtdb", "on", 2), (s.Database, s.EngineStatus, s.TagCount));
        Assert.Equal((3L, 2L, 0L), (s.WritesAccepted, s.WriteBatches, s.WriteErrors));
        Assert.Equal((2, 3L), (s.Engine!.SeriesCount, s.Engine.MemPoints));
        Assert.Equal(T0 + Sec, s.Engine.MaxTimeUs);
    }

    [Fact]
    public void Reopen_AfterTornLogTails_KeepsLaterRecords()
    {
        // Staged on a TsDatabase as in Reopen_AfterCrash_ReplaysWal: a crash cut the next frame of
        // the engine log and of the WAL short after its first bytes, then the reopened engine
        // takes more records and crashes again.
        var config = new TsDatabaseConfig { DataRoot = _root, Database = "rtdb" };
        var engine = TsDatabase.Open(config);
        engine.Append(new[] { P(T0, 1.0), P(T0 + Sec, 2.0) });
        engine.SimulateCrash();
        // The same four bytes are appended to the tail of both logs; the second Open must accept
        // logs that end this way and keep appending after them.
        File.AppendAllBytes(Path.Combine(_root, "rtdb", "mlog.log"), new byte[] { 9, 0, 0, 0 });
        File.AppendAllBytes(Path.Combine(_root, "rtdb", "2025-06", "active.wal"), new byte[] { 9, 0, 0, 0 });
        engine = TsDatabase.Open(config);
        engine.Append(new[] { P(T0 + 2 * Sec, 5, "T2") });
        // Deleting T0 + 1 s leaves only T0 in T1, so the final range shows the delete survived the
        // second crash.
        engine.DeleteRange("P1", "T1", T0 + Sec, T0 + Sec);
        engine.SimulateCrash();

        using var db = Open();
        Assert.Equal(5, db.Tags.Get("P1", "T2")?.Value);
        Assert.Equal(new[] { T0 }, Times(db.Range("P1", "T1", T0, T0 + 5 * Sec)));
    }

    [Fact]
    public void Write_UnderNonGregorianCulture_UsesGregorianPartitionName()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar by default, so a culture-aware year for June 2025
        // would not be 2025. The partition folder must still be named 2025-06.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try
        {
            using var db = Open();
            Write(db, P(T0, 1.0));
        }
        finally
        {
            // The culture is restored in finally, so later tests on this thread keep the original
            // culture.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        Assert.True(Directory.Exists(Path.Combine(_root, "rtdb", "2025-06")));
    }

    // ---------------------------------------------------------------- write rules ---

    [Fact]
    public void Write_OutOfOrderPoint_IsRejectedWholeBatch()
    {
        using var db = Open();
        Write(db, P(T0 + 2 * Sec, 1.0));

        // Within the batch, 1 s follows 3 s and is also earlier than the stored 2 s. The whole
        // batch is refused, so even the 3 s point is not stored, and the engine's TsFileException
        // reaches the caller.
        var ex = Assert.Throws<TsFileException>(() => Write(db, P(T0 + 3 * Sec, 2.0), P(T0 + Sec, 3.0)));

        Assert.Equal("out_of_order", ex.Reason);
        Assert.Equal(new[] { T0 + 2 * Sec }, Times(db.Range("P1", "T1", T0, T0 + 5 * Sec)));
        Assert.Equal(1, db.GetStats().WriteErrors);
    }

    [Fact]
    public void Write_TypeMismatch_IsRejected()
    {
        using var db = Open();
        Write(db, P(T0, 1.0));

        // An int 5 sent to a Double series is refused with code type_mismatch. The next Double
        // write still succeeds and becomes the current value.
        var ex = Assert.Throws<RtdbException>(() => Write(db, P(T0 + Sec, 5)));
        Write(db, P(T0 + 2 * Sec, 2.0)); // queued after the rejected batch, so it has been handled

        Assert.Equal("type_mismatch", ex.Code);
        Assert.Equal(2.0, db.Tags.Get("P1", "T1")!.Value);
        Assert.Equal(new[] { T0, T0 + 2 * Sec }, Times(db.Range("P1", "T1", T0, T0 + 5 * Sec)));
        Assert.Equal(1, db.GetStats().WriteErrors);
    }

    [Fact]
    public void Write_FullQueue_IsRejectedAndLeavesTags()
    {
        // A capacity of one batch, with the worker held at its gate after taking the first batch,
        // lets the second batch fill the queue, so the third is refused.
        using var db = Open(queueCapacity: 1);
        db.Pipeline!.BlockWorker();
        db.Write(new[] { P(T0, 1.0) }, sync: false);
        // The worker takes the first batch and holds it at the gate, which empties the queue.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (db.Pipeline.QueueDepth > 0 && DateTime.UtcNow < deadline) Thread.Sleep(5);
        db.Write(new[] { P(T0 + Sec, 2.0) }, sync: false);

        var ex = Assert.Throws<RtdbException>(() => db.Write(new[] { P(T0 + 2 * Sec, 3.0) }, sync: false));

        Assert.Equal("queue_full", ex.Code);
        // The tag already reads 2.0 while the worker is still blocked, so an accepted batch
        // updates the current value when it is queued, and the refused batch does not.
        Assert.Equal(2.0, db.Tags.Get("P1", "T1")!.Value);
        Assert.Equal(1, db.GetStats().QueueRejected);
        // The worker is released before the database is disposed.
        db.Pipeline.UnblockWorker();
    }

    // ------------------------------------------------------- issue 8: overlapping sources ---

    [Fact]
    public void Backfill_OverlappingChunks_GiveTrueLastAndNeighbours()
    {
        // A backfill after a flush: the second chunk [50,300] starts before the first [100,200]
        // and ends after it.
        using var db = Open();
        // The second chunk spans 50 s to 300 s around the first chunk's 100 s to 200 s, so the two
        // seq files overlap in time.
        Write(db, P(T0 + 100 * Sec, 1.0), P(T0 + 200 * Sec, 2.0));
        db.Flush();
        Write(db, P(T0 + 50 * Sec, 0.5), P(T0 + 300 * Sec, 3.0));
        db.Flush();

        // Subtracting T0 and dividing by Sec turns the times back into whole seconds: 50, 100,
        // 200, 300.
        Assert.Equal(new[] { 50L, 100, 200, 300 }, Times(db.Range("P1", "T1", T0, T0 + 400 * Sec)).Select(t => (t - T0) / Sec));
        Assert.Equal(T0 + 300 * Sec, db.Last("P1", "T1")!.Value.TimeUs);
        // For the window from T0 to T0 + 60 s, After must be 100 s from the first file, not 300 s
        // from the newer one.
        Assert.Equal(T0 + 100 * Sec, db.Range("P1", "T1", T0, T0 + 60 * Sec, withBounds: true).After!.Value.TimeUs);
    }

    [Fact]
    public void Reopen_AfterMergeWithStaleWal_DoesNotDuplicatePoints()
    {
        // Both paths sit under the June 2025 partition's folder and the root, so the copy can be
        // put back after the database closes.
        var wal = Path.Combine(_root, "rtdb", "2025-06", "active.wal");
        var aside = Path.Combine(_root, "active.wal.aside");
        using (var db = Open())
        {
            Write(db, P(T0, 1.0), P(T0 + Sec, 2.0));
            db.Flush();
            Write(db, P(T0 + 2 * Sec, 3.0), P(T0 + 3 * Sec, 4.0));
            // Stages a crash between the flush's rename and its WAL delete.
            File.Copy(wal, aside);
            Assert.Equal(1, db.MergeAll());
        }
        // The copied WAL is put back after close, so the reopen meets log records for points the
        // merged file already holds; each of the four points must count once.
        File.Copy(aside, wal);

        using var again = Open();
        Assert.Equal(4, again.Range("P1", "T1", T0, T0 + 10 * Sec).Points.Count);
    }

    [Fact]
    public void Reopen_AfterMergeWithUndeletedInputs_DoesNotDuplicatePoints()
    {
        var partition = Path.Combine(_root, "rtdb", "2025-06");
        using (var db = Open())
        {
            Write(db, P(T0, 1.0));
            db.Flush();
            Write(db, P(T0 + Sec, 2.0));
            db.Flush();
            // Stages a crash between the merge's rename and the deletion of its inputs.
            foreach (var f in Directory.GetFiles(partition, "seq-*")) File.Copy(f, f + ".aside");
            Assert.Equal(1, db.MergeAll());
        }
        foreach (var f in Directory.GetFiles(partition, "*.aside")) File.Move(f, f[..^".aside".Length]);

        using var again = Open();
        // The two points must each come back once, despite three seq files holding them.
        Assert.Equal(2, again.Range("P1", "T1", T0, T0 + 10 * Sec).Points.Count);
    }
}

/// <summary>Changes the process's current directory, so it runs alone.</summary>
[CollectionDefinition(nameof(CurrentDirectoryTests), DisableParallelization = true)]
[Collection(nameof(CurrentDirectoryTests))]
public sealed class CurrentDirectoryTests
{
    [Fact]
    public void RelativeDataRoot_ResolvesAgainstBaseDirectory()
    {
        // A relative name under a random Guid, so a leftover folder from another run cannot match.
        var name = "selvirio-rel-" + Guid.NewGuid().ToString("N");
        var cwd = Directory.GetCurrentDirectory();
        var elsewhere = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The working directory moves to an empty temp folder, so resolving against it would
            // create the data there.
            Directory.SetCurrentDirectory(elsewhere);
            using (RtdbDatabase.Open(new RtdbConfig { DataRoot = name, FlushIntervalS = 0, MaintenanceIntervalS = 0 }))
            {
            }

            // The data folder appears under AppContext.BaseDirectory and not under the working
            // directory.
            Assert.True(Directory.Exists(Path.Combine(AppContext.BaseDirectory, name, "rtdb")));
            Assert.False(Directory.Exists(Path.Combine(elsewhere, name)));
        }
        finally
        {
            // Restoring the working directory first lets the temp folder be deleted, and the
            // folder the test created under the base directory is removed too.
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(elsewhere, recursive: true);
            var made = Path.Combine(AppContext.BaseDirectory, name);
            if (Directory.Exists(made)) Directory.Delete(made, recursive: true);
        }
    }
}
