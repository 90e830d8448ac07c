/*
 * Builds the desktop app's auth services from its Windows app folder and a secret store that holds
 * the stored sign-in.
 */
using Garvora.Auth.Account;
using Garvora.Auth.Social;
using Garvora.Core.Session;
using Garvora.Core.Support;
using Garvora.Platform;

namespace Garvora.Auth.UI;

/// <summary>The desktop app's sign-in services: its folder, and its sign-in kept with DPAPI.</summary>
public static class GarvoraAuthApp
{
    public static AuthServices Create(string app, SocialAppConfig social, ICoreLog log)
    {
        var layout = WindowsAppPaths.For(app);
        // On Windows the secrets are kept with DPAPI. Elsewhere they go to a file store in the
        // secrets/auth folder under the app root.
        ISecretStore secrets = OperatingSystem.IsWindows()
            ? DpapiSecretStore.For(layout, "auth")
            : new FileSecretStore(Path.Combine(layout.Root, "secrets", "auth"));
        return new AuthServices(layout, secrets, social, log);
    }

    public static AccountLifecycle Lifecycle(AuthServices auth, string app, Func<Task> signOutQuiet) =>
        new(auth, app, signOutQuiet);
}
