using System.Text.Json.Nodes;

namespace BrareTec.Menu;

/// <summary>Whether a location carries a dish: every location at the base price (shared, no
/// location prices), its own entry (own), none while others have one (absent), or switched off.</summary>
public enum Membership { Off, Absent, Own, Shared }

/// <summary>The rules of location membership over a dish's location prices: a location listed
/// there carries the dish (at that price); with none listed, every location does.</summary>
public static class MenuMembership
{
    private const long SpacingMs = 1_500;

    public static Membership State(IReadOnlyDictionary<string, double> prices, string locationId) =>
        prices.Count == 0 ? Membership.Shared
        : prices.TryGetValue(locationId, out var p) ? (p < 0 ? Membership.Off : Membership.Own)
        : Membership.Absent;

    public static double? OwnPrice(IReadOnlyDictionary<string, double> prices, string locationId) =>
        prices.TryGetValue(locationId, out var p) && p >= 0 ? p : null;

    public static IReadOnlyDictionary<string, double> WithOwnPrice(IReadOnlyDictionary<string, double> prices, string locationId, double? price)
    {
        var next = new Dictionary<string, double>(prices);
        if (price is { } p) next[locationId] = p; else next.Remove(locationId);
        return next;
    }

    /// <summary>Taking the dish out here would leave no location listed (so it would be everywhere).</summary>
    public static bool RemovesLast(IReadOnlyDictionary<string, double> prices, string locationId) =>
        prices.Count == 1 && prices.ContainsKey(locationId);

    /// <summary>The change of the location prices: in (at the remembered price, else the base
    /// price) or out (null).</summary>
    public static IReadOnlyDictionary<string, double?> Patch(string locationId, bool member, double? basePrice, double? restorePrice) =>
        new Dictionary<string, double?> { [locationId] = member ? restorePrice ?? basePrice ?? 0 : null };

    public static IReadOnlyDictionary<string, double> Apply(IReadOnlyDictionary<string, double> prices, IReadOnlyDictionary<string, double?> patch)
    {
        var next = new Dictionary<string, double>(prices);
        foreach (var (k, v) in patch)
            if (v is { } p) next[k] = p; else next.Remove(k);
        return next;
    }

    /// <summary>How long a membership write must wait after the last one to the same dish.</summary>
    public static long WriteDelay(long? lastMs, long nowMs) => lastMs is { } last ? Math.Max(0, last + SpacingMs - nowMs) : 0;

    /// <summary>The editor's prices after a written change: the stored ones become the original;
    /// the draft keeps its own edits with the change made.</summary>
    public static (IReadOnlyDictionary<string, double> Original, IReadOnlyDictionary<string, double> Draft) SyncEditor(
        IReadOnlyDictionary<string, double> original, IReadOnlyDictionary<string, double> draft,
        IReadOnlyDictionary<string, double> merged, IReadOnlyDictionary<string, double?> patch) =>
        (merged, Apply(draft, patch));
}

/// <summary>What the membership writer needs of the menu: the stored dish, a whole write, the clock.</summary>
public interface IMembershipApi
{
    Task<EditableDish> LoadDishAsync(string itemId, CancellationToken ct);
    Task<bool> WriteFullAsync(string categoryId, string itemId, JsonObject menuItem, CancellationToken ct = default);
    string NowIso();
}

/// <summary>A membership write that failed; <see cref="Offline"/> when for want of network.</summary>
public sealed class MembershipWriteException(string message, bool offline, Exception? inner = null) : Exception(message, inner)
{
    public bool Offline { get; } = offline;
}

