using System.Globalization;
using System.Text.Json.Nodes;

namespace BrareTec.Menu;

/// <summary>Whether a dish is on stop now.</summary>
public static class MenuAvailability
{
    /// <summary>On stop when the flag is set and its until time (if any) is still ahead.</summary>
    public static bool IsStoplisted(bool stoplist, string? until, DateTimeOffset now) =>
        stoplist && StillAhead(until, now.ToUnixTimeMilliseconds());

    /// <summary>True for no time ("" or null: until cancelled) or one after <paramref name="nowMs"/>.</summary>
    internal static bool StillAhead(string? until, long nowMs) =>
        string.IsNullOrEmpty(until)
        || !DateTimeOffset.TryParse(until, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var u)
        || u.ToUnixTimeMilliseconds() > nowMs;
}

/// <summary>
/// The arithmetic of quick edits (stop, restore, price) over a dish's stop and price maps: building
/// an edit and its inverse, showing it over loaded data, and the updates written for it.
/// </summary>
public static class MenuQuick
{
    /// <summary>How long a quick edit is shown before loaded data must reflect it.</summary>
    private const long Lifetime = 5 * 60_000;
    /// <summary>Two price writes to one dish are spaced at least this far apart.</summary>
    private const long PriceSpacingMs = 2_000;

    public enum PriceLanding { Landed, Prior, Other }

    // ——— terms ———

