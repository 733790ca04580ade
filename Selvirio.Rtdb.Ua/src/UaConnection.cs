/*
 * Serves one OPC UA binary client over an accepted TCP socket. A receive thread completes the
 * Hello/Acknowledge handshake, opens or renews the secure channel, then decodes each service
 * request and answers it on that same thread. Apart from discovery and session setup, services
 * need a session that ActivateSession has accepted. The session, the activation flag, the
 * subscriptions and channel writes are guarded by _sync. Each subscription gets a sampler thread
 * that polls tag values from the server's source into an outbox, and a pump thread pairs queued
 * Publish requests with subscriptions that have data or a due keep-alive.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Selvirio.Rtdb.Ua;

/// <summary>
/// 单个 OPC UA 客户端连接：UA-TCP 二进制，None / Basic256Sha256 安全通道，
/// 会话、浏览、读写、历史与订阅。
/// </summary>
internal sealed class UaConnection : IDisposable
{
    /// <summary>
    /// Owning server: it supplies the tag source, certificates, options and trust list, hands out
    /// channel ids and logging, and is told to drop this connection in Dispose.
    /// </summary>
    private readonly UaServer _server;
    /// <summary>
    /// Every outgoing frame goes through this channel while _sync is held, so replies from the
    /// receive thread and Publish replies from the pump thread cannot interleave on the socket.
    /// </summary>
    private readonly UaChannel _ch;
    /// <summary>
    /// The receive thread decodes and answers requests, and the pump thread answers queued Publish
    /// requests. Both are background threads, so neither keeps the process alive.
    /// </summary>
    private readonly Thread _recvThread, _pumpThread;
    /// <summary>
    /// Set by Dispose and polled by the receive, pump and sampler loops. It also makes a later
    /// Dispose call return at once.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// _tokenId is the security token stamped on every outgoing message. _tokenSeq counts secure
    /// Open/Renew requests, so secure tokens on this connection are numbered 1, 2, 3 and so on.
    /// </summary>
    private uint _tokenId, _tokenSeq;
    /// <summary>
    /// Limits the missing-trust-list warning to one log line per connection.
    /// </summary>
    private bool _warnedNoTrust;
    /// <summary>
    /// Epoch for the microsecond timestamps used by history reads and continuation points.
    /// </summary>
    private static readonly System.DateTime UnixEpochUtc = new(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
    /// <summary>
    /// There is at most one session per connection. Session() creates it lazily and CloseSession
    /// drops it.
    /// </summary>
    private UaSession? _session;
    /// <summary>
    /// True only after an ActivateSession whose identity check passed. While it is false, Process
    /// refuses every service outside discovery and session setup.
    /// </summary>
    private bool _activated;
    /// <summary>
    /// Counter behind session ids. It lives per connection, so the first session on any connection
    /// gets numeric id 1 in namespace 1.
    /// </summary>
    private uint _sessionSeq;
    /// <summary>
    /// Guards _session, _activated, the subscription map, outboxes, the pending Publish list and
    /// channel sends. Where both locks are taken, _sync is acquired before a subscription's
    /// ItemsLock.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<string, List<UaStructs.UaReference>> _browseCps = new();

    /// <summary>
    /// Binds the connection to its server and accepted socket. The threads are created here but do
    /// nothing until Run starts them.
    /// </summary>
    public UaConnection(UaServer server, TcpClient tcp)
    {
        _server = server;
        // RecvLoop passes the same 4194304-byte (4 MiB) value as the third Acknowledge field.
        // IsServerChannel and OwnCertificate make the channel act as the responding side.
        _ch = new UaChannel(tcp, 4194304) { IsServerChannel = true, OwnCertificate = server.ServerCertificate };
        _recvThread = new Thread(RecvLoop) { IsBackground = true, Name = "ua-recv" };
        _pumpThread = new Thread(PumpLoop) { IsBackground = true, Name = "ua-pump" };
    }

    /// <summary>
    /// Call once after construction, because Thread.Start throws on a thread that has already been
    /// started. The pump idles until a session and a Publish request exist.
    /// </summary>
    public void Run() { _recvThread.Start(); _pumpThread.Start(); }

    /// <summary>查看-客户端：会话/订阅/监控项快照（数据取采集源当前值；只读）。</summary>
    internal (string Remote, string? SessionId, bool Activated, int Subscriptions, int MonitoredItems,
        DateTime? LastActivityUtc, IReadOnlyList<UaServer.UaSubscriptionSnap> Subs) ClientInfo()
    {
        // Holds _sync for the whole snapshot so the session and subscription map cannot change
        // mid-read. It then takes each subscription's ItemsLock in the same order the subscription
        // handlers use.
        lock (_sync)
        {
            // With no session the counts stay zero and the list stays empty.
            var subs = 0; var items = 0;
            var snaps = new List<UaServer.UaSubscriptionSnap>();
            if (_session != null)
            {
                subs = _session.Subs.Count;
                foreach (var s in _session.Subs.Values)
                {
                    lock (s.ItemsLock)
                    {
                        items += s.Items.Count;
                        var mis = new List<UaServer.UaMonitoredItemSnap>();
                        foreach (var mi in s.Items)
                        {
                            // The "-" placeholders remain for items that are not tag variables or
                            // whose tag the source no longer returns. In those cases time stays
                            // null.
                            string val = "-", qual = "-", time = null;
                            var k = NodeKey.From(mi.Node);
                            if (k.Kind == NodeKey.KindType.Var) // 监控项为变量 → 当前值 + 质量 + 源时
                            {
                                // Reports the source's current value at snapshot time, not the
                                // value last sent to the client.
                                var tv = _server.Source.ReadTag(k.Dev, k.Meas);
                                if (tv != null)
                                {
                                    val = System.Convert.ToString(tv.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "-";
                                    // Both top quality bits must be set: 0xC0 and 0xD8 show Good,
                                    // while 0x40 or 0x00 show Bad. Read, history and sampling use
                                    // the same mask.
                                    qual = (tv.Quality & 0xC0) == 0xC0 ? "Good" : "Bad";
                                    // Converted to the host's local time for display, with
                                    // millisecond precision.
                                    time = tv.SourceUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
                                }
                            }
                            // String node ids show their text, and numeric ones fall back to
                            // NodeId.ToString().
                            mis.Add(new UaServer.UaMonitoredItemSnap(
                                mi.Node.Text ?? mi.Node.ToString(), mi.SamplingInterval, mi.ClientHandle, val, qual, time));
                        }
                        snaps.Add(new UaServer.UaSubscriptionSnap(s.Id, s.PublishingInterval, mis));
                    }
                }
            }
            // Activated is reported only when a session exists and the flag is set.
            return (_ch.RemoteEndpoint, _session?.Id.ToString(), _session != null && _activated,
                subs, items, _session?.LastActivityUtc, snaps);
        }
    }

    // ======================= 会话状态 =======================

    internal sealed class UaSession
    {
        /// <summary>
        /// Numeric id in namespace 1, taken from _sessionSeq. CreateSession passes the same value
        /// as both session id and authentication token.
        /// </summary>
        public NodeId Id;
        /// <summary>
        /// Server nonce. It is replaced on every CreateSession and after each successful
        /// activation, and CheckIdentity checks X509 signatures and strips password suffixes
        /// against it.
        /// </summary>
        public byte[] Nonce = Array.Empty<byte>();
        /// <summary>
        /// Subscriptions keyed by id. Ids come from NextSubId, which starts at 1 per session and
        /// only increments, so deleted ids are not handed out again within the session.
        /// </summary>
        public readonly Dictionary<uint, UaSubscription> Subs = new();
        public uint NextSubId = 1;
        /// <summary>
        /// Refreshed by every Session() call and by SendKeepAlive; ClientInfo reports it.
        /// </summary>
        public System.DateTime LastActivityUtc = System.DateTime.UtcNow;
    }
    /// <summary>
    /// Samplers, Publish, CreateSubscription, SetPublishingMode and Dispose signal this to rouse
    /// the pump thread early. The pump also wakes on its own every 100 ms.
    /// </summary>
    private readonly ManualResetEventSlim _wake = new(false);
    /// <summary>待服务的 Publish 请求（等通知到达或保活到期时答复）。</summary>
    private readonly List<PendingPublish> _pendingPublish = new();
    /// <summary>
    /// RequestId addresses the channel-level reply. Handle is echoed in the response header so the
    /// client can match the reply to the Publish it sent.
    /// </summary>
    private sealed class PendingPublish { public uint RequestId, Handle; }

    // ======================= 接收 / 分发 =======================

    private void RecvLoop()
    {
        // Any exception here, including the peer closing the socket, ends the loop, and the
        // finally block disposes the connection.
        try
        {
            // 首条必须 Hello（UA-TCP 握手）
            var hello = _ch.Receive();
            // A first message of any other type gets an Error frame and the method returns, so the
            // finally block disposes the connection.
            if (hello.Type != UaMsgType.Hello) { _ch.SendError(UaStatus.BadServiceUnsupported.Code, "期望 Hello"); return; }
            // 对端接收缓冲约束本端发出的块；对端发送缓冲约束本端接收的块
            var (_, peerRecv, peerSend, _, _, _) = UaHello.Parse(hello);
            // The peer's receive buffer caps the chunks this side sends, further limited to 65535.
            // For example, 8192 stays 8192 while 1,048,576 becomes 65535.
            _ch.PeerMaxChunk = Math.Min(peerRecv, 65535u);
            _ch.SendBufferSize = peerSend;
            // Acknowledges with this side's chunk size, the negotiated send chunk size, the 4 MiB
            // value and 0 as the last field.
            _ch.SendAck(_ch.LocalMaxChunk, _ch.PeerMaxChunk, 4194304, 0);

            while (!_stop)
            {
                // Blocking read. Process runs on this thread, so requests are handled strictly one
                // after another and a slow handler delays the next request.
                var msg = _ch.Receive();
                Process(msg);
                // Process has already sent the Close reply. Leaving the loop lets the finally
                // block tear the connection down.
                if (msg.Type == UaMsgType.Close) break;
            }
        }
        catch (System.Exception ex)
        {
            // 对端关闭连接是正常结束（OPC UA 无保活 PING），信息级别
            _server.Log($"[INFO] 连接读取结束 recv-end {_ch.RemoteEndpoint}：{ex.GetType().Name} {ex.Message}");
        }
        finally { Dispose(); }
    }

    /// <summary>
    /// Routes a received frame. Open and Close frames are handled directly, Msg frames are
    /// dispatched on the encoding id at the start of their body, and other frame types are dropped.
    /// </summary>
    private void Process(UaReceived msg)
    {
        if (msg.Type == UaMsgType.Open)
        {
            // Opening or renewing a channel needs no session, so it is handled before the session
            // gate.
            HandleOpenSecureChannel(msg); return;
        }
        if (msg.Type == UaMsgType.Close)
        {
            // CloseSecureChannel is answered on the Close frame type with the current token,
            // before RecvLoop ends the connection.
            var cw = new UaWriter(); cw.TypeId(UaSv.CloseSecureChannelResp);
            UaStructs.WriteResponseHeader(cw, msg.RequestId, UaStatus.Good); cw.UInt32(1 /* CloseSecureChannelResponse */);
            lock (_sync) _ch.Send(UaMsgType.Close, msg.RequestId, cw.ToArray(), _tokenId, null, null);
            return;
        }
        // Frames that are neither Open, Close nor Msg get no reply.
        if (msg.Type != UaMsgType.Msg) return;
        // MSG：读 typeId
        var r = new UaReader(msg.Body);
        // After this the reader sits at the request header, which each handler reads first.
        var tid = NodeId.ReadFrom(r);
        // 发现与会话建立/关闭之外的服务须在已激活的会话内调用
        bool sessionless = tid.Numeric is UaSv.FindServersReq or UaSv.GetEndpointsReq or UaSv.CreateSessionReq or UaSv.ActivateSessionReq or UaSv.CloseSessionReq or UaSv.CloseSecureChannelReq;
        // Any other service without an activated session gets a ServiceFault with
        // BadSessionIdInvalid that echoes the request handle.
        if (!sessionless)
        {
            bool active;
            lock (_sync) active = _session != null && _activated;
            if (!active) { RespondSessionFault(msg, r); return; }
        }
        switch (tid.Numeric)
        {
            case UaSv.FindServersReq: HandleFindServers(msg, r); break;
            case UaSv.GetEndpointsReq: HandleGetEndpoints(msg, r); break;
            case UaSv.CreateSessionReq: HandleCreateSession(msg, r); break;
            case UaSv.ActivateSessionReq: HandleActivateSession(msg, r); break;
            case UaSv.CloseSessionReq: HandleCloseSession(msg, r); break;
            // A CloseSecureChannel request that arrives as a service message is answered like
            // CloseSession. The session and its subscriptions are dropped, and the channel stays
            // open.
            case UaSv.CloseSecureChannelReq: HandleCloseSession(msg, r); break;
            case UaSv.ReadReq: HandleRead(msg, r); break;
            case UaSv.WriteReq: HandleWrite(msg, r); break;
            case UaSv.HistoryReadReq: HandleHistoryRead(msg, r); break;
            case UaSv.HistoryUpdateReq: HandleHistoryUpdate(msg, r); break;
            case UaSv.BrowseReq: HandleBrowse(msg, r); break;
            case UaSv.BrowseNextReq: HandleBrowseNext(msg, r); break;
            case UaSv.RegisterNodesReq: HandleRegisterNodes(msg, r); break;
            case UaSv.TranslateBrowsePathsReq: HandleTranslatePaths(msg, r); break;
            case UaSv.CreateSubscriptionReq: HandleCreateSubscription(msg, r); break;
            case UaSv.ModifySubscriptionReq: HandleModifySubscription(msg, r); break;
            case UaSv.SetPublishingModeReq: HandleSetPublishingMode(msg, r); break;
            case UaSv.CreateMonitoredItemsReq: HandleCreateMonitoredItems(msg, r); break;
            case UaSv.ModifyMonitoredItemsReq: HandleModifyMonitoredItems(msg, r); break;
            case UaSv.DeleteMonitoredItemsReq: HandleDeleteMonitoredItems(msg, r); break;
            case UaSv.PublishReq: HandlePublish(msg, r); break;
            case UaSv.RepublishReq: HandleRepublish(msg, r); break;
            case UaSv.TransferSubscriptionsReq: HandleTransferSubscriptions(msg, r); break;
            case UaSv.DeleteSubscriptionsReq: HandleDeleteSubscriptions(msg, r); break;
            case UaSv.SendKeepAliveReq: HandleSendKeepAlive(msg, r); break;
            // Unknown services still have their header read, so the BadServiceUnsupported fault
            // echoes the client's request handle. The rest of the body is left unread.
            default: RespondUnsupported(msg.RequestId, UaStructs.RequestHeader.Read(r).RequestHandle); break;
        }
    }

    // ======================= OpenSecureChannel =======================

    private void HandleOpenSecureChannel(UaReceived msg)
    {
        // The Open body is decoded with its own reader, separate from the dispatch path in
        // Process.
        var r = new UaReader(msg.Body);
        var tid = NodeId.ReadFrom(r);
        // A body whose type id is not OpenSecureChannelRequest is not rejected. A
        // default-constructed request is used instead.
        var req = tid.Numeric == UaSv.OpenSecureChannelReq ? UaStructs.OpenSecureChannelRequest.ReadBody(r) : new UaStructs.OpenSecureChannelRequest();

        // 选策略：SecurityPolicyUri 非 None 即 Basic256Sha256（我们仅支持 256）
        bool secure = !string.IsNullOrEmpty(msg.PolicyUri) && msg.PolicyUri != UaSv.PolicyNoneUri;
        // The checks below run in order. Each failure sends an Error frame and returns before a
        // channel id or token is assigned. Any policy URI other than empty or None must be
        // Basic256Sha256.
        if (secure)
        {
            if (msg.PolicyUri != UaSecurity.Basic256Sha256Uri)
            { _ch.SendError(UaStatus.BadSecurityPolicyRejected.Code, "不支持的 SecurityPolicy：" + msg.PolicyUri); return; }
            if (!_server.SecureEnabled)
            { _ch.SendError(UaStatus.BadSecurityPolicyRejected.Code, "服务器未启用 Basic256Sha256"); return; }
            // A secured channel accepts only SignAndEncrypt. Sign-only mode 2 is refused with
            // BadSecurityModeRejected.
            if (req.SecurityMode != 3) // MessageSecurityMode.SignAndEncrypt
            { _ch.SendError(UaStatus.BadSecurityModeRejected.Code, "仅支持 SignAndEncrypt（mode=3）"); return; }
            // An empty client nonce is refused with BadNonceInsufficient before any keys are
            // derived.
            if (req.ClientNonce.Length == 0)
            { _ch.SendError(UaStatus.BadNonceInsufficient.Code, "安全通道 clientNonce 不能为空"); return; }

            // 校验客户端证书有效期 + 签名
            if (msg.SenderCertificate is { Length: > 0 })
            {
                // Parses the sender certificate, which is disposed at the end of this block.
                // Malformed DER throws out of Process into RecvLoop's catch, which ends the
                // connection.
                using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(msg.SenderCertificate);
                // Compares against NotBefore and NotAfter converted to UTC. A certificate outside
                // its validity window is refused.
                if (System.DateTime.UtcNow < cert.NotBefore.ToUniversalTime() || System.DateTime.UtcNow > cert.NotAfter.ToUniversalTime())
                { _ch.SendError(UaStatus.BadCertificateTimeInvalid.Code, "客户端证书不在有效期内"); return; }
                // The client's signature over its nonce is checked only when one is present. An
                // empty signature skips this step, leaving only the TrustCheck below.
                if (req.ClientSignature.Length > 0 && !UaSecurity.RsaSha256Verify(cert, req.ClientNonce, req.ClientSignature))
                { _ch.SendError(UaStatus.BadSecurityChecksFailed.Code, "OPN ClientSignature 验签失败"); return; }
            }
            // 客户端证书必须在信任目录
            if (!TrustCheck(msg)) return;
        }

        // A Renew keeps the existing channel id. A Renew before any channel exists (ChannelId 0)
        // is treated like Issue and gets a fresh id.
        bool renew = req.RequestType == 2 /* Renew */ && _ch.ChannelId != 0;
        uint ch = renew ? _ch.ChannelId : _server.NextChannelId();
        _ch.ChannelId = ch;
        // A requested lifetime of 0 becomes one hour (3,600,000 ms). Any other value is granted as
        // asked, so 600,000 stays 600,000.
        uint lifetime = req.RequestedLifetime == 0 ? 3_600_000u : req.RequestedLifetime;

        // 为本次通道派生密钥
        byte[]? serverNonce = null;
        if (secure)
        {
            // Runs before _tokenId is advanced, so CloseToken receives the outgoing token's id.
            if (renew) _ch.CloseToken(_tokenId); // Renew 旧 token 进宽限期（旧延 close，宽限与 expiry 共用）
            // Secure tokens on this connection take the next _tokenSeq value. The None path sets 1
            // directly instead.
            _tokenId = ++_tokenSeq;
            // A fresh random server nonce for each secure Open or Renew. It feeds key derivation
            // and is signed below as the server proof.
            serverNonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(UaSecurity.NonceLength);
            // Both nonces, the token id and the lifetime feed the symmetric keys. The key length
            // comes from the server's configuration.
            var sec = UaSecurity.DeriveKeys(req.ClientNonce, serverNonce, _tokenId, lifetime, _server.EncryptionKeyLength);
            // Debug logging reports only sizes, not key bytes.
            if (UaChannelDebug.Enabled)
            {
                UaChannelDebug.Log($"token id={_tokenId} cNonce={req.ClientNonce.Length}B sNonce={serverNonce.Length}B");
                UaChannelDebug.Log($"  C2S sig={sec.ClientToServer.SigKey.Length}B enc={sec.ClientToServer.EncKey.Length}B iv={sec.ClientToServer.Iv.Length}B");
            }
            // Registers the keys under the new token and then stores the peer certificate.
            // SenderCertificate is non-empty here because TrustCheck refuses an empty one.
            _ch.RegisterToken(sec);
            _ch.PeerCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(msg.SenderCertificate!);
            _ch.SecurePolicyActive = true;
        }
        else if (!renew)
        {
            // A None Issue uses token 1. A None Renew leaves the current token id unchanged.
            _tokenId = 1;
        }

        var w = new UaWriter();
        w.TypeId(UaSv.OpenSecureChannelResp);
        // ServerProof = 用服务器证书对 serverNonce 的 RSA-SHA256 签名
        byte[]? serverProof = secure && _server.ServerCertificate != null && serverNonce != null
            ? UaSecurity.RsaSha256Sign(_server.ServerCertificate, serverNonce) : null;
        // The response carries the channel id, token id, creation time and granted lifetime. For
        // secure channels it also carries the server nonce and proof; both are null on None.
        UaStructs.WriteOpenSecureChannelResponse(w, req.Header.RequestHandle, 0, ch, _tokenId,
            System.DateTime.UtcNow, lifetime, serverNonce, serverProof);
        // UaNodeIdDialect.AsyncuaFourByte is static. Once any Open sees this option, it stays set
        // for every connection in the process.
        if (_server.Options.NodeIdDialect == "asyncua") UaNodeIdDialect.AsyncuaFourByte = true;
        // Sent under _sync, with the policy URI in the reply mirroring what was negotiated.
        lock (_sync) _ch.Send(UaMsgType.Open, msg.RequestId, w.ToArray(), _tokenId,
            secure ? UaSecurity.Basic256Sha256Uri : UaSv.PolicyNoneUri, null);
    }

    // ======================= 客户端证书信任 =======================

    /// <summary>
    /// 安全通道的客户端证书必须已在服务器信任目录（按 SHA1 指纹比对）。
    /// 未配置信任目录时记一次 WARNING 后接受；证书缺失或未受信则拒绝。
    /// </summary>
    private bool TrustCheck(UaReceived msg)
    {
        // A missing sender certificate is treated as empty and refused with BadUserAccessDenied.
        var der = msg.SenderCertificate ?? Array.Empty<byte>();
        if (der.Length == 0)
        { _ch.SendError(UaStatus.BadUserAccessDenied.Code, "安全通道缺客户端证书"); return false; }
        // 信任目录未配置/空 = 自签开发态：警告后接受（与 identity 分支同口径，不硬拦部署）
        if (_server.TrustedThumbs == null)
        {
            // The first certificate accepted without a trust list is logged with its thumbprint
            // and subject. Later ones on the same connection pass silently.
            if (!_warnedNoTrust) { _warnedNoTrust = true; _server.Log($"[WARNING] ua-security: 未配置信任目录，接受客户端证书 thumb={ThumbHex(der)}（{ClientCertName(der)}）"); }
            return true;
        }
        // ThumbHex yields uppercase hex without separators, so a match depends on the set holding
        // that form or comparing case-insensitively.
        if (!_server.TrustedThumbs.Contains(ThumbHex(der)))
        {
            _server.Log($"[WARNING] ua-security: 拒绝未信任客户端证书 thumb={ThumbHex(der)}（{ClientCertName(der)}）");
            _ch.SendError(UaStatus.BadUserAccessDenied.Code, "客户端证书未受信");
            return false;
        }
        return true;
    }

    /// <summary>
    /// SHA-1 of the certificate's DER bytes, hex-encoded. Used for trust matching and in log lines.
    /// </summary>
    private static string ThumbHex(byte[] der) => System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(der));

    private static string ClientCertName(byte[] der)
    {
        // Subject text for log lines only. Undecodable bytes give "?" instead of throwing.
        try { using var c = new System.Security.Cryptography.X509Certificates.X509Certificate2(der); return c.Subject; }
        catch (System.Exception) { return "?"; }
    }

    // ======================= Discovery / Session =======================

    private UaSession Session()
    {
        // Every caller shown holds _sync. The session is created on first use, so a client that
        // skips CreateSession still gets one from ActivateSession. Any touch refreshes
        // LastActivityUtc.
        if (_session == null)
            _session = new UaSession { Id = NodeId.Num(1, ++_sessionSeq), Nonce = NewNonce() };
        _session.LastActivityUtc = System.DateTime.UtcNow;
        return _session;
    }
    private static byte[] NewNonce()
    {
        // The nonce length comes from UaSecurity.NonceLength, the same length as the channel
        // nonces.
        return System.Security.Cryptography.RandomNumberGenerator.GetBytes(UaSecurity.NonceLength);
    }

    /// <summary>
    /// Reads the header for its handle and returns one application description built from the
    /// configured URI and name.
    /// </summary>
    private void HandleFindServers(UaReceived msg, UaReader r)
    {
        var h = UaStructs.RequestHeader.Read(r);
        var w = new UaWriter(); w.TypeId(UaSv.FindServersResp);
        UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
        w.Int32(1); UaStructs.WriteApplicationDescription(w, _server.Options.ApplicationUri, "Selvirio RTDB", _server.Options.ApplicationName);
        Send(msg.RequestId, w);
    }

    private void HandleGetEndpoints(UaReceived msg, UaReader r)
    {
        var h = UaStructs.RequestHeader.Read(r);
        var w = new UaWriter(); w.TypeId(UaSv.GetEndpointsResp);
        UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
        // The count must equal the number of endpoint descriptions written next. That is the None
        // endpoint, plus a SignAndEncrypt endpoint when security is enabled.
        w.Int32(_server.SecureEnabled ? 2 : 1);
        // Security mode 1 (None), with no policy or certificate. User-name tokens are advertised
        // when AuthUser is non-empty, and X509 tokens when X509Auth is set.
        UaStructs.WriteEndpointDescription(w, _server.EndpointUrl, _server.Options.ApplicationUri, "Selvirio RTDB", _server.Options.ApplicationName, 1 /* None */, null, null, _server.Options.AuthUser.Length > 0, _server.Options.X509Auth);
        // The secure endpoint embeds the server certificate's DER bytes. The ! means this branch
        // relies on SecureEnabled coming with a loaded certificate.
        if (_server.SecureEnabled)
            UaStructs.WriteEndpointDescription(w, _server.EndpointUrl, _server.Options.ApplicationUri, "Selvirio RTDB", _server.Options.ApplicationName, 3 /* SignAndEncrypt */, _server.SecurityPolicyUri, _server.ServerCertificate!.RawData, _server.Options.AuthUser.Length > 0, _server.Options.X509Auth);
        Send(msg.RequestId, w);
    }

    private void HandleCreateSession(UaReceived msg, UaReader r)
    {
        // The request body is decoded first, so the client nonce and requested timeout are
        // available outside the lock.
        var req = UaStructs.CreateSessionRequest.ReadBody(r);
        UaSession s;
        lock (_sync)
        {
            // An existing session is reused. A repeated CreateSession on the same connection
            // returns the same session id with a new nonce and keeps the current activation state.
            s = Session();
            s.Nonce = NewNonce(); // 每次 CreateSession 换新的服务器 nonce，不取客户端给的值
        }
        // On a None channel, no server certificate or signature is returned.
        var cert = _ch.SecurePolicyActive ? _server.ServerCertificate : null; // None 通道不带证书文本
        byte[]? serverSig = null;
        // The server signature covers the client certificate DER followed by the client nonce. For
        // example, a 900-byte certificate and a 32-byte nonce make a 932-byte buffer.
        if (cert != null && _ch.PeerCertificate != null)
        {
            var toSign = new byte[_ch.PeerCertificate.RawData.Length + req.ClientNonce.Length];
            Buffer.BlockCopy(_ch.PeerCertificate.RawData, 0, toSign, 0, _ch.PeerCertificate.RawData.Length);
            Buffer.BlockCopy(req.ClientNonce, 0, toSign, _ch.PeerCertificate.RawData.Length, req.ClientNonce.Length);
            serverSig = UaSecurity.RsaSha256Sign(cert, toSign);
        }
        var w = new UaWriter(); w.TypeId(UaSv.CreateSessionResp);
        // Session timeout: values of 0 or less, or above 3,600,000 ms, become 120,000. So 60,000
        // stays 60,000 and 7,200,000 becomes 120,000.
        UaStructs.WriteCreateSessionResponse(w, req.Header.RequestHandle, s.Id, s.Id,
            req.RequestedSessionTimeout <= 0 || req.RequestedSessionTimeout > 3_600_000 ? 120_000 : req.RequestedSessionTimeout, s.Nonce,
            _server.EndpointUrl, _server.Options.ApplicationUri, 3 /* SignAndEncrypt */, cert != null ? _server.SecurityPolicyUri : null, cert?.RawData, serverSig, _server.Options.AuthUser.Length > 0);
        // The nonce sent here is the one ActivateSession will check signatures and password
        // suffixes against.
        Send(msg.RequestId, w);
        _server.Log($"[INFO] 客户端会话创建 remote={_ch.RemoteEndpoint} session={s.Id}");
    }

    private void HandleActivateSession(UaReceived msg, UaReader r)
    {
        // Decodes the identity token fields that CheckIdentity needs: token type, user name,
        // password, algorithm, certificate and signature.
        var req = UaStructs.ActivateSessionRequest.ReadBody(r);
        UaSession s;
        // Session() creates a session if none exists and refreshes its activity time. The nonce is
        // then read from it outside the lock.
        lock (_sync) s = Session();
        // Identity is checked against the nonce issued by the last CreateSession or successful
        // activation.
        var status = CheckIdentity(req, s.Nonce);
        var w = new UaWriter();
        if (status.IsGood)
        {
            lock (_sync) { _activated = true; s.Nonce = NewNonce(); } // 激活成功即轮换 nonce，旧签名不能重放
            _server.Log($"[INFO] 客户端会话激活 remote={_ch.RemoteEndpoint} session={s.Id}");
            w.TypeId(UaSv.ActivateSessionResp);
            // The fresh nonce is returned for the client's next ActivateSession.
            UaStructs.WriteActivateSessionResponse(w, req.Header.RequestHandle, s.Nonce);
        }
        else
        {
            _server.Log($"[WARNING] 会话激活拒绝（身份校验）remote={_ch.RemoteEndpoint}");
            // A rejected identity is answered as a ServiceFault carrying the status, and
            // _activated keeps its previous value.
            w.TypeId(UaSv.ServiceFaultEnc);
            UaStructs.WriteResponseHeader(w, req.Header.RequestHandle, status);
        }
        Send(msg.RequestId, w);
    }

    private UaStatus CheckIdentity(UaStructs.ActivateSessionRequest req, byte[]? sessionNonce)
    {
        // A null token type, or the anonymous token encoding id in namespace 0, counts as
        // anonymous.
        bool isAnon = req.TokenId == NodeId.Null || (req.TokenId.Namespace == 0 && req.TokenId.Numeric == UaSv.AnonymousTokenEnc);
        // Debug output shows the password length only, or -1 when none was sent.
        UaChannelDebug.Log($"identity tok={req.TokenId.Namespace}:{req.TokenId.Numeric} user={req.UserName} alg={req.PasswordAlg ?? "null"} pwlen={req.UserPasswordEnc?.Length ?? -1}");
        if (isAnon)
        {
            // Anonymous：仅服务器未启用用户认证时接受
            if (_server.Options.AuthUser.Length != 0) return UaStatus.BadIdentityTokenRejected;
            // Anonymous is accepted exactly when AuthUser is empty.
            return UaStatus.Good;
        }
        // X509IdentityToken（i=327）：校验证书与 UserTokenSignature
        if (req.TokenId.Namespace == 0 && req.TokenId.Numeric == UaSv.X509TokenEnc && req.TokenCertificate is { Length: > 0 })
        {
            // X509 tokens are refused outright unless X509Auth is enabled.
            if (!_server.Options.X509Auth) return UaStatus.BadIdentityTokenRejected;
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
            // Undecodable certificate bytes give BadIdentityTokenRejected rather than an
            // exception.
            try { cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(req.TokenCertificate); }
            catch (System.Security.Cryptography.CryptographicException) { return UaStatus.BadIdentityTokenRejected; }
            using (cert)
            {
                var now = System.DateTime.UtcNow;
                if (now < cert.NotBefore.ToUniversalTime() || now > cert.NotAfter.ToUniversalTime())
                { _server.Log($"[WARNING] ua-x509: 证书过期/未生效 subject={cert.Subject}"); return UaStatus.BadIdentityTokenRejected; }
                // The trust list is optional here. With no list configured, any certificate inside
                // its validity window passes this step.
                if (_server.TrustedThumbs != null && !_server.TrustedThumbs.Contains(ThumbHex(req.TokenCertificate)))
                { _server.Log($"[WARNING] ua-x509: 拒绝未受信用户证书 thumb={ThumbHex(req.TokenCertificate)}（{cert.Subject}）"); return UaStatus.BadUserAccessDenied; }
                // UserTokenSignature 验签 = RSA-SHA256，先按 ServerNonce 验，
                // 失败再按 ServerCertificate.RawData + ServerNonce 验
                // 无签名或无算法即无私钥持有证明：None 通道同样拒绝
                if (req.UserTokenSig.Length == 0 || string.IsNullOrEmpty(req.UserTokenAlg))
                { _server.Log($"[WARNING] ua-x509: 缺 userTokenSignature，拒绝 subject={cert.Subject}"); return UaStatus.BadUserAccessDenied; }
                else
                {
                    // Only the RSA-SHA256 algorithm URI, compared ordinally, is accepted, and a
                    // session nonce must exist.
                    if (!string.Equals(req.UserTokenAlg, UaSv.RsaSha256Alg, StringComparison.Ordinal) || sessionNonce == null)
                    { _server.Log($"[WARNING] ua-x509: userTokenSignature 算法/nonce 不符 subject={cert.Subject}"); return UaStatus.BadUserAccessDenied; }
                    // The first attempt checks a signature over the nonce alone. If that fails and
                    // a server certificate exists, the check is repeated over server certificate
                    // DER plus nonce, for example 1,000 + 32 = 1,032 bytes.
                    bool ok = UaSecurity.RsaSha256Verify(cert, sessionNonce, req.UserTokenSig);
                    if (!ok && _server.ServerCertificate != null)
                    {
                        var certRaw = _server.ServerCertificate.RawData;
                        var certAndNonce = new byte[certRaw.Length + sessionNonce.Length];
                        Buffer.BlockCopy(certRaw, 0, certAndNonce, 0, certRaw.Length);
                        Buffer.BlockCopy(sessionNonce, 0, certAndNonce, certRaw.Length, sessionNonce.Length);
                        ok = UaSecurity.RsaSha256Verify(cert, certAndNonce, req.UserTokenSig);
                    }
                    if (!ok) { _server.Log($"[WARNING] ua-x509: userTokenSignature 验签失败 subject={cert.Subject}"); return UaStatus.BadUserAccessDenied; }
                }
                _server.Log($"[INFO] ua-x509: 身份接受 subject={cert.Subject}");
            }
            // Reached only after the validity, trust and signature checks have passed.
            return UaStatus.Good;
        }
        // UserName + Basic128Rsa15：UserPasswordEnc=RSA 密文 → 服务器私钥解密
        bool isBasic128 = req.TokenId.Namespace == 0 && req.TokenId.Numeric == UaSv.UserNameTokenEnc && req.UserName != null && req.UserPasswordEnc != null;
        // Other tokens are refused: anything that is not anonymous, not an X509 token with a
        // certificate, and not a user-name token carrying both a name and a password. The log line
        // shows whether fields were present, not their values.
        if (!isBasic128) { _server.Log($"ua-identity: 拒绝未知令牌 tok={req.TokenId.Namespace}:{req.TokenId.Numeric} user={(req.UserName == null ? "null" : "set")} cert={(req.TokenCertificate == null ? "null" : req.TokenCertificate.Length + "B")}"); return UaStatus.BadIdentityTokenRejected; }
        // User-name tokens need a configured AuthUser. With none configured they are refused, even
        // though anonymous would then be allowed.
        if (_server.Options.AuthUser.Length == 0) return UaStatus.BadIdentityTokenRejected; // 服务器未启用认证时拒绝 UserName 令牌
        // Starts as the raw bytes, which serve as the plaintext password when PasswordAlg is
        // empty.
        byte[] pwBytes = req.UserPasswordEnc!;
        // None 通道 asyncua 客户端常明文发 UserName 密码（PasswordAlg 空），也按明文比对
        if (!string.IsNullOrEmpty(req.PasswordAlg))
        {
            // A non-empty algorithm URI must end with "Basic128Rsa15", and a server certificate
            // must be present to hold the decryption key.
            if (!req.PasswordAlg!.EndsWith("Basic128Rsa15", StringComparison.Ordinal) || _server.ServerCertificate == null) return UaStatus.BadIdentityTokenRejected;
            try
            {
                var dec = UaSecurity.DecryptBasic128Rsa15(_server.ServerCertificate, pwBytes);
                // OPC UA Part 4 §7.36.2.2：解密载荷格式 = [4B little-endian 密码长度][密码][可选 ServerNonce]
                int off = 0;
                // The 4-byte length prefix is recognised only when it equals the remaining length.
                // For example, 40 decrypted bytes starting with 36 give off = 4. Otherwise the
                // whole buffer is the payload.
                if (dec.Length >= 4 && BitConverter.ToInt32(dec, 0) == dec.Length - 4) off = 4;
                int len = dec.Length - off;
                // 载荷也可是 pw[+ServerNonce]（无长度前缀，兼容 asyncua 客户端）
                if (sessionNonce != null && sessionNonce.Length > 0 && len >= sessionNonce.Length)
                {
                    // A trailing copy of the session nonce is stripped. "secret" followed by a
                    // 32-byte nonce is 38 bytes with off = 0, so len drops from 38 to 6. If the
                    // tail differs, len is left unchanged.
                    bool match = true;
                    for (int k = 0; k < sessionNonce.Length; k++)
                        if (dec[off + len - sessionNonce.Length + k] != sessionNonce[k]) { match = false; break; }
                    if (match) len -= sessionNonce.Length;
                }
                // Copies out just the password bytes; the length prefix and nonce suffix are
                // excluded.
                pwBytes = dec.AsSpan(off, len).ToArray();
                UaChannelDebug.Log($"  basic128 dec: raw={dec.Length} off={off} pwlen={len} nonce={sessionNonce?.Length ?? 0}");
            }
            catch (UaCodecException) { return UaStatus.BadIdentityTokenRejected; }
            catch (System.Security.Cryptography.CryptographicException) { return UaStatus.BadIdentityTokenRejected; }
        }
        // The password bytes are decoded as UTF-8, and both strings are compared with ordinal ==.
        // The user name must match AuthUser exactly.
        bool credentialsMatch = req.UserName == _server.Options.AuthUser &&
                      System.Text.Encoding.UTF8.GetString(pwBytes) == _server.Options.AuthPassword;
        return credentialsMatch ? UaStatus.Good : UaStatus.BadIdentityTokenRejected;
    }

    private void HandleSendKeepAlive(UaReceived msg, UaReader r)
    {
        // Refreshes the session's activity time and returns the server's current UTC time. With no
        // session, the status is BadSessionIdInvalid.
        var h = UaStructs.RequestHeader.Read(r);
        var status = UaStatus.Good;
        lock (_sync)
        {
            if (_session == null) { status = UaStatus.BadSessionIdInvalid; }
            else _session.LastActivityUtc = System.DateTime.UtcNow;
        }
        var w = new UaWriter(); w.TypeId(UaSv.SendKeepAliveResp);
        UaStructs.WriteResponseHeader(w, h.RequestHandle, status);
        w.DateTime(System.DateTime.UtcNow);
        Send(msg.RequestId, w);
    }

    private void HandleCloseSession(UaReceived msg, UaReader r)
    {
        // Stops subscriptions, drops the session and clears activation in one locked step. Later
        // services fault until a new CreateSession and ActivateSession.
        var h = UaStructs.RequestHeader.Read(r);
        bool hadSession;
        lock (_sync)
        {
            hadSession = _session != null;
            // Must run before _session is cleared, because it reaches the subscription map through
            // _session.
            StopAllSubscriptions();
            _session = null;
            _activated = false;
        }
        // Logs only when a session existed; the reply is Good either way.
        if (hadSession) _server.Log($"[INFO] 客户端会话关闭 remote={_ch.RemoteEndpoint}");
        var w = new UaWriter(); w.TypeId(UaSv.CloseSessionResp);
        UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
        Send(msg.RequestId, w);
    }

    private void StopAllSubscriptions()
    {
        // Callers hold _sync. Setting Stopped lets each sampler thread exit after its current
        // sleep. Clearing the map makes Publish, Republish and the item services treat the ids as
        // gone.
        if (_session == null) return;
        foreach (var s in _session.Subs.Values) s.Stopped = true;
        _session.Subs.Clear();
    }

    private void Send(uint requestId, UaWriter w)
    {
        // Handler replies carry the current token. The pump sends directly on the channel because
        // it already holds _sync.
        lock (_sync) _ch.Send(UaMsgType.Msg, requestId, w.ToArray(), _tokenId);
    }

    private void RespondSessionFault(UaReceived msg, UaReader r)
    {
        // Reads the header only to echo its handle in the fault.
        var h = UaStructs.RequestHeader.Read(r);
        var w = new UaWriter(); w.TypeId(UaSv.ServiceFaultEnc);
        UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.BadSessionIdInvalid);
        Send(msg.RequestId, w);
    }

    private void RespondUnsupported(uint requestId, uint requestHandle)
    {
        // The fault echoes the handle the caller already read from the request header.
        var w = new UaWriter(); w.TypeId(UaSv.ServiceFaultEnc);
        UaStructs.WriteResponseHeader(w, requestHandle, UaStatus.BadServiceUnsupported);
        Send(requestId, w);
    }

    public void Dispose()
    {
        // Returns at once when already stopping, so repeated calls, such as the one in RecvLoop's
        // finally block, do nothing more.
        if (_stop) return;
        _stop = true;
        // Wakes the pump so it sees _stop without waiting out its 100 ms timeout.
        _wake.Set();
        // The remote address is captured before the channel is disposed, for the closing log line.
        var remote = _ch.RemoteEndpoint;
        // Errors while closing the channel are swallowed, so subscription cleanup and server
        // deregistration still run.
        try { _ch.Dispose(); } catch { }
        // Stops the samplers but leaves the session object in place.
        lock (_sync) StopAllSubscriptions();
        _server.RemoveConnection(this);
        _server.Log($"[INFO] 客户端连接关闭 remote={remote}");
    }

    // ======================= HistoryRead / HistoryUpdate =======================

    /// <summary>
    /// HistoryReadRequest(664) → HistoryReadResponse(667)。
    /// 仅支持 ReadRawModifiedDetails，且仅 IUaHistorySource 后端支持；否则
    /// BadHistoryOperationUnsupported。HistoryData 编码：Int32(count) + 每个 DataValue。
    /// ContinuationPoint 编码：UTF-8 文本 "v1|dev|meas|lastTimeUs|endTextOrMAX"。
    /// </summary>
    private void HandleHistoryRead(UaReceived msg, UaReader r)
    {
        // Each node is answered separately, so one bad node does not change the overall Good
        // header.
        var req = UaStructs.HistoryReadRequest.ReadBody(r);
        var w = new UaWriter(); w.TypeId(UaSv.HistoryReadResp);
        UaStructs.WriteResponseHeader(w, req.Header.RequestHandle, UaStatus.Good);
        // One HistoryReadResult per requested node, in request order.
        w.Int32(req.Nodes.Count);
        foreach (var n in req.Nodes) WriteHistoryResult(w, req, n);
        w.Int32(-1); // DiagnosticInfos 空
        Send(msg.RequestId, w);
    }

    private void WriteHistoryResult(UaWriter w, UaStructs.HistoryReadRequest req, UaStructs.HistoryReadValueIdEntry n)
    {
        // The result starts as Good with no continuation point and no values. Each failing branch
        // below changes only the status.
        UaStatus result = UaStatus.Good;
        byte[]? cp = null;
        var dvs = new List<UaDataValue>();
        var k = NodeKey.From(n.Node);

        // Checks run in order. Non-raw details are unsupported, and a release request succeeds
        // with no data. Non-tag nodes are unknown, and a source without IUaHistorySource cannot
        // serve history.
        if (!req.DetailsRaw) result = UaStatus.BadHistoryOperationUnsupported;
        else if (req.ReleaseContinuationPoints) result = UaStatus.Good;
        else if (k.Kind != NodeKey.KindType.Var) result = UaStatus.BadNodeIdUnknown;
        else if (_server.Source is not IUaHistorySource) result = UaStatus.BadHistoryOperationUnsupported;
        else
        {
            // 解析 ContinuationPoint（"v1|dev|meas|lastUs|endText"）或从零起算
            long sUs = 0, eUs = long.MaxValue;
            bool badCp = false;
            // A continuation point must start with "v1", name the same device and measurement as
            // the node, and carry a numeric start and an end that is numeric or "MAX". For
            // example, "v1|d|m|5000|MAX" resumes from 5000 µs with no end bound.
            if (n.ContinuationPoint is { Length: > 0 })
            {
                var s = System.Text.Encoding.UTF8.GetString(n.ContinuationPoint);
                var parts = s.Split('|');
                if (parts.Length != 5 || parts[0] != "v1" || parts[1] != k.Dev || parts[2] != k.Meas || !long.TryParse(parts[3], out sUs)) badCp = true;
                else if (parts[4] == "MAX") eUs = long.MaxValue; else if (!long.TryParse(parts[4], out eUs)) badCp = true;
            }
            else
            {
                // Without a continuation point, a missing start or end becomes long.MinValue or
                // long.MaxValue, leaving that side of the range open.
                var sUtc = UaStructs.HistoryReadRequest.EffectiveStart(req.StartUtc);
                var eUtc = UaStructs.HistoryReadRequest.EffectiveEnd(req.EndUtc);
                sUs = sUtc.HasValue ? ToUnixUs(sUtc.Value) : long.MinValue;
                eUs = eUtc.HasValue ? ToUnixUs(eUtc.Value) : long.MaxValue;
            }
            if (badCp) result = UaStatus.BadContinuationPointInvalid;
            else
            {
                // Asks the source for one value more than requested, to learn whether more remain:
                // NumValuesPerNode 100 requests 101. With 0 the cap is 0, and every value the
                // source returns is sent.
                int cap = req.NumValuesPerNode > 0 ? (int)req.NumValuesPerNode + 1 : 0;
                var src = ((IUaHistorySource)_server.Source).ReadRaw(k.Dev, k.Meas, sUs, eUs, cap);
                var serverTs = System.DateTime.UtcNow;
                bool capped = false;
                for (int i = 0; i < src.Count; i++)
                {
                    // Stops at the requested count. The extra value is not returned but marks the
                    // result as capped.
                    if (req.NumValuesPerNode > 0 && i == (int)req.NumValuesPerNode) { capped = true; break; }
                    var t = src[i];
                    var st = (t.Quality & 0xC0) == 0xC0 ? UaStatus.Good : UaStatus.BadCommunicationError;
                    // Each value keeps its own source time, and the whole batch shares one server
                    // timestamp.
                    dvs.Add(new UaDataValue(new UaVariant(t.Value), st, t.SourceUtc, serverTs));
                }
                // The next continuation point starts at the time of the first unreturned value and
                // keeps the original end.
                if (capped && src.Count > 0)
                {
                    // With 100 requested and 101 returned, src[100] supplies lastUs.
                    var lastUs = TimeUsOf(src[(int)req.NumValuesPerNode]);
                    var endText = eUs == long.MaxValue ? "MAX" : eUs.ToString();
                    cp = System.Text.Encoding.UTF8.GetBytes($"v1|{k.Dev}|{k.Meas}|{lastUs}|{endText}");
                }
            }
        }

        // Every result is written with its code, a continuation point (null when complete) and a
        // HistoryData extension object, which is empty on failure.
        w.UInt32(result.Code);
        w.ByteString(cp);
        var inner = new UaWriter();
        inner.Int32(dvs.Count);
        foreach (var dv in dvs) dv.WriteTo(inner);
        new UaExtensionObject(NodeId.Num(0, UaSv.HistoryDataEnc), inner.ToArray()).WriteTo(w);
    }

    private void HandleHistoryUpdate(UaReceived msg, UaReader r)
    {
        // Each details entry gets its own result, in request order, under a Good header.
        var req = UaStructs.HistoryUpdateRequest.ReadBody(r);
        var w = new UaWriter(); w.TypeId(UaSv.HistoryUpdateResp);
        UaStructs.WriteResponseHeader(w, req.Header.RequestHandle, UaStatus.Good);
        w.Int32(req.Details.Count);
        foreach (var eo in req.Details) WriteHistoryUpdateResult(w, eo);
        // Empty DiagnosticInfos for the whole response.
        w.Int32(-1);
        Send(msg.RequestId, w);
    }

    private void WriteHistoryUpdateResult(UaWriter w, UaExtensionObject eo)
    {
        UaStatus result = UaStatus.Good;
        int replaced = 0;
        // Only UpdateDataDetails with an encoded body is handled. Any other details type gets
        // BadHistoryOperationUnsupported.
        if (eo.TypeId.Numeric != UaSv.UpdateDataDetailsEnc || eo.Encoded == null)
            result = UaStatus.BadHistoryOperationUnsupported;
        else
        {
            // Each details object is decoded with its own reader, so stopping early or leaving
            // values unread cannot misalign the next one.
            var rr = new UaReader(eo.Encoded);
            var nid = NodeId.ReadFrom(rr);
            var k = NodeKey.From(nid);
            // The update type is read and discarded, and every type takes the same write path.
            rr.Int32(); // PerformUpdateType
            int count = rr.Int32();
            var points = new List<UaTagValue>();

            // For non-tag nodes, or sources without IUaHistoryUpdate, the values are not decoded
            // at all.
            if (k.Kind != NodeKey.KindType.Var) result = UaStatus.BadNodeIdUnknown;
            else if (_server.Source is not IUaHistoryUpdate writer) result = UaStatus.BadHistoryOperationUnsupported;
            else
            {
                for (int i = 0; i < count; i++)
                {
                    var dv = UaDataValue.ReadFrom(rr);
                    // A single value without a source timestamp, or with a null value, fails the
                    // whole details object, and points gathered so far are discarded.
                    if (!dv.SourceTimestamp.HasValue || dv.Value.Value == null)
                    { result = UaStatus.BadHistoryOperationInvalid; points.Clear(); break; }
                    // A Good status becomes quality 0xC0 and any other status becomes 0, matching
                    // the mask used when reading.
                    ushort q = dv.Status.IsGood ? (ushort)0xC0 : (ushort)0;
                    points.Add(new UaTagValue(dv.Value.Value!, q, dv.SourceTimestamp!.Value));
                }
                if (result.IsGood)
                {
                    // A null result from the source counts as Good, and an exception becomes
                    // BadHistoryOperationInvalid.
                    try { result = writer.UpdateHistory(k.Dev, k.Meas, points) ?? UaStatus.Good; }
                    catch (System.Exception) { result = UaStatus.BadHistoryOperationInvalid; }
                    // Per-point results are written only on success, one Good per point. On
                    // failure the operation results array is empty.
                    if (result.IsGood) replaced = points.Count;
                }
            }
        }
        w.UInt32(result.Code);
        w.Int32(replaced);
        for (int i = 0; i < replaced; i++) w.UInt32(UaStatus.Good.Code);
        // Empty DiagnosticInfos for this result.
        w.Int32(-1);
    }

    /// <summary>
    /// .NET ticks are 100 ns, so dividing by 10 gives microseconds: one second after the epoch is
    /// 10,000,000 ticks, or 1,000,000 µs. ToUniversalTime treats an Unspecified kind as local time.
    /// </summary>
    private static long ToUnixUs(System.DateTime utc) => (utc.ToUniversalTime() - UnixEpochUtc).Ticks / 10L;
    /// <summary>
    /// History values are positioned by their source time, not by when they were stored.
    /// </summary>
    private static long TimeUsOf(UaTagValue t) => ToUnixUs(t.SourceUtc);

    // ======================= Browse / Read =======================

    /// <summary>把 NodeId 分类：系统 Root/Objects/Server 虚拟节点 + rtdb/标签设备树。</summary>
    private readonly struct NodeKey
    {
        public NodeKey(KindType k, string dev = "", string meas = "") { Kind = k; Dev = dev; Meas = meas; }
        public KindType Kind { get; } public string Dev { get; } public string Meas { get; }

        /// <summary>
        /// The enum order matters: ReadAttr treats kinds at or below Objects85 as namespace-0
        /// system nodes.
        /// </summary>
        public enum KindType { Root84, Objects85, Rtdb, Dev, Var, ServerState, TypeNode, Unknown }

        /// <summary>
        /// Namespace 0 maps a fixed set of numeric ids. Namespace-1 string ids map to "rtdb",
        /// "dev/&lt;device&gt;" or "&lt;device&gt;.&lt;measurement&gt;", and everything else is
        /// Unknown.
        /// </summary>
        public static NodeKey From(NodeId id)
        {
            if (id.Namespace == 0)
                return id.Numeric switch
                {
                    84 => new NodeKey(KindType.Root84),
                    85 => new NodeKey(KindType.Objects85),
                    2259 => new NodeKey(KindType.ServerState),
                    63 => new NodeKey(KindType.TypeNode),
                    _ => new NodeKey(KindType.Unknown)
                };
            if (id.Namespace == 1 && id.Text != null)
            {
                var t = id.Text;
                if (t == "rtdb") return new NodeKey(KindType.Rtdb);
                // The "dev/" prefix is checked first, so "dev/a.b" is the device "a.b", not a
                // variable.
                if (t.StartsWith("dev/", System.StringComparison.Ordinal)) return new NodeKey(KindType.Dev, t[4..]);
                int dot = t.IndexOf('.');
                // Splits at the first dot, which must be neither first nor last. "boiler.temp.max"
                // gives device "boiler" and measurement "temp.max", while ".x" and "x." are
                // Unknown.
                if (dot > 0 && dot < t.Length - 1) return new NodeKey(KindType.Var, t[..dot], t[(dot + 1)..]);
            }
            return new NodeKey(KindType.Unknown);
        }

        /// <summary>
        /// The inverse of From for every known kind. Unknown maps to the null NodeId.
        /// </summary>
        public NodeId ToNodeId() => Kind switch
        {
            KindType.Root84 => NodeId.Num(0, 84),
            KindType.Objects85 => NodeId.Num(0, 85),
            KindType.Rtdb => NodeId.Str(1, "rtdb"),
            KindType.Dev => NodeId.Str(1, "dev/" + Dev),
            KindType.Var => NodeId.Str(1, Dev + "." + Meas),
            KindType.ServerState => NodeId.Num(0, 2259),
            KindType.TypeNode => NodeId.Num(0, 63),
            _ => NodeId.Null
        };
    }

    /// <summary>
    /// Namespace-0 reference and type ids used to build browse results and to filter them.
    /// </summary>
    private static readonly NodeId OrganizesType = NodeId.Num(0, 35);
    private static readonly NodeId HasComponentType = NodeId.Num(0, 47);
    private static readonly NodeId HasTypeDefType = NodeId.Num(0, 40);
    private static readonly NodeId BaseDataVarType = NodeId.Num(0, 63);

    /// <summary>
    /// Wraps the target and type definition as ExpandedNodeIds with no namespace URI or server
    /// index.
    /// </summary>
    private static UaStructs.UaReference Ref(NodeId refType, bool forward, NodeId target, ushort bnNs, string bn, string displayName, uint nodeClass, NodeId typeDef) =>
        new()
        {
            ReferenceType = refType, IsForward = forward,
            Target = new ExpandedNodeId(target, target.Namespace, false, 0, null),
            BrowseNameNs = bnNs, BrowseName = bn, DisplayName = displayName, NodeClass = nodeClass,
            TypeDefinition = new ExpandedNodeId(typeDef, typeDef.Namespace, false, 0, null)
        };

    /// <summary>
    /// Children are computed from ListTags on every call, so browsing reflects the source's current
    /// tag list.
    /// </summary>
    private List<UaStructs.UaReference> BrowseForward(NodeKey key)
    {
        var refs = new List<UaStructs.UaReference>();
        switch (key.Kind)
        {
            case NodeKey.KindType.Root84:
                // Root → Objects（运维工具走 Root 能到的业务树）
                refs.Add(Ref(OrganizesType, true, NodeId.Num(0, 85), 0, "Objects", "Objects", 1, NodeId.Null));
                break;
            case NodeKey.KindType.Objects85:
                refs.Add(Ref(OrganizesType, true, NodeId.Str(1, "rtdb"), 1, "rtdb", "RTDB", /* Object */ 1, NodeId.Null));
                break;
            case NodeKey.KindType.Rtdb:
                // 每设备一个 Object
                foreach (var d in _server.Source.ListTags().Select(t => t.Device).Distinct(System.StringComparer.Ordinal).OrderBy(d => d, System.StringComparer.Ordinal))
                    refs.Add(Ref(OrganizesType, true, NodeId.Str(1, "dev/" + d), 1, d, d, 1, NodeId.Null));
                break;
            case NodeKey.KindType.Dev:
                // Tags of one device, sorted by measurement. Each becomes a Variable referenced by
                // HasComponent, with BaseDataVariableType as its type definition.
                foreach (var t in _server.Source.ListTags().Where(t => t.Device == key.Dev).OrderBy(t => t.Measurement, System.StringComparer.Ordinal))
                    refs.Add(Ref(HasComponentType, true, NodeId.Str(1, t.Device + "." + t.Measurement),
                        1, t.Measurement, t.Measurement, /* Variable */ 2, BaseDataVarType));
                break;
            case NodeKey.KindType.Var:
                // A tag variable's only forward reference points at BaseDataVariableType, with
                // node class 0.
                refs.Add(Ref(HasTypeDefType, true, BaseDataVarType, 0, "HasTypeDefinition", "HasTypeDefinition", 0, NodeId.Null));
                break;
        }
        return refs;
    }

    /// <summary>Inverse 方向：从子往"上"走的引用。Objects→Root、子→父。</summary>
    private static List<UaStructs.UaReference> BrowseBackward(NodeKey key, string appName)
    {
        // One parent per kind. Root, ServerState, TypeNode and Unknown get no inverse references.
        return key.Kind switch
        {
            NodeKey.KindType.Objects85 => new() { Ref(OrganizesType, false, NodeId.Num(0, 84), 0, "Root", "Root", 1, NodeId.Null) },
            NodeKey.KindType.Rtdb => new() { Ref(OrganizesType, false, NodeId.Num(0, 85), 0, "Objects", "Objects", 1, NodeId.Null) },
            NodeKey.KindType.Dev => new() { Ref(OrganizesType, false, NodeId.Str(1, "rtdb"), 1, "rtdb", "RTDB", 1, NodeId.Null) },
            NodeKey.KindType.Var => new() { Ref(HasComponentType, false, NodeId.Str(1, "dev/" + key.Dev), 1, key.Dev, key.Dev, 1, NodeId.Null) },
            _ => new()
        };
    }

    private static bool RefTypeMatches(NodeId want, NodeId candidate)
    {
        // 命名空间 0：空/References 通配，NonHierarchical 仅 HasTypeDefinition，层级类引用匹配 Organizes/HasComponent；其余按字面量比较
        if (want.Namespace != 0) return want == candidate;
        // Asking for HierarchicalReferences (33) matches both Organizes and HasComponent. Asking
        // for Organizes (35) matches Organizes alone. Ids in other namespaces need exact equality.
        return want.Numeric switch
        {
            0 or 31 => true,
            32 => candidate == HasTypeDefType,
            33 => candidate == OrganizesType || candidate == HasComponentType,
            34 => candidate == HasComponentType, // HasChild 之下只有 HasComponent；Organizes(35) 按字面量比较
            _ => want == candidate,
        };
    }

    /// <summary>
    /// A mask of 0 accepts every class, while mask 2 keeps Variables and drops Objects (1).
    /// </summary>
    private static bool ClassMatches(uint mask, uint nodeClass) => mask == 0 || (mask & nodeClass) != 0;

    private void HandleBrowse(UaReceived msg, UaReader r)
    {
        var req = UaStructs.BrowseRequest.ReadBody(r);
        var w = new UaWriter(); w.TypeId(UaSv.BrowseResp);
        UaStructs.WriteResponseHeader(w, req.Header.RequestHandle, UaStatus.Good);
        w.Int32(req.NodesToBrowse.Count);
        foreach (var b in req.NodesToBrowse)
        {
            // Each requested node gets its own result. Unknown nodes get BadNodeIdUnknown and an
            // empty reference list.
            var key = NodeKey.From(b.Node);
            if (key.Kind == NodeKey.KindType.Unknown) { w.UInt32(UaStatus.BadNodeIdUnknown.Code); w.ByteString(null); w.Int32(0); continue; }
            var refs = new List<UaStructs.UaReference>();
            // Direction 0 is forward, 1 is inverse and 2 is both. Any other value yields no
            // references.
            if (b.Direction is 0 or 2) refs.AddRange(BrowseForward(key));
            if (b.Direction is 1 or 2) refs.AddRange(BrowseBackward(key, _server.Options.ApplicationName));
            // The reference type and node-class mask filter the combined list before encoding.
            var filtered = refs.Where(rd => RefTypeMatches(b.ReferenceType, rd.ReferenceType) && ClassMatches(b.NodeClassMask, rd.NodeClass)).ToList();
            w.UInt32(UaStatus.Good.Code);
            w.ByteString(null); // 无续点；结果全量返回
            w.Int32(filtered.Count);
            foreach (var rd in filtered)
            {
                // Each ReferenceDescription is encoded field by field in the order the response
                // expects.
                rd.ReferenceType.WriteTo(w);
                w.Byte(rd.IsForward ? (byte)1 : (byte)0);
                rd.Target.WriteTo(w);
                new QualifiedName(rd.BrowseNameNs, rd.BrowseName).WriteTo(w);
                new LocalizedText(null, rd.DisplayName).WriteTo(w);
                w.UInt32(rd.NodeClass);
                rd.TypeDefinition.WriteTo(w);
            }
        }
        // Empty DiagnosticInfos after all the browse results.
        w.Int32(-1); // DiagnosticInfos 空
        Send(msg.RequestId, w);
    }

    private void HandleBrowseNext(UaReceived msg, UaReader r)
    {
        // Browse never issues continuation points, so every point given here is reported invalid,
        // unless the client is only releasing them, which succeeds.
        var h = UaStructs.RequestHeader.Read(r);
        bool release = r.Byte() != 0;
        int n = r.Int32();
        // The points are read only to advance the reader.
        for (int i = 0; i < n; i++) r.ByteString();
        var w = new UaWriter(); w.TypeId(UaSv.BrowseNextResp);
        UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
        w.Int32(n);
        for (int i = 0; i < n; i++)
        {
            w.UInt32(release ? UaStatus.Good.Code : UaStatus.BadContinuationPointInvalid.Code);
            w.ByteString(null);
            w.Int32(0);
        }
        w.Int32(-1);
        Send(msg.RequestId, w);
    }

    private void HandleRegisterNodes(UaReceived msg, UaReader r)
    {
        // Echoes the given node ids unchanged as the registered ids, without creating any server
        // state.
        var h = UaStructs.RequestHeader.Read(r);
        int n = r.Int32();
        var ids = new NodeId[n];
        for (int i = 0; i < n; i++) ids[i] = NodeId.ReadFrom(r);
        var w = new UaWriter(); w.TypeId(UaSv.RegisterNodesResp);
        UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
        w.Int32(n);
        foreach (var id in ids) id.WriteTo(w);
        Send(msg.RequestId, w);
    }

    private void HandleTranslatePaths(UaReceived msg, UaReader r)
    {
        // Resolves each path by walking forward references by browse name from the start node.
        var h = UaStructs.RequestHeader.Read(r);
        int n = r.Int32();
        var w = new UaWriter(); w.TypeId(UaSv.TranslateBrowsePathsResp);
        UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
        w.Int32(n);
        for (int i = 0; i < n; i++)
        {
            var start = NodeId.ReadFrom(r);
            int rc = r.Int32();
            var names = new QualifiedName[rc];
            for (int j = 0; j < rc; j++)
            {
                // The reference type and both flags are read only to keep the reader aligned.
                // Matching below uses browse names alone.
                var _ = NodeId.ReadFrom(r);
                byte fwd = r.Byte();
                byte inv = r.Byte();
                names[j] = QualifiedName.ReadFrom(r);
            }
            NodeId? cur = start;
            bool ok = true;
            // Only the Name part is compared, ordinally. From Objects (i=85), the path rtdb /
            // boiler / temp resolves to ns=1 "rtdb", then "dev/boiler", then "boiler.temp".
            for (int j = 0; j < rc && ok; j++)
            {
                var key = NodeKey.From(cur.Value);
                var refs = BrowseForward(key);
                var hit = refs.Find(rd => string.Equals(rd.BrowseName, names[j].Name, System.StringComparison.Ordinal));
                if (hit == null) { ok = false; break; }
                cur = hit.Target.Node;
            }
            // A failed step gives BadBrowseNameInvalid with no targets. An empty path resolves to
            // the start node itself.
            w.UInt32(ok ? UaStatus.Good.Code : UaStatus.BadBrowseNameInvalid.Code);
            w.Int32(ok ? 1 : 0);
            if (ok)
            {
                var target = cur!.Value;
                new ExpandedNodeId(target, target.Namespace, false, 0, null).WriteTo(w);
                // The whole path was consumed, so no element remains.
                w.UInt32(0); // RemainingPathIndex
            }
        }
        w.Int32(-1);
        Send(msg.RequestId, w);
    }

    // ======================= Read（当前值主路径）=======================

    private static int BuiltinTypeId(string dataType) => dataType.Trim().ToLowerInvariant() switch
    {
        "boolean" or "bool" => UaVariant.TypeBoolean,
        "sbyte" => UaVariant.TypeSByte,
        "byte" => UaVariant.TypeByte,
        "int16" or "short" => UaVariant.TypeInt16,
        "uint16" => UaVariant.TypeUInt16,
        "int32" or "int" => UaVariant.TypeInt32,
        "uint32" => UaVariant.TypeUInt32,
        "long" or "int64" => UaVariant.TypeInt64,
        "uint64" => UaVariant.TypeUInt64,
        "float" or "single" => UaVariant.TypeFloat,
        "double" => UaVariant.TypeDouble,
        "string" => UaVariant.TypeString,
        "datetime" => UaVariant.TypeDateTime,
        _ => UaVariant.TypeString
    };

    /// <summary>
    /// Returns a status and fills dv. HandleRead encodes only dv, so the status inside the
    /// DataValue is what the client sees.
    /// </summary>
    private UaStatus ReadAttr(NodeKey key, uint attr, out UaDataValue dv)
    {
        var now = System.DateTime.UtcNow;
        // Starts as an invalid-attribute result; every branch below either overwrites it or keeps
        // that meaning.
        dv = UaDataValue.Bad(UaStatus.BadAttributeIdInvalid);
        // 通用节点元数据（任意已知节点类型都返）
        if (key.Kind != NodeKey.KindType.Unknown)
        {
            // NodeId, WriteMask and UserWriteMask are answered for every known node kind before
            // the kind-specific attributes, and the write masks are 0.
            if (attr == UaSv.AttrNodeId) { dv = GoodV(new UaVariant(key.ToNodeId()), now); return UaStatus.Good; }
            if (attr is UaSv.AttrWriteMask or UaSv.AttrUserWriteMask)
            { dv = GoodV(new UaVariant(0u), now); return UaStatus.Good; }
        }
        switch (key.Kind)
        {
            case NodeKey.KindType.Var:
            {
                // The tag is read for any attribute of a variable, including attributes that never
                // use the value.
                var tv = _server.Source.ReadTag(key.Dev, key.Meas);
                if (attr == UaSv.AttrValue)
                {
                    // A tag the source no longer knows is reported as BadNodeIdUnknown inside the
                    // DataValue.
                    if (tv is null) { dv = new UaDataValue(UaVariant.Null, UaStatus.BadNodeIdUnknown, now, now); return UaStatus.BadNodeIdUnknown; }
                    var st = (tv.Quality & 0xC0) == 0xC0 ? UaStatus.Good : UaStatus.BadCommunicationError;
                    dv = new UaDataValue(new UaVariant(tv.Value), st, tv.SourceUtc, now);
                    return UaStatus.Good;
                }
                if (attr == UaSv.AttrDataType)
                {
                    var m = FindTagMeta(key);
                    if (m == null) return FailAttr(out dv, now);
                    // DataType comes from the tag's metadata string through BuiltinTypeId, and
                    // unrecognised names report String.
                    dv = GoodV(new UaVariant(NodeId.Num(0, (uint)BuiltinTypeId(m.DataType))), now);
                    return UaStatus.Good;
                }
                // -1 marks a scalar value rank.
                if (attr == UaSv.AttrValueRank) { dv = GoodV(new UaVariant(-1), now); return UaStatus.Good; }
                if (attr == UaSv.AttrAccessLevel || attr == UaSv.AttrUserAccessLevel)
                {
                    var m = FindTagMeta(key);
                    if (m == null) return FailAttr(out dv, now);
                    // CurrentRead=0x01 + CurrentWrite=0x02
                    dv = GoodV(new UaVariant((byte)(m.Writable ? 0x01 | 0x02 : 0x01)), now);
                    return UaStatus.Good;
                }
                if (attr == UaSv.AttrDescription) { dv = GoodV(new UaVariant(new LocalizedText(null, string.Empty)), now); return UaStatus.Good; }
                if (attr == UaSv.AttrBrowseName) { dv = GoodV(new UaVariant(new QualifiedName(1, key.Meas)), now); return UaStatus.Good; }
                if (attr == UaSv.AttrDisplayName) { dv = GoodV(new UaVariant(new LocalizedText(null, key.Meas)), now); return UaStatus.Good; }
                if (attr == UaSv.AttrNodeClass) { dv = GoodV(new UaVariant(2), now); return UaStatus.Good; } // Variable
                return FailAttr(out dv, now);
            }
            case NodeKey.KindType.ServerState: // Server/ServerStatus/State = Int32 Running(0)
                switch (attr)
                {
                    case UaSv.AttrValue: dv = GoodV(new UaVariant(0), now); return UaStatus.Good;
                    case UaSv.AttrDataType: dv = GoodV(new UaVariant(NodeId.Num(0, UaVariant.TypeInt32)), now); return UaStatus.Good;
                    case UaSv.AttrNodeClass: dv = GoodV(new UaVariant(2), now); return UaStatus.Good;
                    case UaSv.AttrBrowseName: dv = GoodV(new UaVariant(new QualifiedName(0, "State")), now); return UaStatus.Good;
                    case UaSv.AttrDisplayName: dv = GoodV(new UaVariant(new LocalizedText(null, "State")), now); return UaStatus.Good;
                    case UaSv.AttrDescription: dv = GoodV(new UaVariant(new LocalizedText(null, "Current state of the server.")), now); return UaStatus.Good;
                    default: return FailAttr(out dv, now);
                }
            case NodeKey.KindType.Root84:
            case NodeKey.KindType.Objects85:
            case NodeKey.KindType.Rtdb:
            case NodeKey.KindType.Dev:
            {
                // 系统/设备文件夹节点（Object）
                var name = key.Kind switch {
                    NodeKey.KindType.Root84 or NodeKey.KindType.Objects85 => "Objects",
                    NodeKey.KindType.Rtdb => "rtdb",
                    _ => key.Dev };
                // Relies on enum order: Root84 and Objects85 get a namespace-0 browse name, while
                // Rtdb and Dev get namespace 1.
                bool isSys = key.Kind <= NodeKey.KindType.Objects85;
                switch (attr)
                {
                    case UaSv.AttrNodeClass: dv = GoodV(new UaVariant(1), now); return UaStatus.Good; // Object
                    case UaSv.AttrBrowseName: dv = GoodV(new UaVariant(new QualifiedName(isSys ? (ushort)0 : (ushort)1, name)), now); return UaStatus.Good;
                    case UaSv.AttrDisplayName: dv = GoodV(new UaVariant(new LocalizedText(null, name)), now); return UaStatus.Good;
                    case UaSv.AttrEventNotifier: dv = GoodV(new UaVariant((byte)0), now); return UaStatus.Good;
                    case UaSv.AttrDescription: dv = GoodV(new UaVariant(new LocalizedText(null, string.Empty)), now); return UaStatus.Good;
                    default: return FailAttr(out dv, now);
                }
            }
            case NodeKey.KindType.TypeNode:
                switch (attr)
                {
                    case UaSv.AttrNodeClass: dv = GoodV(new UaVariant(8), now); return UaStatus.Good;
                    case UaSv.AttrBrowseName: dv = GoodV(new UaVariant(new QualifiedName(0, "BaseDataVariableType")), now); return UaStatus.Good;
                    case UaSv.AttrDisplayName: dv = GoodV(new UaVariant(new LocalizedText(null, "BaseDataVariableType")), now); return UaStatus.Good;
                    case UaSv.AttrDescription: dv = GoodV(new UaVariant(new LocalizedText(null, string.Empty)), now); return UaStatus.Good;
                    default: return FailAttr(out dv, now);
                }
        }
        // Only the Unknown kind reaches this point, and BadNodeIdUnknown replaces the earlier
        // default.
        dv = new UaDataValue(UaVariant.Null, UaStatus.BadNodeIdUnknown, now, now);
        return UaStatus.BadNodeIdUnknown;
    }

    /// <summary>
    /// Linear scan of ListTags with ordinal string equality on each call. DataType, AccessLevel and
    /// Write each call it.
    /// </summary>
    private UaTagRef? FindTagMeta(NodeKey key)
    {
        foreach (var t in _server.Source.ListTags()) if (t.Device == key.Dev && t.Measurement == key.Meas) return t;
        return null;
    }

    /// <summary>
    /// Source and server timestamps are both set to the same moment.
    /// </summary>
    private static UaDataValue GoodV(UaVariant v, System.DateTime now) => new(v, UaStatus.Good, now, now);

    /// <summary>
    /// Shared exit for attributes a node kind does not expose.
    /// </summary>
    private static UaStatus FailAttr(out UaDataValue dv, System.DateTime now)
    { dv = new UaDataValue(UaVariant.Null, UaStatus.BadAttributeIdInvalid, now, now); return UaStatus.BadAttributeIdInvalid; }

    /// <summary>
    /// Attributes are answered one node at a time, in request order.
    /// </summary>
    private void HandleRead(UaReceived msg, UaReader r)
    {
        var req = UaStructs.ReadRequest.ReadBody(r);
        var w = new UaWriter(); w.TypeId(UaSv.ReadResp);
        UaStructs.WriteResponseHeader(w, req.Header.RequestHandle, UaStatus.Good);
        w.Int32(req.NodesToRead.Count);
        foreach (var n in req.NodesToRead)
        {
            var key = NodeKey.From(n.Node);
            // The returned status is not used, because dv already carries it.
            ReadAttr(key, n.AttributeId, out var dv);
            dv.WriteTo(w);
        }
        // Empty DiagnosticInfos for the read.
        w.Int32(-1);
        Send(msg.RequestId, w);
    }

    private void HandleWrite(UaReceived msg, UaReader r)
    {
        // Each item is checked and written on its own, so one failure does not stop the rest.
        var req = UaStructs.WriteRequest.ReadBody(r);
        var results = new UaStatus[req.NodesToWrite.Count];
        for (int i = 0; i < req.NodesToWrite.Count; i++)
        {
            var nw = req.NodesToWrite[i];
            var key = NodeKey.From(nw.Node);
            // Checks run in order for each item: tag variable, Value attribute, known tag,
            // writable flag, then a non-null scalar value.
            if (key.Kind != NodeKey.KindType.Var)
                { results[i] = UaStatus.BadNodeIdUnknown; continue; } // 只有标签 Variable 可写
            if (nw.AttributeId != UaSv.AttrValue)
                { results[i] = UaStatus.BadAttributeIdInvalid; continue; }
            var meta = FindTagMeta(key);
            if (meta is null) { results[i] = UaStatus.BadNodeIdUnknown; continue; }
            if (!meta.Writable) { results[i] = UaStatus.BadNotWritable; continue; }
            // Unwraps the DataValue's Variant to its boxed value.
            var val = nw.Value.Value.Value;
            // Null values and arrays are refused before reaching the source. The later TryWrite
            // call reports failure as BadNotWritable.
            if (val is null || nw.Value.Value.IsArray)
                { results[i] = UaStatus.BadNotSupported; continue; }
            // 写入经 IUaSource.TryWrite 下发 RTDB
            bool writeOk = _server.Source.TryWrite(key.Dev, key.Meas, val, out _);
            // 下发失败 → OPC UA 写入失败
            results[i] = writeOk ? UaStatus.Good : UaStatus.BadNotWritable;
        }
        // Results are returned in request order, under a Good header whatever the individual
        // outcomes.
        var w = new UaWriter(); w.TypeId(UaSv.WriteResp);
        UaStructs.WriteResponseHeader(w, req.Header.RequestHandle, UaStatus.Good);
        w.Int32(results.Length);
        foreach (var rs in results) w.UInt32(rs.Code);
        w.Int32(-1);
        Send(msg.RequestId, w);
    }

    // ======================= Subscription / MonitoredItem =======================

    /// <summary>间隔（毫秒）非正或 NaN 时用默认值，否则限制在 50–600000 之间。</summary>
    private static double ClampInterval(double requested, double def) =>
        requested <= 0 || double.IsNaN(requested) ? def : Math.Clamp(requested, 50, 600_000);

    private void HandleCreateSubscription(UaReceived msg, UaReader r)
    {
        // Creates the subscription inside the session, starts its sampler and replies with the
        // values actually applied.
        var req = UaStructs.CreateSubscriptionRequest.ReadBody(r);
        UaConnection.UaSession s;
        UaSubscription sub;
        double interval;
        uint keepAlive, lifetime;
        lock (_sync)
        {
            s = Session();
            // An interval that is 0, negative or NaN becomes 500 ms; any other value is clamped to
            // 50–600,000 ms. So 20 becomes 50 and 1,000,000 becomes 600,000.
            interval = ClampInterval(req.RequestedPublishingInterval, 500);
            // The keep-alive count is at least 2 and the lifetime count at least 3. Larger
            // requests are granted unchanged.
            keepAlive = Math.Max(req.RequestedMaxKeepAliveCount, 2);
            lifetime = Math.Max(req.RequestedLifetimeCount, 3);
            var id = s.NextSubId++;
            // Publishing state follows the request. A disabled subscription's sampler keeps
            // running but skips sampling.
            sub = new UaSubscription(id, interval, lifetime, keepAlive) { Enabled = req.PublishingEnabled };
            s.Subs[sub.Id] = sub;
        }
        // One background thread per subscription, started outside _sync. It runs until the
        // subscription is stopped or the connection is disposed.
        var sampler = new Thread(() => SamplerLoop(sub)) { IsBackground = true, Name = "ua-sampler-" + sub.Id };
        sub.Sampler = sampler;
        sampler.Start();
        // Wakes the pump so the new subscription's keep-alive timing is considered promptly.
        _wake.Set();
        // 响应
        var w = new UaWriter(); w.TypeId(UaSv.CreateSubscriptionResp);
        UaStructs.WriteResponseHeader(w, req.Header.RequestHandle, UaStatus.Good);
        // Returns the revised interval and counts, which can differ from the request.
        w.UInt32(sub.Id);
        w.Double(sub.PublishingInterval);
        w.UInt32(sub.LifetimeCount);
        w.UInt32(sub.KeepAliveCount);
        Send(msg.RequestId, w);
    }

    private void HandleModifySubscription(UaReceived msg, UaReader r)
    {
        // The fields are decoded inline, and fields after the keep-alive count are left unread.
        var h = UaStructs.RequestHeader.Read(r);
        uint sid = r.UInt32();
        double interval = r.Double();
        uint lifetime = r.UInt32();
        uint keepAlive = r.UInt32();
        var w = new UaWriter(); w.TypeId(UaSv.ModifySubscriptionResp);
        lock (_sync)
        {
            var sub = _session != null && _session.Subs.TryGetValue(sid, out var s) ? s : null;
            if (sub == null)
            {
                UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.BadSubscriptionIdInvalid);
                // Zeroed revised values accompany the failure status.
                w.Double(0); w.UInt32(0); w.UInt32(0);
            }
            else
            {
                // Updated under ItemsLock. SamplerLoop reads PublishingInterval without that lock,
                // so a new interval takes effect from the sampler's next sleep.
                lock (sub.ItemsLock)
                {
                    // An invalid requested interval keeps the current one, rather than falling
                    // back to 500 ms.
                    sub.PublishingInterval = ClampInterval(interval, sub.PublishingInterval);
                    sub.LifetimeCount = Math.Max(lifetime, 3);
                    sub.KeepAliveCount = Math.Max(keepAlive, 2);
                }
                UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
                w.Double(sub.PublishingInterval);
                w.UInt32(sub.LifetimeCount);
                w.UInt32(sub.KeepAliveCount);
            }
        }
        Send(msg.RequestId, w);
    }

    private void HandleSetPublishingMode(UaReceived msg, UaReader r)
    {
        var h = UaStructs.RequestHeader.Read(r);
        // One mode flag applies to every listed subscription id.
        bool enable = r.Byte() != 0;
        int n = r.Int32();
        var ids = new uint[n];
        var results = new UaStatus[n];
        for (int i = 0; i < n; i++) ids[i] = r.UInt32();
        var w = new UaWriter(); w.TypeId(UaSv.SetPublishingModeResp);
        lock (_sync)
        {
            for (int i = 0; i < n; i++)
            {
                var sub = _session != null && _session.Subs.TryGetValue(ids[i], out var s) ? s : null;
                results[i] = sub == null ? UaStatus.BadSubscriptionIdInvalid : UaStatus.Good;
                // Unknown ids are reported individually, and known ones switch mode.
                if (sub != null) sub.Enabled = enable;
            }
            UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
            w.Int32(n);
            foreach (var rs in results) w.UInt32(rs.Code);
            w.Int32(-1);
        }
        // Wakes the pump so a re-enabled subscription with queued batches is served promptly.
        _wake.Set();
        Send(msg.RequestId, w);
    }

    private void HandleCreateMonitoredItems(UaReceived msg, UaReader r)
    {
        // Each item's outcome is decided separately and reported in request order.
        var h = UaStructs.RequestHeader.Read(r);
        uint sid = r.UInt32();
        // TimestampsToReturn is read and ignored; sampled values carry both source and server
        // timestamps.
        r.UInt32(); // timestampsToReturn
        int n = r.Int32();
        var items = new UaStructs.MonitoredItemCreateRequest[n];
        // All items are decoded before _sync is taken, so the lock is not held while parsing.
        for (int i = 0; i < n; i++) items[i] = UaStructs.MonitoredItemCreateRequest.Read(r);
        var w = new UaWriter(); w.TypeId(UaSv.CreateMonitoredItemsResp);
        lock (_sync)
        {
            var sub = _session != null && _session.Subs.TryGetValue(sid, out var s) ? s : null;
            if (sub == null)
            {
                // An unknown subscription gets no per-item results.
                UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.BadSubscriptionIdInvalid);
                w.Int32(0); w.Int32(-1); // results / diagnosticInfos
            }
            else
            {
                UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
                w.Int32(n);
                foreach (var mr in items)
                {
                    var key = NodeKey.From(mr.ItemToMonitor.Node);
                    UaStatus itemResult;
                    // The sampling interval defaults to the publishing interval and is reported
                    // back, while SamplerLoop actually polls at the subscription's publishing
                    // interval.
                    var it = new UaMonitoredItem
                    {
                        ClientHandle = mr.ClientHandle,
                        Node = mr.ItemToMonitor.Node,
                        AttrId = mr.ItemToMonitor.AttributeId,
                        SamplingInterval = ClampInterval(mr.SamplingInterval, sub.PublishingInterval),
                    };
                    // The queue size is reported as at least 1, and as 0 for rejected items.
                    uint itemId = 0, revised = Math.Max(mr.QueueSize, 1);
                    // Unknown nodes are refused. EventNotifier items are stored but yield no data,
                    // and other non-Value attributes are refused. Value items on non-tag nodes are
                    // stored but never sampled. Value items on tags or ServerState must pass the
                    // filter check.
                    if (key.Kind == NodeKey.KindType.Unknown) itemResult = UaStatus.BadNodeIdUnknown;
                    else if (it.AttrId == UaSv.AttrEventNotifier)
                    {
                        // Item ids come from the subscription's counter and are assigned only to
                        // stored items.
                        lock (sub.ItemsLock) { itemId = sub.NextItemId++; it.ServerId = itemId; sub.Items.Add(it); }
                        itemResult = UaStatus.Good;
                    }
                    else if (it.AttrId != UaSv.AttrValue)
                    {
                        itemResult = UaStatus.BadAttributeIdInvalid;
                    }
                    else if (key.Kind is not (NodeKey.KindType.Var or NodeKey.KindType.ServerState))
                    {
                        // 文件夹/类型等节点的 Value 监控：接受但不产生变化
                        lock (sub.ItemsLock) { itemId = sub.NextItemId++; it.ServerId = itemId; sub.Items.Add(it); }
                        itemResult = UaStatus.Good;
                    }
                    else if (!TryParseDeadband(mr.Filter, out var deadband, out var filterResult))
                    {
                        itemResult = filterResult;
                    }
                    else
                    {
                        // Stored for the item's change test in the sampler.
                        it.Deadband = deadband;
                        lock (sub.ItemsLock) { itemId = sub.NextItemId++; it.ServerId = itemId; sub.Items.Add(it); }
                        itemResult = UaStatus.Good;
                    }
                    w.UInt32(itemResult.Code);
                    // Rejected items report id 0.
                    w.UInt32(itemId);
                    w.Double(it.SamplingInterval);
                    w.UInt32(itemResult.IsGood ? revised : 0);
                    // No filter result is returned, even when a deadband was accepted.
                    UaExtensionObject.Null.WriteTo(w); // filterResult null
                }
                w.Int32(-1);
            }
        }
        Send(msg.RequestId, w);
    }

    /// <summary>
    /// 解析监控属性的 DataChangeFilter 复合 Filter（通道支持的最小集）。
    /// DataChangeFilter = DataChangeTrigger(UInt32) + DeadbandType(UInt32) + DeadbandValue(Double)。
    /// DeadbandType：0=None→0；1=Absolute→取 DeadbandValue（绝对变化量阈值）；2=Percent→不支持。
    /// 无 Filter（空 ExtensionObject）→ 无死区。格式不符 → BadFilterNotAllowed。
    /// </summary>
    private static bool TryParseDeadband(UaExtensionObject filter, out double deadband, out UaStatus result)
    {
        deadband = 0;
        result = UaStatus.Good;
        // No encoded body means no filter, and therefore no deadband.
        if (filter.Encoded == null) return true; // 空 = 无 Filter
        // typeId 数值 724 = DataChangeFilter_Encoding_DefaultBinary
        if (filter.TypeId.Namespace == 0 && filter.TypeId.Numeric == 724)
        {
            try
            {
                var fr = new UaReader(filter.Encoded);
                // The trigger is read and ignored.
                fr.UInt32(); // Trigger
                uint deadbandType = fr.UInt32();
                double deadbandValue = fr.Double();
                if (deadbandType == 0) { deadband = 0; return true; }   // None
                // Type 1 with value 0.5, for example, gives a deadband of 0.5 for the item's
                // change test.
                if (deadbandType == 1) { deadband = deadbandValue; return true; }  // Absolute：绝对变化量阈值
                result = UaStatus.BadFilterNotAllowed;            // Percent 不支持（需 EU 信息）
                return false;
            }
            catch (UaCodecException) { result = UaStatus.BadFilterNotAllowed; return false; }
        }
        // Any other filter type is refused.
        result = UaStatus.BadFilterNotAllowed;
        return false;
    }

    private void HandleModifyMonitoredItems(UaReceived msg, UaReader r)
    {
        // Fields are read per item inside the lock, because the reader is consumed as each item is
        // processed.
        var h = UaStructs.RequestHeader.Read(r);
        uint sid = r.UInt32();
        r.UInt32(); // timestampsToReturn
        int n = r.Int32();
        var w = new UaWriter(); w.TypeId(UaSv.ModifyMonitoredItemsResp);
        lock (_sync)
        {
            var sub = _session != null && _session.Subs.TryGetValue(sid, out var s) ? s : null;
            // An unknown subscription still gets one Good result per item, after a
            // BadSubscriptionIdInvalid header.
            UaStructs.WriteResponseHeader(w, h.RequestHandle, sub == null ? UaStatus.BadSubscriptionIdInvalid : UaStatus.Good);
            w.Int32(n);
            for (int i = 0; i < n; i++)
            {
                // Every field of each item is read whether or not the item exists, keeping the
                // reader aligned with the next item.
                uint itemId = r.UInt32();
                r.UInt32(); // clientHandle
                double si = r.Double();
                // The new filter is read but not applied, so the previous deadband remains.
                var filter = UaExtensionObject.ReadFrom(r);
                uint queueSize = r.UInt32();
                r.Byte(); // discardOldest
                double revised = 0;
                if (sub != null)
                {
                    lock (sub.ItemsLock)
                    {
                        var it = sub.Items.Find(x => x.ServerId == itemId);
                        // The revised interval defaults to the item's current one. An unknown item
                        // id leaves it at 0.
                        if (it != null) revised = it.SamplingInterval = ClampInterval(si, it.SamplingInterval);
                    }
                }
                // The status is Good for every item, found or not.
                w.UInt32(UaStatus.Good.Code);
                w.Double(revised); w.UInt32(Math.Max(queueSize, 1)); UaExtensionObject.Null.WriteTo(w); // revisedSamplingInterval / revisedQueueSize / filterResult
            }
            w.Int32(-1);
        }
        Send(msg.RequestId, w);
    }

    private void HandleDeleteMonitoredItems(UaReceived msg, UaReader r)
    {
        // All ids are read before the lock is taken.
        var h = UaStructs.RequestHeader.Read(r);
        uint sid = r.UInt32();
        int n = r.Int32();
        var ids = new uint[n];
        for (int i = 0; i < n; i++) ids[i] = r.UInt32();
        var w = new UaWriter(); w.TypeId(UaSv.DeleteMonitoredItemsResp);
        lock (_sync)
        {
            var sub = _session != null && _session.Subs.TryGetValue(sid, out var s) ? s : null;
            UaStructs.WriteResponseHeader(w, h.RequestHandle, sub == null ? UaStatus.BadSubscriptionIdInvalid : UaStatus.Good);
            if (sub != null)
                lock (sub.ItemsLock)
                    foreach (var id in ids) { var it = sub.Items.Find(x => x.ServerId == id); if (it != null) sub.Items.Remove(it); }
            w.Int32(n);
            for (int i = 0; i < n; i++) w.UInt32(UaStatus.Good.Code);
            w.Int32(-1);
        }
        Send(msg.RequestId, w);
    }

    // ======================= 订阅转移 / 删除 / 发布 =======================

    private void HandleTransferSubscriptions(UaReceived msg, UaReader r)
    {
        // Only the subscription ids and the optional flag are decoded.
        var h = UaStructs.RequestHeader.Read(r);
        int n = r.Int32();
        var ids = new uint[n];
        for (int i = 0; i < n; i++) ids[i] = r.UInt32();
        // sendInitialValues, when present, is read and ignored.
        if (n >= 0 && r.Remaining >= 1) r.Byte();
        var w = new UaWriter(); w.TypeId(UaSv.TransferSubscriptionsResp);
        lock (_sync)
        {
            UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
            w.Int32(n);
            foreach (var id in ids)
            {
                // A subscription counts as transferred only if it already belongs to this
                // connection's session; nothing is moved.
                bool ok = _session != null && _session.Subs.ContainsKey(id);
                w.UInt32((ok ? UaStatus.GoodSubscriptionTransferred : UaStatus.BadSubscriptionIdInvalid).Code);
                // No available sequence numbers are reported.
                w.Int32(0); // no available sequence numbers
            }
            w.Int32(-1);
        }
        Send(msg.RequestId, w);
    }

    private void HandleDeleteSubscriptions(UaReceived msg, UaReader r)
    {
        // All ids are read before the lock is taken.
        var h = UaStructs.RequestHeader.Read(r);
        int n = r.Int32();
        var ids = new uint[n];
        for (int i = 0; i < n; i++) ids[i] = r.UInt32();
        var w = new UaWriter(); w.TypeId(UaSv.DeleteSubscriptionsResp);
        lock (_sync)
        {
            UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
            if (_session != null)
                foreach (var id in ids)
                    if (_session.Subs.TryGetValue(id, out var s)) { s.Stopped = true; _session.Subs.Remove(id); }
            w.Int32(n);
            // Good is reported for every id, including unknown ones.
            foreach (var _ in ids) w.UInt32(UaStatus.Good.Code);
            w.Int32(-1);
        }
        Send(msg.RequestId, w);
    }

    private void HandlePublish(UaReceived msg, UaReader r)
    {
        // Only the request id and handle are kept. The pump thread sends the reply later, once a
        // subscription has data or a keep-alive is due.
        var req = UaStructs.PublishRequest.ReadBody(r);
        lock (_sync)
        {
            // 确保会话存在后排队，由派发流程答复
            Session();
            // Queued in arrival order; PumpOnce answers the oldest request first.
            _pendingPublish.Add(new PendingPublish { RequestId = msg.RequestId, Handle = req.Header.RequestHandle });
        }
        // Lets the pump pair this request at once if a subscription already has data waiting.
        _wake.Set();
    }

    /// <summary>Republish：按序号在重传缓冲中查找；找不到则 BadNoCommunication。</summary>
    private void HandleRepublish(UaReceived msg, UaReader r)
    {
        // Looks up one previously sent data message by subscription id and sequence number.
        var h = UaStructs.RequestHeader.Read(r);
        uint sid = r.UInt32();
        uint seq = r.UInt32();
        var w = new UaWriter(); w.TypeId(UaSv.RepublishResp);
        lock (_sync)
        {
            var sub = _session != null && _session.Subs.TryGetValue(sid, out var s) ? s : null;
            (uint storedSeq, byte[] buf)? found = null;
            // Searches the encoded messages that RememberRepublish kept for this subscription.
            if (sub != null)
                foreach (var (storedSeq, buf) in sub.RepublishBuf)
                    if (storedSeq == seq) { found = (storedSeq, buf); break; }
            if (found == null)
            {
                UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.BadNoCommunication);
                // A miss returns BadNoCommunication with an empty NotificationMessage: sequence 0,
                // minimum time and no data.
                w.UInt32(0); w.DateTime(System.DateTime.MinValue); w.Int32(0);
            }
            else
            {
                UaStructs.WriteResponseHeader(w, h.RequestHandle, UaStatus.Good);
                // The stored bytes are the full encoded NotificationMessage, written back
                // verbatim.
                w.Bytes(found.Value.buf);
            }
            w.Int32(-1);
            w.Int32(-1);
        }
        Send(msg.RequestId, w);
    }

    // ======================= 采样与推送 =======================

    /// <summary>后台：按订阅间隔扫描监控项，变化则生成批并触发 Publish。</summary>
    private void SamplerLoop(UaSubscription sub)
    {
        while (!sub.Stopped && !_stop)
        {
            // Sleeps for the publishing interval truncated to whole milliseconds. An interrupt
            // ends the thread.
            try { Thread.Sleep((int)sub.PublishingInterval); } catch (ThreadInterruptedException) { break; }
            // A disabled subscription keeps its thread alive but takes no samples.
            if (!sub.Enabled || sub.Stopped) continue;
            // 拿变化
            var changes = new List<(uint ClientHandle, uint ServerId, UaDataValue Value)>();
            var now = System.DateTime.UtcNow;
            lock (sub.ItemsLock)
            {
                foreach (var it in sub.Items)
                {
                    // Only Value items on tag variables are sampled; other stored items stay
                    // silent.
                    if (it.AttrId != UaSv.AttrValue) continue;
                    var key = NodeKey.From(it.Node);
                    if (key.Kind != NodeKey.KindType.Var) continue;
                    var tv = _server.Source.ReadTag(key.Dev, key.Meas);
                    object? raw = tv?.Value;
                    // it.Changed decides, against LastValue and the item's deadband, whether this
                    // sample is reported.
                    if (!it.Changed(raw)) continue;
                    it.LastValue = raw;
                    it.HasSample = true;
                    // A tag missing from the source is reported with a null value and
                    // BadCommunicationError.
                    var st = tv is null ? UaStatus.BadCommunicationError :
                             (tv.Quality & 0xC0) == 0xC0 ? UaStatus.Good : UaStatus.BadCommunicationError;
                    // Falls back to the sampling time when the tag has no source time.
                    var dv = new UaDataValue(new UaVariant(raw), st,
                        tv?.SourceUtc ?? now, now);
                    changes.Add((it.ClientHandle, it.ServerId, dv));
                }
            }
            // Rounds with no changes add nothing to the outbox and send no wake.
            if (changes.Count == 0) continue;
            lock (_sync)
            {
                // Appended under _sync, because the pump reads and removes batches under the same
                // lock.
                sub.Outbox.Add(new UaNotificationBatch(changes));
                // At most 1024 batches wait. The 1025th drops the oldest, so slow Publish traffic
                // loses old changes instead of growing without bound.
                if (sub.Outbox.Count > 1024) sub.Outbox.RemoveAt(0); // 背压：丢最旧批
            }
            _wake.Set();
        }
    }

    private void PumpLoop()
    {
        while (!_stop)
        {
            // Waits for a signal or 100 ms, so keep-alive deadlines are checked even when nothing
            // wakes the pump.
            _wake.Wait(100);
            // A signal that arrives after Wait returns is cleared here, but the PumpOnce that
            // follows still sees the data it announced.
            _wake.Reset();
            try { PumpOnce(); }
            catch (System.Exception ex)
            {
                _server.Log("pump-ex: " + ex.GetType().Name + ": " + ex.Message);
                // Socket and disposal errors are logged and the loop continues. Any other
                // exception ends the pump thread.
                if (ex is not (System.IO.IOException or System.Net.Sockets.SocketException or System.ObjectDisposedException)) break;
            }
        }
    }

    private void PumpOnce()
    {
        // Pairs pending Publish requests with due subscriptions until one side runs out.
        while (!_stop)
        {
            PendingPublish pp;
            UaSubscription sub;
            UaWriter w = new();
            lock (_sync)
            {
                // Stops when there is no session or no waiting Publish request; any queued batches
                // stay in their outboxes.
                if (_session == null || _pendingPublish.Count == 0) break;
                var now = System.DateTime.UtcNow;
                UaSubscription? due = null;
                // Takes the first enabled subscription with queued data or a due keep-alive, in
                // dictionary enumeration order.
                foreach (var s in _session.Subs.Values)
                {
                    if (!s.Enabled) continue;
                    if (s.Outbox.Count > 0 || s.KeepAliveDue(now)) { due = s; break; }
                }
                if (due == null) break; // 无帧待发 → 保留 Publish 请求等待
                // The oldest waiting Publish is answered first.
                pp = _pendingPublish[0]; _pendingPublish.RemoveAt(0);
                sub = due;

                w.TypeId(UaSv.PublishResp);
                bool hasData = sub.Outbox.Count > 0;
                // Data consumes a sequence number, while a keep-alive only reports the next one.
                // With SequenceNumber 7, a data reply uses and stores 8. A keep-alive reports 8,
                // and the next data message also uses 8.
                uint seq = hasData ? ++sub.SequenceNumber : sub.SequenceNumber + 1; // KeepAlive 只报下一个序号，不占用
                UaNotificationBatch? nb = null;
                bool moreBehind = false;
                if (hasData)
                {
                    // 结果按"批"排队，每 Publish 取一批
                    nb = sub.Outbox[0];
                    sub.Outbox.RemoveAt(0);
                    // Drives the MoreNotifications flag when batches remain.
                    moreBehind = sub.Outbox.Count > 0;
                }
                byte[] notifBody = EncodeNotificationMessage(seq, nb);
                // Only data messages are kept for Republish, not keep-alives.
                if (hasData) sub.RememberRepublish(seq, notifBody);
                // Feeds KeepAliveDue's timing for the next keep-alive.
                sub.LastPublishUtc = now;
                UaStructs.WriteResponseHeader(w, pp.Handle, UaStatus.Good);
                w.UInt32(sub.Id);
                // The available sequence numbers are exactly those held in the republish buffer.
                w.Int32(sub.RepublishBuf.Count);
                foreach (var (s, _) in sub.RepublishBuf) w.UInt32(s);
                w.Byte(moreBehind ? (byte)1 : (byte)0);
                w.Bytes(notifBody);
                w.Int32(-1); // Results 空
                w.Int32(-1); // DiagnosticInfos 空
                // Sent while the lock is still held, so this frame cannot interleave with handler
                // replies.
                _ch.Send(UaMsgType.Msg, pp.RequestId, w.ToArray(), _tokenId);
                // The environment variable is read on every reply.
                if (System.Environment.GetEnvironmentVariable("RTDB_UA_DEBUG") == "1")
                    _server.Log($"ua-dbg publish-reply sub={sub.Id} seq={seq} data={(hasData ? nb!.Changes.Count : 0)}");
            }
        }
    }

    /// <summary>编码一条 NotificationMessage。batch=null 或无变化=空 Notification（KeepAlive）。</summary>
    private static byte[] EncodeNotificationMessage(uint seq, UaNotificationBatch? batch)
    {
        // Sequence number, publish time, then the notification data array.
        var nm = new UaWriter();
        nm.UInt32(seq);
        nm.DateTime(System.DateTime.UtcNow);
        // A null or empty batch encodes a keep-alive with zero notification entries.
        if (batch is null || batch.Changes.Count == 0)
        {
            nm.Int32(0);
            return nm.ToArray();
        }
        // DataChangeNotification（i=811）
        nm.Int32(1); // NotificationData[] 长度 1
        var dcn = new UaWriter();
        dcn.Int32(batch.Changes.Count);
        // Encodes the client handle followed by the DataValue. The server item id is not sent.
        foreach (var (handle, _, v) in batch.Changes)
        {
            dcn.UInt32(handle);
            v.WriteTo(dcn);
        }
        dcn.Int32(0); // 空 DiagnosticInfos[]
        // Wrapped as an ExtensionObject with type id 811, so clients can tell the notification
        // data apart.
        new UaExtensionObject(NodeId.Num(0, 811), dcn.ToArray()).WriteTo(nm);
        return nm.ToArray();
    }
}
