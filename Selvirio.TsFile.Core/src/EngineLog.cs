/*
 * Keeps a durable record of engine events: series creation, flushes through a WAL position,
 * deleted time ranges and merges. Each event becomes a payload starting with its type byte, is
 * wrapped in a frame of length and CRC-32, and is forced to disk before its append method returns.
 * Open first replays every intact frame into EngineLogRecord values and only then opens the file
 * for appending. Replay stops at the first short, oversized, corrupt or unknown frame, keeps what
 * came before and cuts the file there, so new frames follow the last intact one.
 */
using System.IO.Hashing;

namespace Selvirio.TsFile.Core;

/// <summary>引擎级日志记录。</summary>
public readonly struct EngineLogRecord
{
    /// <summary>
    /// Each record type fills only the fields its payload carries; the rest are empty strings,
    /// zeros and TsDataType.Boolean, and ReplacedSeqFiles is non-null only for Merge, so readers
    /// must switch on Type first.
    /// </summary>
    public EngineLogRecord(EngineLogRecordType type, string device, string measurement, TsDataType dataType,
        string partition, string seqFileName, long throughLsn, long fromUs, long toUs,
        IReadOnlyList<string>? replacedSeqFiles = null)
    {
        Type = type;
        Device = device;
        Measurement = measurement;
        DataType = dataType;
        Partition = partition;
        SeqFileName = seqFileName;
        ThroughLsn = throughLsn;
        FromUs = fromUs;
        ToUs = toUs;
        ReplacedSeqFiles = replacedSeqFiles;
    }

    public EngineLogRecordType Type { get; }
    public string Device { get; }
    public string Measurement { get; }
    public TsDataType DataType { get; }
    public string Partition { get; }
    public string SeqFileName { get; }
    public long ThroughLsn { get; }
    public long FromUs { get; }
    public long ToUs { get; }
    public IReadOnlyList<string>? ReplacedSeqFiles { get; }
}

/// <summary>
/// 引擎级日志：序列创建、flush 标记、删除标记、merge 标记，与引擎同帧格式（len+crc+payload）。
/// </summary>
public sealed class EngineLog : IDisposable
{
    private readonly FileStream _stream;

    private EngineLog(FileStream stream) => _stream = stream;

