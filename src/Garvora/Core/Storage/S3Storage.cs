/*
 * Reads and writes objects by bucket and key over HTTP under the signed-in session, and sorts read
 * exceptions into a few failure kinds. SessionStorage builds every request in one private send
 * method, which attaches the bearer token, reports a 401 to the session manager and turns any
 * non-success status into an HttpRequestException carrying that status.
 * StorageReadFailures.Classify then maps such exceptions, along with socket, timeout and file
 * errors, to a StorageReadFailure.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Garvora.Auth.Session;

namespace Garvora.Core.Storage;

/// <summary>Object storage by bucket and key. A missing key throws an
/// <see cref="HttpRequestException"/> with 404, which <see cref="StorageReadFailures"/> reads as
/// <see cref="StorageReadFailure.NoFile"/>.</summary>
public interface IS3Storing
{
    Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default);
    Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default);
    Task PutBytesAsync(string bucket, string key, byte[] bytes, string? contentType, CancellationToken ct = default);
    Task DeleteAsync(string bucket, string key, CancellationToken ct = default);
}

/// <summary>Why a storage read failed.</summary>
public enum StorageReadFailure
{
    /// <summary>The key is not there.</summary>
    NoFile,
    /// <summary>No connection to the storage.</summary>
    Network,
    /// <summary>The session was refused.</summary>
    Denied,
    /// <summary>Anything else (server error, unreadable reply).</summary>
    Other,
    /// <summary>Older name of <see cref="Network"/>.</summary>
    Offline = Network,
}

public static class StorageReadFailures
{
    /// <summary>
    /// Arms are tested top to bottom, so the status-specific HttpRequestException cases must stay
    /// above the bare one. A null StatusCode means no reply arrived, hence Network. A
    /// TaskCanceledException counts as Network only when a TimeoutException is inside it, so a
    /// plain cancellation falls to Other.
    /// </summary>
    public static StorageReadFailure Classify(Exception e) => e switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } => StorageReadFailure.NoFile,
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => StorageReadFailure.Denied,
        HttpRequestException { StatusCode: null } => StorageReadFailure.Network,
        HttpRequestException => StorageReadFailure.Other,
        SocketException or TimeoutException => StorageReadFailure.Network,
        TaskCanceledException { InnerException: TimeoutException } => StorageReadFailure.Network,
        FileNotFoundException => StorageReadFailure.NoFile,
        _ => StorageReadFailure.Other,
    };
}

/// <summary>The signed-in session's storage: the brand's storage address with the access token.</summary>
public sealed class SessionStorage(SessionManager sessions, HttpClient http) : IS3Storing
{
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string bucket, string key, HttpContent? content, CancellationToken ct)
    {
        var brand = await sessions.BrandAsync(ct).ConfigureAwait(false);
        var token = await sessions.CurrentAccessTokenAsync(ct).ConfigureAwait(false);
        // Each key segment is escaped on its own and rejoined with '/', so the key's folders stay
        // path segments: key "a b/c.txt" becomes "a%20b/c.txt". The base's trailing slash is
        // trimmed so the join never doubles it.
        var url = $"{brand.StorageBase.TrimEnd('/')}/{bucket}/{string.Join('/', key.Split('/').Select(Uri.EscapeDataString))}";
        using var req = new HttpRequestMessage(method, url) { Content = content };
        // With no token, the request goes out without an Authorization header.
        if (token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var r = await http.SendAsync(req, ct).ConfigureAwait(false);
        // A 401 is reported to the session, and the throw below still happens.
        if (r.StatusCode is HttpStatusCode.Unauthorized) sessions.ReportRefused();
        if (!r.IsSuccessStatusCode)
        {
            // A failed response is disposed here because the caller never receives it. A
            // successful one is returned undisposed, and each caller owns it through its using.
            r.Dispose();
            throw new HttpRequestException($"storage {method} {bucket}/{key} → {(int)r.StatusCode}", null, r.StatusCode);
        }
        return r;
    }

    public async Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default)
    {
        using var r = await SendAsync(HttpMethod.Get, bucket, key, null, ct).ConfigureAwait(false);
        return await r.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
    {
        using var r = await SendAsync(HttpMethod.Get, bucket, key, null, ct).ConfigureAwait(false);
        return await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    public async Task PutBytesAsync(string bucket, string key, byte[] bytes, string? contentType, CancellationToken ct = default)
    {
        var content = new ByteArrayContent(bytes);
        if (contentType is not null) content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        // Only the status matters here; a failure surfaces as the throw from SendAsync.
        using var _ = await SendAsync(HttpMethod.Put, bucket, key, content, ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string bucket, string key, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Delete, bucket, key, null, ct).ConfigureAwait(false);
    }
}

public static class SessionStorageExtensions
{
    /// <summary>Storage under this session's tokens.</summary>
    public static IS3Storing Storage(this SessionManager sessions) => sessions.StorageClient;
}
