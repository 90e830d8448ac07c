namespace Garvora.Platform.Notifications;

/// <summary>
/// What the push side and the app agree on: the protocol that a notification's launch string is
/// sent back through, and how the payload travels in it (a query of string pairs).
/// </summary>
public static class PushContract
{
    /// <summary>The URL protocol of an app's notification launches, e.g. "business".</summary>
    public static string Protocol(string app) => app.Trim().ToLowerInvariant();

    /// <summary>"{protocol}:?k=v&amp;…" with every key and value escaped.</summary>
    internal static string Launch(string app, IReadOnlyDictionary<string, string> data) =>
        Protocol(app) + ":?" + string.Join("&", data.Select(p =>
            Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

    /// <summary>The payload of a launch string of this app; null for anything else.</summary>
    internal static IReadOnlyDictionary<string, string>? ParseLaunch(string app, string launch)
    {
        var prefix = Protocol(app) + ":";
        if (!launch.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var query = launch[prefix.Length..].TrimStart('/').TrimStart('?').TrimEnd('/');
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            data[Uri.UnescapeDataString(pair[..eq])] = Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return data;
    }
}

/// <summary>Whose installation it is: the backend cloud, brand domain, owner account and person.</summary>
public sealed record PushIdentity(string Cloud, string Domain, string Owner, string Sub)
{
    public static PushIdentity Of(string cloud, string domain, string owner, string sub) => new(cloud, domain, owner, sub);
}

/// <summary>A source of push messages for this installation (WNS); its channel goes into the
/// registration.</summary>
public interface IPushProvider
{
    /// <summary>The provider's name in the registration, e.g. "wns".</summary>
    string Kind { get; }

    /// <summary>The current channel address; null when the provider has none now.</summary>
    Task<string?> ChannelAsync(CancellationToken ct);
}

/// <summary>What a registration sync did.</summary>
public enum PushSyncResult
{
    /// <summary>Nobody is signed in: nothing registered.</summary>
    NotSignedIn,
    /// <summary>The stored registration still matches and is fresh: no call made.</summary>
    Unchanged,
    /// <summary>The installation was (re)registered.</summary>
    Registered,
}

/// <summary>One event of the fallback inbox, as the push service queued it for this installation.</summary>
public sealed record InboxEvent(string Id, IReadOnlyDictionary<string, string> Data, string? Title, string? Body,
    string? CollapseKey, bool High);
