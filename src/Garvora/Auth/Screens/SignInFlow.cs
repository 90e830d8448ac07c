using Garvora.Auth.Social;

namespace Garvora.Auth.Screens;

/// <summary>What a sign-in screen offers: owner sign-in alone, or with owner sign-up for an app kind.</summary>
public sealed record SignInOptions(bool AllowSignup, string? SignupKind)
{
    public static SignInOptions Owner { get; } = new(false, null);
    public static SignInOptions OwnerSignup(string kind) => new(true, kind);
}

/// <summary>A finished sign-in; <see cref="SignedUp"/> when the account was created by it.</summary>
public sealed record SignedInEvent(bool SignedUp);

/// <summary>The calls a sign-in screen makes.</summary>
public interface ISignInBackend
{
    Task SignInAsync(string email, string password, CancellationToken ct);
    Task SignUpAsync(string email, string password, string? name, CancellationToken ct);
    /// <summary>The page that starts a social sign-in in the browser.</summary>
    string SocialStartUrl(string provider);
    /// <summary>Finishes a social sign-in from its callback URL; false for a URL that is no callback.</summary>
    Task<bool> CompleteSocialAsync(string url, CancellationToken ct);
}

/// <summary>
/// The state of one sign-in screen: busy while a call runs, the last error code, and
/// <see cref="SignedIn"/> once the backend accepted the person.
/// </summary>
public sealed class SignInFlow(ISignInBackend backend, SignInOptions options)
{
    public SignInOptions Options { get; } = options;
    public string Language { get; set; } = "en";
    public bool Busy { get; private set; }
    /// <summary>The refusal code of the last attempt (not_authorized, user_exists, network…), or null.</summary>
    public string? Error { get; private set; }

    public event Action<SignedInEvent>? SignedIn;
    public event Action? Changed;

    public Task SignInAsync(string email, string password, CancellationToken ct = default) =>
        RunAsync(() => backend.SignInAsync(email.Trim(), password, ct), false);

    public Task SignUpAsync(string email, string password, string? name, CancellationToken ct = default) =>
        Options.AllowSignup
            ? RunAsync(() => backend.SignUpAsync(email.Trim(), password, name, ct), true)
            : throw new InvalidOperationException("sign-up is not offered here");

    public string SocialStartUrl(string provider) => backend.SocialStartUrl(provider);

    public Task CompleteSocialAsync(string url) =>
        RunAsync(async () =>
        {
            if (!await backend.CompleteSocialAsync(url, CancellationToken.None).ConfigureAwait(false))
                throw new AuthRefusedException("not_a_callback");
        }, false);

    private async Task RunAsync(Func<Task> call, bool signUp)
    {
        Busy = true;
        Error = null;
        Changed?.Invoke();
        try
        {
            await call().ConfigureAwait(false);
        }
        catch (AuthRefusedException e) { Error = e.Code; }
        catch (HttpRequestException) { Error = "network"; }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
        if (Error is null) SignedIn?.Invoke(new SignedInEvent(signUp));
    }
}

/// <summary>Sign-in through the app's <see cref="AuthServices"/>.</summary>
public sealed class AuthServicesSignInBackend(AuthServices auth, string platform, SocialAppConfig? social) : ISignInBackend
{
    private SocialAppConfig Social => social ?? auth.Social;

    public Task SignInAsync(string email, string password, CancellationToken ct) => auth.Gateway.SignInAsync(email, password, ct);

    public Task SignUpAsync(string email, string password, string? name, CancellationToken ct) =>
        auth.Gateway.SignUpAsync(email, password, name, ct);

    public string SocialStartUrl(string provider) =>
        $"{auth.Sessions.ApiBase}/auth/social/authorize?provider={Uri.EscapeDataString(provider)}" +
        $"&app_id={Uri.EscapeDataString(Social.AppId)}&platform={Uri.EscapeDataString(platform)}" +
        $"&redirect_uri={Uri.EscapeDataString(Social.RedirectUri)}";

    public async Task<bool> CompleteSocialAsync(string url, CancellationToken ct)
    {
        if (Social.CodeOf(url) is not { } code) return false;
        await auth.Gateway.ExchangeSocialCodeAsync(Social.AppId, code, ct).ConfigureAwait(false);
        return true;
    }
}
