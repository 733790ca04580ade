/*
 * Signs web console users in through an OIDC authorization code flow. BuildAuthorizeUrlAsync
 * produces the provider redirect and a random state. ExchangeCodeAsync then posts the returned
 * code to the token endpoint and hands the id_token to ValidateIdTokenAsync. Both entry points
 * first call DiscoverAsync, which fetches the provider configuration once and caches it in
 * _discovery. Validation decodes the token's base64url parts, fetches the JWKS on every call to
 * find an RSA key by kid, verifies the RS256 signature, and checks exp, iss and aud before
 * returning a user name. Discovery, token exchange and validation failures are logged through the
 * optional callback and become null.
 */
namespace Selvirio.Rtdb.Ua.Host;

/// <summary>
/// Web SSO — OIDC Authorization Code flow。
///
/// 接住通用 OIDC IdP 的 authorization code → 换 token → 校验 id_token 拿到用户名。
///
/// id_token 校验（无 JWT 库，System.Security.Cryptography）：
///   jose header 取 kid/alg → 拉 jwks 找同 kid 公钥 → RSA-SHA256 验签 →
///   校 iss / aud / exp。通过即把用户名当 Web 身份。
///
/// 端点取自标准 discovery 文档（issuer/.well-known/openid-configuration）；
/// 文档无 jwks_uri 时退回 issuer/.well-known/jwks.json。
///
/// 容灾：OIDC/校验失败/超时 ⇒ 返回 null，调用方据此降级或拒绝，绝不崩。
/// </summary>
public sealed class SsoOidc
{
    /// <summary>
    /// One client is shared by all instances and requests. A request running past 10 seconds ends
    /// in an exception, which DiscoverAsync, ExchangeCodeAsync and ValidateIdTokenAsync catch and
    /// turn into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _issuer;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _redirectUri;
    private readonly Action<string>? _log;

    /// <summary>
    /// Holds a cloned discovery root. It stays null until a fetch succeeds, so after a failed fetch
    /// the next call tries again.
    /// </summary>
    private System.Text.Json.JsonElement? _discovery;        // 缓存 discovery

    public SsoOidc(string issuer, string clientId, string clientSecret, string redirectUri, Action<string>? log = null)
    {
        // Trailing slashes are trimmed so the issuer can be joined with paths and compared with
        // the token's iss claim after NormalizeIssuer.
        _issuer = issuer.TrimEnd('/');
        _clientId = clientId;
        _clientSecret = clientSecret;
        // The same trimmed value is sent in the authorize URL and the token request, so the two
        // always match.
        _redirectUri = redirectUri.TrimEnd('/');
        _log = log;
    }

    /// <summary>取授权端点 + 生成 state，拼出授权跳转地址；discovery 不可用时 null。</summary>
    public async Task<(string Url, string State)?> BuildAuthorizeUrlAsync()
    {
        var disc = await DiscoverAsync().ConfigureAwait(false);
        if (disc is null || !disc.Value.TryGetProperty("authorization_endpoint", out var authorizeEndpoint)) return null;
        // Eight random bytes become a 16-character uppercase hex state. Nothing in this class
        // stores it; only the caller receives it with the URL.
        var state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
        // Every query value except state is percent-escaped, so the space in the scope is sent as
        // %20.
        var url = $"{authorizeEndpoint.GetString()}?response_type=code&client_id={Uri.EscapeDataString(_clientId)}" +
                  $"&redirect_uri={Uri.EscapeDataString(_redirectUri)}&scope={Uri.EscapeDataString("openid profile")}&state={state}";
        return (url, state);
    }

