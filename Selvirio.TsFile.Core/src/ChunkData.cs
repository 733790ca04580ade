/*
 * Holds one series' device, measurement, value type and point list as a snapshot for the flush
 * path; MemTable.BuildFlushBatch fills it with a copied list.
 */
namespace Selvirio.TsFile.Core;

/// <summary>被刷盘的序列。</summary>
public sealed class ChunkData
{
    public ChunkData(string deviceId, string measurementId, TsDataType dataType, List<PointData> points)
    {
        DeviceId = deviceId;
        MeasurementId = measurementId;
        DataType = dataType;
        Points = points;
    }

    public string DeviceId { get; }
    public string MeasurementId { get; }
    public TsDataType DataType { get; }
    public List<PointData> Points { get; }
}
