using BrareTec.Common;

namespace BrareTec.Session;

/// <summary>
/// Persisted wire spellings of <see cref="AdminMode"/> — the canonical
/// lowercase form, decoupled from enum declaration order.
/// </summary>
public static class AdminModes
{
    /// <summary>The mode for a wire string, or null when unparseable.</summary>
    public static AdminMode? Parse(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "restaurant" => AdminMode.Restaurant,
        "salon"      => AdminMode.Salon,
        "shop"       => AdminMode.Shop,
        _            => null,
    };

    /// <summary>The persisted form of this mode.</summary>
    public static string Wire(this AdminMode m) => m switch
    {
        AdminMode.Salon => "salon",
        AdminMode.Shop  => "shop",
        _               => "restaurant",
    };
}
