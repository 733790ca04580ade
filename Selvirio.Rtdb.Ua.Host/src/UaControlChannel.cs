/*
 * Serves a line-based request/response protocol over a Unix domain socket, so another process can
 * read the console panels and log and run console commands. TryStart binds the socket path and
 * starts an accept loop on a pool task. Each connection gets its own task, which reads one request
 * line, writes the lines from Handle, then the terminator. The client side opens a fresh
 * connection for every Query and reads until that terminator.
 */
using System.Net.Sockets;
using System.Text;

namespace Selvirio.Rtdb.Ua.Host;

/// <summary>
/// 控制通道：本地 Unix Domain Socket 通道——
/// 附接客户端经此拉取状态面板与日志、执行命令，不占任何业务连接。
/// 协议（每连接一问一答）：
///   请求行：CMD &lt;行&gt; | LOG [n [cursor]] | INFO | STATS | PING 之一；
///   响应：若干行数据，以独占一行的 @@END@@ 收尾；LOG 的末行形如「@CURSOR &lt;游标&gt;」（行序号游标，
///   客户端据此只取新行）。CMD 的执行在同一把锁内串行。
/// </summary>
public sealed class UaControlChannel : IDisposable
{
    /// <summary>
    /// Ends every response; a data line equal to it would end the client's read early.
    /// </summary>
    public const string Terminator = "@@END@@";

    private readonly string _path;
    private readonly UaConsole _console;
    private readonly UaLogRing _ring;
    private readonly Action<string> _log;            // 通道命令的记录回调
    private Socket? _listener;
    private Task? _acceptTask;
    private volatile bool _stopping;
    private readonly object _execSync = new();

    public UaControlChannel(string socketPath, UaConsole console, UaLogRing ring, Action<string> log)
    {
        _path = socketPath; _console = console; _ring = ring; _log = log;
    }

    public string Path => _path;

