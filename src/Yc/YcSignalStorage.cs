using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Sync;

namespace BrareTec.Yc;

/// <summary>
/// Where the sync signals land. In the owner's own circuit the session writes its data bucket
/// directly (read, merge, write); in the account circuit the documents are reached only through
/// presigned URLs, by the <see cref="YcSignalApplier"/>.
/// </summary>
public sealed class YcSignalStorage(IS3Storing storage, Func<bool> ownerCircuit, Func<string> dataBucket,
    Func<YcSignalApplier> applier) : ISignalStorage
{
    public async Task DeliverAsync(SyncSignal signal, CancellationToken ct)
    {
        if (!ownerCircuit())
        {
            await applier().ApplyAsync(signal, ct).ConfigureAwait(false);
            return;
        }
        var bucket = dataBucket();
        if (signal.Patch is null)
        {
            await storage.DeleteAsync(bucket, signal.Key, ct).ConfigureAwait(false);
            return;
        }
        JsonObject? doc;
        try { doc = JsonNode.Parse(await storage.DownloadTextAsync(bucket, signal.Key, ct).ConfigureAwait(false)) as JsonObject; }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { doc = null; }
        var merged = YcSignalApplier.Merge(doc, signal.Patch);
        await storage.PutBytesAsync(bucket, signal.Key, Encoding.UTF8.GetBytes(merged.ToJsonString()),
            "application/json", ct).ConfigureAwait(false);
    }
}
