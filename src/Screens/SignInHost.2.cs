using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.UI.Localization;
using SignedInEvent = Garvora.Auth.Screens.SignedInEvent;

namespace BrareTec.Screens;

/// <summary>
/// Hosts the shared <see cref="SignInFlow"/> UI (Garvora.Auth.UI.SignInView) with the
/// owner sign-in options; the caller's callback runs once the user is signed in.
/// </summary>
public sealed class SignInHost : UserControl
{
    public SignInHost(Garvora.Auth.AuthServices auth, Func<Task> onSignedIn)
    {
        Flow = new SignInFlow(new AuthServicesSignInBackend(auth, "windows"), SignInOptions.Owner)
        {
            Language = GarvoraLanguage.Current,
        };
        Flow.SignedIn += async (SignedInEvent _) => await onSignedIn().ConfigureAwait(true);
        Content = new SignInView(Flow, "Garvora Admin");
    }

    public SignInFlow Flow { get; }
}
