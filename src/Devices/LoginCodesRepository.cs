/*
 * Reads and changes the owner's login codes through the backend's login-codes endpoint. Access
 * checks and listing go through ConnectErrors.CallAsync, which throws ConnectApiException on any
 * refusal. Deleting and creating call SendAsync directly and report failure as a SignalResult
 * instead. Creating picks a random six-character id in the client and PUTs the code under it,
 * drawing a new id when the backend answers 409.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Login;
using Garvora.Core.Models;

namespace BrareTec.Devices;

/// <summary>The owner's login codes (device and admin), kept by the backend under short ids that
/// are unique on the codes host.</summary>
public sealed class LoginCodesRepository(LoginApi api)
{
    private const string Path = "/devices/login-codes";
    /// <summary>
    /// 31 characters; it has no "i", "l", "o", "0" or "1". Six positions give 31^6 = 887,503,681
    /// possible ids.
    /// </summary>
    private const string IdAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    /// <summary>
    /// Any other "access" value, including a missing one, maps to NotAdmin.
    /// </summary>
    public async Task<LoginCodesAccess> AccessAsync(CancellationToken ct) =>
        (string?)(await ConnectErrors.CallAsync(api, HttpMethod.Get, Path + "/access", null, ct))["access"] switch
        {
            "allowed" => LoginCodesAccess.Allowed,
            "no_session" => LoginCodesAccess.NoSession,
            _ => LoginCodesAccess.NotAdmin,
        };

    public async Task<IEnumerable<LoginCodeItem>> LoadAsync(CancellationToken ct)
    {
        var o = await ConnectErrors.CallAsync(api, HttpMethod.Get, Path, null, ct);
        // A missing or non-array "items" gives an empty list; entries that are not JSON objects
        // are skipped.
        return (o["items"] as JsonArray ?? []).OfType<JsonObject>().Select(Item).ToList();
    }

    public async Task<SignalResult> DeleteAsync(string id, CancellationToken ct) =>
        Result(await api.SendAsync(HttpMethod.Delete, Path + "/" + Uri.EscapeDataString(id), null, ct));

    public Task<(string Id, SignalResult Result)> CreateDeviceAsync(NewDeviceCode code, HashSet<string> taken, CancellationToken ct) =>
        CreateAsync(new JsonObject
        {
            ["kind"] = "device", ["name"] = code.Name, ["targetPage"] = code.Target.Wire, ["expiresAt"] = code.ExpiresAt,
            ["locations"] = new JsonArray(code.LocationIds.Select(l => (JsonNode?)l).ToArray()),
            ["permissions"] = new JsonArray(code.Permissions.Select(p => (JsonNode?)p).ToArray()), ["pin"] = code.Pin,
        }, taken, ct);

    public Task<(string Id, SignalResult Result)> CreateAdminAsync(string name, string? pin, HashSet<string> taken, CancellationToken ct) =>
        CreateAsync(new JsonObject { ["kind"] = "admin", ["name"] = name, ["pin"] = pin }, taken, ct);

    /// <summary>Picks a free id and stores the code under it; an id taken meanwhile is drawn again.</summary>
    private async Task<(string Id, SignalResult Result)> CreateAsync(JsonObject body, HashSet<string> taken, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            string id;
            // Draws again until the id is not in taken.
            do id = new string(Enumerable.Range(0, 6).Select(_ => IdAlphabet[Random.Shared.Next(IdAlphabet.Length)]).ToArray());
            while (taken.Contains(id));
            // Each attempt sends its own deep copy of the body.
            var reply = await api.SendAsync(HttpMethod.Put, Path + "/" + id, body.DeepClone().AsObject(), ct);
            // Attempts 0 to 4 retry on 409 and add the clashing id to the caller's taken set.
            // Attempt 5 returns whatever it gets, so there are at most six PUTs, and a final 409
            // comes back as a failed result with that id.
            if (reply.Status == 409 && attempt < 5) { taken.Add(id); continue; }
            return (id, Result(reply));
        }
    }

    /// <summary>
    /// On failure the backend's error code fills both trailing fields.
    /// </summary>
    private static SignalResult Result(LoginReply r) =>
        r.Ok ? new SignalResult(true, "success") : new SignalResult(false, "failed", null, r.Error, r.Error);

    /// <summary>
    /// Missing text fields become "", a missing hasPin becomes false, and any kind other than
    /// "admin" counts as Device. Non-string array entries are dropped.
    /// </summary>
    private static LoginCodeItem Item(JsonObject o) => new(
        (string?)o["id"] ?? "", (string?)o["kind"] == "admin" ? LoginCodeKind.Admin : LoginCodeKind.Device,
        (string?)o["name"] ?? "", (string?)o["createdAt"] ?? "", (string?)o["targetPage"], (string?)o["expiresAt"],
        (o["locations"] as JsonArray)?.Select(n => (string?)n).OfType<string>().ToList(),
        (bool?)o["hasPin"] ?? false,
        (o["permissions"] as JsonArray)?.Select(n => (string?)n).OfType<string>().ToList());
}
