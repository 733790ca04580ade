/*
 * The host's control channel through UaControlChannelClient over its unix socket (temp path), as
 * the console (Selvirio.Rtdb.Ua.ConsoleApp) reaches it: PING, INFO, STATS, LOG with its cursor, and CMD.
 */
using Selvirio.Rtdb.Ua.Host;

namespace Selvirio.Tests;

public sealed class ControlChannelTests : IDisposable
{
    private readonly HostRig _rig = new();

    public void Dispose() => _rig.Dispose();

    [Fact]
    public void Client_reads_panels_log_by_cursor_and_runs_commands()
    {
        _rig.StartChannel();
        var client = UaControlChannelClient.TryConnect(_rig.Opt.ControlSocketPath, 2000);
        Assert.NotNull(client);   // PING answered PONG

        Assert.Equal(_rig.Console.InfoPanelLines()[1], client.Query("INFO")[1]);
        Assert.StartsWith("客户端连接 : 0", client.Query("STATS")[0]);

        _rig.Log("first");
        var log = client.Query("LOG");
        Assert.Equal("first", log[^2]);
        long cursor = long.Parse(log[^1]["@CURSOR ".Length..]);
        _rig.Log("second");
        Assert.Equal(new[] { "second", "@CURSOR " + (cursor + 1) }, client.Query("LOG 300 " + cursor));

        // A multi-line reply comes back line by line, and the command is logged.
        var tags = client.Query("CMD tags sim.");
        Assert.StartsWith("位号（13）", tags[0]);
        Assert.Equal(14, tags.Count);
        Assert.Equal("<console@channel> tags sim.", _rig.Ring.Tail(1)[0]);
        Assert.Equal(new[] { "ERR unknown request: NOPE" }, client.Query("NOPE"));
    }

    [Fact]
    public void Second_channel_on_a_live_socket_is_refused_and_a_stale_file_is_replaced()
    {
        _rig.StartChannel();
        var second = new UaControlChannel(_rig.Opt.ControlSocketPath, _rig.Console, _rig.Ring, _rig.Log);
        Assert.False(second.TryStart(out var error));
        Assert.Contains("已有服务器", error);

        var stale = Path.Combine(_rig.Dir, "stale.sock");
        File.WriteAllText(stale, "");
        using var fresh = new UaControlChannel(stale, _rig.Console, _rig.Ring, _rig.Log);
        Assert.True(fresh.TryStart(out error), error);
        Assert.NotNull(UaControlChannelClient.TryConnect(stale, 2000));
    }
}
