/*
 * The web console's SSO sign-in end to end: WebAdmin with WebAuth=SSO sends the browser to the
 * sign-in provider stand-in (stubs/SsoProvider, in-process on a free loopback port), the user
 * name is given on its page, and the callback goes through SsoOidc (code exchange, RS256 id_token
 * check against the JWKS) to a session cookie, also with an issuer given without its scheme. A
 * callback whose state the console never issued, or one whose code cannot be exchanged because the
 * provider is gone, is refused. Redirects and cookies are followed by hand, as a browser would.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Selvirio.Stubs.SsoProvider;

namespace Selvirio.Tests;

public sealed class SsoSignInTests : IAsyncLifetime
{
    private readonly HostRig _rig = new();
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    private WebApplication? _provider;
    private string _webBase = "";

    public async Task InitializeAsync()
    {
        int idpPort = HostRig.FreePort();
        _provider = SsoProviderServer.Build([$"--SsoProvider:Port={idpPort}", "--SsoProvider:ClientId=ua-web", "--SsoProvider:ClientSecret=s3cret"]);
        await _provider.StartAsync();
        var opt = _rig.Opt;
        _webBase = $"http://127.0.0.1:{opt.WebPortEffective}";
        opt.WebAuth = "SSO";
        opt.SsoIssuer = $"http://127.0.0.1:{idpPort}";
        opt.SsoClientId = "ua-web";
        opt.SsoClientSecret = "s3cret";
        opt.SsoRedirectBase = _webBase;
        _rig.StartWeb();
    }

    public async Task DisposeAsync()
    {
        _rig.Dispose();
        _http.Dispose();
        if (_provider is not null) { await _provider.StopAsync(); await _provider.DisposeAsync(); }
    }

    /// <summary>/sso/login → provider page → user name posted; returns the callback URL the provider sends back to.</summary>
    private async Task<Uri> SignInAtProvider(string user)
    {
        using var login = await _http.GetAsync(_webBase + "/sso/login");
        var authorize = login.Headers.Location!;
        Assert.NotNull(authorize);
        var page = await _http.GetStringAsync(authorize);
        Assert.Contains("name=\"username\"", page);
        var q = System.Web.HttpUtility.ParseQueryString(authorize.Query);
        using var posted = await _http.PostAsync(authorize.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = q["client_id"]!, ["redirect_uri"] = q["redirect_uri"]!, ["state"] = q["state"]!, ["username"] = user,
        }));
        var callback = posted.Headers.Location!;
        Assert.StartsWith(_webBase + "/sso/callback?", callback.ToString());
        Assert.Equal(q["state"], System.Web.HttpUtility.ParseQueryString(callback.Query)["state"]);
        return callback;
    }

    [Fact]
    public async Task SsoSignInGivesASessionForTheProvidersUser()
    {
        var callback = await SignInAtProvider("alice");
        using var back = await _http.GetAsync(callback);
        Assert.Equal("/", back.Headers.Location?.ToString());
        var cookie = back.Headers.GetValues("Set-Cookie").Single().Split(';')[0];

        using var home = new HttpRequestMessage(HttpMethod.Get, _webBase + "/");
        home.Headers.Add("Cookie", cookie);
        using var resp = await _http.SendAsync(home);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Contains("alice", await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SsoSignInWorksWithAnIssuerGivenWithoutScheme()
    {
        _rig.Web!.Dispose();
        _rig.Opt.SsoIssuer = _rig.Opt.SsoIssuer["http://".Length..];
        _rig.StartWeb();
        using var back = await _http.GetAsync(await SignInAtProvider("carol"));
        Assert.Equal("/", back.Headers.Location?.ToString());
    }

    [Fact]
    public async Task CallbackWithAForgedStateOrWithTheProviderGoneIsRefused()
    {
        var callback = await SignInAtProvider("mallory");
        var code = System.Web.HttpUtility.ParseQueryString(callback.Query)["code"];
        using var forged = await _http.GetAsync($"{_webBase}/sso/callback?code={code}&state=0123456789ABCDEF");
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
        Assert.False(forged.Headers.Contains("Set-Cookie"));

        // The token endpoint cannot be reached: the sign-in is refused as any failed exchange.
        await _provider!.StopAsync();
        using var unreached = await _http.GetAsync(callback);
        Assert.Equal(HttpStatusCode.Unauthorized, unreached.StatusCode);
    }
}
