/*
 * Assembles the bridge data source, the OPC UA server, the control channel, the optional web
 * console and the interactive UI into one process, then blocks until shutdown and tears everything
 * down. Main first handles the service-management switches and returns early for them. Otherwise
 * it binds the UaHost configuration section onto UaHostOptions and starts the server. It then
 * attaches the control channel and web console, which share the UaConsole, the log ring and the
 * appendLog callback. UaHostOptions supplies defaults plus derived values such as the effective
 * control socket path, web port and users file.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Selvirio.Rtdb.Ua;
using Selvirio.Rtdb.Ua.Host;

// =============================================================================
// ELVELIX UA Server —— Host 宿主（ua-host）。
//
// 把 UaServer（UA 核心库）与 RTDB 桥（RtdbHttpSource）装配成一个独立进程：
//   配置（appsettings.json + 环境变量，统一走 IConfiguration）
//   → 启动 UA Server → 控制通道 / Web 管理台 → 交互控制台（UaConsole）。
//
// /install-service、/uninstall-service、/service：Windows 服务注册、注销与 SCM 工作模式。
// =============================================================================

public static class UaHostProgram
{
    public static void Main(string[] args)
    {
        // 服务模式：注册 / 注销 / SCM 调用的工作模式（仅 Windows）
        string arg0 = args.Length > 0 ? args[0] : "";
        // The three service switches are matched case-insensitively against the first argument
        // only. Each returns without reading any configuration, and on other platforms each just
        // prints an error and returns.
        if (arg0.Equals("/install-service", StringComparison.OrdinalIgnoreCase))
        {
            if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("/install-service 仅 Windows 支持。"); return; }
            UaWindowsServiceController.Install();
            return;
        }
        if (arg0.Equals("/uninstall-service", StringComparison.OrdinalIgnoreCase))
        {
            if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("/uninstall-service 仅 Windows 支持。"); return; }
            UaWindowsServiceController.Uninstall();
            return;
        }
        if (arg0.Equals("/service", StringComparison.OrdinalIgnoreCase))
        {
            if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("/service 仅 Windows 支持。"); return; }
            // ServiceBase.Run blocks while the service control manager drives the UaWindowsService
            // instance, and Main returns once it ends.
            System.ServiceProcess.ServiceBase.Run(new UaWindowsService());
            return;
        }
        // 由服务工作进程拉起时不进交互态，改为等待关停信号
        bool svcHost = UaWindowsServiceController.IsServiceWorkerSentinel(arg0);

        // Configuration comes from appsettings.json beside the executable, which may be absent,
        // and then from environment variables. Because the variables are added later they override
        // the file, and a nested key such as UaHost:Port is written UaHost__Port in the
        // environment.
        IConfiguration config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        UaHostOptions opt = new UaHostOptions();
        // Bind only fills properties that have a matching key, so every unset key keeps the
        // initializer default declared in UaHostOptions.
        config.GetSection("UaHost").Bind(opt);

        // 必填字段友好提示
        if (string.IsNullOrWhiteSpace(opt.RtdbBaseAddress))
        {
            Console.Error.WriteLine("UaHost.RtdbBaseAddress 必填（如 http://127.0.0.1:8640）");
            // Exit code 2 marks a missing bridge address, before any server, channel or listener
            // has been created.
            Environment.Exit(2);
        }

        // 运行态：日志环形缓冲（喂控制通道）、看板（交互式终端时建立）、
        // 看板建立前的早期日志（交给看板首屏输出）
        UaConsole? console = null;
        UaDashboard? dash = null;
        List<string> startupLogs = new List<string>();
        // Keeps recent stamped log lines, with capacity 2000, and is handed to both the control
        // channel and the web console.
        UaLogRing logRing = new UaLogRing(2000);
        WebAdmin? web = null;

        // appendLog is the single log sink passed to the source, the server, the channel and the
        // web console. Each line is stamped with local time in invariant culture and stored in the
        // ring, then routed by whether the dashboard exists yet.
        Action<string> appendLog = (msg) =>
        {
            string stamped = "<" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "> " + msg;
            logRing.Append(stamped);
            // dash is read once into a local, so the null check and the AppendLog call use the
            // same instance even if Main sets dash meanwhile. The startupLogs lock, which Main
            // also holds while the dashboard reads that list, keeps a line from being added
            // during that read or after it but before dash is set.
            lock (startupLogs)
            {
                UaDashboard? d = dash;
                if (d != null) { d.AppendLog(stamped); }
                else
                {
                    // Before the dashboard starts, each line is both kept in startupLogs, which
                    // the dashboard later shows as its first screen, and printed, so
                    // non-interactive runs still see it.
                    startupLogs.Add(stamped);
                    Console.WriteLine(stamped);
                    console?.RerenderInput(); // 启动期的日志也需回显输入行
                }
            }
        };

        RtdbHttpSource source = new RtdbHttpSource(opt.RtdbBaseAddress, opt.RtdbKey, opt.RefreshSeconds, appendLog, opt.Simulate);
        // An empty or whitespace Hostname falls back to the machine name, and every other server
        // setting is copied from the options as it stands.
        UaServer server = new UaServer(source, new UaServerOptions
        {
            Port = opt.Port, Bind = opt.Bind,
            Hostname = string.IsNullOrWhiteSpace(opt.Hostname) ? Environment.MachineName : opt.Hostname,
            ApplicationUri = opt.ApplicationUri, ApplicationName = opt.ApplicationName, NodeIdDialect = opt.NodeIdDialect,
            Security = opt.Security, CertPath = opt.CertPath, CertPassword = opt.CertPassword, TrustDir = opt.TrustDir,
            AuthUser = opt.AuthUser, AuthPassword = opt.AuthPassword, X509Auth = opt.X509Auth,
        }, appendLog);
        // Only an address-in-use socket error is handled here; any other start failure propagates
        // out of Main.
        try { server.Start(); }
        catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse)
        {
            // 端口被占：终端面诊断 + 明确退出码（运维脚本能区分「端口被占」与「其它启动失败」）
            Console.Error.WriteLine(
                "启动失败：端口 " + opt.Port + " 已被占用（Address already in use）。" +
                "同一端口只能运行一个 UA 服务器：请先停止旧实例（clients/exit），或以环境变量 UaHost__Port=<其它端口> 换端口后重试。");
            Environment.Exit(3);
        }

        // exit is the one shutdown signal shared by Ctrl+C, SIGTERM and, in service-worker mode,
        // UaHostControl.RegisterShutdown, and it starts unset.
        ManualResetEventSlim exit = new ManualResetEventSlim(false);
        if (svcHost) { UaHostControl.RegisterShutdown(exit); }

        UaConsole ui = new UaConsole(server, source, opt);
        // console is assigned only now, so appendLog calls made while the server was starting skip
        // RerenderInput.
        console = ui;

        // 控制通道：独立控制台按 ControlSocketPath 连入
        UaControlChannel channel = new UaControlChannel(opt.ControlSocketPath, ui, logRing, appendLog);
        // TryStart reports failure through chErr instead of throwing, and a failed channel only
        // logs a warning while the host keeps running without it.
        string chErr;
        if (channel.TryStart(out chErr)) { appendLog("[INFO] 控制通道：" + opt.ControlSocketPath + "（独立控制台 Selvirio.Rtdb.Ua.Console 可附接）。"); }
        else { appendLog("[WARN] 控制通道未启用：" + chErr); }

        // Web 管理台（可选；端口探测与采纳后新端口重开监听）
        if (opt.WebEnabled)
        {
            web = new WebAdmin(opt, ui, logRing, appendLog, null);
            string webErr;
            // On success the console receives WebAdmin.ProbePort for testing ports and a reloader
            // that forwards a chosen port to ApplyNewPort on this same WebAdmin.
            if (web.TryStart(out webErr)) { appendLog("[INFO] Web 管理台：" + web.EndpointUrl + "（鉴权=" + web.AuthMode + "）。"); ui.WebPortProbe = WebAdmin.ProbePort; ui.WebReloader = (port) => web!.ApplyNewPort(port); }
            else { appendLog("[WARN] Web 管理台未启用：" + webErr); web.Dispose(); web = null; }
        }

        // The summary reports the bridge key only as on or off, never its value, and counts tags
        // through source.ListTags.
        appendLog("[INFO] ELVELIX UA Server 启动完成：监听 " + server.EndpointUrl + "，桥 " + opt.RtdbBaseAddress + "，目录 " + source.ListTags().Count + " 位，安全=" + opt.Security + "，key=" + (string.IsNullOrEmpty(opt.RtdbKey) ? "off" : "on") + "。");

        // 有交互终端 → 启 dashboard；输出/输入被重定向或服务模式 → 直接输出信息块
        bool interactive = false;
        // Any exception while probing console redirection leaves interactive false, so the host
        // falls back to printing the info block.
        try { interactive = !svcHost && !Console.IsInputRedirected && !Console.IsOutputRedirected; } catch { }
        if (interactive)
        {
            // From here on appendLog sends lines to the dashboard instead of stdout, and the
            // buffered startupLogs become its first screen.
            lock (startupLogs) dash = UaDashboard.Start(ui.InfoPanelLines, ui.StatsPanelLines, startupLogs);
        }
        else { Console.WriteLine(ui.InfoBlock()); }
        UaChannelDebug.Sink = appendLog; // 服务端诊断日志 → 看板 / 日志环（控制通道、Web 可见）

        // Setting e.Cancel stops the runtime from ending the process on Ctrl+C, so control reaches
        // the disposal sequence below through exit.
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; ui.AbortInput(); exit.Set(); }; // 中止输入并置退出信号
        // SIGTERM：走常规关停路径
        PosixSignalRegistration? sigterm = null;
        try
        {
            // ctx.Cancel suppresses the default SIGTERM termination so the same orderly shutdown
            // runs. Where POSIX signals are unsupported, Create throws and sigterm stays null.
            sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, (ctx) => { ctx.Cancel = true; ui.AbortInput(); exit.Set(); });
        }
        catch (PlatformNotSupportedException) { /* 平台不支持：忽略 */ }

        // In service-worker mode there is no input loop. Otherwise the input loop runs on a
        // background thread, so an exit from the control channel or the web console (ShouldExit)
        // and Ctrl+C / SIGTERM (exit) end Main without waiting for the next typed line.
        if (!svcHost) { new Thread(() => ui.RunLoop(dash)) { IsBackground = true }.Start(); } // 主输入循环
        while (!ui.ShouldExit && !exit.Wait(200)) { }
        ui.AbortInput();

        // Disposal runs in reverse order of start-up: dashboard, signal registration, web console,
        // control channel and server, then finally the source the server was built on.
        dash?.Dispose(); // 离开看板（恢复主屏）
        // Clearing dash makes appendLog fall back to stdout, so the final exit line is printed
        // rather than sent to a disposed dashboard.
        dash = null;
        sigterm?.Dispose();
        web?.Dispose();
        channel.Dispose();
        server.Dispose();
        source.Dispose();
        appendLog("[INFO] 已退出。");
    }
}

