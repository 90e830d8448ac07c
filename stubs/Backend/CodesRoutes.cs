// Part of the backend stand-in: the client codes function.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The client codes function: the caller's codes (users/{owner}/client-codes/{id}.json in
/// the data bucket) of the locations they may see, each with its location's name, and how many
/// such locations there are.</summary>
public static class CodesRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/client-codes", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var bucket = StorageRoutes.DataBucket(store);
            var allowed = (string?)caller["role"] == "owner" ? null
                : (store.Doc("staff")[(string)caller["sub"]!]?["locations"] as JsonArray)?.Select(n => (string?)n).ToHashSet();
            var names = new Dictionary<string, string>();
            foreach (var (id, doc) in Docs(store, bucket, $"users/{owner}/locations"))
                if (allowed is null || allowed.Contains(id))
                    names[id] = (string?)doc["displayName"] ?? (string?)doc["name"] ?? id;
            var codes = new JsonArray();
            foreach (var (id, doc) in Docs(store, bucket, $"users/{owner}/client-codes"))
            {
                if ((string?)doc["locationId"] is not { } loc || !names.TryGetValue(loc, out var name)) continue;
                doc["id"] = id;
                doc["locationName"] = name;
                codes.Add(doc);
            }
            return Results.Ok(new JsonObject { ["codes"] = codes, ["locations"] = names.Count });
        });
    }

    private static IEnumerable<(string Id, JsonObject Doc)> Docs(Store store, string bucket, string prefix)
    {
        var dir = Path.Combine(store.Dir, "objects", bucket, prefix.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(dir)) yield break;
        foreach (var file in Directory.GetFiles(dir, "*.json").Order())
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (store.Get(bucket, $"{prefix}/{id}.json") is { } o && JsonNode.Parse(o.Bytes) is JsonObject doc) yield return (id, doc);
        }
    }
}
