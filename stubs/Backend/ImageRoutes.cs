// Part of the backend stand-in: the image service (uploads, renditions, the picture generator,
// label icons).
using System.Text.Json.Nodes;
using ImageMagick;
using ImageMagick.Drawing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The image service: uploaded originals (dishes, categories, locations) kept in the
/// owner's data-bucket folder (users/{owner}/images/…), each upload a new version, rendered to the
/// sizes the app shows under images/… in the data bucket (which anyone may read); the picture generator, which draws a
/// picture for a dish (no model here: a plain card of the dish's name, in a colour of its own);
/// taking such a picture over as a dish's original; and the admin web's standard label icons (a
/// blank placeholder).</summary>
public static class ImageRoutes
{
    private static readonly Dictionary<string, uint> Sizes = new() { ["small"] = 256, ["medium"] = 512, ["large"] = 1024 };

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
            var owner = (string)caller["owner"]!;
            string[] shown = scope switch
            {
                "items" => [.. Prefixes(store, owner).Select(p => $"images/{p.Prefix}/dishes/{id}")],
                "categories" => [$"images/categories/{owner}/{id}"],
                _ when scope.StartsWith("location-") => [.. Prefixes(store, owner).Where(p => p.Id == id).Select(p => $"images/{p.Prefix}/location/{scope[9..]}")],
                _ => [],
            };
            if (shown.Length == 0) return Results.NotFound();
            var saved = SaveOriginal(store, owner, $"{scope}/{id}", bytes, ext, shown);
            return saved is null ? Results.BadRequest(new { error = "not_an_image" }) : Results.Ok(saved);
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

        // The admin web's standard label icons: no art here, so any id gets one blank placeholder.
        app.MapGet("/admin-web/label-icons/{id}.png", (string id) =>
        {
            using var blank = new MagickImage(MagickColors.Transparent, 64, 64);
            return Results.Bytes(blank.ToByteArray(MagickFormat.Png), "image/png");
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
            return SaveOriginal(store, owner, $"items/{itemId}", o.Bytes, "png", DishFolders(store, owner, itemId)) is { } saved ? Results.Ok(saved) : Results.BadRequest(new { error = "not_an_image" });
        });
    }

    /// <summary>Where a dish photo is shown: one folder per location prefix of the owner.</summary>
    public static string[] DishFolders(Store store, string owner, string itemId) =>
        [.. Prefixes(store, owner).Select(p => $"images/{p.Prefix}/dishes/{itemId}")];

    /// <summary>Stores the bytes as the new original of a picture ("items/{id}", …) and renders its
    /// sizes into the public folders <paramref name="shown"/>; null when they are no image.</summary>
    public static JsonObject? SaveOriginal(Store store, string owner, string folder, byte[] bytes, string ext, string[] shown)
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
        var path = $"users/{owner}/image-originals/{folder}/original-{version}.{ext}";
        store.Put(bucket, path, bytes, "image/" + (ext == "jpg" ? "jpeg" : ext), null, null);
        foreach (var dir in shown)
            foreach (var (size, b) in rendered)
                store.Put(bucket, $"{dir}/{size}.jpg", b, "image/jpeg", null, null);
        store.Update("image-originals", d => d[$"{owner}/{folder}"] = path);
        return new JsonObject { ["path"] = path, ["version"] = version };
    }

    /// <summary>The owner's locations with their image prefix (s3Prefix, else the id in capitals).</summary>
    private static List<(string Id, string Prefix)> Prefixes(Store store, string owner)
    {
        var dir = Path.Combine(store.Dir, "objects", StorageRoutes.DataBucket(store), "users", owner, "locations");
        return !Directory.Exists(dir) ? [] : Directory.GetFiles(dir, "*.json").Select(f =>
        {
            var id = Path.GetFileNameWithoutExtension(f);
            try { return (id, (string?)JsonNode.Parse(File.ReadAllText(f))?["s3Prefix"] ?? id.ToUpperInvariant()); }
            catch (System.Text.Json.JsonException) { return (id, id.ToUpperInvariant()); }
        }).ToList();
    }

    private static MagickColor ColorOf(string text)
    {
        var h = (uint)text.Aggregate(17, (a, c) => a * 31 + c);
        return new MagickColor((byte)(60 + h % 140), (byte)(60 + (h >> 8) % 140), (byte)(60 + (h >> 16) % 140));
    }
}