/// <summary>
/// UA Host 宿主配置（appsettings.json 节 UaHost；环境变量可覆盖）。
/// </summary>
public sealed class UaHostOptions
{
    /// <summary>RTDB HTTP 桥基址（必填，如 http://127.0.0.1:8640）。</summary>
    public string RtdbBaseAddress { get; set; } = "";

    /// <summary>目录基线刷新秒数（默认 60）。</summary>
    public int RefreshSeconds { get; set; } = 60;

    /// <summary>RTDB 桥 API key（空则 off）。</summary>
    public string? RtdbKey { get; set; }

    /// <summary>本地模拟数据（不接 RTDB）。</summary>
    public bool Simulate { get; set; } = true;

    /// <summary>UA 服务器端口（默认 4840）。</summary>
    public int Port { get; set; } = 4840;

    /// <summary>监听地址；默认 0.0.0.0。</summary>
    public string Bind { get; set; } = "0.0.0.0";

    /// <summary>主机名；空则用当前机器名。</summary>
    public string Hostname { get; set; } = "";

    /// <summary>ApplicationUri。</summary>
    public string ApplicationUri { get; set; } = "urn:selvirio:rtdb:standalone";

    /// <summary>应用名。</summary>
    public string ApplicationName { get; set; } = "ELVELIX UA Server";

