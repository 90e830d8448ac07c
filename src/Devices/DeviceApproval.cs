using System.Text.Json.Nodes;
using Garvora.Auth.Login;

namespace BrareTec.Devices;

public sealed record DeviceApp(string Name, string Platform, string? AppVersion);

public sealed record DeviceLocation(string Id, string Name);

/// <summary>What was decided on a code: as whom, for which location, when the device collected
/// it and whether the session it produced was revoked.</summary>
public sealed record DeviceDecision(string As, string? LocationId, bool Revoked, string? UsedAt);

/// <summary>A device sign-in request as the approver sees it. <see cref="State"/> is "pending",
/// "approved", "denied" or "used"; times are ISO instants.</summary>
public sealed record DeviceCodeCard(
    string State,
    string UserCode,
    string DeviceName,
    string? CreatedAt,
    string? ExpiresAt,
    string? Ip,
    string? Country,
    DeviceApp App,
    IReadOnlyList<string> As,
    bool SelfAllowed,
    bool DeviceAllowed,
    string? DeviceBlockedReason,
    IReadOnlyList<DeviceLocation> Locations,
    DeviceDecision? Decision);

/// <summary>Approves, denies and revokes device sign-in codes for the signed-in person.</summary>
public sealed class DeviceApproval(LoginApi api)
{
    private static string PathOf(string userCode) => "/devices/approvals/" + Uri.EscapeDataString(userCode);

    public async Task<DeviceCodeCard> LookupAsync(string userCode, CancellationToken ct) =>
        ConnectErrors.Read<DeviceCodeCard>(await ConnectErrors.CallAsync(api, HttpMethod.Get, PathOf(userCode), null, ct));

    /// <summary>Approves the code as "self" or "device" (for a location); returns what the backend settled on.</summary>
    public async Task<(string As, string? LocationId)> ApproveAsync(string userCode, string @as, string? locationId, CancellationToken ct)
    {
        var o = await ConnectErrors.CallAsync(api, HttpMethod.Post, PathOf(userCode) + "/approve",
            new JsonObject { ["as"] = @as, ["locationId"] = locationId }, ct);
        return ((string?)o["as"] ?? @as, (string?)o["locationId"]);
    }

    public Task DenyAsync(string userCode, CancellationToken ct) =>
        ConnectErrors.CallAsync(api, HttpMethod.Post, PathOf(userCode) + "/deny", null, ct);

    /// <summary>Revokes the session the code produced; the answer is the card again.</summary>
    public async Task<DeviceCodeCard> RevokeSessionAsync(string userCode, CancellationToken ct) =>
        ConnectErrors.Read<DeviceCodeCard>(await ConnectErrors.CallAsync(api, HttpMethod.Post, PathOf(userCode) + "/revoke", null, ct));
}

public static class DeviceApprovalRules
{
    /// <summary>How long and how often the screen asks whether an approved device has collected.</summary>
    public static readonly TimeSpan PollFor = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(3);

    /// <summary>A typed code, or a scanned sign-in link carrying it (<c>?code=</c> / <c>?user_code=</c>).</summary>
    public static string? CodeFromInput(string input)
    {
        var text = input.Trim();
        if (UserCode.Normalize(text) is { } typed) return typed;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return null;
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0] is "code" or "user_code" && UserCode.Normalize(Uri.UnescapeDataString(kv[1])) is { } code)
                return code;
        }
        return null;
    }

    public static bool CanSelf(DeviceCodeCard c) => c.As.Contains("self") && c.SelfAllowed;

    public static bool CanDevice(DeviceCodeCard c) => c.As.Contains("device") && c.DeviceAllowed && c.Locations.Count > 0;

    /// <summary>The only identity that can be chosen; null when both can (the person decides).</summary>
    public static string? DefaultAs(DeviceCodeCard c) => (CanSelf(c), CanDevice(c)) switch
    {
        (true, false) => "self",
        (false, true) => "device",
        _ => null,
    };

    /// <summary>The location when there is only one.</summary>
    public static string? DefaultLocation(DeviceCodeCard c) => c.Locations.Count == 1 ? c.Locations[0].Id : null;
}
