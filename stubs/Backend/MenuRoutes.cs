// Part of the backend stand-in: the menu function and the stock products.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The menu function: the caller's account menu, read from its stored documents
/// (users/{owner}/menu/categories/{id}.json and users/{owner}/menu/items/{id}.json in the data
/// bucket) as <c>{categories:[…], items:[…]}</c>; and the stock products (users/{owner}/products/).</summary>
public static class MenuRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/menu", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            return Results.Ok(new JsonObject
            {
                ["categories"] = Docs(store, owner, "menu/categories"),
                ["items"] = Docs(store, owner, "menu/items"),
            });
        });
        app.MapGet("/products", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            return Results.Ok(new JsonObject { ["products"] = Docs(store, (string)caller["owner"]!, "products") });
        });
    }

    /// <summary>Every stored document in users/{owner}/{folder}/, each with its id.</summary>
    private static JsonArray Docs(Store store, string owner, string folder)
    {
        var bucket = StorageRoutes.DataBucket(store);
        var dir = Path.Combine(store.Dir, "objects", bucket, "users", owner, folder.Replace('/', Path.DirectorySeparatorChar));
        var list = new JsonArray();
        if (!Directory.Exists(dir)) return list;
        foreach (var file in Directory.GetFiles(dir, "*.json").Order())
        {
            var id = Path.GetFileNameWithoutExtension(file);
            if (store.Get(bucket, $"users/{owner}/{folder}/{id}.json") is not { } o) continue;
            if (JsonNode.Parse(o.Bytes) is not JsonObject doc) continue;
            doc["id"] = id;
            list.Add(doc);
        }
        return list;
    }
}
