/*
 * Implements the secure-channel cryptography for the OPC UA server. DeriveKeys expands the client
 * and server nonces with PSha256 into two UaSymmetricKeys sets wrapped in a UaTokenSecurity.
 * EncryptBody and DecryptBody then use one direction's keys to pad, HMAC-sign and AES-CBC-encrypt
 * a sequence header plus payload. The asymmetric path signs with RSA-SHA256 and encrypts in
 * RSA-OAEP blocks sized by the peer key. EncryptedBodySize, MaxChunkPayload and
 * AsymmetricBodyWireSize repeat the padding arithmetic so callers can size chunks before
 * encrypting. The caller's prefix bytes are covered by every signature but are never encrypted.
 */
namespace Selvirio.Rtdb.Ua;

using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// 一个方向的对称安全密钥：HMAC-SHA256 签名密钥（长度 32）、AES-CBC 加密密钥与 IV（长度 16）。
/// </summary>
public sealed class UaSymmetricKeys
{
    public UaSymmetricKeys(byte[] sigKey, byte[] encKey, byte[] iv)
    {
        SigKey = sigKey;
        EncKey = encKey;
        Iv = iv;
    }

    public byte[] SigKey { get; }
    public byte[] EncKey { get; }
    public byte[] Iv { get; }
}

/// <summary>
/// 一个 SecureChannel token 的安全材料：双向 AES-CBC + HMAC-SHA256 密钥、token 号与生命周期。
/// </summary>
public sealed class UaTokenSecurity
{
    public UaTokenSecurity(UaSymmetricKeys clientToServer, UaSymmetricKeys serverToClient, uint tokenId, uint lifetimeMs)
    {
        ClientToServer = clientToServer;
        ServerToClient = serverToClient;
        TokenId = tokenId;
        LifetimeMs = lifetimeMs;
        // CreatedUtc is read from the clock when the object is built, so IsLive counts LifetimeMs
        // from the moment DeriveKeys returns.
        CreatedUtc = DateTime.UtcNow;
    }

    public UaSymmetricKeys ClientToServer { get; }
    public UaSymmetricKeys ServerToClient { get; }
    public uint TokenId { get; }
    public uint LifetimeMs { get; }
    public DateTime CreatedUtc { get; }
    public bool Closed { get; set; }

    /// <summary>token 自创建起 LifetimeMs 内有效（无论是否已关闭），关闭后在此期限内旧 token 报文仍可验签；超期即失效。</summary>
    public bool IsLive => DateTime.UtcNow - CreatedUtc <= TimeSpan.FromMilliseconds(LifetimeMs);
}

public static class UaSecurity
{
    public const string Basic256Sha256Uri = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
    /// <summary>
    /// HMAC-SHA256 output length. It is used both as the signing-key length in DeriveKeys and as
    /// the length of the signature appended to symmetric bodies.
    /// </summary>
    public const int SignatureSize = 32;
    /// <summary>
    /// AES block length; symmetric bodies are padded to a multiple of it.
    /// </summary>
    public const int PlainBlockSize = 16;
    public const int IvLength = 16;
    public const int SequenceHeaderSize = 8;

    /// <summary>默认派生的 EncryptingKey 长度（字节，Basic256Sha256 规定 AES-256）。</summary>
    public const int EncryptionKeyLength = 32;

    /// <summary>与 asyncua 对端互通时派生的 EncryptingKey 长度（字节，AES-256）。</summary>
    public const int AsyncuaEncryptionKeyLength = 32;
    public const int NonceLength = 32;
    /// <summary>
    /// RSA-SHA256 signature length for a 2048-bit key; asymmetric bodies always reserve exactly
    /// this many bytes for the signature.
    /// </summary>
    public const int AsymSignatureSize = 256;

