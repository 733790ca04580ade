/*
 * Samples system load from /proc and turns cumulative counters into per-second rates by
 * differencing against the previous call. The shared Instance holds the previous CPU jiffies, disk
 * sectors, network bytes and sample time, and Next updates them under a lock so concurrent callers
 * get consistent deltas. The first call only records baselines, returning memory usage with every
 * rate at 0. Each static reader parses one /proc file, and an exception that escapes one ends that
 * sample early with its remaining fields left at 0.
 */
using Selvirio.Rtdb.Ua;

namespace Selvirio.Rtdb.Ua.Host;

/// <summary>运行级性能采样：Linux 读 /proc（cpu/mem/disk/net = 近似逐秒率）；
/// 无 /proc 或读取失败时该次采样各项保持 0。</summary>
internal sealed class PerfSampler
{
    private readonly object _sync = new object();
    public static readonly PerfSampler Instance = new PerfSampler();

    public struct Reading
    {
        public double CpuPercent, MemoryPercent, DiskReadKBs, DiskWriteKBs, NetRecvKBs, NetSendKBs;
    }

    private long _prevIdle, _prevTotal;                          // cpu 上一次采样（proc 原始 jiffy）
    private long _prevDiskR, _prevDiskW, _prevNetR, _prevNetS;    // 上次累计 → 算逐秒列
    private long _prevMs = 0;                                    // 上次采样时间（毫秒）

    public Reading Next()
    {
        lock (_sync)
        {
            Reading rd = default;
            long now = Environment.TickCount64;
            // A _prevMs of 0 means no sample has been taken yet, which gives dt = 0 and skips
            // every rate on the first call. TickCount64 counts milliseconds, so 1500 ms between
            // calls gives dt = 1.5.
            double dt = _prevMs == 0 ? 0 : (now - _prevMs) / 1000.0;

            try
            {
                // /proc/stat 第一行：'cpu user nice system idle iowait irq softirq steal guest guest_nice' jiffy
                long idle, total;
                if (ReadCpuStat(out idle, out total))
                {
                    // Busy share is the change in total minus the change in idle, divided by the
                    // change in total. With a previous total of 1000 and idle of 800, and now 1200
                    // and 950, that gives (200 - 150) / 200 = 25 percent; a total that did not
                    // grow skips the division.
                    if (dt > 0 && total > _prevTotal)
                    {
                        long d = total - _prevTotal - (idle - _prevIdle);
                        rd.CpuPercent = ClampPercent(100.0 * d / (total - _prevTotal));
                    }
                    _prevIdle = idle;
                    _prevTotal = total;
                }

                rd.MemoryPercent = ReadMemoryPercent();

                // /proc/diskstats：'<maj> <min> <name> <rd-ios> <rd-merges> <rd-sectors> <rd-ticks> <wr-ios> <wr-merges> <wr-sectors> ...'
                // 仅汇总「整盘」行（sd / vd / xvd / nvme / mmcblk）+ sector 计数（512B）→ 读/写逐秒 rate
                long r, w;
                if (ReadDiskSectors(out r, out w))
                {
                    // A counter below its baseline, such as after a reset or a disk disappearing,
                    // yields no rate for this sample but still becomes the new baseline.
                    if (dt > 0 && r >= _prevDiskR && w >= _prevDiskW)
                    {
                        // Sectors are 512 bytes, so 2048 sectors read over dt = 2 gives 2048 * 512
                        // / 1024 / 2 = 512 KB/s, rounded to one decimal.
                        rd.DiskReadKBs  = Math.Round((r - _prevDiskR) * 512.0 / 1024.0 / dt, 1);
                        rd.DiskWriteKBs = Math.Round((w - _prevDiskW) * 512.0 / 1024.0 / dt, 1);
                    }
                    _prevDiskR = r;
                    _prevDiskW = w;
                }

                // /proc/net/dev：'<iface>: <in-bytes> <in-packets> ... <out-bytes> <out-packets> ...'（Receive 8 列 + Transmit 8 列）
                // 聚合非 lo（回环）通道累计 bytes → 上下行逐秒
                long nr, ns;
                if (ReadNetBytes(out nr, out ns))
                {
                    if (dt > 0 && nr >= _prevNetR && ns >= _prevNetS)
                    {
                        // Network counters are already in bytes, so only the division by 1024 and
                        // by dt applies.
                        rd.NetRecvKBs = Math.Round((nr - _prevNetR) / 1024.0 / dt, 1);
                        rd.NetSendKBs = Math.Round((ns - _prevNetS) / 1024.0 / dt, 1);
                    }
                    _prevNetR = nr;
                    _prevNetS = ns;
                }
            }
            catch (Exception)
            {
                // 无 /proc / 读失败：该采样保持默认 0
            }

            // The sample time advances even when an exception cut the sample short, so dt always
            // measures from the previous call.
            _prevMs = now;

            return rd;
        }
    }

    private static double ClampPercent(double v)
    {
        if (v < 0) return 0;
        if (v > 100) return 100;
        return Math.Round(v, 1);
    }

