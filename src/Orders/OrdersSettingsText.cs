/*
 * Serves the orders settings texts in one language. Each property reads the key named after it,
 * prefixed "Settings.", from the shared orders table. The methods instead build the key from an
 * argument or fill a template.
 */
using System.Runtime.CompilerServices;

namespace BrareTec.Orders;

/// <summary>The OrdersSettings texts in one language, from the orders texts table.</summary>
public sealed class OrdersSettingsText
{
    private readonly string _language;

    private OrdersSettingsText(string language) => _language = language;

    public static OrdersSettingsText ForLocale(string locale) => new(locale);

    /// <summary>The template with each {name} replaced.</summary>
    public static string Fill(string template, params (string Name, object? Value)[] values) => OrdersTexts.Fill(template, values);

    /// <summary>
    /// Renaming any property below changes the key it reads, because CallerMemberName supplies the
    /// property's name.
    /// </summary>
    private string T([CallerMemberName] string key = "") => OrdersTexts.Table.Get("Settings." + key, _language);

    public string Open => T();
    public string SoundOffBadge => T();
    public string Title => T();
    public string SoundTitlePc => T();
    public string SoundNotePc => T();
    public string SoundTest => T();
    public string AcceptTitle => T();
    public string NoRights => T();
    public string Location => T();
    public string Retry => T();
    public string LoadFailed => T();
    public string Loading => T();
    public string AutoAccept => T();
    public string AutoOn => T();
    public string AutoOff => T();
    public string Saving => T();
    public string Sent => T();
    public string Saved => T();
    public string Failed => T();
    public string Undo => T();
    public string WhatAuto => T();
    public string WhatSla => T();
    public string Sla => T();
    public string SlaSave => T();
    public string SlaField => T();
    public string SlaHint => T();

    /// <summary>
    /// The template is stored under "Settings.SlaLabelText", and its {n} is replaced using the
    /// current culture, so SlaLabel(25) swaps "{n}" for "25"; a template without {n} comes back
    /// unchanged.
    /// </summary>
    public string SlaLabel(int n) => Fill(T("SlaLabelText"), ("n", n));
    /// <summary>
    /// The ArrivalSoundMode member name completes the key, as "SoundMode" or "SoundHint" followed
    /// by the member name.
    /// </summary>
    public string SoundMode(ArrivalSoundMode m) => T("SoundMode" + m);
    public string SoundHint(ArrivalSoundMode m) => T("SoundHint" + m);
}
