/*
 * Contracts through which the server reaches its data. IUaSource lists tags, reads a live value by
 * device and measurement, and writes one with a result message. IUaHistorySource reads raw history
 * between microsecond bounds under a count cap, and IUaHistoryUpdate stores points and returns an
 * optional status.
 */
using System.Collections.Generic;

namespace Selvirio.Rtdb.Ua;

/// <summary>
/// OPC UA 服务端所用的点数据源契约。
/// </summary>
public interface IUaSource
{
    /// <summary>列出全部点。</summary>
    IReadOnlyList<UaTagRef> ListTags();

    UaTagValue ReadTag(string device, string measurement);

    /// <summary>写入点值，结果说明经 <c>message</c> 返回。</summary>
    bool TryWrite(string device, string measurement, object value, out string message);
}

/// <summary>历史原始数据源（HistoryRead Raw）。</summary>
public interface IUaHistorySource
{
    /// <summary>
    /// 读取 <c>fromUs</c>~<c>toUs</c>（微秒）区间内至多 <c>maxValues</c> 个原始值。
    /// </summary>
    IReadOnlyList<UaTagValue> ReadRaw(string device, string measurement, long fromUs, long toUs, int maxValues);
}

/// <summary>历史数据写入（HistoryUpdate）。</summary>
public interface IUaHistoryUpdate
{
    UaStatus? UpdateHistory(string device, string measurement, IReadOnlyList<UaTagValue> points);
}