    /// <summary>NodeId 方言（默认 spec）。</summary>
    public string NodeIdDialect { get; set; } = "spec";

    /// <summary>安全策略（默认 None）。</summary>
    public string Security { get; set; } = "None";

    /// <summary>服务器应用实例证书路径。</summary>
    public string CertPath { get; set; } = "";

    /// <summary>证书口令。</summary>
    public string CertPassword { get; set; } = "";

    /// <summary>客户端证书信任目录。</summary>
    public string TrustDir { get; set; } = "";

    /// <summary>UserName token 账号。</summary>
    public string AuthUser { get; set; } = "";

    /// <summary>
    /// UserName token password paired with AuthUser and passed to the server unchanged.
    /// </summary>
    public string AuthPassword { get; set; } = "";

    /// <summary>是否启用 UserX509 鉴权。</summary>
    public bool X509Auth { get; set; }

    /// <summary>控制 socket 路径；空 → 见 ControlSocketPath。</summary>
    public string ControlSocket { get; set; } = "";

    /// <summary>
    /// 控制 socket 的有效路径：缺省（空）→ Windows 为 CommonApplicationData，其它为临时目录，
    /// 文件名 selvirio-ua-&lt;port&gt;.sock。
    /// </summary>
    public string ControlSocketPath => !string.IsNullOrWhiteSpace(ControlSocket)
        ? ControlSocket
        : System.IO.Path.Combine(OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : System.IO.Path.GetTempPath(), "selvirio-ua-" + Port + ".sock");

