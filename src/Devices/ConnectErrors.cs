using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Login;

namespace BrareTec.Devices;

/// <summary>Why a connect-device call failed, as the screens tell it.</summary>
public enum ConnectError
{
    Unknown,
    Network,
    Unauthenticated,
    RequiresReauth,
    Frozen,
    TooManyRequests,
    Invalid,
    Forbidden,
    NotFound,
    RateLimited,
    SessionNotAllowed,
    SessionEnded,
    AlreadyDecided,
    MfaRequired,
    PasswordResetRequired,
    AsNotAllowed,
    LocationRequired,
    LocationForbidden,
    SupportOnly,
    DeviceIdentity,
    DeviceInactive,
    DraftRequired,
    SessionNotUsed,
    UnknownCode,
    NoAccount,
}

/// <summary>A refused or failed connect-device call: the HTTP status (null when the backend was not
/// reached), the backend's error code and how long to wait before asking again.</summary>
public sealed class ConnectApiException(int? status, string? code, double? retryAfter, Exception? inner = null)
    : Exception($"connect-device call failed: {status?.ToString() ?? "network"} {code}", inner)
{
    public int? Status { get; } = status;
    public string? Code { get; } = code;
    /// <summary>Seconds to wait, when the backend said.</summary>
    public double? RetryAfter { get; } = retryAfter;
}

public static class ConnectErrors
{
    /// <summary>The backend's code ("already_decided" → AlreadyDecided); else the status decides.</summary>
    public static ConnectError Of(ConnectApiException e)
    {
        if (e.Status is null) return ConnectError.Network;
        var name = string.Concat((e.Code ?? "").Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
        if (name.Length > 0 && Enum.TryParse<ConnectError>(name, out var known) && Enum.IsDefined(known)) return known;
        return e.Status switch
        {
            401 => ConnectError.Unauthenticated,
            403 => ConnectError.Forbidden,
            404 => ConnectError.NotFound,
            429 => ConnectError.TooManyRequests,
            400 or 422 => ConnectError.Invalid,
            _ => ConnectError.Unknown,
        };
    }

    /// <summary>Worth trying again as it is: the network, the backend's own trouble, a rate limit.</summary>
    public static bool Retryable(ConnectError e) =>
        e is ConnectError.Network or ConnectError.Unknown or ConnectError.TooManyRequests or ConnectError.RateLimited;

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Sends one call; a refusal or transport fault becomes a <see cref="ConnectApiException"/>.</summary>
    internal static async Task<JsonObject> CallAsync(LoginApi api, HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        LoginReply reply;
        try { reply = await api.SendAsync(method, path, body, ct).ConfigureAwait(false); }
        catch (HttpRequestException e) { throw new ConnectApiException(null, null, null, e); }
        if (!reply.Ok) throw new ConnectApiException(reply.Status, reply.Error, reply.RetryAfter);
        return reply.Body;
    }

    internal static T Read<T>(JsonNode? node) =>
        node.Deserialize<T>(Json) ?? throw new ConnectApiException(502, "bad_reply", null);
}
