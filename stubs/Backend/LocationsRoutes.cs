// Part of the backend stand-in: the locations function and the payment-provider connection.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The locations function: the caller's locations, read from their stored profiles
/// (users/{owner}/locations/{id}.json in the data bucket). The owner sees every location, staff
/// only the ones listed for them in staff.json (all of them when none are listed). Also the
/// payment-provider connection: no payment service is reached, so a connection is recorded in test
/// mode only and never makes real payments possible; the credentials are not kept.</summary>
public static class LocationsRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/locations", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var bucket = StorageRoutes.DataBucket(store);
            var dir = Path.Combine(store.Dir, "objects", bucket, "users", owner, "locations");
            var allowed = (string?)caller["role"] == "owner" ? null
                : (store.Doc("staff")[(string)caller["sub"]!]?["locations"] as JsonArray)?.Select(n => (string?)n).ToHashSet();
            var list = new JsonArray();
            if (Directory.Exists(dir))
                foreach (var file in Directory.GetFiles(dir, "*.json").Order())
                {
                    var id = Path.GetFileNameWithoutExtension(file);
                    if (allowed is not null && !allowed.Contains(id)) continue;
                    if (store.Get(bucket, $"users/{owner}/locations/{id}.json") is not { } o) continue;
                    if (JsonNode.Parse(o.Bytes) is not JsonObject profile) continue;
                    profile["id"] = id;
                    list.Add(profile);
                }
            return Results.Ok(new JsonObject { ["locations"] = list });
        });

        app.MapPost("/locations/{id}/payments/{provider}", (string id, string provider, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if ((body["values"] as JsonObject)?.Any(kv => !string.IsNullOrWhiteSpace((string?)kv.Value)) != true)
                return Results.BadRequest(new { error = "missing_credentials" });
            var state = new JsonObject { ["connected"] = true, ["mode"] = "test" };
            return SetProvider(store, caller, id, provider, state) ? Results.Ok(state) : Results.NotFound();
        });

        app.MapDelete("/locations/{id}/payments/{provider}", (string id, string provider, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return SetProvider(store, caller, id, provider, null) ? Results.NoContent() : Results.NotFound();
        });
    }

    /// <summary>Writes (or removes) one provider's state in the location's stored profile.</summary>
    private static bool SetProvider(Store store, JsonObject caller, string id, string provider, JsonObject? state)
    {
        var bucket = StorageRoutes.DataBucket(store);
        var key = $"users/{(string)caller["owner"]!}/locations/{id}.json";
        if (store.Get(bucket, key) is not { } o || JsonNode.Parse(o.Bytes) is not JsonObject profile) return false;
        var payments = profile["payments"] as JsonObject ?? new JsonObject();
        var providers = payments["providers"] as JsonObject ?? new JsonObject();
        if (state is null) providers.Remove(provider);
        else providers[provider] = state;
        payments["providers"] = providers.DeepClone();
        profile["payments"] = payments.DeepClone();
        return store.Put(bucket, key, System.Text.Encoding.UTF8.GetBytes(profile.ToJsonString()), "application/json", o.ETag, null) is not null;
    }
}