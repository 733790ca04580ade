/*
 * The OPC UA binary codec the UA jobs rest on: UaWriter/UaReader primitives, NodeId text and wire
 * forms, Variant and DataValue round trips with their error paths, and UaChannel cutting a message
 * into chunks the peer can take and joining them again. Chunking runs over a loopback socket pair.
 */
using System.Net;
using System.Net.Sockets;
using Selvirio.Rtdb.Ua;

namespace Selvirio.Tests;

/// <summary>
/// Tests in this collection never run in parallel with each other, so the NodeId dialect switch
/// thrown in NodeId_AsyncuaDialectWritesFourByteForm cannot leak into another test of the same
/// collection while it is on.
/// </summary>
[Collection("ua-nodeid-dialect")]
public sealed class UaCodecTests
{
    /// <summary>
    /// Runs the given writes into a fresh UaWriter and returns a reader over exactly those bytes.
    /// This lets a test build malformed input from the writer's own primitives.
    /// </summary>
    private static UaReader ReaderOf(Action<UaWriter> write)
    {
        var w = new UaWriter();
        write(w);
        return new UaReader(w.ToArray());
    }

    [Fact]
    public void WriterAndReader_RoundTripPrimitivesLittleEndian()
    {
        var t = new DateTime(2025, 6, 1, 8, 30, 0, DateTimeKind.Utc);
        var g = Guid.NewGuid();
        var w = new UaWriter();
        // The values are written in a fixed order, and the reader below must take them back in the
        // same order, since nothing in the stream marks where one ends.
        w.UInt32(0x01020304); w.Int16(-2); w.Int64(-5_000_000_000L); w.Double(12.5); w.Float(-0.25f);
        w.String("温度"); w.String(null); w.ByteString(new byte[] { 9, 8 }); w.DateTime(t); w.Guid(g);
        var bytes = w.ToArray();
        // Little-endian check: 0x01020304 is stored lowest byte first, so the bytes are 4, 3, 2,
        // 1.
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, bytes[..4]);
        // UTF-8 byte count prefix: two three-byte characters give 6.
        Assert.Equal(6, BitConverter.ToInt32(bytes, 4 + 2 + 8 + 8 + 4));

