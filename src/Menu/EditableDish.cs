using System.Text.Json.Nodes;

namespace BrareTec.Menu;

/// <summary>One dish as the editor changes it: every field of the stored menu item, replaced
/// wholesale with <c>with</c> on each edit. <see cref="Raw"/> is the stored item it was read from
/// (null for a new dish or one rebuilt from a summary); <see cref="CanonUnknown"/> says the stored
/// item could not be read, so nothing may be written over it.</summary>
public sealed record EditableDish
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyDictionary<string, string> NameTranslations { get; init; } = new Dictionary<string, string>();
    public string? NameLanguage { get; init; }
    public string Description { get; init; } = "";
    public IReadOnlyDictionary<string, string> DescriptionTranslations { get; init; } = new Dictionary<string, string>();
    public double? Price { get; init; }
    /// <summary>"active", "paused" or "archived".</summary>
    public string Status { get; init; } = "active";
    public int SortOrder { get; init; }
    public string? CategoryId { get; init; }
    public int ImageCount { get; init; }
    public long? ImageVersion { get; init; }
    /// <summary>Where the uploaded original lies (its extension tells the format).</summary>
    public string? ImagePath { get; init; }
    public bool Stoplist { get; init; }
    public string? StoplistUntil { get; init; }
    /// <summary>Own price per location id; a location absent here shows the base price.</summary>
    public IReadOnlyDictionary<string, double> LocationPrices { get; init; } = new Dictionary<string, double>();
    public ScopeMode ScopeMode { get; init; }
    public bool OwnExplicit { get; init; }
    public bool AutoScopeKnown { get; init; }
    /// <summary>Flag codes (<see cref="DishFlags"/>).</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    public int? CookingTime { get; init; }
    public double? Calories { get; init; }
    public double? Proteins { get; init; }
    public double? Fats { get; init; }
    public double? Carbs { get; init; }
    /// <summary>Null: always available.</summary>
    public DishAvailability? Availability { get; init; }
    /// <summary>Happy-hour price rules.</summary>
    public IReadOnlyList<PricingRule> Pricing { get; init; } = [];
    public IReadOnlyList<VariantGroup> VariantGroups { get; init; } = [];
    public IReadOnlyList<AddOn> Addons { get; init; } = [];
    public bool TrackStock { get; init; }
    /// <summary>Tech card: products with a quantity.</summary>
    public IReadOnlyList<DishComponent> Components { get; init; } = [];
    public IReadOnlyList<DishComboItem> ComboItems { get; init; } = [];
    /// <summary>Gallery; the first entry is the cover.</summary>
    public IReadOnlyList<DishMedia> Media { get; init; } = [];
    public bool CanonUnknown { get; init; }
    public JsonObject? Raw { get; init; }
}

public sealed record VariantGroup(string Id, string Name, bool Required = false, IReadOnlyList<Variant>? Variants = null)
{
    public IReadOnlyList<Variant> Variants { get; init; } = Variants ?? [];
}

/// <summary>One choice of a group; <see cref="Price"/> is added to the dish price.</summary>
public sealed record Variant(string Id, string Name, double Price);

public sealed record AddOn(string Id, string Name, double Price);

public sealed record DishComponent(string ProductId, double Quantity);

public sealed record DishComboItem(string ItemId, double Quantity);

/// <summary>A gallery entry: "image" or "video" with its URL.</summary>
public sealed record DishMedia(string? Url, string Kind);

/// <summary>A happy-hour rule: <see cref="Mode"/> "percent" takes <see cref="DiscountPercent"/>
/// off, "absolute" sets <see cref="Price"/>.</summary>
public sealed record PricingRule(string Mode, double? DiscountPercent, double? Price);

/// <summary>Where the dish price applies: the base price everywhere (Auto), or a location's own.</summary>
public enum ScopeMode { Auto, Own }

/// <summary>What typing a location's own price does to the dish's price scope.</summary>
public static class MenuTransitions
{
    public sealed record Change(ScopeMode Mode, bool OwnExplicit, bool AutoScopeKnown);

    /// <summary>An own price makes the scope Own; clearing it falls back to Auto. A price that is
    /// not a finite, non-negative number changes nothing (null).</summary>
    public static Change? PriceChange(ScopeMode current, double? price) => price switch
    {
        null => new Change(ScopeMode.Auto, false, true),
        { } p when double.IsFinite(p) && p >= 0 => new Change(ScopeMode.Own, true, true),
        _ => null,
    };
}
