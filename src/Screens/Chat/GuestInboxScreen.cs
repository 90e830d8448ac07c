/*
 * Draws the shared GuestInbox as a two-column screen: the conversation list with its view chips on
 * the left and the selected conversation on the right. The screen subscribes to the inbox's
 * Changed while loaded and rebuilds both panes on the dispatcher after each notification, so the
 * drawing always follows the inbox state. Replies and internal notes go through one composer that
 * is built once and moved into each new layout, so text typed in it survives redraws. Local fields
 * track only the composer mode, whether a send is running and which error was last toasted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Chat.Guest;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Chat;

/// <summary>
/// The guest inbox: the lists on the left (open, mine, unassigned, pending, snoozed, resolved),
/// the open conversation on the right with its actions, messages and the composer for a reply or
/// an internal note. It draws the hub's <see cref="GuestInbox"/> again on each change.
/// </summary>
public sealed class GuestInboxScreen : UserControl
{
    /// <summary>
    /// Looks up display text through the guest chat string table by key.
    /// </summary>
    private static readonly GuestChatText Text = new(key => GuestChatStrings.Table.Get(key));
    /// <summary>
    /// The order here is the order of the chips; each view's lower-cased name also forms its chip's
    /// test id.
    /// </summary>
    private static readonly (GuestChatView View, string Label)[] Views =
    [
        (GuestChatView.Open, GuestChatStrings.ViewOpen), (GuestChatView.Mine, GuestChatStrings.ViewMine),
        (GuestChatView.Unassigned, GuestChatStrings.ViewUnassigned), (GuestChatView.Pending, GuestChatStrings.ViewPending),
        (GuestChatView.Snoozed, GuestChatStrings.ViewSnoozed), (GuestChatView.Resolved, GuestChatStrings.ViewResolved),
    ];

    private readonly GuestInbox _inbox;
    private readonly BusinessSession _session;
    /// <summary>
    /// Composer and placeholder share the grid's single cell; the placeholder, added second, is
    /// drawn over the text box.
    /// </summary>
    private readonly Grid _field = new();
    private readonly TextBlock _placeholder = Ux.Muted("");
    private readonly ScreenScaffold _scaffold;
    private readonly ContentControl _list = new();
    private readonly ContentControl _thread = new();
    private readonly TextBox _composer = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 160 };
    /// <summary>
    /// True when the composer writes an internal note instead of a reply; kept across redraws.
    /// </summary>
    private bool _note;
    /// <summary>
    /// Set for the whole of a send; it blocks a second send and switches the button to its busy
    /// label.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// The inbox error seen at the previous redraw, used to toast each failure only once.
    /// </summary>
    private GuestInboxError _shownError;

    public GuestInboxScreen(BusinessWindow window, BusinessSession session, GuestInboxHub hub)
    {
        _inbox = hub.Inbox;
        _session = session;
        // Clicks pass through the placeholder to the text box underneath.
        _placeholder.IsHitTestVisible = false;
        _placeholder.Margin = new Thickness(8, 6, 8, 0);
        _field.Children.Add(_composer);
        _field.Children.Add(_placeholder);
        // The hint shows only while the box is empty, including right after a successful send
        // clears it.
        _composer.TextChanged += (_, _) =>
            _placeholder.Visibility = _composer.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var grid = new Grid();
        // The list keeps a fixed 340-unit column; the conversation takes the rest of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_thread, 1);
        _thread.Margin = new Thickness(16, 0, 0, 0);
        grid.Children.Add(_list);
        grid.Children.Add(_thread);
        _scaffold = new ScreenScaffold
        {
            Title = GuestChatStrings.Title,
            TestId = "guest-chat-screen",
            AddBackButton = true,
            BackCommand = new RelayCommand(window.Pop),
            Actions = Ux.Row(Ux.IconButton(Ux.Icon.Refresh, GuestChatStrings.Refresh, "guest-chat-refresh", () => _ = _inbox.RefreshAsync())),
            Content = grid,
        };
        Content = _scaffold;
        _composer.KeyDown += (_, e) =>
        {
            // Ctrl+Enter sends; marking it handled stops the text box, which accepts returns, from
            // inserting a line break. Plain Enter still adds a new line.
            if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { e.Handled = true; _ = SendAsync(); }
        };
        Loaded += (_, _) =>
        {
            // Subscribing on Loaded and dropping it on Unloaded keeps a popped screen from
            // redrawing for an inbox that outlives it.
            _inbox.Changed += OnChanged;
            Render();
            // Each time the screen is shown it draws the current state first, then asks for fresh
            // data.
            _ = _inbox.RefreshAsync();
        };
        Unloaded += (_, _) => _inbox.Changed -= OnChanged;
    }

    /// <summary>
    /// The redraw is queued on this screen's dispatcher, not run inside the notifying call.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    private void Render()
    {
        RenderList();
        RenderThread();
        // Each failure is told once, as a toast.
        if (_inbox.Error != _shownError && _inbox.Error is GuestInboxError.NotFound or GuestInboxError.Send or GuestInboxError.Action)
            GarvoraToasts.Show(_scaffold, _inbox.Error switch
            {
                GuestInboxError.NotFound => GuestChatStrings.NotFound,
                GuestInboxError.Send => GuestChatStrings.SendError,
                _ => GuestChatStrings.ThreadActionError,
            });
        // Recorded for every error, none included; so Send, then Send again, toasts once, while
        // Send, none, Send toasts twice. A Load error shows as a banner, not a toast.
        _shownError = _inbox.Error;
    }

    private void RenderList()
    {
        // The chip for the current view is highlighted; a click switches the inbox's view.
        var chips = Ux.Wrap(Views.Select(v => (UIElement)Ux.Chip(v.Label, _inbox.View == v.View,
            "guest-chat-view-" + v.View.ToString().ToLowerInvariant(), () => _inbox.SetView(v.View))).ToArray());
        var items = new StackPanel();
        var visible = _inbox.Visible;
        // The load error banner sits above the list, so conversations already read stay visible
        // under it.
        if (_inbox.Error == GuestInboxError.Load) items.Children.Add(new StateBanner { Kind = Garvora.UI.Theme.StateBannerKind.Error, Text = GuestChatStrings.LoadError });
        // The loading text shows only when there is nothing to list; during a refresh the old list
        // stays on screen.
        if (_inbox.Loading && visible.Count == 0) items.Children.Add(Ux.Muted(GuestChatStrings.Loading));
        else if (visible.Count == 0) items.Children.Add(Ux.Muted(GuestChatStrings.EmptyThreads));
        // Taken once so every card compares against the same moment.
        var now = DateTimeOffset.Now;
        foreach (var c in visible)
        {
            // A last message from today shows its short time, an older one the day label from
            // Text.Day, and a conversation with no messages an empty caption.
            var when = c.LastAt is { } at ? Ux.Caption(at.ToLocalTime().Date == now.Date ? at.ToLocalTime().ToString("t") : Text.Day(at, now)) : Ux.Caption("");
            var card = Ux.Column(2,
                Ux.Split(Ux.Text(Text.Visitor(c.Visitor), bold: true, wrap: false), when),
                Ux.Text(c.LastText ?? "", "Garvora.Text.Muted", wrap: false),
                Ux.Row(Ux.Pill(Text.Channel(c.Channel)), Ux.Pill(Assignment(c), 0xFF2563EB)));
            // The open conversation's card gets a tinted background.
            var selected = _inbox.Selected?.Id == c.Id;
            items.Children.Add(Ux.CardButton(card, "guest-chat-thread-" + c.Id, Text.Visitor(c.Visitor),
                () => _ = _inbox.OpenAsync(c.Id), background: selected ? Ux.Argb(0xFF2563EB, 0.12) : null));
        }
        _list.Content = Layout(chips, new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    private void RenderThread()
    {
        // With no conversation selected, the right side shows only the empty state.
        if (_inbox.Selected is not { } c)
        {
            _thread.Content = new EmptyState { Glyph = "\uE8BD", Title = GuestChatStrings.Title };
            return;
        }
        // A resolved conversation offers Reopen instead of Resolve and disables the Pending and
        // Snooze buttons.
        var open = c.Status != GuestConversationStatus.Resolved;
        // Unassign is offered only when the assignee is the current user; unassigned or someone
        // else's conversations offer Take.
        var actions = Ux.Wrap(
            c.AssigneeSub is { } who && who == MySub()
                ? Ux.Button(GuestChatStrings.UnassignBtn, "guest-chat-unassign", () => _ = _inbox.UnassignAsync(), compact: true)
                : Ux.Button(GuestChatStrings.TakeItBtn, "guest-chat-take", () => _ = _inbox.TakeAsync(), compact: true),
            open
                ? Ux.Button(GuestChatStrings.ResolveBtn, "guest-chat-resolve", () => _ = _inbox.ResolveAsync(), ButtonKind.Primary, compact: true)
                : Ux.Button(GuestChatStrings.ReopenBtn, "guest-chat-reopen", () => _ = _inbox.ReopenAsync(), compact: true),
            c.Status == GuestConversationStatus.Pending
                ? Ux.Button(GuestChatStrings.PendingBackBtn, "guest-chat-open", () => _ = _inbox.SetPendingAsync(false), compact: true)
                : Ux.Button(GuestChatStrings.PendingBtn, "guest-chat-pending", () => _ = _inbox.SetPendingAsync(true), enabled: open, compact: true),
            SnoozeButton(open));
        // The snooze line appears only while the snooze is still in the future; otherwise an empty
        // TextBlock fills its place.
        var head = Ux.Column(4,
            Ux.Title(Text.Visitor(c.Visitor)),
            Ux.Caption($"{Text.Channel(c.Channel)} · {Assignment(c)}"),
            c.SnoozedUntil is { } until && until > DateTimeOffset.Now
                ? Ux.Caption($"{GuestChatStrings.SnoozedUntil} {until.ToLocalTime():g}") : new TextBlock(),
            actions);

        var messages = new StackPanel();
        // Starting at null forces a day label before the first message; another is added whenever
        // the local date changes, so messages at 23:50 and 00:10 local get two labels.
        DateTime? day = null;
        var now = DateTimeOffset.Now;
        foreach (var m in _inbox.Messages)
        {
            if (m.At.ToLocalTime().Date != day)
            {
                day = m.At.ToLocalTime().Date;
                var label = Ux.Caption(Text.Day(m.At, now));
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Margin = new Thickness(0, 8, 0, 4);
                messages.Children.Add(label);
            }
            messages.Children.Add(Bubble(m));
        }
        var scroll = new ScrollViewer { Content = messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Every redraw builds a new scroll viewer, and this brings it to the newest message once
        // it is laid out.
        scroll.Loaded += (_, _) => scroll.ScrollToEnd();
        _thread.Content = Layout(head, scroll, Composer());
    }

    private Button SnoozeButton(bool open)
    {
        // The menu is rebuilt on each redraw, so its entries follow the selected conversation's
        // snooze state.
        var menu = new ContextMenu();
        void Add(string label, GuestSnooze? snooze)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => _ = _inbox.SnoozeAsync(snooze);
            menu.Items.Add(item);
        }
        Add(GuestChatStrings.Snooze1h, GuestSnooze.OneHour);
        Add(GuestChatStrings.Snooze4h, GuestSnooze.FourHours);
        Add(GuestChatStrings.SnoozeTomorrow, GuestSnooze.Tomorrow);
        Add(GuestChatStrings.SnoozeMonday, GuestSnooze.Monday);
        // Clearing is offered only while a snooze time is set; it passes null to the inbox.
        if (_inbox.Selected?.SnoozedUntil is not null) Add(GuestChatStrings.SnoozeClear, null);
        var button = Ux.Button(GuestChatStrings.SnoozeBtn, "guest-chat-snooze", enabled: open, compact: true);
        button.ContextMenu = menu;
        // A plain left click opens the menu anchored to the button, not only a right click.
        button.Click += (_, _) => { menu.PlacementTarget = button; menu.IsOpen = true; };
        return button;
    }

    private FrameworkElement Bubble(GuestMessage m)
    {
        // Staff messages sit on the right with an 80-unit gap on the left; guest and bot messages
        // mirror that.
        var mine = m.Author == GuestAuthor.Staff;
        var badges = Ux.Row();
        if (m.Note) badges.Children.Add(Ux.Pill(GuestChatStrings.NoteBadge, 0xFFB45309));
        if (m.Author == GuestAuthor.Bot) badges.Children.Add(Ux.Pill(GuestChatStrings.BotBadge));
        // Guest names go through the visitor formatter; staff and bot names are shown as given, or
        // empty when missing.
        var name = m.Author == GuestAuthor.Guest ? Text.Visitor(m.Name) : m.Name ?? "";
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(mine ? 80 : 0, 2, mine ? 0 : 80, 2),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = m.Note ? Ux.Argb(0xFFF59E0B, 0.18) : mine ? Ux.Argb(0xFF2563EB, 0.14) : Ux.Argb(0xFF6B7280, 0.12),
            Child = Ux.Column(2, Ux.Split(Ux.Caption($"{name} · {m.At.ToLocalTime():t}"), badges), Ux.Text(m.Text)),
        };
    }

    private FrameworkElement Composer()
    {
        // The hint follows the current mode.
        _placeholder.Text = _note ? GuestChatStrings.NotePlaceholder : GuestChatStrings.MessagePlaceholder;
        // The field (and the text typed in it) stays the same across redraws.
        (_field.Parent as Panel)?.Children.Remove(_field);
        // Switching mode redraws only the conversation pane; the typed text stays because the
        // field is reused.
        var modes = Ux.Row(
            Ux.Chip(GuestChatStrings.ComposerModeReply, !_note, "guest-chat-mode-reply", () => { _note = false; RenderThread(); }),
            Ux.Chip(GuestChatStrings.ComposerModeNote, _note, "guest-chat-mode-note", () => { _note = true; RenderThread(); }));
        // While a send runs, the button shows its busy label and is disabled.
        var send = Ux.Button(_sending ? GuestChatStrings.Sending : GuestChatStrings.Send, "guest-chat-send",
            () => _ = SendAsync(), ButtonKind.Primary, enabled: !_sending);
        // _field was detached from its previous layout just above, because a WPF element can
        // belong to only one panel, and adding it while still parented throws
        // InvalidOperationException.
        return Ux.Column(6, modes, _field, Ux.Split(new TextBlock(), send));
    }

    private async Task SendAsync()
    {
        // Whitespace-only text is not sent; otherwise the text goes out exactly as typed, without
        // trimming.
        if (_sending || _composer.Text.Trim().Length == 0) return;
        _sending = true;
        // Redraws at once so the disabled busy button appears before the await.
        RenderThread();
        try
        {
            // The box is cleared only when the inbox reports success; on failure the text stays
            // for another try.
            if (await _inbox.SendAsync(_composer.Text, _note)) _composer.Clear();
        }
        finally
        {
            // Runs even if the send throws, so the composer can never stay locked in the busy
            // state.
            _sending = false;
            RenderThread();
        }
    }

    /// <summary>
    /// Shows the assignee's name only for conversations assigned to someone other than the current
    /// user.
    /// </summary>
    private string Assignment(GuestConversation c) =>
        c.AssigneeSub is null ? GuestChatStrings.Unassigned
        : c.AssigneeSub == MySub() ? GuestChatStrings.AssignedToMe
        : $"{GuestChatStrings.AssignedTo} {c.AssigneeName}";

    private string MySub() => _session.MySub;

    /// <summary>Top part, a filling middle, and an optional bottom.</summary>
    private static Grid Layout(UIElement top, UIElement middle, UIElement? bottom = null)
    {
        // Rows are auto, fill and auto, so the middle part takes all space left by the top and
        // bottom.
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(middle, 1);
        g.Children.Add(top);
        g.Children.Add(middle);
        // The list passes no bottom part, leaving the third row empty and zero-high.
        if (bottom is not null) { Grid.SetRow(bottom, 2); g.Children.Add(bottom); }
        return g;
    }
}