        var r = new UaReader(bytes);
        Assert.Equal(0x01020304u, r.UInt32());
        // -2 was written as Int16 and is read back as UInt16, so the test sees the raw
        // two's-complement bytes 0xFFFE rather than a converted value.
        Assert.Equal((ushort)0xFFFE, r.UInt16());
        Assert.Equal(-5_000_000_000L, r.Int64());
        Assert.Equal(12.5, r.Double());
        Assert.Equal(-0.25f, r.Float());
        Assert.Equal("温度", r.String());
        // The null string written above comes back as null, not as an empty string.
        Assert.Null(r.String());
        Assert.Equal(new byte[] { 9, 8 }, r.ByteString());
        var back = r.DateTime();
        // The DateTime survives the round trip exactly and is read back marked as UTC.
        Assert.Equal(t, back);
        Assert.Equal(DateTimeKind.Utc, back.Kind);
        Assert.Equal(g, r.Guid());
        // Eof after the last value shows that every writer call was consumed with no bytes left
        // over.
        Assert.True(r.Eof);
    }

    [Fact]
    public void Reader_TruncatedInputThrowsCodecException()
    {
        // Three bytes cannot fill a four-byte UInt32.
        Assert.Throws<UaCodecException>(() => new UaReader(new byte[] { 1, 2, 3 }).UInt32());
        // A string whose length prefix promises more bytes than remain.
        var r = ReaderOf(w => { w.Int32(10); w.Bytes(new byte[] { 65, 66 }); });
        // The prefix asks for 10 bytes when only 2 remain, so the read throws instead of returning
        // a short string.
        Assert.Throws<UaCodecException>(() => r.String());
        // A reader over a slice stops at its own end, not at the buffer's.
        Assert.Throws<UaCodecException>(() => new UaReader(new byte[8], 2, 3).UInt32());
    }

    [Fact]
    public void NodeId_ParseWriteRead_RoundTripsEveryForm()
    {
        var g = Guid.NewGuid();
        // The list covers numeric, string and Guid ids, each with and without a namespace, plus a
        // bare name and a bare number.
        foreach (var text in new[] { "i=85", "ns=2;i=300", "ns=2;s=Pump.Speed", "s=x", $"g={g}", $"ns=3;g={g}", "Line1.Temp", "2259" })
        {
            var id = NodeId.Parse(text);
            var w = new UaWriter();
            id.WriteTo(w);
            var r = new UaReader(w.ToArray());
            // Each id must come back equal after WriteTo and ReadFrom, and Eof shows the encoding
            // held no extra bytes.
            Assert.Equal(id, NodeId.ReadFrom(r));
            Assert.True(r.Eof);
        }
        // Bare text with no "ns=" or type prefix parses as a string id in namespace 1.
        Assert.Equal(NodeId.Str(1, "Line1.Temp"), NodeId.Parse("Line1.Temp"));
        // A bare number parses as a numeric id in namespace 0, and surrounding spaces are trimmed.
        Assert.Equal(NodeId.Num(0, 2259), NodeId.Parse(" 2259 "));
        // An unknown identifier letter is refused.
        Assert.Throws<FormatException>(() => NodeId.Parse("ns=2;x=1"));
        // A namespace with no identifier after it is refused.
        Assert.Throws<FormatException>(() => NodeId.Parse("ns=2"));
        // An encoding byte the reader does not know fails as a codec error, not as a format error.
        Assert.Throws<UaCodecException>(() => NodeId.ReadFrom(new UaReader(new byte[] { 0x07, 0, 0 })));
        // An opaque id is simply unequal to one of another form.
        var opaque = NodeId.ReadFrom(new UaReader(new byte[] { 0x05, 0, 0, 2, 0, 0, 0, 7, 8 }));
        // Both == and Equals are checked, so both comparison paths treat the opaque form as
        // distinct.
        Assert.False(opaque == NodeId.Null);
        Assert.False(NodeId.Null.Equals(opaque));
    }

    [Fact]
    public void ExpandedNodeId_OptionalFieldsRoundTripUnderTheirFlags()
    {
        var w = new UaWriter();
        new ExpandedNodeId(NodeId.Str(2, "a"), 2, false, 3, "urn:other").WriteTo(w);
        // The trailing marker shows that ReadFrom took exactly the NodeId and the fields its flags
        // announced, and nothing more.
        w.UInt32(0xABCD);
        var r = new UaReader(w.ToArray());
        var back = ExpandedNodeId.ReadFrom(r);
        Assert.Equal((NodeId.Str(2, "a"), 3u, "urn:other"), (back.Node, back.ServerIndex, back.NsUri));
        Assert.Equal(0xABCDu, r.UInt32());
        // The 0x20 flag: a namespace index follows the NodeId.
        var idx = ExpandedNodeId.ReadFrom(new UaReader(new byte[] { 0x20, 85, 3, 0 }));
        // The flag bit is separated from the encoding byte, so the rest still decodes as the
        // two-byte form of 85. The namespace index 3 is read as a little-endian UInt16.
        Assert.Equal((NodeId.Num(0, 85), (ushort)3, true), (idx.Node, idx.NsIndex, idx.NsValid));
    }

    [Fact]
    public void RequestHeader_ReadsAuditEntryIdAsAString()
    {
        var r = ReaderOf(w =>
        {
            // The header fields go in wire order: token, timestamp, handle 7, a UInt32, the audit
            // string, timeout 5000, an empty extension object. The final 0xABCD marker shows the
            // string was consumed whole.
            NodeId.Null.WriteTo(w); w.DateTime(DateTime.UtcNow); w.UInt32(7); w.UInt32(0);
            w.String("audit-1"); w.UInt32(5000); UaExtensionObject.Null.WriteTo(w); w.UInt32(0xABCD);
        });
        var h = UaStructs.RequestHeader.Read(r);
        Assert.Equal((7u, 5000u), (h.RequestHandle, h.TimeoutHint));
        Assert.Equal(0xABCDu, r.UInt32());
    }

    [Fact]
    public void NodeId_WriteTo_PicksCompactForm()
    {
        byte[] Bytes(NodeId id) { var w = new UaWriter(); id.WriteTo(w); return w.ToArray(); }
        // Namespace 0 with an id under 256 takes the two-byte form: encoding byte 0x00, then the
        // id in one byte.
        Assert.Equal(new byte[] { 0x00, 85 }, Bytes(NodeId.Num(0, 85)));
        // An id of 300 does not fit one byte, so the full numeric form is used: encoding byte,
        // two-byte namespace, then four-byte id 0x012C little-endian.
        Assert.Equal(new byte[] { 0x02, 0, 0, 0x2C, 0x01, 0, 0 }, Bytes(NodeId.Num(0, 300)));
        // String form: encoding byte, two-byte namespace 1, four-byte length 1, then the UTF-8
        // byte of "a".
        Assert.Equal(new byte[] { 0x03, 1, 0, 1, 0, 0, 0, (byte)'a' }, Bytes(NodeId.Str(1, "a")));
    }

    [Fact]
    public void NodeId_ToStringParsesBackToTheSameId()
    {
        // The cases include namespace 0, which ToString may leave out, and an id above 65535.
        foreach (var id in new[] { NodeId.Num(1, 1), NodeId.Num(0, 85), NodeId.Num(3, 70000), NodeId.Str(2, "a.b") })
            Assert.Equal(id, NodeId.Parse(id.ToString()));
    }

    [Fact]
    public void NodeId_AsyncuaDialectWritesFourByteForm()
    {
        byte[] Bytes(NodeId id) { var w = new UaWriter(); id.WriteTo(w); return w.ToArray(); }
        // The dialect switch is static and global, so it is turned off again in finally even when
        // an assertion fails.
        UaNodeIdDialect.AsyncuaFourByte = true;
        try
        {
            // In this dialect namespace 1 and id 300 take the four-byte form: encoding byte 0x01,
            // one-byte namespace, then two-byte id.
            Assert.Equal(new byte[] { 0x01, 1, 0x2C, 0x01 }, Bytes(NodeId.Num(1, 300)));
            Assert.Equal(NodeId.Num(1, 300), NodeId.ReadFrom(new UaReader(Bytes(NodeId.Num(1, 300)))));
            // The two-byte form for namespace 0 is unchanged by the dialect.
            Assert.Equal(new byte[] { 0x00, 85 }, Bytes(NodeId.Num(0, 85)));
            // 70000 does not fit a two-byte id, so even in this dialect it falls back to the full
            // numeric form.
            Assert.Equal(0x02, Bytes(NodeId.Num(1, 70000))[0]);
        }
        finally { UaNodeIdDialect.AsyncuaFourByte = false; }
    }

    [Fact]
    public void Variant_RoundTripsScalarsAndArrays()
    {
        var t = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        // Assert.Equal below compares through Equals on object, so each value must come back with
        // its exact CLR type. For example, a short returning as an int would fail.
        object[] scalars = { true, (sbyte)-1, (byte)200, (short)-3, (ushort)4, -5, 6u, -7L, 8UL, 1.5f, 2.5, "s", t,
            new byte[] { 1 }, NodeId.Str(1, "a.b"), UaStatus.BadNodeIdUnknown, new QualifiedName(1, "q") };
        foreach (var v in scalars)
        {
            var w = new UaWriter();
            new UaVariant(v).WriteTo(w);
            var back = UaVariant.ReadFrom(new UaReader(w.ToArray()));
            Assert.Equal(v, back.Value);
            Assert.False(back.IsArray);
        }
        var lt = (LocalizedText)RoundTrip(new UaVariant(new LocalizedText("zh", "温度"))).Value!;
        // LocalizedText is checked by its locale and text parts.
        Assert.Equal(("zh", "温度"), (lt.Locale, lt.Text));

        // isArray forces array encoding even though an int[] is passed, and the flag survives the
        // round trip.
        var arr = RoundTrip(new UaVariant(new[] { 1, 2, 3 }, isArray: true));
        Assert.True(arr.IsArray);
        Assert.Equal(new[] { 1, 2, 3 }, (int[])arr.Value!);
        Assert.Empty((double[])RoundTrip(new UaVariant(Array.Empty<int>(), isArray: true)).Value!);
        // The null variant reads back with no value.
        Assert.Null(RoundTrip(UaVariant.Null).Value);
    }

    private static UaVariant RoundTrip(UaVariant v)
    {
        var w = new UaWriter();
        v.WriteTo(w);
        return UaVariant.ReadFrom(new UaReader(w.ToArray()));
    }

    [Fact]
    public void Variant_RejectsUnsupportedTypesAndBogusArrayLength()
    {
        // A plain object has no variant type, so writing it throws.
        Assert.Throws<UaCodecException>(() => new UaVariant(new object()).WriteTo(new UaWriter()));
        // An ExtensionObject type byte in a variant is refused on read.
        Assert.Throws<UaCodecException>(() => UaVariant.ReadFrom(new UaReader(new byte[] { UaVariant.TypeExtensionObject })));
        // An Int32 array that claims 1000 elements with only 4 bytes left.
        var r = ReaderOf(w => { w.Byte(UaVariant.TypeInt32 | 0x80); w.Int32(1000); w.Int32(1); });
        // With the 0x80 array bit set, the count of 1000 Int32s is checked against the 4 bytes
        // left, and the read fails.
        Assert.Throws<UaCodecException>(() => UaVariant.ReadFrom(r));
    }

    [Fact]
    public void DataValue_MaskCarriesOnlyPresentFields()
    {
        var t = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var w = new UaWriter();
        new UaDataValue(new UaVariant(42.0), UaStatus.Good, t).WriteTo(w);
        var bytes = w.ToArray();
        // The mask holds only the value bit 0x01 and the source timestamp bit 0x04. A Good status
        // and the absent server timestamp add no bits, and the status still reads back as Good
        // below.
        Assert.Equal(0x05, bytes[0]);
        var dv = UaDataValue.ReadFrom(new UaReader(bytes));
        Assert.Equal((42.0, UaStatus.Good, (DateTime?)t, (DateTime?)null), (dv.Value.Value, dv.Status, dv.SourceTimestamp, dv.ServerTimestamp));

        var bw = new UaWriter();
        UaDataValue.Bad(UaStatus.BadNodeIdUnknown).WriteTo(bw);
        var bad = UaDataValue.ReadFrom(new UaReader(bw.ToArray()));
        Assert.Equal(UaStatus.BadNodeIdUnknown, bad.Status);
        // Bad writes a status only, so the value comes back as null.
        Assert.Null(bad.Value.Value);
    }

    /// <summary>A connected loopback pair: (sending side, receiving side).</summary>
    internal static (UaChannel A, UaChannel B, TcpClient RawB) ChannelPair(int maxMessageSize = 4 * 1024 * 1024)
    {
        // Port 0 lets the system choose a free port. The listener is stopped in finally once the
        // one connection is accepted, and the accepted socket stays open.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try
        {
            var a = new TcpClient();
            a.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            var b = l.AcceptTcpClient();
            // A five-second receive timeout makes a stuck read fail the test instead of hanging
            // it.
            a.ReceiveTimeout = b.ReceiveTimeout = 5000;
            // The raw client of the receiving side is returned as well, so a test can read the
            // bytes under its UaChannel.
            return (new UaChannel(a, maxMessageSize), new UaChannel(b, maxMessageSize), b);
        }
        finally { l.Stop(); }
    }

    /// <summary>Reads one chunk off the raw stream: its type letters, its flag and its whole length.</summary>
    internal static (string Type, char Flag, int Total) ReadRawChunk(Stream s)
    {
        // Each chunk starts with an 8-byte header: three type letters, one flag character, and an
        // Int32 total length that includes the header itself.
        var h = new byte[8];
        s.ReadExactly(h);
        int total = BitConverter.ToInt32(h, 4);
        // The rest of the chunk is read and thrown away, which leaves the stream at the next
        // chunk.
        s.ReadExactly(new byte[total - 8]);
        return (System.Text.Encoding.ASCII.GetString(h, 0, 3), (char)h[3], total);
    }

    [Fact]
    public void Channel_SplitsToPeerChunkSizeAndJoinsOnReceive()
    {
        var (a, b, rawB) = ChannelPair();
        using (a) using (b)
        {
            // Each MSG chunk here carries 24 header bytes, so an 8192 chunk holds 8168 payload
            // bytes. 20,000 therefore splits as 8168 + 8168 + 3664.
            a.PeerMaxChunk = 8192;
            a.ChannelId = 7;
            var payload = new byte[20_000];
            Random.Shared.NextBytes(payload);

            // First copy read raw: 8168 + 8168 + 3664 payload bytes, each chunk within 8192.
            a.Send(UaMsgType.Msg, 5, payload, 1);
            var chunks = Enumerable.Range(0, 3).Select(_ => ReadRawChunk(rawB.GetStream())).ToArray();
            // 'C' marks a chunk with more to follow, and 'F' marks the final one.
            Assert.Equal(new[] { 'C', 'C', 'F' }, chunks.Select(c => c.Flag));
            Assert.All(chunks, c => { Assert.Equal("MSG", c.Type); Assert.True(c.Total <= 8192); });
            Assert.Equal(20_000 + 3 * 24, chunks.Sum(c => c.Total));

            // Second copy through Receive: joined back whole, with the ids of the first chunk.
            a.Send(UaMsgType.Msg, 6, payload, 1);
            var got = b.Receive();
            // The channel id 7 and the token 1 passed to Send, and the request id 6 of this second
            // send, come back from the joined message.
            Assert.Equal((UaMsgType.Msg, 7u, 1u, 6u), (got.Type, got.ChannelId, got.TokenId, got.RequestId));
            Assert.Equal(payload, got.Body);
        }
    }

    [Fact]
    public void Channel_RefusesMessageOverMaxMessageSize()
    {
        var (a, b, _) = ChannelPair(maxMessageSize: 10_000);
        using (a) using (b)
        {
            a.PeerMaxChunk = 8192;
            // The sender splits the message without complaint. It is the receiver's 10,000-byte
            // limit that refuses the joined 20,000 bytes.
            a.Send(UaMsgType.Msg, 1, new byte[20_000], 1);
            Assert.Throws<UaCodecException>(() => b.Receive());
        }
    }
}
