/*
 * Optional diagnostics that stay off unless RTDB_UA_DEBUG is exactly "1" at startup, though
 * Enabled can also be switched at run time.
 */
namespace Selvirio.Rtdb.Ua;

/// <summary>加解密与 MSG 解码诊断；需设环境变量 <c>RTDB_UA_DEBUG=1</c> 打开。</summary>
public static class UaChannelDebug
{
    public static bool Enabled { get; set; } =
        string.Equals(Environment.GetEnvironmentVariable("RTDB_UA_DEBUG"), "1", StringComparison.Ordinal);

    /// <summary>可替换的输出钩子（测试可捕获）；收到的行已带 <c>[ua-dbg] </c> 前缀。
    /// 未设置时走 <see cref="Console.WriteLine(string)"/>。</summary>
    public static Action<string>? Sink;

    public static void Log(string msg)
    {
        // Sink is read once into a local, so clearing it on another thread mid-call cannot cause a
        // null call; with no sink, lines go to the console.
        if (!Enabled) return;
        var line = "[ua-dbg] " + msg;
        var sink = Sink;
        if (sink is not null) sink(line);
        else Console.WriteLine(line);
    }
}
