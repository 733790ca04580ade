/*
 * Appends device points to a log file as framed records and reads them back after a restart. Each
 * point gets the next LSN, its payload length and a CRC32 of the payload. Append writes a whole
 * batch and then forces it to disk. Replay reads frames in order, stops at the first one that is
 * short, oversized or fails its CRC, cuts the file there so later appends follow the last intact
 * record, and returns only records above a checkpoint LSN.
 * EncodePayload and DecodePayload must keep the same field order. Open takes the starting LSN from
 * the caller rather than reading it from the file.
 */
using System.IO.Hashing;
using Selvirio.TsFile.Core.Encoding;

namespace Selvirio.TsFile.Core;

/// <summary>
/// WAL 单条：写入前持久化；checkpoint 之后的条目可回放；WAL 文件整体无记录后可删除。
/// 物理格式：
/// [lsn:int64][payloadLen:int32][crc:uint32][payload:payloadLen]，payload =
///   [deviceId][measurementId][valueTypeId:byte][time:int64][status:uint16][valueBlob]
/// valueTypeId 由值本身推导；撕裂尾部靠长度+CRC 丢弃。
/// </summary>
public readonly struct WalRecord(long lsn, WritePoint point)
{
    public long Lsn { get; } = lsn;
    public WritePoint Point { get; } = point;
}

public sealed class WalWriter : IDisposable
{
    private readonly FileStream _stream;

    private WalWriter(FileStream stream, string path, long nextLsn)
    {
        _stream = stream;
        Path = path;
        NextLsn = nextLsn;
    }

    public string Path { get; }
    /// <summary>
    /// Counts only bytes appended through this instance, not what the file held before Open.
    /// </summary>
    public long WrittenBytes { get; private set; }
    public long NextLsn { get; private set; }

    public static WalWriter Open(string path, long nextLsn)
    {
        // Append mode keeps existing records and writes at the end. FileShare.Read lets Replay,
        // which opens with ReadWrite sharing, read while the writer is open.
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        return new WalWriter(stream, path, nextLsn);
    }

    /// <summary>逐点写一条记录，整批写完后刷盘；返回本批第一条的 LSN。</summary>
    public long Append(IEnumerable<WritePoint> points)
    {
        // With no points, nothing is written, the stream is still flushed, and the returned value
        // equals NextLsn.
        var firstLsn = NextLsn;
        foreach (var point in points)
        {
            var payload = EncodePayload(point);
            var record = new TsBinaryWriter();
            record.WriteInt64(NextLsn);
            record.WriteInt32(payload.Length);
            // The CRC is stored as the int bit pattern; Replay casts it back to uint, so the
            // comparison matches.
            record.WriteInt32((int)Crc32.HashToUInt32(payload));
            record.WriteBytes(payload);
            var recordBytes = record.ToArray();
            // Records are written one at a time, so a crash mid-batch can leave a partial record
            // at the tail, which Replay then drops.
            _stream.Write(recordBytes, 0, recordBytes.Length);
            WrittenBytes += recordBytes.Length;
            NextLsn++;
        }

        _stream.Flush(flushToDisk: true);
        return firstLsn;
    }

    public void Dispose() => _stream.Dispose();

    /// <summary>删除 WAL 文件；应在关闭写句柄后调用，避免 Windows 拒绝删除。</summary>
    public void DeleteAfterClose() => File.Delete(Path);

    /// <summary>回放 checkpoint 之后的记录；撕裂尾部安静终止并截掉。</summary>
    public static List<WalRecord> Replay(string path, long throughLsn)
    {
        var list = new List<WalRecord>();
        if (!File.Exists(path))
        {
            return list;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        // End of the last intact record; a torn tail after it is cut off below.
        long intactEnd = 0;
        // 8 + 4 + 4 = 16 header bytes.
        const int headerLength = sizeof(long) + sizeof(int) + sizeof(uint);
        var header = new byte[headerLength];
        while (true)
        {
            // A clean end of file and a partial header both end replay here.
            if (!ReadFully(stream, header, 0, headerLength))
            {
                break;
            }

            var headerReader = new TsBinaryReader(header);
            var lsn = headerReader.ReadInt64();
            var payloadLength = headerReader.ReadInt32();
            var expectedCrc = (uint)headerReader.ReadInt32();
            // 64 << 20 is 67,108,864 bytes; the cap keeps a garbage length from allocating a huge
            // buffer.
            if (payloadLength is < 0 or > 64 << 20)
            {
                break; // 异常长度 = 撕裂/损坏尾部
            }

            var payload = new byte[payloadLength];
            if (!ReadFully(stream, payload, 0, payloadLength) || Crc32.HashToUInt32(payload) != expectedCrc)
            {
                break; // 不完整或 CRC 不符 = 撕裂 → 安静终止
            }

            // Records at or below the checkpoint are still read and CRC-checked, so one bad record
            // there also ends replay. With throughLsn 10, LSNs 1 to 10 are skipped and 11 onward
            // are returned.
            if (lsn > throughLsn)
            {
                list.Add(new WalRecord(lsn, DecodePayload(payload)));
            }

            intactEnd = stream.Position;
        }

        stream.SetLength(intactEnd);
        return list;
    }

    private static byte[] EncodePayload(WritePoint point)
    {
        var w = new TsBinaryWriter();
        w.WriteVarString(point.DeviceId);
        w.WriteVarString(point.MeasurementId);
        // A null or unsupported value throws here, before anything for this point reaches the
        // stream.
        w.WriteByte((byte)TsValueTypes.TypeOf(point.Value));
        w.WriteInt64(point.TimeUs);
        w.WriteUInt16(point.Status);
        // The value is encoded as a one-element array behind a length prefix, which DecodePayload
        // reads back with a count of 1.
        w.WriteLengthPrefixed(ValueCodec.Encode(TsValueTypes.TypeOf(point.Value), [point.Value]));
        return w.ToArray();
    }

    private static WritePoint DecodePayload(byte[] payload)
    {
        var r = new TsBinaryReader(payload);
        var device = r.ReadVarString();
        var measurement = r.ReadVarString();
        var type = (TsDataType)r.ReadByte();
        var time = r.ReadInt64();
        var status = r.ReadUInt16();
        var value = ValueCodec.Decode(type, r.ReadBytesBlock(), 1)[0]!;
        return new WritePoint(device, measurement, time, status, value);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. It returns false at end of
    /// stream with the buffer partly filled; a count of 0 returns true at once.
    /// </summary>
    private static bool ReadFully(Stream stream, byte[] buffer, int offset, int count)
    {
        var total = 0;
        while (total < count)
        {
            var read = stream.Read(buffer, offset + total, count - total);
            if (read <= 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }
}
