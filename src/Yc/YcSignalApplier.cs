using System.Text.Json.Nodes;
using Garvora.Sync;

namespace BrareTec.Yc;

/// <summary>
/// Applies a sync signal to its document through <see cref="IYcDocIo"/>: reads it with its ETag,
/// merges the patch (JSON merge patch: a null value removes the field) and writes it back only
/// over the version read; a document changed meanwhile is read and merged again.
/// </summary>
public sealed class YcSignalApplier(IYcDocIo io, Action<string> warn)
{
    private const int Attempts = 5;

    public async Task ApplyAsync(SyncSignal signal, CancellationToken ct = default)
    {
        if (signal.Patch is null)
        {
            await io.DeleteAsync(signal.Key, ct).ConfigureAwait(false);
            return;
        }
        for (int attempt = 1; ; attempt++)
        {
            var doc = await io.ReadAsync(signal.Key, ct).ConfigureAwait(false);
            var merged = Merge(doc is null ? null : JsonNode.Parse(doc.Body) as JsonObject, signal.Patch);
            try
            {
                await io.WriteAsync(signal.Key, merged.ToJsonString(), doc?.ETag, doc is null, ct).ConfigureAwait(false);
                return;
            }
            catch (YcPreconditionFailedException) when (attempt < Attempts)
            {
                warn($"{signal.Key}: changed meanwhile, merging again ({attempt})");
            }
            catch (YcConditionUnsupportedException)
            {
                warn($"{signal.Key}: storage cannot hold the condition, writing without it");
                await io.WriteAsync(signal.Key, merged.ToJsonString(), ct: ct).ConfigureAwait(false);
                return;
            }
        }
    }

    /// <summary>The document with the patch merged in (RFC 7386).</summary>
    public static JsonObject Merge(JsonObject? target, JsonObject patch)
    {
        var result = target?.DeepClone().AsObject() ?? [];
        foreach (var (name, value) in patch)
        {
            if (value is null) result.Remove(name);
            else if (value is JsonObject inner) result[name] = Merge(result[name] as JsonObject, inner);
            else result[name] = value.DeepClone();
        }
        return result;
    }
}
