using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Core.Config;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Auth.Session;

/// <summary>
/// The signed-in session: its tokens (kept in the secret store between runs and refreshed before
/// they run out), the claims they carry (sub, owner, name, email, role) and the brand info of the
/// backend it belongs to. A refused token makes the session dormant: <see cref="SessionDormant"/>
/// fires once, and the session answers "not signed in" until the next sign-in.
/// </summary>
public sealed class SessionManager
{
    private const string SecretName = "session";
    private static readonly TimeSpan RefreshAhead = TimeSpan.FromMinutes(1);

    private readonly ISecretStore _secrets;
    private readonly ICoreLog? _log;
    private readonly Func<string?> _contour;  // the brand info's query string
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private Tokens? _tokens;
    private BrandInfo? _brand;
    private bool _dormant;
    private bool _reread;  // the brand was forgotten on a contour change
    private (string? Person, WriterTrust Trust)? _trust;

    public SessionManager(string apiBase, ISecretStore secrets, HttpClient http, ICoreLog? log = null, Func<string?>? brandQuery = null)
    {
        ApiBase = apiBase.TrimEnd('/');
        _secrets = secrets;
        Http = http;
        _log = log;
        _contour = brandQuery ?? (() => null);
        StorageClient = new SessionStorage(this, http);
    }

    /// <summary>The configured API base (where sign-in and the brand info are asked for).</summary>
    public string ApiBase { get; }
    public HttpClient Http { get; }
    internal IS3Storing StorageClient { get; }

    /// <summary>Raised when the backend refuses the session's token.</summary>
    public event Action? SessionDormant;

    /// <summary>The last brand info read; before that, one that knows only the API base. After a
    /// contour change the first read asks the backend again, so the buckets are known before use.</summary>
    public BrandInfo Brand => _brand ?? (_reread && _tokens is not null ? Reread() : null) ?? BrandInfo.Unknown(ApiBase);

    public BrandCircuit CurrentCircuit => Brand.Circuit;
    public string WsUrl => Brand.WsUrl;
    public bool CloudWsEnabled => Brand.WsUrl.Length > 0;