    /// <summary>P_SHA256(secret, seed)：OPC UA Part 6 的伪随机流生成器。
    /// P_SHA256(secret, seed) = HMAC(secret, A(1)+S) || HMAC(secret, A(2)+S)…，A(i)=HMAC(secret, A(i-1))，A(0)=seed。</summary>
    public static byte[] PSha256(byte[] secret, byte[] seed, int length)
    {
        using var hmac = new HMACSHA256(secret);
        var result = new byte[length];
        var produced = 0;
        // a starts as the seed, so the first pass computes A(1). Each loop emits HMAC(A(i)+seed),
        // 32 bytes, and truncates the last one: length 80 takes three passes and keeps 16 bytes of
        // the third.
        var a = seed;
        while (produced < length)
        {
            a = hmac.ComputeHash(a);
            var buffer = new byte[a.Length + seed.Length];
            Buffer.BlockCopy(a, 0, buffer, 0, a.Length);
            Buffer.BlockCopy(seed, 0, buffer, a.Length, seed.Length);
            var block = hmac.ComputeHash(buffer);
            var copy = Math.Min(block.Length, length - produced);
            Buffer.BlockCopy(block, 0, result, produced, copy);
            produced += copy;
        }
        return result;
    }

    /// <summary>
    /// encryptionKeyLength becomes the length of EncKey, so AesCbc will only accept 16, 24 or 32.
    /// </summary>
    public static UaTokenSecurity DeriveKeys(byte[] clientNonce, byte[] serverNonce, uint tokenId, uint lifetimeMs,
        int encryptionKeyLength = EncryptionKeyLength)
    {
        UaSymmetricKeys Split(byte[] stream)
        {
            var sig = new byte[SignatureSize];
            // The encryption key is whatever lies between the 32-byte signing key and the 16-byte
            // IV, so its length equals encryptionKeyLength. For example, a 64-byte stream splits
            // as 32+16+16 and an 80-byte stream as 32+32+16.
            var enc = new byte[stream.Length - SignatureSize - IvLength];
            var iv = new byte[IvLength];
            Buffer.BlockCopy(stream, 0, sig, 0, sig.Length);
            Buffer.BlockCopy(stream, sig.Length, enc, 0, enc.Length);
            Buffer.BlockCopy(stream, sig.Length + enc.Length, iv, 0, iv.Length);
            return new UaSymmetricKeys(sig, enc, iv);
        }
        var length = SignatureSize + encryptionKeyLength + IvLength;
        // The server nonce as secret with the client nonce as seed yields the client-to-server
        // keys. Swapping the two yields the server-to-client keys, so both ends derive the same
        // pair from the same two nonces.
        var clientToServer = PSha256(serverNonce, clientNonce, length);
        var serverToClient = PSha256(clientNonce, serverNonce, length);
        return new UaTokenSecurity(Split(clientToServer), Split(serverToClient), tokenId, lifetimeMs);
    }

    /// <summary>构造一个对称加密的消息体：SequenceHeader + 消息体 + Padding + Signature，再 AES-CBC 加密。</summary>
    public static byte[] EncryptBody(UaSymmetricKeys keys, byte[] prefix, uint sequenceNumber, uint requestId, ReadOnlySpan<byte> payload)
    {
        var bodyLen = SequenceHeaderSize + payload.Length;
        // Example: a payload of 10 gives bodyLen 18 and PadSize 13, so total is 18+1+13+32 = 64, a
        // whole number of AES blocks as AesCbc requires.
        var padSize = PadSize(bodyLen);
        var total = bodyLen + 1 + padSize + SignatureSize;
        var buf = new byte[total];
        var p = 0;
        WriteUInt32(buf, ref p, sequenceNumber);
        WriteUInt32(buf, ref p, requestId);
        payload.CopyTo(buf.AsSpan(p));
        p += payload.Length;
        // The count byte is followed by padSize copies of itself, so padSize+1 bytes carry the
        // value. DecryptBody reads it back from just before the signature.
        buf[p++] = (byte)padSize;
        for (var i = 0; i < padSize; i++) buf[p++] = (byte)padSize;
        // The HMAC covers the caller's prefix plus the plaintext header, payload and padding. The
        // signature is then encrypted together with them.
        var hmacInput = Concat(prefix, buf.AsSpan(0, p));
        using (var hmac = new HMACSHA256(keys.SigKey))
        {
            var sig = hmac.ComputeHash(hmacInput);
            Buffer.BlockCopy(sig, 0, buf, p, SignatureSize);
        }
        return AesCbc(keys, true, buf, total);
    }

