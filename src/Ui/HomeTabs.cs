using BrareTec.Common;
using BrareTec.Strings;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BrareTec.Ui;

public static class AdminHomeTabs
{
    /// <summary>What a voice request names a tab by: "openTab 'locations'".</summary>
    public static string Id(this AdminHomeTab tab) => tab switch
    {
        AdminHomeTab.Menu => "menu",
        AdminHomeTab.Labels => "labels",
        AdminHomeTab.Codes => "codes",
        AdminHomeTab.Locations => "locations",
        AdminHomeTab.Orders => "orders",
        AdminHomeTab.Phone => "phone",
        AdminHomeTab.Account => "account",
        _ => throw new ArgumentOutOfRangeException(nameof(tab)),
    };

    /// <summary>The order the cards appear in.</summary>
    public static readonly AdminHomeTab[] All =
    [
        AdminHomeTab.Menu,
        AdminHomeTab.Labels,
        AdminHomeTab.Codes,
        AdminHomeTab.Locations,
        AdminHomeTab.Orders,
        AdminHomeTab.Phone,
        AdminHomeTab.Account,
    ];

    /// <summary>The automation handle of a sidebar card: stable across renderings, unlike its header text,
    /// which is translated and capped, so an operator's screen and a test can both find it.</summary>
    public static string TestId(this AdminHomeTab tab) => tab switch
    {
        AdminHomeTab.Menu => "nav-menu",
        AdminHomeTab.Labels => "nav-labels",
        AdminHomeTab.Codes => "nav-codes",
        AdminHomeTab.Locations => "nav-locations",
        AdminHomeTab.Orders => "nav-orders",
        AdminHomeTab.Phone => "nav-phone",
        AdminHomeTab.Account => "nav-account",
        _ => throw new ArgumentOutOfRangeException(nameof(tab)),
    };
}

/// <summary>
/// One translatable text field: a TextBox showing the text in the current language, edited in place, with
/// a Translations button that opens every language at once. Base holds the base-language value and
/// Translations the per-language values.
/// The base language is the one the caller supplies where it knows it; when it does not, it is whichever
/// language carries exactly the base value, else the editing language itself.
/// </summary>
public sealed class TranslatableField : UserControl
{
    private readonly TextBox _box;
    private readonly string _locale;
    private readonly IReadOnlyList<string> _languages;
    private readonly string _label, _tag;
    private readonly int _minLines;
    private bool _syncing;
    /// <summary>The restaurant's own base language, when the caller knows it; the base is then never
    /// inferred from matching text.</summary>
    private readonly string? _baseLanguage;

    public TranslatableField(string label, string baseValue, IReadOnlyDictionary<string, string> translations,
        IReadOnlyList<string> languages, string locale, string tag = "", int minLines = 1, string? baseLanguage = null)
    {
        _label = label;
        _locale = locale;
        _languages = languages;
        _tag = tag;
        _minLines = minLines;
        _baseLanguage = baseLanguage;
        Base = baseValue;
        Translations = new(translations ?? new Dictionary<string, string>());

        _box = new TextBox
        {
            Text = ValueFor(locale) is { Length: > 0 } v ? v : Base,
            Padding = new Thickness(6),
            MinHeight = minLines > 1 ? 24 * minLines : 36,
        };
        if (minLines > 1) { _box.AcceptsReturn = true; _box.TextWrapping = TextWrapping.Wrap; }
        AutomationProperties.SetName(_box, label);
        if (tag.Length > 0) AutomationProperties.SetAutomationId(_box, tag);
        _box.TextChanged += (_, _) => { if (!_syncing) SetValueFor(_locale, _box.Text); };

        var dock = new DockPanel();
        // The translations button opens every language at once.
        if (languages.Count > 0)
        {
            var lang = Ux.IconButton("\uF2B7", BusinessStrings.Translations, null, () => _ = ShowTranslationsAsync());
            if (tag.Length > 0) AutomationProperties.SetAutomationId(lang, tag + "-translations");
            DockPanel.SetDock(lang, Dock.Right);
            dock.Children.Add(lang);
        }
        dock.Children.Add(_box);

        Content = Ux.Column(2, Ux.Caption(label), dock);
        Margin = new Thickness(0, 0, 0, 8);
    }

    /// <summary>The value in the base language.</summary>
    public string Base { get; private set; }
    /// <summary>The text as the owner wrote it, in the base language (the same as <see cref="Base"/>).</summary>
    public string Authored => Base;
    public Dictionary<string, string> Translations { get; }

    /// <summary>When <see cref="_baseLanguage"/> is unknown, the base is whichever language the base
    /// value belongs to, else the editing language itself. Where the caller does know the base
    /// language, the choice is made outright, never inferred from matching text.</summary>
    private string BaseLang =>
        _baseLanguage ?? Translations.FirstOrDefault(kv => Base.Length > 0 && kv.Value == Base).Key ?? _locale;

    private string? ValueFor(string lang) =>
        lang == BaseLang ? Base : Translations.GetValueOrDefault(lang, "");
    private void SetValueFor(string lang, string v)
    {
        if (lang == BaseLang) { Base = v; Translations[lang] = v; }
        else if (string.IsNullOrWhiteSpace(v)) Translations.Remove(lang);
        else Translations[lang] = v;
        Changed?.Invoke();
    }

    public event Action? Changed;

    /// <summary>Every language at once: the base plus each active language's own field.</summary>
    private async Task ShowTranslationsAsync()
    {
        var panel = new StackPanel { MinWidth = 420 };
        var boxes = new List<(string Lang, TextBox Box)>();
        var order = new[] { BaseLang }.Concat(_languages).Distinct();
        foreach (var lang in order)
        {
            var box = new TextBox { Text = ValueFor(lang), Padding = new Thickness(6),
                Margin = new Thickness(0, 2, 0, 6) };
            if (_minLines > 1) { box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap; box.MinHeight = 24 * _minLines; }
            AutomationProperties.SetName(box, Languages.Name(lang));
            if (_tag.Length > 0) AutomationProperties.SetAutomationId(box, _tag + "-tr-" + lang);
            panel.Children.Add(Ux.Caption(Languages.Name(lang)));
            panel.Children.Add(box);
            boxes.Add((lang, box));
        }
        var dialog = new GarvoraDialog
        {
            Title = BusinessStrings.Translations + " · " + _label,
            Content = new ScrollViewer { Content = panel, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryText = BusinessStrings.Done, SecondaryText = BusinessStrings.Cancel,
        };
        if (!await GarvoraDialogs.ShowAsync(this, dialog)) return;
        foreach (var (lang, box) in boxes) SetValueFor(lang, box.Text);
        // The visible field follows the per-language value if it changed.
        _syncing = true;
        _box.Text = ValueFor(_locale) is { Length: > 0 } cur ? cur : Base;
        _syncing = false;
    }
}
