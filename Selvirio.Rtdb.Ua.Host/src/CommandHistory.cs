/*
 * Keeps the entered commands plus a browse cursor for Prev and Next to step through, where -1 is
 * the fresh-input position; every Add resets the cursor to -1 so browsing restarts from the newest
 * command.
 */
namespace Selvirio.Rtdb.Ua.Host;

/// <summary>控制台命令历史，上下键在历史间浏览。</summary>
public sealed class CommandHistory
{
    private readonly List<string> _items = new();
    private int _cursor = -1;   // -1 代表未在浏览（在新输入位置）
    public int Count => _items.Count;

    public void Add(string command)
    {
        var c = (command ?? "").Trim();
        _cursor = -1;
        if (c.Length == 0) return;
        // A command equal to the last stored one is not stored again, so entering the same command
        // three times keeps one entry.
        if (_items.Count > 0 && _items[^1] == c) return;
        _items.Add(c);
    }

    /// <summary>上箭头：向更早的命令浏览，返回应填入输入行的字符串。</summary>
    public string? Prev()
    {
        if (_items.Count == 0) return null;
        _cursor = _cursor < 0 ? _items.Count - 1 : Math.Max(0, _cursor - 1);
        return _items[_cursor];
    }

    /// <summary>下箭头：向更新的命令浏览；越过最新一条返回空串（交还输入行）。</summary>
    public string? Next()
    {
        if (_cursor < 0) return null;
        _cursor++;
        if (_cursor >= _items.Count) { _cursor = -1; return ""; }
        return _items[_cursor];
    }
}
