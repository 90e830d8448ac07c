// Part of the backend stand-in: the leads function.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The leads function: requests guests leave on a location's site (callbacks, forms,
/// pop-ups, messages), kept in leads.json under "{owner}/{location}". Staff take a request (one
/// holder at a time; taking a held one needs "force"), release it, and close it as done or
/// dismissed; only the holder releases or closes it (403 not_holder).</summary>
public static class LeadsRoutes
{
    private static readonly string[] Channels = ["callback", "form", "popup", "message"];

    public static void Map(WebApplication app, Store store)
    {
        // A guest's request from the site (no sign-in).
        app.MapPost("/public/leads/{owner}/{loc}", (string owner, string loc, JsonObject body) =>
        {
            var channel = (string?)body["channel"] ?? "form";
            if (!Channels.Contains(channel)) return Results.BadRequest(new { error = "invalid_channel" });
            var lead = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N")[..12], ["channel"] = channel, ["state"] = "new",
                ["name"] = (string?)body["name"], ["phone"] = (string?)body["phone"], ["email"] = (string?)body["email"],
                ["page"] = (string?)body["page"], ["message"] = (string?)body["message"], ["callbackAt"] = (string?)body["callbackAt"],
                ["createdAt"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            };
            store.Update("leads", d => { List(d, owner, loc).Add(lead); return 0; });
            return Results.Ok(lead.DeepClone());
        });

        app.MapGet("/leads/{loc}", (string loc, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return Results.Ok(store.Update("leads", d => new JsonObject
            {
                ["leads"] = new JsonArray([.. List(d, (string)caller["owner"]!, loc).OfType<JsonObject>().Select(l => (JsonNode)View(l, caller))]),
            }));
        });

        app.MapPost("/leads/{loc}/{id}/{op}", (string loc, string id, string op, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var sub = (string?)caller["sub"];
            return store.Update("leads", d =>
            {
                if (List(d, (string)caller["owner"]!, loc).OfType<JsonObject>().FirstOrDefault(l => (string?)l["id"] == id) is not { } lead)
                    return Results.NotFound(new { error = "not_found" });
                var holder = (string?)lead["holderSub"];
                var closed = (string?)lead["state"] is "done" or "dismissed";
                switch (op)
                {
                    case "claim":
                        if (closed) return Results.Conflict(new { error = "closed" });
                        if (holder is not null && holder != sub && (bool?)body["force"] != true)
                            return Results.Conflict(new { error = "claimed", holderName = (string?)lead["holderName"] });
                        lead["holderSub"] = sub; lead["holderName"] = (string?)caller["name"] ?? (string?)caller["email"]; lead["state"] = "in_work";
                        break;
                    case "release":
                        if (holder != sub) return Results.Json(new { error = "not_holder" }, statusCode: 403);
                        lead["holderSub"] = null; lead["holderName"] = null; lead["state"] = "new";
                        break;
                    case "state":
                        var state = (string?)body["state"];
                        if (state is not ("done" or "dismissed")) return Results.BadRequest(new { error = "invalid_state" });
                        if (holder != sub) return Results.Json(new { error = "not_holder" }, statusCode: 403);
                        lead["state"] = state;
                        break;
                    default:
                        return Results.NotFound(new { error = "unknown_op" });
                }
                return Results.Ok(View(lead, caller));
            });
        });
    }

    /// <summary>The lead as the caller sees it ("mine" when the caller holds it).</summary>
    private static JsonObject View(JsonObject lead, JsonObject caller)
    {
        var v = (JsonObject)lead.DeepClone();
        v["mine"] = lead["holderSub"] is not null && (string?)lead["holderSub"] == (string?)caller["sub"];
        return v;
    }

    private static JsonArray List(JsonObject doc, string owner, string loc)
    {
        var key = owner + "/" + loc;
        if (doc[key] is not JsonArray list) doc[key] = list = new JsonArray();
        return list;
    }
}
