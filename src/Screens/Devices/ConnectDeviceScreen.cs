/*
 * Builds the device-connect screen with a tab that approves a device by its code and a link tab
 * backed by LinkQrPanel, and provides static helpers that the panel reuses: error-to-message
 * mapping, time, date and country formatting, and card, page, column and banner builders.
 * LinkQrPanel requests nothing until Start runs, which sets _started, starts a one-second
 * DispatcherTimer and starts the LinkCodeSession. Each tick drives the session and redraws the
 * countdown, and session Changed events queue Render on the dispatcher. Render rebuilds the whole
 * column from _started, the session's View and the revoke flags. OnTab, OnTabUnloaded and Close
 * call Deactivate, which stops the timer and closes the session only if one was started.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Devices;
using BrareTec.Screens.Sections;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Config;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace BrareTec.Screens.Devices;

/// <summary>
/// Connect a device: one tab approves a device by its code, another links a device by a scannable login code.
/// </summary>
public sealed partial class ConnectDeviceScreen : SectionScreen
{
    /// <summary>
    /// The account circuit gets the short lifetime text and every other circuit gets the hour text.
    /// The revoke confirmation and the revoked-state text both embed this value.
    /// </summary>
    internal string TokenLife => Session.Brand.Circuit == BrandCircuit.AccountCircuit
        ? ConnectDeviceStrings.TokenLifeShort
        : ConnectDeviceStrings.TokenLifeHour;

    private readonly TabControl _tabs;
    /// <summary>
    /// The screen keeps this reference so that tab changes, tab unload and Close can switch the
    /// link panel on and off.
    /// </summary>
    private readonly LinkQrPanel _qr;

    /// <summary>Opens from the home screen, optionally with a device code.</summary>
    public ConnectDeviceScreen(HomeScreen home, string? userCode = null) : this(home.Window, home.Session, userCode) { }

    /// <summary>Selects the first tab and looks the code up in its approve panel.</summary>
    public void OpenCode(string userCode)
    {
        // The first tab is assumed to be the approve tab.
        _tabs.SelectedIndex = 0;
        // The lookup runs only if the first tab's content is an ApproveDevicePanel. Otherwise the
        // tab is still selected but the code is ignored.
        if (_tabs.Items[0] is TabItem link && link.Content is ApproveDevicePanel panel) panel.Lookup(userCode);
    }

    /// <summary>Deactivates the QR panel before closing.</summary>
    public override void Close()
    {
        // The panel is deactivated before the base close so the timer stops and any started link
        // session is closed while the panel still exists.
        _qr.Deactivate();
        base.Close();
    }

    /// <summary>
    /// The account circuit sends the current access token as the bearer and other circuits send the
    /// current ID token.
    /// </summary>
    private static Task<string?> BearerAsync(BusinessSession s, CancellationToken ct) =>
        s.Brand.Circuit == BrandCircuit.AccountCircuit
            ? s.Auth.Sessions.CurrentAccessTokenAsync(ct)
            : s.Auth.Sessions.CurrentIdTokenAsync(ct);

    /// <summary>
    /// Wraps content in a tab with a 40 px minimum height and tags it with the given test id.
    /// </summary>
    private static TabItem Tab(string header, string testId, UIElement content) => new TabItem
    {
        Header = header,
        Content = content,
        MinHeight = 40
    }.TestId(testId);

    /// <summary>Connect error code → user message.</summary>
    internal static string ErrorText(ConnectError e) => e switch
    {
        ConnectError.NotFound => ConnectDeviceStrings.ErrNotFound,
        ConnectError.RateLimited => ConnectDeviceStrings.ErrRateLimited,
        ConnectError.SessionNotAllowed => ConnectDeviceStrings.ErrSessionNotAllowed,
        ConnectError.SessionEnded => ConnectDeviceStrings.ErrSessionEnded,
        ConnectError.AlreadyDecided => ConnectDeviceStrings.ErrAlreadyDecided,
        ConnectError.MfaRequired => ConnectDeviceStrings.ErrMfa,
        ConnectError.PasswordResetRequired => ConnectDeviceStrings.ErrPasswordReset,
        ConnectError.AsNotAllowed => ConnectDeviceStrings.ErrAsNotAllowed,
        ConnectError.LocationRequired => ConnectDeviceStrings.ErrLocationRequired,
        ConnectError.LocationForbidden => ConnectDeviceStrings.ErrLocationForbidden,
        ConnectError.SupportOnly => ConnectDeviceStrings.DeviceOwnerOnly,
        ConnectError.DeviceIdentity => ConnectDeviceStrings.ErrDeviceIdentity,
        ConnectError.DeviceInactive => ConnectDeviceStrings.ErrDeviceInactive,
        ConnectError.DraftRequired => ConnectDeviceStrings.ErrUnavailable,
        ConnectError.Network => ConnectDeviceStrings.ErrNetwork,
        ConnectError.SessionNotUsed => ConnectDeviceStrings.ErrNotUsed,
        ConnectError.UnknownCode => ConnectDeviceStrings.ErrSessionUnknown,
        _ => ConnectDeviceStrings.ErrGeneric
    };

    /// <summary>Parses an instant as UTC and shows it in local time.</summary>
    internal static string Time(string? iso) => DateTimeOffset.TryParse(
        iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
        ? d.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture) : "";

    /// <summary>
    /// Like Time, input without an offset is read as UTC. Unlike Time, an unparseable value is
    /// returned as given rather than blanked, and null becomes empty. The "d" format is the short
    /// date pattern of the current culture.
    /// </summary>
    internal static string Date(string? iso) => DateTimeOffset.TryParse(
        iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
        ? d.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) : iso ?? "";

    /// <summary>
    /// Expects a region name such as a two-letter country code and returns its display name.
    /// </summary>
    internal static string Country(string? cc)
    {
        if (string.IsNullOrEmpty(cc)) return "";
        // RegionInfo throws ArgumentException for names it does not recognise, so the raw code is
        // shown instead of failing the render.
        try { return new RegionInfo(cc).DisplayName; }
        catch (ArgumentException) { return cc; }
    }

    internal static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1)
        };
        // Resource references, unlike direct brush assignments, follow later changes to the named
        // resources, so the card picks up theme switches.
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return card;
    }

    /// <summary>
    /// Focusable is false so the scroll viewer does not take a keyboard focus stop of its own ahead
    /// of the page's controls.
    /// </summary>
    internal static ScrollViewer Page(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Focusable = false
    };

    internal static StackPanel Column() => new()
    {
        Margin = new Thickness(20, 12, 20, 24),
        MaxWidth = 680,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// With no retry action the banner gets no command. With one, the action is wrapped in a
    /// RelayCommand.
    /// </summary>
    internal static StateBanner Banner(string text, StateBannerKind kind = StateBannerKind.Error, Action? retry = null)
    {
        var banner = new StateBanner
        {
            Kind = kind,
            Text = text,
            Margin = new Thickness(0, 0, 0, 12)
        };
        if (retry is not null) banner.Command = new RelayCommand(retry);
        return banner;
    }

    private void OnTab(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so selectors nested inside tab content also raise it
        // here. Only the tab control's own changes are handled.
        if (!ReferenceEquals(e.OriginalSource, _tabs)) return;
        // Activate only re-renders the panel. The timer and the session start only when the owner
        // presses Show.
        if (_tabs.SelectedItem is TabItem { Content: LinkQrPanel }) _qr.Activate();
        else _qr.Deactivate();
    }

    private void OnTabUnloaded(object sender, RoutedEventArgs e) => _qr.Deactivate();
}

/// <summary>
/// Link a device by code: shows a rotating scannable login code; once used, shows the device that used it
/// and offers to revoke it. Nothing is requested before the owner presses Show.
/// </summary>
internal sealed class LinkQrPanel : UserControl
{
    private readonly ConnectDeviceScreen _screen;
    private readonly LinkCodeSession _session;
    /// <summary>
    /// Every Render clears this column and rebuilds it completely.
    /// </summary>
    private readonly StackPanel _col = ConnectDeviceScreen.Column();
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True from Start until Deactivate. While false, Render shows only the Show button, whatever
    /// the session's View is.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set while a revoke request is running. It blocks a second NotMeAsync and disables the revoke
    /// button.
    /// </summary>
    private bool _revoking;
    /// <summary>
    /// Holds the revoke failure message shown in the Done view. Start and each new revoke attempt
    /// clear it.
    /// </summary>
    private string? _revokeError;

    public LinkQrPanel(ConnectDeviceScreen screen, LinkCodeApi api)
    {
        _screen = screen;
        var s = screen.Session;
        // The session builds each code's scannable URL from the brand's admin web base, the
        // session locale and the code.
        _session = new LinkCodeSession(api, code => LinkCodeApi.QrUrl(s.Brand.AdminWebBase, s.Locale, code));
        // BeginInvoke queues Render on the panel's dispatcher so the UI is touched on its own
        // thread whichever thread raises Changed.
        _session.Changed += () => Dispatcher.BeginInvoke(Render);
        // 1 s tick: drives the session (told whether the window is hidden) and refreshes the countdown.
        _tick.Tick += (_, _) =>
        {
            // The tick is fire-and-forget with no cancellation. Hidden tells the session whether
            // the window is minimized or the panel is unseen.
            _ = _session.TickAsync(Hidden(), CancellationToken.None);
            // Only the Showing view has a live countdown, so other views are not redrawn every
            // second.
            if (_session.View is LinkView.Showing) Render();
        };
        Content = ConnectDeviceScreen.Page(_col);
        Render();
    }

    private bool Hidden()
    {
        var w = Window.GetWindow(this);
        // Hidden is true when the panel has no window, the window is minimized or the panel itself
        // is not visible.
        return w is null || w.WindowState == WindowState.Minimized || !IsVisible;
    }

    /// <summary>Link tab entered: re-render the current state.</summary>
    public void Activate() => Render();

    /// <summary>Tab left / screen closed: stop the timer and close the session if it was started.</summary>
    public void Deactivate()
    {
        _tick.Stop();
        if (!_started) return;
        _started = false;
        // _started is cleared before the close is sent, so a second Deactivate (for example a tab
        // switch followed by Close) does not close the session again.
        _ = _session.CloseAsync();
        Render();
    }

    private void Start()
    {
        // Start also serves Resume, Retry and "another code". Each of these clears the old revoke
        // error and restarts the session with the session's lifetime.
        _started = true;
        _revokeError = null;
        _tick.Start();
        _ = _session.StartAsync(_screen.Session.Life);
        Render();
    }

    private async Task NotMeAsync()
    {
        // A revoke already in flight makes further presses do nothing.
        if (_revoking) return;
        var confirmed = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = ConnectDeviceStrings.RevokeConfirmTitle,
            Content = Ux.Text(ConnectDeviceStrings.RevokeConfirmMessage(_screen.TokenLife), "Garvora.Text.Body"),
            PrimaryText = ConnectDeviceStrings.RevokeConfirmYes,
            SecondaryText = ConnectDeviceStrings.Cancel,
            IsDestructive = true,
            PrimaryTestId = "connect-device-revoke-confirm"
        });
        // Cancelling the dialog leaves every state unchanged.
        if (!confirmed) return;
        _revoking = true;
        _revokeError = null;
        Render();
        // Only ConnectApiException is turned into a message here. The finally block always clears
        // _revoking and re-renders, which re-enables the button.
        try { await _session.RevokeSessionAsync(_screen.Session.Life); }
        catch (ConnectApiException cae) { _revokeError = ConnectDeviceScreen.ErrorText(ConnectErrors.Of(cae)); }
        finally { _revoking = false; Render(); }
    }

    private void Render()
    {
        _col.Children.Clear();
        _col.Children.Add(Ux.Text(ConnectDeviceStrings.LinkTitle, "Garvora.Text.Title", subtle: true));
        var description = Ux.Muted(ConnectDeviceStrings.LinkDescription);
        description.Margin = new Thickness(0, 4, 0, 12);
        _col.Children.Add(description);
        // Before Start the panel shows just the title, the description and the Show button.
        if (!_started)
        {
            var show = Ux.Button("▣ " + ConnectDeviceStrings.LinkShow, "connect-device-link-show", Start,
                ButtonKind.Primary);
            show.HorizontalAlignment = HorizontalAlignment.Left;
            _col.Children.Add(show);
            return;
        }
        // Each session View maps to one layout.
        switch (_session.View)
        {
            case LinkView.Loading:
                _col.Children.Add(new ProgressBar
                {
                    IsIndeterminate = true, Width = 160, Height = 4, HorizontalAlignment = HorizontalAlignment.Left
                });
                break;
            case LinkView.Showing showing:
                RenderShowing(showing);
                break;
            case LinkView.Done done:
                RenderDone(done);
                break;
            case LinkView.Paused:
                _col.Children.Add(ConnectDeviceScreen.Card(Ux.Column(6,
                    Ux.Text(ConnectDeviceStrings.LinkPausedTitle, "Garvora.Text.Body", subtle: true),
                    Ux.Text(ConnectDeviceStrings.LinkPausedText, "Garvora.Text.Body", subtle: false))));
                // Resume reuses the Show test id and calls Start again.
                _col.Children.Add(Ux.Button(ConnectDeviceStrings.LinkResume, "connect-device-link-show", Start,
                    ButtonKind.Primary));
                break;
            case LinkView.Failed fail:
                // Typed code → its message; retryable ones offer Retry.
                _col.Children.Add(ConnectDeviceScreen.Banner(FailText(fail.Error),
                    retry: ConnectErrors.Retryable(fail.Error) ? Start : null));
                break;
        }
    }

    /// <summary>Specific postures get specific lines; transport faults share one generic line.</summary>
    private static string FailText(ConnectError e) => e switch
    {
        ConnectError.SessionNotAllowed => ConnectDeviceStrings.LinkSessionNotAllowed,
        ConnectError.MfaRequired => ConnectDeviceStrings.LinkMfa,
        ConnectError.Network or ConnectError.NoAccount => ConnectDeviceStrings.LinkGenericError,
        _ => ConnectDeviceScreen.ErrorText(e)
    };

    private void RenderShowing(LinkView.Showing s)
    {
        // The code is rendered at 520 px and displayed at 280 px. The 280 px image plus 8 px
        // padding on each side fills the 296 px border.
        var qr = QrImage.Render(s.QrUrl, 520);
        var image = new Border
        {
            Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8),
            Width = 296, Height = 296,
            Child = QrImage.View(qr, 280),
            HorizontalAlignment = HorizontalAlignment.Left
        }.TestId("connect-device-link-qr").A11yName(ConnectDeviceStrings.LinkTitle);
        var steps = Ux.Column(6,
            Ux.Text("1. " + ConnectDeviceStrings.LinkStep1, "Garvora.Text.Body", subtle: false),
            Ux.Text("2. " + ConnectDeviceStrings.LinkStep2, "Garvora.Text.Body", subtle: false),
            Ux.Text("3. " + ConnectDeviceStrings.LinkStep3, "Garvora.Text.Body", subtle: false));
        // Rounds up, so 4.2 s left shows 5. A rotation time already passed shows 0 instead of a
        // negative number.
        var secs = Math.Max(0, (int)Math.Ceiling((s.RotateAt - DateTimeOffset.UtcNow).TotalSeconds));
        steps.Children.Add(Ux.Caption(ConnectDeviceStrings.LinkRefreshIn(secs)));
        steps.Margin = new Thickness(20, 0, 0, 0);
        steps.MaxWidth = 320;
        // A WrapPanel lets the steps drop below the code when the column is too narrow for both
        // side by side.
        var row = new WrapPanel();
        row.Children.Add(image);
        row.Children.Add(steps);
        _col.Children.Add(row);
        // Privacy note in the informational voice.
        var note = ConnectDeviceScreen.Banner(ConnectDeviceStrings.LinkPrivacyNote, StateBannerKind.Info);
        note.Margin = new Thickness(0, 12, 0, 0);
        _col.Children.Add(note);
    }

    /// <summary>
    /// Used or revoked code: the device line (available fields only), time, IP + country,
    /// and the revoke button while access is not yet revoked.
    /// </summary>
    private void RenderDone(LinkView.Done done)
    {
        var st = done.Status;
        // A revoked status shows the warning title and lifetime text. Otherwise the done title
        // shows the local time the code was used.
        var head = Ux.Column(6,
            Ux.Text(st.Revoked ? "⚠ " + ConnectDeviceStrings.RevokedTitle
                : "✓ " + ConnectDeviceStrings.LinkDoneTitle, "Garvora.Text.Title", subtle: true),
            Ux.Text(st.Revoked
                ? ConnectDeviceStrings.RevokedText(_screen.TokenLife)
                : ConnectDeviceStrings.LinkDoneText(ConnectDeviceScreen.Time(done.UsedAt)), "Garvora.Text.Body", subtle: false));
        head.Children.Add(Ux.Text(DeviceLine(st.Device), "Garvora.Text.Body", subtle: true));
        // The IP line appears only when an IP is known. The country name is added when a country
        // code is also present.
        if (st.Ip is not null)
            head.Children.Add(Ux.Caption(st.Country is null
                ? ConnectDeviceStrings.LinkIpLine(st.Ip)
                : ConnectDeviceStrings.LinkIpCountryLine(st.Ip, ConnectDeviceScreen.Country(st.Country))));
        _col.Children.Add(ConnectDeviceScreen.Card(head));
        if (_revokeError is not null)
            _col.Children.Add(ConnectDeviceScreen.Banner(_revokeError));
        // Revoke while not revoked; another code is always offered.
        var actions = Ux.Row();
        // The revoke button appears only while access is not revoked, and it is disabled during a
        // running revoke.
        if (!st.Revoked)
        {
            var notMe = Ux.Button(ConnectDeviceStrings.NotMe, "connect-device-link-revoke", () => _ = NotMeAsync(),
                ButtonKind.Danger, enabled: !_revoking);
            notMe.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(notMe);
        }
        // "Another code" calls Start, which restarts the session for a fresh code.
        actions.Children.Add(Ux.Button(ConnectDeviceStrings.LinkAnother, "connect-device-link-show", Start, ButtonKind.Normal));
        _col.Children.Add(actions);
    }

    /// <summary>
    /// App devices show their app name and other devices their browser, followed by OS and model,
    /// skipping empty parts. For example, Kind "app" with App "Mail", Os "iOS" and no model gives
    /// "Mail · iOS". If every part is empty, or the device is null, the unknown-device text is
    /// shown.
    /// </summary>
    private static string DeviceLine(LinkDevice? d) => d is null
        ? ConnectDeviceStrings.LinkDeviceUnknown
        : string.Join(" · ", new[]
        {
            d.Kind == "app" ? d.App : d.Browser, d.Os, d.Model
        }.Where(p => !string.IsNullOrEmpty(p))) is { Length: > 0 } joined
            ? joined : ConnectDeviceStrings.LinkDeviceUnknown;
}
