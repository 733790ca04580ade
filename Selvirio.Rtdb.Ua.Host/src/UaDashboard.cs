/*
 * Draws the resident console in the terminal and collects the command line key by key. Log lines
 * go into a bounded queue. A 500 ms timer and every keystroke call Render, which, under the same
 * lock as the queue, asks both providers for panel lines, lays out a frame with
 * UaConsoleFrame.Build and writes it with ANSI cursor moves. The caller loops on ReadCommand,
 * which polls the keyboard and edits _input and _caret. Dispose stops the timer and restores the
 * screen and cursor.
 */
namespace Selvirio.Rtdb.Ua.Host;

/// <summary>
/// 常驻控制台的终端层：两列状态面板 + 独占日志区 + 命令输入行。
/// </summary>
public sealed class UaDashboard : IDisposable
{
    /// <summary>
    /// When exceeded, the oldest queued lines are dropped first.
    /// </summary>
    private const int MaxLogLines = 4000;          // 日志区上限（独占整段屏幕，可多存些）
    private const int RenderIntervalMs = 500;

    public const string Hint = "help 查看命令 · exit 退出 · ↑↓ 历史";

    private readonly object _sync = new();
    private readonly Queue<string> _logLines = new();
    private readonly List<string> _history = new();
    private readonly Func<string[]> _infoProvider;
    private readonly Func<string[]> _statsProvider;
    private readonly Timer _renderTimer;
    private string _input = string.Empty;
    private int _caret;
    private int _historyIndex = -1;
    private bool _disposed;
    private int _lastWidth = -1, _lastHeight = -1;   // 画面尺寸变化检测：变化则整屏擦除（避免旧内容残留）

    private UaDashboard(Func<string[]> infoProvider, Func<string[]> statsProvider)
    {
        _infoProvider = infoProvider;
        _statsProvider = statsProvider;
        // The timer callback runs on a pool thread, so Render runs alongside the input loop and
        // relies on _sync to keep frames from interleaving.
        _renderTimer = new Timer(_ => Render(), null, RenderIntervalMs, RenderIntervalMs);
    }

    /// <summary>启动常驻控制台。</summary>
    public static UaDashboard Start(Func<string[]> infoProvider, Func<string[]> statsProvider,
        IEnumerable<string> recentLogs)
    {
        var d = new UaDashboard(infoProvider, statsProvider);
        // Preloads earlier log lines so the first frame already shows history.
        foreach (var line in recentLogs) d.AppendLogCore(line);
        try { Console.Write("\u001b[?25l\u001b[2J\u001b[H"); } catch { }   // 隐藏光标 + 首屏擦净
        d.Render();
        return d;
    }

    /// <summary>追加一行日志（日志区独占整段屏幕，自动滚动）。</summary>
    public void AppendLog(string line) => AppendLogCore(line);

