/*
 * Serves the history screen's texts in one language. Each property looks up its own key, prefixed
 * "History.", in the shared orders table every time it is read, with nothing cached.
 */
using System.Runtime.CompilerServices;

namespace BrareTec.Orders;

/// <summary>The OrdersHistory texts in one language, from the orders texts table.</summary>
public sealed class OrdersHistoryText
{
    private readonly string _language;

    private OrdersHistoryText(string language) => _language = language;

    /// <summary>
    /// The locale string is stored as given and passed as the language to every lookup.
    /// </summary>
    public static OrdersHistoryText ForLocale(string locale) => new(locale);

    /// <summary>The template with each {name} replaced.</summary>
    public static string Fill(string template, params (string Name, object? Value)[] values) => OrdersTexts.Fill(template, values);

    /// <summary>
    /// CallerMemberName makes the calling property's name the key, so Title reads "History.Title";
    /// renaming a property changes the key it looks up.
    /// </summary>
    private string T([CallerMemberName] string key = "") => OrdersTexts.Table.Get("History." + key, _language);

    public string Title => T();
    public string Close => T();
    public string Refresh => T();
    public string SearchHint => T();
    public string ReadOnly => T();
    public string AllLocations => T();
    public string Stale => T();
    public string Retry => T();
    public string IndexMissing => T();
    public string SearchScope => T();
    public string Today => T();
    public string Yesterday => T();
    public string SearchMore => T();
    public string More => T();
    public string Empty => T();
    public string EndOfPeriod => T();
    public string NothingFound => T();
    public string Items => T();
    public string Found => T();
    public string Total => T();
    public string TotalNote => T();
    public string TotalPending => T();

    /// <summary>
    /// The enum member's name completes the key, so HistoryRange.Last7Days reads
    /// "History.RangeLast7Days"; the explicit argument replaces the caller's name.
    /// </summary>
    public string Range(HistoryRange r) => T("Range" + r);
    public string Status(HistoryStatusGroup g) => T("Status" + g);
    public string Failure(HistoryFailure f) => T("Failure" + f);
}
