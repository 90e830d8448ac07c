using System.Text.Json.Nodes;

namespace BrareTec.Menu;

/// <summary>An option (variant or add-on) of a dish that can be stopped: its key and its label.</summary>
public sealed record OptionRef(string Key, string Label);

/// <summary>One location's part of an option stop edit: stop (until a time, null until cancelled) or lift.</summary>
public readonly record struct OptionLocStop(bool Stop, string? Until);

/// <summary>A change of one option's stops, per location ("*" for every location).</summary>
public sealed record OptionStopEdit(string Key, IReadOnlyDictionary<string, OptionLocStop> Locs);

/// <summary>
/// The option stops of a dish, stored in its item as <c>optionStops: {key: {location: until}}</c>
/// (location "*": everywhere; until "": until cancelled).
/// </summary>
public static class OptionStops
{
    public const string Everywhere = "*";

    public static string VariantKey(string groupId, string variantId) => $"v:{groupId}:{variantId}";

    public static string AddonKey(string addonId) => $"a:{addonId}";

    /// <summary>The stoppable options of a stored dish: its variants, then its add-ons.</summary>
    public static IReadOnlyList<OptionRef> EntriesOf(JsonObject? raw, string locale)
    {
        var list = new List<OptionRef>();
        foreach (var g in (raw?["variantGroups"] as JsonArray ?? []).OfType<JsonObject>())
            foreach (var v in (g["variants"] as JsonArray ?? []).OfType<JsonObject>())
                list.Add(new OptionRef(VariantKey((string?)g["id"] ?? "", (string?)v["id"] ?? ""), $"{(string?)g["name"]}: {(string?)v["name"]}"));
        foreach (var a in (raw?["addons"] as JsonArray ?? []).OfType<JsonObject>())
            list.Add(new OptionRef(AddonKey((string?)a["id"] ?? ""), (string?)a["name"] ?? ""));
        return list;
    }

    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Parse(JsonObject? raw) =>
        (raw?["optionStops"] as JsonObject ?? []).Where(kv => kv.Value is JsonObject).ToDictionary(kv => kv.Key,
            kv => (IReadOnlyDictionary<string, string>)((JsonObject)kv.Value!).Where(x => x.Value is JsonValue)
                .ToDictionary(x => x.Key, x => x.Value!.ToString()));

    /// <summary>The stops with <paramref name="edit"/> made.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Apply(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> map, OptionStopEdit edit)
    {
        var locs = new Dictionary<string, string>(map.GetValueOrDefault(edit.Key) ?? new Dictionary<string, string>());
        foreach (var (loc, s) in edit.Locs)
            if (s.Stop) locs[loc] = s.Until ?? ""; else locs.Remove(loc);
        var next = map.ToDictionary(kv => kv.Key, kv => kv.Value);
        if (locs.Count == 0) next.Remove(edit.Key); else next[edit.Key] = locs;
        return next;
    }

    /// <summary>The stop of the option in force at <paramref name="loc"/>: everywhere, else here.</summary>
    public static StopState? StateOf(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> map, string key, string? loc, DateTimeOffset now)
    {
        if (map.GetValueOrDefault(key) is not { } locs) return null;
        var ms = now.ToUnixTimeMilliseconds();
        if (locs.TryGetValue(Everywhere, out var all) && MenuAvailability.StillAhead(all, ms)) return new StopState(StopScope.Everywhere, NullIfEmpty(all));
        if (loc is not null && locs.TryGetValue(loc, out var here) && MenuAvailability.StillAhead(here, ms)) return new StopState(StopScope.Here, NullIfEmpty(here));
        return null;
    }

    public static int OtherLocalStops(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> map, string key, string? loc, DateTimeOffset now) =>
        (map.GetValueOrDefault(key) ?? new Dictionary<string, string>())
            .Count(kv => kv.Key != Everywhere && kv.Key != loc && MenuAvailability.StillAhead(kv.Value, now.ToUnixTimeMilliseconds()));

    public static OptionStopEdit StopEdit(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> map, string key, string? loc,
        StopScope scope, string? until) =>
        new(key, new Dictionary<string, OptionLocStop> { [scope == StopScope.Everywhere || loc is null ? Everywhere : loc] = new(true, until) });

    /// <summary>Lifts the option's stop everywhere and here.</summary>
    public static OptionStopEdit RestoreEdit(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> map, string key, string? loc)
    {
        var locs = map.GetValueOrDefault(key) ?? new Dictionary<string, string>();
        return new(key, locs.Keys.Where(k => k == Everywhere || k == loc).ToDictionary(k => k, _ => new OptionLocStop(false, null)));
    }

    /// <summary>The edit that puts back what <paramref name="edit"/> changes.</summary>
    public static OptionStopEdit Inverse(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> map, OptionStopEdit edit)
    {
        var locs = map.GetValueOrDefault(edit.Key) ?? new Dictionary<string, string>();
        return new(edit.Key, edit.Locs.Keys.ToDictionary(k => k,
            k => locs.TryGetValue(k, out var u) ? new OptionLocStop(true, NullIfEmpty(u)) : new OptionLocStop(false, null)));
    }

    /// <summary>True when the stops already show <paramref name="edit"/>.</summary>
    public static bool Shows(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> map, OptionStopEdit edit)
    {
        var locs = map.GetValueOrDefault(edit.Key) ?? new Dictionary<string, string>();
        return edit.Locs.All(kv => kv.Value.Stop
            ? locs.TryGetValue(kv.Key, out var u) && NullIfEmpty(u) == NullIfEmpty(kv.Value.Until)
            : !locs.ContainsKey(kv.Key));
    }

