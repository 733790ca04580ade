/*
 * Moves whole UA messages over one TCP stream. Outgoing payloads are cut into chunks sized to the
 * peer's limit; incoming chunks are read header by header and appended until one arrives flagged
 * final. Send picks one of three paths: asymmetric for an open request while the policy is active,
 * symmetric for chunks whose token id was registered through RegisterToken, and plain chunks
 * otherwise. Receive makes the same choice for each chunk, using the policy URI or token id read
 * from that chunk. Every write goes through WriteRaw under _sendLock, and all chunk kinds draw
 * from the one shared _sendSeq counter. SecurePolicyActive, IsServerChannel and the certificates
 * must be set before secured traffic, because both directions read them per chunk.
 */
using System.IO;
using System.Net.Sockets;

namespace Selvirio.Rtdb.Ua;

/// <summary>
/// UA 二进制传输通道。把解码完的字节流整理成完整的 UA 消息（允许分片）。
/// <para>加密流程按 OPC UA Part 6 §7.1.2.2 的"分块 → 加密 → 写出"顺序：
/// 每个块先编码、算好总长、再签名 + 加密、最后写线。</para>
/// </summary>
public sealed class UaChannel : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly object _sendLock = new();
    /// <summary>
    /// Reused for every outgoing header, so it may only be filled while _sendLock is held.
    /// </summary>
    private readonly byte[] _hdr = new byte[8];
    /// <summary>
    /// Holds the most recent incoming header; Receive clones it because the next ReadHeader
    /// overwrites it.
    /// </summary>
    private readonly byte[] _rhdr = new byte[8];
    /// <summary>
    /// Token id to key material; filled by RegisterToken and looked up on every secured send and
    /// receive.
    /// </summary>
    private readonly Dictionary<uint, UaTokenSecurity> _tokens = new();
    /// <summary>
    /// Pre-incremented before use, so the first chunk sent carries 1.
    /// </summary>
    private uint _sendSeq;

    /// <summary>
    /// maxMessageSize caps the reassembled body in Receive, and a value of zero or less disables
    /// that check; it is also announced in the HEL.
    /// </summary>
    public UaChannel(TcpClient tcp, int maxMessageSize = 4 * 1024 * 1024)
    {
        _tcp = tcp;
        _stream = tcp.GetStream();
        MaxMessageSize = maxMessageSize;
    }

    public int MaxMessageSize { get; }
    public uint ChannelId { get; set; }
    public uint SendBufferSize { get; set; } = 65535;
    /// <summary>
    /// Bounds every outgoing chunk; the send paths also clamp it to 65535, so a larger negotiated
    /// value never yields bigger chunks.
    /// </summary>
    public uint PeerMaxChunk { get; set; } = 65535;

    /// <summary>本端接收缓冲上限（约定后用于分包/解包）。</summary>
    public uint LocalMaxChunk => SendBufferSize == 0 ? 65535 : Math.Min(SendBufferSize, 65535u);

    /// <summary>Sign/SignAndEncrypt 时为 true：发出的 MSG/CLO 块要签名（与 OPN 一致）。</summary>
    public bool SecurePolicyActive { get; set; }

    /// <summary>本端为服务端时为 true（决定用哪一方向的对称密钥）。</summary>
    public bool IsServerChannel { get; set; }

    public System.Security.Cryptography.X509Certificates.X509Certificate2 OwnCertificate { get; set; }

    public System.Security.Cryptography.X509Certificates.X509Certificate2 PeerCertificate { get; set; }

    public string RemoteEndpoint
    {
        // Gives "?" when no endpoint is known and "closed" when reading it throws, so it can still
        // be logged after the socket is gone.
        get { try { return _tcp.Client?.RemoteEndPoint?.ToString() ?? "?"; } catch { return "closed"; } }
    }

    // —— 握手：发 HEL，读 ACK ——

    public void SendHello(string endpointUrl)
    {
        // Field order must match what UaHello.Parse reads back: version, two buffer sizes, max
        // message size, max chunk count, endpoint URL.
        var w = new UaWriter();
        w.UInt32(0); // ProtocolVersion
        w.UInt32(SendBufferSize);
        w.UInt32(PeerMaxChunk);
        w.UInt32((uint)MaxMessageSize);
        w.UInt32(0); // maxChunkCount 不限
        w.String(endpointUrl);
        WriteRaw(UaMsgType.Hello, w.ToArray());
    }

    // —— 收 ——

    /// <summary>读回一条完整的 UA 消息（把分片 C 自动拼回 F）。</summary>
    public UaReceived Receive()
    {
        // The first header fixes the message type; an ERR body is read in one piece and returns
        // only its code and reason, with no chunk reassembly.
        var type = ReadHeader(out int bodyLen, out bool more);
        // The secure branches need this chunk's exact eight header bytes after later reads have
        // replaced _rhdr.
        var hdrSaved = (byte[])_rhdr.Clone();

        if (type == UaMsgType.Error)
        {
            var r = new UaReader(ReadExact(bodyLen));
            uint code = r.UInt32();
            string reason = r.String();
            return new UaReceived { Type = type, ErrorCode = code, ErrorReason = reason };
        }

        // Plaintext from every chunk is appended here, while ids and the certificate are taken
        // from the first chunk only.
        var bodyAcc = new MemoryStream();
        try
        {
            bool first = true;
            UaReceived meta = null;
            int chunkBody = bodyLen;
            while (true)
            {
                byte[] chunkWire = ReadExact(chunkBody);
                var r = new UaReader(chunkWire);

                uint chanId = 0, tokenId = 0;
                string policyUri = null;
                byte[] senderCert = null;
                // In MSG and CLO the second clear field is the token id: it is looked up in
                // _tokens and returned as TokenId, while the request id arrives later as
                // requestId.
                if (type == UaMsgType.Open)
                {
                    chanId = r.UInt32();
                    policyUri = r.String();
                    senderCert = r.ByteString();
                    r.ByteString(); // receiver thumbprint
                }
                else if (type == UaMsgType.Close || type == UaMsgType.Msg)
                {
                    chanId = r.UInt32();
                    tokenId = r.UInt32();
                }

                uint seq = 0, requestId = 0;
                byte[] plain;
                // Only an OPN with a non-empty policy URI other than None is decrypted
                // asymmetrically; an OPN under None or with an empty URI takes the plain path
                // below.
                bool securedNeg = type == UaMsgType.Open && !string.IsNullOrEmpty(policyUri)
                                  && policyUri != UaSv.PolicyNoneUri;
                if (securedNeg)
                {
                    if (OwnCertificate == null) throw new UaCodecException("安全 OPN 但本端未配置证书");
                    if (senderCert == null || senderCert.Length == 0)
                        throw new UaCodecException("安全 OPN 缺 senderCertificate");
                    // The clear bytes read so far (8 header bytes plus r.Position) are passed to
                    // the decrypt call beside the rest of the chunk; for MSG r.Position is 8,
                    // giving the same 16-byte header SendSecureMsg builds.
                    var header = new byte[8 + r.Position];
                    Buffer.BlockCopy(hdrSaved, 0, header, 0, 8);
                    Buffer.BlockCopy(chunkWire, 0, header, 8, r.Position);
                    // The hex dump is built only when debugging is on, so normal traffic pays no
                    // formatting cost.
                    if (UaChannelDebug.Enabled)
                    {
                        UaChannelDebug.Log($"recv-opn-sec chan={chanId} wireLen={r.Remaining} " +
                            $"prefix={Convert.ToHexString(header.AsSpan(0, Math.Min(40, header.Length)))}… " +
                            $"sender={senderCert.Length}B");
                    }
                    // The certificate comes from the chunk itself and is disposed after
                    // decryption; PeerCertificate is not consulted here.
                    using var peerCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(senderCert);
                    (requestId, seq, plain) = UaSecurity.DecryptAsymmetricBody(
                        OwnCertificate, peerCert, header, r.Take(r.Remaining));
                }
                else
                {
                    // A token is used only when the policy is active, the chunk is MSG or CLO, and
                    // its id was registered; otherwise tok stays null.
                    UaTokenSecurity tok = SecurePolicyActive &&
                                          (type == UaMsgType.Msg || type == UaMsgType.Close) &&
                                          _tokens.TryGetValue(tokenId, out var found)
                        ? found
                        : null;
                    if (tok != null)
                    {
                        // A registered token that is no longer live fails the whole receive rather
                        // than just this chunk.
                        if (!tok.IsLive) throw new UaCodecException($"SecurityToken 已失效：tokenId={tokenId}");
                        var header = new byte[8 + r.Position];
                        Buffer.BlockCopy(hdrSaved, 0, header, 0, 8);
                        Buffer.BlockCopy(chunkWire, 0, header, 8, r.Position);
                        // A server decrypts with the client-to-server keys and a client with the
                        // server-to-client keys, the opposite of what SendSecureMsg picks for the
                        // same role.
                        var keys = IsServerChannel ? tok.ClientToServer : tok.ServerToClient;
                        byte[] wire = r.Take(r.Remaining);
                        if (UaChannelDebug.Enabled)
                        {
                            UaChannelDebug.Log($"recv-sec type={type} tok={tokenId} wireLen={wire.Length} " +
                                $"prefix={Convert.ToHexString(header)} " +
                                $"wire0={Convert.ToHexString(wire.AsSpan(0, Math.Min(32, wire.Length)))}");
                            UaChannelDebug.Log("WIREFULL " + Convert.ToHexString(wire));
                        }
                        // The tuple's first element is stored as requestId and becomes the returned
                        // RequestId.
                        (requestId, seq, plain) = UaSecurity.DecryptBody(keys, header, wire);
                    }
                    else
                    {
                        // With the policy active, a MSG or CLO whose token id is unknown is
                        // rejected instead of having its ciphertext read as plain fields.
                        if (SecurePolicyActive &&
                            (type == UaMsgType.Close || type == UaMsgType.Msg))
                            throw new UaCodecException($"未知 SecurityToken：tokenId={tokenId}");
                        // On the plain path the sequence number precedes the request id; HEL and
                        // ACK bodies skip both and pass through whole.
                        if (type == UaMsgType.Close || type == UaMsgType.Msg ||
                            type == UaMsgType.Open)
                        {
                            seq = r.UInt32();
                            requestId = r.UInt32();
                        }
                        plain = r.Take(r.Remaining);
                    }
                }

                // Checked before each append, so an oversized message fails on the chunk that
                // crosses the limit; with the default 4,194,304, a chunk of 10,000 bytes arriving
                // after 4,190,000 buffered bytes throws.
                if (MaxMessageSize > 0 && bodyAcc.Length + plain.Length > MaxMessageSize)
                    throw new UaCodecException("消息长度超出上限：" + (bodyAcc.Length + plain.Length));
                bodyAcc.Write(plain);
                // Body here is only the first chunk's snapshot; the returned object keeps these
                // ids but carries the full body.
                if (first)
                {
                    meta = new UaReceived
                    {
                        Type = type,
                        ChannelId = chanId,
                        TokenId = tokenId,
                        PolicyUri = policyUri,
                        RequestId = requestId,
                        SequenceNumber = seq,
                        SenderCertificate = senderCert,
                        Body = bodyAcc.ToArray()
                    };
                    first = false;
                }
                // A 'C' flag means more follows, and each later chunk is parsed under the type
                // from its own header.
                if (!more) break;
                // 读下一块
                type = ReadHeader(out chunkBody, out more);
                hdrSaved = (byte[])_rhdr.Clone();
            }

            return new UaReceived
            {
                Type = meta.Type,
                ChannelId = meta.ChannelId,
                TokenId = meta.TokenId,
                PolicyUri = meta.PolicyUri,
                RequestId = meta.RequestId,
                SequenceNumber = meta.SequenceNumber,
                SenderCertificate = meta.SenderCertificate,
                Body = bodyAcc.ToArray()
            };
        }
        finally { bodyAcc.Dispose(); }
    }

    /// <summary>
    /// Builds the same 8-byte prefix as WriteRaw in a caller buffer, so the secure paths can give
    /// the crypto layer the header before the chunk is written; total must equal the 8 plus body
    /// length that WriteRaw later writes, or the two headers would differ.
    /// </summary>
    private static void WriteChunkPrefix(byte[] buf, UaMsgType type, bool final, uint total)
    {
        buf[0] = (byte)((uint)type >> 24);
        buf[1] = (byte)((uint)type >> 16);
        buf[2] = (byte)((uint)type >> 8);
        buf[3] = final ? (byte)'F' : (byte)'C';
        BitConverter.TryWriteBytes(buf.AsSpan(4), total);
    }

    // —— 发 ——

    public void SendAck(uint recvBuf, uint sendBuf, uint maxMessage, uint maxChunk)
    {
        // Same layout as SendHello without the endpoint URL; the caller passes the values it
        // settled on.
        var w = new UaWriter();
        w.UInt32(0); // ProtocolVersion
        w.UInt32(recvBuf);
        w.UInt32(sendBuf);
        w.UInt32(maxMessage);
        w.UInt32(maxChunk);
        WriteRaw(UaMsgType.Ack, w.ToArray());
    }

    public void SendError(uint statusCode, string reason)
    {
        // Status code then reason, the layout Receive parses for ERR.
        var w = new UaWriter();
        w.UInt32(statusCode);
        w.String(reason);
        WriteRaw(UaMsgType.Error, w.ToArray());
    }

    /// <summary>发一条完整 UA 消息（必要时拆成多个 C 块 + 末尾 F 块）。
    /// SecurityPolicy != None 时按 OPN（非对称）/ MSG/CLO（对称）走 Part 6 §7.1.2 的加密流程。</summary>
    public void Send(UaMsgType type, uint requestId, byte[] payload, uint tokenId,
                     string opnPolicyUri = null, byte[] opnSenderCert = null, byte[] opnReceiverThumb = null)
    {
        // With the policy active an OPN always goes asymmetric, whatever tokenId is; other types
        // go symmetric only when tokenId is registered and otherwise fall through to plain chunks.
        if (SecurePolicyActive && type == UaMsgType.Open)
        {
            SendSecureOpen(requestId, payload, opnPolicyUri, opnSenderCert, opnReceiverThumb);
            return;
        }
        if (SecurePolicyActive && _tokens.TryGetValue(tokenId, out var tok))
        {
            SendSecureMsg(type, requestId, payload, tokenId, tok);
            return;
        }

        // 安全=None 分片分支
        // 留出 8 头 + 16 体（channelId+tokenId+seq+reqId）：body 再大也必须拆块。
        int maxPayload = (int)Math.Min(PeerMaxChunk, 65535u) - 8 - 16;
        // OPN reserves 40 bytes instead of 16 for its longer header; with PeerMaxChunk 8192, a MSG
        // chunk carries at most 8192 − 24 = 8168 payload bytes.
        if (type == UaMsgType.Open)
            maxPayload = (int)Math.Min(PeerMaxChunk, 65535u) - 8 - 40; // 预留 OPN 开销

        int sent = 0;
        // Holding the lock across all chunks keeps another sender from interleaving its chunks;
        // WriteRaw takes the same lock again on the same thread, which Monitor allows.
        lock (_sendLock)
        {
            // do/while always sends at least one chunk, so an empty payload still goes out as a
            // single final chunk.
            do
            {
                int chunk = Math.Min(maxPayload, payload.Length - sent);
                // 20,000 bytes at 8168 per chunk go out as 8168 C, 8168 C, then 3664 F.
                bool final = sent + chunk >= payload.Length;

                var w = new UaWriter();
                if (type == UaMsgType.Open)
                {
                    w.UInt32(ChannelId);
                    w.String(opnPolicyUri ?? string.Empty);
                    // A plain OPN always sends empty certificate and thumbprint fields; the
                    // caller's values are ignored on this path.
                    w.ByteString(Array.Empty<byte>()); // sender certificate（空）
                    w.ByteString(Array.Empty<byte>()); // receiver thumbprint
                }
                else
                {
                    w.UInt32(ChannelId);
                    w.UInt32(tokenId);
                }
                // Taken inside the lock, so sequence numbers on the wire rise in send order across
                // threads.
                w.UInt32(++_sendSeq);
                w.UInt32(requestId);
                w.Bytes(payload.AsSpan(sent, chunk));
                WriteRaw(type, w.ToArray(), final);
                sent += chunk;
            } while (sent < payload.Length);
        }
    }

    /// <summary>
    /// The whole OPN is sent as one final chunk and is never split.
    /// </summary>
    private void SendSecureOpen(uint requestId, byte[] payload, string opnPolicyUri,
                                byte[] opnSenderCert, byte[] opnReceiverThumb)
    {
        // Both certificates are required, and a missing one throws before anything is written.
        var peerCert = PeerCertificate ?? throw new UaCodecException("安全 OPN 无对端证书");
        var own = OwnCertificate ?? throw new UaCodecException("安全 OPN 无本端证书");

        // Part 6 §7.1.2.2：senderCertificate = 发方证书（客户端发方是客户端），
        // receiverCertificateThumbprint = 对端证书 thumb。
        byte[] senderCert = opnSenderCert ?? own.RawData;
        // Caller-supplied values win; otherwise the own certificate's raw bytes and the SHA-1 of
        // the peer's raw certificate are used.
        byte[] receiverThumb = opnReceiverThumb ?? UaSecurity.Sha1(peerCert.RawData);

        // The ciphertext size is computed up front because total is part of the header handed to
        // the encryption call.
        int wireSize = UaSecurity.AsymmetricBodyWireSize(peerCert, payload.Length);
        // 短 OPN 头：UInt32 channelId + String policyUri + ByteString sender + ByteString receiverThumb
        lock (_sendLock)
        {
            var shortHdr = new UaWriter();
            shortHdr.String(opnPolicyUri ?? string.Empty);
            shortHdr.ByteString(senderCert);
            shortHdr.ByteString(receiverThumb);
            byte[] shortSnap = shortHdr.ToArray();

            // 12 is the 8-byte prefix plus the 4-byte channel id, which matches the 8 + 4 +
            // shortSnap + ciphertext that WriteRaw will emit.
            uint total = (uint)(12 + shortSnap.Length + wireSize);
            var headerForCrypto = new byte[12 + shortSnap.Length];
            WriteChunkPrefix(headerForCrypto, UaMsgType.Open, true, total);
            BitConverter.TryWriteBytes(headerForCrypto.AsSpan(8), ChannelId);
            shortSnap.CopyTo(headerForCrypto.AsSpan(12));

            byte[] encrypted = UaSecurity.EncryptAsymmetricBody(peerCert, own, headerForCrypto,
                ++_sendSeq, requestId, payload);

            // The body repeats the channel id and clear fields because WriteRaw adds only the
            // 8-byte prefix.
            var wire = new byte[4 + shortSnap.Length + encrypted.Length];
            BitConverter.TryWriteBytes(wire.AsSpan(0), ChannelId);
            shortSnap.CopyTo(wire.AsSpan(4));
            encrypted.CopyTo(wire.AsSpan(4 + shortSnap.Length));
            WriteRaw(UaMsgType.Open, wire);
        }
    }

    private void SendSecureMsg(UaMsgType type, uint requestId, byte[] payload, uint tokenId,
                               UaTokenSecurity tok)
    {
        // The sending side's direction: a server uses the server-to-client keys, a client the
        // client-to-server keys.
        var keys = IsServerChannel ? tok.ServerToClient : tok.ClientToServer;
        // Converts the clamped chunk limit into usable plaintext per chunk; a result below 1 is
        // raised to 1 so the loop always advances.
        int maxBody = UaSecurity.MaxChunkPayload((int)Math.Min(PeerMaxChunk, 65535));
        if (maxBody < 1) maxBody = 1;

        int sent = 0;
        lock (_sendLock)
        {
            do
            {
                int chunk = Math.Min(maxBody, payload.Length - sent);
                bool final = sent + chunk >= payload.Length;
                int encSize = UaSecurity.EncryptedBodySize(chunk);
                // Must equal the 8 + 8 + ciphertext length that WriteRaw writes, so
                // EncryptedBodySize has to predict EncryptBody's output length.
                uint total = (uint)(16 + encSize); // 头 8 + channelId 4 + tokenId 4 + 加密体

                var header = new byte[16];
                WriteChunkPrefix(header, type, final, total);
                BitConverter.TryWriteBytes(header.AsSpan(8), ChannelId);
                BitConverter.TryWriteBytes(header.AsSpan(12), tokenId);

                // Each chunk gets its own sequence number from the shared counter.
                uint seq = ++_sendSeq;
                byte[] encrypted = UaSecurity.EncryptBody(keys, header, seq, requestId,
                    payload.AsSpan(sent, chunk));
                if (UaChannelDebug.Enabled)
                {
                    UaChannelDebug.Log($"send-sec type={type} tok={tokenId} seq={seq} total={total} " +
                        $"prefix={Convert.ToHexString(header)} wire0={Convert.ToHexString(encrypted.AsSpan(0, Math.Min(32, encrypted.Length)))}");
                }
                // Channel id and token id are repeated in clear ahead of the ciphertext, since
                // WriteRaw supplies only the prefix.
                var wire = new byte[8 + encrypted.Length];
                BitConverter.TryWriteBytes(wire.AsSpan(0), ChannelId);
                BitConverter.TryWriteBytes(wire.AsSpan(4), tokenId);
                encrypted.CopyTo(wire.AsSpan(8));
                WriteRaw(type, wire, final);
                sent += chunk;
            } while (sent < payload.Length);
        }
    }

    /// <summary>按 TokenId 登记 SecurityToken（供 MSG/CLO 的加密与解密）。</summary>
    public void RegisterToken(UaTokenSecurity token) => _tokens[token.TokenId] = token;

    /// <summary>把已登记的 SecurityToken 标记为已关闭。</summary>
    public void CloseToken(uint tokenId)
    {
        // Unknown ids are ignored, and the entry stays in _tokens so later lookups still find it.
        if (_tokens.TryGetValue(tokenId, out var t)) t.Closed = true;
    }

    private void WriteRaw(UaMsgType type, byte[] body, bool final = true)
    {
        // Header and body go out as two writes and a flush under the lock, so concurrent senders
        // cannot split one chunk.
        lock (_sendLock)
        {
            _hdr[0] = (byte)((uint)type >> 24);
            _hdr[1] = (byte)((uint)type >> 16);
            _hdr[2] = (byte)((uint)type >> 8);
            _hdr[3] = final ? (byte)'F' : (byte)'C';
            // Written byte by byte as little-endian; e.g. a 100-byte body gives total 108, stored
            // as 6C 00 00 00.
            uint total = (uint)(8 + body.Length);
            _hdr[4] = (byte)(total);
            _hdr[5] = (byte)(total >> 8);
            _hdr[6] = (byte)(total >> 16);
            _hdr[7] = (byte)(total >> 24);
            _stream.Write(_hdr, 0, 8);
            _stream.Write(body, 0, body.Length);
            _stream.Flush();
        }
    }

    private UaMsgType ReadHeader(out int bodyLen, out bool more)
    {
        ReadExactInto(_rhdr, 8);
        // The fourth byte is the chunk flag, so it is masked off when matching the type; any flag
        // other than 'C' counts as final.
        uint typeWord = ((uint)_rhdr[0] << 24) | ((uint)_rhdr[1] << 16) | ((uint)_rhdr[2] << 8) | _rhdr[3];
        bool chunked = _rhdr[3] == (byte)'C';
        int total = _rhdr[4] | (_rhdr[5] << 8) | (_rhdr[6] << 16) | (_rhdr[7] << 24);
        // The length is checked before any body is read, so a corrupt header cannot cause a huge
        // allocation.
        if (total < 8 || total > 1048576 + 16)
            throw new UaCodecException("块长度异常：" + total);
        bodyLen = total - 8;
        more = chunked;
        return (typeWord & 0xFFFFFF00u) switch
        {
            0x48454C00u => UaMsgType.Hello,
            0x41434B00u => UaMsgType.Ack,
            0x45525200u => UaMsgType.Error,
            0x4F504E00u => UaMsgType.Open,
            0x434C4F00u => UaMsgType.Close,
            0x4D534700u => UaMsgType.Msg,
            _ => throw new UaCodecException("未知消息类型 0x" + typeWord.ToString("X8"))
        };
    }

    /// <summary>
    /// Loops because a network read may return fewer bytes than asked; a zero return means the peer
    /// closed and becomes an IOException.
    /// </summary>
    private void ReadExactInto(byte[] buf, int n)
    {
        int off = 0;
        while (off < n)
        {
            int read = _stream.Read(buf, off, n - off);
            if (read == 0) throw new IOException("UA 通道连接已关闭");
            off += read;
        }
    }

    private byte[] ReadExact(int n)
    {
        var buf = new byte[n];
        ReadExactInto(buf, n);
        return buf;
    }

    public void Dispose()
    {
        // A failure disposing the stream is swallowed, so the client is still disposed.
        try { _stream.Dispose(); } catch { }
        _tcp.Dispose();
    }
}
