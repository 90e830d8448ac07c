/*
 * Gives the client reads, writes and deletes of documents in object storage without holding
 * storage keys. Reads and writes first call PresignAsync, which checks the key, posts the method,
 * path and any condition with the access token, and gets back a URL that the bytes then go to
 * directly. WriteAsync also checks through SignedHeaders that its condition header was signed.
 * Deletion skips signing and posts an admin operation under the id token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Session;
using BrareTec.Yc;

namespace BrareTec.Session;

/// <summary>
/// <see cref="IYcDocIo"/> без ключей хранилища в клиенте: access-токен уходит на
/// сервер, он подписывает URL на нужный ключ и возвращает его, байты дальше ходят
/// напрямую с клиента в хранилище. Условная запись (If-Match/If-None-Match)
/// шлётся, только если заголовок условия входит в подпись URL: иначе
/// <see cref="YcConditionUnsupportedException"/> до сети.
/// </summary>
public sealed class YcPresignDocIo : IYcDocIo
{
    private readonly SessionManager _auth;
    private readonly HttpClient _http;
    private const string Json = "application/json";

    public YcPresignDocIo(SessionManager sessions, HttpClient http)
    {
        _auth = sessions;
        _http = http;
    }

    /// <summary>
    /// Trailing slashes are trimmed so appending "/storage/presign" never yields a double slash.
    /// </summary>
    private string ApiBase => _auth.Brand.ApiBase.TrimEnd('/');

    public async Task<YcDoc?> ReadAsync(string key, CancellationToken ct = default)
    {
        var url = await PresignAsync("get", key, null, null, ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // identity прямо в запрос: сжатый ответ не нужен, тело читается как есть.
        req.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // A missing key is an ordinary outcome returned as null; every other non-success status
        // throws with the status attached.
        if (r.StatusCode == HttpStatusCode.NotFound) return null;
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"yc GET {key} → {(int)r.StatusCode}", null, r.StatusCode);
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Falls back to the raw header when the typed ETag is absent, then strips the weak prefix
        // so the tag can go back as If-Match.
        var etag = r.Headers.ETag?.Tag
                   ?? (r.Headers.TryGetValues("ETag", out var tags) ? tags.FirstOrDefault() : null);
        return new YcDoc(body, StrongETag(etag));
    }

    /// <summary>
    /// ETag для If-Match — strong-validator: префикс слабого тега «W/» снимается.
    /// </summary>
    internal static string? StrongETag(string? tag)
        => tag is not null && tag.StartsWith("W/", StringComparison.Ordinal) ? tag[2..] : tag;

    public async Task WriteAsync(string key, string body, string? ifMatch = null,
        bool ifAbsent = false, CancellationToken ct = default)
    {
        // If-Match wins when both are given; with neither, condition stays null and the write is
        // unconditional, while ifAbsent alone gives ("if-none-match", "*").
        var condition = ifMatch is not null ? ("if-match", ifMatch)
                      : ifAbsent ? ("if-none-match", "*")
                      : ((string, string)?)null;
        var url = await PresignAsync("put", key, Json, condition, ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Put, url)
        { Content = new StringContent(body, Encoding.UTF8) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(Json);
        if (condition is { } c)
        {
            // The signed header list is only known once the server returns the URL, so the check
            // runs after presigning but before any bytes are sent; an unsigned condition throws
            // and nothing is written.
            if (!SignedHeaders(url).Contains(c.Item1))
                throw new YcConditionUnsupportedException(key);
            req.Headers.TryAddWithoutValidation(c.Item1, c.Item2);
        }
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Only a conditional write maps 409 and 412 to YcPreconditionFailedException, so callers
        // can tell a lost race from other failures; an unconditional write with those codes gets
        // the generic exception below.
        if (condition is not null && r.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed)
            throw new YcPreconditionFailedException(key);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"yc PUT {key} → {(int)r.StatusCode}", null, r.StatusCode);
    }

    public async Task DeleteAsync(string key, CancellationToken ct = default)
    {
        // Удаление — не через подписанный URL, а admin-операцией хранилища под id-токеном.
        var token = await _auth.CurrentIdTokenAsync(ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("yc: нет id-токена — сессия не активна");
        var op = new JsonObject { ["op"] = "delete", ["key"] = key };
        using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/admin/storage/op")
        { Content = new StringContent(op.ToJsonString(), Encoding.UTF8, Json) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"yc storage/op delete {key} → {(int)r.StatusCode}", null, r.StatusCode);
    }

    /// <summary>
    /// Ключ «users/{owner}/…»: свой owner в запрос не идёт, чужой передаётся явно.
    /// </summary>
    private async Task<string> PresignAsync(string method, string key, string? contentType,
        (string, string)? condition, CancellationToken ct)
    {
        // At most three parts, so slashes after the owner stay in the path: "users/u1/docs/r.json"
        // gives owner "u1" and path "docs/r.json", while "users//x" or "docs/r.json" throws before
        // any token is fetched.
        var parts = key.Split('/', 3);
        if (parts.Length < 3 || parts[0] != "users" || parts[1].Length == 0)
            throw new ArgumentException("yc: ключ вне users/{owner}/: " + key);
        var token = await _auth.CurrentAccessTokenAsync(ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("yc: нет access-токена — сессия не активна");
        var sub = await _auth.CurrentUserSubAsync(ct).ConfigureAwait(false);
        var body = new JsonObject { ["method"] = method, ["path"] = parts[2] };
        if (contentType is not null) body["contentType"] = contentType;
        if (condition is { } cond)
            body[cond.Item1 == "if-match" ? "ifMatch" : "ifNoneMatch"] = cond.Item2;
        // With current sub "u1", a key under "users/u1/" omits owner, while one under "users/u2/"
        // sends owner "u2".
        if (parts[1] != sub) body["owner"] = parts[1];
        using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/storage/presign")
        { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, Json) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var json = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"yc presign {method} → {(int)r.StatusCode}", null, r.StatusCode);
        // A body that is not a JSON object, or has no url or an empty one, ends in
        // HttpRequestException.
        var url = (JsonNode.Parse(json) as JsonObject)?["url"]?.GetValue<string>();
        if (url is not { Length: > 0 })
            throw new HttpRequestException("yc presign: ответ без url");
        return url;
    }

    /// <summary>
    /// Строчные имена подписанных заголовков из X-Amz-SignedHeaders, пусто,
    /// если такого параметра в URL нет.
    /// </summary>
    internal static HashSet<string> SignedHeaders(string url)
    {
        // Scans raw query pairs, skipping any without '=' or with an empty name; the first
        // case-insensitive X-Amz-SignedHeaders match wins.
        foreach (var pair in new Uri(url).Query.TrimStart('?').Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0 || !pair[..eq].Equals("X-Amz-SignedHeaders", StringComparison.OrdinalIgnoreCase))
                continue;
            // "X-Amz-SignedHeaders=host%3Bif-match" unescapes to "host;if-match" and yields
            // {"host", "if-match"}, so an if-match condition passes in WriteAsync.
            return Uri.UnescapeDataString(pair[(eq + 1)..]).ToLowerInvariant().Split(';').ToHashSet();
        }
        // No parameter gives an empty set, so every conditional write through such a URL is
        // refused.
        return [];
    }
}
