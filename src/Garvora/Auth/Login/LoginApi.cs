using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Garvora.Auth.Login;

/// <summary>A device-flow user code: eight letters from an alphabet without vowels and look-alikes,
/// typed in any case, with or without spaces and the dash; shown as <c>XXXX-XXXX</c>.</summary>
public static class UserCode
{
    private const string Alphabet = "BCDFGHJKLMNPQRSTVWXZ";
    public const int Length = 8;

    /// <summary>The bare upper-case code, or null when the text is not a user code.</summary>
    public static string? Normalize(string text)
    {
        var code = new string(text.Where(c => c is not (' ' or '-')).Select(char.ToUpperInvariant).ToArray());
        return code.Length == Length && code.All(Alphabet.Contains) ? code : null;
    }

    public static string Display(string code) =>
        Normalize(code) is { } c ? c[..4] + "-" + c[4..] : code;
}

/// <summary>What a sign-in route answered: the status, the JSON body and a Retry-After in seconds.</summary>
public sealed record LoginReply(int Status, JsonObject Body, double? RetryAfter)
{
    public bool Ok => Status is >= 200 and < 300;
    public string? Error => (string?)Body["error"];
}

/// <summary>
/// Client of the device sign-in routes (approve a device code, link codes, login codes) under the
/// API base, sent with the signed-in person's bearer token. A refused or failed call comes back as
/// a reply with its status; only a transport fault throws (<see cref="HttpRequestException"/>).
/// </summary>
public sealed class LoginApi(HttpClient http, string apiBase, Func<CancellationToken, Task<string?>> bearer)
{
    public async Task<LoginReply> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, apiBase.TrimEnd('/') + path);
        if (await bearer(ct).ConfigureAwait(false) is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonObject json;
        try { json = text.Length > 0 ? JsonNode.Parse(text) as JsonObject ?? [] : []; }
        catch (System.Text.Json.JsonException) { json = []; }
        var retry = response.Headers.RetryAfter?.Delta?.TotalSeconds;
        return new LoginReply((int)response.StatusCode, json, retry);
    }
}
