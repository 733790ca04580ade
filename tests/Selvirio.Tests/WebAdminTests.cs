/*
 * The host's web console through HTTP, started as Program.Main starts it, signing in through the
 * real PamAuthenticator with the throwaway local account that .ci/run creates: sign-in and a wrong
 * password, refusal without a session, the admin's config set and command against a plain user's
 * look, and a WebPort change that answers first and then moves the listener.
 */
using System.Net;
using System.Net.Sockets;
using Selvirio.Rtdb.Ua.Host;

namespace Selvirio.Tests;

/// <summary>
/// Each test gets its own HostRig, cookie jar and HttpClient, so sessions and options do not carry
/// over between tests. Dispose closes the client before the rig.
/// </summary>
public sealed class WebAdminTests : IDisposable
{
    // .ci/run 建立的一次性本地账号（PAM 服务 login）
    private const string OsUser = "selvirio-webtest";
    private const string OsPassword = "Selvirio-Web-Test-1";

    private readonly HostRig _rig = new();
    private readonly CookieContainer _jar = new();
    private readonly HttpClient _http;

    /// <summary>
    /// Redirects are not followed, so a successful sign-in shows as 303 See Other. The jar keeps
    /// the session cookie for later calls.
    /// </summary>
    public WebAdminTests() => _http = new(new HttpClientHandler { CookieContainer = _jar, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };

    public void Dispose()
    {
        _http.Dispose();
        _rig.Dispose();
    }

    /// <summary>
    /// Uses WebPortEffective, the port actually in use, so URLs stay on the working listener when a
    /// port change fails.
    /// </summary>
    private string Url(string path) => "http://127.0.0.1:" + _rig.Opt.WebPortEffective + "/" + path;

    /// <summary>
    /// Blocks on the task's Result, so each call waits at most the client's 10-second timeout.
    /// </summary>
    private HttpResponseMessage Get(string path) => _http.GetAsync(Url(path)).Result;

    private HttpResponseMessage Post(string path, params (string Key, string Value)[] form) =>
        _http.PostAsync(Url(path), new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Key, f.Value)))).Result;

    private static string Text(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

    private void SignIn()
    {
        var r = Post("login", ("user", OsUser), ("password", OsPassword));
        Assert.True(r.StatusCode == HttpStatusCode.SeeOther, "PAM sign-in failed: it needs the local account " + OsUser + " that .ci/run creates");
    }

    [Fact]
    public void Os_sign_in_through_pam_opens_the_page_and_a_wrong_password_is_refused()
    {
        _rig.StartWeb();
        // The wrong password gets 401, and the root page still shows no tag table.
        Assert.Equal(HttpStatusCode.Unauthorized, Post("login", ("user", OsUser), ("password", "wrong")).StatusCode);
        Assert.DoesNotContain("sim.double", Text(Get("")));

        SignIn();
        var page = Text(Get(""));
        Assert.Contains("<td>sim.double</td><td>Double</td>", page);
        Assert.Contains("<td>" + OsUser + "</td><td>admin</td>", page);   // 首个登录者为 admin
        Assert.Contains("[INFO] Web：" + OsUser + " 登录（admin，首次登录）。", page);

        // Logout answers See Other and ends the session, so the log call right after it gets 401.
        Assert.Equal(HttpStatusCode.SeeOther, Post("logout").StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, Get("log").StatusCode);
    }

    [Fact]
    public void Without_a_session_pages_and_calls_are_refused()
    {
        _rig.StartWeb();
        var login = Text(Get(""));
        Assert.Contains("action=\"/login\"", login);
        Assert.DoesNotContain("sim.double", login);
        // Without a session the log, config and cmd calls all get 401. A cookie with the session
        // cookie's name that the server never issued is refused the same way.
        Assert.Equal(HttpStatusCode.Unauthorized, Get("log?after=0").StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, Post("config", ("key", "RefreshSeconds"), ("value", "7")).StatusCode);
        _jar.Add(new Cookie("selvirio_ua_session", "0123456789ABCDEF0123456789ABCDEF", "/", "127.0.0.1"));
        Assert.Equal(HttpStatusCode.Unauthorized, Post("cmd", ("line", "exit yes")).StatusCode);
        // Neither the exit command nor the config set took effect: ShouldExit stays false and
        // RefreshSeconds keeps the rig's 0.
        Assert.False(_rig.Console.ShouldExit);
        Assert.Equal(0, _rig.Opt.RefreshSeconds);
    }

    [Fact]
    public void Admin_sets_config_and_runs_commands_and_reads_the_log_after_its_cursor()
    {
        _rig.StartWeb();
        SignIn();
        // The cursor is taken after sign-in, so the log read from it must include the config set
        // and the command.
        long cursor = _rig.Ring.Cursor;

        var set = Post("config", ("key", "RefreshSeconds"), ("value", "7"));
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        Assert.Equal("RefreshSeconds = 7s（定时器已重建）", Text(set));
        Assert.Equal(7, _rig.Opt.RefreshSeconds);
        // Port cannot be set from the web, and the attempt gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, Post("config", ("key", "Port"), ("value", "1")).StatusCode);

        var cmd = Post("cmd", ("line", "tag show sim.double"));
        Assert.StartsWith("sim.double = ", Text(cmd));

        var log = Text(Get("log?after=" + cursor));
        Assert.Contains("config set RefreshSeconds", log);
        Assert.Contains("\"cursor\":" + _rig.Ring.Cursor, log);
        Assert.Contains("\\u003Cconsole@web:" + OsUser + "\\u003E tag show sim.double", log);
    }

    [Fact]
    public void Plain_user_may_look_but_not_change()
    {
        // 用户表已有 admin：新登录者为 user
        File.WriteAllText(_rig.Opt.WebUsersFilePath, "{\"users\":{\"someone\":\"admin\"}}");
        // The users file is written before the console starts and already names an admin, so this
        // sign-in gets the plain user role.
        _rig.StartWeb();
        SignIn();
        var page = Text(Get(""));
        Assert.Contains("<td>sim.double</td>", page);
        Assert.DoesNotContain("<h2>用户</h2>", page);
        // A plain user sees the tags but no users section, gets 403 on both cmd and config, and
        // changes nothing.
        Assert.Equal(HttpStatusCode.Forbidden, Post("cmd", ("line", "exit yes")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, Post("config", ("key", "RefreshSeconds"), ("value", "7")).StatusCode);
        Assert.False(_rig.Console.ShouldExit);
        Assert.Equal(0, _rig.Opt.RefreshSeconds);
    }

    [Fact]
    public void WebPort_change_answers_then_moves_the_listener_and_a_busy_port_keeps_the_old_one()
    {
        var web = _rig.StartWeb();
        SignIn();
        int oldPort = _rig.Opt.WebPortEffective;
        // ProbePort gives (false, true) for the port this console listens on, (false, false) for a
        // port another listener holds and (true, false) for a free port.
        Assert.Equal((false, true), WebAdmin.ProbePort(oldPort));

        using var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        int busy = ((IPEndPoint)other.LocalEndpoint).Port;
        Assert.Equal((false, false), WebAdmin.ProbePort(busy));
        // Moving to a busy port fails and leaves the old listener serving.
        web.ApplyNewPort(busy);
        Assert.Equal(oldPort, _rig.Opt.WebPortEffective);
        Assert.Equal(HttpStatusCode.OK, Get("").StatusCode);

        int newPort = HostRig.FreePort();
        Assert.Equal((true, false), WebAdmin.ProbePort(newPort));
        // The config reply comes back on the old port before the switch. The test then polls for
        // up to five seconds for WebPort to change, expects the page on the new port and no answer
        // on the old one.
        var reply = Post("config", ("key", "WebPort"), ("value", newPort.ToString()));
        Assert.StartsWith("WebPort = " + newPort + "（正在切换", Text(reply));
        // 响应发出后才切换端口
        for (int i = 0; i < 50 && _rig.Opt.WebPort != newPort; i++) Thread.Sleep(100);
        Assert.Equal(newPort, _rig.Opt.WebPort);
        Assert.Contains("<td>sim.double</td>", Text(Get("")));
        Assert.EndsWith(":" + newPort + "/", web.EndpointUrl);
        Assert.ThrowsAny<Exception>(() => _http.GetAsync("http://127.0.0.1:" + oldPort + "/").Result);

        // 命令行里换端口：Execute 内即切换，命令的响应仍完整送达
        int cmdPort = HostRig.FreePort();
        // Through cmd the switch happens inside the command, yet the reply still arrives complete.
        // The next request reaches the new port at once, without polling.
        Assert.StartsWith("WebPort = " + cmdPort + "（正在切换", Text(Post("cmd", ("line", "config set WebPort " + cmdPort))));
        Assert.Equal(cmdPort, _rig.Opt.WebPort);
        Assert.Equal(HttpStatusCode.OK, Get("").StatusCode);
    }
}
