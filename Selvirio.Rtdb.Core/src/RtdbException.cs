/*
 * Carries a stable error code next to the message. Static factories build the codes that the
 * database and pipeline throw, and FromEngine folds any other exception into corrupt.
 */
namespace Selvirio.Rtdb.Core;

/// <summary>
/// RTDB 合并层异常：携带稳定错误码，
/// 协议层/DTO 层负责映射为 ErrorBody(code, message) HTTP 响应。
/// </summary>
public sealed class RtdbException : Exception
{
    public RtdbException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public RtdbException(string code, string message, Exception inner)
        : base(message, inner)
    {
        Code = code;
    }

    /// <summary>Stable error code.</summary>
    public string Code { get; }

    /// <summary>
    /// The default text covers the engine-off case; callers may pass their own message and keep the
    /// storage_off code.
    /// </summary>
    public static RtdbException StorageOff(string what = "内嵌引擎未启用（embedEngine=false）")
        => new("storage_off", what);

    public static RtdbException QueueFull(int capacity)
        => new("queue_full", $"写队列已满（capacity={capacity}）");

    public static RtdbException Timeout(int ms)
        => new("timeout", $"sync 写入等待超时 {ms}ms");

    public static RtdbException UnknownSeries(string path)
        => new("unknown_series", "未知序列：" + path);

    /// <summary>Maps an engine exception to an RTDB stable body. An existing RtdbException passes
    /// through unchanged; anything else is conservatively classified as corruption.</summary>
    public static RtdbException FromEngine(Exception exception)
        => exception is RtdbException rtdbException ? rtdbException : new RtdbException("corrupt", exception.Message, exception);
}
