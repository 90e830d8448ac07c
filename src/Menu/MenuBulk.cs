using System.Globalization;

namespace BrareTec.Menu;

/// <summary>The step new prices are rounded to.</summary>
public enum PriceRounding { Cent, Tenth, One, Five, Ten }

public static class PriceRoundings
{
    public static readonly IReadOnlyList<PriceRounding> All = Enum.GetValues<PriceRounding>();

    public static string Wire(PriceRounding r) => r switch
    {
        PriceRounding.Cent => "0.01",
        PriceRounding.Tenth => "0.1",
        PriceRounding.One => "1",
        PriceRounding.Five => "5",
        _ => "10",
    };

    public static double Step(PriceRounding r) => double.Parse(Wire(r), CultureInfo.InvariantCulture);
}

/// <summary>One dish's price change in a bulk plan.</summary>
public sealed record BulkPriceLine(DishSummary Dish, double Old, double New);

/// <summary>The price changes a bulk percent makes; dishes with no price are only counted.</summary>
public sealed record BulkPricePlan(IReadOnlyList<BulkPriceLine> Lines, int SkippedNoPrice);

/// <summary>The arithmetic of bulk edits over the selected dishes.</summary>
public static class MenuBulk
{
    /// <summary>The selected dishes on sale at <paramref name="loc"/> (they can be stopped).</summary>
    public static IReadOnlyList<DishSummary> ToStop(IReadOnlyList<DishSummary> dishes, string? loc, long nowMs) =>
        dishes.Where(d => MenuQuick.StopStateOf(d, loc, nowMs) is null).ToList();

    /// <summary>The selected dishes on stop at <paramref name="loc"/>.</summary>
    public static IReadOnlyList<DishSummary> ToRestore(IReadOnlyList<DishSummary> dishes, string? loc, long nowMs) =>
        dishes.Where(d => MenuQuick.StopStateOf(d, loc, nowMs) is not null).ToList();

    /// <summary>Each priced dish's price at <paramref name="loc"/> changed by <paramref name="percent"/>
    /// and rounded; dishes whose rounded price stays the same are left out.</summary>
    public static BulkPricePlan PricePlan(IReadOnlyList<DishSummary> dishes, string? loc, int percent, PriceRounding rounding)
    {
        var step = PriceRoundings.Step(rounding);
        var lines = new List<BulkPriceLine>();
        var skipped = 0;
        foreach (var d in dishes)
        {
            if (MenuQuick.EffectivePrice(d, loc) is not { } old) { skipped++; continue; }
            var next = Math.Max(0, Math.Round(Math.Round(old * (100 + percent) / 100 / step) * step, 2));
            if (Math.Abs(next - old) >= 0.005) lines.Add(new BulkPriceLine(d, old, next));
        }
        return new BulkPricePlan(lines, skipped);
    }

    /// <summary>"+10%" or "−10%".</summary>
    public static string SignedPercent(int percent) => (percent > 0 ? "+" : percent < 0 ? "−" : "") + Math.Abs(percent) + "%";

    /// <summary>The coarsest step every price already is a multiple of (cents when there are none).</summary>
    public static PriceRounding DefaultRounding(List<double> prices)
    {
        if (prices.Count == 0) return PriceRounding.Cent;
        foreach (var r in PriceRoundings.All.Reverse())
        {
            var step = PriceRoundings.Step(r);
            if (prices.All(p => Math.Abs(p / step - Math.Round(p / step)) < 1e-6)) return r;
        }
        return PriceRounding.Cent;
    }

    /// <summary>A whole percent from −99 to 1000 other than 0; null otherwise.</summary>
    public static int? ParsePercent(string text) =>
        int.TryParse(text.Trim().Replace("%", "").Replace('−', '-'), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var p)
        && p is >= -99 and <= 1000 and not 0 ? p : null;
}
