/*
 * Hosts the server body as a Windows service: OnStart runs UaHostProgram.Main with the
 * service-worker sentinel on a background thread, and OnStop asks it to stop through UaHostControl
 * and waits for it.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Selvirio.Rtdb.Ua.Host;

/// <summary>Windows 服务承载：在后台线程里运行服务器主体。</summary>
[SupportedOSPlatform("windows")]
public sealed class UaWindowsService : ServiceBase
{
    private Thread? _worker;

    public UaWindowsService()
    {
        ServiceName = UaWindowsServiceController.ServiceName;
        CanStop = true;
        CanShutdown = true;
        CanPauseAndContinue = false;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        Console.WriteLine("服务: OnStart（sc start/系统引导）。");
        UaHostControl.IsServiceWorker = true;
        _worker = new Thread(() =>
        {
            try
            {
                global::UaHostProgram.Main(new[] { UaWindowsServiceController.ServiceWorkerSentinel });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("服务承载的服务器线程出现未处理异常：" + ex);
            }
            Console.WriteLine("服务: 服务器主体已返回，通知 SCM 结束。");
            // When the body returns on its own, Stop ends the service with the service manager; an
            // InvalidOperationException from that call is ignored.
            try { Stop(); } catch (InvalidOperationException) { }
        })
        { IsBackground = true, Name = "SelvirioUaServiceWorker" };
        _worker.Start();
    }

    protected override void OnStop()
    {
        Console.WriteLine("服务: OnStop 进入（请求服务器主体停止并等待收尾）。");
        UaHostControl.RequestShutdown();
        // Waits up to 25 × 200 ms = 5 s for the worker; if it is still running after 1 s, the
        // service asks the manager for 10 s more.
        for (var i = 0; i < 25 && _worker is { IsAlive: true }; i++)
        {
            Thread.Sleep(200);
            if (i == 4 && _worker is { IsAlive: true }) RequestAdditionalTime(10000);
        }
        UaHostControl.IsServiceWorker = false;
        base.OnStop();
    }
}
