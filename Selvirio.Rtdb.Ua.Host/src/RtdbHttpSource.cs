/*
 * Serves OPC UA tag listing, reads, writes and history by combining a remote RTDB reached over
 * HTTP with in-process simulated tags. RTDB tags come from a directory snapshot that RefreshTags
 * replaces whole: at start, on a timer and on demand. Reads, writes and history calls for RTDB
 * tags are synchronous HTTP requests, and their failures are logged or reported rather than
 * thrown. Simulated tags live in _sims, keyed by device.measurement. A one-second timer calls
 * SimTick, which advances each SimState under its own lock and appends to its rolling history.
 * Every public entry checks _sims first, so a simulated id always shadows the HTTP path. The
 * _simulate switch both gates walk-tag advancement and overlays a random walk on numeric RTDB
 * reads.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Selvirio.Rtdb.Ua;

namespace Selvirio.Rtdb.Ua.Host;

/// <summary>
/// RTDB HTTP 数据源，叠加模拟位号：
/// - Walk 数值随机游走（游走在 [Min,Max] 上，仅模拟主开关打开时推进）；Float/Double 每秒 +0.5（从区间中点起）；
/// - Time 时间只读（返回最近一次推进的时刻）；String 字符串只读（"sim-N"，N 每秒 +1）；
/// - Bool/整数（SByte~UInt64）每秒 +1（从区间中点起）；
/// - Perf 每秒采样（cpu/内存/磁盘/网络 6 个内置，只读）。
/// 写入：非只读类型按声明类型转换写入（与 RTDB 同类型校验契约）；Time/String/Perf 只读。
/// </summary>
public sealed class RtdbHttpSource : IUaSource, IUaHistorySource, IUaHistoryUpdate, IDisposable
{
    /// <summary>
    /// Epoch for the microsecond timestamps used on the wire and in history. A DateTime becomes (t
    /// - epoch).Ticks / 10, and converts back via AddTicks(us * 10), since one tick is 100 ns.
    /// </summary>
    private static readonly DateTime UnixEpochUtc = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>滚动历史容量：超出丢最旧，防内存无界。1 天 × 1Hz。</summary>
    private const int SimHistoryCap = 86_400;

    /// <summary>
    /// 模拟类型种类。Time/String/Perf 只读，其余可写；
    /// 推进规则：Walk 在 [Min,Max] 内游走 / Time 刷新时刻 / Bool·整数·String 计数每秒 +1 / Float·Double 每秒 +0.5 /
    /// Perf 每秒采样——除 Walk 外不做 clamp 限制。
    /// </summary>
    private enum SimKind
    {
        /// <summary>数值随机游走（Min/Max 可定义）——按声明类型写入。</summary>
        Walk,
        /// <summary>时间（只读，返回当前时刻）。</summary>
        Time,
        /// <summary>
        /// Bool and the integer kinds share the default Tick branch. They start at the range
        /// midpoint (50 for the built-in 0..100 range) and gain 1 per second with no clamp.
        /// ConvertValue decides how the stored double is shown for each kind.
        /// </summary>
        Bool, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64,
        /// <summary>单精度浮点数（每秒 +0.5，值从区间中点开始）。</summary>
        Float,
        /// <summary>双精度浮点数（每秒 +0.5，值从区间中点开始）。</summary>
        Double,
        /// <summary>字符串（只读，值为 "sim-N"，N 为每秒 +1 的计数）。</summary>
        String,
        /// <summary>性能监控（cpu/内存/磁盘/网络 6 项内置）——每秒采样，只读。</summary>
        Perf,
    }

    /// <summary>只读类型：自动推进，不可写。</summary>
    private static bool SimReadOnly(SimKind k) => k is SimKind.Time or SimKind.String or SimKind.Perf;

    /// <summary>类型键（目录表列用）。</summary>
    private static string SimTypeName(SimKind k) => k switch
    {
        SimKind.Bool => "Boolean",   SimKind.SByte => "SByte",  SimKind.Byte => "Byte",
        SimKind.Int16 => "Int16",    SimKind.UInt16 => "UInt16", SimKind.Int32 => "Int32",
        SimKind.UInt32 => "UInt32",  SimKind.Int64 => "Int64",  SimKind.UInt64 => "UInt64",
        SimKind.Float => "Float",    SimKind.Double => "Double", SimKind.String => "String",
        SimKind.Time => "DateTime",  _ => "Double",
    };

    /// <summary>模拟类型的 .NET 底层类型（写入入口转换用）。</summary>
    private static Type SimUnderlying(SimKind k) => k switch
    {
        SimKind.SByte => typeof(sbyte),   SimKind.Byte => typeof(byte),
        SimKind.Int16 => typeof(short),   SimKind.UInt16 => typeof(ushort),
        SimKind.Int32 => typeof(int),     SimKind.UInt32 => typeof(uint),
        SimKind.Int64 => typeof(long),    SimKind.UInt64 => typeof(ulong),
        SimKind.Float => typeof(float),   SimKind.Double => typeof(double),
        _ => typeof(double),
    };

    /// <summary>添加模拟位号（数值随机游走）。</summary>
    /// <returns>当且仅当添加成功；false 时 <paramref name="message"/> 为原因。</returns>
    public bool TryAddSimTag(string itemId, double min, double max, out string? message)
    {
        // Only the first dot splits the id, so a.b.c is accepted as device a and measurement b.c.
        // A dot at either end is rejected because one half would be empty.
        int dot = itemId.IndexOf('.');
        if (dot <= 0 || dot == itemId.Length - 1)
        {
            message = "位号须为 device.measurement 形式（如 tag add sim.ramp 0 100）。";
            return false;
        }
        // !(min < max) already rejects NaN and equal bounds. The infinity checks keep the midpoint
        // start value and the walk step, a tenth of Max - Min, finite.
        if (!(min < max) || double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max))
        {
            message = "游走区间须为 min < max（如 tag add sim.ramp 0 100）。";
            return false;
        }
        // Compares against the RTDB directory snapshot held in _tags. It joins device and
        // measurement back into the same device.measurement form used as the _sims key.
        foreach (var t in _tags)
        {
            if (string.Equals(t.Device + "." + t.Measurement, itemId, StringComparison.Ordinal))
            {
                message = $"RTDB 已有位号 {itemId}（模拟位号不与其重名）。";
                return false;
            }
        }
        // TryAdd makes the duplicate check and the insert one atomic step. The new state is a Walk
        // tag starting at the midpoint, e.g. min 0 and max 100 start at 50.
        if (!_sims.TryAdd(itemId, new SimState(min, max)))
        {
            message = $"模拟位号已存在：{itemId}。";
            return false;
        }
        message = null;
        return true;
    }

    /// <summary>删除模拟位号。</summary>
    /// <returns>当且仅当删除成功；false 时 <paramref name="message"/> 为原因。</returns>
    public bool TryRemoveSimTag(string itemId, out string? message)
    {
        // 内置：`sim.<类型>` 与 `perf.<指标>` 固化，删除即拒。
        if (BuiltInSimIds.Contains(itemId))
        {
            message = $"内置位号不可删除（类型/性能位号固化）：{itemId}。";
            return false;
        }
        // Non-built-in ids are removed atomically. Later reads and writes for that id then fall
        // through to the RTDB over HTTP.
        if (_sims.TryRemove(itemId, out _)) { message = null; return true; }
        message = $"无模拟位号 {itemId}（tag add <位号> 添加，tags 列模拟标记）。";
        return false;
    }

    /// <summary>列出全部模拟位号。</summary>
    public IReadOnlyList<SimTagRef> ListSimTags()
    {
        // Includes the built-in sim.* and perf.* entries, which report the 0..100 range they were
        // created with; only Walk tags actually use that range.
        var list = new List<SimTagRef>(_sims.Count);
        foreach (var (id, s) in _sims)
        {
            var (dev, m) = SplitItem(id);
            list.Add(new SimTagRef(dev, m, s.Min, s.Max));
        }
        return list;
    }

    /// <summary>模拟位号数量（不含内置类型/性能位号）。</summary>
    public int SimTagCount => _sims.Count(kv => !BuiltInSimIds.Contains(kv.Key));

    /// <summary>
    /// Splits at the first dot. An id with no dot, or with a leading dot, becomes the whole id as
    /// device with an empty measurement.
    /// </summary>
    private static (string Device, string Measurement) SplitItem(string itemId)
    {
        int dot = itemId.IndexOf('.');
        return dot > 0
            ? (itemId[..dot], itemId[(dot + 1)..])
            : (itemId, string.Empty);
    }

    /// <summary>每秒推进：所有类型统一调 <c>Tick</c>（按种类分派）；游走位号仅在模拟主开关打开时推进，Perf 先写入本秒采样值。</summary>
    private void SimTick()
    {
        // Returns at once when no simulated tag exists. Otherwise one performance reading is taken
        // per tick and shared by all six perf tags.
        if (_sims.IsEmpty) return;
        var r = PerfSampler.Instance.Next();
        foreach (var kv in _sims)
        {
            var s = kv.Value;
            // Walk tags freeze while the simulate switch is off, keeping their last value and
            // history. All other kinds keep advancing.
            if (s.Kind == SimKind.Walk && !_simulate) continue;
            // Locking the state itself makes Value, Utc and Hist change together. It matches the
            // locks taken by ReadTag, ReadRaw and TryWrite.
            lock (s)
            {
                // Finds this tag's selector in BuiltinPerf by id and stores the sampled figure
                // before Tick. That way the appended history point carries this second's reading.
                if (s.Kind == SimKind.Perf) foreach (var (id, select) in BuiltinPerf) if (id == kv.Key) { s.Value = select(r); break; }
                s.Tick();
            }
        }
    }

    /// <summary>内建类型清单：sim.bool ~ sim.time。</summary>
    private static readonly (string Id, SimKind Kind)[] BuiltinTypes =
    {
        ("bool", SimKind.Bool), ("sbyte", SimKind.SByte), ("byte", SimKind.Byte),
        ("int16", SimKind.Int16), ("uint16", SimKind.UInt16), ("int32", SimKind.Int32),
        ("uint32", SimKind.UInt32), ("int64", SimKind.Int64), ("uint64", SimKind.UInt64),
        ("float", SimKind.Float), ("double", SimKind.Double), ("string", SimKind.String),
        ("time", SimKind.Time),
    };

    /// <summary>性能监控内置：perf.* 6 项（cpu/内存 %，磁盘/网络 KB/s，只读，每秒采样）。</summary>
    private static readonly (string Id, Func<PerfSampler.Reading, double> Select)[] BuiltinPerf =
    {
        ("perf.cpu.percent", static r => r.CpuPercent),
        ("perf.memory.percent", static r => r.MemoryPercent),
        ("perf.disk.read.kbps", static r => r.DiskReadKBs),
        ("perf.disk.write.kbps", static r => r.DiskWriteKBs),
        ("perf.net.recv.kbps", static r => r.NetRecvKBs),
        ("perf.net.send.kbps", static r => r.NetSendKBs),
    };

    /// <summary>内置位号 id 集：sim.bool ~ sim.time + perf.*（固化，删除即拒）。</summary>
    private static readonly HashSet<string> BuiltInSimIds = new(
        BuiltinTypes.Select(t => "sim." + t.Id).Concat(BuiltinPerf.Select(p => p.Id)), StringComparer.Ordinal);

    /// <summary>模拟位号描述（device.measurement + 游走区间）。</summary>
    public sealed record SimTagRef(string Device, string Measurement, double Min, double Max);

    /// <summary>
    /// Per-tag simulation state. Value is always stored as a double and only shaped into the
    /// declared type on read by ConvertValue. Hist holds (microseconds since epoch, value) pairs,
    /// oldest first. Outside the constructor, callers lock the instance before touching it.
    /// </summary>
    private sealed class SimState
    {
        public double Value; public readonly double Min, Max;
        public DateTime Utc;
        public readonly SimKind Kind;
        /// <summary>滚动细粒度历史（1s 采样点）：推进与写入时追加；容量 <see cref="SimHistoryCap"/>。</summary>
        public readonly Queue<(long Us, double Val)> Hist = new();
        /// <summary>
        /// Midpoint start: with min 0 and max 100 the first value is 50. One history point is
        /// written at creation time.
        /// </summary>
        public SimState(double min, double max, SimKind kind = SimKind.Walk)
        {
            Min = min;
            Max = max;
            Kind = kind;
            Value = min + (max - min) / 2;
            Utc = DateTime.UtcNow;
            AppendNow();
        }
        /// <summary>当前态追加到历史末端（供 Tick 推进与写入回填共用）。</summary>
        public void AppendNow()
        {
            // Converts Utc to microseconds and trims from the front. The queue therefore never
            // holds more than SimHistoryCap points and always drops the oldest first.
            Hist.Enqueue(((Utc - UnixEpochUtc).Ticks / 10, Value));
            while (Hist.Count > SimHistoryCap) Hist.Dequeue();
        }
        /// <summary>每秒推进：刷新时刻；游走类型走随机游走；Float/Double +0.5；Time/Perf 不改值；其余（含 String 计数）+1；最后追加历史。</summary>
        public void Tick()
        {
            Utc = DateTime.UtcNow;
            switch (Kind)
            {
                // Each step moves at most ±5% of the range. With Min 0, Max 100, Value 50 and a
                // random draw of 0.9, the step is 0.4·100·0.1 = 4, giving 54. A result past a
                // bound is clamped to it, which also pulls a written out-of-range value back
                // inside.
                case SimKind.Walk:
                    // 数值随机游走：限制在 [Min,Max]
                    double v = Value + (System.Random.Shared.NextDouble() - 0.5) * (Max - Min) * 0.1;
                    Value = v < Min ? Min : v > Max ? Max : v;
                    break;
                case SimKind.Float:
                case SimKind.Double:
                    // 浮点：每秒 +0.5（不套 clamp）
                    Value += 0.5;
                    break;
                case SimKind.Time:
                    break; // ConvertValue 把 Utc 映射成 DateTime；刷新时刻由上面做了
                case SimKind.Perf:
                    break; // 采样值由 SimTick 每秒写入
                default:
                    // Integer kinds, Bool and String share this counter, and ConvertValue then shapes
                    // it. For example, Value 51 reads as true for Bool, 51 for Int32 and sim-51
                    // for String.
                    Value++;
                    break; // 整数系列与 String 计数：每秒 +1（不套 clamp）
            }
            // Every tick, including Time and Perf, adds one history point, so an advancing tag
            // records about one point per second.
            AppendNow();
        }
        /// <summary>历史点投影成位号值（Time 投影 DateTime，其余按种类取整）。</summary>
        public object ConvertValue(double v, DateTime when) => Kind switch
        {
            SimKind.Time => when,
            SimKind.Bool => (long)v % 2 == 1,
            SimKind.SByte => (sbyte)v,
            SimKind.Byte => (byte)v,
            SimKind.Int16 => (short)v,
            SimKind.UInt16 => (ushort)v,
            SimKind.Int32 => (int)v,
            SimKind.UInt32 => (uint)v,
            SimKind.Int64 => (long)v,
            SimKind.UInt64 => v < 0 ? 0UL : (ulong)v,
            SimKind.Float => (float)v,
            SimKind.String => "sim-" + (long)v,
            _ => v,
        };
        /// <summary>当前值按种类转成位号值（Time 单独投影成 DateTime）。</summary>
        public object CurrentValue() => ConvertValue(Value, Utc);
    }

    /// <summary>
    /// RefreshTags replaces this array as a whole and never mutates it in place. It is volatile so
    /// readers on other threads see the newest snapshot, and each reader copies the reference once
    /// before use.
    /// </summary>
    private volatile UaTagRef[] _tags = Array.Empty<UaTagRef>();
    private readonly HttpClient _http;
    private volatile string _base;
    private readonly Action<string> _log;
    /// <summary>
    /// Directory refresh timer; null when periodic refresh is off (seconds ≤ 0).
    /// </summary>
    private Timer? _refresh;
    private int _refreshSeconds;
    /// <summary>
    /// Read by the timer thread in SimTick and by every HTTP read through Simulated; written by
    /// SetSimulate.
    /// </summary>
    private volatile bool _simulate;
    private readonly Timer _simTimer;
    /// <summary>
    /// Source of the overlay walk in Simulated; walk tags draw from Random.Shared instead.
    /// </summary>
    private readonly Random _rng = new();
    /// <summary>模拟位号集（键 = `device.measurement`，与 RTDB 位号无交集）。</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SimState> _sims = new();

    public RtdbHttpSource(string baseAddress, string key, int refreshSeconds = 60,
        Action<string>? log = null, bool simulate = false)
    {
        // Trailing slashes are stripped and each request adds exactly one before its path, so
        // paths such as v1/tags stay under the base path instead of replacing its last segment.
        _base = baseAddress.TrimEnd('/');
        _log = log ?? (_ => { });
        _simulate = simulate;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // An empty or null key sends no key header.
        if (!string.IsNullOrEmpty(key)) _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Selvirio-Key", key);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // The first directory load runs synchronously here. If the RTDB is unreachable it only
        // logs, and the tag list starts empty.
        RefreshTags();
        _refreshSeconds = refreshSeconds;
        // A non-positive interval leaves _refresh null.
        if (refreshSeconds > 0)
            _refresh = new Timer(_ => RefreshTags(), null,
                refreshSeconds * 1000, refreshSeconds * 1000);

        // 内建模拟类型：模拟开启时注入。
        if (simulate)
            foreach (var (id, kind) in BuiltinTypes)
                _sims["sim." + id] = new SimState(0, 100, kind);
        // 性能位号 perf.*：常驻注入。
        foreach (var (id, _) in BuiltinPerf)
            _sims[id] = new SimState(0, 100, SimKind.Perf);
        // The sim timer starts last, after _sims holds its built-ins, and first fires one second
        // after construction. Built-in sim.* types exist only if simulate was true at
        // construction; the six perf.* tags are always added.
        _simTimer = new Timer(_ => SimTick(), null, 1000, 1000);
    }

    /// <summary>当前生效的 RTDB HTTP 基址（绝对 URL）。</summary>
    public string RtdbAddress => _base + "/";

    /// <summary>立即强制刷新位号目录；返回刷新后的 RTDB 位号数。</summary>
    public int RefreshNow() { RefreshTags(); return _tags.Length; }

    /// <summary>运行期改写 RTDB 连接参数：baseAddress 非空时更换远端基址，key 非 null 时更换鉴权键（空串 = 清除鉴权），随后重刷位号目录。</summary>
    public void SetRtdb(string baseAddress, string key)
    {
        // A blank base address keeps the current one. HttpClient refuses a new BaseAddress once it
        // has sent a request, so every request is built on _base instead.
        if (!string.IsNullOrWhiteSpace(baseAddress)) _base = baseAddress.TrimEnd('/');
        // null leaves the key header untouched, an empty string removes it, and anything else
        // replaces it.
        if (key is not null)
        {
            _http.DefaultRequestHeaders.Remove("X-Selvirio-Key");
            if (key.Length > 0) _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Selvirio-Key", key);
        }
        // The refresh runs even when nothing changed, so calling this also reloads the directory.
        RefreshTags();
    }

    /// <summary>运行期改写周期刷新：按新值重建定时器（0 停用）。</summary>
    public void SetRefreshSeconds(int seconds)
    {
        // The old timer is disposed before the new one is made; 0 or a negative value leaves no
        // timer.
        _refreshSeconds = seconds;
        _refresh?.Dispose();
        _refresh = seconds > 0 ? new Timer(_ => RefreshTags(), null, seconds * 1000, seconds * 1000) : null;
    }

    public IReadOnlyList<UaTagRef> ListTags()
    {
        // 按声明类型发布（与 RTDB VT 枚举对位），BuildAddressSpace 直接解析
        // 模拟位号：目录合并
        var real = _tags;
        // Without simulated tags, the snapshot array is returned directly.
        if (_sims.IsEmpty) return real;
        var all = new List<UaTagRef>(real.Length + _sims.Count);
        all.AddRange(real);
        foreach (var (id, st) in _sims)
        {
            var (dev, m) = SplitItem(id);
            // Walk and Perf tags publish as Double through the default branch of SimTypeName.
            // Writability is the inverse of SimReadOnly.
            all.Add(new UaTagRef(dev, m, SimTypeName(st.Kind), !SimReadOnly(st.Kind)));
        }
        return all;
    }

    public UaTagValue? ReadTag(string device, string measurement)
    {
        // 模拟位号 → 自身状态，不走 HTTP
        if (_sims.TryGetValue(device + "." + measurement, out var sim))
        {
            // Simulated ids are answered from memory under the state lock. They carry the fixed
            // quality 192 and the time of the last tick or write.
            lock (sim) return new UaTagValue(sim.CurrentValue(), 192, sim.Utc);
        }
        try
        {
            using var resp = _http.GetAsync($"{_base}/tags/{Uri.EscapeDataString(device + "." + measurement)}")
                                  .GetAwaiter().GetResult();
            // 404 means an unknown tag and yields null; other non-success codes throw into the
            // catch below.
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            resp.EnsureSuccessStatusCode();
            var dto = resp.Content.ReadFromJsonAsync<TagDto>(Json).GetAwaiter().GetResult();
            // The timestamp is microseconds since epoch, and the value then passes through the
            // simulate overlay.
            return dto is null ? null : Simulated(new UaTagValue(
                Decode(dto.Value), dto.Quality, UnixEpochUtc.AddTicks(dto.TimeUs * 10)));
        }
        catch (Exception ex)
        {
            _log($"[WARNING] 读数失败（Bad 透传）：{ex.Message}");
            // Failures return a value with null content, quality 0 and the current time instead of
            // throwing.
            return new UaTagValue(null, 0, DateTime.UtcNow);
        }
    }

    // ---------------------------------------------------------------------
    // 模拟态（运行期开关）：打开时 RTDB 数值位号叠加随机游走，游走模拟位号开始推进
    public void SetSimulate(bool on) => _simulate = on;
    public bool Simulate => _simulate;

    /// <summary>数值真实值位号叠加随机游走（±4% 范围内）；非数值位号/模拟关闭 直透传。</summary>
    private UaTagValue Simulated(UaTagValue v)
    {
        // With simulate off, or with a null value, the input is returned unchanged.
        if (!_simulate || v is null) return v!;
        var d = v.Value switch
        {
            double dd => dd,
            long ll => ll,
            int ii => ii,
            _ => double.NaN,
        };
        // Only double, long and int values are perturbed; bools, strings and null pass through.
        if (double.IsNaN(d)) return v;
        var w = SimWalk(d, _rng.NextDouble());
        // Integer sources are rounded back to long, e.g. 100 with a draw of 0.75 becomes 102. The
        // timestamp is replaced by the current time.
        return new UaTagValue(v.Value is long or int ? (object)(long)Math.Round(w) : w,
            v.Quality, DateTime.UtcNow);
    }

    /// <summary>±4% 范围内随机游走（纯函数，测试用）：以 anchor 为中心、幅 = anchor×8% 的区间内取值。</summary>
    public static double SimWalk(double anchor, double rnd01) =>
        anchor * (1 + (rnd01 - 0.5) * 0.08);

    public bool TryWrite(string device, string measurement, object value, out string? message)
    {
        message = null;
        // Same device.measurement key form as used in _sims.
        string key = device + "." + measurement;
        if (_sims.TryGetValue(key, out var simState))
        {
            // 模拟位号写入：Bool/整数/Float/Double 按声明类型转换。Time/String/Perf 只读。
            if (SimReadOnly(simState.Kind))
            {
                message = simState.Kind switch
                {
                    SimKind.Time => $"模拟时间位号只读（每秒自动刷新）：{key}",
                    SimKind.Perf => $"性能位号只读（每秒自动刷新）：{key}",
                    _ => $"模拟字符串位号只读（每秒自动刷新）：{key}",
                };
                return false;
            }
            // The value is first turned into invariant text so every input type goes through one
            // parse path. For Byte, "300" overflows and "1.5" fails to parse, so both are rejected
            // as a type mismatch. Bool accepts true/false text.
            var strVal = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            double newV;
            // Walk tags accept any text that parses as a double with invariant culture, regardless
            // of range; the next Tick clamps it into [Min,Max].
            if (simState.Kind == SimKind.Walk)
            {
                // 游走位号只接收数值写入。
                if (!double.TryParse(strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out newV))
                {
                    message = $"模拟位号写入须为数值：{key}";
                    return false;
                }
            }
            else
            {
                // Bool/整数/浮点 → 按声明类型转换；Bool 走字面值解析（不能直接 Convert.ToDouble("true")）。
                try { newV = Convert.ToDouble(simState.Kind == SimKind.Bool
                    ? bool.Parse(strVal)
                    : Convert.ChangeType(strVal, SimUnderlying(simState.Kind), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture); }
                catch (Exception) { message = $"写入值与 {SimTypeName(simState.Kind)} 类型不符：{key}"; return false; }
            }
            // Conversion happens before taking the lock. Under the lock, value, time and a new
            // history point are updated together, so readers never see a half-applied write.
            lock (simState)
            {
                simState.Value = newV;
                simState.Utc = DateTime.UtcNow;
                // 写入即刻入历史。
                simState.AppendNow();
            }
            return true;
        }
        // RTDB writes always send the value as a JSON string, so the RTDB side does the type
        // check.
        var reqBody = JsonSerializer.Serialize(new { value = Convert.ToString(value, CultureInfo.InvariantCulture) });
        try
        {
            using var resp = _http.PostAsync($"{_base}/tags/{Uri.EscapeDataString(device + "." + measurement)}",
                new StringContent(reqBody, System.Text.Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            // On refusal, the message carries the status code and the response body text.
            if (resp.IsSuccessStatusCode) return true;
            message = $"{resp.StatusCode} {resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()}";
            return false;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    public IReadOnlyList<UaTagValue> ReadRaw(string device, string measurement,
        long fromUs, long toUs, int maxValues)
    {
        // 模拟位号：从滚动历史应答。
        if (_sims.TryGetValue(device + "." + measurement, out var sim))
        {
            // History is read under the state lock so the timer cannot append while the queue is
            // being enumerated.
            lock (sim)
            {
                // 按区间过滤 → 投影为位号值 → 按 maxValues 截断（为 0 不限量）。
                var list = new List<UaTagValue>();
                foreach (var (us, val) in sim.Hist)
                {
                    // Both bounds are inclusive, and points come out oldest first.
                    if (us < fromUs || us > toUs) continue;
                    DateTime tm = UnixEpochUtc.AddTicks(us * 10);
                    // ConvertValue receives the point's own time, so Time tags replay their historical
                    // timestamps.
                    list.Add(new UaTagValue(sim.ConvertValue(val, tm), 192, tm));
                }
                // maxValues ≤ 0 means no limit. Otherwise the oldest matching points are kept,
                // e.g. 10 matches with maxValues 3 return the first three.
                int n = maxValues > 0 && list.Count > maxValues ? maxValues : list.Count;
                return list.GetRange(0, n).ToArray();
            }
        }
        // 位号名可含 '.'（device.measurement），由 EscapeDataString 转义
        var path = $"v1/series/{Uri.EscapeDataString(device + "." + measurement)}/range?from={fromUs.ToString(CultureInfo.InvariantCulture)}&to={toUs.ToString(CultureInfo.InvariantCulture)}";
        RangeDto? dto;
        try
        {
            using var resp = _http.GetAsync(_base + "/" + path).GetAwaiter().GetResult();
            // Non-success codes and communication errors both yield an empty result, which is
            // logged but not surfaced as a status.
            if (!resp.IsSuccessStatusCode)
            {
                _log($"[WARNING] ReadRaw 非 2xx（回空集）：{resp.StatusCode}");
                return Array.Empty<UaTagValue>();
            }
            dto = resp.Content.ReadFromJsonAsync<RangeDto>(Json).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _log($"[WARNING] ReadRaw 通信失败（回空集）：{ex.Message}");
            return Array.Empty<UaTagValue>();
        }
        // A missing points list is treated as empty. Truncation follows the same rule as for
        // simulated tags, keeping the first points in response order.
        var points = dto?.Points ?? new List<PointDto>();
        int take = maxValues > 0 && points.Count > maxValues ? maxValues : points.Count;
        var data = new UaTagValue[take];
        for (int i = 0; i < take; i++)
            data[i] = new UaTagValue(Decode(points[i].Value), points[i].Status,
                UnixEpochUtc.AddTicks(points[i].TimeUs * 10));
        return data;
    }

    /// <summary>历史写（OPC UA Part 11 <c>HistoryUpdate</c>）：把待更新点按位号批量写入 RTDB <c>POST /v1/write</c>（sync = true），
    /// 并返回本批整体状态；404 → <c>BadNodeIdUnknown</c>，其余失败 → <c>BadHistoryOperationInvalid</c>。</summary>
    /// <returns>本批整体状态；<c>null</c> = 整批成功。</returns>
    public UaStatus? UpdateHistory(string device, string measurement, IReadOnlyList<UaTagValue> points)
    {
        // Each point repeats device and measurement, and carries its time as microseconds since
        // epoch, its quality as status and its raw value.
        var pts = new List<object>(points.Count);
        foreach (var v in points) pts.Add(new
        {
            device,
            measurement,
            timeUs = (v.SourceUtc.ToUniversalTime() - UnixEpochUtc).Ticks / 10,
            status = v.Quality, value = v.Value,
        });
        // The whole batch goes in one request with sync set to true, so the status applies to all
        // points together.
        var body = JsonSerializer.Serialize(new { sync = true, points = pts }, Json);
        try
        {
            using var resp = _http.PostAsync(_base + "/v1/write", new StringContent(body, System.Text.Encoding.UTF8,
                "application/json")).GetAwaiter().GetResult();
            if (resp.IsSuccessStatusCode) return null;
            if (resp.StatusCode == HttpStatusCode.NotFound) return UaStatus.BadNodeIdUnknown;
            _log($"[WARNING] HistoryUpdate 被拒：{resp.StatusCode} {resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()}");
            return UaStatus.BadHistoryOperationInvalid;
        }
        catch (Exception ex)
        {
            _log($"[WARNING] HistoryUpdate 通信失败：{ex.Message}");
            return UaStatus.BadHistoryOperationInvalid;
        }
    }

    /// <summary>
    /// Stops both timers first, then releases the HttpClient.
    /// </summary>
    public void Dispose()
    {
        _refresh?.Dispose();
        _simTimer?.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Builds a new directory from GET v1/tags and swaps it in only if the whole request and parse
    /// succeed.
    /// </summary>
    private void RefreshTags()
    {
        try
        {
            using var resp = _http.GetAsync(_base + "/v1/tags").GetAwaiter().GetResult();
            resp.EnsureSuccessStatusCode();
            var dto = resp.Content.ReadFromJsonAsync<TagsDto>(Json).GetAwaiter().GetResult();
            var tags = new List<UaTagRef>();
            foreach (var t in dto?.Tags ?? new List<TagDto>())
            {
                int dot = t.ItemId.IndexOf('.');
                // Ids without a usable dot are dropped. Every RTDB tag is published writable,
                // typed from its current value by DataTypeOf.
                if (dot > 0 && dot != t.ItemId.Length - 1)
                    tags.Add(new UaTagRef(t.ItemId[..dot], t.ItemId[(dot + 1)..], DataTypeOf(t.Value), true));
            }
            _tags = tags.ToArray();   // 原子替换（热刷新竞态保护）
        }
        catch (Exception ex)
        {
            // On failure the previous snapshot stays in use, and its size is logged.
            _log($"[WARNING] 位号目录刷新失败（保留旧表 {_tags.Length} 位）：{ex.Message}");
        }
    }

    /// <summary>
    /// Integral numbers become long and others double, e.g. 42 gives 42L and 42.5 gives 42.5. null,
    /// arrays and objects decode to null.
    /// </summary>
    private static object? Decode(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.TryGetInt64(out var l) ? (object)l : v.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => v.GetString(),
        _ => null,
    };

    /// <summary>JSON 数值可取整数则发布 Int64（保精度），否则发布 Double。</summary>
    private static string DataTypeOf(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.TryGetInt64(out _) ? "Int64" : "Double",
        JsonValueKind.True or JsonValueKind.False => "Boolean",
        JsonValueKind.String => "String",
        _ => "Double",
    };

    // RTDB REST 服务的线缆契约。
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The web defaults make property matching case-insensitive with camelCase names, so ItemId
    /// reads itemId and TimeUs reads timeUs.
    /// </summary>
    private sealed record TagsDto(List<TagDto> Tags);
    /// <summary>
    /// TimeUs is microseconds since epoch. Value keeps the raw JSON so Decode and DataTypeOf can
    /// inspect its kind.
    /// </summary>
    private sealed record TagDto(string ItemId, JsonElement Value, ushort Quality, long TimeUs);
    private sealed record RangeDto(List<PointDto> Points);
    private sealed record PointDto(long TimeUs, ushort Status, JsonElement Value);
}
