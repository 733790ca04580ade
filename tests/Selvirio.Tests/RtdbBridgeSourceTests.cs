/*
 * The host's RtdbHttpSource (Selvirio.Rtdb.Ua.Host) against the RTDB bridge stand-in (stubs/RtdbBridge) running
 * in-process on a free loopback port over a temp RtdbDatabase: the tag list, a read, a write then
 * read back, a history range, a history update, and a request refused for a wrong key. The
 * fixture seeds three series over HTTP the way a user puts tags in; each test owns its series.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Selvirio.Rtdb.Ua;
using Selvirio.Rtdb.Ua.Host;
using Selvirio.Stubs.RtdbBridge;

namespace Selvirio.Tests;

/// <summary>
/// One bridge serves the whole test class. IAsyncLifetime lets xUnit await the start and the
/// seeding before the first test, and the stop and folder removal after the last.
/// </summary>
public sealed class RtdbBridgeFixture : IAsyncLifetime
{
    /// <summary>
    /// Passed to the bridge at build time and sent as the X-Selvirio-Key header; sources use it
    /// unless a test passes another key.
    /// </summary>
    public const string Key = "bridge-key";
    /// <summary>
    /// One second in microseconds, the unit of every timeUs here.
    /// </summary>
    private const long Sec = 1_000_000L;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "selvirio-bridge-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    public string BaseAddress { get; private set; } = "";

    /// <summary>Seed points are 30 s, 20 s and 10 s before start, in µs since the epoch.</summary>
    public long[] SeedUs { get; } = new long[3];

    public async Task InitializeAsync()
    {
        int port = HostRig.FreePort();
        // Command-line style arguments set the RtdbBridge section's port, data folder and key, so
        // no configuration file is needed.
        _app = RtdbBridgeServer.Build([$"--RtdbBridge:Port={port}", $"--RtdbBridge:DataRoot={_root}", $"--RtdbBridge:Key={Key}"]);
        await _app.StartAsync();
        BaseAddress = $"http://127.0.0.1:{port}";
        // Ticks are 100 ns, so dividing by 10 gives microseconds since the Unix epoch.
        long now = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10;
        // (3 - i) * 10 s back from now: i = 0 gives now - 30 s, i = 2 gives now - 10 s, so SeedUs
        // ascends.
        for (int i = 0; i < 3; i++) SeedUs[i] = now - (3 - i) * 10 * Sec;
        var points = new List<object>();
        for (int i = 0; i < 3; i++)
        {
            // temp gets 20.5, 21.5, 22.5; count gets the integers 0, 1, 2; hist gets 0.25, 1.75,
            // 3.25; all with status 192.
            points.Add(new { device = "plant", measurement = "temp", timeUs = SeedUs[i], status = 192, value = 20.5 + i });
            points.Add(new { device = "plant", measurement = "count", timeUs = SeedUs[i], status = 192, value = i });
            points.Add(new { device = "plant", measurement = "hist", timeUs = SeedUs[i], status = 192, value = 1.5 * i + 0.25 });
        }
        // EnsureSuccessStatusCode makes a refused seed fail the fixture, and with it every test in
        // the class.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-Selvirio-Key", Key);
        (await http.PostAsJsonAsync(BaseAddress + "/v1/write", new { sync = true, points })).EnsureSuccessStatusCode();
    }

    public async Task DisposeAsync()
    {
        // The app is stopped and disposed before its data folder is deleted.
        if (_app is not null) { await _app.StopAsync(); await _app.DisposeAsync(); }
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }
}

public sealed class RtdbBridgeSourceTests(RtdbBridgeFixture bridge) : IClassFixture<RtdbBridgeFixture>
{
    /// <summary>
    /// Each test builds and disposes its own source over the shared bridge; the key parameter lets
    /// the wrong-key test reuse this helper.
    /// </summary>
    private RtdbHttpSource Source(string key = RtdbBridgeFixture.Key) => new(bridge.BaseAddress, key, refreshSeconds: 0);

    [Fact]
    public void TagListPublishesBridgeTagsTypedFromTheirValues()
    {
        using var src = Source();
        // Sorting by measurement puts count at index 0 and temp at index 2.
        var plant = src.ListTags().Where(t => t.Device == "plant").OrderBy(t => t.Measurement).ToList();
        Assert.Equal(new[] { "count", "hist", "temp" }, plant.Select(t => t.Measurement));
        // count was seeded with integers and reads as Int64; temp was seeded with doubles and
        // reads as Double.
        Assert.Equal("Int64", plant[0].DataType);
        Assert.Equal("Double", plant[2].DataType);
        Assert.All(plant, t => Assert.True(t.Writable));
    }

    [Fact]
    public void ReadGivesCurrentValueAndUnknownTagIsNull()
    {
        using var src = Source();
        var v = src.ReadTag("plant", "temp");
        Assert.NotNull(v);
        // 22.5 is the third seed, 20.5 + 2, at SeedUs[2]; microseconds times 10 give the ticks
        // added to the epoch.
        Assert.Equal(22.5, v.Value);
        Assert.Equal(192, v.Quality);
        Assert.Equal(DateTime.UnixEpoch.AddTicks(bridge.SeedUs[2] * 10), v.SourceUtc);
        // An unknown measurement reads as null. A wrong key behaves differently: it reads as a
        // value whose Value is null and whose quality is 0.
        Assert.Null(src.ReadTag("plant", "nope"));
    }

    [Fact]
    public void WriteIsReadBackAndAValueOfAnotherTypeIsRefused()
    {
        using var src = Source();
        Assert.True(src.TryWrite("plant", "count", 42L, out var msg), msg);
        var v = src.ReadTag("plant", "count");
        Assert.Equal(42L, v!.Value);
        Assert.Equal(192, v.Quality);
        // The written point carries a time later than the newest seed, so it is now the current
        // value.
        Assert.True(v.SourceUtc > DateTime.UnixEpoch.AddTicks(bridge.SeedUs[2] * 10));

        // The failure message begins with the HTTP status name: BadRequest for a string sent to an
        // Int64 series, NotFound for an unknown tag.
        Assert.False(src.TryWrite("plant", "count", "forty", out msg));
        Assert.StartsWith("BadRequest", msg);
        Assert.False(src.TryWrite("plant", "nope", 1L, out msg));
        Assert.StartsWith("NotFound", msg);
    }

    [Fact]
    public void HistoryRangeReturnsPointsInWindowAndHonoursMaxValues()
    {
        using var src = Source();
        // Both ends are inclusive: the window from SeedUs[0] to SeedUs[2] holds all three seeds,
        // and maxValues 0 sets no cap.
        var all = src.ReadRaw("plant", "temp", bridge.SeedUs[0], bridge.SeedUs[2], 0);
        Assert.Equal(new object[] { 20.5, 21.5, 22.5 }, all.Select(p => p.Value));
        Assert.Equal(DateTime.UnixEpoch.AddTicks(bridge.SeedUs[1] * 10), all[1].SourceUtc);
        // The window from SeedUs[1] to SeedUs[2] holds 21.5 and 22.5; maxValues 1 keeps only the
        // earlier one.
        Assert.Equal(new object[] { 21.5 }, src.ReadRaw("plant", "temp", bridge.SeedUs[1], bridge.SeedUs[2], 1).Select(p => p.Value));
    }

    [Fact]
    public void HistoryUpdateIsStoredAndAMismatchedValueIsInvalid()
    {
        using var src = Source();
        // 5_000_000 µs puts t 5 s after the last seed, so both updated points fall after every
        // seed.
        var t = DateTime.UnixEpoch.AddTicks((bridge.SeedUs[2] + 5_000_000) * 10);
        // 8L is stored as the Double series' own type; the wire gives 8, which the source reads as long.
        Assert.Null(src.UpdateHistory("plant", "hist", [new UaTagValue(7.25, 192, t), new UaTagValue(8L, 192, t.AddSeconds(1))]));
        // Starting 1 µs after the last seed leaves that seed out, so only the two updated points
        // come back, in time order.
        var after = src.ReadRaw("plant", "hist", bridge.SeedUs[2] + 1, bridge.SeedUs[2] + 60_000_000, 0);
        Assert.Equal(new object[] { 7.25, 8L }, after.Select(p => p.Value));
        Assert.Equal(t, after[0].SourceUtc);

        // A string for a Double series makes the whole update return BadHistoryOperationInvalid.
        Assert.Equal(UaStatus.BadHistoryOperationInvalid,
            src.UpdateHistory("plant", "hist", [new UaTagValue("x", 192, t.AddSeconds(2))]));
    }

    [Fact]
    public void WrongKeyIsRefusedOnEveryCall()
    {
        using var src = Source("wrong-key");
        // Each call fails in its own way under a wrong key. The list lacks the plant tags, the
        // read gives a null value with quality 0, the write message starts with Unauthorized, the
        // raw read is empty and the history update is invalid.
        Assert.DoesNotContain(src.ListTags(), t => t.Device == "plant");
        var v = src.ReadTag("plant", "temp");
        Assert.Null(v!.Value);
        Assert.Equal(0, v.Quality);
        Assert.False(src.TryWrite("plant", "count", 1L, out var msg));
        Assert.StartsWith("Unauthorized", msg);
        Assert.Empty(src.ReadRaw("plant", "temp", bridge.SeedUs[0], bridge.SeedUs[2], 0));
        Assert.Equal(UaStatus.BadHistoryOperationInvalid,
            src.UpdateHistory("plant", "hist", [new UaTagValue(1.0, 192, DateTime.UtcNow)]));
    }
}
