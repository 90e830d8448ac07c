using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The salon function: each location's appointment journal (bookings and specialists, in
/// salon.json under "{owner}/{location}"). A booking that overlaps a live booking (not cancelled,
/// no-show or completed) of the same specialist is refused with 409 slot_taken; a status moves only
/// along pending → confirmed → seated → completed (cancelled / no-show on the way). A caller with
/// the "doctor" role sees only the bookings of the specialist linked to them (doctorMode).</summary>
public static class SalonRoutes
{
    private static readonly Dictionary<string, string[]> Moves = new()
    {
        ["pending"] = ["confirmed", "cancelled"],
        ["confirmed"] = ["seated", "no-show", "cancelled"],
        ["seated"] = ["completed"],
    };

    private static readonly string[] Ended = ["cancelled", "no-show", "completed"];

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/salon/{loc}", (string loc, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return Results.Ok(store.Update("salon", d =>
            {
                var journal = (JsonObject)Journal(d, caller, loc).DeepClone();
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

        app.MapPost("/salon/{loc}/reservations", (string loc, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var minutes = (int?)body["durationMinutes"] ?? 0;
            if (((string?)body["name"])?.Trim() is not { Length: > 0 } || minutes is < 5 or > 720
                || !DateTimeOffset.TryParse((string?)body["start"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                return Results.BadRequest(new { error = "invalid_input" });
            var resource = (string?)body["resourceId"];
            return store.Update("salon", d =>
            {
                var journal = Journal(d, caller, loc);
                var list = (JsonArray)journal["reservations"]!;
                if (resource is not null && ((JsonArray)journal["specialists"]!).All(s => (string?)s!["id"] != resource))
                    return Results.BadRequest(new { error = "unknown_specialist" });
                var end = start.AddMinutes(minutes);
                var taken = resource is not null && list.OfType<JsonObject>().Any(x =>
                    (string?)x["resourceId"] == resource && !Ended.Contains((string?)x["status"])
                    && DateTimeOffset.Parse((string)x["start"]!, CultureInfo.InvariantCulture) is var s
                    && s < end && start < s.AddMinutes((int)x["durationMinutes"]!));
                if (taken) return Results.Conflict(new { error = "slot_taken" });
                var booking = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N")[..12], ["start"] = start.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    ["durationMinutes"] = minutes, ["name"] = ((string)body["name"]!).Trim(), ["status"] = "confirmed",
                    ["phone"] = (string?)body["phone"], ["comment"] = (string?)body["comment"], ["resourceId"] = resource,
                    ["serviceItemId"] = (string?)body["serviceItemId"], ["createdBy"] = (string?)caller["sub"],
                };
                list.Add(booking);
                return Results.Ok(booking.DeepClone());
            });
        });

        app.MapPatch("/salon/{loc}/reservations/{id}", (string loc, string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var status = (string?)body["status"];
            return store.Update("salon", d =>
            {
                if (Find(Journal(d, caller, loc), "reservations", id) is not { } booking) return Results.NotFound(new { error = "not_found" });
                if (status is null || !Moves.TryGetValue((string?)booking["status"] ?? "", out var next) || !next.Contains(status))
                    return Results.Conflict(new { error = "invalid_transition" });
                booking["status"] = status;
                return Results.Ok(booking.DeepClone());
            });
        });

        app.MapPost("/salon/{loc}/specialists", (string loc, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if (((string?)body["name"])?.Trim() is not { Length: > 0 } name) return Results.BadRequest(new { error = "name_required" });
            var s = new JsonObject { ["id"] = Guid.NewGuid().ToString("N")[..10], ["name"] = name, ["active"] = true, ["sub"] = (string?)body["sub"] };
            return Results.Ok(store.Update("salon", d => { ((JsonArray)Journal(d, caller, loc)["specialists"]!).Add(s); return s.DeepClone(); }));
        });

        app.MapPatch("/salon/{loc}/specialists/{id}", (string loc, string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return store.Update("salon", d =>
            {
                if (Find(Journal(d, caller, loc), "specialists", id) is not { } s) return Results.NotFound(new { error = "not_found" });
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
                var journal = Journal(d, caller, loc);
                return Find(journal, "specialists", id) is { } s && ((JsonArray)journal["specialists"]!).Remove(s)
                    ? Results.NoContent() : Results.NotFound(new { error = "not_found" });
            });
        });
    }

    private static JsonObject Journal(JsonObject doc, JsonObject caller, string loc)
    {
        var key = (string)caller["owner"]! + "/" + loc;
        if (doc[key] is not JsonObject journal)
            doc[key] = journal = new JsonObject { ["reservations"] = new JsonArray(), ["specialists"] = new JsonArray() };
        return journal;
    }

    private static JsonObject? Find(JsonObject journal, string list, string id) =>
        ((JsonArray)journal[list]!).OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == id);
}
