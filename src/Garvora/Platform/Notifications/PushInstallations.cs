using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// This device's push installation: registers it with the push service for the signed-in person
/// (with the providers' channels), pulls the fallback inbox, and removes it again at sign-out.
/// A registration is repeated only when what it says changed, when forced, or after a day.
/// </summary>
public sealed class PushInstallations(
    JsonFilePushStateStore store,
    PushApi api,
    Func<CancellationToken, Task<IReadOnlyList<IPushProvider>>> providers,
    Func<CancellationToken, Task<PushIdentity?>> identity,
    Func<string> installationId,
    string app,
    string publisher,
    string version,
    ICoreLog? log = null)
{
    private static readonly TimeSpan Refresh = TimeSpan.FromDays(1);
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Raised after sign-out removed the installation and cleared the session.</summary>
    public event Action? SignedOut;

    public async Task<PushSyncResult> SyncAsync(bool force, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (await identity(ct) is not { } who) return PushSyncResult.NotSignedIn;
            var channels = new JsonArray();
            foreach (var provider in await providers(ct))
                if (await provider.ChannelAsync(ct) is { Length: > 0 } channel)
                    channels.Add(new JsonObject { ["kind"] = provider.Kind, ["channel"] = channel });
            var id = installationId();
            var registration = new JsonObject
            {
                ["app"] = app, ["publisher"] = publisher, ["version"] = version, ["platform"] = "windows",
                ["identity"] = new JsonObject { ["cloud"] = who.Cloud, ["domain"] = who.Domain, ["owner"] = who.Owner, ["sub"] = who.Sub },
                ["channels"] = channels,
            };
            var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id + registration.ToJsonString())));
            if (!force && store.Load() is { } last && last.InstallationId == id && last.Fingerprint == fingerprint
                && DateTimeOffset.UtcNow - last.RegisteredAt < Refresh)
                return PushSyncResult.Unchanged;
            await api.RegisterAsync(id, registration, ct);
            store.Save(new PushState(id, fingerprint, DateTimeOffset.UtcNow));
            return PushSyncResult.Registered;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Up to <paramref name="limit"/> new inbox events; none before the installation is registered.</summary>
    public async Task<IReadOnlyList<InboxEvent>> RefreshInboxAsync(int limit, CancellationToken ct = default) =>
        store.Load() is { } state ? await api.InboxAsync(state.InstallationId, limit, ct) : [];

    /// <summary>
    /// Removes the installation while the session can still sign the call (a failure is logged and
    /// sign-out goes on), forgets the registration, then runs <paramref name="clearSession"/>.
    /// </summary>
    public async Task SignOutAsync(Func<Task> clearSession)
    {
        await _gate.WaitAsync();
        try
        {
            if (store.Load() is { } state)
                try { await api.UnregisterAsync(state.InstallationId, CancellationToken.None); }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                    log?.Warn("push", "installation not removed", e);
                }
            store.Clear();
            await clearSession();
        }
        finally { _gate.Release(); }
        SignedOut?.Invoke();
    }
}
