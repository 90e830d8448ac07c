/*
 * Shows a location's incoming leads as cards built from the LeadsController's current Ui snapshot.
 * While the screen is loaded it subscribes to Changed. Bursts of change notifications are
 * collapsed into one dispatcher-queued Render, which replaces the whole body. The body has a top
 * bar with location and channel chips, an only-open filter and notice or error banners, and a
 * center that shows a message, a loading box or the card list. A rebuild keeps the scroll position
 * unless a focused lead must be brought into view. Card actions call the controller, and the
 * controller's Changed event brings the result back as a re-render.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using BrareTec.Leads;
using BrareTec.Screens.Phone;
using BrareTec.Screens.Sections;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Leads;

/// <summary>Incoming requests of a location (callbacks, forms, pop-ups, messages) as cards,
/// rebuilt from the hub's controller on every change: take, release, close, call or write.</summary>
public sealed class LeadsScreen : SectionScreen
{
    /// <summary>
    /// A null channel means all channels. Labels are functions, so their text is read on every
    /// render. Render looks up ui.Channel here with First, so the controller's channel must be one
    /// of these values.
    /// </summary>
    private static readonly (string? Channel, Func<string> Label)[] Channels =
    [
        (null, () => LeadsStrings.All), ("callback", () => LeadsStrings.Callbacks), ("form", () => LeadsStrings.Forms),
        ("popup", () => LeadsStrings.Popups), ("message", () => LeadsStrings.Messages),
    ];

    private readonly LeadsController _c;
    private readonly ContentControl _body = new();
    private readonly Button _refresh;
    /// <summary>
    /// Render restarts the timer whenever a notice is present. When it fires, the timer stops
    /// itself and asks the controller to dismiss the notice.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Set while a Render is queued on the dispatcher, so further Changed events before it runs add
    /// no more renders.
    /// </summary>
    private bool _queued;
    /// <summary>The list's scroll viewer from the last Render, read so a rebuild keeps the user's place.</summary>
    private ScrollViewer? _scroll;

    public LeadsScreen(BusinessWindow window, BusinessSession session) : base(window, session, LeadsStrings.Title)
    {
        _c = LeadsHub.For(session);
        Body = _body;
        AutomationProperties.SetAutomationId(this, "leads-screen");
        _refresh = Ux.Button(LeadsStrings.Refresh, "leads-refresh", () => _ = _c.RefreshAsync());
        Actions.Children.Add(_refresh);
        _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); _c.DismissNotice(); };
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps repeated Loaded events from subscribing
            // twice.
            _c.Changed -= OnChanged;
            _c.Changed += OnChanged;
            Render();
            // On first use the controller has no location. The session's selected location is
            // chosen, or else the first one. Later loads only refresh.
            if (_c.Ui.LocationId == null) _ = _c.SelectAsync(Session.Selected?.Id ?? Session.Locations.FirstOrDefault()?.Id);
            else _ = _c.RefreshAsync();
        };
        // Without this, controller changes would keep rebuilding a screen that is no longer shown,
        // and a pending notice timer would keep running.
        Unloaded += (_, _) => { _c.Changed -= OnChanged; _noticeTimer.Stop(); };
    }

    private void OnChanged(LeadsUi _)
    {
        if (_queued) return;
        _queued = true;
        // Several Changed events before the dispatcher runs result in one Render, which reads the
        // latest snapshot.
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    private void Render()
    {
        var ui = _c.Ui;
        // The old viewer's offset is read before the list is rebuilt, because Render creates a new
        // ScrollViewer.
        var offset = _scroll?.VerticalOffset ?? 0;
        _scroll = null;
        _refresh.IsEnabled = !ui.Loading;
        // Stopping and starting resets the five-second countdown, so any render while a notice is
        // shown extends its time.
        if (ui.Notice is not null) { _noticeTimer.Stop(); _noticeTimer.Start(); }
        var top = new StackPanel { Margin = new Thickness(16, 8, 16, 0) };
        // Location chips appear only when the session has more than one location.
        if (Session.Locations.Count > 1)
            top.Children.Add(Ux.Wrap([.. Session.Locations.Select(l =>
                (UIElement)Ux.Chip(l.DisplayName, ui.LocationId == l.Id, "leads-location-" + l.Id, () => _c.SelectAsync(l.Id)))]));
        var channels = Ux.Wrap([.. Channels.Select(ch =>
            (UIElement)Ux.Chip(ch.Label(), ui.Channel == ch.Channel, "leads-channel-" + (ch.Channel ?? "all"), () => _c.SetChannel(ch.Channel)))]);
        var onlyOpen = new CheckBox { Content = LeadsStrings.OnlyOpen, IsChecked = ui.OnlyOpen, MinHeight = Ux.Touch, VerticalContentAlignment = VerticalAlignment.Center }
            .TestId("leads-only-open");
        onlyOpen.Click += (_, _) => _c.SetOnlyOpen(onlyOpen.IsChecked == true);
        channels.Children.Add(onlyOpen);
        top.Children.Add(channels);
        if (ui.Notice is { } n) top.Children.Add(Banner(NoticeText(n), "leads-notice"));
        var channelName = Channels.First(c => c.Channel == ui.Channel).Label();
        // LeadsLoad.Denied shows the access-denied text for the current channel. Any other load
        // error shows the unavailable text.
        if (ui.LoadError is { } e)
            top.Children.Add(Banner(e == LeadsLoad.Denied ? LeadsStrings.Denied(channelName) : LeadsStrings.Unavailable(channelName), "leads-failed"));

        UIElement center;
        var visible = ui.Visible;
        // With no location a banner is shown. With no leads loaded yet, a loading box is shown, or
        // an empty Border if a load error banner is already in the top bar. With nothing visible,
        // the empty text depends on the only-open filter.
        if (ui.LocationId == null) center = Banner(LeadsStrings.NoLocation, "leads-empty");
        else if (ui.Leads == null) center = ui.LoadError is null ? Ux.Group("leads-loading", new LoadingBox(), LeadsStrings.Loading) : new Border();
        else if (visible.Count == 0) center = Banner(ui.OnlyOpen ? LeadsStrings.EmptyOpen : LeadsStrings.Empty, "leads-empty");
        else
        {
            var list = new StackPanel();
            FrameworkElement? focus = null;
            foreach (var lead in visible)
            {
                var card = Card(ui, lead);
                if (lead.Id == ui.FocusId) focus = card;
                list.Children.Add(card);
            }
            var scroll = _scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 4, 16, 16) };
            center = Ux.Group("leads-list", scroll);
            // Bringing the focused lead into view takes precedence over restoring the old offset.
            // Both wait for Loaded priority so the new list has been laid out first.
            if (focus != null) Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => focus.BringIntoView());
            else if (offset > 0) Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => scroll.ScrollToVerticalOffset(offset));
        }
        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);
        // The top bar is docked to the top, and the center, added last, fills the remaining space.
        dock.Children.Add(center);
        _body.Content = dock;
    }

    private FrameworkElement Card(LeadsUi ui, Lead lead)
    {
        var busy = ui.Busy.Contains(lead.Id);
        var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        // Order matters: the user's own lead is checked first, then a named holder, then a generic
        // in-work state. Any state not listed reads as new.
        var state = lead.State switch
        {
            "in_work" when lead.Mine => LeadsStrings.StateMine,
            "in_work" when lead.HolderName is { Length: > 0 } who => LeadsStrings.StateInWorkBy(who),
            "in_work" => LeadsStrings.StateInWork,
            "done" => LeadsStrings.StateDone,
            "dismissed" => LeadsStrings.StateDismissed,
            _ => LeadsStrings.StateNew,
        };
        // Leads in the "new" state get a different pill colour from all others.
        stack.Children.Add(Ux.Split(Ux.Text(string.IsNullOrWhiteSpace(lead.Name) ? LeadsStrings.NoName : lead.Name, "Garvora.Text.Body", null, true, true),
            Ux.Pill(state, lead.State == "new" ? 0xFFF97316 : 0xFF6B7280, "leads-state-" + lead.Id)));
        var facts = new List<string>();
        if (lead.Channel == "callback")
            facts.Add(Time(lead.CallbackAt) is { } at ? LeadsStrings.WhenScheduled(at)
                : Time(lead.CreatedAt) is { } asked ? LeadsStrings.WhenNowAt(asked) : LeadsStrings.WhenNow);
        else if (Time(lead.CreatedAt) is { } got) facts.Add(LeadsStrings.Captured + " " + got);
        if (!string.IsNullOrWhiteSpace(lead.Page)) facts.Add(LeadsStrings.Page + ": " + lead.Page);
        if (lead.Unsubscribed) facts.Add(LeadsStrings.Unsubscribed);
        if (facts.Count > 0) stack.Children.Add(Ux.Caption(string.Join(" · ", facts)));
        if (!string.IsNullOrWhiteSpace(lead.Message)) stack.Children.Add(Ux.Caption("💬 " + lead.Message));

        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // All of a card's buttons are disabled while the controller marks the lead busy.
        void Add(Button b) { b.Margin = new Thickness(0, 0, 6, 6); b.IsEnabled = !busy; row.Children.Add(b); }
        // Open leads that belong to someone else, or to nobody, can be claimed. Done, dismiss and
        // release appear only on the user's own open leads.
        if (lead.Open && !lead.Mine) Add(Ux.Button(LeadsStrings.Claim, "leads-claim-" + lead.Id, () => _ = ClaimAsync(lead), ButtonKind.Primary));
        if (lead.Mine && lead.Open)
        {
            Add(Ux.Button(LeadsStrings.MarkDone, "leads-done-" + lead.Id, () => _ = _c.MarkAsync(lead, "done"), ButtonKind.Primary));
            Add(Ux.Button(LeadsStrings.MarkDismissed, "leads-dismiss-" + lead.Id, () => _ = _c.MarkAsync(lead, "dismissed"), ButtonKind.Danger));
            Add(Ux.Button(LeadsStrings.Release, "leads-release-" + lead.Id, () => _ = _c.ReleaseAsync(lead)));
        }
        if (!string.IsNullOrWhiteSpace(lead.Phone))
            Add(Ux.Button(LeadsStrings.Call + " " + lead.Phone, "leads-call-" + lead.Id, () => Call(lead)));
        if (!string.IsNullOrWhiteSpace(lead.Email))
            Add(Ux.Button(LeadsStrings.Email, "leads-email-" + lead.Id, () => External.Open("mailto:" + lead.Email)));
        // The web link needs a location, so it is omitted when none is selected.
        if (ui.LocationId is { } loc)
            Add(Ux.Button(LeadsStrings.OpenWeb, "leads-web-" + lead.Id, () => OpenWeb(lead, loc)));
        stack.Children.Add(row);
        if (busy) stack.Children.Add(new LoadingBox { Height = 24, HorizontalAlignment = HorizontalAlignment.Left });

        var focused = lead.Id == ui.FocusId;
        // The focused lead gets a thicker border with the accent brush.
        var card = new Border { Child = stack, CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 4, 12, 4), BorderThickness = new Thickness(focused ? 2 : 1), Margin = new Thickness(0, 0, 0, 8) };
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, focused ? "Garvora.Brand.Accent.Brush" : "Garvora.Brand.Border.Brush");
        return Ux.Group("leads-row-" + lead.Id, card, lead.Name ?? LeadsStrings.NoName);
    }

    /// <summary>Takes the lead; when someone else has it, asks before taking it over.</summary>
    private async Task ClaimAsync(Lead lead)
    {
        // The controller returns a holder when someone else already has the lead. Null means
        // nothing more needs to be done.
        if (await _c.ClaimAsync(lead) is not { } holder) return;
        var dialog = new GarvoraDialog
        {
            Title = LeadsStrings.ClaimedTitle,
            Content = Ux.Text(LeadsStrings.ClaimedText(holder), wrap: true),
            PrimaryText = LeadsStrings.ClaimAnyway,
            SecondaryText = LeadsStrings.Cancel,
            PrimaryTestId = "leads-claim-anyway",
        };
        // The takeover is forced only after the user confirms the dialog.
        if (await GarvoraDialogs.ShowAsync(this, dialog)) await _c.ClaimAsync(lead, force: true);
    }

    private void Call(Lead lead)
    {
        // When the phone hand-off succeeds nothing else happens. Otherwise the number is copied to
        // the clipboard, clipboard errors are swallowed, and the number is shown in a toast.
        if (PhoneHandoff.Dial(lead.Phone!, lead.Name, "lead:" + lead.Id, _c.Ui.LocationId, Session.OwnerSub.Length > 0 ? Session.OwnerSub : null)) return;
        try { Clipboard.SetText(lead.Phone!); } catch (Exception) { }
        Toast(lead.Phone!);
    }

    private void OpenWeb(Lead lead, string locationId)
    {
        // An empty session locale falls back to "en" in the web path.
        var locale = string.IsNullOrWhiteSpace(Session.Locale) ? "en" : Session.Locale;
        // Trimming the base's trailing slash avoids a double slash. The lead id and location id
        // are URL-escaped.
        External.Open($"{Session.Brand.AdminWebBase.TrimEnd('/')}/{locale}/leads/{Uri.EscapeDataString(lead.Id)}?location={Uri.EscapeDataString(locationId)}");
    }

    /// <summary>
    /// Times without an offset are taken as UTC, converted to local time and shown as day, short
    /// month and 24-hour time in the UI culture. Null or unparseable input gives null, and the card
    /// then leaves that time out.
    /// </summary>
    private static string? Time(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? TimeZoneInfo.ConvertTime(t, TimeZoneInfo.Local).ToString("d MMM HH:mm", CultureInfo.CurrentUICulture) : null;

    /// <summary>
    /// Any notice not listed here shows the generic write-failure text.
    /// </summary>
    private static string NoticeText(LeadNotice n) => n switch
    {
        LeadNotice.SavedDone => LeadsStrings.SavedDone,
        LeadNotice.SavedDismissed => LeadsStrings.SavedDismissed,
        LeadNotice.SavedClaim => LeadsStrings.SavedClaim,
        LeadNotice.SavedRelease => LeadsStrings.SavedRelease,
        LeadNotice.NotFound => LeadsStrings.NotFound,
        LeadNotice.WriteDenied => LeadsStrings.WriteDenied,
        LeadNotice.WriteDeniedMark => LeadsStrings.WriteDeniedMark,
        _ => LeadsStrings.WriteFailed,
    };

    /// <summary>
    /// The banner's text also serves as its automation name, together with the given test id.
    /// </summary>
    private static UIElement Banner(string text, string testId)
    {
        var b = new Border { Child = Ux.Text(text, wrap: true), Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 4, 0, 4) };
        b.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return Ux.Group(testId, b, text);
    }
}
