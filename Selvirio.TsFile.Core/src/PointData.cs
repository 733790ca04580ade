/*
 * Holds one sample: a timestamp, a 16-bit status word and a boxed value whose runtime type must
 * match the series data type.
 */
namespace Selvirio.TsFile.Core;

public readonly struct PointData
{
    public PointData(long timeUs, ushort status, object value)
    {
        TimeUs = timeUs;
        Status = status;
        Value = value;
    }

    public long TimeUs { get; }
    public ushort Status { get; }
    public object Value { get; }
}