    /// <summary>是否启用 Web 管理台（默认启用）。</summary>
    public bool WebEnabled { get; set; } = true;

    /// <summary>Web 管理台端口；未设（0 或负数）时用 8586。</summary>
    public int WebPort { get; set; }


    /// <summary>
    /// 解析 WebPort 的「有效值」：未设（0 或负数）一律用 8586。
    /// 配置保留「原始 WebPort」便于读回「未自定义」状态。
    /// </summary>
    public int WebPortEffective => WebPort <= 0 ? 8586 : WebPort;

    /// <summary>
    /// 解析 WebBind 的「有效值」：缺省（空）→ 沿用 Bind（与 UA 服务器同一监听地址）。
    /// </summary>
    public string WebBindOrBind => string.IsNullOrWhiteSpace(WebBind) ? Bind : WebBind;

    /// <summary>
    /// 解析 WebUsersFile 的「有效值」：缺省（空）→「%USERPROFILE%\.selvirio-ua-users-&lt;port&gt;.json」
    /// （按端口区分，同机多台 Host 不互相踩文件）。
    /// </summary>
    public string WebUsersFilePath => string.IsNullOrWhiteSpace(WebUsersFile)
        ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".selvirio-ua-users-" + Port + ".json")
        : WebUsersFile;

    /// <summary>Web Bind 地址；空 = 沿用 UA Server 监听地址。</summary>
    public string WebBind { get; set; } = "";

    /// <summary>Web 管理台鉴权模式（默认 OS）。</summary>
    public string WebAuth { get; set; } = "OS";

    /// <summary>Web 鉴权用的 pam 服务名（默认 login）。</summary>
    public string WebPamService { get; set; } = "login";

    /// <summary>Web 本地用户文件；空 → 见 WebUsersFilePath。</summary>
    public string WebUsersFile { get; set; } = "";

    /// <summary>会话保活分钟数（默认 480）。</summary>
    public int WebSessionMinutes { get; set; } = 480;

    /// <summary>SSO issuer 基址。</summary>
    public string SsoIssuer { get; set; } = "";

    /// <summary>SSO client_id。</summary>
    public string SsoClientId { get; set; } = "";

    /// <summary>SSO client_secret。</summary>
    public string SsoClientSecret { get; set; } = "";

    /// <summary>SSO redirect 回调基址。</summary>
    public string SsoRedirectBase { get; set; } = "";
}
