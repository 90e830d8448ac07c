using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Storage;
using Garvora.Sync;

namespace Garvora.Orders.Hall;

/// <summary>The hall's documents (bookings, tables, classes) in the owner's part of the data
/// bucket, under a location's folder ("users/{owner}/hall/{folder}/{name}").</summary>
public sealed class HallRepository(IS3Storing storage, SessionManager sessions, SyncSignals signals)
{
    /// <summary>The document, or null when there is none yet.</summary>
    public async Task<JsonObject?> ReadAsync(string folder, string name, CancellationToken ct = default)
    {
        var (bucket, key) = await WhereAsync(folder, name, ct).ConfigureAwait(false);
        try { return JsonNode.Parse(await storage.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false)) as JsonObject; }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public async Task WriteAsync(string folder, string name, JsonObject doc, CancellationToken ct = default)
    {
        var (bucket, key) = await WhereAsync(folder, name, ct).ConfigureAwait(false);
        await storage.PutBytesAsync(bucket, key, Encoding.UTF8.GetBytes(doc.ToJsonString()), "application/json", ct).ConfigureAwait(false);
    }

    private async Task<(string Bucket, string Key)> WhereAsync(string folder, string name, CancellationToken ct)
    {
        var owner = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false) ?? throw new InvalidOperationException("not signed in");
        return ((await sessions.BrandAsync(ct).ConfigureAwait(false)).DataBucket, $"users/{owner}/hall/{folder.Trim('/')}/{name}");
    }
}
