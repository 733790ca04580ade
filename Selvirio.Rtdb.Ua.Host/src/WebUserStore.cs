/*
 * Keeps each web user's role in memory and in a small JSON file of the form {"users":{name:role}},
 * which the constructor loads once. After the OS password check passes, RegisterOnLogin returns a
 * known user's role, or adds the user and rewrites the whole file. The first entry in an empty
 * table becomes admin and every later one becomes user. One lock guards the table, and readers get
 * either a single role or a copied snapshot.
 */
using System.Text;
using System.Text.Json;

namespace Selvirio.Rtdb.Ua.Host;

// Web 服务器用户表：user→role，落库小 JSON。OS 认证成功后 RegisterOnLogin：
// 用户表为空时首登即 admin，此后新用户默认 user。
public sealed class WebUserStore
{
    public const string RoleAdmin = "admin";
    public const string RoleUser = "user";

    private readonly string _path;
    private readonly Dictionary<string, string> _roles = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public WebUserStore(string path) { _path = path; Load(); }

    // 已存在则返回其角色（firstLogin=false）；不存在则首用户建 admin、之后建 user 并落库。
    public (string Role, bool FirstLogin) RegisterOnLogin(string user)
    {
        lock (_gate)
        {
            if (_roles.TryGetValue(user, out var r)) return (r, false);
            // A table left empty because the file was missing or unreadable also makes this user
            // admin.
            var role = _roles.Count == 0 ? RoleAdmin : RoleUser;
            _roles[user] = role;
            // Save swallows its errors, so the new role still holds in memory even if the file
            // cannot be written.
            Save();
            return (role, true);
        }
    }

    public string? RoleOf(string user)
    {
        lock (_gate) return _roles.TryGetValue(user, out var r) ? r : null;
    }

    public IReadOnlyDictionary<string, string> Snapshot()
    {
        lock (_gate) return new Dictionary<string, string>(_roles, StringComparer.Ordinal);
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(_path));
            if (doc.RootElement.TryGetProperty("users", out var users))
                foreach (var u in users.EnumerateObject())
                    _roles[u.Name] = u.Value.GetString() == RoleAdmin ? RoleAdmin : RoleUser;
        }
        catch { /* 表不存在/损坏视为空 */ }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(dir!);
            var sb = new StringBuilder("{\"users\":{");
            bool first = true;
            foreach (var kv in _roles)
            {
                if (!first) sb.Append(',');
                first = false;
                // Each name and role goes through JsonSerializer, so quotes and other special
                // characters come out escaped.
                sb.Append(JsonSerializer.Serialize(kv.Key)).Append(':').Append(JsonSerializer.Serialize(kv.Value));
            }
            sb.Append("}}");
            File.WriteAllText(_path, sb.ToString());
        }
        catch { /* 落库失败不阻断登录 */ }
    }
}
