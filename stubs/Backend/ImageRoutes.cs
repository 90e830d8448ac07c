using System.Text.Json.Nodes;
using ImageMagick;
using ImageMagick.Drawing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The image service: uploaded originals (dishes) kept in the owner's data-bucket folder
/// (users/{owner}/images/…), each upload a new version, rendered to the public sizes that the
/// menu shows (GET /images/{s3Prefix}/items/{id}/{size}); the picture generator, which draws a
/// picture for a dish (no model here: a plain card of the dish's name, in a colour of its own);
/// and taking such a picture over as a dish's original.</summary>
public static class ImageRoutes
{
    private static readonly Dictionary<string, uint> Sizes = new() { ["small"] = 256, ["large"] = 1024 };

    public static void Map(WebApplication app, Store store)
    {
        // scope: "items", "categories", or "location-{kind}" (id: the location).
        app.MapPost("/images/{scope}/{id}/original", (string scope, string id, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            byte[] bytes;
            try { bytes = Convert.FromBase64String((string?)body["data"] ?? ""); }
            catch (FormatException) { return Results.BadRequest(new { error = "bad_data" }); }
            var ext = ((string?)body["ext"] ?? "jpg").Trim('.').ToLowerInvariant();
            if (scope is not ("items" or "categories") && !scope.StartsWith("location-")) return Results.NotFound();
            var saved = SaveOriginal(store, (string)caller["owner"]!, $"{scope}/{id}", bytes, ext);
            return saved is null ? Results.BadRequest(new { error = "not_an_image" }) : Results.Ok(saved);
        });

        // A location's own pictures need no id: its prefix names it ("_" stands in).
        app.MapGet("/images/{prefix}/{scope}/{id}/{size}", (string prefix, string scope, string id, string size) =>
        {
            if (store.Doc("image-prefixes")[prefix] is not JsonObject at || !Sizes.ContainsKey(size)) return Results.NotFound();
            if (scope.StartsWith("location-")) id = (string)at["location"]!;
            var o = store.Get(StorageRoutes.DataBucket(store), $"users/{(string)at["owner"]!}/images/{scope}/{id}/{size}.jpg");
            return o is null ? Results.NotFound() : Results.Bytes(o.Bytes, "image/jpeg");
        });

        app.MapPost("/images/generate", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var text = new[] { (string?)body["prompt"], (string?)body["name"] }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            if (text is null) return Results.Ok(new JsonObject { ["status"] = "failed", ["kind"] = "empty_prompt" });
            using var img = new MagickImage(ColorOf(text), 512, 512);
            try
            {
                new Drawables().FontPointSize(36).FillColor(MagickColors.White).Gravity(Gravity.Center)
                    .Text(0, 0, text.Length > 40 ? text[..40] : text).Draw(img);
            }
            catch (MagickException) { }   // no font on this machine: the colour card alone
            var token = Guid.NewGuid().ToString("N");
            store.Put(StorageRoutes.DataBucket(store), $"users/{(string)caller["owner"]!}/images/generated/{token}.png",
                img.ToByteArray(MagickFormat.Png), "image/png", null, null);
            return Results.Ok(new JsonObject { ["status"] = "done", ["imageUrl"] = $"{Store.BaseOf(r)}/images/generated/{(string)caller["owner"]!}/{token}" });
        });

        app.MapGet("/images/generated/{owner}/{token}", (string owner, string token) =>
            store.Get(StorageRoutes.DataBucket(store), $"users/{owner}/images/generated/{token}.png") is { } o
                ? Results.Bytes(o.Bytes, "image/png") : Results.NotFound());

        app.MapPost("/images/items/{itemId}/from-url", (string itemId, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            // Only pictures this service made can be taken over.
            var url = (string?)body["url"] ?? "";
            var token = url.Split('/').LastOrDefault() ?? "";
            if (!url.Contains($"/images/generated/{owner}/")
                || store.Get(StorageRoutes.DataBucket(store), $"users/{owner}/images/generated/{token}.png") is not { } o)
                return Results.BadRequest(new { error = "unknown_image" });
            return SaveOriginal(store, owner, $"items/{itemId}", o.Bytes, "png") is { } saved ? Results.Ok(saved) : Results.BadRequest(new { error = "not_an_image" });
        });
    }

    /// <summary>Stores the bytes as the new original of a picture ("items/{id}", …) and renders its
    /// sizes; null when they are no image.</summary>
    public static JsonObject? SaveOriginal(Store store, string owner, string folder, byte[] bytes, string ext)
    {
        var bucket = StorageRoutes.DataBucket(store);
        var rendered = new Dictionary<string, byte[]>();
        try
        {
            foreach (var (size, px) in Sizes)
            {
                using var img = new MagickImage(bytes);
                img.AutoOrient();
                img.Resize(new MagickGeometry(px, px) { Greater = true });
                img.Quality = 85;
                rendered[size] = img.ToByteArray(MagickFormat.Jpeg);
            }
        }
        catch (MagickException) { return null; }
        var version = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var path = $"users/{owner}/images/{folder}/original-{version}.{ext}";
        store.Put(bucket, path, bytes, "image/" + (ext == "jpg" ? "jpeg" : ext), null, null);
        foreach (var (size, b) in rendered)
            store.Put(bucket, $"users/{owner}/images/{folder}/{size}.jpg", b, "image/jpeg", null, null);
        RememberPrefixes(store, owner);
        store.Update("image-originals", d => d[$"{owner}/{folder}"] = path);
        return new JsonObject { ["path"] = path, ["version"] = version };
    }

    /// <summary>The public image URLs carry a location's s3Prefix: each of the owner's prefixes
    /// leads to the owner's folder and that location.</summary>
    private static void RememberPrefixes(Store store, string owner)
    {
        var dir = Path.Combine(store.Dir, "objects", StorageRoutes.DataBucket(store), "users", owner, "locations");
        var prefixes = !Directory.Exists(dir) ? [] : Directory.GetFiles(dir, "*.json").Select(f =>
        {
            var id = Path.GetFileNameWithoutExtension(f);
            try { return (Id: id, Prefix: (string?)JsonNode.Parse(File.ReadAllText(f))?["s3Prefix"] ?? id.ToUpperInvariant()); }
            catch (System.Text.Json.JsonException) { return (Id: id, Prefix: id.ToUpperInvariant()); }
        }).ToList();
        store.Update("image-prefixes", d =>
        {
            foreach (var (id, prefix) in prefixes) d[prefix] = new JsonObject { ["owner"] = owner, ["location"] = id };
            return 0;
        });
    }

    private static MagickColor ColorOf(string text)
    {
        var h = (uint)text.Aggregate(17, (a, c) => a * 31 + c);
        return new MagickColor((byte)(60 + h % 140), (byte)(60 + (h >> 8) % 140), (byte)(60 + (h >> 16) % 140));
    }
}
