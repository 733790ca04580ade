/*
 * Stands in for an OIDC provider's authorization code flow, only as far as SsoOidc (Selvirio.Rtdb.Ua.Host) calls it:
 *   GET  .well-known/openid-configuration → issuer, authorization_endpoint, token_endpoint, jwks_uri,
 *                                           id_token_signing_alg_values_supported
 *   GET  authorize  → a page asking for a user name (carries client_id, redirect_uri, state)
 *   POST authorize  → a one-use code for that user, then 302 to redirect_uri?code=…&state=…
 *   POST token      → checks client id, secret and code; answers an RS256 id_token
 *                     (header kid; claims iss, aud, exp, preferred_username, sub)
 *   GET  jwks       → the public key of the RSA pair made at start, under the same kid
 * Codes live in memory for two minutes and are spent by the first token request.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selvirio.Stubs.SsoProvider;

public static class SsoProviderServer
{
    private sealed record Grant(string User, DateTime ExpiresUtc);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration.GetSection("SsoProvider");
        var port = cfg.GetValue("Port", 8650);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var clientId = cfg["ClientId"] ?? "selvirio-ua";
        var clientSecret = cfg["ClientSecret"] ?? "selvirio-secret";
        var issuer = $"http://127.0.0.1:{port}";

        var rsa = RSA.Create(2048);
        var pub = rsa.ExportParameters(false);
        var kid = Convert.ToHexString(SHA256.HashData(pub.Modulus!))[..16];
        var grants = new ConcurrentDictionary<string, Grant>(StringComparer.Ordinal);

        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = issuer,
            ["authorization_endpoint"] = issuer + "/authorize",
            ["token_endpoint"] = issuer + "/token",
            ["jwks_uri"] = issuer + "/jwks",
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
        }));

        app.MapGet("/authorize", (string? client_id, string? redirect_uri, string? state) =>
        {
            if (client_id != clientId || string.IsNullOrEmpty(redirect_uri))
                return Results.BadRequest("unknown client_id or no redirect_uri");
            string H(string? s) => WebUtility.HtmlEncode(s ?? "");
            return Results.Content($"""
                <!doctype html><html><body><form method="post" action="/authorize">
                <input type="hidden" name="client_id" value="{H(client_id)}">
                <input type="hidden" name="redirect_uri" value="{H(redirect_uri)}">
                <input type="hidden" name="state" value="{H(state)}">
                <label>用户名 / User name <input name="username" autofocus></label>
                <button type="submit">Sign in</button></form></body></html>
                """, "text/html; charset=utf-8");
        });

        app.MapPost("/authorize", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            string user = f["username"].ToString().Trim(), redirect = f["redirect_uri"].ToString();
            if (f["client_id"] != clientId || redirect.Length == 0 || user.Length == 0)
                return Results.BadRequest("unknown client_id, no redirect_uri or no user name");
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            grants[code] = new Grant(user, DateTime.UtcNow.AddMinutes(2));
            var sep = redirect.Contains('?') ? '&' : '?';
            return Results.Redirect($"{redirect}{sep}code={code}&state={Uri.EscapeDataString(f["state"].ToString())}");
        });

        app.MapPost("/token", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            if (f["client_id"] != clientId || f["client_secret"] != clientSecret)
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            if (f["grant_type"] != "authorization_code" || !grants.TryRemove(f["code"].ToString(), out var g)
                || g.ExpiresUtc < DateTime.UtcNow)
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = new { alg = "RS256", typ = "JWT", kid };
            var claims = new { iss = issuer, sub = g.User, aud = clientId, iat = now, exp = now + 300, preferred_username = g.User };
            var input = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
            var sig = rsa.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Results.Json(new { token_type = "Bearer", expires_in = 300, id_token = input + "." + Base64Url.EncodeToString(sig) });
        });

        app.MapGet("/jwks", () => Results.Json(new
        {
            keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid, n = Base64Url.EncodeToString(pub.Modulus!), e = Base64Url.EncodeToString(pub.Exponent!) } },
        }));
        return app;
    }
}
