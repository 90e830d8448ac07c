// Part of the backend stand-in: the push service (installations and the fallback inbox).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The push service: installations registered per device for a person, and the fallback
/// inbox of events queued for an owner's people (each installation pulls from its own cursor).</summary>
public static class PushRoutes
{
    private const int KeptEvents = 1000;

    public static void Map(WebApplication app, Store store)
    {
        app.MapPut("/push/installations/{id}", (string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var who = body["identity"] as JsonObject;
            if ((string?)who?["owner"] != (string?)caller["owner"] || (string?)who?["sub"] != (string?)caller["sub"])
                return Results.StatusCode(403);
            var installation = (JsonObject)body.DeepClone();
            installation["owner"] = (string?)caller["owner"];
            installation["sub"] = (string?)caller["sub"];
            installation["registeredAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var lastSeq = (long?)store.Doc("push-events")["seq"] ?? 0;
            return store.Update("push-installations", d =>
            {
                // The same person keeps their cursor; a new device or person starts after the events queued so far.
                var old = d[id] as JsonObject;
                installation["cursor"] = old is not null && (string?)old["sub"] == (string?)caller["sub"] ? (long?)old["cursor"] ?? 0 : lastSeq;
                d[id] = installation;
                return Results.NoContent();
            });
        });

        app.MapDelete("/push/installations/{id}", (string id, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return store.Update("push-installations", d =>
                d[id] is not JsonObject i ? Results.NotFound()
                : (string?)i["sub"] != (string?)caller["sub"] ? Results.StatusCode(403)
                : d.Remove(id) ? Results.NoContent() : Results.NotFound());
        });

        app.MapPost("/push/inbox", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var id = (string?)body["installationId"] ?? "";
            var limit = Math.Clamp((int?)body["limit"] ?? 5, 1, 50);
            if (store.Doc("push-installations")[id] is not JsonObject installation) return Results.NotFound();
            if ((string?)installation["sub"] != (string?)caller["sub"]) return Results.StatusCode(403);
            var cursor = (long?)installation["cursor"] ?? 0;
            var due = (store.Doc("push-events")["events"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(e => (long?)e["seq"] > cursor && (string?)e["owner"] == (string?)installation["owner"]
                            && ((string?)e["sub"] is null || (string?)e["sub"] == (string?)installation["sub"]))
                .Take(limit).ToList();
            if (due.Count > 0)
                store.Update("push-installations", d =>
                {
                    if (d[id] is JsonObject i) i["cursor"] = (long?)due[^1]["seq"];
                    return 0;
                });
            var events = new JsonArray();
            foreach (var e in due)
                events.Add(new JsonObject
                {
                    ["id"] = e["id"]?.DeepClone(), ["data"] = e["data"]?.DeepClone(), ["title"] = e["title"]?.DeepClone(),
                    ["body"] = e["body"]?.DeepClone(), ["collapseKey"] = e["collapseKey"]?.DeepClone(), ["high"] = e["high"]?.DeepClone(),
                });
            return Results.Ok(new JsonObject { ["events"] = events });
        });
    }

    /// <summary>Queues an event for the owner's people (one person when <paramref name="sub"/> is given).</summary>
    public static void Queue(Store store, string owner, string? sub, JsonObject data, string? title, string? body,
        string? collapseKey, bool high) =>
        store.Update("push-events", d =>
        {
            var seq = ((long?)d["seq"] ?? 0) + 1;
            d["seq"] = seq;
            var events = d["events"] as JsonArray ?? [];
            d["events"] = events;
            events.Add(new JsonObject
            {
                ["seq"] = seq, ["id"] = Guid.NewGuid().ToString("N"), ["owner"] = owner, ["sub"] = sub,
                ["data"] = data, ["title"] = title, ["body"] = body, ["collapseKey"] = collapseKey, ["high"] = high,
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            while (events.Count > KeptEvents) events.RemoveAt(0);
            return seq;
        });
}
