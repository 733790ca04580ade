namespace Selvirio.Rtdb.Core;

/// <summary>RTDB 合并层运行参数（来自 selvirio_quote_rtdb_config）。</summary>
public sealed class RtdbConfig
{
    /// <summary>数据库名（引擎数据目录名）。</summary>
    public string Database { get; set; } = "rtdb";

    /// <summary>数据根目录（相对路径相对 AppContext.BaseDirectory）。</summary>
    public string DataRoot { get; set; } = "data";

    /// <summary>是否启用内嵌 selvirio-tsfile Core。默认 true；false 时保持 TagStore 纯内存模式。</summary>
    public bool EmbedEngine { get; set; } = true;

    /// <summary>memtable 内存预算 MB。</summary>
    public int MemBudgetMb { get; set; } = 64;

    /// <summary>自动 flush 周期（秒，0=不自动 flush）。</summary>
    public int FlushIntervalS { get; set; } = 60;

    /// <summary>每分区 seq 文件数达到该阈值自动合并（0=不自动 merge）。</summary>
    public int MergeSeqThreshold { get; set; } = 8;

    /// <summary>保留清理 + 容量核算周期（秒，0=禁用）。</summary>
    public int MaintenanceIntervalS { get; set; } = 600;

    /// <summary>删除进回收站后保护保留的分钟数（0=直接永久删除）。</summary>
    public int TrashRetentionMinutes { get; set; } = 60;

    /// <summary>数据保留天数（0=永久）。</summary>
    public int RetentionDays { get; set; }

    /// <summary>顺序数据卷总预算字节（0=不限）。</summary>
    public long VolumeBudgetBytes { get; set; }

    /// <summary>块压缩：LZ4 | NONE。</summary>
    public string Compressor { get; set; } = "LZ4";

    /// <summary>分区粒度：month | day。</summary>
    public string Partition { get; set; } = "month";

    /// <summary>写 pipeline 有界队列容量（批）。</summary>
    public int QueueCapacityBatches { get; set; } = 4096;

    /// <summary>sync=true 写请求等待落盘超时（毫秒）。</summary>
    public int SyncTimeoutMs { get; set; } = 5000;

    /// <summary>关停阶段 drain 队列的超时（毫秒）。</summary>
    public int ShutdownDrainTimeoutMs { get; set; } = 5000;
}
