/*
 * Host console jobs through UaConsole.Execute, over the objects as Program.Main joins them:
 * UaConsole over a started UaServer over RtdbHttpSource in Simulate mode (its bridge address is a
 * closed loopback port). HostRig builds that chain on free ports and a temp folder and is shared
 * by the control channel and web console tests.
 */
using System.Net;
using System.Net.Sockets;
using Selvirio.Rtdb.Ua;
using Selvirio.Rtdb.Ua.Host;

namespace Selvirio.Tests;

/// <summary>The host's objects joined as Program.Main joins them, on free ports and a temp folder.</summary>
internal sealed class HostRig : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("selvirio-host-").FullName;
    public readonly UaLogRing Ring = new(2000);
    public readonly UaHostOptions Opt;
    public readonly RtdbHttpSource Source;
    public readonly UaServer Server;
    public readonly UaConsole Console;
    public UaControlChannel? Channel;
    public WebAdmin? Web;

    // The host serves its socket and listeners from pool threads (one blocked in Accept per
    // channel); with several rigs at once in parallel tests the default pool starves them.
    static HostRig() => ThreadPool.SetMinThreads(64, 64);

    public HostRig()
    {
        Opt = new UaHostOptions
        {
            RtdbBaseAddress = "http://127.0.0.1:" + FreePort(), Port = FreePort(), Bind = "127.0.0.1", Hostname = "127.0.0.1",
            RefreshSeconds = 0, ControlSocket = Path.Combine(Dir, "ctl.sock"), WebPort = FreePort(), WebUsersFile = Path.Combine(Dir, "users.json"),
        };
        Source = new RtdbHttpSource(Opt.RtdbBaseAddress, Opt.RtdbKey!, Opt.RefreshSeconds, Log, Opt.Simulate);
        Server = new UaServer(Source, new UaServerOptions { Port = Opt.Port, Bind = Opt.Bind, Hostname = Opt.Hostname }, Log);
        Server.Start();
        Console = new UaConsole(Server, Source, Opt);
    }

    public void Log(string line) => Ring.Append(line);

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public UaControlChannel StartChannel()
    {
        Channel = new UaControlChannel(Opt.ControlSocketPath, Console, Ring, Log);
        Assert.True(Channel.TryStart(out var error), error);
        return Channel;
    }

    /// <summary>As Program.Main: start, then hand the probe and the reloader to the console.</summary>
    public WebAdmin StartWeb()
    {
        var web = new WebAdmin(Opt, Console, Ring, Log, null);
        Assert.True(web.TryStart(out var error), error);
        Console.WebPortProbe = WebAdmin.ProbePort;
        Console.WebReloader = port => web.ApplyNewPort(port);
        return Web = web;
    }

    public void Dispose()
    {
        Web?.Dispose();
        Channel?.Dispose();
        Server.Dispose();
        Source.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}

public sealed class HostConsoleTests : IDisposable
{
    private readonly HostRig _rig = new();

    public void Dispose() => _rig.Dispose();

    private string Run(string line) => _rig.Console.Execute(line);

    [Fact]
    public void Status_and_tags_list_the_server_and_the_simulated_catalog()
    {
        Assert.Contains("opc.tcp://127.0.0.1:" + _rig.Opt.Port, Run("status"));
        var tags = Run("tags sim.");
        Assert.Contains("sim.double  Double 可写 模拟", tags);
        Assert.Contains("sim.string  String 只读 模拟", tags);
        Assert.DoesNotContain("perf.", tags);
    }

    [Fact]
    public void Added_tag_is_set_shown_and_kept_in_history_then_removed()
    {
        // Simulate off stops the walk, so the written value stays as written.
        Run("config set Simulate off");
        Assert.StartsWith("已添加模拟位号：lab.t1", Run("tag add lab.t1 0 100"));
        Assert.Equal("写成功：lab.t1 = 42.5", Run("tag set lab.t1 42.5"));
        Assert.StartsWith("lab.t1 = 42.5  quality=0x00C0", Run("tag show lab.t1"));
        var history = Run("history lab.t1");
        Assert.StartsWith("lab.t1 最近 2 点（共 2）", history);
        Assert.EndsWith("42.5  q=0x00C0", history);
        Assert.Equal("已删除模拟位号：lab.t1", Run("tag remove lab.t1"));
        Assert.StartsWith("无匹配位号", Run("tags lab."));
    }

    [Fact]
    public void Read_only_wrong_type_and_built_in_tags_are_refused()
    {
        Assert.StartsWith("写失败：sim.string —— 模拟字符串位号只读", Run("tag set sim.string x"));
        Assert.StartsWith("写失败：sim.int32 —— 写入值与 Int32 类型不符", Run("tag set sim.int32 abc"));
        Assert.StartsWith("写失败：sim.byte —— 写入值与 Byte 类型不符", Run("tag set sim.byte 300"));
        Assert.StartsWith("内置位号不可删除", Run("tag remove sim.int32"));
        Assert.StartsWith("模拟位号已存在", Run("tag add sim.double"));
        Assert.Equal("tag add 的 min/max 须成对：tag add <位号> [min max]。", Run("tag add lab.t2 5"));
    }

    [Fact]
    public void Config_set_changes_the_running_options_and_refuses_bad_values_and_fixed_keys()
    {
        Assert.Equal("RefreshSeconds = 5s（定时器已重建）", Run("config set RefreshSeconds 5"));
        Assert.Equal(5, _rig.Opt.RefreshSeconds);
        Assert.Contains("UaHost.RefreshSeconds  = 5", Run("config show"));
        Assert.StartsWith("RefreshSeconds 须为 ≥0 整数", Run("config set RefreshSeconds -1"));
        Assert.StartsWith("该键不支持运行时修改（重启生效）：Port", Run("config set Port 1"));
        Assert.Equal(5, _rig.Opt.RefreshSeconds);
        // Without a web console the port is only kept for the next start.
        Assert.Equal("WebPort = 9999（重启生效）", Run("config set WebPort 9999"));
        Assert.Equal(9999, _rig.Opt.WebPort);
    }

    [Fact]
    public void Unknown_command_is_named_in_the_reply()
    {
        Assert.Equal("未知命令：frobnicate。输入 help 查看可用命令。", Run("frobnicate now"));
    }
}
