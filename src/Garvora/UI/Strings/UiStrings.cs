using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>Texts of the shared interface kit: navigation, settings, states.</summary>
public static class UiStrings
{
    public static string Back => Table.Get(nameof(Back));
    public static string Close => Table.Get(nameof(Close));
    public static string Cancel => Table.Get(nameof(Cancel));
    public static string Clear => Table.Get(nameof(Clear));
    public static string Retry => Table.Get(nameof(Retry));
    public static string Refresh => Table.Get(nameof(Refresh));
    public static string Loading => Table.Get(nameof(Loading));
    public static string Language => Table.Get(nameof(Language));
    public static string LanguageSystem => Table.Get(nameof(LanguageSystem));
    public static string LanguageHint => Table.Get(nameof(LanguageHint));
    public static string ThemeTitle => Table.Get(nameof(ThemeTitle));
    public static string ThemeSystem => Table.Get(nameof(ThemeSystem));
    public static string ThemeLight => Table.Get(nameof(ThemeLight));
    public static string ThemeDark => Table.Get(nameof(ThemeDark));
    public static string SizeTitle => Table.Get(nameof(SizeTitle));
    public static string SizeNormal => Table.Get(nameof(SizeNormal));
    public static string SizeLarger => Table.Get(nameof(SizeLarger));
    public static string StaffNoLocations => Table.Get(nameof(StaffNoLocations));
    public static string StaffLocationsFailed => Table.Get(nameof(StaffLocationsFailed));

    public static readonly GarvoraStringTable Table = new(typeof(UiStrings).Assembly, "Garvora.UI.Strings.UiStrings", "ui");

    /// <summary>Every key of the table, for the check that each has a text.</summary>
    public static readonly string[] AllKeys = [nameof(Back), nameof(Close), nameof(Cancel), nameof(Clear), nameof(Retry), nameof(Refresh), nameof(Loading), nameof(Language), nameof(LanguageSystem), nameof(LanguageHint), nameof(ThemeTitle), nameof(ThemeSystem), nameof(ThemeLight), nameof(ThemeDark), nameof(SizeTitle), nameof(SizeNormal), nameof(SizeLarger), nameof(StaffNoLocations), nameof(StaffLocationsFailed)];

    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