    /// <summary>解密对称加密消息体：AES-CBC 解密 → 校验 HMAC-SHA256 → 剥离 SequenceHeader 与 Padding。</summary>
    public static (uint request, uint seq, byte[] payload) DecryptBody(UaSymmetricKeys keys, byte[] prefix, byte[] wire)
    {
        // A valid block is a whole number of 16-byte AES blocks and holds at least the header,
        // count byte and signature, which together means at least 48 bytes.
        if (wire.Length == 0 || wire.Length % PlainBlockSize != 0 || wire.Length < SequenceHeaderSize + 1 + SignatureSize)
        {
            throw new UaCodecException("对称安全块长度非法：" + wire.Length);
        }
        var plain = AesCbc(keys, false, wire, wire.Length);
        var p = 0;
        var seq = ReadUInt32(plain, ref p);
        var request = ReadUInt32(plain, ref p);
        // The count byte sits directly before the 32-byte signature. A count too large to fit
        // leaves payloadLen negative, which is rejected before any copy.
        var padSize = plain[plain.Length - SignatureSize - 1];
        var payloadLen = plain.Length - SignatureSize - 1 - SequenceHeaderSize - padSize;
        if (payloadLen < 0)
        {
            if (UaChannelDebug.Enabled)
            {
                // 仅在调试开关开启时使用 RuntimeHelpers.GetSubArray（避免每条安全块都分配）。
                UaChannelDebug.Log($"pad-fail plainLen={plain.Length} padSize={padSize} payloadLen={payloadLen} " +
                                   $"tail={Convert.ToHexString(RuntimeHelpers.GetSubArray(plain, ^48..))}");
            }
            throw new UaCodecException("对称安全块 padding 非法");
        }
        var payload = new byte[payloadLen];
        Buffer.BlockCopy(plain, SequenceHeaderSize, payload, 0, payloadLen);
        var hmacDataLen = SequenceHeaderSize + payloadLen + 1 + padSize;
        var hmacInput = Concat(prefix, plain.AsSpan(0, hmacDataLen));
        // The HMAC is recomputed over the prefix plus everything before the signature and compared
        // in constant time; the payload copied above is returned only if this passes.
        var expected = HMACSHA256.HashData(keys.SigKey, hmacInput);
        if (!CryptographicOperations.FixedTimeEquals(expected, plain.AsSpan(hmacDataLen, SignatureSize)))
        {
            throw new UaCodecException("对称安全块 HMAC 校验失败");
        }
        return (request, seq, payload);
    }

    /// <summary>按业务载荷长度计算加密后的安全块字节长度（不含装帧）。</summary>
    public static int EncryptedBodySize(int payloadLen)
    {
        // Mirrors EncryptBody's length arithmetic, so the result equals the length EncryptBody
        // returns for the same payload length.
        var bodyLen = SequenceHeaderSize + payloadLen;
        return bodyLen + 1 + PadSize(bodyLen) + SignatureSize;
    }

    /// <summary>按 MaxChunk 装帧容量换算出单块业务载荷上限（保证 EncryptedBodySize + 装帧 ≤ MaxChunk）。</summary>
    public static int MaxChunkPayload(int maxChunk)
    {
        // Sets aside 16 bytes for framing and 32 for the signature, rounds the rest down to whole
        // AES blocks, then removes the header and count byte. For example, 8192 gives 8144 - 9 =
        // 8135, and EncryptedBodySize(8135) is 8176, leaving exactly 16.
        var bytes = (maxChunk - 16 - SignatureSize) / PlainBlockSize * PlainBlockSize;
        return bytes - SequenceHeaderSize - 1;
    }

