using System.Text.Json.Nodes;

namespace Garvora.Auth.Contour;

/// <summary>Which backend contour the app signs in to: chosen automatically, or pinned.</summary>
public enum ContourMode
{
    Auto,
    International,
    Russia,
}

/// <summary>
/// The stored contour choice (<c>contour.json</c>): the mode, the contour that automatic choice
/// stuck to, and a brand domain override. A change makes the next brand read ask again.
/// </summary>
public sealed class ContourPrefs(string path)
{
    private JsonObject Doc => File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : [];

    public event Action? Changed;

    public ContourMode Mode => Enum.TryParse<ContourMode>((string?)Doc["mode"], out var m) ? m : ContourMode.Auto;
    public string? Sticky => (string?)Doc["sticky"];
    public string? BrandDomain => (string?)Doc["brandDomain"];

    /// <summary>The contour to ask the brand info for: the pinned one, else the sticky one.</summary>
    public string? Query => Mode switch
    {
        ContourMode.International => "international",
        ContourMode.Russia => "russia",
        _ => Sticky,
    };

    /// <summary>The brand info's query for this choice (contour and brand domain).</summary>
    public string BrandQuery =>
        string.Join("&", new[] { ("contour", Query), ("domain", BrandDomain) }
            .Where(p => p.Item2 is not null).Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2!)));

    /// <summary>After a sign-in under automatic choice: keeps to the contour that served it.</summary>
    public void Stick(string contour)
    {
        if (Mode == ContourMode.Auto && Sticky is null) Set("sticky", contour, quiet: true);
    }

    public void SetMode(ContourMode mode) => Set("mode", mode.ToString());
    public void ClearSticky() => Set("sticky", null);
    public void SetBrandDomain(string? domain) => Set("brandDomain", domain);

    private void Set(string name, string? value, bool quiet = false)
    {
        var doc = Doc;
        doc[name] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, doc.ToJsonString());
        if (!quiet) Changed?.Invoke();
    }
}
