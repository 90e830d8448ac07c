/*
 * Builds a conversation screen for asking questions by voice or by typing. The constructor wires
 * speech engines, an API client, a ConsultantSession and a ConsultantHost, then lays out five rows
 * of controls. Session and host events are routed through Ui so that re-rendering always runs on
 * the dispatcher thread. On the first Loaded the host starts with the constructor's trigger and
 * loads collections once sign-in is known. Media keys are hooked only between OnGranted and
 * OnRevoked. Close tears down the session and system TTS once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using BrareTec.Screens.Consultant.Speech;
using BrareTec.Screens.Sections;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Support;
using Garvora.Talk.Api;
using Garvora.Talk.Audio;
using Garvora.Talk.Session;
using Garvora.Talk.Speech;
using Garvora.UI.Controls;
using Garvora.Voice;
using Garvora.Voice.Windows.Speech;
using static Garvora.Voice.MediaButtonArbiter;
using ServerApi = Garvora.Talk.Api.KbAskRepository;
using Trigger = Garvora.Talk.Session.Trigger;

namespace BrareTec.Screens.Consultant;

/// <summary>The Consultant conversation.</summary>
/// <remarks>A thin view over <see cref="ConsultantSession"/>: rendering, key handling and
/// window wiring.</remarks>
public sealed class ConsultantScreen : SectionScreen, IHolder
{
    /// <summary>
    /// One client is shared by every instance of the screen, and its own timeout is disabled so the
    /// client never ends a request by itself.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Used only by the first OnLoaded to start the host; Start can later be called with another
    /// trigger.
    /// </summary>
    private readonly Trigger _trigger;
    private readonly ConsultantSession _session;
    private readonly ConsultantHost _host;
    private readonly WindowsSystemTts _systemTts;
    private readonly WindowsMicAuthorizer _mic = new();

    private readonly Button _newChat;
    private readonly Button _scope;
    private readonly StackPanel _turns;
    private readonly ScrollViewer _feed;
    private readonly UserControl _state;
    private readonly Spinner _spinner;
    private readonly TextBlock _stateText;
    private readonly Button _topUp;
    private readonly TextBox _input;
    private readonly Button _send;
    private readonly Button _micButton;
    private readonly GarvoraIcon _micIcon;
    /// <summary>
    /// Built once per screen and handed to ConsultantText so status and scope labels come from the
    /// localized TalkStrings.
    /// </summary>
    private readonly TalkTexts _texts = Texts();

    /// <summary>
    /// Set on the first Loaded so that a later Loaded, when the screen re-enters the tree, does not
    /// start the host or reload collections again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True while OnMediaKey is attached to the window, so grant and revoke each attach or detach
    /// it at most once.
    /// </summary>
    private bool _granted;
    private bool _closed;

    /// <summary>
    /// Without an explicit trigger, the screen starts as if the on-screen mic had been pressed.
    /// </summary>
    public ConsultantScreen(HomeScreen home) : this(home, Trigger.UiMic) { }

    public ConsultantScreen(HomeScreen home, Trigger trigger) : base(home, TalkStrings.Title)
    {
        _trigger = trigger;

        var log = Session.Log;
        var audio = new WindowsAudioLoop(log);
        _systemTts = new WindowsSystemTts(log);

        var mp3 = new ServerMp3TtsEngine();
        var clipSpeech = new ServerClipSpeechEngine(audio);
        // The router receives a dictation engine that wraps the clip engine, the clip engine
        // itself, the system TTS and the MP3 engine.
        var router = new DefaultEngineRouter(
            new WindowsDictationEngine(clipSpeech, log), clipSpeech, _systemTts, mp3);

        var api = new ServerApi(new SessionVoiceAuth(Session.Auth.Sessions), Http,
            timeout: null, log: log);
        // The session and the host share this one api instance; the host also gets its collections
        // fetch and a prefs file under the layout root.
        _session = new ConsultantSession(router, api, audio, mp3, new ToneEarcons(),
            _ => { }, log);
        _host = new ConsultantHost(_session, api.CollectionsAsync,
            new ConsultantPrefs(Path.Combine(Session.Layout.Root, "talk-consultant.json")), log);
        _host.SetLocale(Session.Locale);

        _newChat = Ux.IconButton("\uE8BD", TalkStrings.NewChat, "consultant-new-chat", () => _session.NewChat());
        // Stays hidden until RenderTurns sees at least one turn.
        _newChat.Visibility = Visibility.Collapsed;
        Actions.Children.Add(_newChat);
        Actions.Children.Add(Ux.IconButton("\uE711", TalkStrings.Close, "consultant-close", Close));

        // Starts with empty text; RenderScope fills it in once the host is known.
        _scope = Ux.Button("", "consultant-scope", OpenScopeMenu);
        _scope.Margin = new Thickness(6, 0, 0, 0);
        var scopeLabel = Ux.Text($"{TalkStrings.ScopeLabel}:", "Garvora.Text.Body");
        scopeLabel.VerticalAlignment = VerticalAlignment.Center;
        var scopeRow = Ux.Row(scopeLabel, _scope);
        scopeRow.Margin = new Thickness(0, 8, 0, 8);

        _turns = new StackPanel();
        _feed = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _turns,
            Focusable = false,
        };

        _spinner = new Spinner { Visibility = Visibility.Collapsed };
        _topUp = Ux.Button(TalkStrings.TopUp, "consultant-top-up", TopUp);
        _topUp.Margin = new Thickness(8, 0, 0, 0);
        _stateText = Ux.Text("", TextStyle.Caption);
        _stateText.VerticalAlignment = VerticalAlignment.Center;
        // In a DockPanel the last child added fills the remaining space, so the spinner sits left,
        // top-up sits right and the status text takes the middle.
        var stateRow = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        DockPanel.SetDock(_spinner, Dock.Left);
        DockPanel.SetDock(_topUp, Dock.Right);
        stateRow.Children.Add(_spinner);
        stateRow.Children.Add(_topUp);
        stateRow.Children.Add(_stateText);
        _state = Ux.Group("consultant-state", stateRow);

        // AcceptsReturn is off so a plain Enter is not typed into the box; OnInputKey handles
        // Enter itself.
        _input = new TextBox
        {
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            MinHeight = Ux.Touch,
            Padding = new Thickness(8, 6, 8, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
        }.TestId("consultant-input");
        AutomationProperties.SetName(_input, TalkStrings.TypeHint);
        AutomationProperties.SetHelpText(_input, TalkStrings.TypeHint);
        _input.ToolTip = TalkStrings.TypeHint;
        // Re-checks whether Send is enabled on each edit.
        _input.TextChanged += (_, _) => RenderInput();
        _input.PreviewKeyDown += OnInputKey;

        _send = Ux.IconButton("\uE724", TalkStrings.Send, "consultant-send", SendTyped);
        _send.Margin = new Thickness(6, 0, 0, 0);
        _micIcon = new GarvoraIcon { Width = 26, Height = 26 };
        _micButton = new Button { Content = _micIcon, Width = 56, Height = 56, Margin = new Thickness(10, 0, 0, 0) }
            .TestId("consultant-mic");
        _micButton.Click += async (_, _) => await OnMicAsync();

        // Same docking rule: the mic is the outermost right item, Send sits to its left, and the
        // input fills the rest.
        var inputRow = new DockPanel();
        DockPanel.SetDock(_micButton, Dock.Right);
        DockPanel.SetDock(_send, Dock.Right);
        inputRow.Children.Add(_micButton);
        inputRow.Children.Add(_send);
        inputRow.Children.Add(_input);

        // Five rows: subtitle, scope, feed (the star row takes all the leftover height), state,
        // then input.
        var grid = new Grid { MaxWidth = 860, Margin = new Thickness(16, 8, 16, 16) };
        foreach (var height in new[]
        {
            GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto,
        })
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        }
        UIElement[] rows =
        [
            Ux.Muted(TalkStrings.Subtitle), scopeRow, _feed, _state, inputRow,
        ];
        // Index i in rows matches the row definition at the same index, so the order of both
        // arrays must stay aligned.
        for (var i = 0; i < rows.Length; i++)
        {
            Grid.SetRow(rows[i], i);
            grid.Children.Add(rows[i]);
        }
        Body = Ux.Group("consultant-panel", grid, TalkStrings.Title);

        // The handlers go through Ui, so rendering lands on the dispatcher thread whichever thread
        // raises the event.
        _session.StateChanged += _ => Ui(RenderState);
        _session.TurnsChanged += _ => Ui(RenderTurns);
        _host.ScopeChanged += () => Ui(RenderScope);
        // Initial render so the controls show the current state before any event arrives.
        RenderScope();
        RenderTurns();
        RenderState();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>Starts the conversation with the given trigger.</summary>
    public void Start(Trigger trigger) => _host.Start(trigger);

    // -- Life ------------------------------------------------------------

    public override void Close()
    {
        // _closed makes the session close and the TTS disposal run at most once, while base.Close
        // still runs on every call.
        if (!_closed)
        {
            _closed = true;
            _session.Close();
            _systemTts.Dispose();
        }
        base.Close();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Acquired on every Loaded, even a repeated one, to pair with the Release in OnUnloaded.
        MediaButtonArbiter.Shared.Acquire(this, 10);
        if (_started) return;
        _started = true;

        // The host starts before the sign-in check, so the conversation does not wait on the
        // network; collections load afterwards.
        _host.Start(_trigger);
        _input.Focus();
        bool signedIn;
        try
        {
            signedIn = await Session.Auth.Sessions.IsSignedInAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation counts as signed out; a cancellation is left to
            // propagate.
            signedIn = false;
        }
        await _host.LoadCollectionsAsync(signedIn);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        MediaButtonArbiter.Shared.Release(this);
        // Only cancels current work, because the screen may be loaded again; full teardown is left
        // to Close.
        _session.Cancel();
    }

    // -- IHolder ---------------------------------------------------------

    public void OnGranted()
    {
        // Returns when the grant was already handled or the screen has no window yet, so the
        // handler is never attached twice.
        if (_granted || Window is not { } window) return;
        _granted = true;
        window.PreviewKeyDown += OnMediaKey;
    }

    public void OnRevoked()
    {
        if (!_granted) return;
        _granted = false;
        Window.PreviewKeyDown -= OnMediaKey;
    }

    private void OnMediaKey(object sender, KeyEventArgs e)
    {
        // Only play/pause and play keys are taken; all other keys pass through untouched.
        if (e.Key != Key.MediaPlayPause && e.Key != Key.Play) return;
        // Repeats are also marked handled so they reach no other handler, but only the first press
        // activates the session.
        e.Handled = true;
        if (!e.IsRepeat) _session.Activate(Trigger.MediaKey);
    }

    // -- Input -----------------------------------------------------------

    private async Task OnMicAsync()
    {
        // When permission is missing, the privacy settings open, yet the session is still
        // activated.
        if (!await _mic.HasMicPermissionAsync()) WindowsMicAuthorizer.OpenPrivacySettings();
        _session.Activate(Trigger.UiMic);
    }

    private void SendTyped()
    {
        // Repeats the Send button's enabled check because Enter reaches this method without going
        // through the button.
        if (string.IsNullOrWhiteSpace(_input.Text) || !ConsultantText.InputEnabled(_session.State)) return;
        _session.AskText(_input.Text);
        _input.Text = "";
    }

    private void OnInputKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Shift+Enter inserts a line break.
            var caret = _input.CaretIndex;
            // Example: text "ab" with the caret at 1 becomes "a", a newline, then "b", and the
            // caret moves past the newline (1 plus its length).
            _input.Text = _input.Text.Insert(caret, Environment.NewLine);
            _input.CaretIndex = caret + Environment.NewLine.Length;
            return;
        }
        SendTyped();
    }

    /// <summary>
    /// A trailing slash on the admin base is trimmed, so exactly one slash precedes the locale and
    /// then admin/settings.
    /// </summary>
    private void TopUp() => External.Open($"{Session.Brand.AdminWebBase.TrimEnd('/')}/{Session.Locale}/admin/settings");

    private void OpenScopeMenu()
    {
        if (_host.Collections.Count <= 1) return;   // one source reads plainly; the chip is its label
        var menu = new ContextMenu { PlacementTarget = _scope };
        foreach (var collection in _host.Collections)
        {
            var item = new MenuItem
            {
                Header = ConsultantText.ScopeLabel(collection, _texts),
                MinHeight = Ux.Touch,
                IsChecked = collection.Id == _host.Selected,
            };
            // Each closure captures its own collection, because a foreach variable is fresh on
            // each iteration.
            item.Click += (_, _) => _host.Select(collection.Id);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // -- Rendering -------------------------------------------------------

    private void Ui(Action ui)
    {
        // Runs at once when already on the UI thread; otherwise queues the action on the
        // dispatcher without waiting for it.
        if (Dispatcher.CheckAccess())
        {
            ui();
            return;
        }
        Dispatcher.BeginInvoke(ui);
    }

    private void RenderScope()
    {
        // When no collection matches the selected id, FirstOrDefault passes null and ScopeLabel
        // chooses the label.
        var label = ConsultantText.ScopeLabel(_host.Collections.FirstOrDefault(c => c.Id == _host.Selected), _texts);
        // The arrow shows only when there is more than one collection, which matches
        // OpenScopeMenu's guard.
        _scope.Content = _host.Collections.Count > 1 ? $"{label}  ▾" : label;
        AutomationProperties.SetName(_scope, label);
    }

    private void RenderState()
    {
        var (text, failed) = ConsultantText.Status(_session.State, _texts, _session.FailMessage);
        _stateText.Text = text;
        _stateText.SetResourceReference(TextBlock.ForegroundProperty,
            failed ? "Garvora.Brand.Danger.Brush" : "Garvora.Brand.TextMuted.Brush");
        AutomationProperties.SetName(_state, text);

        // The spinner shows only in the thinking state.
        _spinner.Visibility = _session.State is TalkState.ThinkingState ? Visibility.Visible : Visibility.Collapsed;
        _topUp.Visibility = ConsultantText.ShowsTopUp(_session.State) ? Visibility.Visible : Visibility.Collapsed;

        // In states where the mic stops, the button switches to the stop glyph, the Stop label and
        // the danger style; otherwise it shows Ask again with the primary style.
        var stopping = ConsultantText.MicStops(_session.State);
        _micIcon.Glyph = stopping ? "\uE71A" : "\uE720";
        var micLabel = stopping ? TalkStrings.Stop : TalkStrings.AskAgain;
        AutomationProperties.SetName(_micButton, micLabel);
        _micButton.ToolTip = micLabel;
        _micButton.SetResourceReference(FrameworkElement.StyleProperty,
            stopping ? "Garvora.Style.DangerButton" : "Garvora.Style.PrimaryButton");
        _micButton.IsEnabled = ConsultantText.InputEnabled(_session.State);
        // A state change can also enable or disable Send, so the input is re-rendered here.
        RenderInput();
    }

    private void RenderInput() =>
        _send.IsEnabled = !string.IsNullOrWhiteSpace(_input.Text) && ConsultantText.InputEnabled(_session.State);

    private void RenderTurns()
    {
        var turns = _session.Turns;
        _newChat.Visibility = turns.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Every change rebuilds all turn views from scratch and then scrolls to the newest one.
        _turns.Children.Clear();
        foreach (var turn in turns) _turns.Children.Add(TurnView(turn));
        _feed.ScrollToEnd();
    }

    private static UIElement TurnView(ConsultTurn turn)
    {
        var column = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

        if (!string.IsNullOrWhiteSpace(turn.Question))
        {
            // Quoting the question back is what lets the user see exactly what was heard —
            // the clearest defence against a misheard voice turn being mistaken for the answer.
            var question = Ux.Text(
                $"{TalkStrings.You}: {turn.Question}", "Garvora.Text.Body", bold: true, wrap: true);
            question.Margin = new Thickness(0, 0, 0, 4);
            column.Children.Add(question);
        }

        var answer = new StackPanel();
        // Only an explicit false shows the not-found caption above the answer.
        if (turn.Found == false)
        {
            answer.Children.Add(Ux.Caption(TalkStrings.NotFound).Also(c =>
                c.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush")));
        }

        // The same plain text is shown in the card and set as the card group's accessible name.
        var spoken = ConsultantText.PlainText(turn.Full);
        var text = Ux.Text(spoken, "Garvora.Text.Body", wrap: true);
        text.TextTrimming = TextTrimming.None;
        answer.Children.Add(text);

        var sources = ConsultantText.SourceNames(turn);
        // The sources line appears only when at least one source name exists, joined with middle
        // dots.
        if (sources.Count > 0)
        {
            var sourceLine = Ux.Caption($"{TalkStrings.Sources}: {string.Join(" · ", sources)}");
            sourceLine.Margin = new Thickness(0, 6, 0, 0);
            answer.Children.Add(sourceLine);
        }

        var card = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Child = answer };
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        column.Children.Add(Ux.Group("consultant-answer", card, spoken));
        return column;
    }

    /// <summary>
    /// Maps each localized string onto the TalkTexts field that ConsultantText reads.
    /// </summary>
    private static TalkTexts Texts() => new()
    {
        AllKnowledge = TalkStrings.AllKnowledge,
        TapToAsk = TalkStrings.TapToAsk,
        Listening = TalkStrings.Listening,
        Thinking = TalkStrings.Thinking,
        Speaking = TalkStrings.Speaking,
        FollowUp = TalkStrings.FollowUp,
        MicPermission = TalkStrings.MicPermission,
        UnlockToAsk = TalkStrings.UnlockToAsk,
        ErrBudget = TalkStrings.ErrBudget,
        ErrSubscription = TalkStrings.ErrSubscription,
        ErrBusy = TalkStrings.ErrBusy,
        ErrServer = TalkStrings.ErrServer,
        ErrOffline = TalkStrings.ErrOffline,
        ErrTimeout = TalkStrings.ErrTimeout,
        ErrLangUnsupported = TalkStrings.ErrLangUnsupported,
        ErrNoSpeech = TalkStrings.ErrNoSpeech,
        ErrStt = TalkStrings.ErrStt,
        ErrClient = TalkStrings.ErrClient,
        ErrSignedOut = TalkStrings.ErrSignedOut,
    };
}

/// <summary>Tiny chaining helper for object-initializer-free call sites.</summary>
internal static class ConsultantUiExtensions
{
    /// <summary>
    /// Runs the action on x and returns that same x, so a control can be styled inside an
    /// expression such as a Children.Add argument.
    /// </summary>
    public static T Also<T>(this T x, Action<T> a)
    {
        a(x);
        return x;
    }
}
