/*
 * Hands shutdown between the service host and the server body: the body registers its exit event,
 * and the host's stop path sets it.
 */
namespace Selvirio.Rtdb.Ua.Host;

/// <summary>服务承载与服务器主体之间的停机协调。</summary>
public static class UaHostControl
{
    public static volatile bool IsServiceWorker;
    private static volatile ManualResetEventSlim? _shutdown;

    /// <summary>服务器主体装配完成后登记停机事件。</summary>
    public static void RegisterShutdown(ManualResetEventSlim exit) => _shutdown = exit;

    /// <summary>请求服务器主体停止。</summary>
    public static void RequestShutdown()
    {
        var shutdown = _shutdown;
        // A stop arriving before registration only writes a message; nothing is signalled.
        if (shutdown is null)
        {
            Console.Error.WriteLine("服务: RequestShutdown 时停机事件尚未注册（服务器主体还没走到装配点）。");
            return;
        }
        shutdown.Set();
    }
}
