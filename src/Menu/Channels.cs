using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Locations;
using Garvora.Core.Models;
using Garvora.Sync;

namespace BrareTec.Menu;

/// <summary>Where the menu is sold besides the hall: the web menu and delivery platforms.</summary>
public enum SalesChannel { Web, Wolt, Glovo, Bolt, Yandex }

/// <summary>The web ordering modes a dish can be hidden from.</summary>
public enum WebHideMode { Delivery, Pickup, DineIn }

public static class SalesChannels
{
    public static readonly IReadOnlyList<WebHideMode> HideModes = Enum.GetValues<WebHideMode>();

    public static string Wire(WebHideMode m) => m switch { WebHideMode.Delivery => "delivery", WebHideMode.Pickup => "pickup", _ => "dine_in" };

    public static string Wire(SalesChannel c) => c.ToString().ToLowerInvariant();

    public static bool IsPlatform(SalesChannel c) => c != SalesChannel.Web;

    internal static SalesChannel? ChannelFromWire(string? wire) =>
        Enum.GetValues<SalesChannel>().Cast<SalesChannel?>().FirstOrDefault(c => Wire(c!.Value) == wire);

    internal static WebHideMode? ModeFromWire(string? wire) =>
        HideModes.Cast<WebHideMode?>().FirstOrDefault(m => Wire(m!.Value) == wire);
}

/// <summary>Who may change a channel: the web menu anyone who edits the menu, platforms only the owner.</summary>
public static class ChannelRights
{
    public static bool CanEdit(SalesChannel channel, bool isOwner, string? role) => !SalesChannels.IsPlatform(channel) || isOwner;
}

/// <summary>A dish's or category's state in one channel: hidden, the web modes it is hidden from
/// (<see cref="Modes"/> reads them, empty when none), and its own price there.</summary>
public sealed record ChannelState(bool Hidden, IReadOnlySet<WebHideMode>? HiddenModes, double? Price)
{
    public static readonly ChannelState Default = new(false, null, null);

    public IReadOnlySet<WebHideMode> Modes => HiddenModes ?? new HashSet<WebHideMode>();

    internal JsonObject ToJson() => new()
    {
        ["hidden"] = Hidden, ["price"] = Price,
        ["hiddenModes"] = HiddenModes is { Count: > 0 } m ? new JsonArray(m.Select(x => (JsonNode?)SalesChannels.Wire(x)).ToArray()) : null,
    };

    internal static ChannelState Parse(JsonNode? n) => n is JsonObject o
        ? new ChannelState((bool?)o["hidden"] ?? false,
            o["hiddenModes"] is JsonArray a ? a.Select(x => SalesChannels.ModeFromWire((string?)x)).OfType<WebHideMode>().ToHashSet() : null,
            (double?)o["price"])
        : Default;
}

public sealed record ChannelSummary(bool AnyHidden);

/// <summary>A location's channel states: per channel, items and categories by id.</summary>
public sealed record ChannelsData(bool WebKnown, IReadOnlyList<SalesChannel> ConnectedList, JsonObject Doc)
{
    public static readonly ChannelsData Empty = new(false, [], new JsonObject());

    /// <summary>The web menu once read, and the connected platforms.</summary>
    public IReadOnlyList<SalesChannel> Channels => WebKnown ? [SalesChannel.Web, .. ConnectedList] : ConnectedList;

    public ChannelState Item(SalesChannel ch, string itemId) => ChannelState.Parse(Doc[SalesChannels.Wire(ch)]?["items"]?[itemId]);

    public ChannelState Category(SalesChannel ch, string categoryId) => ChannelState.Parse(Doc[SalesChannels.Wire(ch)]?["categories"]?[categoryId]);

    /// <summary>Whether any channel hides the dish, or its category.</summary>
    public ChannelSummary Summary(string itemId, string? categoryId) => new(Channels.Any(ch =>
        Item(ch, itemId).Hidden || (categoryId is not null && Category(ch, categoryId).Hidden)));
}

/// <summary>A channel write in flight or failed (with its retry).</summary>
public sealed record ChannelWrite(bool Pending, string? Failure, Action? Retry);

public sealed record ChannelsEntry(ChannelsData Data, bool Loading, bool Partial, IReadOnlyDictionary<string, ChannelWrite> WritesMap)
{
    public static readonly ChannelsEntry Empty = new(ChannelsData.Empty, false, false, new Dictionary<string, ChannelWrite>());
}

/// <summary>The channel states of the account's locations: a document per location
/// (<c>users/{owner}/channels/{location}.json</c>), the connected platforms from the location's
/// profile (<c>platforms</c>).</summary>
public sealed class ChannelsRepository(BusinessEnv env, LocationsRepository locations)
{
    public LocationsRepository Locations { get; } = locations;

    public static string Key(string owner, string locationId) => $"users/{owner}/channels/{locationId}.json";

