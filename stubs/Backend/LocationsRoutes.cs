using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The locations function: the caller's locations, read from their stored profiles
/// (users/{owner}/locations/{id}.json in the data bucket). The owner sees every location, staff
/// only the ones listed for them in staff.json.</summary>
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
                : (store.Doc("staff")[(string)caller["sub"]!]?["locations"] as JsonArray)?.Select(n => (string?)n).ToHashSet() ?? [];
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
    }
}
