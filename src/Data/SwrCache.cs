using System.Collections.Concurrent;
using Garvora.Core.Storage;

namespace BrareTec.Data;

/// <summary>Stale-while-revalidate for the session: a read shows the last value first, then reads
/// the network, keeps what it got and shows that. A failed network read shows the last value (or
/// the empty one) with the failure.</summary>
public sealed class SwrCache
{
    private readonly ConcurrentDictionary<string, object> _last = new();

    public async Task LoadAsync<T>(string key, Func<CancellationToken, Task<T>> fetch, T empty,
        Action<Snapshot<T>> onSnap, CancellationToken ct)
    {
        bool have = _last.TryGetValue(key, out var cached) && cached is T;
        if (have) onSnap(new Snapshot<T>((T)cached!, ReadSource.Cache));
        T fresh;
        try { fresh = await fetch(ct).ConfigureAwait(false); }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            onSnap(new Snapshot<T>(have ? (T)cached! : empty, ReadSource.Network, StorageReadFailures.Classify(e)));
            return;
        }
        if (fresh is not null) _last[key] = fresh;
        onSnap(new Snapshot<T>(fresh, ReadSource.Network));
    }
}
