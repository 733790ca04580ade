/*
 * Parses options, connects to the server's control socket, then either sends one CMD request and
 * prints its reply lines or runs an interactive dashboard. In interactive mode a timer pulls new
 * log lines plus INFO and STATS snapshots, while the main thread sends each typed line as a CMD
 * request on the same client. Log replies carry an "@CURSOR n" line, which SplitCursor strips, so
 * each poll asks only for lines after the last one received. Exit codes: 0 success or help, 1 bad
 * arguments, 2 socket unreachable.
 */
using System.Globalization;
using Selvirio.Rtdb.Ua.Host;

namespace Selvirio.Rtdb.Ua.ConsoleApp;

/// <summary>
/// UA 服务器<b>独立控制台进程</b>：控制台 = 纯客户端，经控制通道套接字连<b>独立运行的 UA Host 服务器</b>，
/// 看 INFO/STATS/实时日志、跑服务器命令。<br/>
/// · 一次性模式（<c>-c</c>）：执行一条命令（<c>CMD …</c>）打印结果后退出。<br/>
/// · 交互模式（<see cref="UaDashboard"/> 面板）：日志增量 + INFO/STATS 轮询；输入行作为服务器命令发送；
///   exit/quit 仅退出<b>本控制台</b>，服务器继续跑（要停服务器另敲 <c>stop</c> 或 <c>systemctl stop</c>）。<br/>
/// · 连接断开自动重试并提示（服务器重启后控制台自动恢复）。
/// </summary>
public static class Program
{
    private const string Usage = "用法：Selvirio.Rtdb.Ua.Console [--socket <路径> | --port <UA端口>] [--tail <行数>]\n" +
                                 "      Selvirio.Rtdb.Ua.Console [-c|--command] \"<一条控制台命令>\"\n" +
                                 "  --socket/-s  控制通道套接字路径（缺省按 --port 推导 /tmp/selvirio-ua-<port>.sock）\n" +
                                 "  --port/-p    目标 UA 服务器端口（缺省 4841=独立 UA Host 默认端口）\n" +
                                 "  -c/--command 一次性模式：执行一条命令打印结果后退出（连不上退出码 2）\n" +
                                 "  --tail       交互模式初始回填日志行数（缺省 200）\n" +
                                 "交互模式：help 看服务器命令；exit/quit/Ctrl+C 仅退出本控制台，服务器继续运行。";

    public static int Main(string[] args)
    {
        var socketPath = "";
        var port = 4841;
        string? oneShot = null;
        var tail = 200;
        // Options that take a value check a+1 before ++a, so a trailing flag without its value is
        // reported instead of reading past the array. A repeated flag overwrites the earlier
        // value.
        for (var a = 0; a < args.Length; a++)
        {
            switch (args[a])
            {
                case "--socket" or "-s":
                    if (a + 1 >= args.Length) { Console.Error.WriteLine("--socket 缺参数。"); return 1; }
                    socketPath = args[++a];
                    break;
                case "-p" or "--port":
                    if (a + 1 >= args.Length || !int.TryParse(args[++a], out port)) { Console.Error.WriteLine("--port 须为端口号。"); return 1; }
                    break;
                case "-c" or "--command":
                    if (a + 1 >= args.Length) { Console.Error.WriteLine("-c 缺命令文本。"); return 1; }
                    oneShot = args[++a];
                    break;
                case "--tail":
                    if (a + 1 >= args.Length || !int.TryParse(args[++a], out tail)) { Console.Error.WriteLine("--tail 须为行数。"); return 1; }
                    break;
                case "-h" or "--help":
                    Console.WriteLine(Usage);
                    return 0;
                default:
                    Console.Error.WriteLine($"未知参数：{args[a]}\n{Usage}");
                    return 1;
            }
        }

        // An explicit --socket wins. Otherwise the path comes from the host options for the chosen
        // port, so --port alone selects which server to reach.
        if (string.IsNullOrWhiteSpace(socketPath))
        {
            socketPath = new UaHostOptions { Port = port }.ControlSocketPath;
        }

        using var client = UaControlChannelClient.TryConnect(socketPath, 800);
        if (client is null)
        {
            Console.Error.WriteLine(
                $"连不上控制通道 {socketPath}：UA 服务器未在运行？（服务形态：systemctl status selvirio-ua-host；应用形态：先启动 run-ua-host.sh）");
            return 2;
        }

        if (oneShot is not null)
        {
            foreach (var line in client.Query($"CMD {oneShot}", 15000))
            {
                Console.WriteLine(line);
            }

            return 0;
        }

        return RunInteractive(client, socketPath, tail);
    }

