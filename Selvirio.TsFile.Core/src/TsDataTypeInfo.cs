/*
 * Supplies the per-type size estimates that drive page and chunk splitting in TsFileWriter, and
 * says which types carry numeric statistics.
 */
namespace Selvirio.TsFile.Core;

/// <summary>
/// An estimate is 8 time bytes, the value width and 2 status bytes. Text adds 4 plus its UTF-16
/// character count, a null string counting as zero, and an unknown type throws as corrupt.
/// </summary>
public static class TsDataTypeInfo
{
    // 粗估单点字节数，供 TsFileWriter 按页上限做切分
    public static int EstimatedPointBytes(TsDataType type, object value) => type switch
    {
        TsDataType.Boolean => 8 + 1 + 2,
        TsDataType.Int32 or TsDataType.Float => 8 + 4 + 2,
        TsDataType.Int64 or TsDataType.Double => 8 + 8 + 2,
        TsDataType.Text => 8 + 4 + 2 + ((value as string)?.Length ?? 0),
        _ => throw TsFileException.Corrupt("unknown dataType " + (byte)type)
    };

    /// <summary>
    /// Only Text reports false; every other value, including unknown types, reports true.
    /// </summary>
    public static bool HasNumericStats(TsDataType type) => type != TsDataType.Text;
}
