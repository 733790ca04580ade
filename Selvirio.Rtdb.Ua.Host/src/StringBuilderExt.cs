/*
 * Extension that returns a builder's text with one trailing newline removed.
 */
using System.Text;

namespace Selvirio.Rtdb.Ua.Host;

internal static class StringBuilderExt
{
    public static string ToStringEndTrimmed(this StringBuilder sb)
    {
        var s = sb.ToString();
        return s.EndsWith('\n') ? s[..^1] : s;
    }
}
