namespace BrareTec.Common;

/// <summary>What a location's business type says about the console that fits it.</summary>
public static class BusinessTypes
{
    /// <summary>The mode to suggest for a business type; null when the type says nothing.</summary>
    public static AdminMode? SuggestedMode(string? businessType) => businessType?.Trim().ToLowerInvariant() switch
    {
        "restaurant" or "cafe" or "bar" or "hotel" => AdminMode.Restaurant,
        "salon" or "beauty" or "barbershop" or "spa" => AdminMode.Salon,
        "shop" or "store" or "retail" => AdminMode.Shop,
        _ => null,
    };
}
