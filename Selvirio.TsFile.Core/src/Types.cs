/*
 * Declares the byte-valued enums and fixed constants that the format code shares.
 */
namespace Selvirio.TsFile.Core;

/// <summary>
/// The values are fixed explicit bytes; ValueCodec reports any other byte as an unknown dataType.
/// </summary>
public enum TsDataType : byte
{
    Boolean = 1,
    Int32 = 2,
    Int64 = 3,
    Float = 4,
    Double = 5,
    Text = 6,
}

public enum TsCompressor : byte
{
    None = 0,
    Lz4 = 1,
}

public enum PartitionGranularity
{
    Month,
    Day,
}

public enum EngineLogRecordType : byte
{
    CreateSeries = 1,
    Flush = 2,
    DeleteRange = 3,
    Merge = 4,
}

public static class TsFileConstants
{
    public const string Magic = "PHTSFMT1";
    public const ushort FormatVersion = 1;
    /// <summary>
    /// 128 KiB.
    /// </summary>
    public const int PageSizeBytes = 128 * 1024;
    /// <summary>
    /// 1 MiB, written as a shift.
    /// </summary>
    public const int ChunkSizeBytes = 1 << 20;
    public const byte EncodingV0 = 1;
    public const byte ChunkFlagsNone = 0;
}