    /// <summary>Who the caches belong to (brand domain, owner, person); null when signed out.</summary>
    public string? CachePersonKey =>
        _tokens is { } t ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Brand.Domain}|{t.Claim("owner")}|{t.Claim("sub")}")))[..16] : null;

    public async Task<BrandInfo> BrandAsync(CancellationToken ct = default)
    {
        if (_brand is { } b) return b;
        var query = _contour();
        var url = ApiBase + "/brand" + (string.IsNullOrEmpty(query) ? "" : "?" + query);
        var o = await Http.GetFromJsonAsync<JsonObject>(url, ct).ConfigureAwait(false)
                ?? throw new HttpRequestException("brand: empty reply");
        return _brand = BrandInfo.Parse(o);
    }

    /// <summary>Forgets the brand info, so the next read asks the backend again (contour change).</summary>
    public void ResetBrand()
    {
        _brand = null;
        _reread = true;
    }

    private BrandInfo? Reread()
    {
        _reread = false;
        try { return BrandAsync().GetAwaiter().GetResult(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _log?.Warn("auth", "brand info not read after a contour change", e);
            return null;
        }
    }

    /// <summary>Reads the stored sign-in, if any, and the brand info (quietly when offline).</summary>
    public async Task RestoreAsync(CancellationToken ct = default)
    {
        _tokens = _secrets.Read(SecretName) is { } s ? Tokens.Parse(s) : null;
        _dormant = false;
        if (_tokens is null) return;
        try { await BrandAsync(ct).ConfigureAwait(false); }
        catch (HttpRequestException e) { _log?.Warn("auth", "brand info not read on restore", e); }
    }

    public async Task<bool> IsSignedInAsync(CancellationToken ct = default) =>
        await ValidTokensAsync(false, ct).ConfigureAwait(false) is not null;

    public async Task<string?> CurrentUserSubAsync(CancellationToken ct = default) => (await ValidTokensAsync(false, ct).ConfigureAwait(false))?.Claim("sub");
    public async Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default) => (await ValidTokensAsync(false, ct).ConfigureAwait(false))?.Claim("owner");
    public async Task<string?> CurrentNameAsync(CancellationToken ct = default) => (await ValidTokensAsync(false, ct).ConfigureAwait(false))?.Claim("name");
    public async Task<string?> CurrentEmailAsync(CancellationToken ct = default) => (await ValidTokensAsync(false, ct).ConfigureAwait(false))?.Claim("email");
    public async Task<string?> CurrentRoleAsync(CancellationToken ct = default) => (await ValidTokensAsync(false, ct).ConfigureAwait(false))?.Claim("role");
    public async Task<string?> CurrentIdTokenAsync(CancellationToken ct = default) => (await ValidTokensAsync(false, ct).ConfigureAwait(false))?.IdToken;
    public async Task<string?> CurrentAccessTokenAsync(CancellationToken ct = default) => (await ValidTokensAsync(false, ct).ConfigureAwait(false))?.AccessToken;

    /// <summary>Whether the storage takes this person's writes: a small probe written under the
    /// owner's prefix, once per sign-in (again when <paramref name="refresh"/>). Null when signed out
    /// or the storage could not be reached.</summary>
    public async Task<WriterTrust?> WriterTrustAsync(bool refresh, CancellationToken ct = default)
    {
        if (!refresh && _trust is { } known && known.Person == CachePersonKey) return known.Trust;
        if (await ValidTokensAsync(refresh, ct).ConfigureAwait(false) is not { } t) return null;
        var brand = await BrandAsync(ct).ConfigureAwait(false);
        try
        {
            await StorageClient.PutBytesAsync(brand.DataBucket, $"users/{t.Claim("owner")}/.writers/{t.Claim("sub")}",
                Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("O")), "text/plain", ct).ConfigureAwait(false);
            _trust = (CachePersonKey, WriterTrust.Trusted);
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden)
        {
            _trust = (CachePersonKey, WriterTrust.StorageDenied);
        }
        catch (HttpRequestException) { return null; }
        return _trust?.Trust;
    }

    /// <summary>Takes the tokens of a sign-in reply and keeps them.</summary>
    internal async Task AcceptAsync(JsonObject reply, CancellationToken ct)
    {
        var tokens = Tokens.FromReply(reply, null);
        _secrets.Write(SecretName, tokens.ToJson());
        _tokens = tokens;
        _dormant = false;
        await BrandAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Forgets the sign-in; returns the refresh token that was held.</summary>
    internal string? Clear()
    {
        var refresh = _tokens?.RefreshToken;
        _tokens = null;
        _dormant = false;
        _secrets.Delete(SecretName);
        return refresh;
    }

    /// <summary>Called when the backend refused this session's token.</summary>
    public void ReportRefused()
    {
        if (_tokens is null || _dormant) return;
        _dormant = true;
        _log?.Warn("auth", "session token refused");
        SessionDormant?.Invoke();
    }

    private async Task<Tokens?> ValidTokensAsync(bool force, CancellationToken ct)
    {
        if (_tokens is not { } t || _dormant) return null;
        if (!force && t.ExpiresAt - RefreshAhead > DateTimeOffset.UtcNow) return t;
        await _refresh.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_tokens != t) return _dormant ? null : _tokens;
            using var r = await Http.PostAsJsonAsync(ApiBase + "/auth/refresh",
                new JsonObject { ["refreshToken"] = t.RefreshToken }, ct).ConfigureAwait(false);
            if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.BadRequest)
            {
                ReportRefused();
                return null;
            }
            r.EnsureSuccessStatusCode();
            var reply = await r.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false) ?? [];
            _tokens = Tokens.FromReply(reply, t.RefreshToken);
            _secrets.Write(SecretName, _tokens.ToJson());
            return _tokens;
        }
        catch (HttpRequestException e) when (e.StatusCode is null)
        {
            // Offline: the old token stays; a request made with it fails on its own.
            _log?.Warn("auth", "token refresh failed (network)", e);
            return t;
        }
        finally { _refresh.Release(); }
    }

    /// <summary>The held tokens and the claims of the id token.</summary>
    private sealed record Tokens(string IdToken, string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt)
    {
        private JsonObject? _claims;

        public string? Claim(string name) => (string?)(_claims ??= Decode(IdToken))[name];

        private static JsonObject Decode(string jwt)
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2) return [];
            var s = parts[1].Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return JsonNode.Parse(Convert.FromBase64String(s)) as JsonObject ?? [];
        }

        public static Tokens FromReply(JsonObject o, string? keptRefresh) => new(
            (string?)o["idToken"] ?? throw new HttpRequestException("sign-in reply without idToken"),
            (string?)o["accessToken"] ?? "",
            (string?)o["refreshToken"] ?? keptRefresh ?? "",
            DateTimeOffset.UtcNow.AddSeconds((int?)o["expiresIn"] ?? 3600));

        public string ToJson() => new JsonObject
        {
            ["idToken"] = IdToken, ["accessToken"] = AccessToken, ["refreshToken"] = RefreshToken,
            ["expiresAt"] = ExpiresAt.ToUnixTimeSeconds(),
        }.ToJsonString();

        public static Tokens? Parse(string json)
        {
            try
            {
                var o = JsonNode.Parse(json) as JsonObject;
                return o is null ? null : new Tokens((string)o["idToken"]!, (string)o["accessToken"]!,
                    (string)o["refreshToken"]!, DateTimeOffset.FromUnixTimeSeconds((long)o["expiresAt"]!));
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or NullReferenceException or InvalidOperationException) { return null; }
        }
    }
}
