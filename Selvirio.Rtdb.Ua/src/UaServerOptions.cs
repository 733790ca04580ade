/*
 * Holds the OPC UA server's settings as plain mutable properties with defaults: port 4840 on all
 * interfaces, no security policy, and empty certificate, trust and user fields until the host
 * fills them.
 */
namespace Selvirio.Rtdb.Ua;

/// <summary>OPC UA 服务进程的配置，由宿主上层解析后注入：监听地址、应用标识、NodeId 方言、
/// SecurityPolicy、证书与信任目录以及用户认证。</summary>
public sealed class UaServerOptions
{
    /// <summary>
    /// X509Auth is the only setting without an initializer, so it starts false.
    /// </summary>
    public bool X509Auth { get; set; }
    public int Port { get; set; } = 4840;
    public string Bind { get; set; } = "0.0.0.0";
    public string Hostname { get; set; } = "localhost";
    public string ApplicationUri { get; set; } = "urn:selvirio:rtdb";
    public string ApplicationName { get; set; } = "Elvelix RTDB OPC UA Server";
    /// <summary>
    /// 采点 NodeId 字符串方言，默认 "spec"。
    /// </summary>
    public string NodeIdDialect { get; set; } = "spec";
    public string Security { get; set; } = "None";
    public string CertPath { get; set; } = string.Empty;
    public string CertPassword { get; set; } = string.Empty;
    public string TrustDir { get; set; } = string.Empty;
    public string AuthUser { get; set; } = string.Empty;
    public string AuthPassword { get; set; } = string.Empty;
}
