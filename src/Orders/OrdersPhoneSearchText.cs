/*
 * Serves the phone search texts in one language, reading keys prefixed "PhoneSearch." from the
 * shared orders table each time a property is read.
 */
using System.Runtime.CompilerServices;

namespace BrareTec.Orders;

/// <summary>The OrdersPhoneSearch texts in one language, from the orders texts table.</summary>
public sealed class OrdersPhoneSearchText
{
    private readonly string _language;

    private OrdersPhoneSearchText(string language) => _language = language;

    public static OrdersPhoneSearchText ForLocale(string locale) => new(locale);

    /// <summary>The template with each {name} replaced.</summary>
    public static string Fill(string template, params (string Name, object? Value)[] values) => OrdersTexts.Fill(template, values);

    /// <summary>
    /// CallerMemberName turns a property's name into its key, so Found here reads
    /// "PhoneSearch.Found", not the history's "History.Found"; renaming a property changes its key.
    /// </summary>
    private string T([CallerMemberName] string key = "") => OrdersTexts.Table.Get("PhoneSearch." + key, _language);

    public string Hint => T();
    public string Searching => T();
    public string Scope => T();
    public string Invalid => T();
    public string Offline => T();
    public string Unavailable => T();
    public string Action => T();
    public string Nothing => T();
    public string Found => T();
    public string FoundMore => T();

}
