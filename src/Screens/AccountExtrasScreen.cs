/*
 * Lays out the account extras as a scrollable column up to 680 wide. The column holds a back
 * button that pops the window, the language row, a read-only name and email block, the setup and
 * plan blocks, and the deletion section. Children appear in the order they are added.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Account;
using BrareTec.Locations;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.UI.Strings;

namespace BrareTec.Screens;

// What the account screen lacked against the POS one: the session holder's
// name and email, the language, and the plan.
public sealed class AccountExtrasScreen : UserControl
{
    public AccountExtrasScreen(BusinessWindow window, BusinessSession session)
    {
        var col = new StackPanel { Margin = new Thickness(20, 12, 20, 24), MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Left };
        var back = Ux.Button("← " + UiStrings.Back, null, window.Pop, ButtonKind.Normal, true);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        back.Margin = new Thickness(0, 0, 0, 12);
        col.Children.Add(back);
        // Passes the row a callback that shows the window's current screen again.
        col.Children.Add(AccountView.LanguageRow(() => window.ShowCurrentAsync()));
        // Name and email are shown read-only.
        var who = Ux.Column(2,
            Ux.Text(session.MyName ?? session.MyEmail ?? "—", "Garvora.Text.Title", null, true, true));
        // The heading falls back from name to email to a dash, so a user with an email but no name
        // sees the email twice.
        if (session.MyEmail is { } email) who.Children.Add(Ux.Muted(email));
        col.Children.Add(who);
        who.Margin = new Thickness(0, 0, 0, 12);
        // Passes null as the plan when the session has no account info.
        AccountBlocks.AddSetupAndPlan(col, window, session, session.AccountInfo?.CurrentPlan);
        col.Children.Add(window.CreateDeletionSection());

        Content = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
