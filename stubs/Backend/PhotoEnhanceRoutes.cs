// Part of the backend stand-in: the photo-enhance service.
using System.Text.Json.Nodes;
using ImageMagick;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>The photo-enhance service: a job takes a dish's current original, turns and crops it
/// (free) and applies the chosen operations (light, colour, sharpness, white background: paid from
/// the account balance in accounts.json; the first background jobs are free), and keeps the result
/// as a version of the photo. Applying a version makes it the dish's new original. Jobs live in
/// photo-enhance.json, result files in the owner's data-bucket folder.</summary>
public static class PhotoEnhanceRoutes
{
    /// <summary>Price of each paid operation, in millionths of the currency.</summary>
    private const long OpPriceMicros = 300_000;
    private const string Currency = "USD";
    private const int FreeBackgroundTotal = 3;
    private static readonly string[] Ops = ["light", "color", "sharpen", "background_white"];

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/photo-enhance/caps", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            return Results.Ok(new JsonObject
            {
                ["photoKind"] = "dish",
                ["balance"] = Money(BalanceMicros(store, owner)),
                ["peopleConsentRequired"] = false,
                ["freeBackground"] = new JsonObject { ["left"] = FreeLeft(store, owner), ["total"] = FreeBackgroundTotal },
            });
        });

        app.MapPost("/photo-enhance/quote", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var draft = body["draft"] as JsonObject;
            var freeBackground = ((draft?["ops"] as JsonArray) ?? []).Any(n => (string?)n == "background_white") && FreeLeft(store, owner) > 0;
            return Results.Ok(new JsonObject { ["price"] = new JsonObject { ["shown"] = Money(PriceOf(store, owner, draft)), ["freeBackground"] = freeBackground } });
        });

        app.MapPost("/photo-enhance/jobs", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var itemId = (string?)body["photo"]?["id"] ?? "";
            var draft = body["draft"] as JsonObject ?? [];
            if (store.Doc("image-originals")[$"{owner}/items/{itemId}"] is not JsonValue path
                || store.Get(StorageRoutes.DataBucket(store), (string)path!) is not { } source)
                return Results.BadRequest(new JsonObject { ["code"] = "no_photo" });
            var price = PriceOf(store, owner, draft);
            // The balance pays: an account without enough money gets no paid job.
            var charged = store.Update("accounts", d =>
            {
                var acc = d[owner] as JsonObject ?? (JsonObject)(d[owner] = new JsonObject());
                var balance = acc["balance"] as JsonObject ?? (JsonObject)(acc["balance"] = new JsonObject());
                var have = (long)Math.Round(((decimal?)balance[Currency] ?? 0) * 1_000_000);
                if (price > have) return false;
                if (price > 0) balance[Currency] = (have - price) / 1_000_000m;
                return true;
            });
            if (!charged) return Results.Json(new JsonObject { ["code"] = "insufficient_balance" }, statusCode: 402);
            var ops = ((draft["ops"] as JsonArray) ?? []).Select(n => (string?)n).Where(o => o is not null && Ops.Contains(o)).ToList();
            if (ops.Contains("background_white")) store.Update("photo-enhance-free", d => d[owner] = ((int?)d[owner] ?? 0) + 1);
            var jobId = "pej_" + Guid.NewGuid().ToString("N");
            var job = new JsonObject
            {
                ["jobId"] = jobId, ["owner"] = owner, ["itemId"] = itemId, ["state"] = "running",
                ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
                ["operations"] = new JsonArray([.. ops.Select(o => (JsonNode)new JsonObject { ["id"] = o })]),
                ["price"] = new JsonObject { ["shown"] = Money(price), ["charged"] = Money(price) },
            };
            store.Update("photo-enhance", d => d[jobId] = job.DeepClone());
            var baseUrl = Store.BaseOf(r);
            _ = Task.Run(() => Process(store, job, source.Bytes, draft, ops, baseUrl));
            return Results.Ok(Public(job));
        });

        app.MapGet("/photo-enhance/jobs/{jobId}", (string jobId, HttpRequest r) =>
            Tokens.Caller(store, r) is not { } caller ? Results.StatusCode(401)
            : JobOf(store, jobId, caller) is { } job ? Results.Ok(Public(job)) : Results.NotFound());

        app.MapPost("/photo-enhance/jobs/{jobId}/cancel", (string jobId, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if (JobOf(store, jobId, caller) is not { } job) return Results.NotFound();
            if ((string?)job["state"] != "running") return Results.Conflict(new JsonObject { ["code"] = "not_running" });
            store.Update("photo-enhance", d => d[jobId]!["state"] = "canceled");
            Refund(store, (string)caller["owner"]!, job);
            return Results.Ok(Public(JobOf(store, jobId, caller)!));
        });

        // The result is not wanted: the job is set aside, the photo stays as it is.
        app.MapPost("/photo-enhance/jobs/{jobId}/dismiss", (string jobId, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if (JobOf(store, jobId, caller) is null) return Results.NotFound();
            store.Update("photo-enhance", d => d[jobId]!["state"] = "dismissed");
            return Results.Ok(Public(JobOf(store, jobId, caller)!));
        });

        // Undoing an apply brings back the original the dish had before.
        app.MapPost("/photo-enhance/undo", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var job = store.Doc("photo-enhance").Select(p => p.Value as JsonObject)
                .FirstOrDefault(j => j is not null && (string?)j["owner"] == owner && (string?)j["result"]?["versionId"] == (string?)body["versionId"]);
            if (job is null || (string?)job["previousOriginal"] is not { } previous
                || store.Get(StorageRoutes.DataBucket(store), previous) is not { } o)
                return Results.NotFound(new JsonObject { ["code"] = "nothing_to_undo" });
            var itemId = (string)job["itemId"]!;
            if (ImageRoutes.SaveOriginal(store, owner, $"items/{itemId}", o.Bytes, Path.GetExtension(previous).TrimStart('.'), ImageRoutes.DishFolders(store, owner, itemId)) is not { } saved)
                return Results.StatusCode(500);
            store.Update("photo-enhance", d => d[(string)job["jobId"]!]!["state"] = "needs_review");
            return Results.Ok(new JsonObject { ["imagePath"] = saved["path"]!.DeepClone(), ["imageVersion"] = saved["version"]!.DeepClone() });
        });

        app.MapPost("/photo-enhance/jobs/{jobId}/rate", (string jobId, JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if (JobOf(store, jobId, caller) is null) return Results.NotFound();
            store.Update("photo-enhance", d => d[jobId]!["rating"] = new JsonObject { ["up"] = (bool?)body["up"], ["reason"] = (string?)body["reason"] });
            return Results.NoContent();
        });

        app.MapGet("/photo-enhance/history", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var itemId = r.Query["id"].ToString();
            var versions = store.Doc("photo-enhance").Select(p => p.Value as JsonObject)
                .Where(j => j is not null && (string?)j["owner"] == owner && (string?)j["itemId"] == itemId && j["result"] is not null)
                .OrderByDescending(j => (string?)j!["createdAt"], StringComparer.Ordinal)
                .Select(j => j!["result"]!.DeepClone()).ToArray();
            var hasOriginal = store.Doc("image-originals")[$"{owner}/items/{itemId}"] is not null;
            return Results.Ok(new JsonObject
            {
                ["original"] = hasOriginal ? new JsonObject
                {
                    ["versionId"] = "original",
                    ["url"] = $"{Store.BaseOf(r)}/photo-enhance/original/{owner}/{itemId}",
                } : null,
                ["versions"] = new JsonArray(versions),
                ["nextCursor"] = null,
            });
        });

        app.MapGet("/photo-enhance/original/{owner}/{itemId}", (string owner, string itemId) =>
            store.Doc("image-originals")[$"{owner}/items/{itemId}"] is JsonValue path
            && store.Get(StorageRoutes.DataBucket(store), (string)path!) is { } o
                ? Results.Bytes(o.Bytes, o.ContentType) : Results.NotFound());

        app.MapGet("/photo-enhance/files/{jobId}/{file}", (string jobId, string file) =>
            store.Doc("photo-enhance")[jobId] is JsonObject job
            && store.Get(StorageRoutes.DataBucket(store), $"users/{(string)job["owner"]!}/photo-enhance/{jobId}/{Path.GetFileName(file)}") is { } o
                ? Results.Bytes(o.Bytes, "image/jpeg") : Results.NotFound());

        app.MapPost("/photo-enhance/apply", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var versionId = (string?)body["versionId"];
            var job = store.Doc("photo-enhance").Select(p => p.Value as JsonObject)
                .FirstOrDefault(j => j is not null && (string?)j["owner"] == owner && (string?)j["result"]?["versionId"] == versionId);
            if (job is null) return Results.NotFound(new JsonObject { ["code"] = "version_not_found" });
            var itemId = (string)job["itemId"]!;
            var bytes = store.Get(StorageRoutes.DataBucket(store), $"users/{owner}/photo-enhance/{(string)job["jobId"]!}/result.jpg")!.Bytes;
            var before = (string?)store.Doc("image-originals")[$"{owner}/items/{itemId}"];
            if (ImageRoutes.SaveOriginal(store, owner, $"items/{itemId}", bytes, "jpg", ImageRoutes.DishFolders(store, owner, itemId)) is not { } saved) return Results.StatusCode(500);
            store.Update("photo-enhance", d =>
            {
                // The applied version is the one in the menu card now.
                foreach (var (_, other) in d)
                    if ((string?)other?["owner"] == owner && (string?)other?["itemId"] == itemId && other?["result"] is JsonObject res)
                        res["mark"] = null;
                var j = d[(string)job["jobId"]!]!;
                j["state"] = "applied";
                j["previousOriginal"] = before;
                j["result"]!["mark"] = "in_card";
                return 0;
            });
            // The stored dish takes the new photo at once.
            var itemKey = $"users/{owner}/menu/items/{itemId}.json";
            if (store.Get(StorageRoutes.DataBucket(store), itemKey) is { } item && JsonNode.Parse(item.Bytes) is JsonObject dish)
            {
                dish["imagePath"] = saved["path"]!.DeepClone();
                dish["imageVersion"] = saved["version"]!.DeepClone();
                dish["imageCount"] = Math.Max(1, (int?)dish["imageCount"] ?? 0);
                store.Put(StorageRoutes.DataBucket(store), itemKey, System.Text.Encoding.UTF8.GetBytes(dish.ToJsonString()), "application/json", null, null);
            }
            return Results.Ok(new JsonObject
            {
                ["versionId"] = versionId, ["url"] = job["result"]!["url"]!.DeepClone(),
                ["imagePath"] = saved["path"]!.DeepClone(), ["imageVersion"] = saved["version"]!.DeepClone(),
            });
        });
    }

    private static void Process(Store store, JsonObject job, byte[] source, JsonObject draft, List<string?> ops, string baseUrl)
    {
        var jobId = (string)job["jobId"]!;
        var owner = (string)job["owner"]!;
        try
        {
            using var img = new MagickImage(source);
            img.AutoOrient();
            if ((int?)draft["geo"]?["rotationDeg"] is { } deg && deg % 360 != 0) img.Rotate(deg);
            if (Ratio((string?)draft["geo"]?["ratio"]) is { } ratio)
            {
                var (w, h) = ((double)img.Width, (double)img.Height);
                var (cw, ch) = w / h > ratio ? (h * ratio, h) : (w, w / ratio);
                img.Crop(new MagickGeometry((uint)Math.Round(cw), (uint)Math.Round(ch)), Gravity.Center);
                img.ResetPage();
            }
            foreach (var op in ops)
                switch (op)
                {
                    case "light": img.Modulate(new Percentage(115), new Percentage(100), new Percentage(100)); break;
                    case "color": img.Modulate(new Percentage(100), new Percentage(125), new Percentage(100)); break;
                    case "sharpen": img.Sharpen(); break;
                    case "background_white": img.BackgroundColor = MagickColors.White; img.Alpha(AlphaAction.Remove); break;
                }
            var bucket = StorageRoutes.DataBucket(store);
            img.Quality = 90;
            store.Put(bucket, $"users/{owner}/photo-enhance/{jobId}/result.jpg", img.ToByteArray(MagickFormat.Jpeg), "image/jpeg", null, null);
            var (width, height) = (img.Width, img.Height);
            img.Resize(new MagickGeometry(320, 320) { Greater = true });
            store.Put(bucket, $"users/{owner}/photo-enhance/{jobId}/preview.jpg", img.ToByteArray(MagickFormat.Jpeg), "image/jpeg", null, null);
            store.Update("photo-enhance", d =>
            {
                if (d[jobId] is not JsonObject j || (string?)j["state"] != "running") return 0;
                j["state"] = "needs_review";
                j["result"] = new JsonObject
                {
                    ["versionId"] = "v_" + jobId[4..],
                    ["url"] = $"{baseUrl}/photo-enhance/files/{jobId}/result.jpg",
                    ["previewUrl"] = $"{baseUrl}/photo-enhance/files/{jobId}/preview.jpg",
                    ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["operations"] = new JsonArray([.. ops.Select(o => (JsonNode?)o)]),
                    ["price"] = j["price"]!.DeepClone(),
                    ["width"] = width, ["height"] = height, ["model"] = "standin",
                };
                return 0;
            });
        }
        catch (MagickException e)
        {
            store.Update("photo-enhance", d => { d[jobId]!["state"] = "failed"; d[jobId]!["errorCode"] = "processing_failed"; d[jobId]!["error"] = e.Message; return 0; });
            Refund(store, owner, job);
        }
    }

    private static double? Ratio(string? r) =>
        r?.Split(':') is [var a, var b] && double.TryParse(a, out var x) && double.TryParse(b, out var y) && x > 0 && y > 0 ? x / y : null;

    private static long PriceOf(Store store, string owner, JsonObject? draft)
    {
        var ops = ((draft?["ops"] as JsonArray) ?? []).Select(n => (string?)n).Where(o => o is not null && Ops.Contains(o)).Distinct().ToList();
        var paid = ops.Count(o => o != "background_white" || FreeLeft(store, owner) == 0);
        return paid * OpPriceMicros;
    }

    private static int FreeLeft(Store store, string owner) =>
        Math.Max(0, FreeBackgroundTotal - ((int?)store.Doc("photo-enhance-free")[owner] ?? 0));

    private static long BalanceMicros(Store store, string owner) =>
        (long)Math.Round(((decimal?)store.Doc("accounts")[owner]?["balance"]?[Currency] ?? 0) * 1_000_000);

    private static void Refund(Store store, string owner, JsonObject job)
    {
        var micros = (long?)job["price"]?["charged"]?["amountMicros"] ?? 0;
        if (micros > 0)
            store.Update("accounts", d =>
            {
                var balance = d[owner]!["balance"]!.AsObject();
                balance[Currency] = ((decimal?)balance[Currency] ?? 0) + micros / 1_000_000m;
                return 0;
            });
    }

    private static JsonObject Money(long micros) => new() { ["amountMicros"] = micros, ["currency"] = Currency, ["usdMicros"] = micros };

    private static JsonObject? JobOf(Store store, string jobId, JsonObject caller) =>
        store.Doc("photo-enhance")[jobId] is JsonObject j && (string?)j["owner"] == (string?)caller["owner"] ? j : null;

    private static JsonObject Public(JsonObject job)
    {
        var o = job.DeepClone().AsObject();
        o.Remove("owner");
        return o;
    }
}
