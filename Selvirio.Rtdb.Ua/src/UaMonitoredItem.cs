/*
 * Holds one monitored item's identity and its last reported value, and decides whether a new
 * sample differs enough to report.
 */
namespace Selvirio.Rtdb.Ua;

internal sealed class UaMonitoredItem
{
    public NodeId Node = NodeId.Null;
    public uint AttrId = UaSv.AttrValue;
    public uint ServerId;
    public uint ClientHandle;
    public double SamplingInterval;
    public double Deadband;
    public bool HasSample;
    public object? LastValue;

    /// <summary>
    /// The first sample always counts; doubles use a strict deadband (with 0.5, moving from 10.0 to
    /// 10.5 is no change, to 10.6 is), longs compare exactly when the deadband is 0, and other
    /// types fall back to Equals. HasSample and LastValue are never updated here, so the caller
    /// must set them after reporting.
    /// </summary>
    public bool Changed(object? current)
    {
        if (!HasSample) return true;
        if (LastValue is null || current is null)
            return !Equals(LastValue, current);
        if (current is double d && LastValue is double ld) return Math.Abs(d - ld) > Deadband;
        if (current is long l && LastValue is long ll)
            return Deadband > 0 ? Math.Abs(l - ll) > Deadband : l != ll;
        if (current is bool b && LastValue is bool lb) return b != lb;
        return !Equals(LastValue, current);
    }
}
