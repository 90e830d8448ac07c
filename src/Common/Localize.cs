namespace BrareTec.Common;

/// <summary>Content texts in the reader's language.</summary>
public static class Localize
{
    /// <summary>The translation of <paramref name="name"/> for <paramref name="locale"/> (or its
    /// language, "ru" for "ru-RU"); the base text when there is none.</summary>
    public static string Localized(string name, IReadOnlyDictionary<string, string>? translations, string locale)
    {
        if (translations is not null)
            foreach (var key in new[] { locale, locale.Split('-')[0] })
                if (translations.TryGetValue(key, out var t) && !string.IsNullOrWhiteSpace(t)) return t;
        return name;
    }
}
