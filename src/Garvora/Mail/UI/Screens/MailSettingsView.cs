/*
 * Builds this device's mail settings page: a checkbox bound to the core's Notify setting, a note
 * when system notifications are off, and, for the account owner, a link to mailbox management on
 * the admin web. The config delegates are called once, at construction, so the page reflects the
 * state at the moment it was built.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Mail.UI.Host;
using Garvora.UI.Controls;

namespace Garvora.Mail.UI.Screens;

/// <summary>Mail settings of this device: whether new mail shows here, and for the owner the way
/// to the mailboxes' management in the admin web.</summary>
public sealed class MailSettingsView : UserControl
{
    public MailSettingsView(MailSection section, Action back)
    {
        var core = section.Core;
        var notify = new CheckBox
        {
            Content = CommonStrings.NotifyThisDevice,
            IsChecked = core.Notify.Enabled,
            Margin = new Thickness(0, 8, 0, 8),
        }.TestId("mail-notify-device");
        // Each click writes a new Notify record that changes only Enabled and keeps Sound;
        // comparing IsChecked to true makes an indeterminate (null) state count as off.
        notify.Click += (_, _) => core.Notify = core.Notify with { Enabled = notify.IsChecked == true };
        var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(notify);
        if (core.Config.SystemNotificationsOff())
            panel.Children.Add(MailViews.Text(CommonStrings.SystemNotificationsOff, "Garvora.Text.Muted"));
        if (core.Config.IsAccountOwner() && core.Config.WebUrl is { } web)
            panel.Children.Add(MailViews.Button(CommonStrings.ManageOnWeb, "mail-manage-web", () => MailViews.OpenBrowser(web(null, null, null))));
        Content = new ScreenScaffold
        {
            Title = CommonStrings.Settings,
            BackCommand = new ActionCommand(back),
            Body = panel,
            TestId = "mail-settings",
        };
    }
}
