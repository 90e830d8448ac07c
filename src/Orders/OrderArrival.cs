namespace BrareTec.Orders;

/// <summary>The new-order sound: none, once per order, or repeated until the order is opened.</summary>
public enum ArrivalSoundMode { Off, Once, Repeat }

public static class ArrivalSoundModes
{
    public static readonly IReadOnlyList<ArrivalSoundMode> All = Enum.GetValues<ArrivalSoundMode>();
    public static string Key(ArrivalSoundMode m) => m.ToString().ToLowerInvariant();

    /// <summary>The stored preference; once when unset or unknown.</summary>
    public static ArrivalSoundMode FromKey(string? key) =>
        Enum.TryParse<ArrivalSoundMode>(key, true, out var m) && Enum.IsDefined(m) ? m : ArrivalSoundMode.Once;
}

/// <summary>An order of the feed as the bell sees it.</summary>
public sealed record ArrivalEntry(string Id, string Status, int Items, decimal Total);

public sealed record ArrivalDecision(bool Ring);

/// <summary>
/// Decides when the new-order sound plays: once for each order that arrives new with something in
/// it (the first feed only primes), again every <c>repeatMs</c> while a new order waits unopened
/// (repeat mode), and later when the sound was due while the window was hidden.
/// </summary>
public sealed class OrderArrivalTracker(int repeatMs)
{
    private HashSet<string>? _rung;
    private readonly HashSet<string> _waiting = [];
    private long _lastRingMs;
    private bool _deferred;

    public ArrivalDecision OnFeed(IEnumerable<ArrivalEntry> entries, ArrivalSoundMode mode, long nowMs, bool audible)
    {
        var list = entries.ToList();
        var fresh = list.Where(e => e.Status.Trim().ToLowerInvariant() == "new" && e.Items > 0).ToList();
        bool first = _rung is null;
        _rung ??= [];
        var arrived = fresh.Where(e => _rung.Add(e.Id)).ToList();
        _waiting.IntersectWith(fresh.Select(e => e.Id));
        if (first) return new ArrivalDecision(false);
        foreach (var e in arrived) _waiting.Add(e.Id);
        if (arrived.Count == 0 || mode == ArrivalSoundMode.Off) return new ArrivalDecision(false);
        return new ArrivalDecision(Ring(nowMs, audible));
    }

    public bool OnTick(ArrivalSoundMode mode, long nowMs, bool audible)
    {
        if (mode == ArrivalSoundMode.Off) return false;
        if (_deferred) return Ring(nowMs, audible);
        return mode == ArrivalSoundMode.Repeat && _waiting.Count > 0 && nowMs - _lastRingMs >= repeatMs && Ring(nowMs, audible);
    }

    public void OnModeChanged(ArrivalSoundMode mode)
    {
        if (mode == ArrivalSoundMode.Off) _deferred = false;
    }

    /// <summary>The order was opened: it no longer calls.</summary>
    public void Acknowledge(string id) => _waiting.Remove(id);

    private bool Ring(long nowMs, bool audible)
    {
        _deferred = !audible;
        if (!audible) return false;
        _lastRingMs = nowMs;
        return true;
    }
}
