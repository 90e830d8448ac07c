/*
 * Looks up the store-pause texts for one language. Each property passes its own name to T, which
 * reads the key "Pause." plus that name from OrdersTexts.Table for the language fixed at
 * construction. Action and Channel build their keys from enum values, and Failure fills a
 * template's {why}.
 */
using System.Runtime.CompilerServices;

namespace BrareTec.Orders;

/// <summary>The StorePause texts in one language, from the orders texts table.</summary>
public sealed class StorePauseText
{
    private readonly string _language;

    private StorePauseText(string language) => _language = language;

    /// <summary>
    /// The locale string is kept as given and passed to every lookup as the language.
    /// </summary>
    public static StorePauseText ForLocale(string locale) => new(locale);

    /// <summary>The template with each {name} replaced.</summary>
    public static string Fill(string template, params (string Name, object? Value)[] values) => OrdersTexts.Fill(template, values);

    /// <summary>
    /// Called with no argument, the compiler supplies the calling member's name, so Open reads
    /// "Pause.Open". Renaming a property therefore changes the key it looks up.
    /// </summary>
    private string T([CallerMemberName] string key = "") => OrdersTexts.Table.Get("Pause." + key, _language);

    public string Open => T();
    public string Resume => T();
    public string Resumed => T();
    public string Undo => T();
    public string Retry => T();
    public string Dismiss => T();
    public string Failed => T();
    public string Sending => T();
    public string BarBusy => T();
    public string BarBusyNoTime => T();
    public string BarClosed => T();
    public string BarClosedNoTime => T();
    public string BarChannels => T();
    public string SheetTitle => T();
    public string ApplyBusy => T();
    public string ApplyClosed => T();
    public string ModeClosed => T();
    public string ModeBusy => T();
    public string ModeClosedHint => T();
    public string ModeBusyHint => T();
    public string Location => T();
    public string PickLocation => T();
    public string BusyExtra => T();
    public string PlusMin => T();
    public string Term => T();
    public string Minutes => T();
    public string EndOfDay => T();
    public string Custom => T();
    public string CustomMinutes => T();
    public string Channels => T();
    public string AllChannels => T();
    public string Reason => T();
    public string ReasonHint => T();

    /// <summary>
    /// The key uses the enum value's name, so a value named X reads "Pause.ActionX". Renaming an
    /// enum member changes the key.
    /// </summary>
    public string Action(PauseAction a) => T("Action" + a);
    public string Channel(PauseChannel c) => T("Channel" + c);
    /// <summary>
    /// The "FailureText" template gets its {why} placeholder replaced with the given reason.
    /// </summary>
    public string Failure(string why) => Fill(T("FailureText"), ("why", why));
}
