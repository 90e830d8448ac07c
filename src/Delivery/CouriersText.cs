/*
 * Gives the Couriers screen its texts in one language, read from the orders texts table under keys
 * prefixed "Couriers.". Each property reads the key named after itself, so renaming a property
 * changes the text it shows. Age, State and Failure build their keys by appending a unit, a state
 * or a failure name to a fixed prefix.
 */
using System.Runtime.CompilerServices;
using BrareTec.Orders;


namespace BrareTec.Delivery;

/// <summary>The Couriers texts in one language, from the orders texts table.</summary>
public sealed class CouriersText
{
    /// <summary>
    /// Kept exactly as passed to ForLocale and handed to the table lookup unchanged.
    /// </summary>
    private readonly string _language;

    private CouriersText(string language) => _language = language;

    public static CouriersText ForLocale(string locale) => new(locale);

    /// <summary>The template with each {name} replaced.</summary>
    public static string Fill(string template, params (string Name, object? Value)[] values) => OrdersTexts.Fill(template, values);

    /// <summary>
    /// With no argument the caller's member name becomes the key, so Title reads "Couriers.Title".
    /// </summary>
    private string T([CallerMemberName] string key = "") => OrdersTexts.Table.Get("Couriers." + key, _language);

    public string Open => T();
    public string Title => T();
    public string Close => T();
    public string Refresh => T();
    public string Loading => T();
    public string Summary => T();
    public string Empty => T();
    public string EmptyHint => T();
    public string ListTitle => T();
    public string Free => T();
    public string Busy => T();
    public string Sos => T();
    public string NoPosition => T();
    public string InTransit => T();
    public string WaitingPickup => T();
    public string LoadOtherPoints => T();
    public string NoOrders => T();
    public string OpenOrder => T();
    public string Assign => T();
    public string AssignEmpty => T();
    public string AssignTitle => T();
    public string AssignSent => T();
    public string Cancel => T();
    public string MapTitle => T();
    public string Venue => T();
    public string NoVenue => T();
    public string NoPositionMap => T();
    public string StaleSnapshot => T();
    public string StalePosition => T();

    /// <summary>
    /// Builds keys such as "Couriers.AgeMinutes" and fills the template's {n} with the count.
    /// </summary>
    internal string Age(string unit, long n) => Fill(T("Age" + unit), ("n", n));
    internal string State(string state) => T("State" + state);
    /// <summary>
    /// The enum member's name completes the key, as in "Couriers.FailureDenied", so renaming a
    /// member changes the text it reads.
    /// </summary>
    internal string Failure(CouriersFailure f) => T("Failure" + f);
}
