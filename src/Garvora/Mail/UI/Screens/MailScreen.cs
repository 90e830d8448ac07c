/*
 * Shows a mail section's boxes, the chosen box's messages and the open message with a reply field,
 * asking the section's core for every read, unlock and reply. The current box (_box) and the open
 * message (_open) are the state shared by all steps; the loads check _box again after their await
 * and drop a result when another box is shown by then. The box list is rebuilt on each summary
 * change while the screen is loaded, and the first load opens the given target, or else the first
 * box. The section routes pushes and notification targets here through Shows, OpenAsync and
 * ReloadAsync.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Host;
using Garvora.UI.Controls;

namespace Garvora.Mail.UI.Screens;

/// <summary>
/// The mailbox: the venue's boxes on the left, the chosen box's messages beside them and the open
/// message with its reply field on the right. A locked box asks for its password first. Back closes
/// an open message before it leaves the screen.
/// </summary>
public sealed class MailScreen : UserControl
{
    private readonly MailSection _section;
    private readonly MailCore _core;
    private readonly ListBox _boxes = new() { BorderThickness = new Thickness(0) };
    private readonly ContentControl _list = new();
    private readonly ContentControl _reader = new();
    /// <summary>
    /// The target given at creation; it is opened once, on the first Loaded.
    /// </summary>
    private readonly MailPushTarget? _first;
    private string? _box;
    private MailMessage? _open;
    /// <summary>
    /// _rendering is true while RenderBoxes refills the list, so the SelectionChanged that the
    /// refill raises does not reopen a box; _started keeps the initial open to the first Loaded,
    /// not to every later load into the tree.
    /// </summary>
    private bool _rendering, _started;

    public MailScreen(MailSection section, Action back, Action settings, MailPushTarget? target)
    {
        _section = section;
        _core = section.Core;
        _first = target;
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(MailViews.Button(CommonStrings.Refresh, "mail-refresh", () => _ = RefreshAsync()));
        actions.Children.Add(MailViews.Button(CommonStrings.Settings, "mail-settings", settings));
        _boxes.SetValue(System.Windows.Automation.AutomationProperties.AutomationIdProperty, "mail-boxes");
        _boxes.SelectionChanged += (_, _) =>
        {
            // Each item carries its box id in Tag; a selection by the user opens that box with no
            // message named.
            if (!_rendering && _boxes.SelectedItem is ListBoxItem { Tag: string id }) _ = OpenBoxAsync(id, null);
        };
        var grid = new Grid();
        // The box column is fixed at 220 and the rest is split 1 : 1.4; for example, 960 units
        // left over give the list 400 and the reader 560.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        Place(grid, _boxes, 0);
        Place(grid, new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 1);
        Place(grid, new ScrollViewer { Content = _reader, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 2);
        Content = new ScreenScaffold
        {
            Title = CommonStrings.Title,
            BackCommand = new ActionCommand(() => { if (!HandleBack()) back(); }),
            Actions = actions,
            Body = grid,
            TestId = "mail-screen",
        };
        Loaded += (_, _) =>
        {
            // Unsubscribing first keeps a single handler across repeated loads; RenderBoxes then
            // catches changes made while the screen was unloaded.
            _section.SummaryChanged -= RenderBoxes;
            _section.SummaryChanged += RenderBoxes;
            RenderBoxes();
            if (_started) return;
            _started = true;
            // A push or notification target wins over the default of the first box; with no boxes
            // nothing is opened.
            if (_first is { } t) _ = OpenAsync(t);
            else if (_core.Boxes.FirstOrDefault() is { } box) _ = OpenBoxAsync(box.Id, null);
        };
        Unloaded += (_, _) => _section.SummaryChanged -= RenderBoxes;
    }

    private static void Place(Grid grid, UIElement e, int column)
    {
        Grid.SetColumn(e, column);
        if (e is FrameworkElement f) f.Margin = new Thickness(8);
        grid.Children.Add(e);
    }

    /// <summary>Closes an open message; false when there is nothing to close (leave the screen).</summary>
    public bool HandleBack()
    {
        // Clears the open message and puts the pick-a-message placeholder back in the reader.
        if (_open is null) return false;
        _open = null;
        _reader.Content = MailViews.Text(CommonStrings.PickMessage, "Garvora.Text.Muted");
        return true;
    }

    /// <summary>Whether the screen shows this box.</summary>
    public bool Shows(string box) => _box == box;

    /// <summary>Opens a box, and a message in it when the target names one.</summary>
    public Task OpenAsync(MailPushTarget target) => OpenBoxAsync(target.Box, target.Message);

    /// <summary>Reads the current box's messages again.</summary>
    public Task ReloadAsync() => _box is { } box ? OpenBoxAsync(box, _open?.Id) : Task.CompletedTask;

    /// <summary>
    /// Runs from the Refresh button: it refreshes the core's summary first, then reads the current
    /// box again and keeps its open message.
    /// </summary>
    private async Task RefreshAsync()
    {
        await _core.RefreshAsync();
        await ReloadAsync();
    }

    private void RenderBoxes()
    {
        // Set for the whole rebuild, because clearing and reselecting items raises
        // SelectionChanged.
        _rendering = true;
        _boxes.Items.Clear();
        foreach (var b in _core.Boxes)
        {
            var item = new ListBoxItem
            {
                Tag = b.Id,
                Content = b.Unread > 0 ? $"{b.Name} ({b.Unread})" : b.Name,
                ToolTip = b.Address,
                MinHeight = 40,
            };
            _boxes.Items.Add(item);
            // Reselects the current box in the new items, so the highlight survives each rebuild.
            if (b.Id == _box) _boxes.SelectedItem = item;
        }
        _rendering = false;
        // With no boxes the list pane shows a no-mailboxes text; otherwise this method leaves the
        // list pane unchanged.
        if (_core.Boxes.Count == 0) _list.Content = MailViews.Text(CommonStrings.NoMailboxes, "Garvora.Text.Muted");
    }

    private async Task OpenBoxAsync(string box, string? message)
    {
        // Moving to another box closes the open message; staying in the same box keeps it, so
        // ReloadAsync can open the same message again.
        if (_box != box) HandleBack();
        _box = box;
        // Renders again so that the selection moves to the box being opened.
        RenderBoxes();
        // A box that the core's summary marks as locked gets the password panel instead of a
        // message load.
        if (_core.Boxes.FirstOrDefault(b => b.Id == box) is { Locked: true })
        {
            _list.Content = UnlockPanel(box);
            return;
        }
        try
        {
            var messages = await _core.MessagesAsync(box);
            // The user may have moved to another box during the await; this stale result is then
            // dropped.
            if (_box != box) return;
            _list.Content = Messages(box, messages);
            if (message is not null) await OpenMessageAsync(box, message);
            else if (_open is null) HandleBack();
        }
        catch (HttpRequestException e)
        {
            // A kept password the box no longer takes asks for the password again.
            if (_box == box) _list.Content = e.StatusCode == System.Net.HttpStatusCode.Forbidden ? UnlockPanel(box) : MailViews.Text(CommonStrings.LoadFailed);
        }
    }

    private UIElement Messages(string box, IReadOnlyList<MailMessage> messages)
    {
        // An empty box shows a muted no-messages text instead of an empty panel.
        if (messages.Count == 0) return MailViews.Text(CommonStrings.NoMessages, "Garvora.Text.Muted");
        var panel = new StackPanel();
        foreach (var m in messages)
        {
            var row = new StackPanel();
            // Sent messages lead with their recipient and received ones with their sender; unread
            // messages are set in semibold.
            var head = MailViews.Text(m.Sent ? $"{CommonStrings.SentByYou}: {m.To}" : m.From);
            if (!m.Read) head.FontWeight = FontWeights.SemiBold;
            row.Children.Add(head);
            row.Children.Add(MailViews.Text(m.Subject));
            row.Children.Add(MailViews.Text(m.Text, "Garvora.Text.Caption"));
            var button = new Button
            {
                Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 6),
            };
            button.TestId("mail-message-" + m.Id).A11yName(m.Subject);
            // The click opens the message in the box this list was built for, which was captured
            // when the list was rendered.
            button.Click += (_, _) => _ = OpenMessageAsync(box, m.Id);
            panel.Children.Add(button);
        }
        return panel;
    }

    private async Task OpenMessageAsync(string box, string id)
    {
        try
        {
            var m = await _core.ReadAsync(box, id);
            // The message is dropped when another box has been opened meanwhile; a failed read
            // shows the load-failed text with no such check.
            if (_box != box) return;
            _open = m;
            _reader.Content = Reader(box, m);
        }
        catch (HttpRequestException)
        {
            _reader.Content = MailViews.Text(CommonStrings.LoadFailed);
        }
    }

    private UIElement Reader(string box, MailMessage m)
    {
        var panel = new StackPanel();
        panel.Children.Add(MailViews.Text(m.Subject, "Garvora.Text.Title"));
        panel.Children.Add(MailViews.Text($"{m.From} → {m.To}", "Garvora.Text.Muted"));
        // The time is converted to local time and shown in the current culture's short date and
        // time pattern, "g".
        panel.Children.Add(MailViews.Text(m.At.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), "Garvora.Text.Caption"));
        panel.Children.Add(new TextBox { Text = m.Text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Margin = new Thickness(0, 8, 0, 8) });
        // The web button appears only when the config supplies WebUrl, and it passes the box and
        // message with no part.
        if (_core.Config.WebUrl is { } web)
            panel.Children.Add(MailViews.Button(CommonStrings.OpenInWeb, "mail-open-web", () => MailViews.OpenBrowser(web(box, m.Id, null))));
        // Sent messages get no reply field.
        if (m.Sent) return panel;
        var reply = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 96, Margin = new Thickness(0, 8, 0, 0) }.TestId("mail-reply-text");
        var status = MailViews.Text("", "Garvora.Text.Caption");
        // send is declared before it is assigned, so its own handler can disable it and enable it
        // again.
        Button? send = null;
        send = MailViews.Button(CommonStrings.Send, "mail-reply-send", async () =>
        {
            // Blank replies are ignored. The button stays disabled while the send is under way,
            // and finally enables it again after both success and failure.
            if (string.IsNullOrWhiteSpace(reply.Text)) return;
            send!.IsEnabled = false;
            try
            {
                await _core.ReplyAsync(box, m.Id, reply.Text);
                reply.Clear();
                status.Text = CommonStrings.ReplySent;
                // After a successful send the box's list is read again, but only while the same
                // box is still shown.
                if (_box == box) _list.Content = Messages(box, await _core.MessagesAsync(box));
            }
            catch (HttpRequestException) { status.Text = CommonStrings.SendFailed; }
            finally { send.IsEnabled = true; }
        }, primary: true);
        panel.Children.Add(MailViews.Text(CommonStrings.Reply, "Garvora.Text.Section"));
        panel.Children.Add(reply);
        panel.Children.Add(send);
        panel.Children.Add(status);
        return panel;
    }

    private UIElement UnlockPanel(string box)
    {
        var password = new PasswordBox { MinHeight = 36, Margin = new Thickness(0, 4, 0, 4) }.TestId("mail-password");
        var error = MailViews.Text("");
        error.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        var panel = new StackPanel { MaxWidth = 360 };
        panel.Children.Add(MailViews.Text(CommonStrings.Locked));
        panel.Children.Add(MailViews.Text(CommonStrings.Password, "Garvora.Text.Caption"));
        panel.Children.Add(password);
        panel.Children.Add(MailViews.Button(CommonStrings.Unlock, "mail-unlock", async () =>
        {
            // The previous error is cleared before each attempt.
            error.Text = "";
            try
            {
                // False from the core means a wrong password. On true the box is opened again
                // through OpenBoxAsync, which checks its lock state anew.
                if (await _core.UnlockAsync(box, password.Password)) await OpenBoxAsync(box, null);
                else error.Text = CommonStrings.WrongPassword;
            }
            catch (HttpRequestException) { error.Text = CommonStrings.LoadFailed; }
        }, primary: true));
        panel.Children.Add(error);
        return panel;
    }
}
