// Part of the backend stand-in: the salon appointments function (staff and guest bookings).
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The salon function: each location's appointment journal (bookings and specialists, in
/// salon.json under "{owner}/{location}"). A booking that overlaps a live booking (not cancelled,
/// no-show or completed) of the same specialist is refused with 409 slot_taken; a status moves only
/// along pending → confirmed → seated → completed (cancelled / no-show on the way). A caller with
/// the "doctor" role sees only the bookings of the specialist linked to them (doctorMode). A guest
/// books through the public route (pending; the owner's people get a "reservation:new" push). Every
/// booking change tells the owner's websockets "salon.changed".</summary>
public static class SalonRoutes
{
    private static readonly Dictionary<string, string[]> Moves = new()
    {
        ["pending"] = ["confirmed", "cancelled"],
        ["confirmed"] = ["seated", "no-show", "cancelled"],
        ["seated"] = ["completed"],
    };

    private static readonly string[] Ended = ["cancelled", "no-show", "completed"];

    public static void Map(WebApplication app, Store store, Func<string, Task> notify)
    {
        app.MapGet("/salon/{loc}", (string loc, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return Results.Ok(store.Update("salon", d =>
            {
                var journal = (JsonObject)Journal(d, (string)caller["owner"]!, loc).DeepClone();
                var doctor = (string?)caller["role"] == "doctor";
                if (doctor)
                {
                    var mine = ((JsonArray)journal["specialists"]!).Where(s => (string?)s!["sub"] == (string?)caller["sub"]).Select(s => (string?)s!["id"]).ToHashSet();
                    journal["reservations"] = new JsonArray([.. ((JsonArray)journal["reservations"]!).Where(x => mine.Contains((string?)x!["resourceId"])).Select(x => x!.DeepClone())]);
                }
                journal["doctorMode"] = doctor;
                return journal;
            }));
        });

        app.MapPost("/salon/{loc}/reservations", async (string loc, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var result = Book(store, (string)caller["owner"]!, loc, body, "confirmed", (string?)caller["sub"]);
            if (result.Booking is not null) await notify((string)caller["owner"]!);
            return result.Result;
        });

        app.MapPost("/public/salon/{owner}/{loc}/reservations", async (string owner, string loc, JsonObject body) =>
        {
            if (HallRoutes.Folder(store, owner, loc) is null) return Results.NotFound(new { error = "no_location" });
            var (booking, result) = Book(store, owner, loc, body, "pending", null);
            if (booking is null) return result;
            PushRoutes.Queue(store, owner, null, new JsonObject
            {
                ["type"] = "reservation:new", ["reservationId"] = (string?)booking["id"], ["locationId"] = loc, ["body"] = (string?)booking["name"],
            }, null, null, "reservation:" + (string?)booking["id"], true);
            await notify(owner);
            return result;
        });

        app.MapPatch("/salon/{loc}/reservations/{id}", async (string loc, string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var status = (string?)body["status"];
            var changed = false;
            var result = store.Update("salon", d =>
            {
                if (Find(Journal(d, (string)caller["owner"]!, loc), "reservations", id) is not { } booking) return Results.NotFound(new { error = "not_found" });
                if (status is null || !Moves.TryGetValue((string?)booking["status"] ?? "", out var next) || !next.Contains(status))
                    return Results.Conflict(new { error = "invalid_transition" });
                booking["status"] = status;
                changed = true;
                return Results.Ok(booking.DeepClone());
            });
            if (changed) await notify((string)caller["owner"]!);
            return result;
        });

        app.MapPost("/salon/{loc}/specialists", (string loc, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if (((string?)body["name"])?.Trim() is not { Length: > 0 } name) return Results.BadRequest(new { error = "name_required" });
            var s = new JsonObject { ["id"] = Guid.NewGuid().ToString("N")[..10], ["name"] = name, ["active"] = true, ["sub"] = (string?)body["sub"] };
            return Results.Ok(store.Update("salon", d => { ((JsonArray)Journal(d, (string)caller["owner"]!, loc)["specialists"]!).Add(s); return s.DeepClone(); }));
        });

        app.MapPatch("/salon/{loc}/specialists/{id}", (string loc, string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return store.Update("salon", d =>
            {
                if (Find(Journal(d, (string)caller["owner"]!, loc), "specialists", id) is not { } s) return Results.NotFound(new { error = "not_found" });
                if (((string?)body["name"])?.Trim() is { Length: > 0 } name) s["name"] = name;
                if (body["active"] is JsonValue active) s["active"] = (bool)active;
                return Results.Ok(s.DeepClone());
            });
        });

        app.MapDelete("/salon/{loc}/specialists/{id}", (string loc, string id, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return store.Update("salon", d =>
            {
                var journal = Journal(d, (string)caller["owner"]!, loc);
                return Find(journal, "specialists", id) is { } s && ((JsonArray)journal["specialists"]!).Remove(s)
                    ? Results.NoContent() : Results.NotFound(new { error = "not_found" });
            });
        });
    }

    /// <summary>Adds a booking to the journal unless it overlaps a live booking of its specialist.</summary>
    private static (JsonObject? Booking, IResult Result) Book(Store store, string owner, string loc, JsonObject body, string status, string? createdBy)
    {
        var minutes = (int?)body["durationMinutes"] ?? 0;
        if (((string?)body["name"])?.Trim() is not { Length: > 0 } || minutes is < 5 or > 720
            || !DateTimeOffset.TryParse((string?)body["start"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
            return (null, Results.BadRequest(new { error = "invalid_input" }));
        var resource = (string?)body["resourceId"];
        return store.Update("salon", d =>
        {
            var journal = Journal(d, owner, loc);
            var list = (JsonArray)journal["reservations"]!;
            if (resource is not null && ((JsonArray)journal["specialists"]!).All(s => (string?)s!["id"] != resource))
                return (null, Results.BadRequest(new { error = "unknown_specialist" }));
            var end = start.AddMinutes(minutes);
            var taken = resource is not null && list.OfType<JsonObject>().Any(x =>
                (string?)x["resourceId"] == resource && !Ended.Contains((string?)x["status"])
                && DateTimeOffset.Parse((string)x["start"]!, CultureInfo.InvariantCulture) is var s
                && s < end && start < s.AddMinutes((int)x["durationMinutes"]!));
            if (taken) return (null, Results.Conflict(new { error = "slot_taken" }));
            var booking = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N")[..12], ["start"] = start.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["durationMinutes"] = minutes, ["name"] = ((string)body["name"]!).Trim(), ["status"] = status,
                ["phone"] = (string?)body["phone"], ["comment"] = (string?)body["comment"], ["resourceId"] = resource,
                ["serviceItemId"] = (string?)body["serviceItemId"], ["createdBy"] = createdBy,
            };
            list.Add(booking);
            return ((JsonObject?)booking, Results.Ok(booking.DeepClone()));
        });
    }

    private static JsonObject Journal(JsonObject doc, string owner, string loc)
    {
        var key = owner + "/" + loc;
        if (doc[key] is not JsonObject journal)
            doc[key] = journal = new JsonObject { ["reservations"] = new JsonArray(), ["specialists"] = new JsonArray() };
        return journal;
    }

    private static JsonObject? Find(JsonObject journal, string list, string id) =>
        ((JsonArray)journal[list]!).OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == id);
}