    /// <summary>交互体：输入行 + 状态栏 + 滚动日志。</summary>
    private static int RunInteractive(UaControlChannelClient client, string socketPath, int tail)
    {
        // 日志游标 = 控制台已收到的最后一条日志序号（初始回填后从这里起推）。
        var cursor = 0L;
        // The initial backfill is clamped: --tail 5000 asks for 2000 lines, and a negative value
        // asks for 0. Its cursor seeds the incremental polls.
        var initial = SplitCursor(client.Query($"LOG {Math.Clamp(tail, 0, 2000).ToString()}", 5000));
        cursor = initial.cursor;

        string[] info = ["（等待服务器信息…）"];
        string[] stats = ["（等待访问统计…）"];

        IEnumerable<string> recent = initial.lines.Count != 0 ? initial.lines : new[] { "（无近期日志）" };
        // The dashboard gets getters rather than arrays, so it sees whatever arrays the timer last
        // stored in info and stats.
        using var dash = UaDashboard.Start(() => info, () => stats, recent);

        dash.AppendLog($"连接到服务器：{socketPath} · 本控制台 exit 仅断开自身，服务器继续运行。");

        var alive = true;
        var stop = false;
        var busy = 0; // 互斥防重入（上个轮询未完就跳过）
        // First tick after 500 ms, then every 400 ms on pool threads. If the previous tick is
        // still running, busy makes the new tick return at once instead of overlapping on the
        // client.
        var poll = new Timer(_ =>
        {
            if (stop || Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var after = SplitCursor(client.Query(
                    $"LOG 300 {cursor.ToString(CultureInfo.InvariantCulture)}", 3000));
                // 游标倒退或断线后恢复 = 服务器可能已重启（新进程从 1 计数）：从头取新服务器的日志
                if (after.cursor < cursor || !alive) after = SplitCursor(client.Query("LOG 300 0", 3000));
                cursor = after.cursor;
                foreach (var logLine in after.lines)
                {
                    dash.AppendLog(logLine);
                }

                info = client.Query("INFO", 3000).ToArray();
                stats = client.Query("STATS", 3000).ToArray();
                // alive changes only on a change of state, so a long outage logs one disconnect
                // line and one recovery line instead of one per tick.
                if (!alive)
                {
                    alive = true;
                    dash.AppendLog("[控制台] 服务器连接已恢复。");
                }
            }
            catch (Exception)
            {
                if (alive)
                {
                    alive = false;
                    dash.AppendLog("[控制台] 与服务器连接断开（自动重试中；exit 退出控制台）…");
                }
            }
            finally
            {
                // Resetting busy in finally means a failing query never leaves the guard at 1,
                // which would block every later poll.
                Interlocked.Exchange(ref busy, 0);
            }
        }, null, 500, 400);

        var abort = false;
        // Cancelling the event stops Ctrl+C from ending the process; ReadCommand checks the flag
        // instead, and a null from it ends the loop like exit.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            abort = true;
        };

        while (true)
        {
            var input = dash.ReadCommand(() => abort);
            if (input is null)
            {
                break;
            }

            var line = input.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.Equals("exit", StringComparison.OrdinalIgnoreCase) || line.Equals("quit", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // A failed command is only logged, so the console stays open while polling waits for
            // the connection to return.
            try
            {
                foreach (var output in client.Query($"CMD {line}", 15000))
                {
                    dash.AppendLog(output);
                }
            }
            catch (Exception)
            {
                dash.AppendLog("[控制台] 命令发送失败：与服务器连接断开？");
            }
        }

        // stop is set first so a tick starting during teardown returns early; the timer is
        // disposed, and a tick already running waited for, before the dashboard it writes to.
        stop = true;
        using (var ticked = new ManualResetEvent(false))
        {
            if (poll.Dispose(ticked)) ticked.WaitOne();
        }
        dash.Dispose();
        Console.WriteLine("控制台已退出；服务器仍在运行（停止=systemctl stop selvirio-ua-host）。");
        return 0;
    }

    /// <summary>解析回帧里的 <c>@CURSOR</c> 行：剥离并取游标，其余行是日志。</summary>
    private static (List<string> lines, long cursor) SplitCursor(List<string> lines)
    {
        // The last well-formed cursor line wins, and a reply with none yields 0. For example,
        // ["a","@CURSOR 57","b"] gives lines ["a","b"] and cursor 57, while "@CURSOR abc" stays as
        // a log line.
        long cursor = 0;
        var body = new List<string>();
        foreach (var line in lines)
        {
            // 8 is the length of "@CURSOR " including its space, so line[8..] is the number text.
            if (line.StartsWith("@CURSOR ", StringComparison.Ordinal) &&
                long.TryParse(line[8..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c))
            {
                cursor = c;
            }
            else
            {
                body.Add(line);
            }
        }

        return (body, cursor);
    }
}
