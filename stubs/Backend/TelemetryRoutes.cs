// Part of the backend stand-in: the error-report collector.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>Error reports from the app, kept one file each under telemetry/.</summary>
public static class TelemetryRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/telemetry/errors", (JsonObject report) =>
        {
            var dir = Directory.CreateDirectory(Path.Combine(store.Dir, "telemetry")).FullName;
            var id = (string?)report["id"] ?? Guid.NewGuid().ToString("N");
            if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return Results.BadRequest();
            File.WriteAllText(Path.Combine(dir, id + ".json"), report.ToJsonString());
            return Results.Accepted();
        });
    }
}
