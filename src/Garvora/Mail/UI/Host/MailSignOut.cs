using System.Windows;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Mail.UI.Host;

/// <summary>The mail part of signing out.</summary>
public static class MailSignOut
{
    /// <summary>Asks before a sign-out that drops mailbox passwords kept on this device; true
    /// (go on) at once when nothing would be lost.</summary>
    public static Task<bool> ConfirmAsync(Window owner, MailSection? section, string confirm) =>
        section is null || !section.Core.HasSavedPasswords
            ? Task.FromResult(true)
            : GarvoraDialogs.ShowAsync(owner, new GarvoraDialog
            {
                Title = CommonStrings.SignOutTitle,
                Content = GarvoraDialogs.Message(CommonStrings.SignOutPasswords),
                PrimaryText = confirm,
                SecondaryText = UiStrings.Cancel,
                PrimaryTestId = "mail-signout-confirm",
            });
}
