using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Garvora.Platform.Notifications;

/// <summary>
/// The push service's calls at the brand's API base, each made with the person's id token:
/// register and unregister an installation, and pull its fallback inbox.
/// </summary>
public sealed class PushApi(Func<CancellationToken, Task<string>> apiBase, Func<CancellationToken, Task<string?>> idToken)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal async Task RegisterAsync(string installationId, JsonObject registration, CancellationToken ct)
    {
        using var r = await SendAsync(HttpMethod.Put, "/push/installations/" + Uri.EscapeDataString(installationId), registration, ct);
        r.EnsureSuccessStatusCode();
    }

    /// <summary>An installation the service does not know counts as removed.</summary>
    internal async Task UnregisterAsync(string installationId, CancellationToken ct)
    {
        using var r = await SendAsync(HttpMethod.Delete, "/push/installations/" + Uri.EscapeDataString(installationId), null, ct);
        if (r.StatusCode != HttpStatusCode.NotFound) r.EnsureSuccessStatusCode();
    }

    /// <summary>Up to <paramref name="limit"/> events not pulled before; the service moves the
    /// installation's cursor past them. An unknown installation has none.</summary>
    internal async Task<IReadOnlyList<InboxEvent>> InboxAsync(string installationId, int limit, CancellationToken ct)
    {
        using var r = await SendAsync(HttpMethod.Post, "/push/inbox",
            new JsonObject { ["installationId"] = installationId, ["limit"] = limit }, ct);
        if (r.StatusCode == HttpStatusCode.NotFound) return [];
        r.EnsureSuccessStatusCode();
        var reply = await r.Content.ReadFromJsonAsync<JsonObject>(ct) ?? [];
        return (reply["events"] as JsonArray ?? []).OfType<JsonObject>().Select(e => new InboxEvent(
            (string?)e["id"] ?? "",
            (e["data"] as JsonObject ?? []).Where(p => p.Value is JsonValue)
                .ToDictionary(p => p.Key, p => p.Value!.ToString(), StringComparer.Ordinal),
            (string?)e["title"], (string?)e["body"], (string?)e["collapseKey"], (bool?)e["high"] ?? false)).ToList();
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        var token = await idToken(ct) ?? throw new HttpRequestException("push: not signed in", null, HttpStatusCode.Unauthorized);
        using var request = new HttpRequestMessage(method, (await apiBase(ct)).TrimEnd('/') + path);
        request.Headers.Authorization = new("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);
        return await Http.SendAsync(request, ct);
    }
}
