/*
 * Stands in for the RTDB HTTP bridge server (see Program.cs). Routes, as RtdbHttpSource calls
 * them, JSON in camelCase:
 *   GET  v1/tags                        → {"tags":[{itemId,value,quality,timeUs}]} from RtdbDatabase.Tags
 *   GET  tags/{device.measurement}      → one tag object, 404 for an unknown tag
 *   POST tags/{device.measurement}      ← {"value":"<text>"}: parsed for the series' type, written now with quality 192
 *   GET  v1/series/{id}/range?from&to   → {"points":[{timeUs,status,value}]} from RtdbDatabase.Range
 *   POST v1/write                       ← {"sync":bool,"points":[{device,measurement,timeUs,status,value}]}
 * With a key set, every request must carry it in X-Selvirio-Key or is refused with 401. Errors
 * answer {"code","message"}: unknown series 404, anything else the database refuses 400.
 */
using System.Globalization;
using System.Text.Json;
using Selvirio.Rtdb.Core;
using Selvirio.TsFile.Core;

namespace Selvirio.Stubs.RtdbBridge;

public static class RtdbBridgeServer
{
    private static readonly DateTime UnixEpochUtc = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Builds the bridge from args/environment; the database closes when the app stops.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration.GetSection("RtdbBridge");
        builder.WebHost.UseUrls($"http://127.0.0.1:{cfg.GetValue("Port", 8640)}");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var key = cfg["Key"] ?? "";
        var db = RtdbDatabase.Open(new RtdbConfig { DataRoot = cfg["DataRoot"] ?? "data" });
        app.Lifetime.ApplicationStopped.Register(db.Dispose);

        app.Use(async (ctx, next) =>
        {
            if (key.Length > 0 && ctx.Request.Headers["X-Selvirio-Key"] != key)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await ctx.Response.WriteAsJsonAsync(new { code = "unauthorized", message = "X-Selvirio-Key missing or wrong" });
                return;
            }
            await next(ctx);
        });

        app.MapGet("/v1/tags", () => Results.Ok(new { tags = db.Tags.List().Select(TagJson) }));

        app.MapGet("/tags/{id}", (string id) =>
        {
            var (device, measurement) = Split(id);
            var tag = db.Tags.Get(device, measurement);
            return tag is null ? NotFound(id) : Results.Ok(TagJson(tag));
        });

        app.MapPost("/tags/{id}", (string id, ValueBody body) => Guard(() =>
        {
            var (device, measurement) = Split(id);
            var tag = db.Tags.Get(device, measurement);
            if (tag is null) return NotFound(id);
            var value = ParseText(body.Value ?? "", tag.DataType);
            db.Write([new WritePoint(device, measurement, NowUs(), 192, value)], sync: true);
            return Results.NoContent();
        }));

        app.MapGet("/v1/series/{id}/range", (string id, long from, long to) => Guard(() =>
        {
            var (device, measurement) = Split(id);
            var r = db.Range(device, measurement, from, to);
            return Results.Ok(new { points = r.Points.Select(p => new { timeUs = p.TimeUs, status = p.Status, value = p.Value }) });
        }));

        app.MapPost("/v1/write", (WriteBody body) => Guard(() =>
        {
            // A new series takes its type from its first point; later points follow that type.
            var types = new Dictionary<(string, string), TsDataType>();
            var points = new List<WritePoint>();
            foreach (var p in body.Points ?? [])
            {
                var k = (p.Device, p.Measurement);
                if (!types.TryGetValue(k, out var type))
                    types[k] = type = db.Tags.Get(p.Device, p.Measurement)?.DataType ?? TypeOf(p.Value);
                points.Add(new WritePoint(p.Device, p.Measurement, p.TimeUs, p.Status, FromJson(p.Value, type)));
            }
            db.Write(points, body.Sync);
            return Results.NoContent();
        }));
        return app;
    }

    private static object TagJson(RtdbTag t) => new
    {
        itemId = t.Device + "." + t.Measurement, value = t.Value, quality = t.Quality, timeUs = t.TimeUs,
    };

    /// <summary>Splits at the first dot, as RtdbHttpSource joins device and measurement.</summary>
    private static (string Device, string Measurement) Split(string id)
    {
        int dot = id.IndexOf('.');
        return dot > 0 ? (id[..dot], id[(dot + 1)..]) : (id, "");
    }

    private static long NowUs() => (DateTime.UtcNow - UnixEpochUtc).Ticks / 10;

    private static IResult NotFound(string id) =>
        Results.NotFound(new { code = "unknown_series", message = "未知序列：" + id });

    /// <summary>Database refusals become {"code","message"}: unknown_series 404, others 400.</summary>
    private static IResult Guard(Func<IResult> work)
    {
        try { return work(); }
        catch (Exception ex) when (ex is RtdbException or TsFileException or FormatException
                                   or OverflowException or InvalidOperationException)
        {
            var code = ex switch { RtdbException r => r.Code, TsFileException t => t.Reason, _ => "type_mismatch" };
            return Results.Json(new { code, message = ex.Message },
                statusCode: code == "unknown_series" ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest);
        }
    }

    private static object ParseText(string s, TsDataType type) => type switch
    {
        TsDataType.Boolean => bool.Parse(s),
        TsDataType.Int32 => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture),
        TsDataType.Int64 => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture),
        TsDataType.Float => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture),
        TsDataType.Double => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture),
        _ => s,
    };

    /// <summary>Type of a new series from its first JSON value: integral numbers Int64, others Double.</summary>
    private static TsDataType TypeOf(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.TryGetInt64(out _) ? TsDataType.Int64 : TsDataType.Double,
        JsonValueKind.True or JsonValueKind.False => TsDataType.Boolean,
        JsonValueKind.String => TsDataType.Text,
        _ => throw new FormatException("不支持的值：" + v.GetRawText()),
    };

    /// <summary>JSON value converted to the series' own type; a kind that does not fit throws.</summary>
    private static object FromJson(JsonElement v, TsDataType type) => type switch
    {
        TsDataType.Boolean => v.GetBoolean(),
        TsDataType.Int32 => v.GetInt32(),
        TsDataType.Int64 => v.GetInt64(),
        TsDataType.Float => v.GetSingle(),
        TsDataType.Double => v.GetDouble(),
        _ => v.GetString() ?? "",
    };

    public sealed record ValueBody(string? Value);
    public sealed record WriteBody(bool Sync, List<WritePointBody>? Points);
    public sealed record WritePointBody(string Device, string Measurement, long TimeUs, ushort Status, JsonElement Value);
}
