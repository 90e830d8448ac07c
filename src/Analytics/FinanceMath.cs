/*
 * Works out the analytics figures from stored orders. Summarize covers the period that ends today
 * and compares it with the period of equal length just before it. Compare sets today up to a
 * cutoff hour against the same weekday a week and 52 weeks earlier, hour by hour, and projects a
 * forecast. Every day and hour is taken in local time of the given zone, and currencyOf maps an
 * order's location to its currency for the per-currency totals. Cancelled orders are left out of
 * all money figures.
 */
using System.Globalization;

namespace BrareTec.Analytics;

/// <summary>A stored order as the analytics count it. Total is what the guest paid: items, less
/// the discount, plus the service charge.</summary>
public sealed record FinanceOrder(string Id, string LocationId, string Status, string Channel, DateTimeOffset CreatedAt,
    IReadOnlyList<FinanceItem> Items, string? Payment, double Discount, double Service, string? StaffSub, string? StaffName)
{
    /// <summary>
    /// For example, items of 30 and 20, a discount of 5 and a service charge of 4 give 49.
    /// </summary>
    public double Total => Items.Sum(i => i.Amount) - Discount + Service;
    /// <summary>
    /// Both spellings and "rejected" count as cancelled; every other status counts as paid.
    /// </summary>
    public bool Cancelled => Status is "cancelled" or "canceled" or "rejected";
}

/// <summary>
/// Amount is the line total, quantity times price, as FinanceRepository builds it.
/// </summary>
public sealed record FinanceItem(string Name, double Qty, double Amount);

/// <summary>The figures of a period, worked out from the stored orders.</summary>
public static class FinanceMath
{
    public enum Period { Today, Week, Month, Quarter, Year }

    /// <summary>
    /// Every period after Quarter maps to "12m".
    /// </summary>
    public static string Code(Period p) => p switch
    {
        Period.Today => "today",
        Period.Week => "7d",
        Period.Month => "30d",
        Period.Quarter => "90d",
        _ => "12m",
    };

    /// <summary>
    /// Year is counted as 365 days for filtering, even though its series is split by month.
    /// </summary>
    public static int Days(Period p) => p switch { Period.Today => 1, Period.Week => 7, Period.Month => 30, Period.Quarter => 90, _ => 365 };

    public sealed record Bucket(string Key, double Value);

    /// <summary>
    /// Sub is "__none__" for the group of orders that carry no staff id.
    /// </summary>
    public sealed record StaffRow(string Sub, string Name, double Revenue, int Orders, double AvgCheck);

    /// <summary>Revenue and counts of the period; Prev* are those of the period just before it.</summary>
    public sealed record Summary
    {
        /// <summary>
        /// Kept per currency, while the Prev* figures are single sums across all currencies.
        /// </summary>
        public IReadOnlyDictionary<string, double> RevenueByCurrency { get; init; } = new Dictionary<string, double>();
        public int Orders { get; init; }
        public double AvgCheck { get; init; }
        public int Cancelled { get; init; }
        public double PrevRevenue { get; init; }
        public int PrevOrders { get; init; }
        public double PrevAvgCheck { get; init; }
        public IReadOnlyList<Bucket> Series { get; init; } = [];
        public IReadOnlyDictionary<string, double> Channels { get; init; } = new Dictionary<string, double>();
        public IReadOnlyDictionary<string, double> Payments { get; init; } = new Dictionary<string, double>();
        public IReadOnlyDictionary<string, double> TopDishes { get; init; } = new Dictionary<string, double>();
        public IReadOnlyDictionary<string, double> DiscountsByCurrency { get; init; } = new Dictionary<string, double>();
        public int DiscountedOrders { get; init; }
        /// <summary>
        /// The discounts as a share of the gross item amounts, in percent.
        /// </summary>
        public double? DiscountPct { get; init; }
        public IReadOnlyDictionary<string, double> ServiceByCurrency { get; init; } = new Dictionary<string, double>();
        public int ServiceOrders { get; init; }
        public IReadOnlyList<StaffRow> Staff { get; init; } = [];
    }

    /// <summary>
    /// The revenue in hour Hour today and in the same hour seven days earlier.
    /// </summary>
    public sealed record HourRow(int Hour, double Today, double WeekAgo);

