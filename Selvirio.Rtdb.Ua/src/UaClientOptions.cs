/*
 * Holds the OPC UA client's settings as plain mutable properties: the security mode, the user
 * identity (anonymous, user name or X509 certificate), the client's own certificate and where it
 * is kept, and the folder of trusted server certificates.
 */
namespace Selvirio.Rtdb.Ua;

/// <summary>UaClient 的连接配置：SecurityPolicy、用户身份、客户端证书与服务端信任目录。</summary>
public sealed class UaClientOptions
{
    /// <summary>"None"、"Basic256Sha256" 或 "Basic256Sha256-asyncua"。</summary>
    public string Security { get; set; } = "None";
    /// <summary>与 <see cref="UaServer.SecureEnabled"/> 同一判定：非 "None"（忽略大小写）即安全模式。</summary>
    public bool IsSecure => !string.Equals(Security, "None", StringComparison.OrdinalIgnoreCase);
    public int EncryptionKeyLength => UaServer.EncryptionKeyLengthFor(Security);
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>X509 用户身份证书（PFX/PEM），空则不用。</summary>
    public string UserCertPath { get; set; } = "";
    public string? UserCertPassword { get; set; }
    /// <summary>客户端自身证书；为空时使用 <see cref="ClientCertPersistPath"/> 持久化的自签证书。</summary>
    public string? CertPath { get; set; }
    public string? CertPassword { get; set; }
    public string? ClientCertPersistPath { get; set; }
    /// <summary>受信服务端证书目录；为空则不校验服务端证书。</summary>
    public string? ServerTrustDir { get; set; }
}
