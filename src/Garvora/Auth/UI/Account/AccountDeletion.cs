/*
 * Shows the account-deletion controls, either inline as a section of the account screen or as a
 * separate window while a deletion is scheduled. The section starts in the not-scheduled layout,
 * asks for the kind once it is loaded, and rebuilds its whole content whenever the deletion flow
 * reports a change. Its buttons hand the work to the flow, and HTTP failures end up in one error
 * text that is kept across rebuilds.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Account;
using Garvora.Auth.UI.Strings;

namespace Garvora.Auth.UI.Account;

/// <summary>The account screen's deletion block: export link, "delete" (which asks for a fresh
/// sign-in), and the scheduled date with "keep my account" while a deletion is in progress.</summary>
public sealed class AccountDeletionSection : UserControl
{
    private readonly AccountDeletionFlow _flow;
    private readonly Func<CancellationToken, Task<DeletionKind?>> _kind;
    private readonly Func<string> _exportUrl;
    /// <summary>
    /// This text block is made once and moved into each rebuilt panel, so a failure that is shown
    /// survives a re-render.
    /// </summary>
    private readonly TextBlock _error = Views.Error();

    public AccountDeletionSection(AccountDeletionFlow flow, Func<CancellationToken, Task<DeletionKind?>> kind,
        Func<string> exportUrl, Func<Task> signOutQuiet)
    {
        _flow = flow;
        _kind = kind;
        _exportUrl = exportUrl;
        // Renders the not-scheduled layout at once, so the block has content before the kind
        // arrives.
        Render(null);
        Loaded += async (_, _) =>
        {
            // The kind is asked for only after the control is loaded, and a null kind keeps the
            // not-scheduled layout.
            try { Render(await _kind(CancellationToken.None)); }
            catch (HttpRequestException e) { Views.Show(_error, AuthStrings.DeletionFailed(e.Message)); }
        };
        // The flow may report changes off the UI thread, so rendering is posted to the dispatcher.
        // A null Current renders the not-scheduled layout.
        flow.Changed += () => Dispatcher.BeginInvoke(() => Render(flow.Current?.Kind));
    }

    private void Render(DeletionKind? kind)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = AuthStrings.DeletionTitle, FontWeight = FontWeights.SemiBold });
        if (kind == DeletionKind.Scheduled)
        {
            // Shows the scheduled deletion as a short local date, or an empty date when the flow
            // holds none.
            panel.Children.Add(Views.Text(AuthStrings.DeletionScheduled(_flow.Current?.DeleteAfter.LocalDateTime.ToString("d") ?? "")));
            panel.Children.Add(Views.Button(AuthStrings.DeletionCancel, () => _ = Run(() => _flow.CancelAsync())));
        }
        else
        {
            panel.Children.Add(Views.Text(AuthStrings.DeletionHint));
            panel.Children.Add(Views.Button(AuthStrings.DeletionExport, () => Views.OpenBrowser(_exportUrl())));
            panel.Children.Add(Views.Button(AuthStrings.DeletionDelete, () =>
            {
                // Only OK on the warning box starts the request; Cancel or closing the box does
                // nothing.
                if (MessageBox.Show(AuthStrings.DeletionConfirm, AuthStrings.DeletionTitle, MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning) == MessageBoxResult.OK)
                    _ = Run(() => _flow.RequestAsync());
            }));
        }
        panel.Children.Add(_error);
        if (_error.Parent is Panel old && old != panel) old.Children.Remove(_error);
        Content = panel;
    }

    /// <summary>
    /// Runs a button's action without waiting on it. Only HttpRequestException is caught, and its
    /// message is shown in the shared error text.
    /// </summary>
    private async Task Run(Func<Task> step)
    {
        try { await step(); }
        catch (HttpRequestException e) { Views.Show(_error, AuthStrings.DeletionFailed(e.Message)); }
    }
}

/// <summary>The window shown while the account's deletion is in progress.</summary>
public static class AccountDeletionWindow
{
    public static void Show(Window owner, AccountDeletionFlow flow, Func<string> exportUrl, Func<Task> signOutQuiet)
    {
        var window = new Window
        {
            Owner = owner, Title = AuthStrings.DeletionTitle, Width = 460, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // The date is read once, when the window opens, and is not updated afterwards.
        var date = flow.Current?.DeleteAfter.LocalDateTime.ToString("d") ?? "";
        window.Content = Views.Column(
            Views.Title(AuthStrings.DeletionTitle),
            Views.Text(AuthStrings.DeletionScheduled(date)),
            Views.Button(AuthStrings.DeletionExport, () => Views.OpenBrowser(exportUrl())),
            Views.Button(AuthStrings.DeletionCancel, async () => { await flow.CancelAsync(); window.Close(); }),
            Views.Button(AuthStrings.DeletionSignOut, async () => { window.Close(); await signOutQuiet(); }));
        // The window is shown modeless, so the owner window stays usable. Sign-out closes this
        // window before it awaits the sign-out.
        window.Show();
    }
}
