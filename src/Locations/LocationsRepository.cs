using System.Text.Json.Nodes;
using BrareTec.Data;
using Garvora.Core.Models;
using Garvora.Core.Staff;
using Garvora.Sync;

namespace BrareTec.Locations;

/// <summary>
/// The account's locations: the list comes from the locations function (only the ones the staff
/// member may see), each location's profile is a document <see cref="LocProfileKey"/> in the data
/// bucket, changed by sync signals.
/// </summary>
public sealed class LocationsRepository(BusinessEnv env, StaffScope scope)
{
    private bool _readFailed;
    private bool _owner = true;

    public static string LocProfileKey(string owner, string locationId) => $"users/{owner}/locations/{locationId}.json";

    /// <summary>Calls back with the last list (if any), then with the list read now.</summary>
    public async Task LoadLocationsAsync(Action<Snapshot<IReadOnlyList<LocationInfo>>> onSnap, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        await env.Cache.LoadAsync<IReadOnlyList<LocationInfo>>("locations/" + owner, async c =>
        {
            _owner = await scope.IsOwnerAsync(c).ConfigureAwait(false);
            var body = await env.ApiOkAsync(HttpMethod.Get, "/locations", null, c).ConfigureAwait(false);
            return ((JsonNode.Parse(body) as JsonObject)?["locations"] as JsonArray ?? [])
                .OfType<JsonObject>().Select(LocationInfo.FromProfile).OfType<LocationInfo>().ToList();
        }, [], snap =>
        {
            if (snap.Source == ReadSource.Network) _readFailed = snap.Failure is not null;
            onSnap(snap);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Why a list of <paramref name="count"/> locations is empty.</summary>
    public StaffLocationsEmpty EmptyReason(int count) =>
        count > 0 ? StaffLocationsEmpty.None
        : _readFailed ? StaffLocationsEmpty.ReadFailed
        : !_owner ? StaffLocationsEmpty.NonManager
        : StaffLocationsEmpty.NoLocations;

    /// <summary>Merges <paramref name="patch"/> into the location's profile.</summary>
    public async Task<SignalResult> SaveLocationAsync(string id, JsonObject patch, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        return await env.Signals.SendAsync(SyncQueueKind.Locations, LocProfileKey(owner, id), patch, ct).ConfigureAwait(false);
    }
    /// <summary>Creates a location with a new id: its profile goes out as a sync signal.</summary>
    public async Task<(string Id, SignalResult Result)> CreateLocationAsync(string name, string currency, string country, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        var profile = new JsonObject
        {
            ["name"] = name, ["displayName"] = name,
            ["currency"] = currency.Length > 0 ? currency : "GEL", ["country"] = country,
            ["active"] = true, ["createdAt"] = env.NowIso(),
        };
        return (id, await SaveLocationAsync(id, profile, ct).ConfigureAwait(false));
    }

    public Task<SignalResult> ArchiveLocationAsync(string id, CancellationToken ct) =>
        SaveLocationAsync(id, new JsonObject { ["active"] = false }, ct);

    public Task<SignalResult> RestoreLocationAsync(string id, CancellationToken ct) =>
        SaveLocationAsync(id, new JsonObject { ["active"] = true }, ct);

    /// <summary>Calls back with the last profile read (if any), then with the stored one (null: none).</summary>
    public async Task LoadProfileRawAsync(string id, Action<Snapshot<JsonObject?>> onSnap, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var key = LocProfileKey(owner, id);
        await env.Cache.LoadAsync<JsonObject?>(key,
            async c => BusinessEnv.ParseObject(await env.ReadOrNullAsync(key, c).ConfigureAwait(false)),
            null, onSnap, ct).ConfigureAwait(false);
    }

    /// <summary>Connects an online-payment provider on the server with its credentials; throws when refused.</summary>
    public Task ConnectPaymentAsync(string id, string providerId, IReadOnlyDictionary<string, string> values, string mode, CancellationToken ct)
    {
        var creds = new JsonObject();
        foreach (var (k, v) in values) creds[k] = v;
        return env.ApiOkAsync(HttpMethod.Post, $"/locations/{Uri.EscapeDataString(id)}/payments/{Uri.EscapeDataString(providerId)}",
            new JsonObject { ["values"] = creds, ["mode"] = mode }, ct);
    }

    public Task DisconnectPaymentAsync(string id, string providerId, CancellationToken ct) =>
        env.ApiOkAsync(HttpMethod.Delete, $"/locations/{Uri.EscapeDataString(id)}/payments/{Uri.EscapeDataString(providerId)}", null, ct);
}
