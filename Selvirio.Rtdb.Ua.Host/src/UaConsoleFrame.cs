/*
 * Lays out one console frame as exactly height strings of exactly width display columns each: two
 * side-by-side panels in a box, a log header, the newest wrapped log rows, a separator, the input
 * row and a bottom border. All measuring goes through IsWide, which counts CJK and full-width
 * characters as two columns, so Truncate, Pad, WrapLines and Build agree on widths.
 */
using System.Text;

namespace Selvirio.Rtdb.Ua.Host;

/// <summary>
/// 嵌入式控制台的单帧排版：
/// 顶部两列面板（服务器信息 / 访问统计）、
/// 中部独占的日志滚动区、底部固定命令输入行；日志区高度 = 终端高度 − 顶部 − 输入。
/// 纯函数，便于单测（无终端也能验证排版逻辑）。CJK/全角字符按 2 列计，换行折行按显示宽度，避免画面错位。
/// </summary>
public sealed class UaConsoleFrame
{
    /// <summary>输入行文字的起始列（左框 1 列 + 全角「＞」2 列 + 空格 1 列）。</summary>
    public const int InputTextColumn = 4;

    /// <summary>
    /// 完整重绘一帧：行数 = height（每行恰为 width 显示列）。
    /// 顶部两列高度 = max(两侧实际行数, 8)，并至少给其余部分留 8 行；余下全部给日志。
    /// </summary>
    public static string[] Build(int width, int height, string[] leftLines, string[] rightLines,
        IList<string> logLines, string input, string hint)
    {
        // Sizes are clamped to at least 44×14. Example: height 40 with 10 left and 6 right lines
        // gives boxRows 10 and logRows 40−10−5 = 25, which places panels in rows 1–10, the header
        // in row 11, log in rows 12–36, the separator in 37, input in 38 and the bottom in 39. At
        // height 14, boxRows drops to 6, leaving 3 log rows.
        width = Math.Max(44, width);
        height = Math.Max(14, height);

        var boxRows = Math.Max(
            (leftLines?.Length ?? 0) > (rightLines?.Length ?? 0) ? leftLines!.Length : (rightLines?.Length ?? 0), 8);
        if (boxRows > height - 8) boxRows = Math.Max(4, height - 8);   // 给其余部分至少留 8 行
        var logRows = height - boxRows - 5;                            // 顶框 + 日志栏 + 分隔 + 输入 + 底框 = 5
        if (logRows < 3) { boxRows = Math.Max(3, height - 8); logRows = Math.Max(1, height - boxRows - 5); }

        // Width 100 gives inner 97, left 48, right 49. Width 80 gives inner 77 and a right column
        // of 39, which is below 40, so the right column becomes 40 and the left 37.
        var inner = width - 3;                                 // 左右边框 2 + 列分隔 1
        var leftCol = Math.Max(22, inner / 2);
        var rightCol = inner - leftCol;
        if (rightCol < 40) { rightCol = Math.Min(40, Math.Max(18, inner * 3 / 5)); leftCol = inner - rightCol; }

        var left = WrapLines(leftLines, leftCol, boxRows);
        var right = WrapLines(rightLines, rightCol, boxRows);
        // Wrapped without a limit so the tail below counts wrapped rows, not source lines.
        var logAll = WrapLines(logLines, width - 2, 0);

        var rows = new string[height];
        rows[0] = "┌" + Decorate("服务器信息", leftCol) + "┬" + Decorate("访问统计", rightCol) + "┐";
        for (var i = 0; i < boxRows; i++)
            rows[1 + i] = "│" + Pad(At(left, i), leftCol) + "│" + Pad(At(right, i), rightCol) + "│";
        // The hint is part of the header title, so Decorate cuts a long hint instead of letting it
        // wrap.
        rows[1 + boxRows] = "├" + Decorate("运行日志 · " + (hint ?? string.Empty), width - 2) + "┤";
        // 日志项在下：固定取最新的 logRows 行——行数不足补空行，超出取尾部
        var logTop = 2 + boxRows;
        var start = Math.Max(0, logAll.Count - logRows);
        for (var i = 0; i < logRows; i++)
            rows[logTop + i] = "│" + Pad(At(logAll, start + i), width - 2) + "│";
        rows[logTop + logRows] = "├" + new string('─', width - 2) + "┤";
        rows[logTop + logRows + 1] = "│" + Pad("＞ " + (input ?? string.Empty), width - 2) + "│";
        rows[logTop + logRows + 2] = "└" + new string('─', width - 2) + "┘";

        for (var i = 0; i < rows.Length; i++) rows[i] = Pad(rows[i] ?? string.Empty, width);   // 恰为 width 列，逐行覆盖即可擦净
        return rows;
    }

    /// <summary>光标屏行号（0-based）：底部输入框内文字行。</summary>
    public static int InputRowIndex(int height) => Math.Max(0, height - 2);

