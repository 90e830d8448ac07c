using System.Text.Json.Nodes;
using BrareTec.Data;
using Garvora.Sync;

namespace BrareTec.Menu;

/// <summary>A dish's portion counter at a location: how many were set and how many are left.</summary>
public sealed record PortionCounter(int Set, int Left)
{
    public bool Exhausted => Left <= 0;
}

/// <summary>A location's portion counters as last read (<see cref="Known"/> once read).</summary>
public sealed record PortionsEntry(bool Known, IReadOnlyDictionary<string, PortionCounter> CountersMap)
{
    public static readonly PortionsEntry Empty = new(false, new Dictionary<string, PortionCounter>());

    public PortionCounter? Of(string itemId) => CountersMap.GetValueOrDefault(itemId);
}

/// <summary>The portion counters of the session's account, a document per location
/// (<c>users/{owner}/portions/{location}.json</c>: <c>{counters:{item:{set,left}}}</c>).</summary>
public sealed class SessionPortionsStore(BusinessEnv env)
{
    public static string Key(string owner, string locationId) => $"users/{owner}/portions/{locationId}.json";

    public async Task<IReadOnlyDictionary<string, PortionCounter>> ReadAsync(string locationId, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var doc = BusinessEnv.ParseObject(await env.ReadOrNullAsync(Key(owner, locationId), ct).ConfigureAwait(false));
        return (doc?["counters"] as JsonObject ?? []).Where(kv => kv.Value is JsonObject)
            .ToDictionary(kv => kv.Key, kv => new PortionCounter((int?)kv.Value!["set"] ?? 0, (int?)kv.Value["left"] ?? 0));
    }

    /// <summary>Sets the counter (null removes it).</summary>
    public async Task<Garvora.Core.Models.SignalResult> WriteAsync(string locationId, string itemId, PortionCounter? counter, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var patch = new JsonObject
        {
            ["counters"] = new JsonObject { [itemId] = counter is null ? null : new JsonObject { ["set"] = counter.Set, ["left"] = counter.Left } },
        };
        return await env.Signals.SendAsync(SyncQueueKind.Menu, Key(owner, locationId), patch, ct).ConfigureAwait(false);
    }
}

/// <summary>The portion counters per location for every screen of a session; a location is read
/// again at most every <c>minSeconds</c>.</summary>
public sealed class PortionsController(SessionPortionsStore store, TimeProvider clock, int minSeconds)
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, PortionsEntry> _entries = [];
    private readonly Dictionary<string, DateTimeOffset> _readAt = [];

    public event Action? Changed;

    public PortionsEntry EntryOf(string locationId)
    {
        lock (_gate) return _entries.GetValueOrDefault(locationId) ?? PortionsEntry.Empty;
    }

    public async Task RefreshAsync(string locationId, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        lock (_gate)
        {
            if (_readAt.TryGetValue(locationId, out var at) && now - at < TimeSpan.FromSeconds(minSeconds)) return;
            _readAt[locationId] = now;
        }
        var counters = await store.ReadAsync(locationId, ct).ConfigureAwait(false);
        lock (_gate) _entries[locationId] = new PortionsEntry(true, counters);
        Changed?.Invoke();
    }

    /// <summary>Sets the dish's counter to <paramref name="count"/> portions (<paramref name="left"/>
    /// of them left, all by default; null count removes it) and tells <paramref name="onPrevious"/>
    /// what the counter was.</summary>
    public async Task SetAsync(string locationId, string itemId, int? count, int? left, Action<PortionCounter?> onPrevious, CancellationToken ct)
    {
        var previous = EntryOf(locationId).Of(itemId);
        var next = count is { } n ? new PortionCounter(n, Math.Min(left ?? n, n)) : null;
        Apply(locationId, itemId, next);
        var r = await store.WriteAsync(locationId, itemId, next, ct).ConfigureAwait(false);
        if (!r.Success)
        {
            Apply(locationId, itemId, previous);
            throw new InvalidOperationException(r.Error ?? r.Reason ?? r.DeliveryStatus);
        }
        onPrevious(previous);
    }

    private void Apply(string locationId, string itemId, PortionCounter? counter)
    {
        lock (_gate)
        {
            var map = new Dictionary<string, PortionCounter>(EntryOf(locationId).CountersMap);
            if (counter is null) map.Remove(itemId); else map[itemId] = counter;
            _entries[locationId] = new PortionsEntry(true, map);
        }
        Changed?.Invoke();
    }
}
