/*
 * Stands in for the OIDC sign-in provider that the host's web console reaches through SsoOidc
 * (Selvirio.Rtdb.Ua.Host) when UaHost.WebAuth is SSO; no real provider can be had here. Settings come from the
 * command line or the environment (SsoProvider__Port, SsoProvider__ClientId,
 * SsoProvider__ClientSecret); the issuer is http://127.0.0.1:<port>.
 */
using Selvirio.Stubs.SsoProvider;

var app = SsoProviderServer.Build(args);
app.Run();
