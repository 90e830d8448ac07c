/*
 * AnalyticsController keeps the orders returned by the supplied loader, filters them to the chosen
 * location, and passes them to FinanceMath for the period summary or the today comparison.
 * FinanceFormat then turns a summary into KPI tiles and labelled strings. Every change of
 * location, period or loading state raises Changed so the screen can redraw. Until the first
 * RefreshAsync succeeds, Summary, TodayCompare and Empty have nothing to show, so they return
 * null, null and false.
 */
using System.Globalization;

namespace BrareTec.Analytics;

/// <summary>The analytics screen's state: the stored orders of the locations, the chosen period
/// and location ("" = all), and the figures worked out from them.</summary>
public sealed class AnalyticsController(Func<List<string>, CancellationToken, Task<IReadOnlyList<FinanceOrder>>> loader, Action<Exception> onError)
{
    /// <summary>
    /// Stays null until the first successful load. A failed load keeps whatever list was there
    /// before.
    /// </summary>
    private IReadOnlyList<FinanceOrder>? _orders;
    /// <summary>
    /// The comma-joined location ids of the last successful load. Order matters, so the same ids in
    /// another order count as a different key and cause a reload.
    /// </summary>
    private string _loadedFor = "";

    public event Action? Changed;

    public bool Loading { get; private set; }
    /// <summary>Loaded, and the chosen location has no order at all.</summary>
    public bool Empty => Orders() is { Count: 0 };
    public string LocationId { get; private set; } = "";
    public FinanceMath.Period Period { get; private set; } = FinanceMath.Period.Week;
    public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;

    public void SetLocation(string id) { LocationId = id; Changed?.Invoke(); }
    public void SetPeriod(FinanceMath.Period p) { Period = p; Changed?.Invoke(); }

    /// <summary>Reads the orders of <paramref name="ids"/>, unless they are already loaded and not forced.</summary>
    public async Task RefreshAsync(List<string> ids, bool force, CancellationToken ct)
    {
        var key = string.Join(",", ids);
        // A call made while a load is running returns at once, even when forced; it is not queued.
        // Without force, the same id list that is already loaded is not read again.
        if (Loading || !force && _orders is not null && key == _loadedFor) return;
        Loading = true;
        // Raised before the await so the screen can show the loading state.
        Changed?.Invoke();
        try
        {
            _orders = await loader(ids, ct);
            // The key is saved only after success, so a failed read is tried again on the next
            // call.
            _loadedFor = key;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Failures are reported rather than thrown. A cancellation still leaves the method,
            // after finally has cleared Loading.
            onError(e);
        }
        finally
        {
            Loading = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Null when nothing is loaded or the chosen location has no orders.
    /// </summary>
    public FinanceMath.Summary? Summary(DateOnly today, Func<string, string> currencyOf) =>
        Orders() is { Count: > 0 } orders ? FinanceMath.Summarize(orders, Period, today, Zone, currencyOf) : null;

    /// <summary>Only for the "today" period.</summary>
    public FinanceMath.TodayCompare? TodayCompare(DateOnly today, int hour, Func<string, string> currencyOf) =>
        Period == FinanceMath.Period.Today && Orders() is { Count: > 0 } orders ? FinanceMath.Compare(orders, today, hour, Zone, currencyOf) : null;

    /// <summary>
    /// Builds a new filtered list on each call; an empty LocationId keeps the orders of every
    /// location.
    /// </summary>
    private List<FinanceOrder>? Orders() => _orders?.Where(o => LocationId.Length == 0 || o.LocationId == LocationId).ToList();
}

/// <summary>The texts the figures are labelled with.</summary>
public sealed record AnalyticsLabels(string Revenue, string Orders, string AvgCheck, string Cancelled,
    IReadOnlyDictionary<string, string> Channels, string OtherChannel, IReadOnlyDictionary<string, string> Payments, string UnknownPayment);

/// <summary>
/// Delta is the percent change against the previous period; it is null when there is no previous
/// figure.
/// </summary>
public sealed record KpiTile(string Label, string Value, double? Delta);

public static class FinanceFormat
{
    /// <summary>
    /// The revenue delta adds the amounts of all currencies as plain numbers, the same way
    /// PrevRevenue is summed. The revenue tile shows "0" when Money has nothing to list.
    /// </summary>
    public static IReadOnlyList<KpiTile> Kpis(FinanceMath.Summary s, AnalyticsLabels l) =>
    [
        new(l.Revenue, Money(s.RevenueByCurrency) is { Length: > 0 } m ? m : "0", Pct(s.RevenueByCurrency.Values.Sum(), s.PrevRevenue)),
        new(l.Orders, s.Orders.ToString(CultureInfo.CurrentCulture), Pct(s.Orders, s.PrevOrders)),
        new(l.AvgCheck, Fmt(s.AvgCheck), Pct(s.AvgCheck, s.PrevAvgCheck)),
        new(l.Cancelled, s.Cancelled.ToString(CultureInfo.CurrentCulture), null),
    ];

    /// <summary>
    /// A code missing from the label table falls back to the shared "other" or "unknown" text.
    /// </summary>
    public static string ChannelLabel(string code, AnalyticsLabels l) => l.Channels.TryGetValue(code, out var t) ? t : l.OtherChannel;
    public static string PaymentLabel(string code, AnalyticsLabels l) => l.Payments.TryGetValue(code, out var t) ? t : l.UnknownPayment;

    /// <summary>"1 250 GEL + 40 USD"; empty when there is nothing.</summary>
    public static string Money(IReadOnlyDictionary<string, double> byCurrency) =>
        string.Join(" + ", byCurrency.Where(kv => kv.Value != 0).Select(kv => Fmt(kv.Value) + " " + kv.Key));

    /// <summary>
    /// Values of 100 or more in absolute size lose their decimals, so 1249.6 becomes "1,250" in an
    /// English culture, while 12.5 stays "12.5". The group separator follows the current culture.
    /// </summary>
    public static string Fmt(double v) => v.ToString(Math.Abs(v) >= 100 ? "#,0" : "#,0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Negatives use the typographic minus sign: 12.34 gives "+12.3%", -5 gives "−5%", and zero
    /// gives "+0%".
    /// </summary>
    public static string Delta(double pct) => (pct >= 0 ? "+" : "−") + Math.Abs(pct).ToString("0.#", CultureInfo.CurrentCulture) + "%";

    /// <summary>
    /// Null when the earlier value is zero or less. For example, 150 against 120 gives 25.
    /// </summary>
    private static double? Pct(double now, double then) => then > 0 ? (now - then) / then * 100 : null;
}
