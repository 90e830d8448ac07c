using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Storage;
using Garvora.Sync;

namespace Garvora.Orders.Hall;

/// <summary>The hall's documents (bookings, tables, classes) in the orders bucket, under a
/// location's folder ("{folder}/hall/{name}").</summary>
public sealed class HallRepository(IS3Storing storage, SessionManager sessions, SyncSignals signals)
{
    public SyncSignals Signals { get; } = signals;

    /// <summary>The document, or null when there is none yet.</summary>
    public async Task<JsonObject?> ReadAsync(string folder, string name, CancellationToken ct = default)
    {
        var bucket = (await sessions.BrandAsync(ct).ConfigureAwait(false)).OrdersBucket;
        try { return JsonNode.Parse(await storage.DownloadTextAsync(bucket, Key(folder, name), ct).ConfigureAwait(false)) as JsonObject; }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public async Task WriteAsync(string folder, string name, JsonObject doc, CancellationToken ct = default)
    {
        var bucket = (await sessions.BrandAsync(ct).ConfigureAwait(false)).OrdersBucket;
        await storage.PutBytesAsync(bucket, Key(folder, name), Encoding.UTF8.GetBytes(doc.ToJsonString()), "application/json", ct).ConfigureAwait(false);
    }

    private static string Key(string folder, string name) => folder.TrimEnd('/') + "/hall/" + name;
}
