using System.Text.Json.Nodes;
using BrareTec.Data;
using Garvora.Core.Models;
using Garvora.Core.Staff;
using Garvora.Sync;

namespace BrareTec.Codes;

/// <summary>A client code: a QR link to one location's menu, with its service fee and options.</summary>
public sealed record ClientCode
{
    public required string Id { get; init; }
    public string? Name { get; init; }
    public string? LocationId { get; init; }
    public string? LocationName { get; init; }
    public int? SortOrder { get; init; }
    public bool ServiceFeeEnabled { get; init; }
    public double ServiceFeeValue { get; init; }
    /// <summary>"fixed" or "percentage".</summary>
    public string ServiceFeeType { get; init; } = "fixed";
    public bool MenuLanguagesEnabled { get; init; }
    public bool HasCustomMenu { get; init; }
    public bool HasDeliveryOverride { get; init; }
    /// <summary>A code is active unless switched off.</summary>
    public bool IsActive { get; init; } = true;
    public int UsageCount { get; init; }

    /// <summary>The guest's link: the codes host and the code in capitals.</summary>
    public string PublicUrl(string host) =>
        (host.Contains("://") ? host.TrimEnd('/') : "https://" + host.TrimEnd('/')) + "/" + Id.ToUpperInvariant();

    /// <summary>What the QR code holds: the guest's link.</summary>
    public string QrContent(string host) => PublicUrl(host);

    internal static ClientCode? Parse(JsonObject o) => (string?)o["id"] is { Length: > 0 } id
        ? new ClientCode
        {
            Id = id,
            Name = (string?)o["name"],
            LocationId = (string?)o["locationId"],
            LocationName = (string?)o["locationName"],
            SortOrder = (int?)Num(o["sortOrder"]),
            ServiceFeeEnabled = (bool?)o["serviceFeeEnabled"] ?? false,
            ServiceFeeValue = Num(o["serviceFeeValue"]) ?? 0,
            ServiceFeeType = (string?)o["serviceFeeType"] == "percentage" ? "percentage" : "fixed",
            MenuLanguagesEnabled = (bool?)o["menuLanguagesEnabled"] ?? false,
            HasCustomMenu = o["customMenuId"] is JsonValue,
            HasDeliveryOverride = o["delivery"] is JsonObject,
            IsActive = (bool?)o["isActive"] ?? true,
            UsageCount = (int?)Num(o["usageCount"]) ?? 0,
        }
        : null;

    private static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
}

/// <summary>
/// Client codes (QR links to a location's menu), within the locations the staff member may see:
/// the codes function lists them, each is a document <see cref="CodeKey"/> changed by sync signals.
/// </summary>
public sealed class ClientCodesRepository(BusinessEnv env, StaffScope scope)
{
    private const string IdAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    public BusinessEnv Env { get; } = env;
    public StaffScope Scope { get; } = scope;

    /// <summary>Why the last list read is empty of locations (None when there are some).</summary>
    public StaffLocationsEmpty Notice { get; private set; }

    public static string CodeKey(string owner, string id) => $"users/{owner}/client-codes/{id}.json";

    /// <summary>Calls back with the last list (if any), then with the list read now.</summary>
    public async Task LoadAsync(Action<Snapshot<IReadOnlyList<ClientCode>>> onSnap, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        await Env.Cache.LoadAsync<IReadOnlyList<ClientCode>>("client-codes/" + owner, async c =>
        {
            var isOwner = await Scope.IsOwnerAsync(c).ConfigureAwait(false);
            var reply = BusinessEnv.ParseObject(await Env.ApiOkAsync(HttpMethod.Get, "/client-codes", null, c).ConfigureAwait(false)) ?? [];
            Notice = (int?)reply["locations"] is > 0 ? StaffLocationsEmpty.None
                : isOwner ? StaffLocationsEmpty.NoLocations : StaffLocationsEmpty.NonManager;
            return (reply["codes"] as JsonArray ?? []).OfType<JsonObject>().Select(ClientCode.Parse).OfType<ClientCode>()
                .OrderBy(x => x.SortOrder ?? int.MaxValue).ThenBy(x => x.Name, StringComparer.CurrentCulture).ToList();
        }, [], snap =>
        {
            if (snap.Failure is not null && snap.Value.Count == 0) Notice = StaffLocationsEmpty.ReadFailed;
            onSnap(snap);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Makes a new code with an id none of <paramref name="existingIds"/> has.</summary>
    public async Task<(string Id, SignalResult Result)> CreateCodeAsync(string name, string locationId, int sortOrder,
        bool feeOn, double fee, string feeType, bool languages, HashSet<string> existingIds, CancellationToken ct)
    {
        string id;
        do id = new string(Enumerable.Range(0, 6).Select(_ => IdAlphabet[Random.Shared.Next(IdAlphabet.Length)]).ToArray());
        while (existingIds.Contains(id));
        var patch = Fields(name, locationId, feeOn, fee, feeType, languages);
        patch["id"] = id;
        patch["sortOrder"] = sortOrder;
        patch["isActive"] = true;
        patch["createdAt"] = Env.NowIso();
        return (id, await SendAsync(id, patch, ct).ConfigureAwait(false));
    }

    public Task<SignalResult> UpdateCodeAsync(ClientCode code, string name, string locationId, bool feeOn, double fee,
        string feeType, bool languages, CancellationToken ct)
    {
        var patch = Fields(name, locationId, feeOn, fee, feeType, languages);
        patch["updatedAt"] = Env.NowIso();
        return SendAsync(code.Id, patch, ct);
    }

    public Task<SignalResult> DeleteCodeAsync(string id, CancellationToken ct) => SendAsync(id, null, ct);

    private static JsonObject Fields(string name, string locationId, bool feeOn, double fee, string feeType, bool languages) => new()
    {
        ["name"] = name, ["locationId"] = locationId, ["serviceFeeEnabled"] = feeOn,
        ["serviceFeeValue"] = Math.Round(fee, 2), ["serviceFeeType"] = feeType == "percentage" ? "percentage" : "fixed",
        ["menuLanguagesEnabled"] = languages,
    };

    private async Task<SignalResult> SendAsync(string id, JsonObject? patch, CancellationToken ct) =>
        await Env.Signals.SendAsync(SyncQueueKind.Codes, CodeKey(await Env.OwnerIdAsync(ct).ConfigureAwait(false), id), patch, ct)
            .ConfigureAwait(false);
}
