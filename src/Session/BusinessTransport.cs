/*
 * Adapts the business data layer's transport calls to the session and a shared HttpClient, and
 * turns storage read failures into UI text. Uploads go through the session's storage, while reads
 * and posts are plain HTTP requests with an optional bearer token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Garvora.Auth.Session;
using BrareTec.Data;
using BrareTec.Strings;
using Garvora.Core.Storage;

namespace BrareTec.Session;

/// <summary>IBusinessTransport бизнеса поверх Auth: запись в S3 — через хранилище сессии,
/// HTTP-запросы — с bearer-токеном.</summary>
public sealed class BusinessTransport : IBusinessTransport
{
    /// <summary>
    /// The session's storage is fetched again on each upload rather than kept here.
    /// </summary>
    SessionManager _sessions;
    HttpClient _http;

    /// <summary>
    /// The HttpClient comes from the caller and this class never disposes it.
    /// </summary>
    public BusinessTransport(SessionManager sessions, HttpClient http)
    {
        _sessions = sessions;
        _http = http;
    }

    public Task PutBytesAsync(string bucket, string key, byte[] bytes, string? contentType,
        CancellationToken ct = default) =>
        _sessions.Storage().PutBytesAsync(bucket, key, bytes, contentType, ct);

    public async Task<byte[]> GetPublicBytesAsync(string url, CancellationToken ct = default)
    {
        using var r = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status throws before the body is read.
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> PostJsonAsync(string url, string json, string? bearer, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        // A null or empty bearer sends no Authorization header.
        if (!string.IsNullOrEmpty(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check, but on failure only the status code goes into
        // the exception.
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)r.StatusCode}", null, r.StatusCode);
        return body;
    }

    /// <summary>
    /// Unlike PostJsonAsync, this method never throws on a non-success status. The caller checks
    /// the returned code.
    /// </summary>
    public async Task<ApiResponse> SendAsync(HttpMethod method, string url, string? json, string? bearer,
        CancellationToken ct = default)
    {
        // Мост с HttpClient — здесь; остальной Data-слой бизнеса знает только HTTP-термы.
        using var req = new HttpRequestMessage(method, url);
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (!string.IsNullOrEmpty(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // A Retry-After delta is rounded up to whole seconds, with a minimum of 1: 2.3 s gives 3
        // and 0.2 s gives 1. A missing or date-form Retry-After gives null.
        var retry = r.Headers.RetryAfter?.Delta is { } d ? (int?)Math.Max(1, Math.Ceiling(d.TotalSeconds)) : null;
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return new ApiResponse((int)r.StatusCode, body) { RetryAfterSec = retry };
    }
}

/// <summary>Провал чтения — в текст UI: явный <see cref="StorageReadFailure"/> классифицируется
/// сразу, Exception — через общий <see cref="StorageReadFailures"/>: сеть = «нет сети», иначе —
/// текст ошибки обновления или сообщение исключения, не врать про сеть.</summary>
public static class ReadFailures
{
    /// <summary>
    /// Every failure other than Network gets the generic refresh-failed text.
    /// </summary>
    public static string Text(StorageReadFailure f) =>
        f == StorageReadFailure.Network ? BusinessStrings.NoNetwork : OrdersStrings.RefreshFailed;

    /// <summary>
    /// Non-network exceptions show their own message.
    /// </summary>
    public static string Text(Exception e) =>
        StorageReadFailures.Classify(e) == StorageReadFailure.Network
            ? BusinessStrings.NoNetwork
            : e.Message;
}
