using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.PhotoEnhance;

namespace BrareTec.Images;

/// <summary>Uploaded images (dishes, categories, locations), read and changed through the data layer:
/// an upload becomes the picture's new original and version; the picture generator; and the
/// photo-enhance jobs.</summary>
public sealed class ImageRepository(BusinessEnv env)
{
    public BusinessEnv Env { get; } = env;

    /// <summary>Stores the picked bytes as the dish's original: where it lies and its version.</summary>
    public Task<(string path, long version)> UploadDishOriginalAsync(string itemId, byte[] bytes, string ext, CancellationToken ct) =>
        UploadAsync("items", itemId, bytes, ext, ct);

    public Task<(string path, long version)> UploadCategoryOriginalAsync(string categoryId, byte[] bytes, string ext, CancellationToken ct) =>
        UploadAsync("categories", categoryId, bytes, ext, ct);

    /// <summary>A location's own picture ("hero", "logo"): its new version.</summary>
    public async Task<long> UploadLocationImageAsync(string locationId, string kind, byte[] bytes, string ext, CancellationToken ct) =>
        (await UploadAsync("location-" + kind, locationId, bytes, ext, ct).ConfigureAwait(false)).version;

    /// <summary>The URL of a location's picture in a size, at a version.</summary>
    public string LocationImageUrl(string s3Prefix, string kind, long version, string sizeKey = "large") =>
        $"{Env.Sessions.Brand.StorageBase.TrimEnd('/')}/{Env.Sessions.Brand.DataBucket}/images/{s3Prefix}/location/{kind}/{sizeKey}.jpg?v={version}";

    private async Task<(string path, long version)> UploadAsync(string scope, string id, byte[] bytes, string ext, CancellationToken ct)
    {
        var body = await Env.ApiOkAsync(HttpMethod.Post, $"/images/{scope}/{Uri.EscapeDataString(id)}/original",
            new JsonObject { ["ext"] = ext, ["data"] = Convert.ToBase64String(bytes) }, ct).ConfigureAwait(false);
        return Saved(body);
    }

    private static (string path, long version) Saved(string body) =>
        BusinessEnv.ParseObject(body) is { } o && (string?)o["path"] is { } path && (long?)o["version"] is { } v
            ? (path, v) : throw new HttpRequestException("upload: reply without path/version");

    /// <summary>Asks the picture generator for a dish photo (from the prompt, else the name).</summary>
    public async Task<AiImageResult> GenerateDishPhotoAsync(string itemId, string? categoryId, string name, string? description,
        string? prompt, string locale, string? style, string? size, CancellationToken ct)
    {
        var body = await Env.ApiOkAsync(HttpMethod.Post, "/images/generate", new JsonObject
        {
            ["itemId"] = itemId, ["categoryId"] = categoryId, ["name"] = name, ["description"] = description,
            ["prompt"] = prompt, ["locale"] = locale, ["style"] = style, ["size"] = size,
        }, ct).ConfigureAwait(false);
        var o = BusinessEnv.ParseObject(body);
        return (string?)o?["status"] == "done" && (string?)o["imageUrl"] is { } url
            ? new AiImageResult.Done(url)
            : new AiImageResult.Failed((string?)o?["kind"] ?? "unknown", (string?)o?["detail"]);
    }

    /// <summary>Asks the picture generator for a label icon.</summary>
    public Task<AiImageResult> GenerateLabelIconAsync(string name, string? description, CancellationToken ct = default) =>
        GenerateDishPhotoAsync("", null, name, description, $"{name} {description}".Trim(), "", "icon", null, ct);

    private static readonly HttpClient Http = new();

    /// <summary>The bytes behind a picture URL.</summary>
    public Task<byte[]> ImageBytesAsync(string url, CancellationToken ct) => Http.GetByteArrayAsync(url, ct);

    /// <summary>Makes a generated picture the dish's original.</summary>
    public async Task<(string path, long version)> ApplyImageUrlAsOriginalAsync(string itemId, string url, CancellationToken ct) =>
        Saved(await Env.ApiOkAsync(HttpMethod.Post, $"/images/items/{Uri.EscapeDataString(itemId)}/from-url",
            new JsonObject { ["url"] = url }, ct).ConfigureAwait(false));

    /// <summary>The photo-enhance jobs, remembered in <paramref name="dir"/> between openings.</summary>
    public Task<PhotoEnhanceJobs> PhotoEnhanceAsync(string dir, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new PhotoEnhanceJobs(Env, Directory.CreateDirectory(dir).FullName));
    }
}

/// <summary>What the picture generator gave: a picture's URL, or why not.</summary>
public abstract record AiImageResult
{
    public sealed record Done(string ImageUrl) : AiImageResult;
    public sealed record Failed(string Kind, string? Detail) : AiImageResult;
}