    /// <summary>
    /// The ToCutoff figures count only orders created before the cutoff hour; FullDay counts the
    /// whole day.
    /// </summary>
    public sealed record DayCompare(string Date, IReadOnlyDictionary<string, double> ToCutoffByCurrency, int OrdersToCutoff,
        IReadOnlyDictionary<string, double> FullDayByCurrency);

    public sealed record TodayCompare(int CutoffHour, IReadOnlyList<HourRow> Hours, DayCompare Today, DayCompare WeekAgo,
        DayCompare YearAgo, double? VsWeekPct, double? VsYearPct, double? Forecast);

    /// <summary>The period ending today (local days in <paramref name="zone"/>); cancelled orders
    /// count only as cancelled.</summary>
    public static Summary Summarize(IReadOnlyList<FinanceOrder> orders, Period period, DateOnly today, TimeZoneInfo zone, Func<string, string> currencyOf)
    {
        // The period ends today and includes it: with Week and today 20 June, from is 14 June, and
        // the previous period runs from 7 to 13 June.
        var days = Days(period);
        var from = today.AddDays(1 - days);
        // Cancelled orders stay in this list so they can be counted as Cancelled.
        var inPeriod = orders.Where(o => Day(o, zone) is var d && d >= from && d <= today).ToList();
        var paid = inPeriod.Where(o => !o.Cancelled).ToList();
        var prev = orders.Where(o => !o.Cancelled && Day(o, zone) is var d && d >= from.AddDays(-days) && d < from).ToList();
        var revenue = paid.Sum(o => o.Total);
        var prevRevenue = prev.Sum(o => o.Total);
        var discounted = paid.Where(o => o.Discount > 0).ToList();
        // The gross amount is item amounts before the discount and service charge; it is the base
        // for DiscountPct.
        var gross = paid.Sum(o => o.Items.Sum(i => i.Amount));
        var serviced = paid.Where(o => o.Service > 0).ToList();

        // Year gives twelve month buckets ending with the current month. With today 15 March 2025,
        // from is 16 March 2024 but the buckets start in April 2024, so orders from 16–31 March
        // 2024 count in revenue yet fall in no bucket. Other periods get one bucket per day
        // starting at from.
        var series = period == Period.Year
            ? Enumerable.Range(0, 12).Select(i => new DateOnly(today.Year, today.Month, 1).AddMonths(i - 11))
                .Select(m => new Bucket(m.ToString("MM.yy", CultureInfo.InvariantCulture),
                    paid.Where(o => Day(o, zone) is var d && d.Year == m.Year && d.Month == m.Month).Sum(o => o.Total))).ToList()
            : Enumerable.Range(0, days).Select(i => from.AddDays(i))
                .Select(d => new Bucket(d.ToString("dd.MM", CultureInfo.InvariantCulture), paid.Where(o => Day(o, zone) == d).Sum(o => o.Total))).ToList();

        // AvgCheck is 0 when there are no paid orders. Channels and Payments are built largest
        // total first, and a missing payment method is grouped under "". TopDishes keeps the ten
        // names with the highest summed quantity. DiscountPct is null with no gross or no
        // discounted order; discounts of 10 on a gross of 200 give 5. Each staff row takes the
        // first non-blank name in its group, and rows run by revenue, highest first.
        return new Summary
        {
            RevenueByCurrency = ByCurrency(paid, o => o.Total, currencyOf),
            Orders = paid.Count,
            AvgCheck = paid.Count > 0 ? revenue / paid.Count : 0,
            Cancelled = inPeriod.Count - paid.Count,
            PrevRevenue = prevRevenue,
            PrevOrders = prev.Count,
            PrevAvgCheck = prev.Count > 0 ? prevRevenue / prev.Count : 0,
            Series = series,
            Channels = Totals(paid, o => o.Channel),
            Payments = Totals(paid, o => o.Payment ?? ""),
            TopDishes = paid.SelectMany(o => o.Items).GroupBy(i => i.Name).OrderByDescending(g => g.Sum(i => i.Qty)).Take(10)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty)),
            DiscountsByCurrency = ByCurrency(discounted, o => o.Discount, currencyOf),
            DiscountedOrders = discounted.Count,
            DiscountPct = gross > 0 && discounted.Count > 0 ? discounted.Sum(o => o.Discount) / gross * 100 : null,
            ServiceByCurrency = ByCurrency(serviced, o => o.Service, currencyOf),
            ServiceOrders = serviced.Count,
            Staff = [.. paid.GroupBy(o => o.StaffSub ?? "__none__").Select(g => new StaffRow(g.Key,
                    g.Select(o => o.StaffName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "", g.Sum(o => o.Total), g.Count(), g.Sum(o => o.Total) / g.Count()))
                .OrderByDescending(r => r.Revenue)],
        };
    }

    /// <summary>Today up to <paramref name="hour"/>:00 against the same weekday a week and a year
    /// (52 weeks) ago; the forecast scales today by how the day went on a week ago.</summary>
    public static TodayCompare Compare(IReadOnlyList<FinanceOrder> orders, DateOnly today, int hour, TimeZoneInfo zone, Func<string, string> currencyOf)
    {
        // Not limited to any period: every paid order passed in can match one of the three days.
        var paid = orders.Where(o => !o.Cancelled).ToList();
        DayCompare DayOf(DateOnly day)
        {
            var all = paid.Where(o => Day(o, zone) == day).ToList();
            // The cutoff is exclusive, so hour 14 counts orders up to 13:59.
            var early = all.Where(o => Hour(o, zone) < hour).ToList();
            return new DayCompare(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ByCurrency(early, o => o.Total, currencyOf),
                early.Count, ByCurrency(all, o => o.Total, currencyOf));
        }
        double Sum(IReadOnlyDictionary<string, double> d) => d.Values.Sum();
        double? Pct(double now, double then) => then > 0 ? (now - then) / then * 100 : null;

        var t = DayOf(today);
        var w = DayOf(today.AddDays(-7));
        // 364 days is exactly 52 weeks, which keeps the same weekday.
        var y = DayOf(today.AddDays(-364));
        // Covers hours 0 through hour, clamped to between 1 and 24 rows, so hour 14 gives 15 rows
        // that include the current, unfinished hour.
        var hours = Enumerable.Range(0, Math.Clamp(hour + 1, 1, 24)).Select(h => new HourRow(h,
            paid.Where(o => Day(o, zone) == today && Hour(o, zone) == h).Sum(o => o.Total),
            paid.Where(o => Day(o, zone) == today.AddDays(-7) && Hour(o, zone) == h).Sum(o => o.Total))).ToList();
        // For example, 300 today before the cutoff, 200 a week ago before the cutoff, and 800 for
        // that whole day give 300 × 800 / 200 = 1200. The forecast is null when either cutoff sum
        // is zero.
        double? forecast = Sum(w.ToCutoffByCurrency) > 0 && Sum(t.ToCutoffByCurrency) > 0
            ? Sum(t.ToCutoffByCurrency) * Sum(w.FullDayByCurrency) / Sum(w.ToCutoffByCurrency) : null;
        return new TodayCompare(hour, hours, t, w, y, Pct(Sum(t.ToCutoffByCurrency), Sum(w.ToCutoffByCurrency)),
            Pct(Sum(t.ToCutoffByCurrency), Sum(y.ToCutoffByCurrency)), forecast);
    }

    /// <summary>
    /// The time is converted to the zone first, so an order at 23:30 UTC falls on the next day in a
    /// zone four hours ahead.
    /// </summary>
    private static DateOnly Day(FinanceOrder o, TimeZoneInfo zone) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(o.CreatedAt, zone).DateTime);
    private static int Hour(FinanceOrder o, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(o.CreatedAt, zone).Hour;

    private static Dictionary<string, double> ByCurrency(IEnumerable<FinanceOrder> orders, Func<FinanceOrder, double> value, Func<string, string> currencyOf) =>
        orders.GroupBy(o => currencyOf(o.LocationId)).ToDictionary(g => g.Key, g => g.Sum(value));

    /// <summary>
    /// Sums Total per key, with the largest group inserted first.
    /// </summary>
    private static Dictionary<string, double> Totals(IEnumerable<FinanceOrder> orders, Func<FinanceOrder, string> key) =>
        orders.GroupBy(key).OrderByDescending(g => g.Sum(o => o.Total)).ToDictionary(g => g.Key, g => g.Sum(o => o.Total));
}
