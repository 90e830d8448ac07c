using Garvora.Core.Storage;

namespace BrareTec.Data;

/// <summary>Where a snapshot's value came from.</summary>
public enum ReadSource
{
    Cache,
    Network,
}

/// <summary>One view of a value: from the cache or the network; <see cref="Failure"/> is set when
/// the network read failed (the value is then the cached one, or empty).</summary>
public sealed record Snapshot<T>(T Value, ReadSource Source, StorageReadFailure? Failure = null);
