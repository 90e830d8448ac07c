using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Contour;
using Garvora.Auth.Session;
using Garvora.Auth.Social;
using Garvora.Core.Cache;
using Garvora.Core.Config;
using Garvora.Core.Session;
using Garvora.Core.Platform;
using Garvora.Core.Staff;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>Everything the app reaches the backend through, built once per run.</summary>
public sealed class AuthServices
{
    /// <summary>Wires the services for an app folder: the API base from its setting, the sign-in
    /// kept in <paramref name="secrets"/>, the contour choice in <c>contour.json</c>.</summary>
    public AuthServices(AppDataLayout layout, ISecretStore secrets, SocialAppConfig social, ICoreLog log)
    {
        Layout = layout;
        Contour = new ContourPrefs(Path.Combine(layout.Root, "contour.json"));
        var contour = Contour;
        var sessions = Sessions = new SessionManager(ApiBaseSetting.Resolve(layout.Root), secrets,
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, log, () => contour.BrandQuery);
        Social = social;
        Log = log;
        Http = sessions.Http;
        Gateway = new AuthGateway(sessions, contour);
        Storage = sessions.Storage();
        StaffScope = new StaffScope(sessions);
        Cache = new CacheStore(layout.Root, () => sessions.CachePersonKey);
        contour.Changed += sessions.ResetBrand;
    }

    public AppDataLayout Layout { get; }
    public SessionManager Sessions { get; }
    public AuthGateway Gateway { get; }
    public IS3Storing Storage { get; }
    public StaffScope StaffScope { get; }
    public CacheStore Cache { get; }
    public HttpClient Http { get; }
    public ContourPrefs Contour { get; }
    public SocialAppConfig Social { get; }
    public ICoreLog Log { get; }
}

/// <summary>The sign-in service's calls: sign up, sign in, social code exchange, sign out.</summary>
public sealed class AuthGateway(SessionManager sessions, ContourPrefs? contour = null)
{
    public Task SignUpAsync(string email, string password, string? name, CancellationToken ct = default) =>
        PostAsync("/auth/signup", new JsonObject { ["email"] = email, ["password"] = password, ["name"] = name }, ct);

    public Task SignInAsync(string email, string password, CancellationToken ct = default) =>
        PostAsync("/auth/signin", new JsonObject { ["email"] = email, ["password"] = password }, ct);

    /// <summary>Trades the one-time code of a social callback for tokens.</summary>
    public Task ExchangeSocialCodeAsync(string appId, string code, CancellationToken ct = default) =>
        PostAsync("/auth/social/exchange", new JsonObject { ["appId"] = appId, ["code"] = code }, ct);

    /// <summary>Revokes the refresh token (best effort) and forgets the sign-in.</summary>
    public async Task SignOutAsync()
    {
        if (sessions.Clear() is not { Length: > 0 } refresh) return;
        try
        {
            using var r = await sessions.Http.PostAsJsonAsync(sessions.ApiBase + "/auth/signout",
                new JsonObject { ["refreshToken"] = refresh }).ConfigureAwait(false);
        }
        catch (HttpRequestException) { }
    }

    private async Task PostAsync(string path, JsonObject body, CancellationToken ct)
    {
        using var r = await sessions.Http.PostAsJsonAsync(sessions.ApiBase + path, body, ct).ConfigureAwait(false);
        var reply = await r.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false) ?? [];
        if (!r.IsSuccessStatusCode)
            throw new AuthRefusedException((string?)reply["error"] ?? $"http_{(int)r.StatusCode}");
        await sessions.AcceptAsync(reply, ct).ConfigureAwait(false);
        contour?.Stick(sessions.Brand.Circuit == BrandCircuit.AccountCircuit ? "russia" : "international");
    }
}

/// <summary>The sign-in service said no; <see cref="Code"/> is its reason (not_authorized, user_exists…).</summary>
public sealed class AuthRefusedException(string code) : Exception("sign-in refused: " + code)
{
    public string Code { get; } = code;
}
