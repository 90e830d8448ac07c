/*
 * Calls the photo-enhance service through env.ApiAsync and keeps a small JSON note per photo in
 * dir. Every request goes through CallAsync, which turns a failed response into an exception, and
 * PhotoEnhanceWire parses the returned bodies. StartAsync writes the note with the new job id and
 * seen=false. Remembered reads the note back, and Forget deletes it.
 */
using System.Net;
using System.Text.Json.Nodes;
using BrareTec.Data;

namespace BrareTec.PhotoEnhance;

/// <summary>The photo-enhance service for the signed-in account, and the local note of the last
/// job per photo (so a job still running, or a result not looked at, is found again on the next
/// opening).</summary>
public sealed class PhotoEnhanceJobs(BusinessEnv env, string dir)
{
    /// <summary>The service refused: <see cref="Code"/> says why ("insufficient_balance", …).</summary>
    public sealed class RefusedException(string code, HttpStatusCode status) : Exception(code)
    {
        public string Code { get; } = code;
        public HttpStatusCode Status { get; } = status;
    }

    /// <summary>
    /// Each part is URL-escaped, so an id containing '&amp;' or '=' cannot split the query.
    /// VersionId is not sent.
    /// </summary>
    private static string Query(PhotoEnhancePhotoRef p) =>
        $"kind={Uri.EscapeDataString(p.Kind)}&id={Uri.EscapeDataString(p.Id)}&slot={Uri.EscapeDataString(p.Slot)}";

    private async Task<JsonObject> CallAsync(HttpMethod m, string path, JsonObject? body, CancellationToken ct)
    {
        var r = await env.ApiAsync(m, path, body, ct).ConfigureAwait(false);
        // The body is parsed before the status check so that an error body's "code" can be read.
        var o = BusinessEnv.ParseObject(r.Body);
        // When the error body has a "code", the result is a RefusedException; otherwise it is an
        // HttpRequestException carrying the status.
        if (!r.Ok)
            throw (string?)o?["code"] is { } code ? new RefusedException(code, (HttpStatusCode)r.Status)
                : new HttpRequestException($"{m} {path} → {r.Status}", null, (HttpStatusCode)r.Status);
        // An unparseable success body becomes an empty object, so callers' indexers return null
        // and the parsers fall back to defaults, such as Job's state "running".
        return o ?? [];
    }

    public async Task<PhotoEnhanceCaps> CapsAsync(PhotoEnhancePhotoRef p, CancellationToken ct) =>
        PhotoEnhanceWire.Caps(await CallAsync(HttpMethod.Get, "/photo-enhance/caps?" + Query(p), null, ct).ConfigureAwait(false));

    public async Task<PhotoEnhanceQuote> QuoteAsync(PhotoEnhancePhotoRef p, PhotoEnhanceDraft d, CancellationToken ct) =>
        new(PhotoEnhanceWire.Price((await CallAsync(HttpMethod.Post, "/photo-enhance/quote",
            new JsonObject { ["photo"] = PhotoEnhanceWire.Encode(p), ["draft"] = PhotoEnhanceWire.Encode(d) }, ct).ConfigureAwait(false))["price"]));

    /// <summary>Starts a job (the account pays its price); an account that can't pay is refused.</summary>
    public async Task<PhotoEnhanceJob> StartAsync(PhotoEnhancePhotoRef p, PhotoEnhanceDraft d, CancellationToken ct)
    {
        var job = PhotoEnhanceWire.Job(await CallAsync(HttpMethod.Post, "/photo-enhance/jobs",
            new JsonObject { ["photo"] = PhotoEnhanceWire.Encode(p), ["draft"] = PhotoEnhanceWire.Encode(d) }, ct).ConfigureAwait(false));
        // The note is written only after the service accepted the job. It replaces any earlier
        // note for this photo, so only the last job is remembered, with seen reset to false.
        Remember(p, job.JobId);
        return job;
    }

    public async Task<PhotoEnhanceJob> JobAsync(string jobId, CancellationToken ct) =>
        PhotoEnhanceWire.Job(await CallAsync(HttpMethod.Get, "/photo-enhance/jobs/" + Uri.EscapeDataString(jobId), null, ct).ConfigureAwait(false));

