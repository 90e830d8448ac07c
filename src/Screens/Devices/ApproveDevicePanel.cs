/*
 * Drives the approval of a device sign-in code as a small state machine: the View record held in
 * _view decides what Render rebuilds into _col, and every change of view goes through Set. A code
 * comes in by typing, by the camera scanner or through the constructor and Lookup; LookupAsync
 * fetches the card and ShowCard opens the Used, Approved or Card view. From the Card view the user
 * approves, denies or goes back, and an approval starts a polling window in which OnTick re-reads
 * the code until it comes back "used". _gen tags async requests so that late results are dropped,
 * and _busy keeps a second action from starting while one is pending.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.Auth.Login;
using BrareTec.Devices;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Scan.Windows.Camera;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace BrareTec.Screens.Devices;

/// <summary>
/// The approve-a-sign-in-code panel on "Zařízení a účty": enter or scan the
/// code the new device shows, see what is asking - which app, which device,
/// from which network - and say as which identity and from which location it
/// may sign in.
///
/// After an approval this keeps asking whether the device has collected,
/// until it has or the polling window runs out.
/// </summary>
internal sealed class ApproveDevicePanel : UserControl
{
    // No identity to approve for - the user can't choose this.
    private static readonly HashSet<ConnectError> Blocking = [ConnectError.Unauthenticated, ConnectError.RequiresReauth, ConnectError.Frozen];

    /// <summary>
    /// Supplies the session lifetime passed with every API call, the token lifetime shown in revoke
    /// texts, and the visibility check that pauses polling.
    /// </summary>
    private readonly ConnectDeviceScreen _screen;
    private readonly DeviceApproval _api;
    /// <summary>
    /// Cleared and refilled on every Render. _input and _cameraHost are kept as fields so the typed
    /// text and a running camera survive a re-render.
    /// </summary>
    private readonly StackPanel _col = ConnectDeviceScreen.Column();
    private readonly TextBox _input = new TextBox
    {
        Padding = new Thickness(8),
        FontSize = 18,
        MaxWidth = 360,
        HorizontalAlignment = HorizontalAlignment.Left,
    }.TestId("connect-device-code-input");
    /// <summary>
    /// Ticks once a second. In the Card view it refreshes the countdown, and in the Approved view
    /// it drives polling. OnTick stops it in any other view.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly ContentControl _cameraHost = new ContentControl
    {
        Margin = new Thickness(0, 12, 0, 0),
        Focusable = false,
        IsTabStop = false,
    }.TestId("connect-device-scanner");

    /// <summary>
    /// The panel starts on the entry screen. Only Set assigns a new view after this.
    /// </summary>
    private View _view = new View.Enter();
    /// <summary>
    /// Shown only by RenderEnter, under the code field.
    /// </summary>
    private string? _inputError;
    /// <summary>
    /// Shown as a warning banner by RenderCard and RenderUsed, next to the decision.
    /// </summary>
    private string? _actionError;
    /// <summary>The identity the user picked: "self", "device" or null.</summary>
    private string? _choice;
    /// <summary>
    /// An id from the card's Locations. It is sent only when the choice is "device".
    /// </summary>
    private string? _locationId;
    /// <summary>
    /// True while an approve, deny or revoke request is running. Render reads it to disable the
    /// buttons, radios and location picker.
    /// </summary>
    private bool _busy;
    private CameraScannerView? _camera;
    /// <summary>
    /// StartPolling sets both values. PollAsync sets _pollUntil to MinValue to end the window
    /// early, and OnTick moves _nextPoll forward after each poll.
    /// </summary>
    private DateTimeOffset _pollUntil, _nextPoll;
    /// <summary>
    /// LookupAsync and Reset increment this counter. LookupAsync, RevokeAsync and PollAsync capture
    /// it before awaiting and drop their result if it has changed by the time the response arrives.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Holds the countdown from the most recent RenderCard, so OnTick can swap its content without
    /// rebuilding the page.
    /// </summary>
    private ContentControl? _countdown;

    public ApproveDevicePanel(ConnectDeviceScreen screen, DeviceApproval api, string? initialCode)
    {
        _screen = screen;
        _api = api;
        Content = ConnectDeviceScreen.Page(_col);
        _input.A11yName(ConnectDeviceStrings.EnterLabel);
        // Enter in the field submits just as the button does. Handled stops the key from going any
        // further.
        _input.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Submit(); } };

        _tick.Tick += (_, _) => OnTick();
        // The countdown and the poll only run while someone can see them.
        Unloaded += (_, _) => { _tick.Stop(); CloseCamera(); };
        // Unloaded stopped the timer, so it is restarted here, but only for the views that use it.
        // The polling window is not extended, so once _pollUntil has passed, the first tick stops
        // the timer again.
        Loaded += (_, _) => { if (_view is View.Card or View.Approved) _tick.Start(); };

        // A code handed in from outside opens straight into its decision.
        if (initialCode is not null && UserCode.Normalize(initialCode) is { } initial)
        {
            // LookupAsync renders the Loading view itself, so no Render is needed on this path.
            Lookup(initial);
        }
        else
        {
            // Without a usable code the panel opens on an empty entry screen.
            Render();
        }
    }

    /// <summary>Looks a code up and opens the decision for it; never acts on
    /// it by itself.</summary>
    public void Lookup(string userCode) => _ = LookupAsync(userCode);

    // ── Actions ──────────────────────────────────────────────────────

    private void Submit()
    {
        // Null means the text is not a code. The error then shows under the field and no request
        // is sent.
        var code = DeviceApprovalRules.CodeFromInput(_input.Text);
        if (code is null) { _inputError = ConnectDeviceStrings.CodeInvalid; Render(); return; }
        Lookup(code);
    }

    private async Task LookupAsync(string code)
    {
        // Incrementing here invalidates any earlier lookup or poll that is still awaiting, so only
        // the newest lookup may show its result.
        var gen = ++_gen;
        CloseCamera(); // whoever scanned it, the decision is made on this screen
        // The field is rewritten in display form, so going back to the entry screen shows the code
        // that was looked up.
        _input.Text = UserCode.Display(code);
        _inputError = null;
        _actionError = null;
        Set(new View.Loading());
        try
        {
            var card = await _api.LookupAsync(code, _screen.Session.Life);
            // Drops stale results, for example when Back (Reset) was pressed while this lookup was
            // loading.
            if (gen != _gen) { return; }
            ShowCard(card);
        }
        catch (ConnectApiException e) { if (gen == _gen) { Fail(e, toEnter: true); } }
    }

    /// <summary>A still-pending code opens the decision. A code that is
    /// already used shows what happened instead of a choice; one that is
    /// already approved is shown with the same confirmation as a fresh
    /// approval.</summary>
    private void ShowCard(DeviceCodeCard card)
    {
        _actionError = null;
        // A "used" code gets the outcome view and no choice.
        if (card.State == "used") { Set(new View.Used(card)); return; }
        if (card is { State: "approved", Decision: { } approved })
        {
            // An approved code that has not been collected yet gets the same polling window as a
            // fresh approval. The approval's identity and location come from the card's Decision.
            StartPolling();
            Set(new View.Approved(card, approved.As, approved.LocationId));
            return;
        }
        // The rule defaults preselect the identity and location. RenderCard shows them as the
        // checked radio and the selected list item.
        _choice = DeviceApprovalRules.DefaultAs(card);
        _locationId = DeviceApprovalRules.DefaultLocation(card);
        Set(new View.Card(card));
    }

    // ── Outcomes ─────────────────────────────────────────────────────

    private void Fail(ConnectApiException e, bool toEnter)
    {
        // Every ConnectApiException is mapped to one ConnectError, which picks both the message
        // and where it is shown.
        var issue = ConnectErrors.Of(e);
        var text = ConnectDeviceScreen.ErrorText(issue);
        // RetryAfter is treated as seconds. Example: 150 gives 150 / 60 = 2.5, rounded up to " (3
        // min)". A wait of 60 or less gets no suffix.
        if (issue == ConnectError.TooManyRequests && e.RetryAfter is { } wait && wait > 60)
        {
            text += $" ({Math.Ceiling(wait / 60d)} min)";
        }

        // Nothing here can be acted on until the identity itself is fixed.
        if (Blocking.Contains(issue)) { Set(new View.Blocked(text)); return; }

        // On the entry screen those are about what was typed (or scanned);
        // everywhere else they are shown next to the decision.
        if (toEnter) { _inputError = text; Set(new View.Enter()); }
        else { _actionError = text; Render(); }
    }

    private async Task ApproveAsync(DeviceCodeCard card)
    {
        // No request goes out without a chosen identity, and none while another action is pending.
        if (_busy || _choice is null) { return; }
        // Only a device approval with several locations has to name one. With one location or
        // none, the request carries whatever _locationId holds, which may be null.
        if (_choice == "device" && card.Locations.Count > 1 && _locationId is null)
        {
            _actionError = ConnectDeviceStrings.ErrLocationRequired;
            Render();
            return;
        }
        _busy = true;
        _actionError = null;
        // This Render runs with _busy set, so the controls are disabled while the request is out.
        Render();
        try
        {
            // A "self" approval never carries a location, even if one was picked before switching.
            var location = _choice == "device" ? _locationId : null;
            // The confirmation shows the identity and location from the response. If the response
            // has no location, the one that was sent is used.
            var (as_, locationId) = await _api.ApproveAsync(card.UserCode, _choice, location, _screen.Session.Life);
            StartPolling();
            Set(new View.Approved(card, as_, locationId ?? location));
        }
        catch (ConnectApiException e)
        {
            // An Invalid code sends the user back to the entry screen with the message. Other
            // errors stay on the card as an action error, unless they are blocking.
            Fail(e, toEnter: ConnectErrors.Of(e) == ConnectError.Invalid);
        }
        finally { _busy = false; Render(); }
    }

    private async Task DenyAsync(DeviceCodeCard card)
    {
        if (_busy) { return; }
        _busy = true;
        _actionError = null;
        Render();
        try
        {
            // Only the Denied view follows a successful deny. It shows nothing from the card and
            // offers a fresh start.
            await _api.DenyAsync(card.UserCode, _screen.Session.Life);
            Set(new View.Denied(card));
        }
        catch (ConnectApiException e)
        {
            Fail(e, toEnter: ConnectErrors.Of(e) == ConnectError.Invalid);
        }
        finally { _busy = false; Render(); }
    }

    private async Task RevokeAsync(DeviceCodeCard card)
    {
        if (_busy) { return; }
        // Revoking needs an explicit yes in a destructive-styled dialog. Its text depends on the
        // token lifetime.
        var confirmed = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = ConnectDeviceStrings.RevokeConfirmTitle,
            Content = Ux.Text(ConnectDeviceStrings.RevokeConfirmMessage(_screen.TokenLife), "Garvora.Text.Body", null, false, true),
            PrimaryText = ConnectDeviceStrings.RevokeConfirmYes,
            SecondaryText = ConnectDeviceStrings.Cancel,
            IsDestructive = true,
            PrimaryTestId = "connect-device-revoke-confirm",
        });
        // Cancelling leaves the view and all state untouched.
        if (!confirmed) { return; }
        // _gen is captured without incrementing, so a Reset or a new lookup during the request
        // makes its result be discarded.
        var gen = _gen;
        _busy = true;
        _actionError = null;
        Render();
        try
        {
            // The response is the card again.
            var settled = await _api.RevokeSessionAsync(card.UserCode, _screen.Session.Life);
            if (gen != _gen) { return; }
            // RenderUsed reads the returned card's Decision to choose between the revoked and the
            // used wording.
            Set(new View.Used(settled));
        }
        catch (ConnectApiException e) { if (gen == _gen) { Fail(e, toEnter: false); } }
        finally { _busy = false; Render(); }
    }

    private void Reset()
    {
        ++_gen; // an attempt still in flight must not be able to write back
        _input.Text = "";
        _inputError = null;
        _actionError = null;
        // The choice and location are cleared so the next card starts from its own defaults, not
        // this one's.
        _choice = null;
        _locationId = null;
        Set(new View.Enter());
        _input.Focus();
    }

    // ── Polling & the card's countdown ───────────────────────────────

    private void StartPolling()
    {
        // The first poll comes one PollEvery after approval, not immediately.
        var now = DateTimeOffset.UtcNow;
        _pollUntil = now + DeviceApprovalRules.PollFor;
        _nextPoll = now + DeviceApprovalRules.PollEvery;
    }

    private void OnTick()
    {
        switch (_view)
        {
            // The Card view only needs its countdown refreshed; polling happens only in the
            // Approved view.
            case View.Card c: if (_countdown is not null) { _countdown.Content = Countdown(c.Data); } return; // the countdown, nothing else on it changes
            case View.Approved: break;
            // Any other view stops the timer, so the timer goes quiet once the view moves on.
            default: _tick.Stop(); return;
        }

        var now = DateTimeOffset.UtcNow;
        // When the window is over, the timer stops. The Approved view stays as it is and no more
        // questions are sent.
        if (now > _pollUntil) { _tick.Stop(); return; }
        // Skipped ticks do not move _nextPoll forward, so when the screen becomes visible again a
        // poll fires on the very next tick.
        if (_busy || now < _nextPoll || !_screen.IsVisible) { return; }
        // The next poll is timed from when this one starts, not from when its response comes back.
        _nextPoll = now + DeviceApprovalRules.PollEvery;
        // The cast holds because the switch above lets only the Approved view reach this point.
        _ = PollAsync(((View.Approved)_view).Data.UserCode);
    }

    /// <summary>Asks again whether the device has collected. Still waiting
    /// is simply carrying on; only an invalid code or too many requests
    /// stop the asking before the minutes run out.</summary>
    private async Task PollAsync(string code)
    {
        // The result is also ignored if the view has left Approved, for example after Reset or a
        // revoke.
        var gen = _gen;
        try
        {
            var card = await _api.LookupAsync(code, _screen.Session.Life);
            if (gen != _gen || _view is not View.Approved) { return; }
            // Any state other than "used" simply means waiting another round.
            if (card.State == "used") { Set(new View.Used(card)); }
        }
        catch (ConnectApiException e)
        {
            if (ConnectErrors.Of(e) is ConnectError.Invalid or ConnectError.TooManyRequests)
            {
                // Setting MinValue makes the next tick stop the timer. Any other error is ignored,
                // and the next poll is tried on schedule.
                _pollUntil = DateTimeOffset.MinValue; // nothing here is going to answer
            }
        }
    }

    // ── The camera ───────────────────────────────────────────────────

    private void ToggleCamera()
    {
        // A second press closes the camera and redraws the entry screen without it.
        if (_camera is not null) { CloseCamera(); Render(); return; }
        _camera = new CameraScannerView
        {
            ShowModePicker = false,
            Height = 260,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // BeginInvoke queues the handling on the panel's dispatcher, so OnScanned and the state it
        // touches run on the UI thread, whichever thread raises Scanned.
        _camera.Scanned += e => Dispatcher.BeginInvoke(() => OnScanned(e.Raw));
        // The host keeps the scanner. RenderEnter adds the host to the page only while _camera is
        // set.
        _cameraHost.Content = _camera;
        Render();
    }

    private void OnScanned(string raw)
    {
        if (DeviceApprovalRules.CodeFromInput(raw) is { } code)
        {
            // A valid scan goes straight into a lookup, which closes the camera.
            Lookup(code);
        }
        else
        {
            // The camera stays open so the user can try another code.
            _inputError = ConnectDeviceStrings.ScanNotDeviceLogin;
            Render();
        }
    }

    private void CloseCamera()
    {
        // Dropping the scanner from the host takes it off the page. The next ToggleCamera builds a
        // new one.
        _cameraHost.Content = null;
        _camera = null;
    }

    // ── Rendering ────────────────────────────────────────────────────

    private void Set(View v)
    {
        _view = v;
        // Entering the Card or Approved view starts the timer. OnTick stops it for every other
        // view.
        if (v is View.Card or View.Approved) { _tick.Start(); }
        Render();
    }

    private void Render()
    {
        // Each render rebuilds the page from the fields. Only _input and _cameraHost are carried
        // over between renders.
        _col.Children.Clear();
        switch (_view)
        {
            case View.Enter: RenderEnter(); break;

            case View.Loading:
                _col.Children.Add(Ux.Row(new ProgressBar
                {
                    IsIndeterminate = true,
                    Width = 120,
                    Height = 4,
                    Margin = new Thickness(0, 0, 12, 0),
                }, Ux.Muted(ConnectDeviceStrings.Loading)));
                break;

            case View.Card c: RenderCard(c.Data); break;

            case View.Approved a: RenderApproved(a); break;

            case View.Used u: RenderUsed(u.Data); break;

            case View.Denied:
                _col.Children.Add(ConnectDeviceScreen.Banner(
                    ConnectDeviceStrings.DeniedTitle + " — " + ConnectDeviceStrings.DeniedText,
                    StateBannerKind.Error));
                _col.Children.Add(Ux.Button(ConnectDeviceStrings.Another, "connect-device-another", Reset));
                break;

            case View.Blocked b:
                _col.Children.Add(ConnectDeviceScreen.Banner(b.Message, StateBannerKind.Warning));
                // Retry goes through Reset, so the user lands on an empty entry screen.
                _col.Children.Add(Ux.Button(ConnectDeviceStrings.Retry, "connect-device-another", Reset));
                break;
        }
    }

    private void RenderEnter()
    {
        _col.Children.Add(Ux.Muted(ConnectDeviceStrings.SectionDescription));

        var label = Ux.Text(ConnectDeviceStrings.EnterLabel, "Garvora.Text.Body", null, true, true);
        label.Margin = new Thickness(0, 16, 0, 4);
        _col.Children.Add(label);
        _col.Children.Add(_input);
        _col.Children.Add(Ux.Caption(ConnectDeviceStrings.EnterHint));
        if (_inputError is not null)
        {
            var error = Ux.Text(_inputError, "Garvora.Text.Body", Ux.Rgb(0xDC2626, 1), false, true);
            error.Margin = new Thickness(0, 6, 0, 0);
            _col.Children.Add(error);
        }

        var submit = Ux.Button(ConnectDeviceStrings.EnterSubmit, "connect-device-code-submit", Submit, ButtonKind.Primary);
        // The same button opens and closes the camera, and its label shows which one a press will
        // do.
        var scan = Ux.Button((_camera is null ? "📷 " : "✕ ") + ConnectDeviceStrings.ScanQr, "connect-device-scan", ToggleCamera);
        scan.Margin = new Thickness(8, 0, 0, 0);
        var row = Ux.Row(submit, scan);
        row.Margin = new Thickness(0, 12, 0, 0);
        _col.Children.Add(row);
        if (_camera is not null)
        {
            _col.Children.Add(_cameraHost);
            _col.Children.Add(Ux.Caption(ConnectDeviceStrings.ScanHint));
        }

        // Focus is deferred to Input priority so it lands after the rebuilt page is in place. It
        // is skipped while the camera is shown.
        Dispatcher.BeginInvoke(() => { if (_camera is null) { _input.Focus(); } }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// A muted label on one side and a bold value on the other, as used in the device facts list.
    /// </summary>
    private UIElement Line(string label, string value) =>
        Ux.Split(Ux.Muted(label), Ux.Text(value, "Garvora.Text.Body", null, true, false));

    private StackPanel DeviceFacts(DeviceCodeCard c)
    {
        var stack = Ux.Column(6);
        // An empty device name is shown as a dash.
        stack.Children.Add(Line(ConnectDeviceStrings.DeviceLabel, c.DeviceName.Length > 0 ? c.DeviceName : "—"));
        stack.Children.Add(Line(ConnectDeviceStrings.AppLabel,
            string.Join(" · ", new[] { c.App.Name, Platform(c.App.Platform), c.App.AppVersion }.Where(s => !string.IsNullOrEmpty(s)))));
        // The network line appears only when an IP is known, and the country is added only when it
        // is present.
        if (c.Ip is { } ip)
        {
            stack.Children.Add(Line(ConnectDeviceStrings.NetworkLabel,
                c.Country is { } country ? $"{ip} · {ConnectDeviceScreen.Country(country)}" : ip));
        }
        // The requested line appears only when Time gives a non-empty text.
        if (ConnectDeviceScreen.Time(c.CreatedAt) is { Length: > 0 } asked)
        {
            stack.Children.Add(Line(ConnectDeviceStrings.RequestedLabel, asked));
        }
        return stack;
    }

    /// <summary>
    /// Known platform ids get display names. Any other value is shown unchanged.
    /// </summary>
    private static string Platform(string p) => p switch
    {
        "android" => "Android",
        "ios" => "iOS",
        "windows" => "Windows",
        "web" => "Web",
        _ => p,
    };

    private void RenderCard(DeviceCodeCard c)
    {
        // ── What is asking, and how long there is to answer ──────────
        var box = Ux.Column(6,
            Ux.Text(ConnectDeviceStrings.CardTitle(c.App.Name), "Garvora.Text.Title", null, true, true),
            Ux.Text(ConnectDeviceStrings.CheckCode(UserCode.Display(c.UserCode)), "Garvora.Text.Body", null, false, true));
        // A new control is made on every render, so OnTick always writes to the countdown on the
        // current page.
        _countdown = new ContentControl { Focusable = false, IsTabStop = false, Content = Countdown(c) };
        // Content is null when ExpiresAt cannot be parsed. No countdown row is shown in that case.
        if (_countdown.Content is not null)
        {
            box.Children.Add(_countdown);
        }
        box.Children.Add(Ux.Divider());
        box.Children.Add(DeviceFacts(c));
        _col.Children.Add(ConnectDeviceScreen.Card(box).TestId("connect-device-card"));

        // ── As whom, and from where ──────────────────────────────────
        var choice = Ux.Column(6, Ux.Text(ConnectDeviceStrings.ChooseLabel, "Garvora.Text.Body", null, true, true));
        foreach (var as_ in c.As)
        {
            var self = as_ == "self";
            // An identity that is not allowed is still listed, but disabled, with a hint that
            // explains why.
            var allowed = self ? DeviceApprovalRules.CanSelf(c) : DeviceApprovalRules.CanDevice(c);
            var radio = new RadioButton
            {
                Content = self ? ConnectDeviceStrings.AsSelf : ConnectDeviceStrings.AsDevice,
                GroupName = "connect-as",
                IsChecked = _choice == as_,
                IsEnabled = allowed && !_busy,
                MinHeight = Ux.Touch,
                VerticalContentAlignment = VerticalAlignment.Center,
            }.TestId("connect-device-as-" + as_);
            // The handler is attached after IsChecked is set, so building the radio does not fire
            // it. Rendering again on a change shows or hides the location picker.
            radio.Checked += (_, _) => { _choice = as_; Render(); };
            choice.Children.Add(radio);

            // For self, the hint is the normal one or the Forbidden text. For device, it is the
            // owner-only or unavailable reason, then a no-locations note, then the normal hint.
            var hint = self
                ? (c.SelfAllowed ? ConnectDeviceStrings.AsSelfHint : ConnectDeviceScreen.ErrorText(ConnectError.Forbidden))
                : !c.DeviceAllowed
                    ? (c.DeviceBlockedReason == "owner_only" ? ConnectDeviceStrings.DeviceOwnerOnly : ConnectDeviceStrings.ErrUnavailable)
                    : c.Locations.Count == 0 ? ConnectDeviceStrings.NoLocations : ConnectDeviceStrings.AsDeviceHint;
            var hintText = Ux.Caption(hint);
            hintText.Margin = new Thickness(28, 0, 0, 6);
            choice.Children.Add(hintText);

            // The location picker sits under the device option, and only while that option is
            // chosen and there are locations to pick from.
            if (!self && _choice == "device" && c.Locations.Count > 0)
            {
                var loc = new ComboBox { MinWidth = 260, MinHeight = 36, Margin = new Thickness(28, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = !_busy }
                    .TestId("connect-device-location");
                loc.A11yName(ConnectDeviceStrings.LocationLabel);
                foreach (var l in c.Locations)
                {
                    loc.Items.Add(new ComboBoxItem { Content = l.Name, Tag = l.Id });
                }
                // FindIndex gives -1 when _locationId is null or not in the list, which leaves the
                // picker without a selection.
                loc.SelectedIndex = c.Locations.ToList().FindIndex(x => x.Id == _locationId);
                // A selection only updates the field. No re-render is needed because nothing else
                // on the page depends on it.
                loc.SelectionChanged += (_, _) => _locationId = (loc.SelectedItem as ComboBoxItem)?.Tag as string;
                choice.Children.Add(Ux.Caption(ConnectDeviceStrings.LocationLabel));
                choice.Children.Add(loc);
            }
        }
        _col.Children.Add(ConnectDeviceScreen.Card(choice));
        _col.Children.Add(ConnectDeviceScreen.Banner(ConnectDeviceStrings.PhishingNote, StateBannerKind.Info));
        if (_actionError is not null)
        {
            _col.Children.Add(ConnectDeviceScreen.Banner(_actionError, StateBannerKind.Warning));
        }

        // ApproveAsync checks busy and the choice again, so a stale enabled button can do no harm.
        var approve = Ux.Button(ConnectDeviceStrings.Approve, "connect-device-approve", () => ApproveAsync(c), ButtonKind.Primary, enabled: !_busy && _choice is not null);
        var deny = Ux.Button(ConnectDeviceStrings.NotMe, "connect-device-deny", () => DenyAsync(c), ButtonKind.Danger, enabled: !_busy);
        deny.Margin = new Thickness(8, 0, 0, 0);
        // Back discards this card and returns to an empty entry screen.
        var back = Ux.Button(ConnectDeviceStrings.Back, testId: null, Reset, enabled: !_busy);
        back.Margin = new Thickness(8, 0, 0, 0);
        _col.Children.Add(Ux.Row(approve, deny, back));
    }

    private static UIElement? Countdown(DeviceCodeCard c)
    {
        // ExpiresAt is parsed culture-independently. A value without an offset is taken as UTC.
        if (DateTimeOffset.TryParse(c.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var expires)
            && expires - DateTimeOffset.UtcNow is { } left)
        {
            // Example: 2 min 5 s left gives TotalMinutes 2.08, truncated to 2, so "2:05". Past an
            // hour the minutes keep counting, as in "75:00". Zero or less shows the expired text
            // in red.
            return left > TimeSpan.Zero
                ? Ux.Caption(ConnectDeviceStrings.ExpiresIn($"{(int)left.TotalMinutes}:{left.Seconds:00}"))
                : Ux.Text(ConnectDeviceStrings.Expired, "Garvora.Text.Body", Ux.Rgb(0xDC2626, 1), false, true);
        }
        // No countdown at all if the expiry cannot be read.
        return null;
    }

    private void RenderApproved(View.Approved a)
    {
        var box = Ux.Column(6,
            Ux.Text("✓ " + ConnectDeviceStrings.ApprovedTitle, "Garvora.Text.Title", null, true, true),
            Ux.Text(ConnectDeviceStrings.ApprovedText(a.Data.App.Name, a.Data.DeviceName), "Garvora.Text.Body", null, false, true),
            Ux.Caption(AsLine(a.Data, a.As, a.LocationId)));
        _col.Children.Add(ConnectDeviceScreen.Card(box).TestId("connect-device-result"));
        _col.Children.Add(Ux.Button(ConnectDeviceStrings.Another, "connect-device-another", Reset));
    }

    private void RenderUsed(DeviceCodeCard c)
    {
        // A missing Decision counts as not revoked.
        var revoked = c.Decision?.Revoked == true;
        var box = Ux.Column(6,
            Ux.Text(
                (revoked ? "⚠ " + ConnectDeviceStrings.RevokedTitle : "✓ " + ConnectDeviceStrings.UsedTitle),
                "Garvora.Text.Title", null, true, true),
            Ux.Text(
                revoked
                    ? ConnectDeviceStrings.RevokedText(_screen.TokenLife)
                    : ConnectDeviceStrings.UsedText(c.App.Name, c.DeviceName, ConnectDeviceScreen.Time(c.Decision?.UsedAt)),
                "Garvora.Text.Body", null, false, true));
        // The identity line is shown only when the card carries a decision.
        if (c.Decision is { } d)
        {
            box.Children.Add(Ux.Caption(AsLine(c, d.As, d.LocationId)));
        }
        box.Children.Add(Ux.Divider());
        box.Children.Add(DeviceFacts(c));
        _col.Children.Add(ConnectDeviceScreen.Card(box).TestId("connect-device-result"));

        if (_actionError is not null)
        {
            _col.Children.Add(ConnectDeviceScreen.Banner(_actionError, StateBannerKind.Warning));
        }

        // The only thing to do about it from here: revoke the very session it
        // produced, as long as it is not revoked already.
        var actions = Ux.Row();
        // Revoke is offered only for a session that is not revoked yet. "Another" is always
        // offered.
        if (!revoked)
        {
            _col.Children.Add(Ux.Caption(ConnectDeviceStrings.RevokeHint));
            var revoke = Ux.Button(ConnectDeviceStrings.Revoke, "connect-device-revoke", () => RevokeAsync(c), ButtonKind.Danger, enabled: !_busy);
            revoke.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(revoke);
        }
        actions.Children.Add(Ux.Button(ConnectDeviceStrings.Another, "connect-device-another", Reset));
        actions.Margin = new Thickness(0, 8, 0, 0);
        _col.Children.Add(actions);
    }

    private static string AsLine(DeviceCodeCard c, string as_, string? locationId)
    {
        // Any identity other than "device" reads as self.
        if (as_ != "device") { return ConnectDeviceStrings.UsedAsSelf; }
        var location = c.Locations.FirstOrDefault(l => l.Id == locationId);
        // An unknown or missing location id falls back to the generic device wording.
        return location is null ? ConnectDeviceStrings.UsedAsDeviceGeneric : ConnectDeviceStrings.UsedAsDevice(location.Name);
    }

    /// <summary>
    /// Each view state carries the data its renderer needs. Render switches on the record type to
    /// pick the renderer.
    /// </summary>
    private abstract record View
    {
        public sealed record Enter : View;

        public sealed record Loading : View;

        public sealed record Card(DeviceCodeCard Data) : View;

        public sealed record Approved(DeviceCodeCard Data, string As, string? LocationId) : View;

        public sealed record Used(DeviceCodeCard Data) : View;

        public sealed record Denied(DeviceCodeCard Data) : View;

        public sealed record Blocked(string Message) : View;
    }
}