    /// <summary>显示列数：CJK/全角字符 2 列。</summary>
    public static int DisplayWidth(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var n = 0;
        foreach (var ch in text) n += IsWide(ch) ? 2 : 1;
        return n;
    }

    /// <summary>截断到指定显示列数（按字符，放不下的字符整体舍去）。</summary>
    public static string Truncate(string? text, int width)
    {
        if (string.IsNullOrEmpty(text) || width <= 0) return string.Empty;
        var sb = new StringBuilder(text.Length);
        var used = 0;
        foreach (var ch in text)
        {
            var w = IsWide(ch) ? 2 : 1;
            // A character that would cross the limit ends the scan: Truncate("ab中", 3) gives "ab",
            // and Pad then adds one space to reach 3 columns.
            if (used + w > width) break;
            sb.Append(ch);
            used += w;
        }
        return sb.ToString();
    }

    /// <summary>截断后用空格补齐到精确显示宽度。</summary>
    public static string Pad(string? text, int width)
    {
        var t = Truncate(text, width);
        var gap = width - DisplayWidth(t);
        return gap <= 0 ? t : t + new string(' ', gap);
    }

    /// <summary>
    /// 把逻辑行折成不超过显示宽度的行。优先在空格/顿号/逗号等标点后断开，
    /// 没有可断标点时才硬断到满列。maxLines ≤ 0 表示不限；超出时取尾部（日志是「最新在下」）。
    /// </summary>
    public static List<string> WrapLines(IList<string>? lines, int width, int maxLines)
    {
        var result = new List<string>();
        if (lines is null || width <= 0) return result;
        foreach (var raw in lines)
        {
            var line = raw ?? string.Empty;
            if (line.Length == 0) { result.Add(string.Empty); continue; }
            var cur = new StringBuilder();
            var curW = 0;
            foreach (var ch in line)
            {
                var cw = IsWide(ch) ? 2 : 1;
                // On overflow, the row breaks after the last break character within the buffer's
                // final max(8, width/3) characters, or else at full width, and the carried tail
                // starts the next row. Example at width 10: "alpha beta gamma" overflows at the
                // space after "beta" and yields "alpha" and "beta gamma". The cur.Length > 0 guard
                // lets a character wider than width stand alone.
                if (curW + cw > width && cur.Length > 0)
                {
                    var brk = cur.Length;                              // 没找到标点就行内满列硬断
                    var floor = Math.Max(0, cur.Length - Math.Max(8, width / 3));
                    for (var i = cur.Length - 1; i >= floor; i--)
                        if (IsBreakChar(cur[i])) { brk = i + 1; break; }
                    var head = cur.ToString(0, brk).TrimEnd();
                    var tail = cur.ToString(brk, cur.Length - brk);
                    result.Add(head);
                    cur.Length = 0;
                    cur.Append(tail);
                    curW = DisplayWidth(tail);
                }
                cur.Append(ch);
                curW += cw;
            }
            if (cur.Length > 0) result.Add(cur.ToString());
        }
        // maxLines counts wrapped rows; dropping from the front keeps each panel's last rows.
        if (maxLines > 0 && result.Count > maxLines) result.RemoveRange(0, result.Count - maxLines);
        return result;
    }

    /// <summary>可断点：空格/顿号/逗号/分号/竖线/斜杠，及全角逗号、分号、冒号。</summary>
    private static bool IsBreakChar(char ch) =>
        ch == ' ' || ch == '，' || ch == ',' || ch == '、' || ch == '；' || ch == ';' || ch == '|' || ch == '/' || ch == '：';

    private static string Decorate(string title, int width)
    {
        var s = "─ " + (title ?? string.Empty) + " ";
        return DisplayWidth(s) >= width ? Pad(s, width) : s + new string('─', width - DisplayWidth(s));
    }

    private static string At(IList<string>? lines, int index) =>
        lines is not null && index >= 0 && index < lines.Count ? (lines[index] ?? string.Empty) : string.Empty;

    // 宽字符：CJK/假名/韩文/全角标点/全角符号按 2 列。
    // 全角圆括号：非 Windows 终端按 2 列计，Windows 控制台常按 1 列渲染，故仅非 Windows 计宽。
    private static readonly bool ParenWide = !OperatingSystem.IsWindows();

    private static bool IsWide(char ch) =>
        (ch is '（' or '）') ? ParenWide :
        ch is >= '\u1100' and <= '\u115F' or      // 韩文字母
              >= '\u2E80' and <= '\uA4CF' or      // 部首、假名、CJK 统一汉字等
              >= '\uAC00' and <= '\uD7A3' or      // 韩文音节
              >= '\uF900' and <= '\uFAFF' or      // 兼容汉字
              >= '\uFE30' and <= '\uFE6F' or      // CJK 兼容形式 + 小型变体
              >= '\uFF00' and <= '\uFF60' or      // 全角 ASCII / 标点
              >= '\uFFE0' and <= '\uFFE6';        // 全角符号
}
