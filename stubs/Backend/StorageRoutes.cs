// Part of the backend stand-in: the object storage (buckets, ETags, presigned URLs).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>Object storage: /s3/{bucket}/{key} with ETag, If-Match and If-None-Match. A request
/// passes with a presigned URL, or a bearer token whose owner owns the key (users/{owner}/…); the
/// orders bucket is readable by anyone.</summary>
public static class StorageRoutes
{
    private const int PresignSeconds = 900;

    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/s3/{bucket}/{**key}", (string bucket, string key, HttpContext c) =>
        {
            var publicRead = bucket == OrdersBucket(store) || IsPublicImage(key);
            if (!publicRead && Refusal(store, c.Request, "get", bucket, key) is { } no) return Results.StatusCode(no);
            var o = store.Get(bucket, key);
            if (o is null) return Results.NotFound();
            c.Response.Headers.ETag = o.ETag;
            if (c.Request.Headers.IfNoneMatch.ToString() == o.ETag) return Results.StatusCode(304);
            return Results.Bytes(o.Bytes, o.ContentType);
        });

        app.MapPut("/s3/{bucket}/{**key}", async (string bucket, string key, HttpContext c) =>
        {
            if (Refusal(store, c.Request, "put", bucket, key) is { } no) return Results.StatusCode(no);
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            var ifMatch = c.Request.Headers.IfMatch.ToString();
            var ifNone = c.Request.Headers.IfNoneMatch.ToString();
            var etag = store.Put(bucket, key, ms.ToArray(), c.Request.ContentType,
                ifMatch.Length > 0 ? ifMatch : null, ifNone.Length > 0 ? ifNone : null);
            if (etag is null) return Results.StatusCode(412);
            store.OnWritten(bucket, key);
            c.Response.Headers.ETag = etag;
            return Results.Ok();
        });

        app.MapDelete("/s3/{bucket}/{**key}", (string bucket, string key, HttpContext c) =>
        {
            if (Refusal(store, c.Request, "delete", bucket, key) is { } no) return Results.StatusCode(no);
            store.Delete(bucket, key);
            return Results.NoContent();
        });

        app.MapPost("/storage/presign", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var method = ((string?)body["method"])?.ToLowerInvariant();
            var path = (string?)body["path"];
            if (method is not ("get" or "put") || string.IsNullOrEmpty(path) || path.Contains(".."))
                return Results.BadRequest(new { error = "invalid_input" });
            var owner = (string?)body["owner"] ?? (string?)caller["sub"];
            if (owner != (string?)caller["owner"] && owner != (string?)caller["sub"]) return Results.StatusCode(403);
            var bucket = DataBucket(store);
            var key = $"users/{owner}/{path}";
            var (name, value) = body["ifMatch"] is { } m ? ("if-match", (string?)m)
                : body["ifNoneMatch"] is { } n ? ("if-none-match", (string?)n) : (null, null);
            var signedHeaders = name is null ? "host" : "host;" + name;
            // X-Amz-Date here holds Unix seconds and is read back as a long. Amazon S3 instead
            // expects ISO 8601 basic form such as 20240101T000000Z, along with X-Amz-Algorithm and
            // X-Amz-Credential and a SigV4 signature. This stub's URL omits those parameters and
            // signs its own pipe-joined string.
            var date = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var sig = store.Sign($"{method}|{bucket}|{key}|{date}|{PresignSeconds}|{signedHeaders}|{value}");
            var url = $"{Store.BaseOf(r)}/s3/{bucket}/{key}?X-Amz-Date={date}&X-Amz-Expires={PresignSeconds}" +
                      $"&X-Amz-SignedHeaders={Uri.EscapeDataString(signedHeaders)}&X-Amz-Signature={sig}";
            return Results.Ok(new { url });
        });

        app.MapPost("/admin/storage/op", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var key = (string?)body["key"];
            if ((string?)body["op"] != "delete") return Results.BadRequest(new { error = "unknown_op" });
            if (key is null || !key.StartsWith($"users/{(string?)caller["owner"]}/")) return Results.StatusCode(403);
            return Results.Ok(new { deleted = store.Delete(DataBucket(store), key) });
        });
    }

    public static string DataBucket(Store store) => (string?)store.Doc("brand")["dataBucket"] ?? "garvora-data";
    public static string OrdersBucket(Store store) => (string?)store.Doc("brand")["ordersBucket"] ?? "garvora-orders";

    /// <summary>Null when the request may go on: a presigned URL (unexpired, signed for this method,
    /// key and condition) or a bearer token whose owner owns the key. Else 403, or 401 for a
    /// missing or refused token.</summary>
    /// <summary>Images (users/{owner}/images/…) are read by anyone, as from a picture host.</summary>
    private static bool IsPublicImage(string key) => key.Split('/') is ["users", _, "images", ..] or ["images", ..];

    private static int? Refusal(Store store, HttpRequest r, string method, string bucket, string key)
    {
        var q = r.Query;
        if (q.ContainsKey("X-Amz-Signature"))
        {
            var signed = q["X-Amz-SignedHeaders"].ToString();
            string? value = signed.Contains("if-match") ? r.Headers.IfMatch.ToString()
                : signed.Contains("if-none-match") ? r.Headers.IfNoneMatch.ToString() : null;
            // Unlike S3, which refuses an X-Amz-Expires above 604800 seconds, this stub accepts
            // any lifetime that parses as an int.
            if (!long.TryParse(q["X-Amz-Date"], out var date) || !int.TryParse(q["X-Amz-Expires"], out var life) ||
                DateTimeOffset.UtcNow.ToUnixTimeSeconds() > date + life) return 403;
            return store.Sign($"{method}|{bucket}|{key}|{date}|{life}|{signed}|{value}") == q["X-Amz-Signature"].ToString() ? null : 403;
        }
        if (Tokens.Caller(store, r) is not { } caller) return 401;
        return key.StartsWith($"users/{(string?)caller["owner"]}/") ? null : 403;
    }
}
