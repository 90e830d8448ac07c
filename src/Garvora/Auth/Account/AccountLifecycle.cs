using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;

namespace Garvora.Auth.Account;

/// <summary>How far an account deletion is.</summary>
public enum DeletionKind
{
    /// <summary>Requested: the account goes at <see cref="DeletionSession.DeleteAfter"/> unless cancelled.</summary>
    Scheduled,
}

public sealed record DeletionSession(DeletionKind Kind, DateTimeOffset DeleteAfter);

/// <summary>The account's life beyond sign-in: company setup and deletion, for one app.</summary>
public sealed class AccountLifecycle(AuthServices auth, string app, Func<Task> signOutQuiet)
{
    public string App { get; } = app;

    public OwnerSignupFlow CreateOwnerSignup(string kind, string channel) => new(auth.Sessions, kind, channel);

    public AccountDeletionFlow CreateDeletion(string kind) =>
        new(this, Path.Combine(auth.Layout.Root, $"{kind}-deletion-intent"), signOutQuiet);

    /// <summary>The deletion in progress for the signed-in owner, or null.</summary>
    public async Task<DeletionSession?> DeletionSessionAsync(CancellationToken ct = default)
    {
        using var r = await SendAsync(HttpMethod.Get, ct).ConfigureAwait(false);
        if (r.StatusCode == HttpStatusCode.NotFound) return null;
        return Parse(await r.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false));
    }

    /// <summary>Where the owner downloads the account's data before it goes.</summary>
    public string ExportUrl(string lang) =>
        $"{auth.Sessions.Brand.AdminWebBase.TrimEnd('/')}/{Uri.EscapeDataString(lang)}/account/export";

    internal async Task<DeletionSession?> RequestDeletionAsync(CancellationToken ct)
    {
        using var r = await SendAsync(HttpMethod.Post, ct).ConfigureAwait(false);
        return Parse(await r.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false));
    }

    internal async Task CancelDeletionAsync(CancellationToken ct)
    {
        using var _ = await SendAsync(HttpMethod.Delete, ct).ConfigureAwait(false);
    }

    internal Task<string?> PersonAsync(CancellationToken ct) => auth.Sessions.CurrentUserSubAsync(ct);

    private static DeletionSession? Parse(JsonObject? o) => o is null ? null
        : new DeletionSession(DeletionKind.Scheduled, DateTimeOffset.FromUnixTimeMilliseconds((long?)o["deleteAfter"] ?? 0));

    /// <summary>The deletion route under the id token; 404 passes (nothing in progress), other failures throw.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, CancellationToken ct)
    {
        var sessions = auth.Sessions;
        var token = await sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false)
                    ?? throw new HttpRequestException("not signed in", null, HttpStatusCode.Unauthorized);
        var brand = await sessions.BrandAsync(ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(method, brand.ApiBase.TrimEnd('/') + "/account/deletion");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var r = await sessions.Http.SendAsync(req, ct).ConfigureAwait(false);
        if (r.StatusCode == HttpStatusCode.Unauthorized) sessions.ReportRefused();
        if (!r.IsSuccessStatusCode && r.StatusCode != HttpStatusCode.NotFound)
        {
            r.Dispose();
            throw new HttpRequestException($"account deletion {method} → {(int)r.StatusCode}", null, r.StatusCode);
        }
        return r;
    }
}

/// <summary>
/// Deleting the owner's account. Asking for it (<see cref="RequestAsync"/>) leaves an intent and
/// signs out: the owner proves who they are by signing in again, and then the intent is taken
/// (<see cref="TakeIntentAsync"/>) and the deletion begins (<see cref="BeginAsync"/>).
/// </summary>
public sealed class AccountDeletionFlow(AccountLifecycle lifecycle, string intentFile, Func<Task> signOutQuiet)
{
    /// <summary>The deletion in progress, once begun or restored.</summary>
    public DeletionSession? Current { get; private set; }

    public event Action? Changed;

    /// <summary>Leaves the intent for the signed-in person and signs out.</summary>
    public async Task RequestAsync(CancellationToken ct = default)
    {
        var person = await lifecycle.PersonAsync(ct).ConfigureAwait(false);
        if (person is null) return;
        await File.WriteAllTextAsync(intentFile, person, ct).ConfigureAwait(false);
        await signOutQuiet().ConfigureAwait(false);
    }

    /// <summary>True (and the intent is gone) when an intent was left by the person now signed in.</summary>
    public async Task<bool> TakeIntentAsync(CancellationToken ct = default)
    {
        if (!File.Exists(intentFile)) return false;
        var person = await lifecycle.PersonAsync(ct).ConfigureAwait(false);
        if (person is null) return false;
        var left = (await File.ReadAllTextAsync(intentFile, ct).ConfigureAwait(false)).Trim();
        File.Delete(intentFile);
        return left == person;
    }

    public async Task BeginAsync(CancellationToken ct = default)
    {
        Current = await lifecycle.RequestDeletionAsync(ct).ConfigureAwait(false);
        Changed?.Invoke();
    }

    /// <summary>True when a deletion is in progress for the signed-in owner.</summary>
    public async Task<bool> RestoreAsync(CancellationToken ct = default)
    {
        Current = await lifecycle.DeletionSessionAsync(ct).ConfigureAwait(false);
        Changed?.Invoke();
        return Current is not null;
    }

    public async Task CancelAsync(CancellationToken ct = default)
    {
        await lifecycle.CancelDeletionAsync(ct).ConfigureAwait(false);
        Current = null;
        Changed?.Invoke();
    }
}
