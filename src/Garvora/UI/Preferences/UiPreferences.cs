using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.UI.Preferences;

/// <summary>Light, dark, or whatever Windows uses for apps.</summary>
public enum ThemeChoice { System, Light, Dark }

/// <summary>How large text and touch targets are drawn.</summary>
public enum UiDensity { Comfortable, Larger }

/// <summary>The interface choices the user made: theme, size and language (null = the system's).</summary>
public sealed record UiPreferences(ThemeChoice Theme, UiDensity Density, string? Language);

/// <summary>
/// Keeps <see cref="UiPreferences"/> in one JSON file. A missing or unreadable file reads as the
/// default the store was given; a save writes through a temporary file, so a crash leaves the old one.
/// </summary>
public sealed class UiPreferencesStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string _path;
    private readonly UiPreferences _default;

    public UiPreferencesStore(string path, UiPreferences defaults)
    {
        _path = path;
        _default = defaults;
        Current = this;
    }

    /// <summary>The store the app opened last; controls that change a preference on their own
    /// (the language menu) save through it.</summary>
    public static UiPreferencesStore? Current { get; private set; }

    public UiPreferences Load()
    {
        try
        {
            return JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(_path), Json) ?? _default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return _default;
        }
    }

    public void Save(UiPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(preferences, Json));
        File.Move(tmp, _path, overwrite: true);
    }
}