    /// <summary>开始监听。若 socket 文件已存在且有人监听 → 不独占，返回 false（由调用方打日志）。</summary>
    public bool TryStart(out string? error)
    {
        error = null;
        try
        {
            // A socket file can outlive its process, so a 300 ms PING tells a live listener from a
            // leftover file, and only the leftover is deleted before Bind.
            if (File.Exists(_path))
                using (var probe = UaControlChannelClient.TryConnect(_path, 300))
                {
                    if (probe is null)
                        File.Delete(_path);       // 遗留的无主 socket 文件
                    else
                    {
                        error = $"已有服务器在 {_path} 上监听控制通道";
                        return false;
                    }
                }

            var ep = new UnixDomainSocketEndPoint(_path);
            var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try { s.Bind(ep); s.Listen(4); }
            catch { s.Dispose(); throw; }   // 绑定失败：释放句柄，错误照常交给下方 catch
            _listener = s;
            _acceptTask = Task.Run(AcceptLoop);
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    private void AcceptLoop()
    {
        while (!_stopping)
        {
            Socket conn;
            // A SocketException from Accept is taken as shutdown and ends the loop; _stopping is
            // checked only between accepts, so a blocked Accept has to be woken by Dispose
            // disposing the listener.
            try { conn = _listener!.Accept(); }
            catch (SocketException) { break; }             // 正常关停
            _ = Task.Run(() => Serve(conn));
        }
    }

    private void Serve(Socket conn)
    {
        try
        {
            using (conn)
            using (var rd = new StreamReader(new NetworkStream(conn, ownsSocket: true), Encoding.UTF8))
            using (var wr = new StreamWriter(new NetworkStream(conn, ownsSocket: true), Encoding.UTF8) { NewLine = "\n" })
            {
                // One request line per connection; if the peer closes without sending a line, the
                // null becomes an empty request, which is answered with ERR empty request.
                var request = rd.ReadLine();
                foreach (var line in Handle(request ?? ""))
                    wr.WriteLine(line);
                wr.WriteLine(Terminator);
                wr.Flush();
            }
        }
        catch { /* 单连接失败不影响控制台本体 */ }
    }

    /// <summary>处理一条请求，返回响应行集合（不含 @@END@@）。可单测（无需 socket）。</summary>
    public IEnumerable<string> Handle(string request)
    {
        // Splits into at most two parts, the keyword and the remainder, so a CMD argument keeps
        // its inner spaces.
        var parts = request.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return new[] { "ERR empty request" };
        switch (parts[0].ToUpperInvariant())
        {
            case "PING":
                return new[] { "PONG" };
            case "INFO":
                return _console.InfoPanelLines();
            case "STATS":
                return _console.StatsPanelLines();
            case "LOG":
            {
                // By default up to 300 lines are returned: without a cursor the newest ones (the
                // tail), with one the oldest lines after it. For example, LOG 50 1200 returns at
                // most 50 lines with a sequence above 1200, and a count of 9999 is clamped to 2000.
                // Values that don't parse keep the defaults.
                long afterSeq = -1;
                int n = 300;
                if (parts.Length > 1)
                {
                    var rest = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (rest.Length >= 1 && int.TryParse(rest[0], out var nn)) n = Math.Clamp(nn, 1, 2000);
                    if (rest.Length >= 2 && long.TryParse(rest[1], out var cur)) afterSeq = cur;
                }
                long newCursor = _ring.Cursor;
                var lines = afterSeq >= 0 ? _ring.After(afterSeq, n, out newCursor) : _ring.Tail(n);
                // Sent last, after the log lines, for the client to pass back as its cursor on the
                // next LOG request.
                lines.Add("@CURSOR " + newCursor.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return lines;
            }
            case "CMD":
            {
                var text = parts.Length > 1 ? parts[1] : "";
                string output;
                // Serializes channel commands so two connections never run Execute at once;
                // logging inside the lock keeps the log order equal to execution order.
                lock (_execSync)
                {
                    _log("<console@channel> " + text);
                    output = _console.Execute(text);
                }
                return output.Length == 0 ? Array.Empty<string>() : output.Split('\n');
            }
            default:
                return new[] { "ERR unknown request: " + parts[0] };
        }
    }

    public void Dispose()
    {
        // Order matters: set the flag, dispose the listener to break Accept, wait briefly for the
        // loop, then delete the socket file so a later TryStart finds no stale path. A channel
        // that never listened leaves the file alone: it may be another host's live socket.
        _stopping = true;
        try { _listener?.Dispose(); } catch { }
        try { _acceptTask?.Wait(500); } catch { }
        try { if (_listener != null && File.Exists(_path)) File.Delete(_path); } catch { }
    }
}

/// <summary>附接端的控制通道客户端。每次操作独立连接（请求-应答，与主机侧一致）。</summary>
public sealed class UaControlChannelClient : IDisposable
{
    private readonly string _path;

    private UaControlChannelClient(string path) { _path = path; }

    /// <summary>探测并连接；通道不可用返回 null。</summary>
    public static UaControlChannelClient? TryConnect(string path, int timeoutMs)
    {
        try
        {
            var c = new UaControlChannelClient(path);
            // Availability means a full PING round trip answered with PONG, not just a successful
            // connect.
            var pong = c.Query("PING", timeoutMs);
            return pong.Count > 0 && pong[0] == "PONG" ? c : null;
        }
        catch { return null; }
    }

    /// <summary>发送请求并读到 @@END@@ 为止；返回响应行（不含哨兵）。</summary>
    public List<string> Query(string request, int timeoutMs = 5000)
    {
        using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        s.Connect(new UnixDomainSocketEndPoint(_path));
        s.ReceiveTimeout = timeoutMs;
        s.SendTimeout = timeoutMs;
        var wr = new StreamWriter(new NetworkStream(s, ownsSocket: true), Encoding.UTF8) { NewLine = "\n" };
        wr.WriteLine(request);
        wr.Flush();
        var rd = new StreamReader(new NetworkStream(s, ownsSocket: true), Encoding.UTF8);
        var lines = new List<string>();
        string? line;
        while ((line = rd.ReadLine()) is not null)
        {
            if (line == UaControlChannel.Terminator) break;
            lines.Add(line);
        }
        return lines;
    }

    public void Dispose() { }   // 每次操作独立连接，无长生命周期资源
}
