using System.Text.Json.Nodes;

namespace BrareTec.Menu;

/// <summary>A dish as the menu list shows it. <see cref="LocationPrices"/> are the prices of the
/// locations that carry the dish; <see cref="StoplistByLocation"/> the stops of single locations
/// (location → until as ISO time, "" for until cancelled).</summary>
public sealed record DishSummary(
    string Id,
    string Name,
    IReadOnlyDictionary<string, string> NameTranslations,
    double? Price,
    string Status,
    int SortOrder,
    string? CategoryId,
    int ImageCount,
    long? ImageVersion,
    bool Stoplist,
    string? StoplistUntil,
    IReadOnlyDictionary<string, double>? LocationPrices,
    IReadOnlyDictionary<string, string>? StoplistByLocation,
    string? ImagePath)
{
    private static readonly IReadOnlyDictionary<string, double> NoPrices = new Dictionary<string, double>();
    private static readonly IReadOnlyDictionary<string, string> NoStops = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, double> LocationPrices { get; init; } = LocationPrices ?? NoPrices;
    public IReadOnlyDictionary<string, string> StoplistByLocation { get; init; } = StoplistByLocation ?? NoStops;
}

/// <summary>A category with its dishes. The pseudo-category "__uncategorized__" sorts last.</summary>
public sealed record CategorySummary(
    string Id,
    string Name,
    IReadOnlyDictionary<string, string> NameTranslations,
    int SortOrder,
    string Status = "active",
    string? NameLanguage = null,
    string? ImagePath = null,
    int ImageCount = 0,
    long? ImageVersion = null)
{
    public const string UncategorizedId = "__uncategorized__";
    public IReadOnlyList<DishSummary> Items { get; init; } = [];
    /// <summary>Older name of <see cref="Items"/>.</summary>
    public IReadOnlyList<DishSummary> Dishes => Items;
}

/// <summary>An owner's own menu (a chosen subset of dishes); the rest of its stored fields ride in
/// <see cref="Raw"/>.</summary>
public sealed record CustomMenu
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public string? NameLanguage { get; init; }
    public IReadOnlyDictionary<string, string>? NameTranslations { get; set; }
    public bool? IncludeInMarket { get; set; }
    public IReadOnlyList<string> ItemIds { get; init; } = [];
    public int? SortOrder { get; init; }
    public JsonObject Raw { get; init; } = new();
}

/// <summary>Where a stop applies: the selected location or every location.</summary>
public enum StopScope { Here, Everywhere }

/// <summary>How long a stop lasts.</summary>
public enum StopTerm { EndOfDay, Tomorrow, Indefinite }

public static class StopTerms
{
    public static readonly IReadOnlyList<StopTerm> All = [StopTerm.EndOfDay, StopTerm.Tomorrow, StopTerm.Indefinite];

    public static string Wire(StopTerm t) => t switch
    {
        StopTerm.Tomorrow => "tomorrow",
        StopTerm.Indefinite => "indefinite",
        _ => "eod",
    };

    /// <summary>The term stored as <paramref name="wire"/>; end of day when unknown.</summary>
    public static StopTerm FromWire(string? wire) => wire switch
    {
        "tomorrow" => StopTerm.Tomorrow,
        "indefinite" => StopTerm.Indefinite,
        _ => StopTerm.EndOfDay,
    };
}

/// <summary>A dish's current stop: where, and until when (null: until cancelled).</summary>
public sealed record StopState(StopScope Scope, string? Until);

/// <summary>When a stopped dish comes back.</summary>
public enum StopReturnKind { Today, Tomorrow, Dated, Indefinite }

/// <summary>What an undo offer takes back.</summary>
public enum UndoKind { Stop, Restore, Price, Bulk }

/// <summary>The undo bar's offer; <see cref="Run"/> takes the edit back.</summary>
public sealed record UndoOffer(long Id, string ItemId, UndoKind Kind, string Message, string? Detail, Action Run);

/// <summary>How a new price compares to the old one.</summary>
public enum PriceRiskKind { Unchanged, Ok, Warns, NeedsConfirm }

public sealed record PriceRisk(PriceRiskKind Kind, int Percent);

/// <summary>
/// A quick edit shown over the loaded menu until it lands or expires: a price (of one location
/// when <see cref="PriceLocation"/> is set, else the base price), the all-locations stop, and
/// location stops (location → until, "" for until cancelled, null to lift).
/// </summary>
public sealed record PendingEdit(long ExpiresAtMs)
{
    public bool HasPrice { get; init; }
    public double? Price { get; init; }
    public string? PriceLocation { get; init; }
    public bool? Stoplist { get; init; }
    public string? StoplistUntil { get; init; }
    public IReadOnlyDictionary<string, string?> LocationStops { get; init; } = new Dictionary<string, string?>();

    /// <summary>This edit followed by <paramref name="next"/>: the later value of each part wins.</summary>
    public PendingEdit MergedWith(PendingEdit next)
    {
        var stops = new Dictionary<string, string?>(LocationStops);
        foreach (var (k, v) in next.LocationStops) stops[k] = v;
        return new PendingEdit(Math.Max(ExpiresAtMs, next.ExpiresAtMs))
        {
            HasPrice = HasPrice || next.HasPrice,
            Price = next.HasPrice ? next.Price : Price,
            PriceLocation = next.HasPrice ? next.PriceLocation : PriceLocation,
            Stoplist = next.Stoplist ?? Stoplist,
            StoplistUntil = next.Stoplist is not null ? next.StoplistUntil : StoplistUntil,
            LocationStops = stops,
        };
    }
}
