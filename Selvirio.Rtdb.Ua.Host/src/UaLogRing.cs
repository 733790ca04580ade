/*
 * Bounded, lock-guarded store of recent log lines, each tagged with a sequence number so pollers
 * can fetch only lines newer than a cursor they received earlier.
 */
namespace Selvirio.Rtdb.Ua.Host;

/// <summary>
/// 日志环形缓冲：持有 Ua.Host 控制台输出的最近 N 行，供嵌入式控制台滚动浏览与回看。
/// 线程安全：多个线程会并发写日志，读取端从同一把锁读取。
/// </summary>
public sealed class UaLogRing
{
    private long _seq;   // 单调递增的行号，靠序号识别「新行」

    public int Capacity { get; }
    private readonly object _sync = new();
    private readonly LinkedList<(long Seq, string Line)> _lines = new();

    public UaLogRing(int capacity = 2000) => Capacity = capacity;

    /// <summary>追加一行；返回该行的序号。</summary>
    public long Append(string line)
    {
        lock (_sync)
        {
            // Sequence numbers start at 1, so a cursor of 0 asks for every line still held.
            var seq = ++_seq;
            _lines.AddLast((seq, line));
            while (_lines.Count > Capacity) _lines.RemoveFirst();
            return seq;
        }
    }

    /// <summary>取最近 <paramref name="n"/> 行的快照（按时间正序）。</summary>
    public List<string> Recent(int n)
    {
        lock (_sync)
        {
            var all = _lines.Select(l => l.Line).ToList();
            return all.Count <= n ? all : all.GetRange(all.Count - n, n);
        }
    }

    /// <summary>当前游标（= 已写入的最大序号）。</summary>
    public long Cursor { get { lock (_sync) return _seq; } }

    /// <summary>序号大于 <paramref name="afterSeq"/> 的行（最多 n 行，按时间正序），并在 newCursor 返回所返回末行的游标。</summary>
    public List<string> After(long afterSeq, int n, out long newCursor)
    {
        lock (_sync)
        {
            var list = new List<string>();
            newCursor = Cursor;
            foreach (var (seq, line) in _lines)
            {
                if (seq <= afterSeq) continue;
                // With more than n newer lines only the oldest n are returned, and newCursor is
                // the sequence of the last of them (sequences are consecutive), so the next poll
                // starts with the rest.
                if (list.Count >= n) { newCursor = seq - 1; break; }
                list.Add(line);
            }
            return list;
        }
    }

    /// <summary>尾部取最近 <paramref name="n"/> 行快照（供不关心序号的调用方）。</summary>
    public List<string> Tail(int n)
    {
        lock (_sync) return _lines.TakeLast(Math.Max(0, n)).Select(t => t.Line).ToList();
    }
}
