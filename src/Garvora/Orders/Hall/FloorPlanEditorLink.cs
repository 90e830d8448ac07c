namespace Garvora.Orders.Hall;

/// <summary>The floor plan is edited in the admin web; this builds the link to its editor.</summary>
public static class FloorPlanEditorLink
{
    public static bool HasFloorPlan(string? businessType) =>
        businessType?.Trim().ToLowerInvariant() is "restaurant" or "cafe" or "bar" or "hotel";

    public static bool IsHotel(string? businessType) =>
        string.Equals(businessType?.Trim(), "hotel", StringComparison.OrdinalIgnoreCase);

    /// <summary>Null when the admin web address or the location is not known.</summary>
    public static string? Url(string? adminWebBase, string locale, string? locationId) =>
        string.IsNullOrWhiteSpace(adminWebBase) || string.IsNullOrWhiteSpace(locationId) ? null
        : $"{adminWebBase.TrimEnd('/')}/{Uri.EscapeDataString(locale)}/locations/{Uri.EscapeDataString(locationId)}/floor-plan";
}
