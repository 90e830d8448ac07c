using Garvora.Auth.Account;
using Garvora.Auth.Session;

namespace Business.Tests;

[Collection("backend")]
public sealed class AccountLifecycleTests(BackendFixture backend)
{
    [Fact]
    public async Task ADeletionAskedForBeginsOnlyAfterTheSamePersonSignsInAgain()
    {
        var email = BackendFixture.NewEmail();
        var auth = backend.NewAuth();
        await auth.Gateway.SignUpAsync(email, "secret-1", null);
        var lifecycle = new AccountLifecycle(auth, "Business", auth.Gateway.SignOutAsync);
        var deletion = lifecycle.CreateDeletion("business");

        await deletion.RequestAsync();
        Assert.False(await auth.Sessions.IsSignedInAsync());

        await auth.Gateway.SignInAsync(email, "secret-1");
        Assert.True(await deletion.TakeIntentAsync());
        // The intent can be taken only once; a second take gives false.
        Assert.False(await deletion.TakeIntentAsync());
        await deletion.BeginAsync();

        var restored = lifecycle.CreateDeletion("business");
        Assert.True(await restored.RestoreAsync());
        Assert.Equal(DeletionKind.Scheduled, (await lifecycle.DeletionSessionAsync())?.Kind);
        // The test only needs the deletion time to lie more than 13 days ahead, not an exact
        // period.
        Assert.True(restored.Current!.DeleteAfter > DateTimeOffset.UtcNow.AddDays(13));

        await restored.CancelAsync();
        Assert.Null(await lifecycle.DeletionSessionAsync());
    }

    [Fact]
    public async Task SignOutForgetsTheStoredSignInAndRevokesIt()
    {
        var layout = backend.NewLayout();
        var auth = backend.NewAuth(layout);
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", null);
        // A second manager over the same secret folder, restored before sign-out, so it holds a
        // copy of the tokens.
        var stolen = new SessionManager(backend.Address, BackendFixture.Secrets(layout), new HttpClient());
        await stolen.RestoreAsync();

        await auth.Gateway.SignOutAsync();

        Assert.False(await auth.Sessions.IsSignedInAsync());
        // A fresh manager over the same secrets after sign-out finds no sign-in to restore.
        var next = new SessionManager(backend.Address, BackendFixture.Secrets(layout), new HttpClient());
        await next.RestoreAsync();
        Assert.False(await next.IsSignedInAsync());
        // A copy of the old tokens can no longer be refreshed.
        Assert.Null(await stolen.WriterTrustAsync(refresh: true));
    }
}
