/*
 * Drives the host through its console, its control channel and a child dotnet process to check its
 * fault paths. These are: switching the bridge address at run time to a local HttpListener, LOG
 * replies with and without a cursor, a second channel refused on a held socket, trace output
 * reaching the log ring, and shutdown by "exit yes" or by SIGTERM. StartPipedHost launches the
 * built host with its options overridden through environment variables. It then polls the control
 * socket until the host answers, so both process tests start from a host that is already serving.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Selvirio.Rtdb.Ua;
using Selvirio.Rtdb.Ua.Host;

namespace Selvirio.Tests;

/// <summary>宿主与控制台：运行中改桥地址、exit / SIGTERM 停主机、LOG 尾部、控制通道 socket、trace 入日志环。</summary>
public class HostFaultTests
{
    [Fact]
    public void ConfigSetRtdbBaseAddress_AfterRequests_SwitchesTheBridge()
    {
        int port = HostRig.FreePort();
        // The listener answers every request, whatever its path, with the same one-tag JSON body,
        // so any call the source makes after the switch sees tag dev.flow.
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Nothing waits on this task; the loop blocks in GetContext per request and ends when the
        // listener stops listening.
        _ = Task.Run(() =>
        {
            while (http.IsListening)
            {
                var ctx = http.GetContext();
                // Quality 192 and timeUs 0; the itemId "dev.flow" must come out as device "dev"
                // and measurement "flow", as the last assertion checks.
                var body = Encoding.UTF8.GetBytes("{\"tags\":[{\"itemId\":\"dev.flow\",\"value\":1.5,\"quality\":192,\"timeUs\":0}]}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
        // The source's first directory load has already sent a request (to a dead address).
        using var rig = new HostRig();

        var reply = rig.Console.Execute($"config set RtdbBaseAddress http://127.0.0.1:{port}");

        Assert.Contains("RtdbBaseAddress = ", reply);
        Assert.Equal($"http://127.0.0.1:{port}/", rig.Source.RtdbAddress);
        // The tag list holds dev.flow only if the directory was loaded again from the new address
        // after config set.
        Assert.Contains(rig.Source.ListTags(), t => t.Device == "dev" && t.Measurement == "flow");
    }

    [Fact]
    public void ControlChannel_LogWithoutCursorGivesNewestLines_AndFailedChannelKeepsLiveSocket()
    {
        // A ring of its own with ten known lines makes the LOG replies predictable; the channel
        // gets a logger that drops everything.
        var ring = new UaLogRing(100);
        for (int i = 1; i <= 10; i++) ring.Append("line " + i);
        using var rig = new HostRig();
        var path = rig.Opt.ControlSocketPath;
        using var live = new UaControlChannel(path, rig.Console, ring, _ => { });
        Assert.True(live.TryStart(out _));

        // Handle is called directly, without the socket. With no cursor, "LOG 3" gives the newest
        // three lines and a cursor of 10, the number of lines appended so far. "LOG 1 1" gives one
        // line after cursor 1 and moves the cursor to 2.
        var tail = live.Handle("LOG 3").ToList();
        Assert.Equal(new[] { "line 8", "line 9", "line 10", "@CURSOR 10" }, tail);
        Assert.Equal(new[] { "line 2", "@CURSOR 2" }, live.Handle("LOG 1 1"));

        // A second host finds the socket held (its probe allows 300 ms: warm the channel up first),
        // does not start its channel, and shuts down.
        Assert.NotNull(UaControlChannelClient.TryConnect(path, 5000));
        var second = new UaControlChannel(path, rig.Console, ring, _ => { });
        Assert.False(second.TryStart(out _));
        second.Dispose();
        // The refused start and its Dispose leave the live channel's socket file in place, and the
        // live channel still answers PING afterwards.
        Assert.True(File.Exists(path));
        Assert.Equal("PONG", UaControlChannelClient.TryConnect(path, 1000)!.Query("PING").Single());
    }

    /// <summary>
    /// libc's kill sends a POSIX signal to a process id and returns 0 on success, so this test only
    /// runs where libc exists.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    private static (Process Host, string Socket, int Port) StartPipedHost()
    {
        int port = HostRig.FreePort();
        // Eight hex characters from a new Guid keep socket names distinct between concurrent hosts
        // and runs.
        var socket = Path.Combine(Path.GetTempPath(), "selvirio-test-" + Guid.NewGuid().ToString("N")[..8] + ".sock");
        // The host runs from its own output folder (bin/<configuration>/net10.0), beside its packages.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // From tests/Selvirio.Tests/bin/Debug/net10.0, five Parent steps reach the folder above
        // tests. bin.Parent.Name and bin.Name then reuse Debug and net10.0 for the host's own
        // output folder.
        var dll = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "Selvirio.Rtdb.Ua.Host", "bin", bin.Parent.Name, bin.Name, "Selvirio.Rtdb.Ua.Host.dll");
        var psi = new ProcessStartInfo("dotnet", dll)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // Variables prefixed UaHost__ override the UaHost configuration section. The bridge port
        // is free with nothing listening, and the web console is switched off.
        psi.Environment["UaHost__Port"] = port.ToString();
        psi.Environment["UaHost__Bind"] = "127.0.0.1";
        psi.Environment["UaHost__RtdbBaseAddress"] = $"http://127.0.0.1:{HostRig.FreePort()}";
        psi.Environment["UaHost__ControlSocket"] = socket;
        psi.Environment["UaHost__WebEnabled"] = "false";
        var host = Process.Start(psi)!;
        // Both redirected streams are read and thrown away asynchronously, so the child never
        // stalls on a full pipe.
        host.OutputDataReceived += (_, _) => { };
        host.ErrorDataReceived += (_, _) => { };
        host.BeginOutputReadLine();
        host.BeginErrorReadLine();
        // Probes for up to 60 s, each with a 300 ms connect timeout and a 200 ms pause between
        // probes. The probe client is disposed, and callers open their own.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            using var c = UaControlChannelClient.TryConnect(socket, 300);
            if (c is not null) return (host, socket, port);
            Thread.Sleep(200);
        }
        host.Kill();
        throw new TimeoutException("host did not start");
    }

    [Fact]
    public void PipedHost_TraceReachesTheLogRing_AndExitThroughTheChannelStopsIt()
    {
        var (host, socket, port) = StartPipedHost();
        try
        {
            var client = UaControlChannelClient.TryConnect(socket, 1000)!;
            // Trace is switched on before the UA session handshake. "LOG 300 0" then reads up to
            // 300 lines from cursor 0 and must hold a [ua-dbg] line.
            client.Query("CMD trace on");
            using (var ua = new UaClient($"opc.tcp://127.0.0.1:{port}"))
            {
                ua.Connect(); ua.CreateSession(); ua.Activate();
            }
            Assert.Contains(client.Query("LOG 300 0"), l => l.Contains("[ua-dbg]"));

            client.Query("CMD exit yes");
            // The finally kills the child on any path where it did not exit, so no host outlives
            // the test.
            Assert.True(host.WaitForExit(10000), "host still running after exit through the control channel");
        }
        finally { if (!host.HasExited) host.Kill(); }
    }

    [Fact]
    public void PipedHost_StopsOnSigterm()
    {
        var (host, _, _) = StartPipedHost();
        try
        {
            // Signal 15 is SIGTERM. Standard input is still redirected and open, so the exit must
            // come from the signal, not from end of input.
            Assert.Equal(0, kill(host.Id, 15));
            Assert.True(host.WaitForExit(10000), "host still reading piped input after SIGTERM");
        }
        finally { if (!host.HasExited) host.Kill(); }
    }
}
