/*
 * Faults once seen on the wire between the project's UaServer (over the host's simulated
 * RtdbHttpSource) and UaClient: service results the client dropped, malformed service faults and
 * ModifyMonitoredItems results, a CreateMonitoredItems answer without its arrays, an Int64 tag
 * typed Int32, a second subscription's initial value, a Hello's buffer sizes ignored, the status
 * codes of refused secure channels, the transport profile, a client-chosen session nonce, an
 * unsigned X509 token, and publish responses the client lost. Requests the client has no method for go through
 * its own request path or a bare UaChannel.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using Selvirio.Rtdb.Ua;

namespace Selvirio.Tests;

/// <summary>
/// Each test shares the fixture's server and its simulated source; tests that need other server
/// options start a server of their own, over the fixture's source or a fresh one, and dispose it.
/// </summary>
public sealed class UaWireFaultTests(UaHostFixture host) : IClassFixture<UaHostFixture>
{
    /// <summary>
    /// The simulated Double tag, namespace 1 with a string identifier, that most tests here read,
    /// write or monitor.
    /// </summary>
    private static readonly NodeId SimDouble = NodeId.Str(1, "sim.double");

    /// <summary>Sends one service request (header handle 77) through the client's own request path; the reader stands after the response type id.</summary>
    private static (NodeId Type, UaReader Reader) Call(UaClient c, uint typeId, Action<UaWriter> body)
        => Raw(c, typeId, w => { new UaStructs.RequestHeader { AuthenticationToken = c.AuthToken, RequestHandle = 77 }.Write(w); body(w); });

    /// <summary>
    /// Unlike Call, this writes no request header, so the body delegate must write everything after
    /// the type id. Reflection reaches the client's private Request method, so the response comes
    /// back as received, a ServiceFault included, rather than through a typed client method.
    /// NodeId.ReadFrom consumes the response type id and leaves the reader at the response header.
    /// </summary>
    private static (NodeId Type, UaReader Reader) Raw(UaClient c, uint typeId, Action<UaWriter> body)
    {
        var w = new UaWriter();
        w.TypeId(typeId);
        body(w);
        var m = (UaReceived)typeof(UaClient).GetMethod("Request", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [w])!;
        var r = new UaReader(m.Body);
        return (NodeId.ReadFrom(r), r);
    }

    [Fact]
    public void ReadAndWrite_SurfaceTheServiceFaultOfAClosedSession()
    {
        // Closing the session leaves the channel open, so the following requests reach the server
        // and come back as service faults. Read, ReadBatch and Write must each surface
        // BadSessionIdInvalid in their exception message.
        using var c = UaHostFixture.Session(host.Url);
        c.CloseSession();
        var code = UaStatus.BadSessionIdInvalid.ToString();
        Assert.Contains(code, Assert.Throws<UaCodecException>(() => c.Read(SimDouble)).Message);
        Assert.Contains(code, Assert.Throws<UaCodecException>(() => c.ReadBatch(SimDouble)).Message);
        Assert.Contains(code, Assert.Throws<UaCodecException>(() => c.Write((SimDouble, 1.0))).Message);
    }

    [Fact]
    public void UnsupportedService_IsAnsweredWithServiceFault()
    {
        using var c = UaHostFixture.Session(host.Url);
        // After the header, the request carries only an empty array. The answer must be a
        // ServiceFault that echoes handle 77 and carries BadServiceUnsupported, with nothing after
        // its header.
        var (type, r) = Call(c, 712 /* CallRequest */, w => w.Int32(0));
        Assert.Equal(NodeId.Num(0, UaSv.ServiceFaultEnc), type);
        var (_, handle, result) = UaStructs.ReadResponseHeader(r);
        Assert.Equal((77u, UaStatus.BadServiceUnsupported), (handle, result));
        Assert.True(r.Eof);
    }

    [Fact]
    public void GetEndpoints_NamesTheStandardBinaryTransportProfile()
    {
        using var c = UaHostFixture.Session(host.Url);
        // The GetEndpoints body is the endpoint URL followed by two empty arrays, locale ids and
        // profile URIs. The check does not decode each endpoint; it searches the rest of the
        // response as UTF-8 text.
        var (_, r) = Call(c, UaSv.GetEndpointsReq, w => { w.String(host.Url); w.Int32(0); w.Int32(0); });
        Assert.Contains("http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary", System.Text.Encoding.UTF8.GetString(r.Take(r.Remaining)));
    }

    [Fact]
    public void Session_ServerNonceIsItsOwn_AndAnUnsignedX509TokenIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("selvirio-ua-x509-").FullName;
        try
        {
            using var user = UaEndToEndTests.MakeCert(dir, "user");
            // A second server with X509 user authentication turned on, over the fixture's source,
            // so the fixture's own server keeps its settings.
            var (server, url) = UaHostFixture.Start(host.Source, new UaServerOptions { X509Auth = true });
            using (server)
            using (var c = new UaClient(url, new UaClientOptions { UserCertPath = Path.Combine(dir, "user.pfx") }))
            {
                c.Connect();
                c.CreateSession();
                // Reads the client's private nonce fields by reflection. The server must answer
                // CreateSession with a nonce of its own rather than echo the client's.
                object Nonce(string name) => typeof(UaClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(c)!;
                Assert.NotEqual(Nonce("_sessionClientNonce"), Nonce("_sessionServerNonce"));

                // This ActivateSession carries the certificate's DER as the user token but no
                // signature over the server nonce. It must come back as a ServiceFault with
                // BadUserAccessDenied, while the session still accepts the signed Activate that
                // follows.
                var (type, r) = Raw(c, UaSv.ActivateSessionReq, w => new UaStructs.ActivateSessionRequest
                {
                    Header = new() { AuthenticationToken = c.AuthToken }, UserTokenDer = user.RawData,
                }.WriteBody(w));
                Assert.Equal(NodeId.Num(0, UaSv.ServiceFaultEnc), type);
                Assert.Equal(UaStatus.BadUserAccessDenied, UaStructs.ReadResponseHeader(r).ServiceResult);
                // Signed over the server's nonce, the same certificate signs in.
                c.Activate();
                Assert.Equal(UaStatus.Good, c.Read(SimDouble).Status);
            }
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void NextPublish_KeepsTheResponseThatCameAfterItsWaitTimedOut()
    {
        using var c = UaHostFixture.Session(host.Url);
        var sub = c.CreateSubscription(300);
        c.CreateMonitoredItems(sub, (SimDouble, 5u));
        // A 1 ms wait times out before any publish response arrives, so null comes back. The
        // response that lands during the following second must be kept, so the next call returns
        // sequence number 1 with the initial value for handle 5.
        Assert.Null(c.NextPublish(1));
        Thread.Sleep(1000);
        var first = c.NextPublish(5000);
        Assert.Equal(1u, first?.SequenceNumber);
        Assert.Contains(first!.Notifications, n => n.ClientHandle == 5u);
    }

    [Fact]
    public void PublishPump_StartsAgainAfterAPublishFault()
    {
        using var c = UaHostFixture.Session(host.Url);
        // With the session closed, the orphan subscription's Publish is answered by a fault, and
        // Faulted must turn true within five seconds.
        c.CloseSession();
        // With no session the pump's Publish is answered by a fault, which ends the pump.
        using (var orphan = new UaClientSubscription(c, 999) { OnNotification = (_, _) => { } })
            Assert.True(SpinWait.SpinUntil(() => orphan.Faulted, 5000));
        // After a fresh session and activation, a new Subscribe must deliver handle 2 within five
        // seconds. This shows the earlier fault did not leave the client unable to publish.
        c.CreateSession();
        c.Activate();
        var got = new System.Collections.Concurrent.ConcurrentQueue<uint>();
        using var sub = c.Subscribe(50, (SimDouble, 2u));
        sub.OnNotification = (h, _) => got.Enqueue(h);
        Assert.True(SpinWait.SpinUntil(() => got.Contains(2u), 5000));
    }

    [Fact]
    public void ModifyMonitoredItems_ResultCarriesRevisedSettings()
    {
        using var c = UaHostFixture.Session(host.Url);
        var sub = c.CreateSubscription(100);
        Assert.Equal(UaStatus.Good, Assert.Single(c.CreateMonitoredItems(sub, (SimDouble, 1u))));
        var (type, r) = Call(c, UaSv.ModifyMonitoredItemsReq, w =>
        {
            // Request fields in OPC UA binary order: subscription id, TimestampsToReturn 0 and a
            // one-item array. The item has monitored item id 1 and new parameters: client handle
            // 1, sampling interval 250, a null filter, queue size 5 and discard-oldest true.
            w.UInt32(sub); w.UInt32(0); w.Int32(1);
            w.UInt32(1); w.UInt32(1); w.Double(250); UaExtensionObject.Null.WriteTo(w); w.UInt32(5); w.Byte(1);
        });
        Assert.Equal(NodeId.Num(0, UaSv.ModifyMonitoredItemsResp), type);
        Assert.Equal(UaStatus.Good, UaStructs.ReadResponseHeader(r).ServiceResult);
        // The results array must hold one entry. Its status, revised sampling interval 250 and
        // revised queue size 5 are followed by a null filter result. After it come a null
        // diagnostics array (-1) and the end of the message.
        Assert.Equal(1, r.Int32());
        Assert.Equal(UaStatus.Good, new UaStatus(r.UInt32()));
        Assert.Equal((250.0, 5u), (r.Double(), r.UInt32()));
        Assert.Null(UaExtensionObject.ReadFrom(r).Encoded);
        Assert.Equal(-1, r.Int32());
        Assert.True(r.Eof);
    }

    [Fact]
    public void CreateMonitoredItems_OnUnknownSubscription_CarriesBothArrays()
    {
        using var c = UaHostFixture.Session(host.Url);
        var (type, r) = Call(c, UaSv.CreateMonitoredItemsReq, w =>
        {
            // Subscription 4242 was never created in this session. The response header must carry
            // BadSubscriptionIdInvalid, and the body must still hold both arrays: results as an
            // empty array (length 0) and diagnostics as null (-1).
            w.UInt32(4242); w.UInt32(0); w.Int32(1);
            new UaStructs.ReadValueId { Node = SimDouble, AttributeId = 13, DataEncoding = new QualifiedName(0, null) }.Write(w);
            w.UInt32(2); w.UInt32(1); w.Double(100); UaExtensionObject.Null.WriteTo(w); w.UInt32(1); w.Byte(1);
        });
        Assert.Equal(NodeId.Num(0, UaSv.CreateMonitoredItemsResp), type);
        Assert.Equal(UaStatus.BadSubscriptionIdInvalid, UaStructs.ReadResponseHeader(r).ServiceResult);
        Assert.Equal(0, r.Int32());
        Assert.Equal(-1, r.Int32());
        Assert.True(r.Eof);
    }

    [Fact]
    public void Int64Tag_ReportsDataTypeInt64()
    {
        using var c = UaHostFixture.Session(host.Url);
        var node = NodeId.Str(1, "sim.int64");
        // The value must decode as a long and the DataType attribute must name Int64. The Int32
        // tag's DataType staying Int32 shows the mapping is checked tag by tag.
        Assert.IsType<long>(c.Read(node).Value.Value);
        Assert.Equal(NodeId.Num(0, UaVariant.TypeInt64), c.Read(node, UaSv.AttrDataType).Value.Value);
        Assert.Equal(NodeId.Num(0, UaVariant.TypeInt32), c.Read(NodeId.Str(1, "sim.int32"), UaSv.AttrDataType).Value.Value);
    }

    [Fact]
    public void SecondSubscribe_GetsItsInitialValue()
    {
        // A walk tag stands still while the source's simulate switch is off: its only notification is the initial value.
        using var source = UaHostFixture.NewSource();
        // A fresh source is used, so switching simulation off leaves the fixture's server
        // untouched.
        Assert.True(source.TryAddSimTag("e2e.still", 0, 100, out _));
        source.SetSimulate(false);
        var (server, url) = UaHostFixture.Start(source, new UaServerOptions());
        using (server)
        using (var c = UaHostFixture.Session(url))
        {
            var got = new System.Collections.Concurrent.ConcurrentQueue<uint>();
            // The first subscription shows the publish pump delivers before the second
            // subscription is made.
            using var first = c.Subscribe(50, (NodeId.Str(1, "sim.int32"), 1u));
            first.OnNotification = (h, _) => got.Enqueue(h);
            Assert.True(SpinWait.SpinUntil(() => got.Contains(1u), 5000));
            using var second = c.Subscribe(50, (NodeId.Str(1, "e2e.still"), 2u));
            // The callback is set after the initial value has arrived; it still gets it.
            Thread.Sleep(300);
            // Since e2e.still cannot change, handle 2 can only arrive as the initial value that
            // reached the client during the 300 ms sleep.
            second.OnNotification = (h, _) => got.Enqueue(h);
            Assert.True(SpinWait.SpinUntil(() => got.Contains(2u), 3000));
        }
    }

    [Fact]
    public void Hello_BufferSizesBoundTheServersChunks()
    {
        // 8192 bytes stands for both buffer sizes the Hello announces. Every chunk the server
        // sends afterwards must fit in it.
        const uint Small = 8192;
        using var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, host.Server.ListenPort);
        tcp.ReceiveTimeout = 5000;
        // The Hello announces SendBufferSize as this end's receive buffer and PeerMaxChunk as its send buffer.
        using var ch = new UaChannel(tcp) { SendBufferSize = Small, PeerMaxChunk = Small };
        ch.SendHello(host.Url);
        var ack = new UaReader(ch.Receive().Body);
        // The Acknowledge holds the protocol version, then the receive and send buffer sizes. The
        // version is skipped, and neither size may exceed what the Hello offered.
        ack.UInt32();
        Assert.True(ack.UInt32() <= Small);
        Assert.True(ack.UInt32() <= Small);

        uint rid = 0, token = 0;
        // Sends one request under the None policy URI and returns the reader placed after the
        // response header. rid grows with each request, and token stays zero until the
        // OpenSecureChannel answer sets it.
        UaReader Send(UaMsgType type, uint typeId, Action<UaWriter> body)
        {
            var w = new UaWriter();
            w.TypeId(typeId);
            body(w);
            ch.Send(type, ++rid, w.ToArray(), token, UaSv.PolicyNoneUri);
            var r = new UaReader(ch.Receive().Body);
            NodeId.ReadFrom(r);
            UaStructs.ReadResponseHeader(r);
            return r;
        }
        // In the OPC UA enumerations, RequestType 0 issues a new token and SecurityMode 1 asks for
        // no security.
        var opn = Send(UaMsgType.Open, UaSv.OpenSecureChannelReq, w => new UaStructs.OpenSecureChannelRequest { RequestType = 0, SecurityMode = 1, RequestedLifetime = 60_000 }.WriteBody(w));
        // After the response header come the server protocol version, which is skipped, then the
        // security token's channel id and token id. Every later message carries both.
        opn.UInt32();
        ch.ChannelId = opn.UInt32();
        token = opn.UInt32();
        Send(UaMsgType.Msg, UaSv.CreateSessionReq, w => new UaStructs.CreateSessionRequest { ClientNonce = new byte[32], RequestedSessionTimeout = 60_000 }.WriteBody(w));
        // Neither the CreateSession nor this ActivateSession response is checked, because only the
        // chunking of the Read's answer is under test.
        Send(UaMsgType.Msg, UaSv.ActivateSessionReq, w => new UaStructs.ActivateSessionRequest().WriteBody(w));

        // A Read of 600 nodes answers far more than one small chunk holds.
        var read = new UaStructs.ReadRequest();
        for (int i = 0; i < 600; i++) read.NodesToRead.Add(new UaStructs.ReadValueId { Node = SimDouble, AttributeId = UaSv.AttrValue, DataEncoding = new QualifiedName(0, null) });
        var rw = new UaWriter();
        rw.TypeId(UaSv.ReadReq);
        read.WriteBody(rw);
        // No policy URI is passed, so this goes out as an ordinary message under the issued token.
        ch.Send(UaMsgType.Msg, ++rid, rw.ToArray(), token);
        var chunks = new List<(string Type, char Flag, int Total)>();
        // Raw chunks are read straight off the socket until one's flag is not 'C'. More than one
        // must come back, and each chunk's total size must fit the 8192 bytes the Hello announced.
        do chunks.Add(UaCodecTests.ReadRawChunk(tcp.GetStream()));
        while (chunks[^1].Flag == 'C');
        Assert.True(chunks.Count > 1);
        Assert.All(chunks, c => Assert.True(c.Total <= Small, $"chunk of {c.Total} bytes"));
    }

    [Fact]
    public void OpenSecureChannel_RefusalsCarryTheirStandardStatusCodes()
    {
        var dir = Directory.CreateTempSubdirectory("selvirio-ua-exp-").FullName;
        try
        {
            using var serverCert = UaEndToEndTests.MakeCert(dir, "server");
            using var valid = UaEndToEndTests.MakeCert(dir, "valid");
            using var expired = UaEndToEndTests.MakeCert(dir, "expired", expired: true);
            // A secured server with its certificate in the temporary directory. Each case opens
            // its own connection, so one refusal cannot affect the next.
            var (server, url) = UaHostFixture.Start(host.Source, new UaServerOptions { Security = "Basic256Sha256", CertPath = Path.Combine(dir, "server.pfx") });
            using (server)
            foreach (var (cert, policy, mode, code) in new[]
            {
                (valid, "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15", 3u, 0x80550000u), // BadSecurityPolicyRejected
                (valid, UaSecurity.Basic256Sha256Uri, 2u, 0x80540000u),                                 // BadSecurityModeRejected
                (expired, UaSecurity.Basic256Sha256Uri, 3u, 0x80140000u),                               // BadCertificateTimeInvalid
            })
            {
                using var tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, server.ListenPort);
                tcp.ReceiveTimeout = 5000;
                // Hello and Ack go through first, so any refusal belongs to the OpenSecureChannel
                // that follows.
                using var ch = new UaChannel(tcp) { OwnCertificate = cert, PeerCertificate = serverCert, SecurePolicyActive = true };
                ch.SendHello(url);
                Assert.Equal(UaMsgType.Ack, ch.Receive().Type);
                var w = new UaWriter();
                w.TypeId(UaSv.OpenSecureChannelReq);
                new UaStructs.OpenSecureChannelRequest { RequestType = 0, SecurityMode = mode, ClientNonce = RandomNumberGenerator.GetBytes(32), RequestedLifetime = 60_000 }.WriteBody(w);
                // Token 0 and the policy under test go out with the Open. The server must answer
                // with an Error message carrying the case's status code instead of an
                // OpenSecureChannel response.
                ch.Send(UaMsgType.Open, 1, w.ToArray(), 0, policy);
                var err = ch.Receive();
                Assert.Equal((UaMsgType.Error, code), (err.Type, err.ErrorCode));
            }
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
