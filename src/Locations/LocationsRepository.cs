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
}
