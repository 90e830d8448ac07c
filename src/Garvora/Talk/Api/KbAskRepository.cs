/*
 * Calls the knowledge-base routes with the signed-in user's bearer token. Both public calls go
 * through SendAsync. It fails with KbAskException("signed_out") when there is no token. It stops
 * the request after the timeout, and it maps each failure to one KbAskException code. A successful
 * reply's JSON object is read leniently: missing fields become empty strings, zero, false, empty
 * lists or null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Support;

namespace Garvora.Talk.Api;

/// <summary>The signed-in user's token and the API base, for the talk routes.</summary>
public sealed class SessionVoiceAuth(SessionManager sessions)
{
    /// <summary>
    /// The trailing slash is trimmed because every route path starts with one, so "…/" plus
    /// "/talk/ask" does not give a double slash.
    /// </summary>
    public string ApiBase => sessions.ApiBase.TrimEnd('/');
    public Task<string?> TokenAsync(CancellationToken ct) => sessions.CurrentAccessTokenAsync(ct);
}

/// <summary>A part of the owner's knowledge a question can be limited to.</summary>
public sealed record KbCollection(string Id, string Name, int Count);

/// <summary>A question: typed or dictated text, or a recorded clip for the server to transcribe.</summary>
public sealed record KbQuestion(string? Text, byte[]? Clip, string Lang, string? Collection);

/// <summary>The server's answer; Question is what it understood (the transcript of a clip).</summary>
public sealed record KbAnswer(string Question, string Text, bool Found, IReadOnlyList<string> Sources, byte[]? Mp3);

/// <summary>A refused or failed ask. Codes: signed_out, budget, subscription, busy, server,
/// offline, timeout, lang_unsupported, stt, client.</summary>
public sealed class KbAskException(string code, Exception? inner = null) : Exception(code, inner)
{
    public string Code { get; } = code;
}

/// <summary>The knowledge-base ask API: <c>GET /talk/collections</c>, <c>POST /talk/ask</c>.</summary>
public sealed class KbAskRepository(SessionVoiceAuth auth, HttpClient http, TimeSpan? timeout = null, ICoreLog? log = null)
{
    /// <summary>
    /// A null timeout means 60 seconds for each request, counted from when it is sent.
    /// </summary>
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromSeconds(60);

    public async Task<IReadOnlyList<KbCollection>> CollectionsAsync(CancellationToken ct = default)
    {
        var o = await SendAsync(HttpMethod.Get, "/talk/collections", null, ct).ConfigureAwait(false);
        // Entries that are not JSON objects are skipped; a missing id or name becomes "", and a
        // missing count becomes 0.
        return (o["collections"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(c => new KbCollection((string?)c["id"] ?? "", (string?)c["name"] ?? "", (int?)c["count"] ?? 0)).ToList();
    }

    public async Task<KbAnswer> AskAsync(KbQuestion q, CancellationToken ct = default)
    {
        // Collection and question are sent as JSON null when absent, so a clip-only question
        // carries "question": null.
        var body = new JsonObject { ["lang"] = q.Lang, ["collection"] = q.Collection, ["question"] = q.Text };
        if (q.Clip is { } clip) body["clip"] = Convert.ToBase64String(clip);
        var o = await SendAsync(HttpMethod.Post, "/talk/ask", body, ct).ConfigureAwait(false);
        // The server's understood question wins; without it the typed text is used. Empty source
        // names are dropped, and the mp3 is decoded from base64 only when present.
        return new KbAnswer((string?)o["question"] ?? q.Text ?? "", (string?)o["answer"] ?? "", (bool?)o["found"] ?? false,
            (o["sources"] as JsonArray ?? []).Select(s => (string?)s ?? "").Where(s => s.Length > 0).ToList(),
            (string?)o["mp3"] is { Length: > 0 } mp3 ? Convert.FromBase64String(mp3) : null);
    }

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        var token = await auth.TokenAsync(ct).ConfigureAwait(false) ?? throw new KbAskException("signed_out");
        // Linked to the caller's token, so either the caller or the timeout stops the request.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(_timeout);
        using var req = new HttpRequestMessage(method, auth.ApiBase + path);
        if (body is not null) req.Content = JsonContent.Create(body);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var res = await http.SendAsync(req, limit.Token).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
                return await res.Content.ReadFromJsonAsync<JsonObject>(limit.Token).ConfigureAwait(false) ?? [];
            // Only a JSON error body is read for its "error" field; any other body leaves the
            // reason null.
            var error = res.Content.Headers.ContentType?.MediaType == "application/json"
                ? (string?)(await res.Content.ReadFromJsonAsync<JsonObject>(limit.Token).ConfigureAwait(false))?["error"] : null;
            log?.Warn("talk", $"{path}: {(int)res.StatusCode} {error}");
            // A 422 is "lang_unsupported" only when the server says exactly that, and "stt"
            // otherwise; any status of 500 or above counts as "server".
            throw new KbAskException(res.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "signed_out",
                HttpStatusCode.PaymentRequired => "budget",
                HttpStatusCode.Forbidden => "subscription",
                HttpStatusCode.TooManyRequests => "busy",
                HttpStatusCode.UnprocessableEntity => error is "lang_unsupported" ? error : "stt",
                >= HttpStatusCode.InternalServerError => "server",
                _ => "client",
            });
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new KbAskException("timeout", ex);
        }
        catch (HttpRequestException ex)
        {
            // The request failed before a response arrived, for example a failed connection, and
            // this is reported as "offline".
            throw new KbAskException("offline", ex);
        }
    }
}
