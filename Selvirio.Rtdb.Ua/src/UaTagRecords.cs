namespace Selvirio.Rtdb.Ua;

/// <summary>一个采点的读写依据：设备、测点、数据类型与是否可写。</summary>
public sealed record UaTagRef(string Device, string Measurement, string DataType, bool Writable);

/// <summary>一个采点的值快照：值、质量码与源时间戳。</summary>
public sealed record UaTagValue(object? Value, ushort Quality, DateTime SourceUtc);
