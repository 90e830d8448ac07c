namespace BrareTec.Voice;

/// <summary>The home tabs a spoken "open …" can switch to.</summary>
public enum VoiceTab
{
    Menu,
    Labels,
    Codes,
    Locations,
    Orders,
    Account,
}

/// <summary>One frame of the window stack the admin sees: a route or an open modal.</summary>
public sealed record WindowContextEntry
{
    public required string Key { get; init; }
    public string? Id { get; init; }
    public string? Tab { get; init; }
}

/// <summary>The entity an open modal is about (a dish in the dish editor).</summary>
public sealed record VoiceOpenEntity
{
    public required string Kind { get; init; }
    public required string Id { get; init; }
}

/// <summary>What a spoken write changed, so an open editor of that row can reload it.</summary>
public sealed record VoiceMutationReceipt(string Kind, string Id, string? CategoryId = null);