    private static int PadSize(int bodyLen)
    {
        // Chooses padding so that bodyLen plus the count byte plus the signature is a multiple of
        // 16. When rem is 0 there are no pad bytes, only a count byte of 0.
        var rem = (bodyLen + 1 + SignatureSize) % PlainBlockSize;
        return rem == 0 ? 0 : PlainBlockSize - rem;
    }

    /// <summary>AES-CBC 加解密（NoPadding；加密前已自行附加 Padding，解密后自行剥离）。</summary>
    public static byte[] AesCbc(UaSymmetricKeys keys, bool encrypt, byte[] data, int len)
    {
        using var aes = Aes.Create();
        aes.Key = keys.EncKey;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        // Every call restarts CBC from keys.Iv. With PaddingMode.None, len must be a multiple of
        // 16 or TransformFinalBlock throws.
        using var transform = encrypt ? aes.CreateEncryptor(keys.EncKey, keys.Iv) : aes.CreateDecryptor(keys.EncKey, keys.Iv);
        return transform.TransformFinalBlock(data, 0, len);
    }

    private static byte[] Concat(byte[] a, ReadOnlySpan<byte> b)
    {
        var buf = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, buf, 0, a.Length);
        b.CopyTo(buf.AsSpan(a.Length));
        return buf;
    }

    /// <summary>Basic256Sha256 非对称加密：SequenceHeader + 消息体 + PaddingByte × (PaddingSize+1) + 256 字节 RSA-SHA256 签名，
    /// 再用目标证书的公钥做 RSA-OAEP（SHA-1）加密。</summary>
    public static byte[] EncryptAsymmetricBody(X509Certificate2 peerCertificate, X509Certificate2 ownCertificateWithKey,
        byte[] prefix, uint sequenceNumber, uint requestId, ReadOnlySpan<byte> payload)
    {
        var peerKey = peerCertificate.GetRSAPublicKey()!;
        // OAEP with SHA-1 spends 42 bytes per RSA block, so a 2048-bit peer key carries 214
        // plaintext bytes per block.
        var plainPerBlock = peerKey.KeySize / 8 - 42;
        var bodyLen = SequenceHeaderSize + payload.Length + AsymSignatureSize;
        // Pads so that the header, payload, signature and count byte fill whole OAEP blocks. For
        // example, payload 100 gives bodyLen 364; 365 % 214 = 151, so the pad is 63 and the plain
        // length is 428, exactly two blocks.
        var padSize = (bodyLen + 1) % plainPerBlock;
        if (padSize != 0) padSize = plainPerBlock - padSize;
        var plainLen = SequenceHeaderSize + payload.Length + padSize + 1 + AsymSignatureSize;
        var plain = new byte[plainLen];
        var p = 0;
        WriteUInt32(plain, ref p, sequenceNumber);
        WriteUInt32(plain, ref p, requestId);
        payload.CopyTo(plain.AsSpan(p));
        p += payload.Length;
        // Writes padSize+1 bytes, each holding padSize; the final one is the count that
        // DecryptAsymmetricBody reads.
        for (var i = 0; i <= padSize; i++) plain[p++] = (byte)padSize;
        // Signs the prefix plus header, payload and padding with the own private key; the
        // signature fills the 256-byte tail that plainLen reserved.
        var sig = RsaSha256Sign(ownCertificateWithKey, Concat(prefix, plain.AsSpan(0, p)));
        Buffer.BlockCopy(sig, 0, plain, p, AsymSignatureSize);
        return RsaOaepEncrypt(peerCertificate, plain);
    }

    /// <summary>非对称解密 + 验签，返回请求号、序列号与剥离 SequenceHeader 和 Padding 后的消息体。</summary>
    public static (uint request, uint seq, byte[] payload) DecryptAsymmetricBody(X509Certificate2 ownCertificateWithKey,
        X509Certificate2 senderCertificate, byte[] prefix, byte[] wire)
    {
        var plain = RsaOaepDecrypt(ownCertificateWithKey, wire);
        if (plain.Length < SequenceHeaderSize + 1 + AsymSignatureSize)
        {
            throw new UaCodecException("非对称安全块过短：" + plain.Length);
        }
        var signature = new byte[AsymSignatureSize];
        Buffer.BlockCopy(plain, plain.Length - AsymSignatureSize, signature, 0, AsymSignatureSize);
        var signedLen = plain.Length - AsymSignatureSize;
        // The signature is checked before any padding or header value is trusted, over the same
        // prefix-plus-plaintext span the sender signed.
        if (!RsaSha256Verify(senderCertificate, Concat(prefix, plain.AsSpan(0, signedLen)), signature))
        {
            throw new UaCodecException("非对称安全块 RSA-SHA256 验签失败");
        }
        var p = 0;
        var seq = ReadUInt32(plain, ref p);
        var request = ReadUInt32(plain, ref p);
        // The count byte is the last byte before the signature; a negative payloadLen means the
        // count overruns the header, so it is rejected.
        var padSize = plain[signedLen - 1];
        var payloadLen = signedLen - 1 - padSize - SequenceHeaderSize;
        if (payloadLen < 0)
        {
            throw new UaCodecException("非对称安全块 padding 非法");
        }
        var payload = new byte[payloadLen];
        Buffer.BlockCopy(plain, SequenceHeaderSize, payload, 0, payloadLen);
        return (request, seq, payload);
    }

    /// <summary>非对称密文字节数 = ceil(明文总长 / peer 最大明文块) × peer 密钥块长。供非对称消息装帧 chunk 计数。</summary>
    public static int AsymmetricBodyWireSize(X509Certificate2 peerCertificate, int payloadLen)
    {
        var key = peerCertificate.GetRSAPublicKey()!;
        var block = key.KeySize / 8;
        var plainPerBlock = block - 42;
        var lead = SequenceHeaderSize + payloadLen;
        var pad = (lead + AsymSignatureSize + 1) % plainPerBlock;
        if (pad != 0) pad = plainPerBlock - pad;
        var bodyLen = lead + pad + 1 + AsymSignatureSize;
        // Rounds the padded plaintext up to whole OAEP blocks and multiplies by the key's block
        // length: 428 plaintext bytes under a 2048-bit key give 2 blocks, 512 wire bytes.
        var blocks = (bodyLen + plainPerBlock - 1) / plainPerBlock;
        return blocks * block;
    }

    /// <summary>RSA-OAEP（SHA-1）加密：明文长度超过 Key-42 时按 Key-42 切块、逐块加密后拼接。</summary>
    public static byte[] RsaOaepEncrypt(X509Certificate2 peerCertificate, byte[] data)
    {
        var key = peerCertificate.GetRSAPublicKey()!;
        var plainPerBlock = key.KeySize / 8 - 42;
        // Plaintext that fits one OAEP block is encrypted in a single call. Longer input is cut
        // into plainPerBlock slices, the last possibly shorter, and each slice produces one full
        // key-length ciphertext block.
        if (data.Length <= plainPerBlock)
        {
            return key.Encrypt(data, RSAEncryptionPadding.OaepSHA1);
        }
        using var output = new MemoryStream();
        var offset = 0;
        while (offset < data.Length)
        {
            var take = Math.Min(plainPerBlock, data.Length - offset);
            var block = key.Encrypt(data.AsSpan(offset, take).ToArray(), RSAEncryptionPadding.OaepSHA1);
            output.Write(block, 0, block.Length);
            offset += plainPerBlock;
        }
        return output.ToArray();
    }

    /// <summary>RSA-OAEP（SHA-1）解密：密文可能大于单块，按本地私钥块长切分解密再拼接。</summary>
    public static byte[] RsaOaepDecrypt(X509Certificate2 ownCertificateWithKey, byte[] cipher)
    {
        var key = ownCertificateWithKey.GetRSAPrivateKey()!;
        var block = key.KeySize / 8;
        // A ciphertext of exactly one key block is decrypted directly. Otherwise it must split
        // evenly into key-size blocks, which are decrypted and joined in order.
        if (cipher.Length == block)
        {
            return key.Decrypt(cipher, RSAEncryptionPadding.OaepSHA1);
        }
        if (cipher.Length % block != 0)
        {
            throw new UaCodecException("RSA-OAEP 密文长度非块长整数倍：" + cipher.Length);
        }
        using var output = new MemoryStream();
        for (var offset = 0; offset < cipher.Length; offset += block)
        {
            var part = key.Decrypt(cipher.AsSpan(offset, block).ToArray(), RSAEncryptionPadding.OaepSHA1);
            output.Write(part, 0, part.Length);
        }
        return output.ToArray();
    }

    /// <summary>Basic128Rsa15 非对称加密器：明文每 16 字节一块，逐块 PKCS#1 v1.5 加密后拼接，最后一块按实际剩余长度切。</summary>
    public static byte[] EncryptBasic128Rsa15(X509Certificate2 peerCertificate, byte[] plain)
    {
        using var key = peerCertificate.GetRSAPublicKey()!;
        const int defaultBlock = 16;
        using var output = new MemoryStream();
        // Each 16-byte slice, the last one shorter if needed, becomes one full key-length PKCS#1
        // ciphertext block, so 40 bytes of plaintext yield three RSA blocks.
        for (var offset = 0; offset < plain.Length; offset += defaultBlock)
        {
            var take = Math.Min(defaultBlock, plain.Length - offset);
            var cipher = key.Encrypt(plain.AsSpan(offset, take).ToArray(), RSAEncryptionPadding.Pkcs1);
            output.Write(cipher, 0, cipher.Length);
        }
        return output.ToArray();
    }

    /// <summary>Basic128Rsa15 非对称解密器：按本地证书 RSA 块长逐块 PKCS#1 v1.5 解密。</summary>
    public static byte[] DecryptBasic128Rsa15(X509Certificate2 ownCertificateWithKey, byte[] cipher)
    {
        using var key = ownCertificateWithKey.GetRSAPrivateKey()!;
        var block = key.KeySize / 8;
        // Empty input, or a length that is not a multiple of the key's byte length, is rejected
        // before any decrypt call.
        if (cipher.Length == 0 || cipher.Length % block != 0)
        {
            throw new UaCodecException("Basic128Rsa15 密文长度非法：" + cipher.Length);
        }
        using var output = new MemoryStream();
        for (var offset = 0; offset < cipher.Length; offset += block)
        {
            var part = key.Decrypt(cipher.AsSpan(offset, block).ToArray(), RSAEncryptionPadding.Pkcs1);
            output.Write(part, 0, part.Length);
        }
        return output.ToArray();
    }

    /// <summary>RSA-SHA256 PKCS#1 v1.5 签名（非对称 Basic256Sha256：256 字节）。
    /// 签证书中的本端私钥。</summary>
    public static byte[] RsaSha256Sign(X509Certificate2 ownCertificateWithKey, byte[] data)
    {
        var key = ownCertificateWithKey.GetRSAPrivateKey()!;
        return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>RSA-SHA256 PKCS#1 v1.5 验签。对端证书公钥。</summary>
    public static bool RsaSha256Verify(X509Certificate2 peerCertificate, byte[] data, byte[] signature)
    {
        var key = peerCertificate.GetRSAPublicKey();
        // Returns false rather than throwing when the certificate has no RSA public key.
        return key is not null && key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static byte[] Sha1(byte[] data)
    {
        return SHA1.HashData(data);
    }

    private static void WriteUInt32(byte[] buf, ref int p, uint v)
    {
        // Writes the value little-endian, least significant byte first, matching ReadUInt32.
        buf[p++] = (byte)v;
        buf[p++] = (byte)(v >> 8);
        buf[p++] = (byte)(v >> 16);
        buf[p++] = (byte)(v >> 24);
    }

    private static uint ReadUInt32(byte[] buf, ref int p)
    {
        // buf[p+3] << 24 can make the int negative; the uint cast keeps the same 32 bits.
        var v = buf[p] | (buf[p + 1] << 8) | (buf[p + 2] << 16) | (buf[p + 3] << 24);
        p += 4;
        return (uint)v;
    }
}
