/*
 * A fixed set of six dish tags, each with a stored code, an icon and names in English, Russian and
 * Ukrainian.
 */
namespace BrareTec.Menu;

/// <summary>A tag shown on a dish (spicy, vegan, …): its stored code, icon and name.</summary>
public sealed record DishFlag(string Code, string Icon, IReadOnlyDictionary<string, string> Names)
{
    /// <summary>
    /// Tries the exact locale, then its language part, then English. "uk-UA" finds "uk", while
    /// "de-DE" falls back to "en", which F always fills in.
    /// </summary>
    public string Label(string locale) =>
        Names.TryGetValue(locale, out var n) ? n
        : Names.TryGetValue(locale.Split('-')[0], out n) ? n
        : Names["en"];
}

public static class DishFlags
{
    private static DishFlag F(string code, string icon, string en, string ru, string uk) =>
        new(code, icon, new Dictionary<string, string> { ["en"] = en, ["ru"] = ru, ["uk"] = uk });

    public static IReadOnlyList<DishFlag> All { get; } =
    [
        F("spicy", "🌶", "Spicy", "Острое", "Гостре"),
        F("vegetarian", "🥕", "Vegetarian", "Вегетарианское", "Вегетаріанське"),
        F("vegan", "🌱", "Vegan", "Веганское", "Веганське"),
        F("gluten_free", "🌾", "Gluten-free", "Без глютена", "Без глютену"),
        F("new", "✨", "New", "Новинка", "Новинка"),
        F("hit", "⭐", "Bestseller", "Хит", "Хіт"),
    ];
}
