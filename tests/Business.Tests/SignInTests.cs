/*
 * Covers owner authentication against the test backend: signing up and then signing in from a
 * separate AuthServices, a refused password, and a social sign-in whose callback code works once.
 * It also covers restoring a stored sign-in into a new SessionManager, a revoked refresh token
 * making the session dormant only once, and the owner-signup flow creating a company. Each test
 * uses a fresh email from the fixture, and separate auth instances keep one sign-in's state from
 * standing in for another's.
 */
using Garvora.Auth;
using Garvora.Auth.Account;
using Garvora.Auth.Screens;
using Garvora.Auth.Session;

namespace Business.Tests;

[Collection("backend")]
public sealed class SignInTests(BackendFixture backend)
{
    /// <summary>
    /// Wraps an AuthServices in the sign-in backend with the "windows" platform string, so every
    /// test builds its flow the same way.
    /// </summary>
    private static SignInFlow Flow(AuthServices auth, SignInOptions options) =>
        new(new AuthServicesSignInBackend(auth, "windows", null), options);

    [Fact]
    public async Task AnOwnerSignsUpSignsInAndTheSessionCarriesTheirClaims()
    {
        var email = BackendFixture.NewEmail();
        var first = backend.NewAuth();
        var signup = Flow(first, SignInOptions.OwnerSignup("business"));
        SignedInEvent? signedUp = null;
        signup.SignedIn += e => signedUp = e;
        await signup.SignUpAsync(email, "secret-1", "Ann Owner");
        Assert.True(signedUp?.SignedUp);

        // A separate AuthServices, so the sign-in cannot lean on the session left by the signup.
        var auth = backend.NewAuth();
        var signIn = Flow(auth, SignInOptions.Owner);
        await signIn.SignInAsync(email, "secret-1");
        Assert.Null(signIn.Error);

        var s = auth.Sessions;
        Assert.True(await s.IsSignedInAsync());
        var sub = await s.CurrentUserSubAsync();
        Assert.False(string.IsNullOrEmpty(sub));
        // For an owner the owner id is their own user sub.
        Assert.Equal(sub, await s.CurrentOwnerIdAsync());
        Assert.Equal("Ann Owner", await s.CurrentNameAsync());
        Assert.Equal(email, await s.CurrentEmailAsync());
        Assert.Equal("owner", await s.CurrentRoleAsync());
        Assert.Equal(backend.Address, s.Brand.ApiBase);
        Assert.Equal(Garvora.Auth.Aws.WriterTrust.Trusted, await s.WriterTrustAsync(refresh: false));
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAndNobodyIsSignedIn()
    {
        var email = BackendFixture.NewEmail();
        await backend.NewAuth().Gateway.SignUpAsync(email, "secret-1", null);
        var auth = backend.NewAuth();
        var flow = Flow(auth, SignInOptions.Owner);
        var signedIn = false;
        flow.SignedIn += _ => signedIn = true;

        await flow.SignInAsync(email, "wrong-password");

        // The flow reports the refusal as "not_authorized" and raises no SignedIn.
        Assert.Equal("not_authorized", flow.Error);
        Assert.False(signedIn);
        Assert.False(await auth.Sessions.IsSignedInAsync());
    }

    [Fact]
    public async Task ASocialCallbackUrlFinishesTheSignIn()
    {
        var email = BackendFixture.NewEmail();
        await backend.NewAuth().Gateway.SignUpAsync(email, "secret-1", "Cy");
        var auth = backend.NewAuth();
        var flow = Flow(auth, SignInOptions.Owner);
        // The browser's part: the provider page posts the person's details and redirects back.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The start URL's query carries app_id and redirect_uri, which the provider page needs
        // posted back with the credentials.
        var start = new Uri(flow.SocialStartUrl("google"));
        var query = System.Web.HttpUtility.ParseQueryString(start.Query);
        using var page = await browser.PostAsync(start.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["app_id"] = query["app_id"]!, ["redirect_uri"] = query["redirect_uri"]!,
                ["email"] = email, ["password"] = "secret-1",
            }));
        var callback = page.Headers.Location!.ToString();
        // The redirect points back into the app's own scheme with the one-time code in the query.
        Assert.StartsWith("braretec://auth/callback?code=", callback);

        await flow.CompleteSocialAsync(callback);

        Assert.Null(flow.Error);
        Assert.Equal(email, await auth.Sessions.CurrentEmailAsync());
        // The code is single-use.
        var again = backend.NewAuth();
        var replay = Flow(again, SignInOptions.Owner);
        // A fresh auth replaying the used callback is refused with "not_authorized".
        await replay.CompleteSocialAsync(callback);
        Assert.Equal("not_authorized", replay.Error);
    }

    [Fact]
    public async Task AStoredSignInRestoresInANewSessionManager()
    {
        var layout = backend.NewLayout();
        var auth = backend.NewAuth(layout);
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", "Bo");
        var sub = await auth.Sessions.CurrentUserSubAsync();

        // A new manager over the same stored secrets starts signed out; only RestoreAsync picks up
        // the stored sign-in.
        var restored = new SessionManager(backend.Address, BackendFixture.Secrets(layout), new HttpClient());
        Assert.False(await restored.IsSignedInAsync());
        await restored.RestoreAsync();

        Assert.True(await restored.IsSignedInAsync());
        Assert.Equal(sub, await restored.CurrentUserSubAsync());
        Assert.Equal("Bo", await restored.CurrentNameAsync());
        // The restored manager derives the same cache person key, so per-person caches stay with
        // the person.
        Assert.Equal(auth.Sessions.CachePersonKey, restored.CachePersonKey);
    }

    [Fact]
    public async Task ARefusedTokenMakesTheSessionDormantOnce()
    {
        var layout = backend.NewLayout();
        var auth = backend.NewAuth(layout);
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var dormant = 0;
        auth.Sessions.SessionDormant += () => dormant++;
        // Another copy over the same stored sign-in signs out: the refresh token is revoked.
        var other = backend.NewAuth(layout);
        await other.Sessions.RestoreAsync();
        await other.Gateway.SignOutAsync();

        // Both refreshes fail and return null, but SessionDormant fires only on the first, leaving
        // the count at 1.
        Assert.Null(await auth.Sessions.WriterTrustAsync(refresh: true));
        Assert.Null(await auth.Sessions.WriterTrustAsync(refresh: true));
        Assert.Equal(1, dormant);
        Assert.False(await auth.Sessions.IsSignedInAsync());
    }

    [Fact]
    public async Task ANewOwnerHasNoCompanyUntilTheSetupCreatesIt()
    {
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        var lifecycle = new AccountLifecycle(auth, "Business", () => Task.CompletedTask);
        var flow = lifecycle.CreateOwnerSignup("business", "windows_direct");

        // Right after signup the account has no company yet: the check comes back Pending and the
        // flow stops at NoCompany.
        Assert.IsType<BootstrapReply.Pending>(await flow.CheckAfterSignInAsync());
        Assert.Equal(OwnerSignupStep.NoCompany, flow.Step);
        flow.CompanyName = "Cafe Nord";
        flow.BusinessType = "salon";
        // ContinueAsync sends the name and business type set just above, and the result echoes
        // them back.
        await flow.ContinueAsync();

        Assert.Equal("Cafe Nord", flow.Result?.CompanyName);
        Assert.Equal("salon", flow.Result?.BusinessType);
        var again = lifecycle.CreateOwnerSignup("business", "windows_direct");
        // A new flow for the same account now finds setup Completed.
        Assert.IsType<BootstrapReply.Completed>(await again.CheckAfterSignInAsync());
    }
}
