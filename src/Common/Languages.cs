using Garvora.UI.Localization;

namespace BrareTec.Common;

/// <summary>Content languages (menu, labels, locations).</summary>
public static class Languages
{
    /// <summary>The content languages of an account that has not chosen its own.</summary>
    public static readonly IReadOnlyList<string> Defaults = ["en", "ru", "ka"];

    /// <summary>A language's own name; the code itself when it is not one the app knows.</summary>
    public static string Name(string code) =>
        GarvoraLanguages.All.FirstOrDefault(l => l.Code == code)?.Name ?? code;
}
