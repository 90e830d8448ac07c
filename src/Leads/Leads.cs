namespace BrareTec.Leads;

/// <summary>The lead a link names, and the location given with it.</summary>
public sealed record LeadTarget(string LeadId, string? LocationId);

public static partial class Leads
{
    /// <summary>
    /// The admin path a lead notification opens: the path the payload links to, else the lead's
    /// own ("/leads/{id}?location={loc}"), else the leads list.
    /// </summary>
    public static string PushPath(IReadOnlyDictionary<string, string> data, string? adminPath)
    {
        if (adminPath is { Length: > 0 }) return adminPath;
        if (data.GetValueOrDefault("leadId") is not { Length: > 0 } id) return "/leads";
        var path = "/leads/" + Uri.EscapeDataString(id);
        return data.GetValueOrDefault("locationId") is { Length: > 0 } loc ? path + "?location=" + Uri.EscapeDataString(loc) : path;
    }

    /// <summary>The target of "/leads/{id}" (a locale may come first, "?location=" may follow); null for other paths.</summary>
    public static LeadTarget? ParseLink(string? path)
    {
        if (path is null) return null;
        var q = path.IndexOf('?');
        var parts = (q < 0 ? path : path[..q]).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var at = Array.IndexOf(parts, "leads");
        if (at is < 0 or > 1 || parts.Length != at + 2) return null;
        string? location = null;
        if (q >= 0)
            foreach (var pair in path[(q + 1)..].Split('&'))
                if (pair.StartsWith("location=", StringComparison.Ordinal) && pair.Length > 9)
                    location = Uri.UnescapeDataString(pair[9..]);
        return new LeadTarget(Uri.UnescapeDataString(parts[at + 1]), location);
    }
}