    /// <summary>The merge patch writing <paramref name="edit"/> into a stored dish.</summary>
    public static JsonObject DeltaOf(OptionStopEdit edit) => new()
    {
        ["optionStops"] = new JsonObject
        {
            [edit.Key] = new JsonObject(edit.Locs.Select(kv => KeyValuePair.Create(kv.Key, kv.Value.Stop ? (JsonNode?)(kv.Value.Until ?? "") : null))),
        },
    };

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}

/// <summary>What the option stop writer needs of the menu: the stored dish, a delta write, the clock.</summary>
public interface IOptionStopApi
{
    Task<JsonObject?> LoadCanonAsync(string itemId, CancellationToken ct = default);
    Task<bool> WriteDeltaAsync(string categoryId, string itemId, JsonObject delta, CancellationToken ct = default);
    DateTimeOffset Now { get; }
}

public static class OptionStopWriter
{
    /// <summary>Writes the edit over the stored dish; the stops now shown, or null when the write
    /// was refused. A read without network throws.</summary>
    public static async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>?> WriteAsync(
        IOptionStopApi api, string itemId, string categoryId, OptionStopEdit edit, CancellationToken ct)
    {
        var canon = await api.LoadCanonAsync(itemId, ct).ConfigureAwait(false);
        if (!await api.WriteDeltaAsync(categoryId, itemId, OptionStops.DeltaOf(edit), ct).ConfigureAwait(false)) return null;
        return OptionStops.Apply(OptionStops.Parse(canon), edit);
    }

    /// <summary>The stored stops, and whether they do not show the edit (to be checked by hand);
    /// null when they cannot be read.</summary>
    public static async Task<(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Shown, bool ManualVerify)?> VerifyAsync(
        IOptionStopApi api, string itemId, OptionStopEdit edit, CancellationToken ct)
    {
        try
        {
            var shown = OptionStops.Parse(await api.LoadCanonAsync(itemId, ct).ConfigureAwait(false));
            return (shown, !OptionStops.Shows(shown, edit));
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }
}

/// <summary>An option stop made without network, waiting to be sent.</summary>
public sealed record QueuedOptionStop(string ItemId, string Key, string Owner, string Name, string Label, string CategoryId,
    OptionStopEdit Edit, OptionStopEdit Before, long QueuedAtMs);

public static class OptionStopOutbox
{
    public static QueuedOptionStop Of(string itemId, string owner, string itemName, string label, string categoryId,
        OptionStopEdit edit, OptionStopEdit inverse, long nowMs) =>
        new(itemId, edit.Key, owner, itemName, label, categoryId, edit, inverse, nowMs);

    /// <summary>The list with <paramref name="q"/> added, merged into the entry of the same option
    /// (keeping its earlier values).</summary>
    public static IReadOnlyList<QueuedOptionStop> Enqueue(IReadOnlyList<QueuedOptionStop> list, QueuedOptionStop q)
    {
        var held = list.FirstOrDefault(x => x.ItemId == q.ItemId && x.Key == q.Key && x.Owner == q.Owner);
        if (held is null) return [.. list, q];
        var locs = held.Edit.Locs.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var (k, v) in q.Edit.Locs) locs[k] = v;
        var before = q.Before.Locs.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var (k, v) in held.Before.Locs) before[k] = v;
        return [.. list.Where(x => x != held), held with { Edit = held.Edit with { Locs = locs }, Before = held.Before with { Locs = before } }];
    }

    public static OptionStopEdit ToEdit(QueuedOptionStop q) => q.Edit;

    public static MenuOutbox.Verdict VerdictOf(QueuedOptionStop q, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> canon, long nowMs) =>
        OptionStops.Shows(canon, q.Edit) ? MenuOutbox.Verdict.Landed
        : OptionStops.Shows(canon, q.Before) ? MenuOutbox.Verdict.Write
        : MenuOutbox.Verdict.Overtaken;

    public static JsonNode? Encode(QueuedOptionStop q) => new JsonObject
    {
        ["itemId"] = q.ItemId, ["key"] = q.Key, ["owner"] = q.Owner, ["name"] = q.Name, ["label"] = q.Label,
        ["categoryId"] = q.CategoryId, ["edit"] = Locs(q.Edit), ["before"] = Locs(q.Before), ["queuedAt"] = q.QueuedAtMs,
    };

    public static QueuedOptionStop? Decode(JsonNode n) =>
        (string?)n["itemId"] is { } id && (string?)n["key"] is { } key && (string?)n["owner"] is { } owner
            ? new QueuedOptionStop(id, key, owner, (string?)n["name"] ?? "", (string?)n["label"] ?? "", (string?)n["categoryId"] ?? "",
                new OptionStopEdit(key, Locs(n["edit"])), new OptionStopEdit(key, Locs(n["before"])), (long?)n["queuedAt"] ?? 0)
            : null;

    private static JsonObject Locs(OptionStopEdit e) =>
        new(e.Locs.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)new JsonObject { ["stop"] = kv.Value.Stop, ["until"] = kv.Value.Until })));

    private static IReadOnlyDictionary<string, OptionLocStop> Locs(JsonNode? n) =>
        (n as JsonObject ?? []).Where(kv => kv.Value is JsonObject)
            .ToDictionary(kv => kv.Key, kv => new OptionLocStop((bool?)kv.Value!["stop"] ?? false, (string?)kv.Value["until"]));
}
