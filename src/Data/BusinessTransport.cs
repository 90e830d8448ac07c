namespace BrareTec.Data;

/// <summary>The data layer's way out to storage and HTTP.</summary>
public interface IBusinessTransport
{
    Task PutBytesAsync(string bucket, string key, byte[] bytes, string? contentType, CancellationToken ct = default);
    Task<byte[]> GetPublicBytesAsync(string url, CancellationToken ct = default);
    Task<string> PostJsonAsync(string url, string json, string? bearer, CancellationToken ct = default);
    Task<ApiResponse> SendAsync(HttpMethod method, string url, string? json, string? bearer, CancellationToken ct = default);
}

/// <summary>An HTTP reply: status, body and the Retry-After seconds when the server gave them.</summary>
public sealed record ApiResponse(int Status, string Body)
{
    public int? RetryAfterSec { get; init; }
    public bool Ok => Status is >= 200 and < 300;
}
