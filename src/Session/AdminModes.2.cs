/*
 * Converts AdminMode to and from wire text. Wire maps any value other than Salon or Shop to
 * "restaurant". Parse trims, ignores case and returns null for null or unknown text.
 */
using BrareTec.Common;

namespace BrareTec.Session;

public static class AdminModes
{
    public static string Wire(this AdminMode mode) => mode switch
    {
        AdminMode.Salon => "salon",
        AdminMode.Shop => "shop",
        _ => "restaurant",
    };

    public static AdminMode? Parse(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "salon" => AdminMode.Salon,
        "shop" => AdminMode.Shop,
        "restaurant" => AdminMode.Restaurant,
        _ => null,
    };
}