    /// <summary>
    /// FileMode.Append creates a missing file and positions writes at its end; WriteThrough plus
    /// the per-frame disk flush makes each record persisted once its append call returns.
    /// </summary>
    public static (EngineLog Log, List<EngineLogRecord> Records) Open(string path)
    {
        var records = Replay(path);
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read,
            4096, FileOptions.WriteThrough);
        return (new EngineLog(stream), records);
    }

    public void AppendCreateSeries(string device, string measurement, TsDataType dataType)
    {
        var w = new TsBinaryWriter();
        w.WriteByte((byte)EngineLogRecordType.CreateSeries);
        w.WriteVarString(device);
        w.WriteVarString(measurement);
        w.WriteByte((byte)dataType);
        AppendFrame(w.ToArray());
    }

    public void AppendFlushMarker(string partition, string seqFileName, long throughLsn)
    {
        var w = new TsBinaryWriter();
        w.WriteByte((byte)EngineLogRecordType.Flush);
        w.WriteVarString(partition);
        w.WriteVarString(seqFileName);
        w.WriteInt64(throughLsn);
        AppendFrame(w.ToArray());
    }

    public void AppendDeleteRange(string device, string measurement, long fromUs, long toUs)
    {
        var w = new TsBinaryWriter();
        w.WriteByte((byte)EngineLogRecordType.DeleteRange);
        w.WriteVarString(device);
        w.WriteVarString(measurement);
        w.WriteInt64(fromUs);
        w.WriteInt64(toUs);
        AppendFrame(w.ToArray());
    }

    /// <summary>
    /// Writes the count as Int32 and then each name; Replay rejects counts below 0 or above
    /// 100,000.
    /// </summary>
    public void AppendMergeMarker(string partition, string seqFileName, IReadOnlyList<string> replacedSeqFiles)
    {
        var w = new TsBinaryWriter();
        w.WriteByte((byte)EngineLogRecordType.Merge);
        w.WriteVarString(partition);
        w.WriteVarString(seqFileName);
        w.WriteInt32(replacedSeqFiles.Count);
        foreach (string file in replacedSeqFiles)
        {
            w.WriteVarString(file);
        }
        AppendFrame(w.ToArray());
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>
    /// Frame layout is Int32 payload length, Int32 CRC-32 of the payload, then the payload, so a
    /// 20-byte payload gives a 28-byte frame. The CRC's uint is cast to int for writing and cast
    /// back on replay.
    /// </summary>
    private void AppendFrame(byte[] payload)
    {
        var writer = new TsBinaryWriter();
        writer.WriteInt32(payload.Length);
        writer.WriteInt32((int)Crc32.HashToUInt32(payload));
        writer.WriteBytes(payload);
        byte[] frame = writer.ToArray();
        _stream.Write(frame, 0, frame.Length);
        // A crash during the write leaves a short or CRC-failing tail, which Replay stops at.
        _stream.Flush(flushToDisk: true);
    }

    private static List<EngineLogRecord> Replay(string path)
    {
        var records = new List<EngineLogRecord>();
        // A missing file is an empty log, not an error; Open then creates it.
        if (!File.Exists(path))
        {
            return records;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        var headerBuffer = new byte[8];
        // End of the last intact frame; a torn or damaged tail after it is cut off below.
        long intactEnd = 0;
        // Reads the 8-byte header; a clean end of file or a header cut short ends the loop.
        while (ReadFully(stream, headerBuffer, 0, 8))
        {
            var headerReader = new TsBinaryReader(headerBuffer);
            int length = headerReader.ReadInt32();
            uint crc = (uint)headerReader.ReadInt32();
            // Lengths outside 1 to 16 MiB (16,777,216 bytes) count as damage; every real payload
            // holds at least its type byte.
            if (length < 1 || length > 16 * 1024 * 1024)
            {
                break;
            }

            var payload = new byte[length];
            // A truncated payload or CRC mismatch ends replay; records already read are kept and
            // later bytes cut off.
            if (!ReadFully(stream, payload, 0, length) || Crc32.HashToUInt32(payload) != crc)
            {
                break;
            }

            var reader = new TsBinaryReader(payload);
            var type = (EngineLogRecordType)reader.ReadByte();
            // Field read order must mirror the matching Append method exactly, or later fields
            // decode wrongly.
            if (type == EngineLogRecordType.CreateSeries)
            {
                string device = reader.ReadVarString();
                string measurement = reader.ReadVarString();
                var dataType = (TsDataType)reader.ReadByte();
                records.Add(new EngineLogRecord(type, device, measurement, dataType, string.Empty,
                    string.Empty, 0, 0, 0));
            }
            else if (type == EngineLogRecordType.Flush)
            {
                string partition = reader.ReadVarString();
                string file = reader.ReadVarString();
                long throughLsn = reader.ReadInt64();
                records.Add(new EngineLogRecord(type, string.Empty, string.Empty, TsDataType.Boolean,
                    partition, file, throughLsn, 0, 0));
            }
            else if (type == EngineLogRecordType.DeleteRange)
            {
                string device = reader.ReadVarString();
                string measurement = reader.ReadVarString();
                long fromUs = reader.ReadInt64();
                long toUs = reader.ReadInt64();
                records.Add(new EngineLogRecord(type, device, measurement, TsDataType.Boolean,
                    string.Empty, string.Empty, 0, fromUs, toUs));
            }
            else if (type == EngineLogRecordType.Merge)
            {
                string partition = reader.ReadVarString();
                string file = reader.ReadVarString();
                int n = reader.ReadInt32();
                // Bounds the count before allocating so a damaged value cannot size a huge list;
                // an out-of-range count ends replay like a bad frame.
                if (n < 0 || n > 100_000)
                {
                    break;
                }

                var replaced = new List<string>(n);
                for (int i = 0; i < n; i++)
                {
                    replaced.Add(reader.ReadVarString());
                }

                records.Add(new EngineLogRecord(type, string.Empty, string.Empty, TsDataType.Boolean,
                    partition, file, 0, 0, 0, replaced));
            }
            else
            {
                // An unknown type byte ends replay rather than skipping the frame.
                break;
            }

            intactEnd = stream.Position;
        }

        stream.SetLength(intactEnd);
        return records;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; returns false when the stream
    /// ends before count bytes, so a partial header or payload is treated as a torn tail.
    /// </summary>
    private static bool ReadFully(Stream stream, byte[] buffer, int offset, int count)
    {
        int total = 0;
        while (total < count)
        {
            int read = stream.Read(buffer, offset + total, count - total);
            if (read <= 0)
            {
                return false;
            }

            total += read;
        }
        return true;
    }
}
