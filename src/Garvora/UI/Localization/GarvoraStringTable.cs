using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;

namespace Garvora.UI.Localization;

/// <summary>
/// One table of interface texts, read from the embedded resources named
/// <paramref name="bundleResourceName"/> in <paramref name="assembly"/> (a neutral
/// <c>.resx</c>, plus satellite cultures where present). A key with no text anywhere reads as
/// the key itself, so a missing text shows up on screen instead of an empty label.
/// </summary>
public sealed partial class GarvoraStringTable(Assembly assembly, string bundleResourceName, string bundleKey)
{
    private readonly ResourceManager _resources = new(bundleResourceName, assembly);

    /// <summary>The catalogue id the table registers under.</summary>
    public string Key { get; } = bundleKey;

    public string this[string key] => Get(key);

    /// <summary>The text for <paramref name="key"/> in the current interface language.</summary>
    public string Get(string key) => Get(key, GarvoraLanguage.Current);

    /// <summary>The text for <paramref name="key"/> in <paramref name="language"/>.</summary>
    public string Get(string key, string language)
    {
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
        try { return _resources.GetString(key, culture) ?? key; }
        catch (MissingManifestResourceException) { return key; }
    }

    /// <summary>The text with each <c>{name}</c> replaced by its value; unknown names stay as written.</summary>
    public string Format(string key, params (string Name, object? Value)[] values)
    {
        var byName = values.ToDictionary(v => v.Name, v => v.Value);
        return Placeholder().Replace(Get(key), m =>
            byName.TryGetValue(m.Groups[1].Value, out var v) ? Convert.ToString(v, CultureInfo.CurrentCulture) ?? "" : m.Value);
    }

    /// <summary>The text with <c>{0}</c>, <c>{1}</c>… replaced by the values in order.</summary>
    public string FormatPositional(string key, params object?[] values) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), values);

    [GeneratedRegex(@"\{([A-Za-z_][A-Za-z0-9_]*)\}")]
    private static partial Regex Placeholder();
}

/// <summary>Every string table the process has loaded, by catalogue id.</summary>
public static class GarvoraStrings
{
    private static readonly Dictionary<string, GarvoraStringTable> Tables = [];

    public static void Register(GarvoraStringTable table)
    {
        lock (Tables) Tables[table.Key] = table;
    }
}
