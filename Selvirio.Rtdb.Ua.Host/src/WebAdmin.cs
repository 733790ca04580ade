/*
 * The host's web management console on HttpListener. A user signs in either with an OS account,
 * checked by an IOsAuthenticator (PAM by default), or through an OIDC provider by way of SsoOidc;
 * WebUserStore then gives the role and WebSessionStore a token kept in a cookie, which every later
 * request must present. One plain HTML page shows the console's panels, clients, tags, config and
 * log; admins may also set config rows, run console commands and see the user table. Every
 * response carries a mark header, by which ProbePort tells another of these consoles from any
 * other program, and ApplyNewPort reopens the listener on a new port while keeping the old one
 * when that fails.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Selvirio.Rtdb.Ua.Host;

/// <summary>
/// Web 管理台：HttpListener 上的登录（OS/SSO）+ 会话 Cookie + 单页（状态/客户端/位号/配置/日志/命令/用户）。
/// 查看需登录；改配置、执行命令仅 admin。
/// </summary>
public sealed class WebAdmin : IDisposable
{
    /// <summary>
    /// The session token issued at sign-in is stored under this cookie name and read back on every
    /// request past the login routes; logout clears it again with Max-Age=0.
    /// </summary>
    private const string CookieName = "selvirio_ua_session";
    /// <summary>同源标记：每个响应都带，ProbePort 据此识别「被另一个本类 Web 管理台占用」。</summary>
    private const string MarkHeader = "X-Selvirio-Ua-Web";
    /// <summary>
    /// This path is both appended to SsoRedirectBase in the constructor to form the redirect URI
    /// and matched in ServeAsync, so the two always agree.
    /// </summary>
    private const string SsoCallbackPath = "/sso/callback";

    private readonly UaHostOptions _opt;
    private readonly UaConsole _console;
    private readonly UaLogRing _ring;
    private readonly Action<string> _log;
    private readonly IOsAuthenticator _osAuth;
    private readonly SsoOidc? _sso;
    private readonly WebUserStore _users;
    private readonly WebSessionStore _sessions = new();
    /// <summary>
    /// The callback removes a state on first use, so each issued state value is accepted at most
    /// once.
    /// </summary>
    private readonly HashSet<string> _ssoStates = new(StringComparer.Ordinal);   // 已发出、未回调的 SSO state
    private readonly object _authGate = new();   // PamAuthenticator 在字段里保存每次调用的状态：串行调用
    private readonly object _execGate = new();   // 配置修改与命令串行执行
    private HttpListener? _listener;
    private HttpListener? _retired;   // 命令里换端口时的旧监听：该命令的响应发出后再关
    /// <summary>
    /// Being thread-static, the flag marks only the request thread that is inside Execute.
    /// ApplyNewPort called on that thread defers closing the old listener, and a call from any
    /// other thread closes it at once.
    /// </summary>
    [ThreadStatic] private static bool t_inCommand;
    /// <summary>
    /// The port currently served. It starts as WebPortEffective and changes only when ApplyNewPort
    /// succeeds.
    /// </summary>
    private int _port;

    public WebAdmin(UaHostOptions opt, UaConsole console, UaLogRing ring, Action<string> log, IOsAuthenticator? osAuth)
    {
        _opt = opt; _console = console; _ring = ring; _log = log;
        // When no authenticator is passed in, a PamAuthenticator is built with the configured PAM
        // service name.
        _osAuth = osAuth ?? new PamAuthenticator(opt.WebPamService, log);
        _users = new WebUserStore(opt.WebUsersFilePath);
        // _sso exists only in SSO mode, and ServeAsync tests it to pick the routes: with it,
        // /login is not served; without it, the /sso paths fall through to the session check.
        // TrimEnd('/') makes a base with or without a trailing slash give the same callback URI.
        if (AuthMode == "SSO")
            _sso = new SsoOidc(opt.SsoIssuer, opt.SsoClientId, opt.SsoClientSecret, opt.SsoRedirectBase.TrimEnd('/') + SsoCallbackPath, log);
        _port = opt.WebPortEffective;
    }

    /// <summary>鉴权模式：WebAuth=SSO（不分大小写）为 SSO，其余为 OS。</summary>
    public string AuthMode => _opt.WebAuth.Equals("SSO", StringComparison.OrdinalIgnoreCase) ? "SSO" : "OS";

    /// <summary>浏览器访问地址；通配监听时主机名同 UA 端点（Hostname，空则机器名）。</summary>
    public string EndpointUrl => "http://" + (IsWildcard(_opt.WebBindOrBind)
        ? (string.IsNullOrWhiteSpace(_opt.Hostname) ? Environment.MachineName : _opt.Hostname)
        : _opt.WebBindOrBind) + ":" + _port + "/";

    /// <summary>在 WebBindOrBind:WebPortEffective 上开始监听；失败返回 false 与原因。</summary>
    public bool TryStart(out string error)
    {
        error = "";
        // Open starts both the listener and its accept loop. On failure _listener is left as it
        // was, and the message is returned with the port.
        try { _listener = Open(_port); return true; }
        catch (Exception ex) { error = "端口 " + _port + "：" + ex.Message; return false; }
    }

    /// <summary>端口探测：（可用, 被同源 Web 管理台占用）。</summary>
    public static (bool available, bool sameApp) ProbePort(int port)
    {
        // Binding the port briefly is the availability test: a successful bind is released at once
        // and means free. Outcomes are free (true, false), held by another of these consoles
        // (false, true), or held by anything else or silent for 2 s (false, false).
        try
        {
            var probe = new TcpListener(IPAddress.Any, port);
            probe.Start();
            probe.Stop();
            return (true, false);
        }
        catch (SocketException) { /* 被占用：再看占用者是否带同源标记 */ }
        // Only a failed bind reaches here. A loopback GET then looks for MarkHeader, which
        // ServeAsync sets on every reply, including 401 and 404.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var r = http.GetAsync("http://127.0.0.1:" + port + "/").GetAwaiter().GetResult();
            return (false, r.Headers.Contains(MarkHeader));
        }
        catch { return (false, false); }
    }

    /// <summary>在新端口重开监听并写回 WebPort；失败则保留旧端口。</summary>
    public void ApplyNewPort(int port)
    {
        try
        {
            // The new listener is opened before the old one is touched, so a failed Open leaves
            // _listener, _port and WebPort unchanged.
            var fresh = Open(port);
            var old = _listener;
            _listener = fresh;
            _port = port;
            // Writing WebPort back keeps WebPortEffective in line with the port actually served.
            _opt.WebPort = port;
            // Web 命令（Execute 内即切换）期间不关旧监听，否则切断该命令自己的响应
            if (t_inCommand) _retired = old;
            else old?.Close();
            _log("[INFO] Web 管理台已切换到 " + EndpointUrl);
        }
        catch (Exception ex) { _log("[WARN] Web 管理台切换到端口 " + port + " 失败，仍用 " + _port + "：" + ex.Message); }
    }

    public void Dispose()
    {
        // Closing the listener makes GetContextAsync in AcceptLoop throw, which ends that loop.
        // Close errors are ignored.
        try { _listener?.Close(); } catch { }
        _listener = null;
    }

    private static bool IsWildcard(string bind) => string.IsNullOrWhiteSpace(bind) || bind is "0.0.0.0" or "::" or "*" or "+";

    private HttpListener Open(int port)
    {
        var l = new HttpListener();
        l.Prefixes.Add("http://" + (IsWildcard(_opt.WebBindOrBind) ? "+" : _opt.WebBindOrBind) + ":" + port + "/");
        // If Start throws, the listener is closed before rethrowing, so a failed Open does not
        // leave it behind.
        try { l.Start(); }
        catch { l.Close(); throw; }
        // Each accept loop is tied to its own listener. After a port change the old loop ends when
        // its listener closes, while the new one keeps serving.
        _ = Task.Run(() => AcceptLoop(l));
        return l;
    }

    private async Task AcceptLoop(HttpListener l)
    {
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync().ConfigureAwait(false); }
            catch { break; }   // 监听已关闭（Dispose / 换端口）
            // Each request gets its own task, so a slow SSO exchange or long command does not hold
            // up the next accept.
            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        // Set only by a successful config change. The restart it triggers runs in finally, after
        // the response has been closed.
        bool deferredRestart = false;
        try
        {
            // Set before any branch, so every reply, including login pages and errors, carries the
            // mark ProbePort looks for.
            resp.Headers[MarkHeader] = "1";
            string path = req.Url!.AbsolutePath;
            bool post = req.HttpMethod == "POST";
            // POST bodies are parsed as URL-encoded form data and GET uses the query string, so
            // the handlers below read parameters the same way either way.
            NameValueCollection form = post ? ReadForm(req) : req.QueryString;

            // 登录入口：无需会话
            if (path == "/login" && post && _sso is null)
            {
                string user = form["user"] ?? "";
                bool ok;
                // Verification holds _authGate, so only one OS login is checked at a time.
                lock (_authGate) ok = _osAuth.Verify(user, form["password"] ?? "");
                if (ok) SignIn(resp, user);
                else { _log("[WARN] Web：OS 登录失败（" + user + "）。"); Send(resp, 401, LoginPage("用户名或口令错误。"), "text/html"); }
                return;
            }
            if (path == "/sso/login" && _sso is not null)
            {
                // A null result answers 502 and records no state.
                var auth = await _sso.BuildAuthorizeUrlAsync().ConfigureAwait(false);
                if (auth is null) { Send(resp, 502, LoginPage("SSO 不可用（见日志）。"), "text/html"); return; }
                // The state is recorded before redirecting, so the callback can match it.
                lock (_ssoStates) _ssoStates.Add(auth.Value.State);
                Redirect(resp, auth.Value.Url);
                return;
            }
            if (path == SsoCallbackPath && _sso is not null)
            {
                bool known;
                // Remove both checks and consumes the state, so a repeated callback with the same
                // state is refused. The code is exchanged only for a known state and a non-empty
                // code.
                lock (_ssoStates) known = _ssoStates.Remove(form["state"] ?? "");
                string code = form["code"] ?? "";
                string? user = known && code.Length > 0 ? await _sso.ExchangeCodeAsync(code).ConfigureAwait(false) : null;
                if (user is not null) SignIn(resp, user);
                else { _log("[WARN] Web SSO：登录被拒（state 不符或换取失败）。"); Send(resp, 401, LoginPage("SSO 登录被拒。"), "text/html"); }
                return;
            }

            // 其余一律先验会话：未登录时首页给登录页，其它请求拒绝
            string token = req.Cookies[CookieName]?.Value ?? "";
            // An empty or unknown token fails here. A GET of / then gets the login page with 200
            // so a browser lands on it, while every other path gets 401.
            if (!_sessions.TryGet(token, out var who, out var role))
            {
                if (path == "/" && !post) Send(resp, 200, LoginPage(null), "text/html");
                else Send(resp, 401, "未登录。");
                return;
            }
            // Any role other than RoleAdmin is read-only: it may view / and /log and log out.
            bool admin = role == WebUserStore.RoleAdmin;
            switch (path)
            {
                case "/" when !post:
                    Send(resp, 200, Page(who, admin), "text/html");
                    return;
                case "/log" when !post:
                {
                    // A missing or unparsable after gives 0. The reply holds at most 300 lines
                    // plus a cursor, which the page script stores for its next poll.
                    long.TryParse(form["after"], NumberStyles.Integer, CultureInfo.InvariantCulture, out long after);
                    var lines = _ring.After(after, 300, out var cursor);
                    Send(resp, 200, JsonSerializer.Serialize(new { cursor, lines }), "application/json");
                    return;
                }
                case "/logout" when post:
                    _sessions.Revoke(token);
                    // Max-Age=0 tells the browser to drop the cookie; the token is already revoked
                    // on the server by then.
                    resp.Headers.Add("Set-Cookie", CookieName + "=; Path=/; Max-Age=0");
                    Redirect(resp, "/");
                    return;
                // Both paths share the admin check and the _execGate lock. ok stays true for
                // commands, so /cmd always answers 200, while a rejected config set answers 400.
                case "/config" when post:
                case "/cmd" when post:
                {
                    if (!admin) { Send(resp, 403, "仅管理员可修改。"); return; }
                    string text;
                    bool ok = true;
                    lock (_execGate)
                    {
                        if (path == "/config")
                        {
                            string key = form["key"] ?? "";
                            _log("[INFO] Web：" + who + " config set " + key);
                            ok = _console.TryConfigSet(key, form["value"], out text);
                            deferredRestart = ok;
                        }
                        else
                        {
                            _log("<console@web:" + who + "> " + form["line"]);
                            // The flag is set only around Execute and cleared in finally. A port
                            // change made inside the command therefore keeps the old listener,
                            // which carries this very response, until the finally block below
                            // closes it.
                            t_inCommand = true;
                            try { text = _console.Execute(form["line"]); }
                            finally { t_inCommand = false; }
                        }
                    }
                    Send(resp, ok ? 200 : 400, text);
                    return;
                }
                default:
                    Send(resp, 404, "无此页面。");
                    return;
            }
        }
        catch (Exception ex) { _log("[WARN] Web：请求处理异常 " + ex.Message); }
        finally
        {
            try { resp.Close(); } catch { }
            // Exchange takes the retired listener at most once, so when several requests finish
            // together only one of them closes it.
            Interlocked.Exchange(ref _retired, null)?.Close();
            // 响应发出后再切换端口：WebPort 改动不切断提出它的请求
            if (deferredRestart) _console.ConsumeDeferredRestart();
        }
    }

    private void SignIn(HttpListenerResponse resp, string user)
    {
        // RegisterOnLogin returns the role and whether the user is new. The session lasts
        // WebSessionMinutes.
        var (role, first) = _users.RegisterOnLogin(user);
        string token = _sessions.Issue(user, role, _opt.WebSessionMinutes);
        // HttpOnly hides the token from page scripts, and SameSite=Lax withholds it from
        // cross-site POSTs.
        resp.Headers.Add("Set-Cookie", CookieName + "=" + token + "; Path=/; HttpOnly; SameSite=Lax");
        _log("[INFO] Web：" + user + " 登录（" + role + (first ? "，首次登录" : "") + "）。");
        Redirect(resp, "/");
    }

    private static NameValueCollection ReadForm(HttpListenerRequest req)
    {
        using var rd = new StreamReader(req.InputStream, Encoding.UTF8);
        return System.Web.HttpUtility.ParseQueryString(rd.ReadToEnd());
    }

    private static void Redirect(HttpListenerResponse resp, string url)
    {
        // A 303 makes the browser follow with a GET, so reloading after a form POST does not
        // resend it.
        resp.StatusCode = 303;
        resp.RedirectLocation = url;
    }

    private static void Send(HttpListenerResponse resp, int status, string body, string type = "text/plain")
    {
        // ContentLength64 takes the UTF-8 byte count, which exceeds the character count for
        // Chinese text.
        var bytes = Encoding.UTF8.GetBytes(body);
        resp.StatusCode = status;
        resp.ContentType = type + "; charset=utf-8";
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes);
    }

    /// <summary>
    /// User, config, tag and log values all pass through H before entering HTML, and null becomes
    /// an empty string.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    private string LoginPage(string? message)
    {
        var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + H(_opt.ApplicationName) + " 登录</title></head><body>");
        sb.Append("<h1>").Append(H(_opt.ApplicationName)).Append(" Web 管理台</h1>");
        if (message is not null) sb.Append("<p><b>").Append(H(message)).Append("</b></p>");
        if (_sso is not null) sb.Append("<p><a href=\"/sso/login\">SSO 登录</a></p>");
        else sb.Append("<form method=\"post\" action=\"/login\">用户 <input name=\"user\"> 口令 <input name=\"password\" type=\"password\"> <button>登录（OS 账号）</button></form>");
        return sb.Append("</body></html>").ToString();
    }

    private string Page(string user, bool admin)
    {
        var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + H(_opt.ApplicationName) + "</title></head><body>");
        sb.Append("<p>").Append(H(user)).Append("（").Append(admin ? "admin" : "user").Append("）<form method=\"post\" action=\"/logout\" style=\"display:inline\"><button>退出登录</button></form></p>");

        sb.Append("<h2>状态</h2><pre>");
        // The status block shows the same info and stats lines as the terminal dashboard.
        foreach (var line in _console.InfoPanelLines().Concat(_console.StatsPanelLines())) sb.Append(H(line)).Append('\n');
        sb.Append("</pre>");

        sb.Append("<h2>UA 客户端</h2><table border=\"1\"><tr><th>远端</th><th>会话</th><th>激活</th><th>订阅</th><th>监控项</th><th>最后活动</th></tr>");
        foreach (var c in _console.GetClients())
            sb.Append("<tr><td>").Append(H(c.Remote)).Append("</td><td>").Append(H(c.SessionId)).Append("</td><td>").Append(c.Activated ? "是" : "否")
              .Append("</td><td>").Append(c.Subscriptions).Append("</td><td>").Append(c.MonitoredItems).Append("</td><td>")
              .Append(c.LastActivityUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "-").Append("</td></tr>");
        sb.Append("</table>");

        sb.Append("<h2>位号</h2><table border=\"1\"><tr><th>位号</th><th>类型</th><th>可写</th><th>模拟</th><th>值</th><th>质量</th><th>时间</th></tr>");
        // Quality prints as four hex digits, so 0 shows as 0x0000. Tag times print with a literal
        // Z, while client activity above is converted to local time.
        foreach (var t in _console.TagRows())
            sb.Append("<tr><td>").Append(H(t.Id)).Append("</td><td>").Append(H(t.Type)).Append("</td><td>").Append(t.Writable ? "是" : "否")
              .Append("</td><td>").Append(t.Sim ? "是" : "").Append("</td><td>").Append(H(t.Value)).Append("</td><td>0x").Append(t.Quality.ToString("X4", CultureInfo.InvariantCulture))
              .Append("</td><td>").Append(t.Ts?.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) ?? "-").Append("</td></tr>");
        sb.Append("</table>");

        sb.Append("<h2>配置</h2><table border=\"1\"><tr><th>键</th><th>值</th><th>说明</th></tr>");
        foreach (var r in _console.ConfigRows())
        {
            sb.Append("<tr><td>").Append(H(r.Key)).Append("</td><td>");
            // Only admins get an input, and only on editable rows. It submits through the page's
            // post helper, which writes the reply into cfgout; everyone else sees plain text.
            if (admin && r.Editable)
                sb.Append("<form onsubmit=\"return post('/config',{key:'").Append(H(r.Key)).Append("',value:this.v.value},'cfgout')\"><input name=\"v\" value=\"")
                  .Append(H(r.Value)).Append("\"><button>设置</button></form>");
            else sb.Append(H(r.Value));
            sb.Append("</td><td>").Append(H(r.Desc)).Append("</td></tr>");
        }
        sb.Append("</table><pre id=\"cfgout\"></pre>");

        if (admin)
        {
            // Only admins get the command form and the user table, and the server also checks the
            // role on /cmd.
            sb.Append("<h2>命令</h2><form onsubmit=\"return post('/cmd',{line:this.line.value},'cmdout')\"><input name=\"line\" size=\"60\" placeholder=\"help\"><button>执行</button></form><pre id=\"cmdout\"></pre>");
            sb.Append("<h2>用户</h2><table border=\"1\"><tr><th>用户</th><th>角色</th></tr>");
            foreach (var u in _users.Snapshot()) sb.Append("<tr><td>").Append(H(u.Key)).Append("</td><td>").Append(H(u.Value)).Append("</td></tr>");
            sb.Append("</table>");
        }

        // 日志：先取游标再取尾部（宁可重一行，不漏一行），之后按游标轮询 /log
        long cursor = _ring.Cursor;
        sb.Append("<h2>日志</h2><pre id=\"log\">");
        foreach (var line in _ring.Tail(200)) sb.Append(H(line)).Append('\n');
        // cur starts at that cursor, and the script polls /log every 2 s. A non-OK reply, such as
        // 401 after logout or expiry, skips that round and keeps the old cursor.
        sb.Append("</pre><script>let cur=").Append(cursor.ToString(CultureInfo.InvariantCulture)).Append(';')
          .Append("function post(u,d,o){fetch(u,{method:'POST',body:new URLSearchParams(d)}).then(r=>r.text()).then(t=>document.getElementById(o).textContent=t);return false;}")
          .Append("setInterval(()=>fetch('/log?after='+cur).then(r=>r.ok?r.json():null).then(j=>{if(!j)return;cur=j.cursor;const p=document.getElementById('log');for(const l of j.lines)p.textContent+=l+'\\n';}),2000);")
          .Append("</script></body></html>");
        return sb.ToString();
    }
}
