/*
 * Defines the one exception type the format code throws. Each static factory pairs a fixed reason
 * tag with a free-text detail message, so callers can branch on Reason instead of parsing
 * messages.
 */
namespace Selvirio.TsFile.Core;

public sealed class TsFileException : Exception
{
    /// <summary>
    /// Private, so every instance comes from a factory and carries one of the fixed tags.
    /// </summary>
    private TsFileException(string reason, string message) : base(message)
    {
        Reason = reason;
    }

    public string Reason { get; }

    public static TsFileException BadMagic(string detail) => new("bad_magic", detail);

    /// <summary>
    /// Formats the version as four hex digits; for example, 1 becomes 0x0001.
    /// </summary>
    public static TsFileException BadVersion(ushort version) => new("bad_version",
        $"formatVersion=0x{version:X4}");

    public static TsFileException BadCrc(string detail) => new("bad_crc", detail);

    public static TsFileException Corrupt(string detail) => new("corrupt", detail);

    public static TsFileException Unsupported(string detail) => new("unsupported", detail);

    public static TsFileException TypeMismatch(string detail) => new("type_mismatch", detail);

    public static TsFileException OutOfOrder(string detail) => new("out_of_order", detail);

    public static TsFileException OutOfPartition(string detail) => new("out_of_partition", detail);

    public static TsFileException OutOfRange(string detail) => new("out_of_range", detail);

    public static TsFileException UnknownSeries(string detail) => new("unknown_series", detail);
}
