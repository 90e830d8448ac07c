namespace Garvora.Auth.Social;

/// <summary>The app's social sign-in registration: its app id and the URL scheme the sign-in page
/// redirects back to (<c>{scheme}://auth/callback?code=…</c>).</summary>
public sealed record SocialAppConfig(string AppId, string Scheme)
{
    public string RedirectUri => Scheme + "://auth/callback";

    /// <summary>The one-time code of a callback URL for this app, or null for any other URL.</summary>
    public string? CodeOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            !u.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase) || u.Host != "auth") return null;
        foreach (var pair in u.Query.TrimStart('?').Split('&'))
            if (pair.StartsWith("code=", StringComparison.Ordinal)) return Uri.UnescapeDataString(pair[5..]);
        return null;
    }
}
