using System.Globalization;
using System.Text.Json.Nodes;

namespace BrareTec.Orders;

/// <summary>How a location accepts orders: automatically, or by staff within the promised minutes.</summary>
public sealed record AcceptanceSettings(bool AutoAccept, int SlaMin);

public enum AcceptanceSaveKind { Idle, Saving, Sent, Applied, Failed }

public static class OrdersAcceptanceRights
{
    public static bool CanEdit(bool accountOwner) => accountOwner;
}

public static class AcceptanceVerify
{
    /// <summary>The pauses before each re-read that checks a saved change took hold.</summary>
    public static readonly IReadOnlyList<int> DelaysMs = [1_000, 3_000, 8_000];
}

/// <summary>The <c>acceptance</c> block of a location profile.</summary>
public static class OrdersAcceptanceCodec
{
    private const int DefaultSla = 20;
    public static readonly IReadOnlyList<int> SlaPresets = [10, 15, 20, 30, 45, 60];

    /// <summary>The settings of a profile (defaults when it has none); null without a profile.</summary>
    public static AcceptanceSettings? Read(JsonObject? profile)
    {
        if (profile is null) return null;
        var a = profile["acceptance"] as JsonObject;
        return new AcceptanceSettings((bool?)a?["autoAccept"] ?? false, (int?)a?["slaMin"] ?? DefaultSla);
    }

    /// <summary>The profile patch with only what changed.</summary>
    public static JsonObject Patch(AcceptanceSettings prev, AcceptanceSettings next)
    {
        var a = new JsonObject();
        if (prev.AutoAccept != next.AutoAccept) a["autoAccept"] = next.AutoAccept;
        if (prev.SlaMin != next.SlaMin) a["slaMin"] = next.SlaMin;
        return new JsonObject { ["acceptance"] = a };
    }

    /// <summary>The stored profile holds the settings.</summary>
    public static bool Satisfied(JsonObject? profile, AcceptanceSettings next) => Read(profile) == next;

    /// <summary>Typed minutes, 1 to 240; null otherwise.</summary>
    public static int? ParseSlaInput(string? text) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 240 ? n : null;
}
