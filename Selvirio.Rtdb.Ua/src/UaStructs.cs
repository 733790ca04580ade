/*
 * Reads and writes the service request and response bodies of the protocol's binary encoding, for
 * both the server and the client side of a connection. Each request type pairs a static reader
 * with a writer that emits the same fields in the same order. Every request body starts with
 * RequestHeader, and every response body starts with WriteResponseHeader. The reader is
 * positional, so fields the program does not use are still read and dropped; skipping one would
 * misalign every later field. Nested structures such as identity tokens and history details travel
 * as extension objects, and their bodies are decoded with a second UaReader over the encoded
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Selvirio.Rtdb.Ua;

/// <summary>
/// OPC UA 二进制编码中的服务结构（Part 4），只实现用到的部分
/// </summary>
public static class UaStructs
{
    // ---------------------------------------------------------------
    // 请求头 / 响应头
    // ---------------------------------------------------------------

    /// <summary>请求头</summary>
    public sealed class RequestHeader
    {
        /// <summary>
        /// Defaults to NodeId.Null, so a header built with new() encodes a null token.
        /// </summary>
        public NodeId AuthenticationToken = NodeId.Null;
        public DateTime Timestamp;
        public uint RequestHandle;
        public uint ReturnDiagnostics;
        public uint ServiceLevel;
        public uint TimeoutHint;

        /// <summary>
        /// Consumes the header fields in wire order, so the reader ends exactly where the service
        /// body begins.
        /// </summary>
        public static RequestHeader Read(UaReader r)
        {
            var h = new RequestHeader();
            h.AuthenticationToken = NodeId.ReadFrom(r);
            h.Timestamp = r.DateTime();
            h.RequestHandle = r.UInt32();
            h.ReturnDiagnostics = r.UInt32();
            r.String(); // AuditEntryId（String，不是 UInt32）
            h.TimeoutHint = r.UInt32();
            // The additional header is read even though it is unused; without this, the service
            // fields that follow would be taken from its bytes.
            UaExtensionObject.ReadFrom(r); // AdditionalHeader
            return h;
        }

        public void Write(UaWriter w)
        {
            AuthenticationToken.WriteTo(w);
            // A default Timestamp is replaced by the current UTC time when writing, so callers
            // need not fill it.
            w.DateTime(Timestamp == default ? DateTime.UtcNow : Timestamp);
            w.UInt32(RequestHandle);
            w.UInt32(ReturnDiagnostics);
            w.UInt32(ServiceLevel);
            w.UInt32(TimeoutHint);
            // Always writes an empty additional header, matching the one Read consumes and drops.
            UaExtensionObject.Null.WriteTo(w);
        }
    }

    /// <summary>响应头（各响应均先写它）</summary>
    public static void WriteResponseHeader(UaWriter w, uint requestHandle, UaStatus serviceResult)
    {
        // The order is fixed because ReadResponseHeader consumes these fields positionally: time,
        // handle, status, diagnostics, string table, additional header.
        w.DateTime(DateTime.UtcNow);
        w.UInt32(requestHandle);
        w.UInt32(serviceResult.Code);
        w.Byte(0);       // serviceDiagnostics: mask=0 → 无附加字段
        // -1 is the length of a null array, which is distinct from an empty array of length 0.
        w.Int32(-1);     // stringTable
        UaExtensionObject.Null.WriteTo(w); // additionalHeader
    }

    /// <summary>
    /// Returns the timestamp, handle and status. Diagnostics, the string table and the additional
    /// header are consumed only to advance the reader.
    /// </summary>
    public static (DateTime ts, uint handle, UaStatus ServiceResult) ReadResponseHeader(UaReader r)
    {
        var ts = r.DateTime();
        var handle = r.UInt32();
        var result = new UaStatus(r.UInt32());
        // Diagnostic info has a variable length, so it is walked by its mask bits rather than
        // skipped by a size.
        SkipDiagnosticInfo(r);
        var strings = r.Int32(); // stringTable
        for (var i = 0; i < strings; i++) r.String();
        UaExtensionObject.ReadFrom(r);
        return (ts, handle, result);
    }

    /// <summary>按编码掩码读掉 DiagnosticInfo</summary>
    public static void SkipDiagnosticInfo(UaReader r)
    {
        // 嵌套的诊断信息逐层展开，外层掩码暂存后按由内到外的顺序读完剩余字段
        var pending = new Stack<int>();
        // Example: outer mask 0x03 reads one string, sees bit 0x02, pushes 0x03 and reads inner
        // mask 0x04. The inner mask has no 0x02, so the first loop ends. The second loop reads the
        // inner count and that many UInt32 values, then pops 0x03, which has neither 0x04 nor
        // 0x08, and stops because the stack is empty.
        int mask = r.Byte();
        while (true)
        {
            // Bit 0x01 carries one string, which is read before any nesting is followed.
            if ((mask & 0x01) != 0) r.String();
            // Without bit 0x02 no nested diagnostic follows, so the current mask is the innermost
            // level.
            if ((mask & 0x02) == 0) break;
            pending.Push(mask);
            mask = r.Byte();     // 嵌套的诊断信息
        }
        while (true)
        {
            // Bit 0x04 carries an Int32 count followed by that many UInt32 values. A count of 0 or
            // -1 reads nothing, because the loop runs only while i < f.
            if ((mask & 0x04) != 0) { var f = r.Int32(); for (var i = 0; i < f; i++) r.UInt32(); }
            if ((mask & 0x08) != 0) r.String();
            // Stops once every pushed outer mask has had its remaining fields read.
            if (pending.Count == 0) break;
            mask = pending.Pop();
        }
    }

    /// <summary>
    /// ApplicationType is always written as 1, including when CreateSessionRequest.WriteBody uses
    /// this method for its client description. The discovery URL array is always empty.
    /// </summary>
    public static void WriteApplicationDescription(UaWriter w, string applicationUri, string productUri, string name)
    {
        w.String(applicationUri);
        w.String(productUri);
        new LocalizedText(null, name).WriteTo(w);
        w.UInt32(1); // ApplicationType = Server
        w.String(string.Empty);
        w.String(string.Empty);
        w.Int32(0);  // DiscoveryUrls: 空数组
    }

    /// <summary>
    /// Consumes an application description and discards every field, in the order
    /// WriteApplicationDescription writes them. The final loop reads as many strings as the URL
    /// count says, so a count of 0 or -1 reads none.
    /// </summary>
    public static void ReadApplicationDescriptionBody(UaReader r)
    {
        r.String(); r.String();
        LocalizedText.ReadFrom(r);
        r.UInt32();
        r.String(); r.String();
        var n = r.Int32();
        for (var i = 0; i < n; i++) r.String();
    }

    // ---------------------------------------------------------------
    // GetEndpoints / CreateSession 等通用结构
    // ---------------------------------------------------------------

    public static void WriteEndpointDescription(
        UaWriter w, string endpointUrl, string applicationUri, string productUri, string appName,
        uint securityMode = 1, string? policyUri = null, byte[]? serverCertificate = null,
        bool userNameAuth = false, bool x509Auth = false)
    {
        // The field order must match ReadEndpointDescriptionBody and ReadEndpointDescription,
        // which consume this structure positionally.
        w.String(endpointUrl);
        WriteApplicationDescription(w, applicationUri, productUri, appName);
        // A null certificate is encoded as an empty byte string, not a null one.
        w.ByteString(serverCertificate ?? Array.Empty<byte>());
        w.UInt32(securityMode);
        // A null policyUri falls back to the same None policy URI that every token policy below
        // uses.
        w.String(policyUri ?? UaSv.PolicyNoneUri);
        // Anonymous is always listed, and each enabled option adds one; for example, userNameAuth
        // true and x509Auth false gives 2. The count must equal the number of policy blocks
        // written after it.
        var tokenCount = 1 + (userNameAuth ? 1 : 0) + (x509Auth ? 1 : 0);
        w.Int32(tokenCount); // UserTokenPolicies

        // 匿名令牌策略：UserTokenPolicy 各字段均显式编码
        w.String("anonymous");         // PolicyId
        w.UInt32(0);                   // TokenType = Anonymous
        w.String(null);                // IssuedTokenType
        w.String(string.Empty);        // IssuerEndpointUrl
        w.String(UaSv.PolicyNoneUri); // SecurityPolicyUri

        // Each optional policy block has the same five fields as the anonymous one, so a reader
        // can skip any block with a fixed String, UInt32, String, String, String sequence.
        if (userNameAuth)
        {
            w.String("username");
            w.UInt32(1);               // UserName
            w.String(null);
            w.String(string.Empty);
            w.String(UaSv.PolicyNoneUri);
        }
        if (x509Auth)
        {
            w.String("x509cert");
            w.UInt32(2);               // Certificate
            w.String(null);
            w.String(string.Empty);
            w.String(UaSv.PolicyNoneUri);
        }

        // A transport profile URI and a security level of 0 close the description.
        w.String(UaSv.TransportBinary);
        w.Byte(0); // SecurityLevel
    }

    /// <summary>
    /// Skips an entire endpoint description and keeps nothing; ReadEndpointDescription is the
    /// variant that returns the URL, policy, mode and certificate.
    /// </summary>
    public static void ReadEndpointDescriptionBody(UaReader r)
    {
        r.String(); // EndpointUrl
        ReadApplicationDescriptionBody(r);
        r.ByteString(); // ServerCertificate
        r.UInt32();     // SecurityMode
        r.String();     // PolicyUri
        var n = r.Int32();
        for (var i = 0; i < n; i++)
        {
            // Reads five fields per token policy, matching the blocks that
            // WriteEndpointDescription emits.
            r.String(); r.UInt32(); r.String(); r.String(); r.String(); // tokenPolicy
        }
        r.String(); r.Byte();
    }

    /// <summary>EndpointDescription 中保留的字段</summary>
    public sealed record UaEndpointDescription(string EndpointUrl, string PolicyUri, uint SecurityMode, byte[] ServerCertificate);

    /// <summary>类型安全读取 EndpointDescription</summary>
    public static UaEndpointDescription ReadEndpointDescription(UaReader r)
    {
        // Null strings and byte strings from the wire become empty values, so the returned record
        // never holds null.
        var url = r.String() ?? string.Empty;
        ReadApplicationDescriptionBody(r);
        var certificate = r.ByteString() ?? Array.Empty<byte>();
        var mode = r.UInt32();
        var policy = r.String() ?? string.Empty;
        var n = r.Int32();
        for (var i = 0; i < n; i++)
        {
            r.String(); r.UInt32(); r.String(); r.String(); r.String();
        }
        r.String(); r.Byte();
        return new UaEndpointDescription(url, policy, mode, certificate);
    }

    /// <summary>
    /// Writes a null algorithm and a null signature, the form used wherever nothing is signed.
    /// </summary>
    public static void WriteSignatureDataEmpty(UaWriter w)
    {
        w.String(null);
        w.ByteString(null);
    }

    /// <summary>
    /// Returns the algorithm as read, which may be null, and the signature with a null byte string
    /// turned into an empty array.
    /// </summary>
    public static (string? alg, byte[] sig) ReadSignatureDataBody(UaReader r)
    {
        var alg = r.String();
        var sig = r.ByteString() ?? Array.Empty<byte>();
        return (alg, sig);
    }

    // ---------------------------------------------------------------
    // Open Secure Channel
    // ---------------------------------------------------------------

    /// <summary>服务请求体（不含消息头），只读取我们需要的字段</summary>
    public sealed class OpenSecureChannelRequest
    {
        public RequestHeader Header = new();
        public uint ClientProtocolVersion;
        public uint RequestType;
        public uint SecurityMode;
        public byte[] ClientNonce = Array.Empty<byte>();
        public uint RequestedLifetime;
        public byte[] ClientSignature = Array.Empty<byte>();

        /// <summary>
        /// Reads the header and the fields through RequestedLifetime in wire order; ClientSignature
        /// keeps its empty default.
        /// </summary>
        public static OpenSecureChannelRequest ReadBody(UaReader r)
        {
            return new OpenSecureChannelRequest
            {
                Header = RequestHeader.Read(r),
                ClientProtocolVersion = r.UInt32(),
                RequestType = r.UInt32(),
                SecurityMode = r.UInt32(),
                ClientNonce = r.ByteString() ?? Array.Empty<byte>(),
                RequestedLifetime = r.UInt32()
            };
        }

        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            // The protocol version is always written as 0, whatever ClientProtocolVersion holds.
            w.UInt32(0); // ClientProtocolVersion
            w.UInt32(RequestType);
            w.UInt32(SecurityMode);
            w.ByteString(ClientNonce);
            w.UInt32(RequestedLifetime);
            // The algorithm URI is written only when ClientSignature is non-empty; otherwise a
            // null algorithm precedes the empty signature.
            w.String(ClientSignature.Length > 0 ? UaSv.RsaSha256Alg : null);
            w.ByteString(ClientSignature);
        }
    }

    /// <summary>
    /// The header always reports Good; the caller supplies the channel and token ids, the creation
    /// time and the revised lifetime.
    /// </summary>
    public static void WriteOpenSecureChannelResponse(
        UaWriter w, uint requestHandle, uint serverProtocol, uint channelId, uint tokenId,
        DateTime createdAt, uint revisedLifetime, byte[]? serverNonce = null, byte[]? serverSignature = null)
    {
        WriteResponseHeader(w, requestHandle, UaStatus.Good);
        w.UInt32(serverProtocol);
        w.UInt32(channelId);
        w.UInt32(tokenId);
        w.DateTime(createdAt);
        w.UInt32(revisedLifetime);
        // When no nonce is supplied, 32 zero bytes are sent.
        w.ByteString(serverNonce ?? new byte[UaSecurity.NonceLength]);
        // The algorithm URI and the signature are paired: the URI is written only for a non-null
        // signature, and a null signature writes null for both.
        w.String(serverSignature != null ? UaSv.RsaSha256Alg : null);
        w.ByteString(serverSignature);
    }

    // ---------------------------------------------------------------
    // CreateSession / ActivateSession
    // ---------------------------------------------------------------

    public sealed class CreateSessionRequest
    {
        public RequestHeader Header = new();
        public string SessionName = string.Empty;
        public byte[] ClientNonce = Array.Empty<byte>();
        public byte[] ClientCertificate = Array.Empty<byte>();
        public double RequestedSessionTimeout;
        public uint MaxResponseMessageSize;

        /// <summary>
        /// Keeps the session name, nonce, timeout and maximum response size. The client
        /// description, server URI, endpoint URL and client certificate are read only to advance
        /// the reader.
        /// </summary>
        public static CreateSessionRequest ReadBody(UaReader r)
        {
            var req = new CreateSessionRequest { Header = RequestHeader.Read(r) };
            ReadApplicationDescriptionBody(r);     // ClientDescription
            r.String();                            // ServerUri
            r.String();                            // EndpointUrl
            req.SessionName = r.String() ?? string.Empty;
            req.ClientNonce = r.ByteString() ?? Array.Empty<byte>();
            r.ByteString();                        // ClientCertificate
            req.RequestedSessionTimeout = r.Double();
            req.MaxResponseMessageSize = r.UInt32();
            return req;
        }

        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            // The client description uses empty URIs and the name "client"; the server URI and
            // endpoint URL that follow are written as empty strings.
            WriteApplicationDescription(w, string.Empty, string.Empty, "client");
            w.String(string.Empty);
            w.String(string.Empty);
            w.String(SessionName);
            w.ByteString(ClientNonce);
            w.ByteString(ClientCertificate);
            w.Double(RequestedSessionTimeout);
            w.UInt32(MaxResponseMessageSize);
        }
    }

    public static void WriteCreateSessionResponse(
        UaWriter w, uint requestHandle, NodeId sessionId, NodeId authToken, double revisedTimeout,
        byte[] serverNonce, string endpointUrl, string applicationUri,
        uint securityMode = 1, string? policyUri = null, byte[]? serverCertificate = null,
        byte[]? serverSignature = null, bool userNameAuth = false)
    {
        // The fields are written in the order ReadCreateSessionResponse consumes them.
        WriteResponseHeader(w, requestHandle, UaStatus.Good);
        sessionId.WriteTo(w);
        authToken.WriteTo(w);
        w.Double(revisedTimeout);
        w.ByteString(serverNonce);
        w.ByteString(serverCertificate ?? Array.Empty<byte>());
        // The array count written here must match the number of WriteEndpointDescription calls
        // that follow.
        if (policyUri != null)
        {
            // 同时列出 None 端点与安全端点，由客户端按 SecurityMode + Policy 选择
            w.Int32(2);
            WriteEndpointDescription(w, endpointUrl, applicationUri, "Selvirio RTDB", "ELVELIX RTDB OPC UA Server",
                1, null, null, userNameAuth);
            WriteEndpointDescription(w, endpointUrl, applicationUri, "Selvirio RTDB", "ELVELIX RTDB OPC UA Server",
                securityMode, policyUri, serverCertificate, userNameAuth);
        }
        else
        {
            // Without a security policy, only the endpoint with mode 1 and the default policy is
            // listed.
            w.Int32(1);
            WriteEndpointDescription(w, endpointUrl, applicationUri, "Selvirio RTDB", "ELVELIX RTDB OPC UA Server",
                1, null, null, userNameAuth);
        }
        // -1 encodes a null certificate array; the reader takes it as a count and loops zero
        // times.
        w.Int32(-1); // ServerSoftwareCertificates
        // The algorithm URI is written only together with an actual signature; otherwise both
        // fields are null.
        if (serverSignature != null)
        {
            w.String(UaSv.RsaSha256Alg);
            w.ByteString(serverSignature);
        }
        else
        {
            WriteSignatureDataEmpty(w);
        }
        w.UInt32(0); // MaxRequestMessageSize
    }

    /// <summary>解析 CreateSession 响应，返回服务端 nonce</summary>
    public static byte[] ReadCreateSessionResponse(UaReader r, out NodeId sessionId, out NodeId authToken)
        => ReadCreateSessionResponse(r, out sessionId, out authToken, out _, out _);

    /// <summary>解析 CreateSession 响应，并回传服务端证书与签名</summary>
    public static byte[] ReadCreateSessionResponse(
        UaReader r, out NodeId sessionId, out NodeId authToken, out byte[] serverCertificate, out byte[] serverSignature)
    {
        // Consumes the fields in the order WriteCreateSessionResponse writes them.
        ReadResponseHeader(r);
        sessionId = NodeId.ReadFrom(r);
        authToken = NodeId.ReadFrom(r);
        r.Double();                                        // revisedSessionTimeout
        var serverNonce = r.ByteString() ?? Array.Empty<byte>(); // serverNonce
        serverCertificate = r.ByteString() ?? Array.Empty<byte>();
        var eps = r.Int32();
        // Each endpoint is skipped in full so that the reader reaches the certificate array that
        // follows.
        for (var i = 0; i < eps; i++) ReadEndpointDescriptionBody(r);
        var counter = r.Int32();
        // Each software certificate entry is consumed as an algorithm string plus a byte string.
        // With the -1 count that the server side writes, nothing is read.
        for (var i = 0; i < counter; i++) ReadSignatureDataBody(r); // ServerSoftwareCertificates
        // The algorithm is dropped and only the signature bytes are returned, as an empty array
        // when null.
        r.String(); serverSignature = r.ByteString() ?? Array.Empty<byte>();   // serverSignature
        r.UInt32();                                        // MaxRequestMessageSize
        return serverNonce;
    }

    /// <summary>
    /// Reports Good with the new nonce, an empty results array and a null diagnostics array.
    /// </summary>
    public static void WriteActivateSessionResponse(UaWriter w, uint requestHandle, byte[] serverNonce)
    {
        WriteResponseHeader(w, requestHandle, UaStatus.Good);
        w.ByteString(serverNonce);
        w.Int32(0);  // Results
        w.Int32(-1); // DiagnosticInfos
    }

    /// <summary>ActivateSession 请求</summary>
    public sealed class ActivateSessionRequest
    {
        public RequestHeader Header = new();
        public NodeId TokenId = NodeId.Null;
        public byte[] UserTokenSig = Array.Empty<byte>();
        public byte[] ClientSignature = Array.Empty<byte>();
        /// <summary>
        /// Filled from the identity token's encoded bytes decoded as UTF-8, whatever the token
        /// type.
        /// </summary>
        public string? IdentityTokenXml;
        /// <summary>UserNameIdentityToken 中的用户名与密码</summary>
        public string? UserName;
        /// <summary>
        /// WriteBody sends UserPassword; ReadBody fills UserPasswordEnc instead.
        /// </summary>
        public string? UserPassword;

        /// <summary>UserNameIdentityToken 中读到的密码字段</summary>
        public byte[]? UserPasswordEnc;
        /// <summary>密码字段对应的加密算法 URI</summary>
        public string? PasswordAlg;

        /// <summary>X509IdentityToken 中客户端证书的 DER</summary>
        public byte[]? TokenCertificate;

        /// <summary>写出 X509 身份令牌时使用的证书 DER</summary>
        public byte[]? UserTokenDer;
        /// <summary>
        /// Holds the user token signature algorithm that ReadBody reads; WriteBody writes its own
        /// fixed URI instead.
        /// </summary>
        public string? UserTokenAlg;

        /// <summary>
        /// Skips the client signature, software certificates and locale ids. It then decodes the
        /// identity token according to its type id and finally reads the user token signature.
        /// </summary>
        public static ActivateSessionRequest ReadBody(UaReader r)
        {
            var req = new ActivateSessionRequest { Header = RequestHeader.Read(r) };
            ReadSignatureDataBody(r); // clientSignature(SignatureData)
            var items = r.Int32();
            for (var i = 0; i < items; i++) UaExtensionObject.ReadFrom(r); // ClientSoftwareCertificates
            var locales = r.Int32();
            for (var i = 0; i < locales; i++) r.String();                    // LocaleIds
            // The identity token is an extension object, and its type id selects which of the
            // decodings below applies.
            var ext = UaExtensionObject.ReadFrom(r);                        // UserIdentityToken
            req.TokenId = ext.TypeId;
            req.IdentityTokenXml = ext.Encoded != null ? Encoding.UTF8.GetString(ext.Encoded) : null;

            // This branch reads the token body as a policy id, a user name, password bytes and an
            // optional algorithm, through a separate reader over the encoded bytes.
            if (ext.TypeId.Numeric == UaSv.UserNameTokenEnc && ext.TypeId.Namespace == 0 && ext.Encoded != null)
            {
                var tr = new UaReader(ext.Encoded);
                tr.String(); // PolicyId
                req.UserName = tr.String() ?? string.Empty;
                req.UserPasswordEnc = tr.ByteString();
                // The algorithm string is read only if at least four bytes, enough for a string
                // length prefix, remain. A token that ends after the password therefore yields
                // null.
                req.PasswordAlg = tr.Remaining >= 4 ? tr.String() : null;
            }
            else if (ext.TypeId.Numeric == UaSv.X509TokenEnc && ext.TypeId.Namespace == 0 && ext.Encoded != null)
            {
                // Example: a 104-byte body whose first Int32 is 100 is taken as a bare
                // certificate, bytes 4 to 103. A body that begins with an 8-character policy id
                // has the prefix 8, not the length minus 4, so it is parsed as a policy id
                // followed by a certificate. A body shorter than 4 bytes leaves TokenCertificate
                // null.
                var e = ext.Encoded;
                // 两种编码：扩展体直接是证书 ByteString；或 PolicyId + 证书 ByteString 的令牌结构。
                // 长度前缀恰等于余量 → 直接取证书；否则按令牌结构解析
                if (e.Length >= 4 && BitConverter.ToInt32(e, 0) is var n && n >= 0 && n == e.Length - 4)
                    req.TokenCertificate = e.AsSpan(4, n).ToArray();
                else if (e.Length >= 4)
                {
                    var tr = new UaReader(e);
                    tr.String(); // PolicyId
                    req.TokenCertificate = tr.ByteString();
                }
            }
            // userTokenSignature
            (req.UserTokenAlg, req.UserTokenSig) = ReadSignatureDataBody(r);
            return req;
        }

        /// <summary>
        /// Writes the fields in the order ReadBody consumes them. The identity token is X509 when
        /// UserTokenDer is set, otherwise anonymous when UserName is empty, otherwise user name.
        /// </summary>
        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            w.String(ClientSignature.Length > 0 ? UaSv.RsaSha256Alg : null);
            w.ByteString(ClientSignature);            // clientSignature(SignatureData)
            w.Int32(0);                               // ClientSoftwareCertificates
            w.Int32(1);                               // LocaleIds：zh-CN
            w.String("zh-CN");
            if (UserTokenDer != null)
            {
                // X509IdentityToken：PolicyId + 证书
                var tw = new UaWriter();
                tw.String("x509cert");
                tw.ByteString(UserTokenDer);
                // Uses type id 327, the same id that ReadBody decodes as a certificate token.
                new UaExtensionObject(NodeId.Num(0, UaSv.X509TokenEnc), tw.ToArray()).WriteTo(w);
            }
            else if (string.IsNullOrEmpty(UserName))
            {
                var tw = new UaWriter();
                tw.String("anonymous");
                // The anonymous token body holds only its policy id.
                new UaExtensionObject(NodeId.Num(0, UaSv.AnonymousTokenEnc), tw.ToArray()).WriteTo(w);
            }
            else
            {
                var tw = new UaWriter();
                tw.String(string.Empty);        // PolicyId
                tw.String(UserName);
                // The password is sent as its UTF-8 bytes with a null algorithm; a null password
                // becomes an empty byte string.
                tw.ByteString(Encoding.UTF8.GetBytes(UserPassword ?? string.Empty));
                tw.String(null);                // EncryptionAlgorithm
                new UaExtensionObject(NodeId.Num(0, UaSv.UserNameTokenEnc), tw.ToArray()).WriteTo(w);
            }
            // The algorithm URI is written only with a non-empty user token signature; otherwise
            // both fields are null.
            if (UserTokenSig.Length > 0)
            {
                w.String(UaSv.RsaSha256Alg);
                w.ByteString(UserTokenSig);
            }
            else
                UaStructs.WriteSignatureDataEmpty(w);
        }
    }

    // ---------------------------------------------------------------
    // Browse
    // ---------------------------------------------------------------

    public sealed class BrowseDescription
    {
        public NodeId Node = NodeId.Null;
        public uint Direction;
        public NodeId ReferenceType = NodeId.Null;
        public bool IncludeSubtypes = true;
        public uint NodeClassMask;
        public uint ResultMask;

        /// <summary>
        /// Reads the six fields in wire order; any non-zero byte counts as true for
        /// IncludeSubtypes.
        /// </summary>
        public static BrowseDescription Read(UaReader r)
        {
            return new BrowseDescription
            {
                Node = NodeId.ReadFrom(r),
                Direction = r.UInt32(),
                ReferenceType = NodeId.ReadFrom(r),
                IncludeSubtypes = r.Byte() != 0,
                NodeClassMask = r.UInt32(),
                ResultMask = r.UInt32()
            };
        }
    }

    public sealed class BrowseRequest
    {
        public RequestHeader Header = new();
        public List<BrowseDescription> NodesToBrowse = new();
        public uint MaxRefsPerNode;

        public static BrowseRequest ReadBody(UaReader r)
        {
            // A NodeId, a DateTime and a UInt32 precede MaxRefsPerNode; they are read and dropped.
            var req = new BrowseRequest { Header = RequestHeader.Read(r) };
            NodeId.ReadFrom(r);
            r.DateTime();
            r.UInt32();
            req.MaxRefsPerNode = r.UInt32();
            var n = r.Int32();
            for (var i = 0; i < n; i++) req.NodesToBrowse.Add(BrowseDescription.Read(r));
            return req;
        }

        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            // Writes null, the minimum date and 0 for the three fields that ReadBody skips.
            NodeId.Null.WriteTo(w);
            w.DateTime(DateTime.MinValue);
            w.UInt32(0);
            w.UInt32(MaxRefsPerNode);
            w.Int32(NodesToBrowse.Count);
            foreach (var n in NodesToBrowse)
            {
                n.Node.WriteTo(w);
                w.UInt32(n.Direction);
                n.ReferenceType.WriteTo(w);
                w.Byte(n.IncludeSubtypes ? (byte)1 : (byte)0);
                w.UInt32(n.NodeClassMask);
                w.UInt32(n.ResultMask);
            }
        }
    }

    /// <summary>引用项（服务端用它组装响应）</summary>
    public sealed class UaReference
    {
        public NodeId ReferenceType = NodeId.Null;
        public bool IsForward = true;
        public ExpandedNodeId Target;
        public ushort BrowseNameNs;
        public string BrowseName = string.Empty;
        public string DisplayName = string.Empty;
        public uint NodeClass;
        public ExpandedNodeId TypeDefinition;
    }

    /// <summary>
    /// Always writes exactly one result carrying nodeResult and the given continuation point, and
    /// the header always reports Good.
    /// </summary>
    public static void WriteBrowseResponse(
        UaWriter w, uint requestHandle, UaStatus nodeResult, IReadOnlyList<UaReference> references, byte[] continuationPoint)
    {
        WriteResponseHeader(w, requestHandle, UaStatus.Good);
        w.Int32(1);                           // Results 数组（1 项）
        w.UInt32(nodeResult.Code);            // statusCode
        w.ByteString(continuationPoint);      // 延续点
        // Each reference writes seven fields in the order that ReadBrowseResponse reads them back.
        w.Int32(references.Count);
        foreach (var rf in references)
        {
            rf.ReferenceType.WriteTo(w);
            w.Byte(rf.IsForward ? (byte)1 : (byte)0);
            rf.Target.WriteTo(w);
            new QualifiedName(rf.BrowseNameNs, rf.BrowseName).WriteTo(w);
            new LocalizedText(null, rf.DisplayName).WriteTo(w);
            w.UInt32(rf.NodeClass);
            rf.TypeDefinition.WriteTo(w);
        }
        // -1 encodes a null diagnostics array.
        w.Int32(-1); // diagnostics array
    }

    /// <summary>读 Browse 响应（客户端侧）</summary>
    public static List<UaReference> ReadBrowseResponse(UaReader r)
    {
        // The references of all results are flattened into one list. Per-node status and
        // continuation points are read and discarded, so the list does not record which node a
        // reference came from.
        ReadResponseHeader(r);
        var n = r.Int32();
        var list = new List<UaReference>();
        for (var i = 0; i < n; i++)
        {
            r.UInt32();           // node status
            r.ByteString();       // continuation point
            var refs = r.Int32();
            for (var k = 0; k < refs; k++)
            {
                var item = new UaReference();
                item.ReferenceType = NodeId.ReadFrom(r);
                item.IsForward = r.Byte() != 0;
                item.Target = ExpandedNodeId.ReadFrom(r);
                var bn = QualifiedName.ReadFrom(r);
                item.BrowseNameNs = bn.NamespaceIndex;
                // Null browse names and display texts become empty strings.
                item.BrowseName = bn.Name ?? string.Empty;
                item.DisplayName = LocalizedText.ReadFrom(r).Text ?? string.Empty;
                item.NodeClass = r.UInt32();
                item.TypeDefinition = ExpandedNodeId.ReadFrom(r);

                list.Add(item);
            }
        }

        // Only the diagnostics length is read; the server side of this file writes -1 here.
        r.Int32(); // diagnostics array
        return list;
    }

    // ---------------------------------------------------------------
    // Read / Write
    // ---------------------------------------------------------------

    public sealed class ReadValueId
    {
        public NodeId Node = NodeId.Null;
        public uint AttributeId;
        public string? IndexRange;
        public QualifiedName DataEncoding;

        /// <summary>
        /// The field order matches Write, so a ReadValueId read here encodes back to the same
        /// layout.
        /// </summary>
        public static ReadValueId Read(UaReader r)
        {
            return new ReadValueId
            {
                Node = NodeId.ReadFrom(r),
                AttributeId = r.UInt32(),
                IndexRange = r.String(),
                DataEncoding = QualifiedName.ReadFrom(r)
            };
        }

        public void Write(UaWriter w)
        {
            Node.WriteTo(w);
            w.UInt32(AttributeId);
            w.String(IndexRange);
            DataEncoding.WriteTo(w);
        }
    }

    public sealed class ReadRequest
    {
        public RequestHeader Header = new();
        public double MaxAge;
        public uint TimestampsToReturn;
        public List<ReadValueId> NodesToRead = new();

        /// <summary>
        /// MaxAge and TimestampsToReturn precede the node array. The array count drives how many
        /// ReadValueId entries are read, none for 0 or -1.
        /// </summary>
        public static ReadRequest ReadBody(UaReader r)
        {
            var req = new ReadRequest { Header = RequestHeader.Read(r) };
            req.MaxAge = r.Double();
            req.TimestampsToReturn = r.UInt32();
            var n = r.Int32();
            for (var i = 0; i < n; i++) req.NodesToRead.Add(ReadValueId.Read(r));
            return req;
        }

        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            w.Double(MaxAge);
            w.UInt32(TimestampsToReturn);
            w.Int32(NodesToRead.Count);
            foreach (var rv in NodesToRead) rv.Write(w);
        }
    }

    public sealed class WriteValue
    {
        public NodeId Node = NodeId.Null;
        public uint AttributeId;
        public string? IndexRange;
        /// <summary>
        /// UaDataValue encodes itself; WriteValue only places it after the index range.
        /// </summary>
        public UaDataValue Value;

        public static WriteValue Read(UaReader r)
        {
            return new WriteValue
            {
                Node = NodeId.ReadFrom(r),
                AttributeId = r.UInt32(),
                IndexRange = r.String(),
                Value = UaDataValue.ReadFrom(r)
            };
        }

        public void Write(UaWriter w)
        {
            Node.WriteTo(w);
            w.UInt32(AttributeId);
            w.String(IndexRange);
            Value.WriteTo(w);
        }
    }

    public sealed class WriteRequest
    {
        public RequestHeader Header = new();
        public List<WriteValue> NodesToWrite = new();

        public static WriteRequest ReadBody(UaReader r)
        {
            var req = new WriteRequest { Header = RequestHeader.Read(r) };
            var count = r.Int32();
            // A count of 0 or -1 leaves NodesToWrite empty.
            for (var i = 0; i < count; i++) req.NodesToWrite.Add(WriteValue.Read(r));
            return req;
        }

        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            w.Int32(NodesToWrite.Count);
            foreach (var v in NodesToWrite) v.Write(w);
        }
    }

    // ---------------------------------------------------------------
    // 订阅 / 监视项 / 发布
    // ---------------------------------------------------------------

    public sealed class CreateSubscriptionRequest
    {
        public RequestHeader Header = new();
        public double RequestedPublishingInterval;
        public uint RequestedLifetimeCount;
        public uint RequestedMaxKeepAliveCount;
        public uint MaxNotificationsPerPublish;
        public bool PublishingEnabled = true;
        public byte Priority;

        public static CreateSubscriptionRequest ReadBody(UaReader r)
        {
            // The fields are read in the same order WriteBody emits them; any non-zero byte means
            // PublishingEnabled is true.
            return new CreateSubscriptionRequest
            {
                Header = RequestHeader.Read(r),
                RequestedPublishingInterval = r.Double(),
                RequestedLifetimeCount = r.UInt32(),
                RequestedMaxKeepAliveCount = r.UInt32(),
                MaxNotificationsPerPublish = r.UInt32(),
                PublishingEnabled = r.Byte() != 0,
                Priority = r.Byte()
            };
        }

        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            w.Double(RequestedPublishingInterval);
            w.UInt32(RequestedLifetimeCount);
            w.UInt32(RequestedMaxKeepAliveCount);
            w.UInt32(MaxNotificationsPerPublish);
            w.Byte(PublishingEnabled ? (byte)1 : (byte)0);
            w.Byte(Priority);
        }
    }

    public sealed class MonitoredItemCreateRequest
    {
        public ReadValueId ItemToMonitor = new();
        public uint MonitoringMode;
        public uint ClientHandle;
        public double SamplingInterval;
        /// <summary>
        /// Defaults to a null extension object, so an item created with new() writes no filter.
        /// </summary>
        public UaExtensionObject Filter = UaExtensionObject.Null;
        public uint QueueSize;
        public bool DiscardOldest = true;

        public static MonitoredItemCreateRequest Read(UaReader r)
        {
            return new MonitoredItemCreateRequest
            {
                ItemToMonitor = ReadValueId.Read(r),
                MonitoringMode = r.UInt32(),
                ClientHandle = r.UInt32(),
                SamplingInterval = r.Double(),
                Filter = UaExtensionObject.ReadFrom(r),
                QueueSize = r.UInt32(),
                DiscardOldest = r.Byte() != 0
            };
        }

        public void Write(UaWriter w)
        {
            ItemToMonitor.Write(w);
            w.UInt32(MonitoringMode);
            w.UInt32(ClientHandle);
            w.Double(SamplingInterval);
            Filter.WriteTo(w);
            w.UInt32(QueueSize);
            w.Byte(DiscardOldest ? (byte)1 : (byte)0);
        }
    }

    public sealed class PublishRequest
    {
        public RequestHeader Header = new();
        /// <summary>
        /// Each pair is a subscription id and a sequence number, written as two UInt32 values with
        /// no other framing.
        /// </summary>
        public List<(uint subscriptionId, uint sequenceNumber)> Acknowledgements = new();

        public static PublishRequest ReadBody(UaReader r)
        {
            var req = new PublishRequest { Header = RequestHeader.Read(r) };
            var n = r.Int32();
            for (var i = 0; i < n; i++)
            {
                var s = r.UInt32();
                var seq = r.UInt32();
                req.Acknowledgements.Add((s, seq));
            }
            return req;
        }

        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            w.Int32(Acknowledgements.Count);
            foreach (var (s, seq) in Acknowledgements)
            {
                w.UInt32(s);
                w.UInt32(seq);
            }
        }
    }

    // ---------------------------------------------------------------
    // HistoryRead / HistoryUpdate
    // ---------------------------------------------------------------

    /// <summary>HistoryRead 的节点项（节点 + 继续点）</summary>
    public sealed record HistoryReadValueIdEntry(NodeId Node, byte[] ContinuationPoint);

    public sealed class HistoryReadRequest
    {
        public RequestHeader Header = new();
        public bool DetailsRaw;
        public bool IsReadModified;
        public DateTime StartUtc;
        public DateTime EndUtc;
        public uint NumValuesPerNode;
        public bool ReturnBounds;
        public bool ReleaseContinuationPoints;
        public List<HistoryReadValueIdEntry> Nodes = new();

        /// <summary>不晚于 1601-01-02（FILETIME 起点附近）的时间视为未指定，返回 null</summary>
        public static DateTime? EffectiveStart(DateTime v) => v > new DateTime(1601, 1, 2, 0, 0, 0, DateTimeKind.Utc) ? v : null;
        /// <summary>
        /// Uses the same cutoff as EffectiveStart, so DateTime.MinValue, which an unset EndUtc
        /// holds, gives null and any later instant is returned unchanged.
        /// </summary>
        public static DateTime? EffectiveEnd(DateTime v) => v > new DateTime(1601, 1, 2, 0, 0, 0, DateTimeKind.Utc) ? v : null;

        /// <summary>
        /// Decodes the details body only when its type id is 649 and a body is present. Otherwise
        /// DetailsRaw is false and the time range fields keep their defaults.
        /// </summary>
        public static HistoryReadRequest ReadBody(UaReader r)
        {
            var req = new HistoryReadRequest { Header = RequestHeader.Read(r) };
            var details = UaExtensionObject.ReadFrom(r);
            // When DetailsRaw is true, Encoded is known to be non-null, which the null-forgiving
            // access below relies on.
            req.DetailsRaw = details.TypeId.Numeric == UaSv.ReadRawModifiedDetailsEnc && details.Encoded != null;
            if (req.DetailsRaw)
            {
                var dr = new UaReader(details.Encoded!);
                req.IsReadModified = dr.Byte() != 0;
                req.StartUtc = dr.DateTime();
                req.EndUtc = dr.DateTime();
                req.NumValuesPerNode = dr.UInt32();
                req.ReturnBounds = dr.Byte() != 0;
            }
            r.UInt32(); // timestampsToReturn（忽略）
            req.ReleaseContinuationPoints = r.Byte() != 0;
            var n = r.Int32();
            for (var i = 0; i < n; i++)
            {
                var node = NodeId.ReadFrom(r);
                r.String();  // IndexRange
                QualifiedName.ReadFrom(r);
                // The continuation point is stored as read, which can be null when none was sent.
                var cp = r.ByteString();
                req.Nodes.Add(new HistoryReadValueIdEntry(node, cp));
            }
            return req;
        }

        /// <summary>
        /// Always encodes the details with type id 649, the id ReadBody checks, followed by a fixed
        /// timestamps value of 2.
        /// </summary>
        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            var dw = new UaWriter();
            dw.Byte(IsReadModified ? (byte)1 : (byte)0);
            dw.DateTime(StartUtc);
            dw.DateTime(EndUtc);
            dw.UInt32(NumValuesPerNode);
            dw.Byte(ReturnBounds ? (byte)1 : (byte)0);
            new UaExtensionObject(NodeId.Num(0, UaSv.ReadRawModifiedDetailsEnc), dw.ToArray()).WriteTo(w);
            w.UInt32(2); // timestampsToReturn = Server
            w.Byte(ReleaseContinuationPoints ? (byte)1 : (byte)0);
            w.Int32(Nodes.Count);
            foreach (var v in Nodes)
            {
                v.Node.WriteTo(w);
                w.String(string.Empty);                    // indexRange
                // Written as a qualified name in namespace 0 with a null name.
                new QualifiedName(0, null).WriteTo(w);     // dataEncoding
                w.ByteString(v.ContinuationPoint);         // continuationPoint
            }
        }
    }

    public sealed class HistoryUpdateRequest
    {
        public RequestHeader Header = new();
        public List<UaExtensionObject> Details = new();

        /// <summary>
        /// Each details entry is kept as an undecoded extension object for the caller to interpret.
        /// </summary>
        public static HistoryUpdateRequest ReadBody(UaReader r)
        {
            var req = new HistoryUpdateRequest { Header = RequestHeader.Read(r) };
            var n = r.Int32();
            for (var i = 0; i < n; i++) req.Details.Add(UaExtensionObject.ReadFrom(r));
            return req;
        }

        public void WriteBody(UaWriter w)
        {
            Header.Write(w);
            w.Int32(Details.Count);
            foreach (var d in Details) d.WriteTo(w);
        }
    }
}
