using System.Collections.Generic;

namespace Selvirio.TsFile.Core;

/// <summary>
/// 一次封口产出的元数据。
/// </summary>
public sealed class TsFileWriteResult
{
    /// <summary>全部 chunk 索引块。</summary>
    public IReadOnlyList<ChunkInfo> Chunks { get; init; } = [];

    /// <summary>写入设备数。</summary>
    public int DeviceCount { get; init; }

    /// <summary>chunk 总数。</summary>
    public int ChunkCount { get; init; }

    /// <summary>最终文件字节数。</summary>
    public long BytesWritten { get; init; }
}
