using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Storage;
using Garvora.Sync;

namespace BrareTec.Data;

/// <summary>What every repository of the business data layer works with: the session (whose data,
/// where), the storage, the sync signals that carry changes, the HTTP transport and the clock.</summary>
public sealed class BusinessEnv(SessionManager sessions, IS3Storing storage, SyncSignals signals, IBusinessTransport transport)
{
    public SessionManager Sessions { get; } = sessions;
    public IS3Storing Storage { get; } = storage;
    public SyncSignals Signals { get; } = signals;
    public IBusinessTransport Transport { get; } = transport;
    public TimeProvider Clock { get; init; } = TimeProvider.System;
    /// <summary>The last values read this session (shown first on the next read).</summary>
    public SwrCache Cache { get; } = new();

    public long NowMs() => Clock.GetUtcNow().ToUnixTimeMilliseconds();
    public string NowIso() => Clock.GetUtcNow().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    /// <summary>The account owner's id (users/{owner}/…); throws when signed out.</summary>
    public async Task<string> OwnerIdAsync(CancellationToken ct = default) =>
        await Sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false)
        ?? throw new InvalidOperationException("not signed in");

    public async Task<string> DataBucketAsync(CancellationToken ct = default) =>
        (await Sessions.BrandAsync(ct).ConfigureAwait(false)).DataBucket;

    /// <summary>The text stored under <paramref name="key"/> in the data bucket, or null when there
    /// is none; other failures throw.</summary>
    public async Task<string?> ReadOrNullAsync(string key, CancellationToken ct = default)
    {
        try { return await Storage.DownloadTextAsync(await DataBucketAsync(ct).ConfigureAwait(false), key, ct).ConfigureAwait(false); }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    /// <summary>A REST call to the brand's API under the id token.</summary>
    public async Task<ApiResponse> ApiAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct = default)
    {
        var brand = await Sessions.BrandAsync(ct).ConfigureAwait(false);
        var token = await Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
        var r = await Transport.SendAsync(method, brand.ApiBase.TrimEnd('/') + path, body?.ToJsonString(), token, ct).ConfigureAwait(false);
        if (r.Status == 401) Sessions.ReportRefused();
        return r;
    }

    /// <summary>The body of a successful REST call; a refused one throws with its status.</summary>
    public async Task<string> ApiOkAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct = default)
    {
        var r = await ApiAsync(method, path, body, ct).ConfigureAwait(false);
        return r.Ok ? r.Body : throw new HttpRequestException($"{method} {path} → {r.Status}", null, (HttpStatusCode)r.Status);
    }

    public static JsonObject? ParseObject(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