    /// <summary>code→token 并校 id_token，返回用户名；失败 null（容灾）。</summary>
    public async Task<string?> ExchangeCodeAsync(string code)
    {
        var disc = await DiscoverAsync().ConfigureAwait(false);
        // For id_token_signing_alg_values_supported, only its presence is required; its contents
        // are not used.
        if (disc is null || !disc.Value.TryGetProperty("token_endpoint", out var tokenEndpoint) ||
            !disc.Value.TryGetProperty("id_token_signing_alg_values_supported", out _)) return null;
        var body = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code,
            ["redirect_uri"] = _redirectUri, ["client_id"] = _clientId, ["client_secret"] = _clientSecret,
        });
        try
        {
            using var resp = await Http.PostAsync(tokenEndpoint.GetString(), body).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) { _log?.Invoke($"[WARN] Web SSO：token 端点返回 {(int)resp.StatusCode}"); return null; }
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var tok = System.Text.Json.JsonDocument.Parse(json);
            var root = tok.RootElement;
            // A token response without id_token yields null without a log line.
            if (!root.TryGetProperty("id_token", out var idt)) return null;
            var idToken = idt.GetString() ?? "";
            // Falls back to issuer plus /.well-known/jwks.json only when discovery has no jwks_uri.
            var jwks = disc.Value.TryGetProperty("jwks_uri", out var jwksUri) ? jwksUri.GetString() : IssuerUrl() + "/.well-known/jwks.json";
            return await ValidateIdTokenAsync(idToken, jwks!).ConfigureAwait(false);
        }
        // 超时、连不上或非 JSON 回复：同 discovery 失败，记日志返回 null
        catch (Exception ex) { _log?.Invoke("[WARN] Web SSO：token 换取失败 " + ex.Message); return null; }
    }

    // 标准 discovery：issuer 未带协议则补 http://，未指向 .well-known/ 则拼
    // /.well-known/openid-configuration。成功后缓存；失败记日志并返回 null。
    private async Task<System.Text.Json.JsonElement?> DiscoverAsync()
    {
        if (_discovery is not null) return _discovery;
        try
        {
            var full = _issuer.StartsWith("http", StringComparison.Ordinal) ? _issuer : "http://" + _issuer;
            // An issuer that already points into a .well-known path is fetched verbatim instead of
            // being extended.
            var discoveryUrl = full.Contains("/.well-known/", StringComparison.Ordinal)
                ? full : full.TrimEnd('/') + "/.well-known/openid-configuration";
            var txt = await Http.GetStringAsync(discoveryUrl).ConfigureAwait(false);
            using var jd = System.Text.Json.JsonDocument.Parse(txt);
            // Clone is needed because jd is disposed when this block ends; without it the cached
            // element would refer to released memory.
            _discovery = jd.RootElement.Clone();
            return _discovery;
        }
        catch (Exception ex) { _log?.Invoke("[WARN] Web SSO：discovery 失败 " + ex.Message + "（" + _issuer + "）"); return null; }
    }

    /// <summary>jose + jwks 验签 id_token，返回 preferred_username（无则 sub）；空或失败 null。</summary>
    public async Task<string?> ValidateIdTokenAsync(string idToken, string jwksUrl)
    {
        var parts = idToken.Split('.');
        // Anything without exactly three dot-separated segments is rejected before any decoding.
        if (parts.Length != 3) return null;
        try
        {
            // header：取 kid；仅接受 RS256
            var hdr = B64UrlDecode(parts[0]);
            using var header = System.Text.Json.JsonDocument.Parse(hdr);
            // GetProperty throws when alg is absent, and the outer catch turns that into null.
            if (header.RootElement.GetProperty("alg").GetString() != "RS256") { _log?.Invoke("[WARN] Web SSO：id_token alg 非 RS256，拒绝。"); return null; }
            // A missing kid becomes an empty string, which makes GetSigningKeyAsync accept the
            // first key that has n and e.
            var kid = header.RootElement.TryGetProperty("kid", out var k) ? (k.GetString() ?? "") : "";

            // jwks → 公钥
            using var rsa = await GetSigningKeyAsync(jwksUrl, kid).ConfigureAwait(false);

            // RS256：PKCS#1 v1.5 + SHA-256，签名输入为 ASCII(header.payload)
            var signingInput = System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            // The signature covers the still-encoded header and payload text, not their decoded
            // JSON.
            if (!rsa.VerifyData(signingInput, B64UrlDecodeBytes(parts[2]),
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1))
            { _log?.Invoke("[WARN] Web SSO：id_token 验签失败。"); return null; }

            // claims：exp / iss / aud
            using var claims = System.Text.Json.JsonDocument.Parse(B64UrlDecode(parts[1]));
            var c = claims.RootElement;
            if (!c.TryGetProperty("exp", out var e) || !e.TryGetInt64(out var exp))
            { _log?.Invoke("[WARN] Web SSO：id_token 缺少 exp。"); return null; }
            // Allows 60 seconds of clock skew: with exp 1000, the token passes at now 1060 and
            // fails at now 1061.
            if (exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60) { _log?.Invoke("[WARN] Web SSO：id_token 已过期。"); return null; }
            if (!c.TryGetProperty("iss", out var iss) || !string.Equals(NormalizeIssuer(iss.GetString() ?? ""), NormalizeIssuer(IssuerUrl()), StringComparison.OrdinalIgnoreCase))
            { _log?.Invoke("[WARN] Web SSO：id_token iss 不匹配。"); return null; }
            if (!c.TryGetProperty("aud", out var aud))
            { _log?.Invoke("[WARN] Web SSO：id_token 缺少 aud。"); return null; }
            {
                // aud may be a single string or an array; both are reduced to one sequence of
                // strings.
                var auds = aud.ValueKind == System.Text.Json.JsonValueKind.Array ? aud.EnumerateArray().Select(a => a.GetString()) : new[] { aud.GetString() }.AsEnumerable();
                if (!auds.Any(a => a == _clientId)) { _log?.Invoke("[WARN] Web SSO：id_token aud 不含本客户端。"); return null; }
            }

            // preferred_username is used only when it is a JSON string. Otherwise sub is required,
            // and a missing sub throws into the catch.
            var user = c.TryGetProperty("preferred_username", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.String ? u.GetString()! : (c.GetProperty("sub").GetString() ?? "");
            return string.IsNullOrEmpty(user) ? null : user;
        }
        catch (Exception ex) { _log?.Invoke("[WARN] Web SSO：id_token 校验异常 " + ex.Message); return null; }
    }

    /// <summary>
    /// Returns a new RSA object that the caller owns and disposes. It throws when no key matches,
    /// and ValidateIdTokenAsync catches that.
    /// </summary>
    private async Task<System.Security.Cryptography.RSA> GetSigningKeyAsync(string jwksUrl, string kid)
    {
        var json = await Http.GetStringAsync(jwksUrl).ConfigureAwait(false);
        using var jwks = System.Text.Json.JsonDocument.Parse(json);
        var keys = jwks.RootElement.GetProperty("keys");
        foreach (var key in keys.EnumerateArray())
        {
            // With a non-empty kid, keys lacking kid or holding a different one are skipped.
            if (kid != "" && (!key.TryGetProperty("kid", out var kk) || kk.GetString() != kid)) continue;
            if (key.TryGetProperty("n", out var n) && key.TryGetProperty("e", out var e))
            {
                var rsa = System.Security.Cryptography.RSA.Create();
                rsa.ImportParameters(new System.Security.Cryptography.RSAParameters
                {
                    Modulus = B64UrlDecodeBytes(n.GetString()!),
                    Exponent = B64UrlDecodeBytes(e.GetString()!),
                });
                return rsa;
            }
        }
        throw new InvalidOperationException("jwks 无匹配密钥");
    }

    private static string NormalizeIssuer(string iss) => iss.TrimEnd('/');

    /// <summary>
    /// The configured issuer as DiscoverAsync reads it: http:// added when it has no scheme, and a
    /// .well-known/ path cut off, which leaves the value a token's iss carries.
    /// </summary>
    private string IssuerUrl()
    {
        var full = _issuer.StartsWith("http", StringComparison.Ordinal) ? _issuer : "http://" + _issuer;
        int wk = full.IndexOf("/.well-known/", StringComparison.Ordinal);
        return wk >= 0 ? full[..wk] : full;
    }

    public static string B64UrlDecode(string s)
    {
        var bytes = B64UrlDecodeBytes(s);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
    internal static byte[] B64UrlDecodeBytes(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops: "YQ" (length 2) becomes "YQ==". A remainder
        // of 1 gets no padding, and Convert throws on it.
        switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
        return Convert.FromBase64String(t);
    }
    /// <summary>
    /// Inverse of B64UrlDecodeBytes: standard base64 with padding stripped and + and / swapped for
    /// - and _.
    /// </summary>
    public static string B64UrlEncode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