    public async Task<PhotoEnhanceJob> CancelAsync(string jobId, CancellationToken ct) =>
        PhotoEnhanceWire.Job(await CallAsync(HttpMethod.Post, $"/photo-enhance/jobs/{Uri.EscapeDataString(jobId)}/cancel", null, ct).ConfigureAwait(false));

    public async Task<PhotoEnhanceJob> DismissAsync(string jobId, CancellationToken ct) =>
        PhotoEnhanceWire.Job(await CallAsync(HttpMethod.Post, $"/photo-enhance/jobs/{Uri.EscapeDataString(jobId)}/dismiss", null, ct).ConfigureAwait(false));

    /// <summary>
    /// The response body is discarded, but a refusal or HTTP error still throws through CallAsync.
    /// </summary>
    public Task RateAsync(string jobId, bool up, string? reason, CancellationToken ct) =>
        CallAsync(HttpMethod.Post, $"/photo-enhance/jobs/{Uri.EscapeDataString(jobId)}/rate", new JsonObject { ["up"] = up, ["reason"] = reason }, ct);

    public async Task<PhotoEnhanceHistory> HistoryAsync(PhotoEnhancePhotoRef p, CancellationToken ct) =>
        PhotoEnhanceWire.History(await CallAsync(HttpMethod.Get, "/photo-enhance/history?" + Query(p), null, ct).ConfigureAwait(false));

    /// <summary>Makes a version the photo of the dish.</summary>
    public async Task<PhotoEnhanceApplyResult> ApplyAsync(PhotoEnhancePhotoRef p, string versionId, CancellationToken ct)
    {
        var o = await CallAsync(HttpMethod.Post, "/photo-enhance/apply",
            new JsonObject { ["photo"] = PhotoEnhanceWire.Encode(p), ["versionId"] = versionId }, ct).ConfigureAwait(false);
        // Missing fields become "" and 0 instead of throwing.
        return new(versionId, (string?)o["url"] ?? "", (string?)o["imagePath"] ?? "", (long?)o["imageVersion"] ?? 0);
    }

    /// <summary>Brings back the photo the dish had before <paramref name="versionId"/> was applied.</summary>
    public async Task<PhotoEnhanceApplyResult> UndoAsync(PhotoEnhancePhotoRef p, string versionId, CancellationToken ct)
    {
        var o = await CallAsync(HttpMethod.Post, "/photo-enhance/undo",
            new JsonObject { ["photo"] = PhotoEnhanceWire.Encode(p), ["versionId"] = versionId }, ct).ConfigureAwait(false);
        // The result is reported under the fixed id "original" with an empty URL.
        return new("original", "", (string?)o["imagePath"] ?? "", (long?)o["imageVersion"] ?? 0);
    }

    // ---- the local note ----

    private string NoteOf(PhotoEnhancePhotoRef p) =>
        Path.Combine(dir, string.Concat($"{p.Kind}-{p.Id}-{p.Slot}".Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + ".json");

    /// <summary>The last job started for the photo here, and whether its result was seen.</summary>
    public (string JobId, bool Seen)? Remembered(PhotoEnhancePhotoRef p)
    {
        // A note that is missing, or whose directory is missing, raises an IOException, which is
        // read as "nothing remembered".
        try
        {
            // Non-alphanumeric characters other than '-' and '_' become '_' in the file name, so
            // kind "catalog_item", id "a/b" and slot "main" give "catalog_item-a_b-main.json". A
            // note without a jobId gives null, and a missing "seen" counts as false.
            return BusinessEnv.ParseObject(File.ReadAllText(NoteOf(p))) is { } o && (string?)o["jobId"] is { } id
                ? (id, (bool?)o["seen"] ?? false) : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Overwrites the whole note. The directory must already exist, because this write is not
    /// guarded.
    /// </summary>
    public void Remember(PhotoEnhancePhotoRef p, string jobId, bool seen = false) =>
        File.WriteAllText(NoteOf(p), new JsonObject { ["jobId"] = jobId, ["seen"] = seen }.ToJsonString());

    /// <summary>
    /// Deleting a note file that does not exist is no error.
    /// </summary>
    public void Forget(PhotoEnhancePhotoRef p) => File.Delete(NoteOf(p));
}
