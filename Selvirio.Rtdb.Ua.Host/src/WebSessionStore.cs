/*
 * Issues random session tokens to signed-in web users and maps each token in memory to its user,
 * role and an expiry time fixed at issue. TryGet returns a session only until it expires, and
 * Revoke drops it early. Every access to the table goes through one lock, and expired entries are
 * swept out only when a session is issued or the count is read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selvirio.Rtdb.Ua.Host;

// Web 服务器会话：会话令牌 + 内存会话表（固定 TTL，签发时确定过期时间）。用内存会话而非
// 无状态令牌，便于退出时吊销令牌。
public sealed class WebSessionStore
{
    private sealed record Session(string User, string Role, DateTime ExpiresUtc);
    private readonly Dictionary<string, Session> _map = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public string Issue(string user, string role, int minutes)
    {
        // 16 random bytes become a 32-character uppercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (_gate)
        {
            PruneExpired();
            // A lifetime of 0 or less is raised to 1, so a session always lasts at least one
            // minute.
            _map[token] = new Session(user, role, DateTime.UtcNow.AddMinutes(Math.Max(1, minutes)));
        }
        return token;
    }

    public bool TryGet(string token, out string user, out string role)
    {
        user = ""; role = "";
        if (string.IsNullOrEmpty(token)) return false;
        lock (_gate)
        {
            // Expired entries that have not been swept yet still fail here, because the expiry is
            // checked on every read.
            if (_map.TryGetValue(token, out var s) && s.ExpiresUtc > DateTime.UtcNow)
            {
                user = s.User; role = s.Role;
                return true;
            }
        }
        return false;
    }

    public void Revoke(string token)
    {
        if (string.IsNullOrEmpty(token)) return;
        lock (_gate) _map.Remove(token);
    }

    public int Count { get { lock (_gate) { PruneExpired(); return _map.Count; } } }

    // 调用方已持锁。
    private void PruneExpired()
    {
        List<string>? dead = null;
        foreach (var kv in _map)
            if (kv.Value.ExpiresUtc <= DateTime.UtcNow) (dead ??= new List<string>()).Add(kv.Key);
        if (dead != null) foreach (var k in dead) _map.Remove(k);
    }
}
