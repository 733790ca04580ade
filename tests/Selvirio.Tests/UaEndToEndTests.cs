/*
 * The OPC UA jobs end to end, through the objects as the host joins them: UaServer over the host's
 * RtdbHttpSource in Simulate mode (its sim.* tags; the RTDB address is a closed loopback port) on
 * 127.0.0.1 and a free port, with the project's UaClient. One short test a job: endpoints and
 * session, browse, read, write, subscribe, history read, history update (RTDB history, through the
 * RTDB bridge stand-in), user name sign-in, and a Basic256Sha256 channel with certificates and a
 * trust directory the test makes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selvirio.Rtdb.Ua;
using Selvirio.Rtdb.Ua.Host;

namespace Selvirio.Tests;

/// <summary>One simulated source and one anonymous None server shared by a test class.</summary>
public sealed class UaHostFixture : IDisposable
{
    /// <summary>
    /// The initializer runs before the constructor body, so Source already exists when the
    /// constructor starts the server over it.
    /// </summary>
    public RtdbHttpSource Source { get; } = NewSource();
    public UaServer Server { get; }
    public string Url { get; }

    public UaHostFixture()
    {
        (Server, Url) = Start(Source, new UaServerOptions());
    }

    /// <summary>Simulate mode with no RTDB behind it: a loopback port nothing listens on.</summary>
    public static RtdbHttpSource NewSource() => new($"http://127.0.0.1:{HostRig.FreePort()}", "", refreshSeconds: 0, simulate: true);

    /// <summary>Starts a server on 127.0.0.1 and a free port; returns it with its client URL.</summary>
    public static (UaServer Server, string Url) Start(RtdbHttpSource source, UaServerOptions options)
    {
        // Port 0 binds a free port, and ListenPort then reports the one actually chosen for the
        // URL.
        options.Bind = "127.0.0.1";
        options.Hostname = "127.0.0.1";
        options.Port = 0;
        var server = new UaServer(source, options);
        server.Start();
        return (server, $"opc.tcp://127.0.0.1:{server.ListenPort}");
    }

    /// <summary>
    /// Connect, CreateSession and Activate have to come in this order before the client can issue
    /// reads.
    /// </summary>
    public static UaClient Session(string url, UaClientOptions? options = null)
    {
        var c = new UaClient(url, options);
        c.Connect();
        c.CreateSession();
        c.Activate();
        return c;
    }

    public void Dispose()
    {
        // The server is disposed before the source it reads from.
        Server.Dispose();
        Source.Dispose();
    }
}

/// <summary>
/// xUnit builds each class fixture once for this class and shares it among its tests, so tests that
/// change server options start their own server instead.
/// </summary>
public sealed class UaEndToEndTests(UaHostFixture host, RtdbBridgeFixture bridge) : IClassFixture<UaHostFixture>, IClassFixture<RtdbBridgeFixture>
{
    private static readonly NodeId SimDouble = NodeId.Str(1, "sim.double");
    private static readonly NodeId SimInt32 = NodeId.Str(1, "sim.int32");

    /// <summary>
    /// Polls every 20 ms until the deadline. The condition is checked once more at the end, so a
    /// condition met just at the deadline still counts.
    /// </summary>
    private static bool WaitUntil(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(20);
        return done();
    }

    [Fact]
    public void GetEndpoints_CreateSession_ActivateAnonymous()
    {
        using var c = new UaClient(host.Url);
        c.Connect();
        var ep = Assert.Single(c.GetServerEndpoints());
        // One endpoint only, with the None policy and security mode 1, which is None in the OPC UA
        // mode numbering.
        Assert.Equal((UaSv.PolicyNoneUri, 1u), (ep.PolicyUri, ep.SecurityMode));
        c.CreateSession("e2e");
        Assert.NotEqual(NodeId.Null, c.SessionId);
        c.Activate();
        // After Activate the session can read.
        Assert.Equal(UaStatus.Good, c.Read(SimDouble).Status);
    }

    [Fact]
    public void Browse_FromObjectsDownToTagVariables()
    {
        using var c = UaHostFixture.Session(host.Url);
        // The standard Objects folder, numeric id 85 in namespace 0, has exactly one child, the
        // rtdb node.
        var rtdb = Assert.Single(c.Browse(NodeId.Num(0, 85)));
        Assert.Equal(NodeId.Str(1, "rtdb"), rtdb.Target.Node);
        var devices = c.Browse(rtdb.Target.Node).Select(r => r.BrowseName).ToList();
        Assert.Contains("sim", devices);
        Assert.Contains("perf", devices);
        var vars = c.Browse(NodeId.Str(1, "dev/sim"));
        // Every child of the sim device has node class 2, which is Variable in OPC UA.
        Assert.All(vars, v => Assert.Equal(2u, v.NodeClass));
        Assert.Contains(vars, v => v.Target.Node == SimDouble && v.DisplayName == "double");
    }

    [Fact]
    public void Read_ValueAndAttributes_UnknownNodeIsBadNodeIdUnknown()
    {
        using var c = UaHostFixture.Session(host.Url);
        var (st, v) = c.Read(SimDouble);
        Assert.Equal(UaStatus.Good, st);
        Assert.IsType<double>(v.Value);
        // The data type attribute is standard DataType id 11, which is Double, matching the double
        // value read above.
        Assert.Equal(NodeId.Num(0, 11), c.Read(SimDouble, UaSv.AttrDataType).Value.Value);
        Assert.Equal("double", ((LocalizedText)c.Read(SimDouble, UaSv.AttrDisplayName).Value.Value!).Text);
        // Access level 3 sets both the read and write bits. sim.string has only the read bit,
        // which matches its BadNotWritable in the write test.
        Assert.Equal((byte)3, c.Read(SimDouble, UaSv.AttrAccessLevel).Value.Value);
        Assert.Equal((byte)1, c.Read(NodeId.Str(1, "sim.string"), UaSv.AttrAccessLevel).Value.Value);
        Assert.Equal(UaStatus.BadNodeIdUnknown, c.Read(NodeId.Str(1, "nosuchnode")).Status);
        // Attribute 99 is not a defined attribute id.
        Assert.Equal(UaStatus.BadAttributeIdInvalid, c.Read(SimDouble, 99).Status);
    }

    [Fact]
    public void Write_ReadsBack_ReadOnlyTagIsBadNotWritable()
    {
        using var c = UaHostFixture.Session(host.Url);
        // Write returns one status per item, in the order the items were given.
        Assert.Equal(new[] { UaStatus.Good, UaStatus.BadNotWritable, UaStatus.BadNodeIdUnknown },
            c.Write((SimInt32, 4200), (NodeId.Str(1, "sim.string"), "x"), (NodeId.Str(1, "nosuchnode"), 1)));
        // The sim tag counts on by one a second, so a tick may fall between write and read.
        Assert.InRange((int)c.Read(SimInt32).Value.Value!, 4200, 4201);
    }

    [Fact]
    public void Subscribe_InitialValueThenChange()
    {
        using var c = UaHostFixture.Session(host.Url);
        var got = new System.Collections.Concurrent.ConcurrentQueue<(uint Handle, UaDataValue Value)>();
        using var sub = c.Subscribe(100, (SimInt32, 7u));
        sub.OnNotification = (h, dv) => got.Enqueue((h, dv));
        // Two distinct values stand for the initial notification plus at least one change.
        Assert.True(WaitUntil(() => got.Select(g => g.Value.Value.Value).Distinct().Count() >= 2));
        // Every notification carries the client handle 7 given to Subscribe.
        Assert.All(got, g => Assert.Equal(7u, g.Handle));
        Assert.False(sub.Faulted);
    }

    [Fact]
    public void HistoryReadRaw_OverSimulatedHistory_PagesWithContinuationPoints()
    {
        using var c = UaHostFixture.Session(host.Url);
        // Each write also lands in the simulated history.
        c.Write((SimDouble, 1.25));
        c.Write((SimDouble, 2.5));
        var from = DateTime.UtcNow.AddMinutes(-5);
        var to = DateTime.UtcNow.AddMinutes(1);
        var all = c.ReadHistoryRawAll(SimDouble, from, to);
        // The two writes plus the history the simulation already holds give at least three values.
        Assert.True(all.Count >= 3);
        Assert.Contains(all, d => Equals(d.Value.Value, 2.5));
        // The values come back sorted by source timestamp.
        Assert.Equal(all.Select(d => d.SourceTimestamp).Order(), all.Select(d => d.SourceTimestamp));

        var (st, page, cp) = c.ReadHistoryRaw(SimDouble, from, all[^1].SourceTimestamp, 2);
        // A page size of 2 returns exactly two values and a continuation point for the rest.
        Assert.Equal((UaStatus.Good, 2), (st, page.Count));
        Assert.NotNull(cp);
        var paged = c.ReadHistoryRawAll(SimDouble, from, all[^1].SourceTimestamp, pageValues: 2);
        // Following continuation points page by page gives the same timestamps as the unpaged read
        // over the same range.
        Assert.Equal(all.Select(d => d.SourceTimestamp), paged.Select(d => d.SourceTimestamp));
    }

    [Fact]
    public void HistoryUpdate_InsertsPointsThatHistoryReadReturns()
    {
        // History of RTDB tags lives behind the bridge: the source in Simulate mode with the bridge reachable, as the host runs it.
        using var source = new RtdbHttpSource(bridge.BaseAddress, RtdbBridgeFixture.Key, refreshSeconds: 0, simulate: true);
        var (server, url) = UaHostFixture.Start(source, new UaServerOptions());
        using (server)
        using (var c = UaHostFixture.Session(url))
        {
            var node = NodeId.Str(1, "plant.uahist");
            // t0 is cut to a whole second, one minute back, so the timestamps stored and read back
            // compare exactly.
            var t0 = new DateTime(DateTime.UtcNow.AddMinutes(-1).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            var (st, ops) = c.WriteHistoryRaw(node, [new UaTagValue(1.5, 192, t0), new UaTagValue(2.5, 192, t0.AddSeconds(1))]);
            Assert.Equal(UaStatus.Good, st);
            Assert.Equal(new[] { UaStatus.Good, UaStatus.Good }, ops);
            // The window runs one second either side of the two points, so only the points just
            // inserted fall inside it.
            var back = c.ReadHistoryRawAll(node, t0.AddSeconds(-1), t0.AddSeconds(2));
            Assert.Equal(new object[] { 1.5, 2.5 }, back.Select(d => d.Value.Value));
            Assert.Equal(new DateTime?[] { t0, t0.AddSeconds(1) }, back.Select(d => d.SourceTimestamp));
            // A value the series' type refuses comes back as the operation's status.
            Assert.Equal(UaStatus.BadHistoryOperationInvalid, c.WriteHistoryRaw(node, [new UaTagValue("x", 192, t0.AddSeconds(5))]).Status);
        }
    }

    [Fact]
    public void UserName_SignsIn_WrongPasswordRefused()
    {
        // A second server over the shared source, this one requiring a user name and password.
        var (server, url) = UaHostFixture.Start(host.Source, new UaServerOptions { AuthUser = "operator", AuthPassword = "s3cret" });
        using (server)
        {
            using (var ok = UaHostFixture.Session(url, new UaClientOptions { Username = "operator", Password = "s3cret" }))
                Assert.Equal(UaStatus.Good, ok.Read(SimDouble).Status);

            using var bad = new UaClient(url, new UaClientOptions { Username = "operator", Password = "wrong" });
            bad.Connect();
            bad.CreateSession();
            // A wrong password gets through Connect and CreateSession and is refused only at
            // Activate, with the status name in the message.
            var ex = Assert.Throws<UaCodecException>(bad.Activate);
            Assert.Contains(UaStatus.BadIdentityTokenRejected.ToString(), ex.Message);
            using var anon = new UaClient(url);
            anon.Connect();
            anon.CreateSession();
            // Once a user is configured, anonymous activation is refused as well.
            Assert.Throws<UaCodecException>(anon.Activate);
        }
    }

    /// <summary>A self-signed RSA-2048 certificate with its key, saved as PFX; optionally already expired.</summary>
    internal static X509Certificate2 MakeCert(string dir, string name, bool expired = false)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={name}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
        // An expired certificate starts 30 days back and lasts one day, so it ended 29 days ago. A
        // valid one runs from yesterday for 30 days.
        var from = DateTimeOffset.UtcNow.AddDays(expired ? -30 : -1);
        using var cert = req.CreateSelfSigned(from, expired ? from.AddDays(1) : from.AddDays(30));
        var pfx = Path.Combine(dir, name + ".pfx");
        // The PFX is written with an empty password and then loaded back through the server's own
        // loader, the same path a configured CertPath takes.
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, ""));
        return UaServer.LoadCertificateFile(pfx, "");
    }

    [Fact]
    public void Basic256Sha256_ChannelCarriesRead_UntrustedClientRefused()
    {
        // The temporary directory and all certificates in it are removed in finally.
        var dir = Directory.CreateTempSubdirectory("selvirio-ua-sec-").FullName;
        try
        {
            var serverTrust = Directory.CreateDirectory(Path.Combine(dir, "server-trust")).FullName;
            var clientTrust = Directory.CreateDirectory(Path.Combine(dir, "client-trust")).FullName;
            using var serverCert = MakeCert(dir, "server");
            using var clientCert = MakeCert(dir, "client");
            using var stranger = MakeCert(dir, "stranger");
            // Each side trusts only the other's DER certificate. The stranger is in neither
            // directory.
            File.WriteAllBytes(Path.Combine(serverTrust, "client.der"), clientCert.RawData);
            File.WriteAllBytes(Path.Combine(clientTrust, "server.der"), serverCert.RawData);

            var (server, url) = UaHostFixture.Start(host.Source, new UaServerOptions
            {
                Security = "Basic256Sha256", CertPath = Path.Combine(dir, "server.pfx"), TrustDir = serverTrust,
            });
            using (server)
            {
                // The client derives the policy's 32-byte AES keys as any standard peer does.
                UaClientOptions Options(string cert) => new()
                {
                    Security = "Basic256Sha256-asyncua", CertPath = Path.Combine(dir, cert + ".pfx"), CertPassword = "", ServerTrustDir = clientTrust,
                };
                using (var c = UaHostFixture.Session(url, Options("client")))
                {
                    var (st, v) = c.Read(SimDouble);
                    Assert.Equal(UaStatus.Good, st);
                    Assert.IsType<double>(v.Value);
                    // The client received the server certificate that the test placed in its trust
                    // directory.
                    Assert.Equal(serverCert.RawData, c.ServerCertificateDer);
                }
                using var refused = new UaClient(url, Options("stranger"));
                // The untrusted client fails already at Connect, before any session is made, and
                // the exception message is checked for the server's refusal text.
                Assert.Contains("未受信", Assert.Throws<UaCodecException>(refused.Connect).Message);
            }
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