    /// <summary>The until time (ISO, UTC) of a stop begun at <paramref name="nowMs"/> for
    /// <paramref name="term"/> in the time zone <paramref name="tz"/>; null until cancelled.</summary>
    public static string? UntilFor(StopTerm term, string? tz, long nowMs)
    {
        if (term == StopTerm.Indefinite) return null;
        var zone = Zone(tz);
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone);
        var end = local.Date.AddDays(term == StopTerm.Tomorrow ? 2 : 1);
        var utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(end, DateTimeKind.Unspecified), zone);
        return Iso(new DateTimeOffset(utc, TimeSpan.Zero));
    }

    /// <summary>The term whose until time <paramref name="until"/> is, if it is one of them.</summary>
    public static StopTerm? TermOf(string? until, string? tz, long nowMs)
    {
        if (string.IsNullOrEmpty(until)) return StopTerm.Indefinite;
        foreach (var t in new[] { StopTerm.EndOfDay, StopTerm.Tomorrow })
            if (SameTime(UntilFor(t, tz, nowMs), until)) return t;
        return null;
    }

    /// <summary>When a dish stopped until <paramref name="until"/> comes back, in local words.</summary>
    public static (StopReturnKind Kind, string Time, string Date) DescribeReturn(string? until, string? tz, long nowMs, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(until)
            || !DateTimeOffset.TryParse(until, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var u))
            return (StopReturnKind.Indefinite, "", "");
        var zone = Zone(tz);
        var back = TimeZoneInfo.ConvertTime(u, zone);
        var today = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone).Date;
        // A return at midnight is the end of the day before it.
        var day = back.TimeOfDay == TimeSpan.Zero ? back.Date.AddDays(-1) : back.Date;
        var time = back.ToString("t", culture);
        var date = back.ToString("d MMM", culture);
        var kind = day == today ? StopReturnKind.Today : day == today.AddDays(1) ? StopReturnKind.Tomorrow : StopReturnKind.Dated;
        return (kind, time, date);
    }

    // ——— reading a dish ———

    /// <summary>The dish's stop in force at location <paramref name="loc"/>: its own stop there,
    /// else the all-locations one; null when it is on sale.</summary>
    public static StopState? StopStateOf(DishSummary d, string? loc, long nowMs)
    {
        if (d.Stoplist && MenuAvailability.StillAhead(d.StoplistUntil, nowMs))
            return new StopState(StopScope.Everywhere, NullIfEmpty(d.StoplistUntil));
        if (loc is not null && d.StoplistByLocation.TryGetValue(loc, out var until) && MenuAvailability.StillAhead(until, nowMs))
            return new StopState(StopScope.Here, NullIfEmpty(until));
        return null;
    }

    /// <summary>How many other locations have their own stop of the dish in force.</summary>
    public static int OtherLocalStops(DishSummary d, string? loc, long nowMs) =>
        d.StoplistByLocation.Count(kv => kv.Key != loc && MenuAvailability.StillAhead(kv.Value, nowMs));

    /// <summary>The price at <paramref name="loc"/>: its own price there, else the base one.</summary>
    public static double? EffectivePrice(DishSummary d, string? loc) =>
        loc is not null && d.LocationPrices.TryGetValue(loc, out var p) ? p : d.Price;

    /// <summary>The location has a price of its own, other than the base price.</summary>
    public static bool PriceIsLocationOnly(DishSummary d, string? loc) =>
        loc is not null && d.LocationPrices.TryGetValue(loc, out var p) && p != d.Price;

    // ——— building edits ———

    public static PendingEdit StopEdit(DishSummary d, string? loc, StopScope scope, string? until, long nowMs) =>
        scope == StopScope.Everywhere || loc is null
            ? new PendingEdit(nowMs + Lifetime) { Stoplist = true, StoplistUntil = until }
            : new PendingEdit(nowMs + Lifetime) { LocationStops = new Dictionary<string, string?> { [loc] = until ?? "" } };

    /// <summary>Lifts <paramref name="stop"/>: the all-locations stop together with this location's
    /// own, or only this location's.</summary>
    public static PendingEdit RestoreEdit(DishSummary d, string? loc, StopState stop, long nowMs)
    {
        var locs = new Dictionary<string, string?>();
        if (loc is not null && d.StoplistByLocation.ContainsKey(loc)) locs[loc] = null;
        return stop.Scope == StopScope.Everywhere
            ? new PendingEdit(nowMs + Lifetime) { Stoplist = false, LocationStops = locs }
            : new PendingEdit(nowMs + Lifetime) { LocationStops = locs };
    }

    /// <summary>A new price: the location's own when it has one, else the base price.</summary>
    public static PendingEdit PriceEdit(DishSummary d, string? loc, double price, long nowMs) =>
        new(nowMs + Lifetime)
        {
            HasPrice = true,
            Price = price,
            PriceLocation = loc is not null && d.LocationPrices.ContainsKey(loc) ? loc : null,
        };

    /// <summary>The edit that puts back what <paramref name="edit"/> changes on <paramref name="d"/>.</summary>
    public static PendingEdit Inverse(DishSummary d, PendingEdit edit, long nowMs) =>
        new(nowMs + Lifetime)
        {
            HasPrice = edit.HasPrice,
            PriceLocation = edit.PriceLocation,
            Price = !edit.HasPrice ? null
                : edit.PriceLocation is { } pl ? (d.LocationPrices.TryGetValue(pl, out var lp) ? lp : null) : d.Price,
            Stoplist = edit.Stoplist is null ? null : d.Stoplist,
            StoplistUntil = edit.Stoplist is null ? null : d.StoplistUntil,
            LocationStops = edit.LocationStops.Keys.ToDictionary(k => k, k => d.StoplistByLocation.TryGetValue(k, out var u) ? u : null),
        };

    // ——— applying edits ———

    public static DishSummary Apply(DishSummary d, PendingEdit e)
    {
        if (e.Stoplist is { } s) d = d with { Stoplist = s, StoplistUntil = s ? e.StoplistUntil : null };
        if (e.LocationStops.Count > 0)
        {
            var stops = new Dictionary<string, string>(d.StoplistByLocation);
            foreach (var (k, v) in e.LocationStops)
                if (v is null) stops.Remove(k); else stops[k] = v;
            d = d with { StoplistByLocation = stops };
        }
        if (e.HasPrice)
        {
            if (e.PriceLocation is { } pl)
            {
                var prices = new Dictionary<string, double>(d.LocationPrices);
                if (e.Price is { } p) prices[pl] = p; else prices.Remove(pl);
                d = d with { LocationPrices = prices };
            }
            else d = d with { Price = e.Price };
        }
        return d;
    }

    /// <summary>True when <paramref name="d"/> already shows everything <paramref name="e"/> sets.</summary>
    public static bool Reflects(DishSummary d, PendingEdit e)
    {
        if (e.Stoplist is { } s && (d.Stoplist != s || (s && NullIfEmpty(d.StoplistUntil) != NullIfEmpty(e.StoplistUntil)))) return false;
        foreach (var (k, v) in e.LocationStops)
        {
            var has = d.StoplistByLocation.TryGetValue(k, out var u);
            if (v is null ? has : !has || u != v) return false;
        }
        if (e.HasPrice)
        {
            var now = e.PriceLocation is { } pl ? (d.LocationPrices.TryGetValue(pl, out var lp) ? lp : null) : d.Price;
            if (now != e.Price) return false;
        }
        return true;
    }

    /// <summary>The loaded categories with the pending edits shown over them, and the edits still
    /// to keep (not expired and not yet reflected by the loaded data).</summary>
    public static (IReadOnlyList<CategorySummary>, IEnumerable<KeyValuePair<string, PendingEdit>>) Overlay(
        IReadOnlyList<CategorySummary> loaded, Dictionary<string, PendingEdit> pending, long nowMs)
    {
        var keep = new Dictionary<string, PendingEdit>();
        foreach (var (id, e) in pending)
        {
            if (e.ExpiresAtMs <= nowMs) continue;
            var d = loaded.SelectMany(c => c.Items).FirstOrDefault(x => x.Id == id);
            if (d is null || !Reflects(d, e)) keep[id] = e;
        }
        var shown = keep.Count == 0 ? loaded : loaded.Select(c => c with
        {
            Items = c.Items.Select(d => keep.TryGetValue(d.Id, out var e) ? Apply(d, e) : d).ToList(),
        }).ToList();
        return (shown, keep);
    }

    // ——— writing ———

    /// <summary>The fields to write for <paramref name="edit"/> (a merge patch of the stored dish),
    /// against the stored location prices: a location that lost its own price gets the base one.</summary>
    public static JsonObject UpdatesOf(PendingEdit edit, IReadOnlyDictionary<string, double>? canonPrices)
    {
        var u = new JsonObject();
        if (edit.HasPrice)
        {
            if (edit.PriceLocation is { } pl && canonPrices?.ContainsKey(pl) == true)
                u["locationPrices"] = new JsonObject { [pl] = edit.Price };
            else
                u["price"] = edit.Price;
        }
        if (edit.Stoplist is { } s)
        {
            u["stoplist"] = s;
            u["stoplistUntil"] = s ? edit.StoplistUntil : null;
        }
        if (edit.LocationStops.Count > 0)
        {
            var stops = new JsonObject();
            foreach (var (k, v) in edit.LocationStops) stops[k] = v;
            u["stoplistByLocation"] = stops;
        }
        return u;
    }

    /// <summary><paramref name="updates"/> merged into a copy of the whole dish (a null removes the field).</summary>
    public static JsonObject MergeUpdates(JsonObject full, JsonObject updates)
    {
        var o = (JsonObject)full.DeepClone();
        Merge(o, updates);
        return o;

        static void Merge(JsonObject into, JsonObject patch)
        {
            foreach (var (k, v) in patch)
            {
                if (v is null) into.Remove(k);
                else if (v is JsonObject po && into[k] is JsonObject io) Merge(io, po);
                else into[k] = v.DeepClone();
            }
        }
    }

    /// <summary>How long a price write must wait after the last one to the same dish.</summary>
    public static long PriceWriteDelay(long? lastMs, long nowMs) =>
        lastMs is { } last ? Math.Max(0, last + PriceSpacingMs - nowMs) : 0;

    /// <summary>Whether the stored price shows the edit, the price before it, or something else.</summary>
    public static PriceLanding PriceLandingOf(double? canonPrice, IReadOnlyDictionary<string, double>? canonPrices, PendingEdit edit, double? priorPrice)
    {
        var stored = edit.PriceLocation is { } pl && canonPrices?.TryGetValue(pl, out var lp) == true ? lp : canonPrice;
        return Same(stored, edit.Price) ? PriceLanding.Landed : Same(stored, priorPrice) ? PriceLanding.Prior : PriceLanding.Other;
    }

    /// <summary>With one location carrying its own copy of the base price, a base price change
    /// made in the editor (location prices untouched) is carried to that copy.</summary>
    public static IReadOnlyDictionary<string, double> MirrorSingleLocationPrice(double? oldBase, double? newBase,
        IReadOnlyDictionary<string, double> oldPrices, IReadOnlyDictionary<string, double> newPrices)
    {
        if (newBase is not { } nb || Same(oldBase, newBase) || oldPrices.Count != 1 || newPrices.Count != 1) return newPrices;
        var (loc, p) = oldPrices.First();
        if (!Same(p, oldBase) || !newPrices.TryGetValue(loc, out var np) || !Same(np, p)) return newPrices;
        return new Dictionary<string, double> { [loc] = nb };
    }

    // ——— prices ———

    public static string FormatNumber(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>A price typed by hand ("12,5", "12.50"); null when it is not a number ≥ 0.</summary>
    public static double? ParsePrice(string text)
    {
        var t = text.Trim().Replace(" ", "").Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 && double.IsFinite(v)
            ? Math.Round(v, 2) : null;
    }

    public static int PercentChange(double oldPrice, double newPrice) =>
        oldPrice == 0 ? 0 : (int)Math.Round((newPrice - oldPrice) / oldPrice * 100);

    /// <summary>Unchanged; a zero price (warns); a change of half or more (needs a second press).</summary>
    public static PriceRisk PriceRiskOf(double? oldPrice, double newPrice)
    {
        if (Same(oldPrice, newPrice)) return new(PriceRiskKind.Unchanged, 0);
        if (newPrice == 0) return new(PriceRiskKind.Warns, -100);
        if (oldPrice is { } o and > 0)
        {
            var pct = PercentChange(o, newPrice);
            if (Math.Abs(pct) >= 50) return new(PriceRiskKind.NeedsConfirm, pct);
            return new(PriceRiskKind.Ok, pct);
        }
        return new(PriceRiskKind.Ok, 0);
    }

    // ——— helpers ———

    private static bool Same(double? a, double? b) => a is null ? b is null : b is not null && Math.Abs(a.Value - b.Value) < 0.005;

    private static bool SameTime(string? a, string? b) =>
        DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var x)
        && DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var y)
        && x == y;

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The time zone by id; the machine's own when it is missing or unknown.</summary>
    internal static TimeZoneInfo Zone(string? tz)
    {
        if (!string.IsNullOrEmpty(tz))
            try { return TimeZoneInfo.FindSystemTimeZoneById(tz); }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        return TimeZoneInfo.Local;
    }
}