    /// <summary>
    /// Matches whole-device names only, so partitions such as sda1 or nvme0n1p1 are excluded and
    /// their sectors are not counted again on top of their disk's.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WholeDisk =
        new System.Text.RegularExpressions.Regex(@"^(sd[a-z]+|vd[a-z]+|xvd[a-z]+|nvme\d+n\d+|mmcblk\d+)$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>cpu：/proc/stat 首行 'cpu user nice system idle iowait irq softirq steal guest guest_nice' 累计 jiffy。</summary>
    private static bool ReadCpuStat(out long idle, out long total)
    {
        idle = total = 0;

        // Only the first line is read, and a missing file throws, which Next catches.
        string? line = System.Linq.Enumerable.FirstOrDefault(System.IO.File.ReadLines("/proc/stat"));
        if (line == null) return false;
        string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A line with fewer than 5 fields, or whose first field is not the aggregate "cpu", counts
        // as unreadable.
        if (p.Length < 5 || p[0] != "cpu") return false;

        // 第 1 列 'cpu'；后续累计 jiffy（user nice system idle iowait irq softirq steal）= 前 8 列；
        // guest / guest_nice 不计入；idle 与 iowait 占「idle 侧」
        for (int i = 1; i < p.Length && i <= 8; i++)
        {
            if (long.TryParse(p[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long v))
            {
                total += v;
                // Fields 4 and 5 are idle and iowait, so both count as not busy. A field that
                // fails to parse is left out of both sums.
                if (i == 4 || i == 5) idle += v; // idle + iowait
            }
        }

        return total > 0;
    }

    /// <summary>mem：/proc/meminfo 'MemTotal / MemAvailable'（kB）。无 MemAvailable 时 fallback (MemFree+Buffers+Cached)。</summary>
    private static double ReadMemoryPercent()
    {
        // avail starts at -1 so that a missing MemAvailable line can be told apart from a reported
        // value of 0.
        long total = 0, avail = -1, mfree = 0, buf = 0, cache = 0;

        foreach (string l in System.IO.File.ReadLines("/proc/meminfo"))
        {
            if (l.StartsWith("MemTotal:", StringComparison.Ordinal)) total = ParseKb(l);
            else if (l.StartsWith("MemAvailable:", StringComparison.Ordinal)) avail = ParseKb(l);
            else if (l.StartsWith("MemFree:", StringComparison.Ordinal)) mfree = ParseKb(l);
            else if (l.StartsWith("Buffers:", StringComparison.Ordinal)) buf = ParseKb(l);
            else if (l.StartsWith("Cached:", StringComparison.Ordinal)) cache = ParseKb(l);
        }

        if (total <= 0) return 0;

        if (avail < 0) avail = mfree + buf + cache;

        // Used share is (total - available) / total, so 8000000 kB total with 2000000 available
        // gives 75 percent.
        return ClampPercent(100.0 * (total - avail) / total);
    }

    private static long ParseKb(string line)
    {
        // For a line like "MemTotal:  16384 kB" the second token, 16384, is the value, and a short
        // or unparseable line yields 0.
        string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 2) return 0;
        long v;
        return long.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
    }

    private static bool ReadDiskSectors(out long read, out long written)
    {
        read = written = 0;
        bool any = false;

        foreach (string l in System.IO.File.ReadLines("/proc/diskstats"))
        {
            string[] p = l.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            long rd, wr;
            // After the major number, minor number and name, index 5 is sectors read and index 9
            // is sectors written. Lines with fewer than 10 fields or a name that is not a whole
            // disk are ignored.
            if (p.Length >= 10 && WholeDisk.IsMatch(p[2]) &&
                long.TryParse(p[5], out rd) && long.TryParse(p[9], out wr))
            {
                read += rd;
                written += wr;
                any = true;
            }
        }

        // Returns false when no whole disk matched, so Next leaves both disk rates and both
        // baselines unchanged.
        return any;
    }

    private static bool ReadNetBytes(out long recv, out long sent)
    {
        recv = sent = 0;
        bool any = false;

        string[] lines;
        // Unlike the other readers, a failed read here returns false instead of throwing.
        try { lines = System.IO.File.ReadAllLines("/proc/net/dev"); }
        catch (Exception) { return false; }

        // The first two lines are column headers.
        foreach (string raw in System.Linq.Enumerable.Skip(lines, 2))
        {
            int c = raw.IndexOf(':');
            if (c <= 0) continue; // 无接口名的行跳过

            string iface = raw.Substring(0, c).Trim();
            if (iface == "lo") continue; // 跳过回环

            // Splitting only after the colon also handles names run together with the first
            // counter. Index 0 is received bytes and index 8 is transmitted bytes.
            string[] p = raw.Substring(c + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // 16 列 = Receive(8) + Transmit(8)；bytes 列 = p[0] / p[8]
            long r, s;
            if (p.Length >= 10 && long.TryParse(p[0], out r) && long.TryParse(p[8], out s))
            {
                recv += r;
                sent += s;
                any = true;
            }
        }

        return any;
    }
}
