using System.Globalization;

namespace Garvora.UI.Localization;

/// <summary>The language the interface speaks: an override (settings, <c>--lang</c>) or the system's.</summary>
public static class GarvoraLanguage
{
    private static string? _override;

    /// <summary>Two-letter code of the language in force.</summary>
    public static string Current => _override ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>Sets the language; null or blank goes back to the system's.</summary>
    public static void SetOverride(string? code) =>
        _override = string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToLowerInvariant();
}

/// <summary>A language the interface offers.</summary>
public sealed record GarvoraLanguageInfo(string Code, string Name);

/// <summary>The interface languages, by their own names.</summary>
public static class GarvoraLanguages
{
    public static readonly GarvoraLanguageInfo[] All =
    [
        new("en", "English"),
        new("ru", "Русский"),
        new("ka", "ქართული"),
    ];
}
