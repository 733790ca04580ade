/*
 * Installs and removes the host as an auto-start Windows service by running sc.exe and reading its
 * exit code and output. Install creates the service for this executable with the /service
 * argument, then sets the description and failure actions and starts it. Uninstall stops the
 * service, polls its state, then deletes it.
 */
using System.Diagnostics;

namespace Selvirio.Rtdb.Ua.Host;

/// <summary>Windows 服务的安装与卸载（经 sc.exe）。</summary>
public static class UaWindowsServiceController
{
    public const string ServiceName = "SelvirioRTDB.UaHost";
    public const string DisplayName = "Selvirio OPC UA Server";
    public const string Description = "ELVELIX valdarix OPC UA 服务器（独立 UA Host，数据源=SELVIRIO RTDB HTTP 桥）";
    public const string ServiceEntry = "/service";
    public const string ServiceWorkerSentinel = "/service-worker";

    public static bool IsServiceWorkerSentinel(string command) =>
        string.Equals(command, ServiceWorkerSentinel, StringComparison.OrdinalIgnoreCase);

    public static void Install()
    {
        var exePath = Environment.ProcessPath ?? typeof(UaWindowsServiceController).Assembly.Location;
        Console.WriteLine($"安装 Windows 服务 {ServiceName}（{exePath} {ServiceEntry}）…");
        // A zero exit from sc query is taken to mean the service exists, so Install never
        // overwrites it.
        if (RunScCapture("query " + ServiceName, out _) == 0)
        {
            Console.WriteLine("服务已存在（sc query 成功）。如需重装：先 /uninstall-service。");
            return;
        }
        // The executable path is quoted inside the binPath value so a path with spaces stays one
        // token; sc.exe's key= value syntax needs the space after each equals sign.
        var code = RunSc($"create {ServiceName} binPath= \"\\\"{exePath}\\\" {ServiceEntry}\" start= auto DisplayName= \"{DisplayName}\"", true);
        if (code == 5)
        {
            Console.WriteLine("需要管理员权限：请在“管理员: 命令提示符”里重试。");
            return;
        }
        if (code != 0)
        {
            Console.WriteLine("sc create 失败，exit=" + code);
            return;
        }
        RunSc($"description {ServiceName} \"{Description}\"", false);
        // Restarts after 5, 15, then 30 seconds on failure; the failure count resets after 86400
        // seconds.
        RunSc($"failure {ServiceName} reset= 86400 actions= restart/5000/restart/15000/restart/30000", false);
        Console.WriteLine("启动服务…");
        RunSc("start " + ServiceName, true);
        Console.WriteLine($"完成。状态：sc query {ServiceName}；附接：Selvirio.Rtdb.Ua.Console --port <UA端口>");
    }

    public static void Uninstall()
    {
        Console.WriteLine($"卸载 Windows 服务 {ServiceName}…");
        RunSc("stop " + ServiceName, false);
        // Polls at most 10 times, one second apart, while QueryState returns 2 or 3 (start or stop
        // pending).
        for (var i = 0; i < 10; i++)
        {
            var state = QueryState();
            if (state != 2 && state != 3) break;
            Thread.Sleep(1000);
        }
        var code = RunSc("delete " + ServiceName, true);
        Console.WriteLine(code == 0
            ? "已删除（数据与日志保留）。"
            : "sc delete 返回 " + code + (code == 5 ? "（需要管理员权限）" : "，请在 services.msc 确认没有停止中的挂起。"));
    }

    private static int QueryState()
    {
        // Returns the number after the colon of the first output line that starts with STATE
        // ("STATE : 4  RUNNING"), or 1060 when the query fails or no such line exists.
        if (RunScCapture("query " + ServiceName, out var output) != 0) return 1060;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("STATE", StringComparison.Ordinal) && int.TryParse(line[(line.IndexOf(':') + 1)..].Trim().Split(' ')[0], out var state))
                return state;
        }
        return 1060;
    }

    private static int RunSc(string arguments, bool echoOutput)
    {
        var code = RunScCapture(arguments, out var output);
        if (echoOutput && !string.IsNullOrWhiteSpace(output)) Console.WriteLine(output.Trim());
        return code;
    }

    private static int RunScCapture(string arguments, out string output)
    {
        try
        {
            var psi = new ProcessStartInfo("sc.exe", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null)
            {
                output = "";
                return -1;
            }
            // Both streams are read to the end before waiting; a start failure, an exception or a
            // process still running after 15 s gives -1.
            output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            return p.HasExited ? p.ExitCode : -1;
        }
        catch (Exception e)
        {
            output = e.Message;
            return -1;
        }
    }
}
