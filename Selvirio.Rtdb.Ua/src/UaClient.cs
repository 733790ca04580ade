/*
 * Implements a blocking OPC UA binary client over one TCP connection. The constructor parses the
 * endpoint URL. Connect performs HEL/ACK and OpenSecureChannel, first fetching the server
 * certificate through a second client when security is on, and then starts a background receive
 * thread. From then on each Request call registers a RespWaiter under a fresh request id, sends,
 * and blocks until ReceiveLoop hands over the matching response or the timeout elapses. Publish
 * responses are pulled by one pump thread and routed into per-subscription queues. Session
 * services expect Connect, then CreateSession, then Activate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Selvirio.Rtdb.Ua;

/// <summary>OPC UA TCP 客户端。</summary>
/// <remarks>
/// 接收模型：登记 <c>_recvThread</c> 后，所有 Request/Publish 经 RequestId 归集——
/// 请求登记 <c>RespWaiter</c>，<c>ReceiveLoop</c> 按 RequestId 分发。未登记（_recvThread == null）时
/// 保持同步收包以兼容旧路径。
/// </remarks>
public sealed class UaClient : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _path;
    private TcpClient? _tcp;
    private UaChannel? _ch;
    /// <summary>
    /// Request id counter, advanced only through NextRid under _sendSync; the OPN in Connect sends
    /// the current value without advancing it.
    /// </summary>
    private uint _requestId;
    /// <summary>
    /// Upper bound each Request waits for its response before throwing; it does not apply to
    /// NextPublish, which takes its own timeout.
    /// </summary>
    public const int RequestTimeoutMs = 15000;
    /// <summary>
    /// Security token id returned by the OPN response and passed with every MSG send.
    /// </summary>
    private uint _tokenId;
    private readonly UaClientOptions _options;
    private X509Certificate2? _ownCert;
    /// <summary>
    /// Stays empty until a secure Connect sets it; ServerCertificateDer reports the empty case as
    /// null.
    /// </summary>
    private byte[] _serverCertDer = Array.Empty<byte>();
    /// <summary>
    /// Session nonces: the client nonce is what the CreateSession server signature must cover, and
    /// the server nonce and certificate are what Activate signs.
    /// </summary>
    private byte[] _sessionClientNonce = Array.Empty<byte>();
    private byte[] _sessionServerNonce = Array.Empty<byte>();
    private byte[] _sessionServerCertDer = Array.Empty<byte>();
    /// <summary>
    /// Non-null once Connect finishes; from then on Request uses the waiter path instead of reading
    /// the channel itself.
    /// </summary>
    private Thread? _recvThread;
    /// <summary>
    /// Request id to waiter; an entry leaves either when ReceiveLoop delivers to it or when
    /// Request's finally removes it after a timeout.
    /// </summary>
    private readonly ConcurrentDictionary<uint, RespWaiter> _waiters = new();
    private readonly object _sendSync = new();
    /// <summary>
    /// Written by the receive thread and read by caller threads, so it is volatile; once true it is
    /// never reset.
    /// </summary>
    private volatile bool _channelFaulted;
    private string _channelFaultReason = string.Empty;
    /// <summary>
    /// Waiter of the single Publish that NextPublish has in flight; it survives a timed-out
    /// NextPublish so the next call waits on the same request.
    /// </summary>
    private RespWaiter? _publishWaiter;
    private readonly object _publishSync = new();
    /// <summary>
    /// Per-subscription result queues; a null item tells the consumer that no more results will
    /// come.
    /// </summary>
    private readonly ConcurrentDictionary<uint, BlockingCollection<PublishResult?>> _subQueues = new();
    private Thread? _publishPump;
    /// <summary>未登记接收线程时，整笔 Request 的串行化。</summary>
    private readonly object _ioLock = new();

    /// <summary>
    /// Hand-off slot between ReceiveLoop and a waiting caller; Got set with Message still null
    /// means the channel closed before a response arrived.
    /// </summary>
    private sealed class RespWaiter
    {
        public UaReceived? Message;
        public readonly ManualResetEventSlim Got = new();
    }

    public UaClient(string url) : this(url, null) { }

    public UaClient(string url, UaClientOptions? options)
    {
        // Only the exact lowercase scheme prefix is stripped; any other string is parsed as
        // host[:port][/path] as it stands.
        var rest = url.StartsWith("opc.tcp://", StringComparison.Ordinal) ? url[10..] : url;
        var slash = rest.IndexOf('/');
        _path = slash < 0 ? "/" : rest[slash..];
        var hostPort = slash < 0 ? rest : rest[..slash];
        var colon = hostPort.LastIndexOf(':');
        _host = colon < 0 ? hostPort : hostPort[..colon];
        _port = colon < 0 ? 4840 : int.Parse(hostPort[(colon + 1)..]);
        _options = options ?? new UaClientOptions();
    }

    public NodeId SessionId { get; private set; }
    public NodeId AuthToken { get; private set; }

    /// <summary>建立 TCP + HEL/ACK + OPN 安全信道。<see cref="UaClientOptions.IsSecure"/> 时先经另一条 None 信道
    /// GetEndpoints 取服务器证书，再以 Basic256Sha256 OPN 建本信道并为后续 MSG 配置 Sign&amp;Encrypt TokenSecurity。</summary>
    public void Connect()
    {
        // A new TcpClient and channel are created on each call; HEL must be answered before
        // anything else is sent.
        _tcp = new TcpClient();
        _tcp.Connect(_host, _port);
        _ch = new UaChannel(_tcp, 4194304);
        _ch.SendHello($"opc.tcp://{_host}:{_port}{_path}");
        // This read is synchronous because the receive thread does not exist yet; an ERR or any
        // other reply type throws here.
        var ack = _ch.Receive();
        if (ack.Type != UaMsgType.Ack) throw new UaCodecException("期望 ACK，收到 " + ack.Type);

        var secure = _options.IsSecure;
        // The nonce is generated in both modes but only signed and fed into key derivation when
        // security is on.
        var clientNonce = new byte[UaSecurity.NonceLength];
        RandomNumberGenerator.Fill(clientNonce);
        if (secure)
        {
            // GetEndpoints 须在已开的信道里发：本连接尚未 OPN，故另开一条 None 信道发现
            List<UaStructs.UaEndpointDescription> endpoints;
            // The nested client is built without options, used only for GetEndpoints on its own
            // None channel, and disposed right after.
            using (var discovery = new UaClient($"opc.tcp://{_host}:{_port}{_path}")) { discovery.Connect(); endpoints = discovery.GetServerEndpoints(); }
            // Only the first endpoint whose policy URI matches and whose SecurityMode equals 3 is
            // used; if none matches, the connection is abandoned.
            var endpoint = endpoints.FirstOrDefault(e =>
                e.PolicyUri == UaSecurity.Basic256Sha256Uri && e.SecurityMode == 3);
            if (endpoint is null) throw new UaCodecException("服务器未暴露 Basic256Sha256/SignAndEncrypt 端点");
            _serverCertDer = endpoint.ServerCertificate;
            // NotBefore and NotAfter come back in local time, so both are converted to UTC before
            // the comparison with UtcNow.
            using (var sc = new X509Certificate2(_serverCertDer))
            {
                // 有效期校验：含 notBefore 与 UTC 化比较
                if (DateTime.UtcNow < sc.NotBefore.ToUniversalTime() || DateTime.UtcNow > sc.NotAfter.ToUniversalTime())
                    throw new UaCodecException($"服务器证书不在有效期内（{sc.NotBefore:u} ~ {sc.NotAfter:u}）");
            }
            // The trust check runs only when a trust directory is set, and is skipped when the
            // loader returns null; the thumbprint is uppercase hex of the SHA-1 over the
            // certificate DER.
            if (!string.IsNullOrWhiteSpace(_options.ServerTrustDir))
            {
                var trusted = UaServer.LoadTrustedThumbs(_options.ServerTrustDir, null);
                var thumb = Convert.ToHexString(SHA1.HashData(_serverCertDer));
                if (trusted is not null && !trusted.Contains(thumb))
                    throw new UaCodecException($"服务器证书不在信任目录（SHA1={thumb}）");
            }
            // The own certificate is loaded only in secure mode, so _ownCert stays null in None
            // mode, which CreateSession and Activate rely on.
            _ownCert = LoadOwnCertificate();
            _ch.IsServerChannel = false;
            _ch.OwnCertificate = _ownCert;
            _ch.PeerCertificate = new X509Certificate2(_serverCertDer);
            _ch.SecurePolicyActive = true;
        }

        // The header carries the default AuthToken because no session exists yet.
        var opn = new UaStructs.OpenSecureChannelRequest
        {
            Header = NewHeader(), RequestType = 1, SecurityMode = secure ? 3u : 1u, ClientNonce = clientNonce, RequestedLifetime = 3600000,
        };
        // In secure mode the client nonce is signed with the own certificate's key so the server
        // can check possession of it.
        if (secure) opn.ClientSignature = UaSecurity.RsaSha256Sign(_ownCert!, clientNonce);
        var ow = new UaWriter(); ow.TypeId(UaSv.OpenSecureChannelReq); opn.WriteBody(ow);
        uint opnRid = _requestId;
        // Token id 0 is sent because no token exists yet; a secure OPN also carries the own
        // certificate DER and the SHA-1 of the server certificate.
        _ch.Send(UaMsgType.Open, opnRid, ow.ToArray(), 0,
            secure ? UaSecurity.Basic256Sha256Uri : UaSv.PolicyNoneUri,
            secure ? _ownCert!.RawData : null,
            secure ? UaSecurity.Sha1(_serverCertDer) : null);

        // Response fields are consumed in wire order: type id, response header, protocol version,
        // channel id, token id, creation time, lifetime, and in secure mode the server nonce.
        var r = new UaReader(Expect(opnRid, UaMsgType.Open).Body);
        _ = NodeId.ReadFrom(r); _ = UaStructs.ReadResponseHeader(r);
        r.UInt32();           // serverProtocolVersion
        var chId = r.UInt32();
        var token = r.UInt32();
        _ = r.DateTime();
        var lifetime = r.UInt32();
        // In None mode the nonce and any trailing bytes are left unread.
        var serverNonce = secure ? (r.ByteString() ?? Array.Empty<byte>()) : Array.Empty<byte>();
        // The trailing signature block is read only if at least 8 bytes remain, enough for the two
        // length prefixes; a null or empty signature is not verified.
        if (secure && r.Remaining >= 8)
        {
            _ = r.String();
            var srvSig = r.ByteString();
            if (srvSig is { Length: > 0 })
            {
                if (!UaSecurity.RsaSha256Verify(_ch.PeerCertificate!, serverNonce, srvSig))
                    throw new UaCodecException("OPN 响应 ServerSignature 验签失败");
            }
        }
        // Channel and token ids are stored only after the response passed the checks above.
        _ch.ChannelId = chId;
        _tokenId = token;
        if (secure)
        {
            if (serverNonce.Length == 0) throw new UaCodecException("安全 OPN 缺 serverNonce");
            // Keys are derived from both nonces plus token id and lifetime; once registered, later
            // MSG traffic on the channel is signed and encrypted.
            var keys = UaSecurity.DeriveKeys(clientNonce, serverNonce, token, lifetime, _options.EncryptionKeyLength);
            _ch.RegisterToken(keys);
        }

        // 登记后台接收线程：后续 Request/Publish 改按 RequestId 归集
        _recvThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "ua-client-recv" };
        _recvThread.Start();
    }

    /// <summary>
    /// True only after Connect and until ReceiveLoop records a fault.
    /// </summary>
    public bool IsConnected => _ch is not null && !_channelFaulted;
    /// <summary>服务器证书 DER（未取得时为 null）。</summary>
    public byte[]? ServerCertificateDer => _serverCertDer.Length == 0 ? null : _serverCertDer;

    /// <summary>
    /// Runs until Receive throws, which is its only exit. Responses with no registered waiter, such
    /// as one arriving after its Request timed out, are dropped.
    /// </summary>
    private void ReceiveLoop()
    {
        try
        {
            while (true)
            {
                var m = _ch!.Receive();
                // TryRemove makes delivery happen at most once even if Request's finally removes
                // the same id concurrently.
                if (_waiters.TryRemove(m.RequestId, out var w))
                {
                    w.Message = m;
                    w.Got.Set();
                }
            }
        }
        catch (Exception ex)
        {
            // The fault flag and reason are recorded before waiters are woken, so a woken caller
            // can report why the channel closed.
            _channelFaulted = true;
            _channelFaultReason = $"{ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            // Every waiter registered at this moment is woken with Message still null, which
            // callers turn into a channel-closed exception instead of waiting out their timeout.
            foreach (var key in _waiters.Keys)
            {
                if (_waiters.TryRemove(key, out var w)) w.Got.Set();
            }
        }
    }

    /// <summary>
    /// The text includes the reason recorded by ReceiveLoop, which is empty if no fault was seen.
    /// </summary>
    private UaCodecException NewChannelClosed() => new("通道关闭：" + _channelFaultReason);

    /// <summary>GetEndpoints：发现服务器端点（含证书 DER）。需已建通道。</summary>
    public List<UaStructs.UaEndpointDescription> GetServerEndpoints()
    {
        // Body layout: header, endpoint URL, then two zero counts for the two trailing string
        // arrays.
        var w = new UaWriter(); w.TypeId(UaSv.GetEndpointsReq);
        NewHeader().Write(w);
        w.String($"opc.tcp://{_host}:{_port}{_path}"); w.Int32(0); w.Int32(0);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r); ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        // A negative count yields an empty list because the loop does not run.
        int n = r.Int32();
        var list = new List<UaStructs.UaEndpointDescription>();
        for (int i = 0; i < n; i++) list.Add(UaStructs.ReadEndpointDescription(r));
        return list;
    }

    /// <summary>CreateSession（命名会话）。</summary>
    public void CreateSession(string name = "selvirio-client")
    {
        var req = new UaStructs.CreateSessionRequest { Header = NewHeader(), SessionName = name, RequestedSessionTimeout = 120000 };
        // A fresh nonce per CreateSession call, kept separately from the OPN nonce.
        RandomNumberGenerator.Fill(req.ClientNonce = new byte[UaSecurity.NonceLength]);
        // Session 层 nonce 与 OPN 阶段的 nonce 分开保存
        _sessionClientNonce = req.ClientNonce;
        // In None mode _ownCert is null, so an empty certificate is sent.
        req.ClientCertificate = _ownCert?.RawData ?? Array.Empty<byte>();
        var w = new UaWriter(); w.TypeId(UaSv.CreateSessionReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r);
        // Reset before parsing, so a failed parse leaves SessionId at 0 while AuthToken keeps its
        // previous value.
        SessionId = NodeId.Num(0, 0);
        var sn = UaStructs.ReadCreateSessionResponse(r, out var sid, out var tok, out var serverCertDer, out var serverSig);
        // AuthToken goes into every later request header through NewHeader.
        SessionId = sid; AuthToken = tok;
        // ServerSignature = RSA-SHA256(服务器私钥, clientCert || clientNonce)
        _sessionServerNonce = sn;
        // The server signature is verified only in secure mode; in None mode it is ignored.
        if (_options.IsSecure)
        {
            // 服务端写空证书时回退 OPN 阶段的服务器证书
            _sessionServerCertDer = serverCertDer.Length == 0 ? _serverCertDer : serverCertDer;
            using var spc = new X509Certificate2(_sessionServerCertDer);
            // The signed data is the own certificate DER followed by the session client nonce, and
            // a missing signature counts as a failure.
            var toSignCreate = _ownCert!.RawData.Concat(_sessionClientNonce).ToArray();
            if (serverSig.Length == 0 || !UaSecurity.RsaSha256Verify(spc, toSignCreate, serverSig))
                throw new UaCodecException("CreateSessionResponse ServerSignature 验签失败（安全会话中止）");
        }
    }

    /// <summary>ActivateSession：Anonymous、UserName 明文凭据或用户证书。</summary>
    public void Activate()
    {
        // An empty Username leaves both credential fields null, which produces an anonymous
        // activation.
        var req = new UaStructs.ActivateSessionRequest
        {
            Header = NewHeader(),
            UserName = _options.Username.Length > 0 ? _options.Username : null,
            UserPassword = _options.Username.Length > 0 ? _options.Password : null,
        };
        // 安全模式下 ClientSignature = Sign(本端证书, serverCert‖serverNonce)
        if (_options.IsSecure && _ownCert is not null && _sessionServerNonce.Length != 0)
            req.ClientSignature = UaSecurity.RsaSha256Sign(_ownCert, _sessionServerCertDer.Concat(_sessionServerNonce).ToArray());
        // A user certificate token sends the certificate DER and signs only the session server
        // nonce; without a server nonce no token signature is attached. The certificate is
        // disposed at the end of this block.
        if (_options.UserCertPath.Length > 0)
        {
            using var uc = UaServer.LoadCertificateFile(_options.UserCertPath, _options.UserCertPassword);
            req.UserTokenDer = uc.RawData;
            if (_sessionServerNonce.Length != 0)
                req.UserTokenSig = UaSecurity.RsaSha256Sign(uc, _sessionServerNonce);
        }
        var w = new UaWriter(); w.TypeId(UaSv.ActivateSessionReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        // Only the service result is checked; the rest of the response is not read.
        _ = NodeId.ReadFrom(r); ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
    }

    /// <summary>CloseSession：显式关闭会话。</summary>
    public void CloseSession()
    {
        // The response is not inspected, and SessionId and AuthToken keep their values afterwards.
        var w = new UaWriter(); w.TypeId(UaSv.CloseSessionReq);
        NewHeader().Write(w);
        w.Byte(0); // deleteSubscriptions=false
        _ = Request(w);
    }

    /// <summary>会话保活：发送保活请求，返回响应中的服务器时间。</summary>
    public DateTime SendKeepAlive()
    {
        // The header is the whole request; the returned time is the first field after the response
        // header.
        var w = new UaWriter(); w.TypeId(UaSv.SendKeepAliveReq);
        NewHeader().Write(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r); ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        return r.DateTime();
    }

    /// <summary>Read（单节点，默认 Value 属性）。直接回 StatusCode。</summary>
    public (UaStatus Status, UaVariant Value) Read(NodeId node, uint attr = UaSv.AttrValue)
    {
        // Thin wrapper over ReadDataValue that drops the timestamps.
        var dv = ReadDataValue(node, attr);
        return (dv.Status, dv.Value);
    }

    /// <summary>单节点 Read，回整个 DataValue（含源时间戳、服务器时间戳）。</summary>
    public UaDataValue ReadDataValue(NodeId node, uint attr = UaSv.AttrValue)
    {
        // A QualifiedName of namespace 0 with a null name requests the default data encoding.
        var req = new UaStructs.ReadRequest { Header = NewHeader() };
        req.NodesToRead.Add(new UaStructs.ReadValueId { Node = node, AttributeId = attr, DataEncoding = new QualifiedName(0, null) });
        var w = new UaWriter(); w.TypeId(UaSv.ReadReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r);
        ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        int n = r.Int32();
        // An empty result array returns BadInternalError with a null value instead of throwing.
        if (n < 1) return new UaDataValue(null!, UaStatus.BadInternalError);
        return UaDataValue.ReadFrom(r);
    }

    /// <summary>多节点 Read（Value 属性）。各项状态（如 BadNodeIdUnknown）原样返回。</summary>
    public (UaStatus Status, UaVariant Value)[] ReadBatch(params NodeId[] nodes)
    {
        // Results line up with nodes by index; more results than nodes is rejected, but fewer are
        // accepted, so the array can be shorter than the input.
        var req = new UaStructs.ReadRequest { Header = NewHeader() };
        foreach (var node in nodes)
            req.NodesToRead.Add(new UaStructs.ReadValueId { Node = node, AttributeId = UaSv.AttrValue, DataEncoding = new QualifiedName(0, null) });
        var w = new UaWriter(); w.TypeId(UaSv.ReadReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r);
        ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        int n = r.Int32();
        if (n < 0 || n > nodes.Length)
            throw new UaCodecException("ReadResponse 结果数异常：" + n);
        var results = new (UaStatus Status, UaVariant Value)[n];
        for (int i = 0; i < n; i++)
        {
            var dv = UaDataValue.ReadFrom(r);
            results[i] = (dv.Status, dv.Value);
        }
        return results;
    }

    /// <summary>HistoryRead Raw：按节点拉一段原始值（分页调用方循环）。返回结果列表与 continuation point。</summary>
    public (UaStatus Status, List<UaDataValue> Values, byte[]? Continuation) ReadHistoryRaw(NodeId node, DateTime? startUtc, DateTime? endUtc, uint numPerNode, byte[]? continuationPoint = null)
    {
        // A missing start or end is sent as DateTime.MinValue; the continuation point from a
        // previous page goes with the node entry.
        var req = new UaStructs.HistoryReadRequest { Header = NewHeader(), DetailsRaw = true,
            StartUtc = startUtc ?? DateTime.MinValue, EndUtc = endUtc ?? DateTime.MinValue, NumValuesPerNode = numPerNode };
        req.Nodes.Add(new UaStructs.HistoryReadValueIdEntry(node, continuationPoint));
        var w = new UaWriter(); w.TypeId(UaSv.HistoryReadReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r); ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        // Only the first result is decoded; any further results are left unread.
        if (r.Int32() < 1) throw new UaCodecException("HistoryReadResponse 无结果");
        var status = new UaStatus(r.UInt32());
        var cp = r.ByteString();
        // The history data arrives as an extension object; if it has no encoded body, an empty
        // list is returned.
        var hd = UaExtensionObject.ReadFrom(r); // HistoryData
        var list = new List<UaDataValue>();
        if (hd.Encoded is { } he)
        {
            var hr = new UaReader(he);
            int n = hr.Int32();
            for (int i = 0; i < n; i++) list.Add(UaDataValue.ReadFrom(hr));
        }
        return (status, list, cp);
    }

    /// <summary>分页到底：循环至 continuationPoint 为空。</summary>
    public List<UaDataValue> ReadHistoryRawAll(NodeId node, DateTime? startUtc = null, DateTime? endUtc = null, uint pageValues = 0)
    {
        // Example: pages returning continuation points A, then B, then empty make three calls,
        // passing null, A and B in turn.
        var all = new List<UaDataValue>();
        byte[]? cp = null;
        do
        {
            var (st, vals, cpNext) = ReadHistoryRaw(node, startUtc, endUtc, pageValues, cp);
            cp = cpNext;
            // A Bad page throws before its values are appended, so earlier pages are discarded
            // with the exception.
            if (st.IsBad) throw new UaCodecException($"HistoryRead 失败：0x{st.Code:X8}");
            all.AddRange(vals);
        } while (cp is { Length: > 0 });
        return all;
    }

    /// <summary>HistoryUpdate：向服务器注入原始历史值。</summary>
    public (UaStatus Status, List<UaStatus> OpResults) WriteHistoryRaw(NodeId node, IReadOnlyList<UaTagValue> points, bool replace = false)
    {
        // The update details are built by hand: node id, perform-update type (2 replace, 1
        // insert), then the values.
        var req = new UaStructs.HistoryUpdateRequest { Header = NewHeader() };
        var details = new UaWriter(); // UpdateDataDetails
        node.WriteTo(details);
        details.Int32(replace ? 2 : 1); // replace / insert
        details.Int32(points.Count);
        foreach (var p in points)
            new UaDataValue(new UaVariant(p.Value), UaStatus.Good, p.SourceUtc, null).WriteTo(details);
        req.Details.Add(new UaExtensionObject(NodeId.Num(0, UaSv.UpdateDataDetailsEnc), details.ToArray()));
        var w = new UaWriter(); w.TypeId(UaSv.HistoryUpdateReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r); ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        // Only the first result is decoded: its status code and its per-value operation results.
        if (r.Int32() < 1) throw new UaCodecException("HistoryUpdateResponse 无结果");
        var status = new UaStatus(r.UInt32());
        int n = r.Int32();
        var ops = new List<UaStatus>();
        for (int i = 0; i < n; i++) ops.Add(new UaStatus(r.UInt32()));
        return (status, ops);
    }

    /// <summary>Write（Value 属性；按 object 含 DateTime/UInt16/Double/Int32/Byte/String/Single）。</summary>
    public UaStatus[] Write(params (NodeId Node, object Value)[] writes)
    {
        // Each value is wrapped in a Good DataValue; the returned codes follow the server's count,
        // which may differ from the number of writes.
        var req = new UaStructs.WriteRequest { Header = NewHeader() };
        foreach (var (node, value) in writes)
            req.NodesToWrite.Add(new UaStructs.WriteValue { Node = node, AttributeId = UaSv.AttrValue, Value = new UaDataValue(new UaVariant(value), UaStatus.Good) });
        var w = new UaWriter(); w.TypeId(UaSv.WriteReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r); ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        int n = r.Int32();
        var codes = new UaStatus[n];
        for (int i = 0; i < n; i++) codes[i] = new UaStatus(r.UInt32());
        return codes;
    }

    /// <summary>Browse，返回前向引用 (DisplayName, TargetNodeId)。</summary>
    public List<UaStructs.UaReference> Browse(NodeId node)
    {
        // A single node is browsed in the forward direction; decoding and any status handling are
        // left to ReadBrowseResponse.
        var req = new UaStructs.BrowseRequest { Header = NewHeader() };
        req.NodesToBrowse.Add(new UaStructs.BrowseDescription { Node = node, Direction = 0 }); // Forward=0
        var w = new UaWriter(); w.TypeId(UaSv.BrowseReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r);
        return UaStructs.ReadBrowseResponse(r);
    }

    /// <summary>CreateSubscription：默认 200ms 发布间隔。</summary>
    public uint CreateSubscription(double intervalMs = 200)
    {
        var req = new UaStructs.CreateSubscriptionRequest { Header = NewHeader() };
        // Keep-alive count 2 and lifetime count 100 are fixed; only the interval is chosen by the
        // caller.
        req.RequestedPublishingInterval = intervalMs; req.RequestedMaxKeepAliveCount = 2; req.RequestedLifetimeCount = 100; req.PublishingEnabled = true;
        var w = new UaWriter(); w.TypeId(UaSv.CreateSubscriptionReq); req.WriteBody(w);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r); ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        // The subscription id is the first field after the header; the revised settings that
        // follow are not read.
        return r.UInt32();                // subscriptionId
    }

    /// <summary>CreateMonitoredItems：每节点一个采样项（Value 属性），返回每项 StatusCode。</summary>
    public UaStatus[] CreateMonitoredItems(uint subId, params (NodeId Node, uint ClientHandle)[] items) => CreateMonitoredItems(subId, null, items);

    /// <summary>带数据变化触发/过滤的 CreateMonitoredItems：filter 为 null 时不带过滤器。</summary>
    public UaStatus[] CreateMonitoredItems(uint subId, UaExtensionObject? filter, params (NodeId Node, uint ClientHandle)[] items)
        => CreateMonitoredItems(subId, UaSv.AttrValue, filter, items);

    /// <summary>带数据变化触发/过滤的 CreateMonitoredItems：可指定目标属性。</summary>
    public UaStatus[] CreateMonitoredItems(uint subId, uint attributeId, UaExtensionObject? filter, params (NodeId Node, uint ClientHandle)[] items)
    {
        // The body is written by hand because each item carries fixed monitoring parameters:
        // Reporting mode, 100 sampling interval, queue size 1, and discard-oldest.
        var w = new UaWriter(); w.TypeId(UaSv.CreateMonitoredItemsReq);
        NewHeader().Write(w);
        w.UInt32(subId);
        w.UInt32(0); // timestampsToReturn = Source
        w.Int32(items.Length);
        foreach (var (node, ch) in items)
        {
            new UaStructs.ReadValueId { Node = node, AttributeId = attributeId, DataEncoding = new QualifiedName(0, null) }.Write(w);
            w.UInt32(2); // mode = Reporting
            w.UInt32(ch);
            w.Double(100); // samplingInterval
            (filter ?? UaExtensionObject.Null).WriteTo(w);
            w.UInt32(1); // queueSize
            w.Byte(1);   // discardOldest
        }
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r); ThrowIfBad(UaStructs.ReadResponseHeader(r).ServiceResult);
        // Codes come back in the order of items, one per item as the server reports them.
        int n = r.Int32();
        var codes = new UaStatus[n];
        for (int i = 0; i < n; i++)
        {
            codes[i] = new UaStatus(r.UInt32()); r.UInt32(); r.Double(); r.UInt32(); _ = UaExtensionObject.ReadFrom(r); // revised summary
        }
        return codes;
    }

    /// <summary>
    /// IsKeepAlive is also true when a message carried only notification types that ParsePublish
    /// skips.
    /// </summary>
    public sealed class PublishResult
    {
        public uint SubscriptionId;
        public uint[] Available = Array.Empty<uint>();
        public bool MoreNotifications;
        public uint SequenceNumber;
        public DateTime PublishTime;
        public bool IsKeepAlive => Notifications.Count == 0;
        public readonly List<(uint ClientHandle, UaDataValue Value)> Notifications = new();
    }

    internal BlockingCollection<PublishResult?> RegisterSubscription(uint subId)
    {
        // GetOrAdd makes a repeated registration return the same queue.
        var q = _subQueues.GetOrAdd(subId, _ => new BlockingCollection<PublishResult?>());
        lock (_publishSync)
        {
            // The pump starts lazily under _publishSync and again after an earlier pump has ended,
            // so at most one pump runs at a time.
            if (_publishPump is null)
            {
                _publishPump = new Thread(PublishPumpLoop) { IsBackground = true, Name = "ua-client-publish" };
                _publishPump.Start();
            }
        }
        return q;
    }

    internal void UnregisterSubscription(uint subId)
    {
        // The null item ends the consumer's wait; a later result for this id finds no queue and is
        // dropped by the pump.
        if (_subQueues.TryRemove(subId, out var q)) q.Add(null);
    }

    /// <summary>
    /// Polls NextPublish in 500 ms slices; a timeout returns null and the loop goes on. Results for
    /// unregistered subscriptions are dropped. Any exception, such as a Bad Publish or a closed
    /// channel, ends the pump.
    /// </summary>
    private void PublishPumpLoop()
    {
        try
        {
            while (true)
            {
                var result = NextPublish(500);
                if (result is null) continue;
                if (_subQueues.TryGetValue(result.SubscriptionId, out var q)) q.Add(result);
            }
        }
        catch (Exception) { }
        finally
        {
            // 泵结束（如 Publish 返回 Bad）后复位，之后登记的订阅重新起泵
            lock (_publishSync) _publishPump = null;
            // Every remaining queue receives null so its consumer stops waiting; the queues stay
            // in _subQueues.
            foreach (var q in _subQueues.Values) q.Add(null);
        }
    }

    /// <summary>收一次 Publish 响应（等价于在飞 PublishRequest 结果；KeepAlive 时 Notifications 空）。</summary>
    public PublishResult? NextPublish(int timeoutMs)
    {
        // The lock makes the check-and-send atomic, so concurrent callers share one outstanding
        // Publish instead of each sending one.
        RespWaiter waiter;
        lock (_publishSync)
        {
            // 在飞的 Publish 按自存的 waiter 续等：超时后才到的响应已被 ReceiveLoop 从 _waiters 取走
            if (_publishWaiter is not null)
            {
                // Example: with a 500 ms timeout and a reply after 700 ms, the first call returns
                // null and the next call finds Got already set on this same waiter.
                waiter = _publishWaiter;
            }
            else
            {
                waiter = new RespWaiter();
                var rid = NextRid();
                // The waiter is registered before Send so that a fast reply finds it in
                // ReceiveLoop.
                _waiters[rid] = waiter;
                _publishWaiter = waiter;
                var w = new UaWriter();
                w.TypeId(UaSv.PublishReq);
                NewHeader().Write(w);
                w.Int32(0); // subscription ack（忽略）
                _ch!.Send(UaMsgType.Msg, rid, w.ToArray(), _tokenId);
            }
        }

        if (!waiter.Got.Wait(timeoutMs))
        {
            // A fault turns the timeout into an exception; otherwise null just means nothing
            // arrived yet.
            if (_channelFaulted) throw NewChannelClosed();
            return null;
        }

        lock (_publishSync)
        {
            // The slot is cleared only after a reply or a wake-up, and the next call sends a new
            // Publish.
            _publishWaiter = null;
        }
        return ParsePublish(waiter.Message ?? throw NewChannelClosed());
    }

    private static PublishResult ParsePublish(UaReceived resp)
    {
        var r = new UaReader(resp.Body);
        _ = NodeId.ReadFrom(r);
        var rh = UaStructs.ReadResponseHeader(r);
        if (rh.ServiceResult.IsBad) throw new UaCodecException("Publish 服务返回 " + rh.ServiceResult);
        var p = new PublishResult();
        // Field order: subscription id, available sequence numbers, more-notifications flag, then
        // the notification message's sequence number, publish time and notification list.
        p.SubscriptionId = r.UInt32();
        int avCount = r.Int32();
        // Math.Max keeps a negative count from sizing the array, and the loop then reads nothing.
        p.Available = new uint[Math.Max(0, avCount)];
        for (int i = 0; i < avCount; i++) p.Available[i] = r.UInt32();
        p.MoreNotifications = r.Byte() != 0;
        p.SequenceNumber = r.UInt32();
        p.PublishTime = r.DateTime();
        int nnCount = r.Int32();
        for (int i = 0; i < nnCount; i++)
        {
            var nm = UaExtensionObject.ReadFrom(r);
            if (nm.Encoded is null) continue;
            // Only extension objects with type id ns=0;811 are decoded, as a list of client handle
            // and DataValue pairs; any other notification is skipped.
            if (nm.TypeId.Namespace != 0 || nm.TypeId.Numeric != 811) continue;
            var nr = new UaReader(nm.Encoded);
            int mic = nr.Int32();
            for (int j = 0; j < mic; j++)
            {
                uint ch = nr.UInt32();
                var dv = UaDataValue.ReadFrom(nr);
                p.Notifications.Add((ch, dv));
            }
        }
        return p;
    }

    /// <summary>Republish：重传指定序列号，仅返回服务结果。</summary>
    public UaStatus Republish(uint subId, uint seq)
    {
        // Only the service result is returned; the republished message is not read.
        var w = new UaWriter(); w.TypeId(UaSv.RepublishReq);
        NewHeader().Write(w); w.UInt32(subId); w.UInt32(seq);
        var r = new UaReader(Request(w).Body);
        _ = NodeId.ReadFrom(r);
        return UaStructs.ReadResponseHeader(r).ServiceResult;
    }

    /// <summary>Republish：返回指定序列号的通知消息（丢失回补历史值）。</summary>
    public PublishResult? RepublishGet(uint subId, uint seq)
    {
        var w = new UaWriter(); w.TypeId(UaSv.RepublishReq);
        NewHeader().Write(w); w.UInt32(subId); w.UInt32(seq);
        // The response is kept so ParseRepublish can decode it again from the start.
        var resp = Request(w);
        var r = new UaReader(resp.Body);
        _ = NodeId.ReadFrom(r);
        var st = UaStructs.ReadResponseHeader(r).ServiceResult;
        // A Bad result returns null instead of throwing.
        if (st.IsBad) return null;
        return ParseRepublish(resp, subId);
    }

    /// <summary>
    /// The subscription id comes from the caller because the response body does not carry it;
    /// Available stays empty and MoreNotifications false.
    /// </summary>
    private static PublishResult ParseRepublish(UaReceived resp, uint subId)
    {
        var r = new UaReader(resp.Body);
        _ = NodeId.ReadFrom(r);
        _ = UaStructs.ReadResponseHeader(r);
        // RepublishResponse: notificationMessage → sequenceNumber, publishTime, notifications
        var p = new PublishResult { SubscriptionId = subId };
        p.SequenceNumber = r.UInt32();
        p.PublishTime = r.DateTime();
        int nn = r.Int32();
        for (int i = 0; i < nn; i++)
        {
            var nm = UaExtensionObject.ReadFrom(r);
            if (nm.Encoded is null) continue;
            // The same ns=0;811 filter as ParsePublish, so republished and live data decode
            // identically.
            if (nm.TypeId.Namespace != 0 || nm.TypeId.Numeric != 811) continue;
            var nr = new UaReader(nm.Encoded);
            int mic = nr.Int32();
            for (int j = 0; j < mic; j++)
            {
                uint ch = nr.UInt32();
                var dv = UaDataValue.ReadFrom(nr);
                p.Notifications.Add((ch, dv));
            }
        }
        return p;
    }

    /// <summary>DeleteSubscriptions（1 订阅）。</summary>
    public void DeleteSubscription(uint subId)
    {
        // Sends a one-element id array and does not inspect the response; the local queue is
        // dropped only by UnregisterSubscription.
        var w = new UaWriter(); w.TypeId(UaSv.DeleteSubscriptionsReq);
        NewHeader().Write(w);
        w.Int32(1);
        w.UInt32(subId);
        Request(w);
    }

    /// <summary>建订阅+监控项，返回可反复 NextPublish 的会话句柄。各项 StatusCode 为 Bad 时抛 <see cref="UaCodecException"/>。</summary>
    public UaClientSubscription Subscribe(double publishIntervalMs, params (NodeId Node, uint ClientHandle)[] items)
    {
        var subId = CreateSubscription(publishIntervalMs);
        RegisterSubscription(subId); // 先登记队列再建监控项：首个通知（初值）不被发布泵丢弃
        var codes = CreateMonitoredItems(subId, items);
        for (int i = 0; i < codes.Length; i++)
        {
            // The first Bad item aborts the whole subscription: its queue is released and deletion
            // on the server is attempted before throwing.
            if (codes[i].IsBad)
            {
                UnregisterSubscription(subId);
                try { DeleteSubscription(subId); } catch (Exception) { /* 清理订阅失败不覆盖原始错误 */ }
                throw new UaCodecException($"CreateMonitoredItems[{i}] 返回 {codes[i]}");
            }
        }
        // The returned handle pairs this client with the subscription id.
        return new UaClientSubscription(this, subId);
    }

    /// <summary>
    /// Before CreateSession, AuthToken holds its default value, so pre-session requests go without
    /// a session token.
    /// </summary>
    private UaStructs.RequestHeader NewHeader() => new() { AuthenticationToken = AuthToken, Timestamp = DateTime.UtcNow };

    private uint NextRid()
    {
        // Pre-increment: the first id handed out is 1, and unchecked uint arithmetic wraps to 0
        // after the maximum value.
        lock (_sendSync) return ++_requestId;
    }

    private UaReceived Request(UaWriter w)
    {
        // The id is taken before choosing a path, so both paths draw from the same sequence.
        var rid = NextRid();
        if (_recvThread is not null)
        {
            var waiter = new RespWaiter();
            // The waiter is registered before Send so a reply cannot arrive unmatched.
            _waiters[rid] = waiter;
            try
            {
                _ch!.Send(UaMsgType.Msg, rid, w.ToArray(), _tokenId);
                // On timeout the finally removes the waiter, and a reply arriving later is dropped
                // by ReceiveLoop.
                if (!waiter.Got.Wait(RequestTimeoutMs))
                    throw new UaCodecException($"请求超时（{RequestTimeoutMs}ms），rid={rid}");
            }
            finally
            {
                _waiters.TryRemove(rid, out _);
            }
            // A null Message means ReceiveLoop woke this waiter while shutting down.
            return waiter.Message ?? throw NewChannelClosed();
        }

        // 读串行互斥：整笔 Request 不落 _ioLock 则必然交叉读
        lock (_ioLock)
        {
            // Send and Expect run under one lock, so two callers cannot consume each other's
            // replies.
            _ch!.Send(UaMsgType.Msg, rid, w.ToArray(), _tokenId);
            return Expect(rid, UaMsgType.Msg);
        }
    }

    /// <summary>跳过类型或 rid 不符的消息。</summary>
    private UaReceived Expect(uint requestId, UaMsgType type)
    {
        // Messages with another id or type are discarded; an ERR message throws whichever request
        // it belongs to.
        while (true)
        {
            var m = _ch!.Receive();
            if (m.Type == UaMsgType.Error) throw new UaCodecException("服务端 ERR：" + m.ErrorReason);
            if (m.Type == type && m.RequestId == requestId) return m;
        }
    }

    /// <summary>
    /// Only Bad codes throw; Good and Uncertain both pass.
    /// </summary>
    private static void ThrowIfBad(UaStatus st) { if (st.IsBad) throw new UaCodecException("UA 服务返回 " + st); }

    /// <summary>
    /// The source of the own certificate is chosen in order: an explicit CertPath, then an existing
    /// persisted PFX, then a newly generated self-signed certificate, persisted if a path is set.
    /// </summary>
    private X509Certificate2 LoadOwnCertificate()
    {
        // CertPath 优先：外部 PFX
        if (!string.IsNullOrWhiteSpace(_options.CertPath))
            return UaServer.LoadCertificateFile(_options.CertPath, _options.CertPassword);
        var persist = _options.ClientCertPersistPath;
        bool persistOn = !string.IsNullOrWhiteSpace(persist);
        if (persistOn && File.Exists(persist!))
            return UaServer.LoadCertificateFile(persist!, _options.CertPassword);
        // 自签证书；带 KeyEncipherment | DigitalSignature KeyUsage
        using var rsa = RSA.Create(2048);
        // The subject is fixed; the certificate is signed with SHA-256 and PKCS#1 padding.
        var req = new CertificateRequest("CN=Selvirio RTDB UA Client, O=ELVELIX", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, critical: true));
        // Validity starts one day in the past, so a peer whose clock lags by up to a day still
        // accepts the new certificate. It runs 365 days from that start.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var cert = req.CreateSelfSigned(notBefore, notBefore.AddDays(365));
        byte[] pfx;
        try
        {
            // The PFX is exported with CertPassword, the same password used when the persisted
            // file is loaded later.
            pfx = cert.Export(X509ContentType.Pfx, _options.CertPassword);
            if (persistOn)
            {
                // PFX 落盘，冷启动复用
                var dir = Path.GetDirectoryName(Path.GetFullPath(persist!));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(persist!, pfx);
                // Permissions are narrowed to owner read/write and group read; failures are
                // ignored, including on platforms without Unix file modes.
                try { File.SetUnixFileMode(persist!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead); } catch (Exception) { /* best effort */ }
            }
            // EphemeralKeySet 让私钥只留内存
            return new X509Certificate2(pfx, _options.CertPassword, X509KeyStorageFlags.EphemeralKeySet);
        }
        finally
        {
            // The generated instance is always disposed; the caller gets a separate instance
            // loaded from the PFX bytes.
            cert.Dispose();
        }
    }

    /// <summary>
    /// Only the channel is disposed, and any exception during disposal is swallowed; the receive
    /// and publish threads are background threads.
    /// </summary>
    public void Dispose()
    {
        try { _ch?.Dispose(); } catch (Exception) { /* 关闭期间忽略（可能底层 socket 已断） */ }
    }
}
