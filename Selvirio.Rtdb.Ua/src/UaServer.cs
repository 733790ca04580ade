/*
 * Runs a minimal OPC UA binary server: a TCP listener accepts clients, wraps each in a
 * UaConnection, and tracks it in a locked list until the connection removes itself or Dispose
 * closes it. The constructor decides security mode from the options. In secure mode it loads the
 * server certificate and the trusted-client SHA-1 thumbprints; when only X509Auth is set, it loads
 * just the thumbprints. Call Start after construction to begin accepting. GetClients and Dispose
 * both copy the connection list under the lock and then work on that copy.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selvirio.Rtdb.Core;

namespace Selvirio.Rtdb.Ua;

/// <summary>最小 OPC UA 服务端（opc.tcp 二进制），暴露 Source；
/// 可选加载服务器证书与可信客户端证书指纹。</summary>
public sealed class UaServer : IDisposable
{
    private readonly IUaSource _source;
    private readonly UaServerOptions _options;
    private readonly Action<string> _log;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guarded by _connLock: the accept loop adds to it, and RemoveConnection removes from it.
    /// </summary>
    private readonly List<UaConnection> _connections = new();
    private readonly object _connLock = new();
    /// <summary>
    /// NextChannelId pre-increments, so the first channel id issued is 101.
    /// </summary>
    private uint _channelSeq = 100;

    public UaServer(IUaSource source, UaServerOptions options, Action<string>? log = null)
    {
        _source = source;
        _options = options;
        // A null log becomes a no-op delegate, so members can call _log without checking for null.
        _log = log ?? (_ => { });
        _listener = new TcpListener(IPAddress.Parse(options.Bind),
                                    options.Port);

        // Any Security value other than "None", compared case-insensitively, turns secure mode on;
        // for example "none" leaves it off.
        SecureEnabled = !string.Equals(options.Security, "None", StringComparison.OrdinalIgnoreCase);
        if (SecureEnabled)
        {
            ServerCertificate = LoadCertificate(options);
            TrustedThumbs = LoadTrustedThumbs(options.TrustDir, _log);
        }
        else if (options.X509Auth)
        {
            // Without secure mode there is no server certificate, but thumbprints are still loaded
            // when X509Auth is set.
            TrustedThumbs = LoadTrustedThumbs(options.TrustDir, _log);
        }
    }

    /// <summary>对称加密密钥长度：Basic256Sha256 规定 AES-256，即 32（Security 含 "asyncua" 时同为 32）。
    /// <see cref="EncryptionKeyLength"/> 由此得出。</summary>
    public static int EncryptionKeyLengthFor(string security)
        => security.Contains("asyncua", StringComparison.OrdinalIgnoreCase) ? UaSecurity.AsyncuaEncryptionKeyLength : UaSecurity.EncryptionKeyLength;

    public bool SecureEnabled { get; }
    public X509Certificate2? ServerCertificate { get; }
    public HashSet<string>? TrustedThumbs { get; private set; }
    public int EncryptionKeyLength => EncryptionKeyLengthFor(_options.Security);

    public string SecurityPolicyUri =>
        UaSecurity.Basic256Sha256Uri;

    /// <summary>服务器证书：CertPath 文件里带私钥（PFX，或同名 .key 的 PEM）。</summary>
    private static X509Certificate2 LoadCertificate(UaServerOptions options)
        => LoadCertificateFile(options.CertPath, options.CertPassword);

    /// <summary>证书加载：路径 + 口令。
    /// PFX 直读；PEM 支持同名 .key（CreateFromPem）或内联私钥（CreateFromPemFile）。</summary>
    public static X509Certificate2 LoadCertificateFile(string path, string? password)
    {
        // A blank or missing path fails with an RtdbException carrying code "driver_config".
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new RtdbException("driver_config",
                $"Ua__CertPath：服务器证书不存在：{path}");

        if (path.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".p12", StringComparison.OrdinalIgnoreCase))
        {
            // EphemeralKeySet keeps the private key in memory instead of persisting it to a key
            // store.
            return new X509Certificate2(File.ReadAllBytes(path), password, X509KeyStorageFlags.EphemeralKeySet);
        }

        // The key file name is the full certificate path plus ".key", so server.pem is paired with
        // server.pem.key.
        var keyPath = path + ".key";
        if (File.Exists(keyPath))
        {
            return X509Certificate2.CreateFromPem(File.ReadAllText(path), File.ReadAllText(keyPath));
        }

        // This last fallback requires the PEM file itself to hold the private key.
        var withKey = X509Certificate2.CreateFromPemFile(path);
        if (!withKey.HasPrivateKey)
            throw new RtdbException("driver_config",
                $"Ua__CertPath：PEM 证书不含私钥且无同名 .key 文件：{path}");
        return withKey;
    }

    /// <summary>可信证书指纹（Ua__TrustDir：目录下 .der/.crt/.pem，SHA-1 指纹集合）。
    /// 用于校验客户端发来的证书。</summary>
    internal static HashSet<string> LoadTrustedThumbs(string? trustDir, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(trustDir))
        {
            log?.Invoke("ua-security: 未配置信任目录（客户端证书不校验，仅记录）");
            // An empty trust directory yields null rather than an empty set, so TrustedThumbs is
            // null in that case.
            return null!;
        }
        if (!Directory.Exists(trustDir))
            throw new RtdbException("driver_config",
                $"Ua__TrustDir：信任目录不存在：{trustDir}");

        var set = new HashSet<string>();
        // The directory is scanned without recursion, and only .der, .crt and .pem files are read.
        foreach (var f in Directory.EnumerateFiles(trustDir))
        {
            if (!(f.EndsWith(".der", StringComparison.OrdinalIgnoreCase)
                  || f.EndsWith(".crt", StringComparison.OrdinalIgnoreCase)
                  || f.EndsWith(".pem", StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                using var c = new X509Certificate2(f);
                // Each thumbprint is the uppercase hex of a SHA-1 hash over the DER bytes, so any
                // lookup must use the same format.
                set.Add(Convert.ToHexString(SHA1.HashData(c.RawData)));
            }
            catch (Exception e)
            {
                log?.Invoke($"ua-security: 信任证书跳过 {Path.GetFileName(f)}：{e.GetType().Name}");
            }
        }
        log?.Invoke($"ua-security: 信任指纹 {set.Count} 个（{trustDir}）");
        return set;
    }

    /// <summary>
    /// The URL uses the configured Hostname and Port, not the bound port; ListenPort reports the
    /// actual port, for example when Port is 0.
    /// </summary>
    public string EndpointUrl => $"opc.tcp://{_options.Hostname}:{_options.Port}";

    public int ListenPort => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        // The accept loop is not awaited and runs until cancellation or a listener failure.
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Any accept exception ends the loop, including cancellation and the listener being
            // stopped.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) { break; }

            var conn = new UaConnection(this, client);
            // The connection is registered before Run, so snapshots can see it from the start.
            lock (_connLock) _connections.Add(conn);
            conn.Run();
        }
    }

    internal IUaSource Source => _source;
    internal UaServerOptions Options => _options;
    internal Action<string> Log => _log;

    internal uint NextChannelId() => ++_channelSeq;

    internal void RemoveConnection(UaConnection conn)
    {
        lock (_connLock) _connections.Remove(conn);
    }

    public void Dispose()
    {
        // Cancelling first makes the accept loop exit when Stop interrupts its pending accept.
        _cts.Cancel();
        try { _listener.Stop(); } catch (Exception) { }
        UaConnection[] snapshot;
        lock (_connLock) snapshot = _connections.ToArray();
        // The connections are disposed from a copy, outside the lock.
        foreach (var c in snapshot) c.Dispose();
    }

    /// <summary>Web UI 快照：活跃 OPC UA 客户端连接，及其会话、订阅与监控项。</summary>
    public IReadOnlyList<UaClientInfo> GetClients()
    {
        UaConnection[] snapshot;
        lock (_connLock) snapshot = _connections.ToArray();
        var list = new UaClientInfo[snapshot.Length];
        for (int k = 0; k < snapshot.Length; k++)
        {
            var info = snapshot[k].ClientInfo();
            // The tuple from ClientInfo maps by position onto the record's seven fields.
            list[k] = new UaClientInfo(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5, info.Item6, info.Item7);
        }
        return list;
    }

    /// <summary>Web UI 快照：监控项（已订阅标签的当前读数）。</summary>
    public sealed record UaMonitoredItemSnap(string Tag, double Interval, uint ClientHandle, string Value, string Quality, string Ts);

    /// <summary>Web UI 快照：订阅（Id、发布间隔及其监控项）。</summary>
    public sealed record UaSubscriptionSnap(uint Id, double Interval, IReadOnlyList<UaMonitoredItemSnap> Items);

    /// <summary>Web UI 快照：单个 OPC UA 客户端连接（会话、激活状态、订阅与监控项）。</summary>
    public sealed record UaClientInfo(
        string Remote,
        string SessionId,
        bool Activated,
        int Subscriptions,
        int MonitoredItems,
        DateTime? LastActivityUtc,
        IReadOnlyList<UaSubscriptionSnap> Subs);
}