    private void AppendLogCore(string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        // CRLF, lone CR and LF are all split into separate entries, so each queued entry is one
        // logical row for the wrapper, and MaxLogLines counts these parts rather than calls.
        lock (_sync)
        {
            // 最新在下：出队的是最旧的行（堆栈/多行文本按原样拆行）
            foreach (var part in line.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                _logLines.Enqueue(part);
            while (_logLines.Count > MaxLogLines) _logLines.Dequeue();
        }
    }

    /// <summary>
    /// 阻塞（内部轮询）读取下一条命令；
    /// 返回 null 表示控制台不可交互（Ctrl+C / 输入流结束）或调用方请求停止。
    /// </summary>
    public string? ReadCommand(Func<bool> shouldStop)
    {
        // _disposed and shouldStop are rechecked on every 20 ms idle poll, so a stop request is
        // noticed within about that delay without a key press.
        while (!_disposed && !shouldStop())
        {
            bool hasKey;
            try { hasKey = Console.KeyAvailable; }
            catch (InvalidOperationException) { return null; }   // stdin 重定向时控制台不可读

            if (!hasKey)
            {
                Thread.Sleep(20);
                continue;
            }

            ConsoleKeyInfo key;
            try { key = Console.ReadKey(intercept: true); }
            catch (InvalidOperationException) { return null; }

            if (key.Key == ConsoleKey.Enter)
            {
                // Enter clears the line, caret and history position before returning. A blank line
                // is returned as typed, but only non-blank commands go into history and are echoed
                // to the log with the prefix that Colorize shows in bold.
                var cmd = _input;
                _input = string.Empty;
                _caret = 0;
                _historyIndex = -1;
                if (!string.IsNullOrWhiteSpace(cmd))
                {
                    _history.Add(cmd);
                    AppendLogCore("＞ " + cmd);   // 把执行的命令本身也进日志行，回看时能对上发生过什么
                }
                Render();
                return cmd;
            }
            if (key.Key == ConsoleKey.C && key.Modifiers.HasFlag(ConsoleModifiers.Control))
                return null;
            if (key.Key == ConsoleKey.D && key.Modifiers.HasFlag(ConsoleModifiers.Control))
                return null;

            HandleEditingKey(key);
            Render();
        }
        return null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _renderTimer.Dispose();
        // Taken under the render lock, so a frame already being drawn is finished before the reset.
        lock (_sync) try { Console.Write("\u001b[0m\u001b[2J\u001b[H\u001b[?25h"); } catch { }
    }

    private void HandleEditingKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.Backspace:
                if (_caret > 0) { _input = _input.Remove(_caret - 1, 1); _caret--; }
                break;
            case ConsoleKey.Delete:
                if (_caret < _input.Length) _input = _input.Remove(_caret, 1);
                break;
            case ConsoleKey.LeftArrow:
                if (_caret > 0) _caret--;
                break;
            case ConsoleKey.RightArrow:
                if (_caret < _input.Length) _caret++;
                break;
            case ConsoleKey.Home:
                _caret = 0;
                break;
            case ConsoleKey.End:
                _caret = _input.Length;
                break;
            case ConsoleKey.Escape:
                _input = string.Empty;
                _caret = 0;
                break;
            case ConsoleKey.UpArrow:
                ShowHistory(-1);
                break;
            case ConsoleKey.DownArrow:
                ShowHistory(1);
                break;
            default:
                // Any other key inserts its character at the caret; control characters such as Tab
                // are ignored.
                if (!char.IsControl(key.KeyChar))
                {
                    _input = _input.Insert(_caret, key.KeyChar.ToString());
                    _caret++;
                }
                break;
        }
    }

    private void ShowHistory(int direction)
    {
        if (_history.Count == 0) return;
        // Starting from -1, Up selects the newest entry and Down the oldest. After that, moves are
        // clamped: with history a, b, c, Up, Up, Down, Down shows c, b, c, c, never returning to
        // an empty line.
        _historyIndex = _historyIndex < 0
            ? (direction < 0 ? _history.Count - 1 : 0)
            : Math.Max(0, Math.Min(_history.Count - 1, _historyIndex + direction));
        _input = _history[_historyIndex];
        _caret = _input.Length;
    }

    private void Render()
    {
        if (_disposed) return;
        try
        {
            lock (_sync)
            {
                if (_disposed) return;   // Dispose 已在本帧等锁期间复位屏幕
                var width = Console.WindowWidth;
                var height = Console.WindowHeight;
                var sb = new System.Text.StringBuilder();
                // _lastWidth starts at -1, so the first render also clears the screen; after that
                // the screen is cleared only on a resize.
                if (width != _lastWidth || height != _lastHeight)
                {
                    _lastWidth = width; _lastHeight = height;
                    sb.Append("\u001b[2J");          // 尺寸变化：整屏擦除后重绘
                }
                // Providers run inside the lock on whichever thread renders, so they are called
                // one at a time and a slow provider delays both the timer and typing.
                // The input thread replaces _input and _caret without this lock, so each is read
                // once and the frame is built from those copies.
                var input = _input;
                var caret = _caret;
                var rows = UaConsoleFrame.Build(width, height, _infoProvider(), _statsProvider(),
                    new List<string>(_logLines), input, Hint);

                // 输入行：光标超出可见宽度时横向滚动
                var inputLimit = Math.Max(8, width - 6);
                // For example, width 80 gives inputLimit 74; with the caret at 100 in ASCII input
                // of length 100, the window starts at 26 and the caret offset is 74.
                var start = caret > inputLimit ? caret - inputLimit : 0;
                var visLen = Math.Min(inputLimit, Math.Max(0, input.Length - start));
                var visible = visLen > 0 ? UaConsoleFrame.Truncate(input.Substring(start, visLen), inputLimit) : string.Empty;
                var inputTextColDisplayed = Math.Min(caret - start, UaConsoleFrame.DisplayWidth(visible));

                for (var i = 0; i < rows.Length; i++)
                {
                    // Each row is placed at an absolute position after erasing its line, so the
                    // whole frame goes out in one Console.Write without scrolling.
                    sb.Append("\u001b[").Append(i + 1).Append(";1H\u001b[2K");
                    sb.Append(Colorize(rows[i]));
                }
                // Frame rows are 0-based but ANSI positions are 1-based, hence the +1 on row and
                // column; the cursor is left in the input row after each frame.
                var cursorRow = UaConsoleFrame.InputRowIndex(rows.Length) + 1;   // ANSI 行号 1-based
                var cursorCol = UaConsoleFrame.InputTextColumn + inputTextColDisplayed + 1;
                sb.Append("\u001b[").Append(cursorRow).Append(';').Append(cursorCol).Append('H');
                Console.Write(sb.ToString());
            }
        }
        catch (IOException) { /* 输出流不可用（控制台已结束），停止渲染 */ }
        catch (InvalidOperationException) { /* 窗口大小读取失败（控制台不可用），忽略 */ }
    }

    private static string Colorize(string line)
    {
        // Checks run in order, so a row containing both [WARN] (or [WARNING]) and [ERROR] is
        // yellow. The colour covers the whole row, borders included. The input row always contains
        // "＞ ", so it is bold unless an earlier rule matched.
        if (line.Contains("[WARN", StringComparison.Ordinal)
            || line.Contains("ua-security", StringComparison.Ordinal)
            || line.Contains("ua-x509", StringComparison.Ordinal)
            || line.Contains("ua-identity", StringComparison.Ordinal))
            return "\u001b[33m" + line + "\u001b[0m";
        if (line.Contains("[ERROR]", StringComparison.Ordinal))
            return "\u001b[31m" + line + "\u001b[0m";
        if (line.Contains("＞ ", StringComparison.Ordinal) || line.Contains("❯ ", StringComparison.Ordinal))
            return "\u001b[1m" + line + "\u001b[0m";
        return line;
    }
}
