/*
 * The symmetric half of the Basic256Sha256 policy: both ends derive the same keys from the two
 * nonces, a body is padded, HMAC-SHA256 signed and AES-CBC encrypted and comes back whole, any
 * change to the ciphertext or to the signed header is refused, and UaChannel carries a secured
 * message over several chunks within the peer's chunk size.
 */
using System.Security.Cryptography;
using Selvirio.Rtdb.Ua;

namespace Selvirio.Tests;

public sealed class UaSecurityTests
{
    private static (UaTokenSecurity Client, UaTokenSecurity Server) Tokens(int keyLength = UaSecurity.EncryptionKeyLength)
    {
        var cn = RandomNumberGenerator.GetBytes(32);
        var sn = RandomNumberGenerator.GetBytes(32);
        return (UaSecurity.DeriveKeys(cn, sn, 3, 60_000, keyLength), UaSecurity.DeriveKeys(cn, sn, 3, 60_000, keyLength));
    }

    private static byte[] Prefix()
    {
        var h = new byte[16];
        "MSGF"u8.CopyTo(h);
        BitConverter.TryWriteBytes(h.AsSpan(8), 101u);
        BitConverter.TryWriteBytes(h.AsSpan(12), 3u);
        return h;
    }

    [Fact]
    public void SymmetricBody_EncryptsAndDecryptsWithDerivedKeys()
    {
        var (client, server) = Tokens();
        Assert.Equal(client.ClientToServer.EncKey, server.ClientToServer.EncKey);
        Assert.NotEqual(client.ClientToServer.SigKey, client.ServerToClient.SigKey);
        foreach (var len in new[] { 0, 7, 1000 })
        {
            var payload = RandomNumberGenerator.GetBytes(len);
            var wire = UaSecurity.EncryptBody(client.ClientToServer, Prefix(), 41, 9, payload);
            Assert.Equal(UaSecurity.EncryptedBodySize(len), wire.Length);
            Assert.Equal(0, wire.Length % 16);
            Assert.False(len > 16 && wire.AsSpan().IndexOf(payload.AsSpan(0, 16)) >= 0);
            var back = UaSecurity.DecryptBody(server.ClientToServer, Prefix(), wire);
            Assert.Equal((9u, 41u), (back.request, back.seq));
            Assert.Equal(payload, back.payload);
        }
    }

    [Fact]
    public void AsymmetricBody_ComesBackWithItsSequenceAndRequest()
    {
        var dir = Directory.CreateTempSubdirectory("selvirio-ua-asym-").FullName;
        try
        {
            using var server = UaEndToEndTests.MakeCert(dir, "server");
            using var client = UaEndToEndTests.MakeCert(dir, "client");
            var wire = UaSecurity.EncryptAsymmetricBody(server, client, Prefix(), 41, 9, "opn"u8);
            var back = UaSecurity.DecryptAsymmetricBody(server, client, Prefix(), wire);
            Assert.Equal((9u, 41u), (back.request, back.seq));
            Assert.Equal("opn"u8.ToArray(), back.payload);
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void SymmetricBody_TamperedOrForeignMessageIsRefused()
    {
        var (client, server) = Tokens(UaSecurity.AsyncuaEncryptionKeyLength);
        var wire = UaSecurity.EncryptBody(client.ClientToServer, Prefix(), 1, 2, "read ns=1;s=sim.double"u8);

        var flipped = (byte[])wire.Clone();
        flipped[3] ^= 0x01;
        Assert.Throws<UaCodecException>(() => UaSecurity.DecryptBody(server.ClientToServer, Prefix(), flipped));

        // The clear header is signed too: another channel id fails the HMAC.
        var prefix = Prefix();
        prefix[8] ^= 0x01;
        Assert.Throws<UaCodecException>(() => UaSecurity.DecryptBody(server.ClientToServer, prefix, wire));

        // The other direction's keys, and a body cut short, are refused as well.
        Assert.Throws<UaCodecException>(() => UaSecurity.DecryptBody(server.ServerToClient, Prefix(), wire));
        Assert.Throws<UaCodecException>(() => UaSecurity.DecryptBody(server.ClientToServer, Prefix(), wire[..^16]));
    }

    [Fact]
    public void Channel_CarriesSecuredMessageInPeerSizedChunksBothWays()
    {
        var (client, server) = Tokens();
        var (a, b, rawB) = UaCodecTests.ChannelPair();
        using (a) using (b)
        {
            a.RegisterToken(client);
            b.RegisterToken(server);
            a.SecurePolicyActive = b.SecurePolicyActive = true;
            b.IsServerChannel = true;
            a.PeerMaxChunk = b.PeerMaxChunk = 8192;
            var payload = RandomNumberGenerator.GetBytes(20_000);

            a.Send(UaMsgType.Msg, 5, payload, 3);
            var chunks = Enumerable.Range(0, 3).Select(_ => UaCodecTests.ReadRawChunk(rawB.GetStream())).ToArray();
            Assert.Equal(new[] { 'C', 'C', 'F' }, chunks.Select(c => c.Flag));
            Assert.All(chunks, c => Assert.True(c.Total <= 8192));

            a.Send(UaMsgType.Msg, 6, payload, 3);
            var atServer = b.Receive();
            Assert.Equal((6u, 3u), (atServer.RequestId, atServer.TokenId));
            Assert.Equal(payload, atServer.Body);

            b.Send(UaMsgType.Msg, 7, payload[..100], 3);
            Assert.Equal(payload[..100], a.Receive().Body);

            // A chunk under a token the receiver never registered is refused, not read as plain text.
            a.SecurePolicyActive = false;
            a.Send(UaMsgType.Msg, 8, payload[..10], 4);
            Assert.Throws<UaCodecException>(() => b.Receive());
        }
    }
}
