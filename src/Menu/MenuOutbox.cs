using System.Net.Http;
using System.Text.Json.Nodes;
using BrareTec.Data;
using Garvora.Core.Storage;

namespace BrareTec.Menu;

/// <summary>A quick edit made without network, waiting to be sent: the edit, and the values it
/// replaced (to tell, when sent, whether someone else changed the dish meanwhile).</summary>
public sealed record QueuedEdit(string ItemId, string Owner, string Name, string? CategoryId, PendingEdit Edit, PendingEdit Before, long QueuedAtMs);

/// <summary>The rules of the quick-edit outbox.</summary>
public static class MenuOutbox
{
    /// <summary>What to do with a queued edit against the stored dish: write it; drop it as landed
    /// (the dish already shows it); drop it as overtaken (the dish changed meanwhile) or expired
    /// (a stop whose term has passed).</summary>
    public enum Verdict { Write, Landed, Overtaken, Expired }

    public static QueuedEdit Of(DishSummary dish, PendingEdit edit, PendingEdit inverse, string owner, string name, long nowMs) =>
        new(dish.Id, owner, name, dish.CategoryId, edit, inverse, nowMs);

    /// <summary>The list with <paramref name="q"/> added: merged into the entry of the same dish and
    /// owner (keeping that entry's earlier values), which goes when the merged edit only puts back
    /// what was there.</summary>
    public static IReadOnlyList<QueuedEdit> Enqueue(IReadOnlyList<QueuedEdit> list, QueuedEdit q)
    {
        var i = list.ToList().FindIndex(x => x.ItemId == q.ItemId && x.Owner == q.Owner);
        if (i < 0) return [.. list, q];
        var held = list[i];
        var merged = held with { Edit = held.Edit.MergedWith(q.Edit), Before = q.Before.MergedWith(held.Before), Name = q.Name };
        var rest = list.Where((_, j) => j != i);
        return IsNoop(merged) ? rest.ToList() : [.. rest, merged];
    }

    /// <summary>The queued edit as an overlay that lives <paramref name="lifetimeMs"/> from now.</summary>
    public static PendingEdit ToPending(QueuedEdit q, long nowMs, long lifetimeMs) => q.Edit with { ExpiresAtMs = nowMs + lifetimeMs };

    public static Verdict VerdictOf(QueuedEdit q, double? price, IReadOnlyDictionary<string, double> locationPrices,
        bool stoplist, string? until, IReadOnlyDictionary<string, string> stopByLocation, long nowMs)
    {
        var canon = new DishSummary(q.ItemId, q.Name, new Dictionary<string, string>(), price, "active", 0, q.CategoryId, 0, null,
            stoplist, until, locationPrices, stopByLocation, null);
        if (MenuQuick.Reflects(canon, q.Edit)) return Verdict.Landed;
        var stops = q.Edit.LocationStops.Values.Append(q.Edit.Stoplist == true ? q.Edit.StoplistUntil : null).OfType<string>();
        if (stops.Any(u => u.Length > 0 && !MenuAvailability.StillAhead(u, nowMs)) && !q.Edit.HasPrice) return Verdict.Expired;
        return MenuQuick.Reflects(canon, q.Before) ? Verdict.Write : Verdict.Overtaken;
    }

    /// <summary>The location stops of a stored dish.</summary>
    public static IReadOnlyDictionary<string, string> StopByLocationOf(JsonObject? raw) =>
        (raw?["stoplistByLocation"] as JsonObject ?? []).Where(kv => kv.Value is JsonValue)
            .ToDictionary(kv => kv.Key, kv => kv.Value!.ToString());

    /// <summary>A failure for want of network (anywhere in the chain of causes).</summary>
    public static bool IsOfflineError(Exception e)
    {
        for (Exception? x = e; x is not null; x = x.InnerException)
            if (x is OfflineWriteException || (x is HttpRequestException h && StorageReadFailures.Classify(h) == StorageReadFailure.Network))
                return true;
        return false;
    }

    private static bool IsNoop(QueuedEdit q)
    {
        var before = MenuQuick.Apply(new DishSummary(q.ItemId, "", new Dictionary<string, string>(), null, "active", 0, null, 0, null,
            false, null, null, null, null), q.Before);
        return MenuQuick.Reflects(before, q.Edit);
    }

    internal static JsonNode Encode(QueuedEdit q) => new JsonObject
    {
        ["itemId"] = q.ItemId, ["owner"] = q.Owner, ["name"] = q.Name, ["categoryId"] = q.CategoryId,
        ["edit"] = EncodeEdit(q.Edit), ["before"] = EncodeEdit(q.Before), ["queuedAt"] = q.QueuedAtMs,
    };

    internal static QueuedEdit? Decode(JsonNode n) =>
        (string?)n["itemId"] is { } id && (string?)n["owner"] is { } owner && n["edit"] is JsonObject e && n["before"] is JsonObject b
            ? new QueuedEdit(id, owner, (string?)n["name"] ?? "", (string?)n["categoryId"], DecodeEdit(e), DecodeEdit(b), (long?)n["queuedAt"] ?? 0)
            : null;

    private static JsonObject EncodeEdit(PendingEdit e) => new()
    {
        ["expiresAt"] = e.ExpiresAtMs, ["hasPrice"] = e.HasPrice, ["price"] = e.Price, ["priceLocation"] = e.PriceLocation,
        ["stoplist"] = e.Stoplist, ["stoplistUntil"] = e.StoplistUntil,
        ["locationStops"] = new JsonObject(e.LocationStops.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
    };

    private static PendingEdit DecodeEdit(JsonObject o) => new((long?)o["expiresAt"] ?? 0)
    {
        HasPrice = (bool?)o["hasPrice"] ?? false,
        Price = (double?)o["price"],
        PriceLocation = (string?)o["priceLocation"],
        Stoplist = (bool?)o["stoplist"],
        StoplistUntil = (string?)o["stoplistUntil"],
        LocationStops = (o["locationStops"] as JsonObject ?? []).ToDictionary(kv => kv.Key, kv => (string?)kv.Value),
    };
}

/// <summary>The quick-edit outbox file (menu-outbox.json).</summary>
public sealed class MenuOutboxStore(string path)
{
    private readonly OfflineQueueStore<QueuedEdit> _file = new(path, MenuOutbox.Encode, MenuOutbox.Decode);

    public IReadOnlyList<QueuedEdit> Load() => _file.Load();

    public void Save(IReadOnlyList<QueuedEdit> list) => _file.Save(list);
}