    /// <summary>The location's channels; <c>Partial</c> when its platforms could not be read.</summary>
    public async Task<(ChannelsData Data, bool Partial)> ReadAsync(string locationId, bool isOwner, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var doc = BusinessEnv.ParseObject(await env.ReadOrNullAsync(Key(owner, locationId), ct).ConfigureAwait(false)) ?? [];
        IReadOnlyList<SalesChannel> connected = [];
        var partial = false;
        if (isOwner)
        {
            try
            {
                var profile = BusinessEnv.ParseObject(await env.ReadOrNullAsync(LocationsRepository.LocProfileKey(owner, locationId), ct).ConfigureAwait(false));
                connected = (profile?["platforms"] as JsonArray ?? []).Select(n => SalesChannels.ChannelFromWire((string?)n))
                    .OfType<SalesChannel>().Where(SalesChannels.IsPlatform).Distinct().ToList();
            }
            catch (Exception e) when (e is HttpRequestException) { partial = true; }
        }
        return (new ChannelsData(true, connected, doc), partial);
    }

    public async Task<SignalResult> WriteAsync(string locationId, SalesChannel ch, string? itemId, string? categoryId, ChannelState state, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var group = itemId is not null ? "items" : "categories";
        var patch = new JsonObject { [SalesChannels.Wire(ch)] = new JsonObject { [group] = new JsonObject { [itemId ?? categoryId ?? ""] = null } } };
        // The state is written whole: first cleared, so dropped modes or a cleared price go too.
        var cleared = await env.Signals.SendAsync(SyncQueueKind.Menu, Key(owner, locationId), patch, ct).ConfigureAwait(false);
        if (!cleared.Success) return cleared;
        patch[SalesChannels.Wire(ch)]![group]![itemId ?? categoryId ?? ""] = state.ToJson();
        return await env.Signals.SendAsync(SyncQueueKind.Menu, Key(owner, locationId), patch, ct).ConfigureAwait(false);
    }
}

/// <summary>The channel states per location for every screen of a session, with optimistic writes.</summary>
public sealed class ChannelController(ChannelsRepository repository)
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, ChannelsEntry> _entries = [];

    public event Action? Changed;

    public static string Key(SalesChannel ch, string? itemId, string? categoryId) =>
        SalesChannels.Wire(ch) + "|" + (itemId ?? "") + "|" + (itemId is null ? categoryId ?? "" : "");

    public ChannelsEntry EntryOf(string locationId)
    {
        lock (_gate) return _entries.GetValueOrDefault(locationId) ?? ChannelsEntry.Empty;
    }

    public async Task RefreshAsync(string locationId, bool isOwner, CancellationToken ct)
    {
        Update(locationId, e => e with { Loading = true });
        try
        {
            var (data, partial) = await repository.ReadAsync(locationId, isOwner, ct).ConfigureAwait(false);
            Update(locationId, e => e with { Data = data, Partial = partial, Loading = false });
        }
        catch
        {
            Update(locationId, e => e with { Loading = false });
            throw;
        }
    }

    /// <summary>Shows <paramref name="next"/> at once and writes it; a failed write puts the old
    /// state back and keeps a failure line with a retry.</summary>
    public async Task SetAsync(string locationId, SalesChannel ch, string? itemId, string? categoryId, ChannelState next, CancellationToken ct)
    {
        var key = Key(ch, itemId, categoryId);
        var data = EntryOf(locationId).Data;
        var before = data.Doc.DeepClone() as JsonObject ?? [];
        Update(locationId, e => e with
        {
            Data = e.Data with { Doc = WithState(e.Data.Doc, ch, itemId, categoryId, next) },
            WritesMap = With(e.WritesMap, key, new ChannelWrite(true, null, null)),
        });
        SignalResult r;
        try { r = await repository.WriteAsync(locationId, ch, itemId, categoryId, next, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { r = new SignalResult(false, "failed", null, e.Message, e.Message); }
        Update(locationId, e => r.Success
            ? e with { WritesMap = With(e.WritesMap, key, null) }
            : e with
            {
                Data = e.Data with { Doc = before },
                WritesMap = With(e.WritesMap, key, new ChannelWrite(false, r.Error ?? r.Reason ?? r.DeliveryStatus,
                    () => _ = SetAsync(locationId, ch, itemId, categoryId, next, CancellationToken.None))),
            });
    }

    /// <summary>Forgets a failed write's line.</summary>
    public void Dismiss(string locationId, string key) => Update(locationId, e => e with { WritesMap = With(e.WritesMap, key, null) });

    private void Update(string locationId, Func<ChannelsEntry, ChannelsEntry> change)
    {
        lock (_gate) _entries[locationId] = change(_entries.GetValueOrDefault(locationId) ?? ChannelsEntry.Empty);
        Changed?.Invoke();
    }

    private static IReadOnlyDictionary<string, ChannelWrite> With(IReadOnlyDictionary<string, ChannelWrite> map, string key, ChannelWrite? w)
    {
        var next = new Dictionary<string, ChannelWrite>(map);
        if (w is null) next.Remove(key); else next[key] = w;
        return next;
    }

    private static JsonObject WithState(JsonObject doc, SalesChannel ch, string? itemId, string? categoryId, ChannelState state)
    {
        var copy = (JsonObject)doc.DeepClone();
        var channel = copy[SalesChannels.Wire(ch)] as JsonObject ?? [];
        copy[SalesChannels.Wire(ch)] = channel;
        var group = itemId is not null ? "items" : "categories";
        var entries = channel[group] as JsonObject ?? [];
        channel[group] = entries;
        entries[itemId ?? categoryId ?? ""] = state.ToJson();
        return copy;
    }
}
