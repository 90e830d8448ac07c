namespace BrareTec.Analytics;

/// <summary>Reads the objects the backend exports (analytics, the customers directory) from storage.</summary>
public sealed class DbObjectReader(Func<string, string, CancellationToken, Task<byte[]>> read)
{
    public Task<byte[]> ReadAsync(string bucket, string key, CancellationToken ct = default) => read(bucket, key, ct);
}
