/*
 * Turns one operator command line into a reply text for a console or dashboard, and also builds
 * the status panels and the tag and configuration rows for the web admin page. Every input path,
 * whether piped console, interactive line editor or dashboard, ends in Execute, which dispatches
 * on the first token and then runs any WebPort switch that config set queued. Reads, writes,
 * history and simulated tags go to the RTDB source, client data comes from the UA server, and
 * runtime settings are written both to the source and back into the shared options object. The
 * interactive editor exposes a redraw callback so background log output can restore the prompt and
 * half-typed text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Selvirio.Rtdb.Ua;

namespace Selvirio.Rtdb.Ua.Host;

/// <summary>
/// UaServer 交互控制台：`ua&gt;` 命令行（status/clients/tag/config 等）。
/// </summary>
public sealed class UaConsole
{
    /// <summary>交互提示符（含尾空格）。</summary>
    public const string Prompt = "ua> ";

    // 非 Windows 用 ANSI 转义定位光标；Windows 用 SetCursorPosition。
    private static readonly bool AnsiCursor = !OperatingSystem.IsWindows();

    private readonly UaServer _server;
    private readonly RtdbHttpSource _source;
    private readonly UaHostOptions _options;
    /// <summary>
    /// Set only by config set WebPort and cleared when consumed, so a queued port switch runs at
    /// most once.
    /// </summary>
    private Action? _deferredWebRestart;
    /// <summary>
    /// Volatile because a shutdown signal sets it on another thread while the input loops poll it.
    /// </summary>
    private volatile bool _abort;
    /// <summary>
    /// Non-null only while ReadEditableLine is collecting a line; it redraws the prompt with the
    /// current buffer and caret.
    /// </summary>
    private Action? _rerender;
    /// <summary>
    /// Captured once at construction; uptime and the start time shown in the info panel are both
    /// derived from it.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    /// <summary>
    /// The text returned for help and ?; the command list here should match the cases dispatched in
    /// ExecuteCore and Tag.
    /// </summary>
    private const string HelpText =
        """
        命令：
          help                      本帮助（? 同）
          status                    服务器状态（监听/桥/目录/连接/运行时长）
          clients                   已连接 UA 客户端（会话/最后活动）
          tags [前缀]               位号目录（最多列 100，模拟位号标「模拟」）；tags refresh=立即刷新
          tag show <位号>           读当前值（如 tag show pump01.flow；旧制式 tag <位号> 同）
          tag set <位号> <值>       写位号（D5 直通，经 RTDB 路由；旧制式 tag <位号> <值> 同）
          tag watch <位号> [条数]   最近历史点（近 1 小时窗口，默认 10 条；history 同义）
          tag add <位号> [min max]  添加服务器模拟位号（Double 游走，默认 0 100，不依赖 RTDB）
          tag remove <位号>         删除模拟位号（del 同义；内置类型/性能位号固化不可删）
          config show               当前配置（口令脱敏）
          config set <键> <值>      运行中修改：RtdbBaseAddress / RtdbKey / RefreshSeconds / Simulate / WebPort
          trace on|off|status       安全通道协议细务日志（默认 off，仅排查期开，输出含密钥前缀）
          exit | quit               退出服务器（有客户端连接时须 exit yes 或 exit /f 确认）
        """;

    public UaConsole(UaServer server, RtdbHttpSource source, UaHostOptions options)
    {
        _server = server;
        _source = source;
        _options = options;
    }

    /// <summary>exit 命令置 true；输入循环据此退出。</summary>
    public bool ShouldExit { get; private set; }

    /// <summary>Web 管理台端口探测：返回（端口可用, 被同源实例占用）。</summary>
    public Func<int, (bool available, bool sameApp)>? WebPortProbe { get; set; }

    /// <summary>运行时切换 Web 管理台端口。</summary>
    public Action<int>? WebReloader { get; set; }

    /// <summary>执行 config set WebPort 延后的端口切换（命令处理完后调用）。</summary>
    public void ConsumeDeferredRestart()
    {
        // Read and cleared before invoking, so the reload runs once even if this is called again
        // during or after it.
        var act = _deferredWebRestart;
        _deferredWebRestart = null;
        act?.Invoke();
    }

    /// <summary>收到关闭信号时中止输入轮询；输入循环随后退出。</summary>
    public void AbortInput() => _abort = true;

    /// <summary>后台线程刚写完一行后台输出：把当前 ua&gt; 提示符与已输入内容重新打上。</summary>
    public void RerenderInput()
    {
        // Copied to a local first, because the input loop sets the field to null when a line ends;
        // the lock keeps redraws from several background writers from interleaving.
        var act = _rerender;
        if (act is null) return;
        lock (this) act();
    }

    /// <summary>执行一条命令并返回输出文本；之后执行延后的端口切换。</summary>
    public string Execute(string? line)
    {
        // The command runs first so that its reply, such as the notice to use the new WebPort, is
        // produced before the web listener is switched.
        var result = ExecuteCore(line);
        ConsumeDeferredRestart();
        return result;
    }

    private string ExecuteCore(string? line)
    {
        // A null line counts as empty, and repeated spaces collapse, so "tag   show  a.b" yields
        // three tokens.
        var parts = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";

        // Command words match case-insensitively; arguments keep their case.
        switch (parts[0].ToLowerInvariant())
        {
            case "help":
            case "?":
                return HelpText;
            case "status":
                return Status();
            case "clients":
                return Clients();
            case "tags":
                return Tags(parts);
            case "tag":
                return Tag(parts);
            case "history":
                return History(parts);
            case "config":
                return Config(parts);
            case "trace":
                return Trace(parts);
            case "exit":
            case "quit":
            {
                // With 2 connected clients, plain exit only warns; "exit yes", "exit /f" or "exit
                // /force" sets ShouldExit, and with no clients plain exit is enough.
                int count = _server.GetClients().Count;
                string confirm = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
                bool forced = confirm == "yes" || confirm == "/f" || confirm == "/force";
                if (count > 0 && !forced)
                    return "当前有 " + count + " 个 UA 客户端连接，退出会断开它们（clients 命令可列出）。输入 exit yes（或 exit /f）确认退出，其它命令取消。";
                ShouldExit = true;
                return count > 0 ? "退出，" + count + " 个客户端连接随之断开。" : "退出。";
            }
            default:
                return "未知命令：" + parts[0] + "。输入 help 查看可用命令。";
        }
    }

    private string Status() => InfoBlock();

    /// <summary>服务器信息面板行。</summary>
    public string[] InfoPanelLines()
    {
        // Uptime is shown as whole hours plus minutes and seconds, so 27 h 5 min 3 s prints as
        // 27:05:03 rather than wrapping at 24 hours.
        var up = Uptime;
        return new[]
        {
            "实例名称 : " + _options.ApplicationName + " (standalone)",
            "监听地址 : " + _server.EndpointUrl + "  安全=" + _options.Security + "  身份=" + (string.IsNullOrEmpty(_options.AuthUser) ? "匿名" : _options.AuthUser) + (_options.X509Auth ? "+x509" : ""),
            "协议版本 : OPC UA（自研栈：核心服务＋订阅/历史读）",
            "进程     : PID " + Environment.ProcessId,
            "启动时间 : " + _startedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "（已运行 " + ((int)up.TotalHours).ToString(CultureInfo.InvariantCulture) + up.ToString("\\:mm\\:ss") + "）",
            "RTDB 桥  : " + _source.RtdbAddress + "  key=" + (string.IsNullOrEmpty(_options.RtdbKey) ? "off" : "on") + "  刷新=" + _options.RefreshSeconds + "s  Simulate=" + (_source.Simulate ? "on" : "off"),
            "位号目录 : " + _source.ListTags().Count + " 位" + (_source.SimTagCount > 0 ? "（模拟 " + _source.SimTagCount + "）" : ""),
            "配置文件 : appsettings.json（UaHost 节，改后重启生效）",
        };
    }

    /// <summary>访问统计面板行。</summary>
    public string[] StatsPanelLines()
    {
        // Counts and sums cover every client in the list, including those whose sessions are not
        // activated.
        var clients = _server.GetClients();
        int activated = clients.Count(c => c.Activated);
        int subscriptions = clients.Sum(c => c.Subscriptions);
        int monitored = clients.Sum(c => c.MonitoredItems);
        // Picks the client with the latest activity time and ignores those without one; with none,
        // both last-client lines show "-".
        var last = clients.Where(c => c.LastActivityUtc.HasValue)
            .OrderByDescending(c => c.LastActivityUtc)
            .FirstOrDefault();

        return new[]
        {
            "客户端连接 : " + clients.Count + "（已激活会话 " + activated + " / 订阅 " + subscriptions + " / 监控项 " + monitored + "）",
            "最后客户端 : " + (last?.Remote ?? "-"),
            "最后活动   : " + (last?.LastActivityUtc is DateTime lastUtc
                ? lastUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : "-"),
            "命令       : help 查看全部；config set 运行期改参；trace 排障",
        };
    }

    public TimeSpan Uptime => DateTime.UtcNow - _startedUtc;

    public IReadOnlyList<UaServer.UaClientInfo> GetClients() => _server.GetClients();

    /// <summary>Web 管理台位号表（含当前值）。</summary>
    public List<WebTagRow> TagRows(int max = 200)
    {
        // Only the first max catalog entries are used, and each one costs a separate ReadTag call.
        var rows = new List<WebTagRow>();
        foreach (var tag in _source.ListTags().Take(max))
        {
            string id = tag.Device + "." + tag.Measurement;
            var value = _source.ReadTag(tag.Device, tag.Measurement);
            // A tag whose read returns null still gets a row, with a null value, quality 0 and no
            // timestamp.
            rows.Add(new WebTagRow(
                id,
                tag.DataType,
                tag.Writable,
                IsSimTag(tag),
                value?.Value?.ToString(),
                value?.Quality ?? 0,
                value?.SourceUtc));
        }
        return rows;
    }

    /// <summary>Web 管理台配置表（口令脱敏）。</summary>
    public List<WebConfigRow> ConfigRows() => new()
    {
        new WebConfigRow("RtdbBaseAddress", _options.RtdbBaseAddress, true, "RTDB 桥地址（改后目录立即重建）"),
        new WebConfigRow("RtdbKey", string.IsNullOrEmpty(_options.RtdbKey) ? "(未设置)" : "***", true, "RTDB 写直通口令（保存后不回显）"),
        new WebConfigRow("RefreshSeconds", _options.RefreshSeconds.ToString(CultureInfo.InvariantCulture), true, "目录自动刷新秒数（0=关）"),
        new WebConfigRow("Simulate", _source.Simulate ? "on" : "off", true, "演示随机游走（on/off）"),
        new WebConfigRow("Port", _options.Port.ToString(CultureInfo.InvariantCulture), false, "UA 监听端口（重启生效）"),
        new WebConfigRow("Bind", _options.Bind, false, "UA 监听地址（重启生效）"),
        new WebConfigRow("Hostname", string.IsNullOrEmpty(_options.Hostname) ? "(缺省=机器名)" : _options.Hostname, false, "端点主机名（重启生效）"),
        new WebConfigRow("Security", _options.Security, false, "安全策略（重启生效）"),
        new WebConfigRow("AuthUser", string.IsNullOrEmpty(_options.AuthUser) ? "(匿名)" : _options.AuthUser, false, "用户名身份（重启生效）"),
        new WebConfigRow("X509Auth", _options.X509Auth ? "on" : "off", false, "x509 身份（重启生效）"),
        new WebConfigRow("WebPort", _options.WebPortEffective.ToString(CultureInfo.InvariantCulture), true, "Web 管理台端口（改后即时生效；先探测占用）"),
        new WebConfigRow("WebBind", _options.WebBindOrBind, false, "Web 监听地址（重启生效）"),
        new WebConfigRow("WebAuth", _options.WebAuth, false, "Web 鉴权 OS/SSO（重启生效）"),
        new WebConfigRow("WebSessionMinutes", _options.WebSessionMinutes.ToString(CultureInfo.InvariantCulture), false, "登录会话分钟（重启生效）"),
    };

    /// <summary>信息与统计两块面板合成的文本。</summary>
    public string InfoBlock()
    {
        // Each panel gets a header line, and each of its lines is indented two spaces and ends in
        // a newline.
        var sb = new StringBuilder();
        sb.Append("— 服务器信息 —\n");
        foreach (var line in InfoPanelLines())
            sb.Append("  ").Append(line).Append('\n');
        sb.Append("— 访问统计 —\n");
        foreach (var line in StatsPanelLines())
            sb.Append("  ").Append(line).Append('\n');
        return StringBuilderExt.ToStringEndTrimmed(sb);
    }

    private string Clients()
    {
        var clients = _server.GetClients();
        if (clients.Count == 0) return "当前无 UA 客户端连接。";

        // One line per client; a session that has not been created yet shows as not created.
        var sb = new StringBuilder("UA 客户端连接（" + clients.Count + "）：\n");
        foreach (var c in clients)
        {
            sb.Append("  ").Append(c.Remote)
              .Append("  会话=").Append(c.SessionId ?? "(未创建)")
              .Append(c.Activated ? " 已激活" : " 未激活")
              .Append("  订阅=").Append(c.Subscriptions)
              .Append(" 监控项=").Append(c.MonitoredItems);
            // The activity time is printed as stored, hour to second, with a Z appended.
            sb.Append(c.LastActivityUtc.HasValue
                ? "  最后活动=" + c.LastActivityUtc.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z"
                : "");
            sb.Append('\n');
        }
        return StringBuilderExt.ToStringEndTrimmed(sb);
    }

    private string Tags(string[] parts)
    {
        // The word refresh is taken as a subcommand, so it cannot be used as a listing prefix.
        if (parts.Length > 1 && parts[1].Equals("refresh", StringComparison.OrdinalIgnoreCase))
            return "位号目录已刷新：" + _source.RefreshNow() + " 位。";

        // Matches against "Device.Measurement" without regard to case; no argument gives an empty
        // prefix, which matches every tag.
        string prefix = parts.Length > 1 ? parts[1] : "";
        var matches = _source.ListTags()
            .Where(t => (t.Device + "." + t.Measurement).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matches.Count == 0)
            return "无匹配位号（目录共 " + _source.ListTags().Count + " 位）。";

        // The header carries the full match count, while at most the first 100 matches are listed.
        var sb = new StringBuilder("位号（" + matches.Count + (matches.Count > 100 ? "，列前 100" : "") + "）：\n");
        foreach (var t in matches.Take(100))
        {
            string id = t.Device + "." + t.Measurement;
            bool sim = IsSimTag(t);
            sb.Append("  ").Append(id).Append("  ").Append(t.DataType).Append(t.Writable ? " 可写" : " 只读");
            if (sim) sb.Append(" 模拟");
            sb.Append('\n');
        }
        return StringBuilderExt.ToStringEndTrimmed(sb);
    }

    /// <summary>
    /// Compares device and measurement ordinally and with case, and rescans the simulated-tag list
    /// for every tag checked.
    /// </summary>
    private bool IsSimTag(UaTagRef t) =>
        _source.ListSimTags().Any(s =>
            string.Equals(s.Device, t.Device, StringComparison.Ordinal) &&
            string.Equals(s.Measurement, t.Measurement, StringComparison.Ordinal));

    private string Tag(string[] parts)
    {
        if (parts.Length < 2)
            return "tag 命令格式：tag show <位号> / tag set <位号> <值> / tag watch <位号> [条数]（旧制式 tag <位号> [值] 同）";

        // Known subcommands are matched first; any other second token is taken as a tag id in the
        // legacy form.
        switch (parts[1].ToLowerInvariant())
        {
            case "show":
                if (parts.Length < 3) return "tag show 缺位号（如 tag show pump01.flow）。";
                return ReadTagValue(parts[2]);
            case "set":
                if (parts.Length < 4) return "tag set 格式：tag set <位号> <值>（如 tag set pump01.flow 3.14）。";
                // Everything after the tag id is rejoined with single spaces, so "tag set a.b x
                // y" writes "x y".
                return WriteTagValue(parts[2], string.Join(' ', parts.Skip(3)));
            case "watch":
                if (parts.Length < 3) return "tag watch 命令格式：tag watch <位号> [条数]（近 1 小时窗口）";
                return HistoryCore(parts[2], parts.Length >= 4 ? parts[3] : null);
            case "add":
                if (parts.Length < 3) return "tag add 格式：tag add <位号> [min max]（如 tag add sim.ramp 0 100）。";
                return AddSimTag(parts);
            case "remove":
            case "del":
            {
                string? error = null;
                // The && stops before TryRemoveSimTag when the id is missing, so error stays null
                // and the usage text is returned.
                bool removed = parts.Length >= 3 && _source.TryRemoveSimTag(parts[2], out error);
                if (removed) return "已删除模拟位号：" + parts[2];
                return error ?? "tag remove 缺位号（如 tag remove sim.ramp）。";
            }
            default:
                // 旧制式：tag <位号> [值]
                if (parts.Length >= 3) return WriteTagValue(parts[1], string.Join(' ', parts.Skip(2)));
                return ReadTagValue(parts[1]);
        }
    }

    private string AddSimTag(string[] parts)
    {
        // Defaults used when no range is given; the range must be two numbers or nothing.
        double min = 0d;
        double max = 100d;
        if (parts.Length >= 5)
        {
            // Both bounds are parsed with invariant culture, so "0.5" is accepted and "0,5" is
            // rejected; their order is not checked here.
            if (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out min) ||
                !double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out max))
                return "tag add 的 min/max 须为数值（如 tag add sim.ramp 0 100）。";
        }
        else if (parts.Length == 4)
        {
            // Exactly one bound given, as in "tag add sim.x 5".
            return "tag add 的 min/max 须成对：tag add <位号> [min max]。";
        }

        if (!_source.TryAddSimTag(parts[2], min, max, out var error))
            return error;
        return "已添加模拟位号：" + parts[2] + "（Double，游走区间 [" + min.ToString(CultureInfo.InvariantCulture) + ", " + max.ToString(CultureInfo.InvariantCulture) + "]，UA 订阅即时可浏览/订阅；config set Simulate off 停走）";
    }

    /// <summary>
    /// Tag ids go through Split, so "pump01.flow" reads device pump01 and measurement flow.
    /// </summary>
    private string ReadTagValue(string itemId)
    {
        var (device, measurement) = Split(itemId);
        var v = _source.ReadTag(device, measurement);
        if (v is null) return "未知位号：" + itemId;
        // Quality is printed as four hex digits, for example 192 becomes 0x00C0; the time gets a
        // literal Z suffix.
        return itemId + " = " + (v.Value?.ToString() ?? "null")
            + "  quality=0x" + v.Quality.ToString("X4", CultureInfo.InvariantCulture)
            + "  时间=" + v.SourceUtc.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    private string WriteTagValue(string itemId, string value)
    {
        var (device, measurement) = Split(itemId);
        if (!_source.TryWrite(device, measurement, value, out var error))
            return "写失败：" + itemId + " —— " + (error ?? "未知错误");
        return "写成功：" + itemId + " = " + value;
    }

    private string History(string[] parts)
    {
        // Same output as tag watch, but with the tag id as the first argument.
        if (parts.Length < 2) return "history 命令格式：history <位号> [条数]（近 1 小时窗口）";
        return HistoryCore(parts[1], parts.Length >= 3 ? parts[2] : null);
    }

    private string HistoryCore(string itemId, string? countToken)
    {
        // Defaults to 10 points; a given count must parse as an integer above zero, or the command
        // stops with an error.
        int count = 10;
        if (countToken != null && (!int.TryParse(countToken, out count) || count <= 0))
            return "条数须为正整数。";

        var (device, measurement) = Split(itemId);
        // 微秒时间戳：近 1 小时窗口
        // Kept to the microsecond: a point written earlier in this same millisecond is in the window.
        long nowUs = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10;
        var points = _source.ReadRaw(device, measurement, nowUs - 3_600_000_000L, nowUs, 0);
        if (points.Count == 0) return itemId + "：近 1 小时无历史点（或引擎不可达）。";

        var sb = new StringBuilder(itemId + " 最近 " + Math.Min(count, points.Count) + " 点（共 " + points.Count + "）：\n");
        // Shows the last count entries of the returned list: with 25 points and count 10 it skips
        // 15, and with count 40 it skips none and shows all 25.
        foreach (var p in points.Skip(Math.Max(0, points.Count - count)))
        {
            sb.Append("  ").Append(p.SourceUtc.ToString("MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
              .Append("  ").Append(p.Value?.ToString() ?? "null")
              .Append("  q=0x").Append(p.Quality.ToString("X4", CultureInfo.InvariantCulture))
              .Append('\n');
        }
        return StringBuilderExt.ToStringEndTrimmed(sb);
    }

    private static string Trace(string[] parts)
    {
        // With no argument this reports the current state, the same as trace status.
        switch (parts.Length > 1 ? parts[1].ToLowerInvariant() : "status")
        {
            case "on":
                // Sets a static switch, so the change applies across the whole process and not
                // only to this console.
                UaChannelDebug.Enabled = true;
                return "trace = on（安全通道协议细务日志已开，输出含消息/密钥前缀，仅排查期使用）。";
            case "off":
                UaChannelDebug.Enabled = false;
                return "trace = off（已关闭）。";
            case "status":
                return "trace = " + (UaChannelDebug.Enabled ? "on" : "off");
            default:
                return "trace 命令格式：trace on|off|status";
        }
    }

    private string Config(string[] parts)
    {
        // Only set is a subcommand; config, config show or any other second token prints the
        // current settings.
        if (parts.Length >= 2 && parts[1].Equals("set", StringComparison.OrdinalIgnoreCase))
        {
            if (parts.Length < 4)
                return "config set 格式：config set <RtdbBaseAddress|RtdbKey|RefreshSeconds> <值>";
            // The value is every remaining token rejoined with single spaces; the bool result is
            // ignored because the message covers success and failure.
            TryConfigSet(parts[2], string.Join(' ', parts.Skip(3)), out var message);
            return message;
        }

        var sb = new StringBuilder();
        // RtdbKey is shown only as set or not set, and Simulate is read from the source, not from
        // the options.
        sb.Append("UaHost.RtdbBaseAddress = ").Append(_options.RtdbBaseAddress).Append('\n')
          .Append("UaHost.RtdbKey         = ").Append(string.IsNullOrEmpty(_options.RtdbKey) ? "(未设置)" : "***").Append('\n')
          .Append("UaHost.RefreshSeconds  = ").Append(_options.RefreshSeconds).Append('\n')
          .Append("UaHost.Simulate        = ").Append(_source.Simulate ? "on（演示随机游走，config set Simulate off 可关）" : "off").Append('\n')
          .Append("UaHost.Port/Bind       = ").Append(_options.Port).Append(" / ").Append(_options.Bind).Append("（重启生效）\n")
          .Append("UaHost.Hostname        = ").Append(string.IsNullOrEmpty(_options.Hostname) ? "(缺省=机器名)" : _options.Hostname).Append("（重启生效）\n")
          .Append("UaHost.Security        = ").Append(_options.Security).Append("（重启生效）\n")
          .Append("UaHost.AuthUser        = ").Append(string.IsNullOrEmpty(_options.AuthUser) ? "(匿名)" : _options.AuthUser).Append('\n')
          .Append("UaHost.X509Auth        = ").Append(_options.X509Auth).Append("（App=").Append(_options.ApplicationName).Append("）");
        return sb.ToString();
    }

    /// <summary>运行中修改配置项；成功返回 true，outText 为结果或错误说明。</summary>
    public bool TryConfigSet(string key, string? value, out string outText)
    {
        // Keys match without regard to case and a null value becomes empty, so callers such as the
        // web page may pass null.
        value ??= "";
        switch (key.ToLowerInvariant())
        {
            case "rtdbbaseaddress":
                // The source is updated before the options, and the reply reports the tag count
                // after the source has rebuilt its catalog.
                _source.SetRtdb(value, null);
                _options.RtdbBaseAddress = value;
                outText = "RtdbBaseAddress = " + value + "（目录已尝试重建：" + _source.ListTags().Count + " 位）";
                return true;

            case "rtdbkey":
                _source.SetRtdb(null, value);
                _options.RtdbKey = value;
                // An empty value is reported as clearing the key; a non-empty one is never echoed
                // back.
                outText = "RtdbKey 已更新为 " + (value.Length != 0 ? "***" : "(清除)");
                return true;

            case "refreshseconds":
            {
                // Zero is accepted and turns off periodic refresh; negative or non-integer values
                // leave everything unchanged.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) || seconds < 0)
                {
                    outText = "RefreshSeconds 须为 ≥0 整数（0=关自动刷新）。";
                    return false;
                }
                _source.SetRefreshSeconds(seconds);
                _options.RefreshSeconds = seconds;
                outText = "RefreshSeconds = " + seconds + "s（" + (seconds != 0 ? "定时器已重建" : "已关自动刷新") + "）";
                return true;
            }

            case "simulate":
            {
                // bool.TryParse accepts true or false in any case; otherwise on, off, 1 and 0 are
                // tried, so "ON" turns simulation on and "yes" is rejected.
                if (!bool.TryParse(value, out bool on))
                {
                    on = value.Equals("on", StringComparison.OrdinalIgnoreCase) || value == "1";
                    bool off = value.Equals("off", StringComparison.OrdinalIgnoreCase) || value == "0";
                    if (!on && !off)
                    {
                        outText = "Simulate 须为 true/false（或 on/off）。";
                        return false;
                    }
                }
                _source.SetSimulate(on);
                _options.Simulate = on;
                outText = "Simulate = " + (on ? "on（数值位号读数 ±4% 随机游走）" : "off（读数直通 RTDB）");
                return true;
            }

            case "webport":
            {
                // Values outside the TCP port range 1 to 65535 are rejected before any probe.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
                {
                    outText = "WebPort 须为 1~65535 整数。";
                    return false;
                }
                // Without a reloader the port is only written to the options and applies on
                // restart; the reply says so and counts as success.
                if (WebReloader is null)
                {
                    _options.WebPort = port;
                    outText = "WebPort = " + port + "（重启生效）";
                    return true;
                }
                // Asking for the port already in use returns false and queues nothing.
                if (port == _options.WebPortEffective)
                {
                    outText = "Web 已侦听端口 " + port + "，无需修改。";
                    return false;
                }
                if (WebPortProbe is not null)
                {
                    // With a probe set, a busy port is refused, and the message says whether
                    // another instance of this same app holds it; with no probe the switch goes
                    // ahead untested.
                    var (available, sameApp) = WebPortProbe(port);
                    if (!available)
                    {
                        outText = sameApp
                            ? "端口 " + port + " 已被另一个 Selvirio UA Server Web 管理台占用（同源实例）——请先停止旧实例，或改其它端口。"
                            : "端口 " + port + " 已被其它程序占用——请改其它端口。";
                        return false;
                    }
                }
                // 等本条命令的结果返回后再切换端口
                _deferredWebRestart = () => WebReloader?.Invoke(port);
                outText = "WebPort = " + port + "（正在切换，浏览器请用新端口地址访问）";
                return true;
            }

            default:
                outText = "该键不支持运行时修改（重启生效）：" + key + "。可改：RtdbBaseAddress / RtdbKey / RefreshSeconds / Simulate / WebPort。";
                return false;
        }
    }

    /// <summary>位号拆分为（设备, 测点）；无点号时设备为空。</summary>
    private static (string Device, string Measurement) Split(string itemId)
    {
        // Splits at the first dot: "a.b.c" gives ("a", "b.c"), and ".flow", with the dot at index
        // 0, gives ("", ".flow").
        int dot = itemId.IndexOf('.');
        if (dot > 0) return (itemId.Substring(0, dot), itemId.Substring(dot + 1));
        return ("", itemId);
    }

    /// <summary>命令输入循环：有仪表盘时走仪表盘输入，否则走控制台（管道或交互）。</summary>
    public void RunLoop(UaDashboard? dashboard)
    {
        // The dashboard path polls with the abort flag as a predicate, and a null command ends the
        // loop just like exit does.
        if (dashboard != null)
        {
            while (!ShouldExit)
            {
                var line = dashboard.ReadCommand(() => _abort);
                if (line == null) return;
                var output = Execute(line);
                if (output.Length > 0) dashboard.AppendLog(output);
            }
            return;
        }

        Console.WriteLine("运行日志：输入 help 查看命令，exit 退出；↑↓ 调历史命令（Ctrl+C 强退）。");
        // Redirected input has no key events, so it is read a line at a time without editing or
        // history.
        if (Console.IsInputRedirected)
        {
            LoopPiped();
            return;
        }
        LoopInteractive();
    }

    private void LoopPiped()
    {
        Console.Write(Prompt);
        while (!ShouldExit)
        {
            string? line;
            try
            {
                // A broken input stream ends the loop the same way end of input does.
                line = Console.ReadLine();
            }
            catch (IOException)
            {
                break;
            }
            if (line == null) return;

            var output = Execute(line);
            if (output.Length > 0) Console.WriteLine(output);
            // No new prompt after exit, so the last output line stays the last thing printed.
            if (!ShouldExit) Console.Write(Prompt);
        }
    }

    private void LoopInteractive()
    {
        var history = new CommandHistory();
        Console.Write(Prompt);
        while (!ShouldExit)
        {
            // The editor does not echo Enter, so the newline is written here before the command
            // output.
            var (line, aborted) = ReadEditableLine(history);
            if (aborted) return;
            Console.WriteLine();
            history.Add(line);
            var output = Execute(line);
            if (output.Length > 0) Console.WriteLine(output);
            if (!ShouldExit) Console.Write(Prompt);
        }
    }

    /// <summary>逐键读一行（支持光标移动与历史）；返回（内容, 是否中止）。</summary>
    private (string Line, bool Aborted) ReadEditableLine(CommandHistory hist)
    {
        var buf = new StringBuilder();
        int caret = 0;
        // The closure captures the variables themselves, so background redraws see the current
        // text and caret, not their values at this point.
        _rerender = () => Render(buf, caret);
        try
        {
            while (true)
            {
                // Polls every 80 ms instead of blocking in ReadKey, so a shutdown that sets _abort
                // is seen even when no key is pressed.
                if (!Console.KeyAvailable)
                {
                    if (_abort) return ("", true);
                    Thread.Sleep(80);
                    continue;
                }

                ConsoleKeyInfo key;
                try
                {
                    // Keys are read without echo; this loop draws every change itself through
                    // Render or SetCaret.
                    key = Console.ReadKey(true);
                }
                catch (InvalidOperationException)
                {
                    // An exception here means no console is available to read keys from, which is
                    // handled the same as an abort.
                    return ("", true);
                }

                // Edits run under the same lock as RerenderInput, so a background redraw never
                // reads buf while this loop changes it.
                lock (this) switch (key.Key)
                {
                    case ConsoleKey.Enter:
                        return (buf.ToString(), false);
                    case ConsoleKey.Backspace:
                        if (caret > 0)
                        {
                            buf.Remove(caret - 1, 1);
                            caret--;
                            Render(buf, caret);
                        }
                        continue;
                    case ConsoleKey.Delete:
                        if (caret < buf.Length)
                        {
                            buf.Remove(caret, 1);
                            Render(buf, caret);
                        }
                        continue;
                    case ConsoleKey.LeftArrow:
                        if (caret > 0)
                        {
                            caret--;
                            SetCaret(buf, caret);
                        }
                        continue;
                    case ConsoleKey.RightArrow:
                        if (caret < buf.Length)
                        {
                            caret++;
                            SetCaret(buf, caret);
                        }
                        continue;
                    case ConsoleKey.Home:
                        caret = 0;
                        SetCaret(buf, caret);
                        continue;
                    case ConsoleKey.End:
                        caret = buf.Length;
                        SetCaret(buf, caret);
                        continue;
                    case ConsoleKey.UpArrow:
                    {
                        var prev = hist.Prev();
                        if (prev != null)
                        {
                            buf.Clear().Append(prev);
                            caret = prev.Length;
                            Render(buf, caret);
                        }
                        continue;
                    }
                    case ConsoleKey.DownArrow:
                    {
                        var next = hist.Next();
                        if (next != null)
                        {
                            buf.Clear().Append(next);
                            caret = next.Length;
                            Render(buf, caret);
                        }
                        continue;
                    }
                    case ConsoleKey.Escape:
                        buf.Clear();
                        caret = 0;
                        Render(buf, caret);
                        continue;
                    case ConsoleKey.C:
                    case ConsoleKey.D:
                        // Only with Control held does C or D abort; plain c or d falls through and
                        // is typed as a character.
                        if (key.Modifiers.HasFlag(ConsoleModifiers.Control)) return ("", true);
                        break;
                }

                // Other control keys, whose KeyChar is below space, are dropped; Tab is one of
                // them.
                if (key.KeyChar >= ' ') lock (this)
                {
                    buf.Insert(caret, key.KeyChar);
                    caret++;
                    Render(buf, caret);
                }
            }
        }
        finally
        {
            // Cleared however the method exits, so background output no longer redraws a line that
            // has already ended.
            _rerender = null;
        }
    }

    private static void Render(StringBuilder buf, int caret)
    {
        // The trailing erase (ANSI: to the end of the row) covers what is left over after
        // Backspace, Delete, Escape or a shorter history entry shortens the line.
        Console.Write("\r" + Prompt + buf?.ToString() + (AnsiCursor ? "\u001B[K" : " "));
        SetCaret(buf!, caret);
    }

    private static void SetCaret(StringBuilder buf, int caret)
    {
        if (AnsiCursor)
        {
            // Goes back to column 0, then moves right by prompt length plus caret; with caret 3
            // and the 4-character prompt that is seven columns.
            Console.Write("\r\u001B[" + (Prompt.Length + caret) + "C");
            return;
        }
        // Stays on the current row; this assumes prompt and input fit on one console line.
        Console.SetCursorPosition(Prompt.Length + caret, Console.CursorTop);
    }

    /// <summary>Web 管理台位号行。</summary>
    public sealed record WebTagRow(string Id, string Type, bool Writable, bool Sim, string? Value, ushort Quality, DateTime? Ts);

    /// <summary>Web 管理台配置行。</summary>
    public sealed record WebConfigRow(string Key, string Value, bool Editable, string Desc);
}
