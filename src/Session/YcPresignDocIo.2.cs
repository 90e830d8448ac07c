using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;

namespace BrareTec.Session;

/// <summary>
/// Хранение документов в личном yc-префиксе пользователя (users/{owner}/…) через
/// pre-sign: клиент запрашивает у API подписанный URL и ходит по нему GET/PUT,
/// удаление — отдельной операцией API.
/// </summary>
public sealed class YcPresignDocIo : Yc.IYcDocIo
{
    private readonly SessionManager _sessions;
    private readonly HttpClient _http;
    private const string Json = "application/json";

    public YcPresignDocIo(SessionManager sessions, HttpClient http)
    {
        _sessions = sessions; _http = http;
    }

    private string ApiBase => _sessions.Brand.ApiBase.TrimEnd('/');

    public async Task<Yc.YcDoc?> ReadAsync(string key, CancellationToken ct = default)
    {
        var url = await PresignAsync("get", key, null, null, ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Тело просим без сжатия (identity).
        req.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (r.StatusCode == HttpStatusCode.NotFound) return null;
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"yc GET {key} → {(int)r.StatusCode}", null, r.StatusCode);
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var etag = r.Headers.ETag?.Tag ?? (r.Headers.TryGetValues("ETag", out var vs) ? vs.FirstOrDefault() : null);
        return new Yc.YcDoc(body, StrongETag(etag));
    }

    /// <summary>Снимает у etag префикс слабого сравнения W/, чтобы его можно было
    /// передать в If-Match.</summary>
    internal static string? StrongETag(string? tag) =>
        tag is null || !tag.StartsWith("W/", StringComparison.Ordinal) ? tag : tag[2..];

    /// <summary>
    /// body — JSON. ifMatch — запись при совпадении etag (If-Match);
    /// ifAbsent — запись только если объекта ещё нет (If-None-Match: *).
    /// Условный заголовок должен входить в подпись presign-URL, иначе
    /// <see cref="Yc.YcConditionUnsupportedException"/>; ответ 409/412 на условную
    /// запись — <see cref="Yc.YcPreconditionFailedException"/>.
    /// </summary>
    public async Task WriteAsync(string key, string body, string? ifMatch = null, bool ifAbsent = false,
        CancellationToken ct = default)
    {
        (string, string)? condition = ifMatch is not null ? ("if-match", ifMatch)
            : ifAbsent ? ("if-none-match", "*") : null;
        var url = await PresignAsync("put", key, Json, condition, ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Put, url)
        { Content = new StringContent(body, Encoding.UTF8) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(Json);
        if (condition is (var name, var val))
        {
            if (!SignedHeaders(url).Contains(name))
                throw new Yc.YcConditionUnsupportedException(key);
            req.Headers.TryAddWithoutValidation(name, val);
        }
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (condition is not null && r.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed)
            throw new Yc.YcPreconditionFailedException(key);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"yc PUT {key} → {(int)r.StatusCode}", null, r.StatusCode);
    }

    /// <summary>
    /// Удаление объекта — POST /admin/storage/op {op:'delete', key} с id-токеном.
    /// Любой неуспешный ответ — исключение.
    /// </summary>
    public async Task DeleteAsync(string key, CancellationToken ct = default)
    {
        var idToken = await _sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("yc: нет id-токена — сессия не активна");
        using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/admin/storage/op");
        req.Content = new StringContent(new JsonObject { ["op"] = "delete", ["key"] = key }.ToJsonString(), Encoding.UTF8, Json);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"yc storage/op delete {key} → {(int)r.StatusCode}", null, r.StatusCode);
    }

    /// <summary>POST /storage/presign: запрашивает подписанный URL для операции с объектом.
    /// path — ключ без префикса users/{owner}/; owner передаётся, только если префикс
    /// не текущего пользователя; условие записи (ifMatch/ifNoneMatch) уходит в запрос
    /// на подпись.</summary>
    private async Task<string> PresignAsync(string method, string key, string? contentType,
        (string Header, string Value)? condition, CancellationToken ct)
    {
        var parts = key.Split('/', 3);
        if (parts.Length < 3 || parts[0] != "users" || parts[1].Length == 0)
            throw new ArgumentException("yc: ключ вне users/{owner}/: " + key);
        var token = await _sessions.CurrentAccessTokenAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("yc: нет access-токена — сессия не активна");
        var me = await _sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);
        var body = new JsonObject { ["method"] = method, ["path"] = parts[2] };
        if (contentType is not null) body["contentType"] = contentType;
        if (condition is (var h, var v)) body[h == "if-match" ? "ifMatch" : "ifNoneMatch"] = v;
        if (parts[1] != me) body["owner"] = parts[1];
        using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/storage/presign")
        { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, Json) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var raw = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"yc presign {method} → {(int)r.StatusCode}", null, r.StatusCode);
        var url = (JsonNode.Parse(raw) as JsonObject)?["url"]?.GetValue<string>();
        return url is { Length: > 0 } ? url : throw new HttpRequestException("yc presign: ответ без url");
    }

    /// <summary>Заголовки, покрытые подписью presign-URL (параметр X-Amz-SignedHeaders),
    /// в нижнем регистре; пустое множество, если параметра нет.</summary>
    internal static HashSet<string> SignedHeaders(string url)
    {
        foreach (var kv in new Uri(url).Query.TrimStart('?').Split('&'))
        {
            int i = kv.IndexOf('=');
            if (i > 0 && kv[..i].Equals("X-Amz-SignedHeaders", StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(kv[(i + 1)..]).ToLowerInvariant().Split(';').ToHashSet();
        }
        return new HashSet<string>();
    }
}
