using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Sync;

namespace Garvora.Orders.Hall;

/// <summary>The hall's documents (bookings, tables, classes) in the owner's part of the data
/// bucket, under a location's folder ("users/{owner}/hall/{folder}/{name}"). A change goes as a sync
/// signal, a merge patch that touches only the entries it names, and waits in the queue while
/// offline; the document last read stands in for one the storage can't be reached for.</summary>
public sealed class HallRepository(IS3Storing storage, SessionManager sessions, SyncSignals signals)
{
    private readonly ConcurrentDictionary<string, JsonObject> _read = new();

    /// <summary>The document, or null when there is none yet; with <paramref name="orLast"/>, the
    /// one last read when there is no network.</summary>
    public async Task<JsonObject?> ReadAsync(string folder, string name, bool orLast = false, CancellationToken ct = default)
    {
        var key = await KeyAsync(folder, name, ct).ConfigureAwait(false);
        try
        {
            var bucket = (await sessions.BrandAsync(ct).ConfigureAwait(false)).DataBucket;
            var doc = JsonNode.Parse(await storage.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false)) as JsonObject;
            if (doc is not null) _read[key] = (JsonObject)doc.DeepClone();
            return doc;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { return null; }
        catch (Exception e) when (orLast && StorageReadFailures.Classify(e) == StorageReadFailure.Network && _read.TryGetValue(key, out var last))
        {
            return (JsonObject)last.DeepClone();
        }
    }

    /// <summary>Merges the patch into the document (a null value removes the field).</summary>
    public async Task<SignalResult> SendAsync(string folder, string name, JsonObject patch, CancellationToken ct = default) =>
        await signals.SendAsync(SyncQueueKind.Other, await KeyAsync(folder, name, ct).ConfigureAwait(false), patch, ct).ConfigureAwait(false);

    private async Task<string> KeyAsync(string folder, string name, CancellationToken ct) =>
        $"users/{await signals.OwnerIdAsync(ct).ConfigureAwait(false) ?? throw new InvalidOperationException("not signed in")}/hall/{folder.Trim('/')}/{name}";
}