public static class MembershipWriter
{
    /// <summary>Puts the dish in or out of the location's menu over the stored dish; the location
    /// prices written and the change made.</summary>
    public static async Task<(IReadOnlyDictionary<string, double>, IReadOnlyDictionary<string, double?>)> WriteAsync(
        IMembershipApi api, string itemId, string categoryId, string locationId, bool member, double? restorePrice, CancellationToken ct)
    {
        var canon = await api.LoadDishAsync(itemId, ct).ConfigureAwait(false);
        if (canon.CanonUnknown) throw new MembershipWriteException("menu item " + itemId + ": stored dish unknown", false);
        var patch = MenuMembership.Patch(locationId, member, canon.Price, restorePrice);
        var merged = MenuMembership.Apply(canon.LocationPrices, patch);
        var item = DishCodec.ToMenuItemJson(canon with { LocationPrices = merged }, api.NowIso(), canon);
        if (!await api.WriteFullAsync(categoryId, itemId, item, ct).ConfigureAwait(false))
            throw new MembershipWriteException("menu item " + itemId + ": not written", false);
        return (merged, patch);
    }

    /// <summary>Whether the stored dish shows the change; null when it cannot be read.</summary>
    public static async Task<bool?> LandedAsync(IMembershipApi api, string itemId, string locationId, bool member, CancellationToken ct)
    {
        try
        {
            var canon = await api.LoadDishAsync(itemId, ct).ConfigureAwait(false);
            return canon.CanonUnknown ? null : canon.LocationPrices.ContainsKey(locationId) == member;
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }
}

/// <summary>A membership change made without network, waiting to be sent.</summary>
public sealed record QueuedMembership
{
    public required string ItemId { get; init; }
    public required string Owner { get; init; }
    public string Name { get; init; } = "";
    public string CategoryId { get; init; } = "";
    public required string LocationId { get; init; }
    public bool Member { get; init; }
    public bool WasMember { get; init; }
    public double? RestorePrice { get; init; }
    public long QueuedAtMs { get; init; }
}

public static class MembershipOutbox
{
    /// <summary>The list with <paramref name="q"/> in place of the entry of the same dish, location
    /// and owner (keeping what that entry replaced); a change back to it leaves none.</summary>
    public static IReadOnlyList<QueuedMembership> Enqueue(IReadOnlyList<QueuedMembership> list, QueuedMembership q)
    {
        var held = list.FirstOrDefault(x => x.ItemId == q.ItemId && x.LocationId == q.LocationId && x.Owner == q.Owner);
        if (held is null) return [.. list, q];
        var rest = list.Where(x => x != held).ToList();
        return q.Member == held.WasMember ? rest : [.. rest, q with { WasMember = held.WasMember }];
    }

    /// <summary>The membership queued for the dish at the location; null when none is.</summary>
    public static bool? Pending(IReadOnlyList<QueuedMembership> all, string owner, string itemId, string locationId) =>
        all.LastOrDefault(q => q.Owner == owner && q.ItemId == itemId && q.LocationId == locationId)?.Member;

    public static MenuOutbox.Verdict VerdictOf(QueuedMembership q, IReadOnlyDictionary<string, double> prices, long nowMs) =>
        prices.ContainsKey(q.LocationId) == q.Member ? MenuOutbox.Verdict.Landed : MenuOutbox.Verdict.Write;

    public static JsonNode? Encode(QueuedMembership q) => new JsonObject
    {
        ["itemId"] = q.ItemId, ["owner"] = q.Owner, ["name"] = q.Name, ["categoryId"] = q.CategoryId, ["locationId"] = q.LocationId,
        ["member"] = q.Member, ["wasMember"] = q.WasMember, ["restorePrice"] = q.RestorePrice, ["queuedAt"] = q.QueuedAtMs,
    };

    public static QueuedMembership? Decode(JsonNode n) =>
        (string?)n["itemId"] is { } id && (string?)n["owner"] is { } owner && (string?)n["locationId"] is { } loc
            ? new QueuedMembership
            {
                ItemId = id, Owner = owner, Name = (string?)n["name"] ?? "", CategoryId = (string?)n["categoryId"] ?? "", LocationId = loc,
                Member = (bool?)n["member"] ?? false, WasMember = (bool?)n["wasMember"] ?? false,
                RestorePrice = (double?)n["restorePrice"], QueuedAtMs = (long?)n["queuedAt"] ?? 0,
            }
            : null;
}
