namespace BrareTec.Yc;

/// <summary>Reads, conditional writes and deletes of JSON documents by key (users/{owner}/…).</summary>
public interface IYcDocIo
{
    /// <summary>The document and its strong ETag, or null when the key is not there.</summary>
    Task<YcDoc?> ReadAsync(string key, CancellationToken ct = default);

    /// <summary>Writes the document; with <paramref name="ifMatch"/> only over that version, with
    /// <paramref name="ifAbsent"/> only when there is none.</summary>
    Task WriteAsync(string key, string body, string? ifMatch = null, bool ifAbsent = false, CancellationToken ct = default);

    Task DeleteAsync(string key, CancellationToken ct = default);
}

/// <summary>A document's text and its ETag.</summary>
public sealed record YcDoc(string Body, string? ETag);

/// <summary>The storage cannot enforce the write's condition; nothing was written.</summary>
public sealed class YcConditionUnsupportedException(string key)
    : Exception($"yc: condition not signed for {key}")
{
    public string Key { get; } = key;
}

/// <summary>The write's condition failed: the document changed (or appeared) meanwhile.</summary>
public sealed class YcPreconditionFailedException(string key)
    : Exception($"yc: precondition failed for {key}")
{
    public string Key { get; } = key;
}
