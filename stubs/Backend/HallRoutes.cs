// Part of the backend stand-in: the guest side of a location's hall as its booking pages call it
// (table bookings and class seats, no sign-in), writing the hall documents the app reads.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>A guest books a table (pending; 409 table_conflict when the table asked for is held by a
/// live booking at that time) or cancels a live booking, and asks for a seat of a class session (a
/// hold while the session has room for the party, else the waitlist). The documents are the owner's
/// hall documents in the data bucket (users/{owner}/hall/{folder}/reservations.json and classes.json,
/// entries by id; the folder is the location's s3Prefix, else its id in capitals), rewritten only
/// over the version read. Each change queues a push event for the owner's people.</summary>
public static class HallRoutes
{
    private static readonly string[] Live = ["pending", "confirmed", "seated"];
    private static readonly string[] HoldPlace = ["Confirmed", "Hold", "Seated", "Completed"];

    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/public/hall/{owner}/{loc}/reservations", (string owner, string loc, JsonObject body) =>
        {
            var minutes = (int?)body["durationMinutes"] ?? 120;
            var party = (int?)body["partySize"] ?? 2;
            if (((string?)body["name"])?.Trim() is not { Length: > 0 } name || minutes is < 15 or > 720 || party is < 1 or > 100
                || !DateTimeOffset.TryParse((string?)body["start"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var start))
                return Results.BadRequest(new { error = "invalid_input" });
            if (Folder(store, owner, loc) is not { } folder) return Results.NotFound(new { error = "no_location" });
            var table = (string?)body["codeId"];
            var id = Guid.NewGuid().ToString("N")[..12];
            var booking = new JsonObject
            {
                ["id"] = id, ["status"] = "pending", ["name"] = name, ["partySize"] = party, ["source"] = "guest",
                ["comment"] = (string?)body["comment"], ["phone"] = (string?)body["phone"] ?? "", ["codeId"] = table, ["locationId"] = loc,
                ["start"] = start.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), ["durationMinutes"] = minutes,
            };
            var booked = Change(store, owner, folder, "reservations.json", doc =>
            {
                var all = Entries(doc, "reservations");
                if (table is not null && all.Select(p => p.Value).OfType<JsonObject>().Any(x => (string?)x["codeId"] == table
                        && Live.Contains((string?)x["status"]) && DateTimeOffset.Parse((string)x["start"]!, CultureInfo.InvariantCulture) is var s
                        && s < start.AddMinutes(minutes) && start < s.AddMinutes((int?)x["durationMinutes"] ?? 120)))
                    return false;
                all[id] = booking.DeepClone();
                return true;
            });
            if (!booked) return Results.Conflict(new { error = "table_conflict" });
            Push(store, owner, new JsonObject { ["type"] = "reservation:new", ["reservationId"] = id, ["locationId"] = loc, ["body"] = name }, "reservation:" + id);
            return Results.Ok(booking);
        });

        app.MapPost("/public/hall/{owner}/{loc}/reservations/{id}/cancel", (string owner, string loc, string id) =>
        {
            if (Folder(store, owner, loc) is not { } folder) return Results.NotFound(new { error = "no_location" });
            var cancelled = Change(store, owner, folder, "reservations.json", doc =>
            {
                if (Entries(doc, "reservations")[id] is not JsonObject b || !Live.Contains((string?)b["status"])) return false;
                b["status"] = "cancelled";
                return true;
            });
            if (!cancelled) return Results.NotFound(new { error = "not_found" });
            Push(store, owner, new JsonObject { ["type"] = "reservation:cancelled", ["reservationId"] = id, ["locationId"] = loc }, "reservation:" + id);
            return Results.NoContent();
        });

        app.MapPost("/public/classes/{owner}/{loc}/{sessionId}/seats", (string owner, string loc, string sessionId, JsonObject body) =>
        {
            var party = (int?)body["partySize"] ?? 1;
            if (((string?)body["name"])?.Trim() is not { Length: > 0 } name || party is < 1 or > 20)
                return Results.BadRequest(new { error = "invalid_input" });
            if (Folder(store, owner, loc) is not { } folder) return Results.NotFound(new { error = "no_location" });
            var seatId = Guid.NewGuid().ToString("N")[..12];
            JsonObject? seat = null;
            string? className = null;
            Change(store, owner, folder, "classes.json", doc =>
            {
                if (Entries(doc, "sessions")[sessionId] is not JsonObject session || (bool?)session["cancelled"] == true) return false;
                var seats = Entries(session, "seats").Select(p => p.Value).OfType<JsonObject>().ToList();
                var room = ((int?)session["capacity"] ?? 0) - seats.Where(x => HoldPlace.Contains((string?)x["state"])).Sum(x => (int?)x["partySize"] ?? 1) >= party;
                seat = new JsonObject
                {
                    ["id"] = seatId, ["name"] = name, ["phone"] = (string?)body["phone"], ["comment"] = (string?)body["comment"], ["partySize"] = party,
                    ["state"] = room ? "Hold" : "Waitlisted", ["wait"] = room ? 0 : seats.Count(x => (string?)x["state"] == "Waitlisted") + 1,
                };
                Entries(session, "seats")[seatId] = seat.DeepClone();
                className = (string?)session["name"];
                return true;
            });
            if (seat is null) return Results.NotFound(new { error = "no_session" });
            Push(store, owner, new JsonObject
            {
                ["type"] = "class_seat:new", ["sessionId"] = sessionId, ["seatId"] = seatId, ["locationId"] = loc, ["className"] = className, ["body"] = name,
            }, $"class-seat:{sessionId}:{seatId}");
            return Results.Ok(seat);
        });
    }

    /// <summary>The location's hall folder; null when the owner has no such location.</summary>
    public static string? Folder(Store store, string owner, string loc)
    {
        if (owner.Contains('/') || loc.Contains('/') || owner.Contains("..") || loc.Contains("..")) return null;
        var profile = store.Get(StorageRoutes.DataBucket(store), $"users/{owner}/locations/{loc}.json");
        if (profile is null) return null;
        var prefix = (string?)JsonNode.Parse(profile.Bytes)?["s3Prefix"] ?? loc.ToUpperInvariant();
        return prefix.Length > 0 ? prefix.Trim('/') : $"{owner}/{loc}";
    }

    /// <summary>Changes one hall document, written only over the version read; false when the change declines.</summary>
    private static bool Change(Store store, string owner, string folder, string name, Func<JsonObject, bool> change)
    {
        var (bucket, key) = (StorageRoutes.DataBucket(store), $"users/{owner}/hall/{folder}/{name}");
        while (true)
        {
            var current = store.Get(bucket, key);
            var doc = current is null ? new JsonObject() : JsonNode.Parse(current.Bytes) as JsonObject ?? [];
            if (!change(doc)) return false;
            if (store.Put(bucket, key, Encoding.UTF8.GetBytes(doc.ToJsonString()), "application/json", current?.ETag, current is null ? "*" : null) is not null)
                return true;
        }
    }

    private static JsonObject Entries(JsonObject doc, string name)
    {
        if (doc[name] is not JsonObject entries) doc[name] = entries = [];
        return entries;
    }

    private static void Push(Store store, string owner, JsonObject data, string collapseKey) =>
        PushRoutes.Queue(store, owner, null, data, null, null, collapseKey, true);
}
