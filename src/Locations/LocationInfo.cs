using System.Text.Json.Nodes;

namespace BrareTec.Locations;

/// <summary>A location of the account as the lists show it.</summary>
public sealed record LocationInfo(string Id, string DisplayName, string S3Prefix, string Currency, string? Timezone, bool Active)
{
    public string? BusinessType { get; init; }
    public string? DomainName { get; init; }

    /// <summary>From a stored location profile (its id in "id").</summary>
    public static LocationInfo? FromProfile(JsonObject o) => (string?)o["id"] is { Length: > 0 } id
        ? new LocationInfo(id, (string?)o["name"] ?? (string?)o["displayName"] ?? id,
            (string?)o["s3Prefix"] ?? id.ToUpperInvariant(), (string?)o["currency"] ?? "GEL",
            (string?)o["timezone"], (bool?)o["active"] ?? true)
        {
            BusinessType = (string?)o["businessType"],
            DomainName = (string?)o["domainName"],
        }
        : null;
}
