/*
 * Hosts the admin app in one window that swaps its Content between screens. On load it restores
 * the stored sign-in, then shows sign-in or builds a BusinessSession in the background, checks
 * that a company exists, and shows the screen for the saved mode. Links, command-line activations
 * and notification events are stored in pending fields. Each OpenPending method acts only once a
 * session exists, sign-in is closed and a mode is chosen, and ShowCurrentAsync calls all of them
 * after every display. Navigate replaces the screen and clears history, while Push and Pop keep a
 * stack of earlier contents and route names that is reported to voice handling.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.Auth;
using Garvora.Auth.Account;
using BrareTec.Common;
using BrareTec.NotifyUi;
using BrareTec.Ui;
using BrareTec.VoiceUi;
using BrareTec.Screens;
using BrareTec.Screens.Chat;
using BrareTec.Screens.Enrollments;
using BrareTec.Screens.Leads;
using BrareTec.Screens.Mail;
using BrareTec.Screens.Reservations;
using BrareTec.Screens.Salon;
using BrareTec.Screens.Shop;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Notify;
using BrareTec.Account;
using BrareTec.Enrollments;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;
using Garvora.Mail.UI.Host;
using Garvora.Mail.UI.Core;
using Garvora.Platform;
using Garvora.UI;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using UiStrings = Garvora.UI.Strings.UiStrings;
using Garvora.UI.Preferences;
using Garvora.UI.Strings;
using Ux = BrareTec.Ui.Ux;
using Garvora.Auth.UI;
using Garvora.Auth.UI.Account;
using Completed = Garvora.Auth.Account.BootstrapReply.Completed;

namespace BrareTec;

/// <summary>Главное окно: начало — вход, контейнер-экран.</summary>
public sealed class BusinessWindow : Window
{
    private readonly AuthServices _auth;
    private readonly AppDataLayout _layout;
    private readonly UiPreferencesStore _uiPrefs;
    private readonly ErrorTelemetry _telemetry;
    private readonly ICoreLog _log;
    private readonly BusinessOptions _options;
    private readonly BusinessPrefs _prefs;
    /// <summary>
    /// Holds each Content that Push replaced. After Navigate, Push and Pop, _routes always has
    /// exactly one more entry than this stack, because the root route is never removed.
    /// </summary>
    private readonly Stack<object> _stack = new();
    private readonly List<string> _routes = new();
    /// <summary>
    /// Set exactly while a sign-in screen is shown, either as the root or as the re-sign-in
    /// overlay. HandleUrlAsync gives every URL to it first, and the OpenPending methods wait while
    /// it is set.
    /// </summary>
    private SignInHost? _signIn;
    /// <summary>
    /// Created by ShowCurrentAsync once signed in and cleared by EndSessionAsync. Notification
    /// handlers and pending openers do nothing while it is null.
    /// </summary>
    private BusinessSession? _session;
    /// <summary>
    /// Taken from options and used only by the first restaurant home screen, then cleared.
    /// </summary>
    private string? _pendingTab;
    /// <summary>
    /// The pending targets below are set by notification events or links. The matching OpenPending
    /// method clears each one when it can act, and sign-out also clears them.
    /// </summary>
    private MailPushTarget? _pendingMail;
    // гостевой чат открылся пушем, когда менеджера ещё не было (вход) —
    // догоняется после входа
    private bool _pendingGuest;
    private string? _pendingGuestConversation;
    private string? _pendingLead;
    private EnrollmentTarget? _pendingEnrollment;
    private readonly BusinessNotifications _notifications;
    private readonly AccountLifecycle _lifecycle;
    private readonly AccountDeletionFlow _deletion;
    private readonly string _signupChannel;
    /// <summary>Только что созданная компания из входа — вместо проверки.</summary>
    private Completed? _pendingSignup;
    /// <summary>Компанию проверяли в этом запуске (или только что создали).</summary>
    private bool _companyChecked;
    /// <summary>
    /// Lets overlapping ShowCurrentAsync calls await one running check. It is dropped after its
    /// result is read and on sign-out.
    /// </summary>
    private Task<bool>? _companyCheck;
    /// <summary>Сборка сессии после входа — заказы до неё не должны начаться.</summary>
    private Task? _sessionStart;
    /// <summary>Бесплатный план управления: код, лимиты и оплата — раз на запуск.</summary>
    private (string Domain, FreePlanInfo Info)? _freePlan;
    /// <summary>Отвергнутый вход — открытый внутри экрана.</summary>
    private bool _reauth;

        /// <summary>
        /// Only wires notification events, window events and preferences here. Restoring sign-in
        /// and showing the first screen wait for the Loaded event, through StartAsync.
        /// </summary>
        public BusinessWindow(AuthServices auth, AppDataLayout layout,
		UiPreferencesStore uiPrefs, ErrorTelemetry telemetry, ICoreLog log, BusinessOptions options)
    {
        _auth = auth; _layout = layout; _uiPrefs = uiPrefs; _telemetry = telemetry; _log = log; _options = options;
        _pendingTab = options.Tab;
        _prefs = new BusinessPrefs(Path.Combine(layout.Root, "business-prefs.json"));
        // A mode given in options overwrites the stored one before anything reads it.
        if (options.ModeOverride is { } mode) _prefs.Mode = mode;
        _lifecycle = GarvoraAuthApp.Lifecycle(auth, "Business",
            SignOutQuietAsync);
        _deletion = _lifecycle.CreateDeletion("business");
        // The channel label depends on how the package was installed. It is passed to every
        // sign-in and owner-signup flow.
        _signupChannel = InstallChannels.Classify(WindowsAppPaths.Package().FamilyName)
            == InstallChannel.WindowsStore ? "windows_store" : "windows_direct";
        _notifications = new BusinessNotifications(auth, layout, Program.Version, log);
        _notifications.Opened += link =>
        {
            // Links from notifications are ignored while signed out; otherwise they follow the
            // same routing as an activation URL.
            if (link is not null && _session is not null) _ = HandleUrlAsync(link);
        };
        // адресу голой ссылки — в браузере (голосовое ведёт по ссылке, если не наш URL)
        _notifications.AdminPathOpened += path =>
        {
            // Builds a web URL from the brand's admin base, the locale and the path, and opens it
            // outside the app. It drops the event without a session, or when WebUrl returns null.
            if (_session is null) return;
            var url = LineAlertPush.WebUrl(_session.Brand.AdminWebBase, _session.Locale, path);
            if (url is not null) External.Open(url);
        };
        _notifications.MailFor = s => BusinessMail.For(this, s);
        // Each open event stores its target first and then tries to open it. If the window is not
        // ready, the target waits for the next ShowCurrentAsync.
        _notifications.MailOpened += target =>
        {
            _pendingMail = target;
            OpenPendingMail();
        };
        _notifications.GuestConversationOpened += conversation =>
        {
            // The separate flag records that the inbox should open even when the conversation id
            // is null.
            _pendingGuest = true;
            _pendingGuestConversation = conversation;
            OpenPendingGuest();
        };
        _notifications.LeadOpened += path =>
        {
            _pendingLead = path;
            OpenPendingLead();
        };
        _notifications.EnrollmentOpened += target =>
        {
            _pendingEnrollment = target;
            OpenPendingEnrollment();
        };
        Title = "Garvora Admin"; Width = 1360; Height = 860; MinWidth = 760; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Queued onto the dispatcher so OnSessionDormant runs on the UI thread, where it changes
        // Content.
        _auth.Sessions.SessionDormant += () => Dispatcher.BeginInvoke(OnSessionDormant);
        Loaded += async (_, _) => await StartAsync();
        // Notifications are disposed before the session ends, so no event reaches a session that
        // is being torn down.
        Closed += async (_, _) =>
        {
            _notifications.Dispose();
            await EndSessionAsync();
        };
        // активное приложение — не нуждается в пуше: вход — в истории, свет не включать
        Activated += (_, _) => _session?.Monitor.SetForeground(true);
        // девелоп-вывод временно прячут — клик по иконке не должен считаться открытием
        Deactivated += (_, _) => _session?.Monitor.SetForeground(WindowState != WindowState.Minimized);
    }

    /// <summary>Сохранённый ряд на случай холодного пробуждения.</summary>
    public string? PendingCallback { get; set; }

    public UiPreferencesStore UiPreferences => _uiPrefs;

    public BusinessPrefs Prefs => _prefs;

    public ErrorTelemetry Telemetry => _telemetry;

    /// <summary>
    /// Order matters: an optional forced sign-out, then restoring the stored session, then the
    /// first screen. A saved callback and a notification activation therefore land on a window that
    /// already holds either its session or its sign-in screen. Deletion resumes last.
    /// </summary>
    private async Task StartAsync()
    {
        if (_options.SignOutFirst) await _auth.Gateway.SignOutAsync();
        await _auth.Sessions.RestoreAsync();
        await ShowCurrentAsync();
        // активация в окне загрузки (холодное пробуждение) потерялась — ряд сохранён
        if (PendingCallback is { } pending) await HandleUrlAsync(pending);
        // Passes the process arguments, so a launch from a notification is handled like a later
        // activation.
        _notifications.Activate(Environment.GetCommandLineArgs());
        await ResumeDeletionAsync();
    }

    /// <summary>Другое приложение прислало ряд: на передний план. Вход непобедим:
    /// открытый входной экран забирает callback сначала.</summary>
    public async void OnActivated(string[] args)
    {
        // Restores and focuses the window. If the notifications component claims the arguments,
        // nothing more happens. Otherwise the first argument that starts with the app's scheme,
        // compared case-insensitively, is routed as a URL.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (_notifications.Activate(args)) return;
        var url = args.FirstOrDefault(a =>
            a.StartsWith($"{Program.Social.Scheme}://", StringComparison.OrdinalIgnoreCase));
        if (url is not null) await HandleUrlAsync(url);
    }

    private async Task HandleUrlAsync(string url)
    {
        // While any sign-in screen is open, every URL is treated as a social sign-in callback and
        // is never routed.
        if (_signIn is not null)
        {
            await _signIn.Flow.CompleteSocialAsync(url);
            return;
        }
        var target = BusinessDeepLink.Parse(url);
        // Unparsable links are dropped, and so are links that arrive without a session.
        if (target is null || _session is null) return;
        // Cases are tried in order. An order link opens in place only when the content is the home
        // screen. An in-app reservation goes to the shared deep-link holder. A web reservation in
        // shop mode first tries the reservations hub and falls to the browser only when Open
        // returns false. Any other web route opens the admin base plus the path, with the base's
        // trailing slash trimmed. An in-app order link while another screen is shown matches no
        // case and is dropped.
        switch (BusinessDeepLink.RouteTo(target, _prefs.Mode, _session.Locale))
        {
            case BusinessDeepLink.Route.InApp { Target: { Kind: BusinessDeepLink.Kind.Order } t } when
                Content is HomeScreen home: home.OpenOrderById(t.Id); break;
            // запись открывается только при выбранной компании (операция — в отсеке выбранной);
            // без выбранной — «нет» — в браузере
            case BusinessDeepLink.Route.InApp { Target: { Kind: BusinessDeepLink.Kind.Reservation } t }:
                PushDeepLink.Shared.SetReservation(t.Id); break;
            case BusinessDeepLink.Route.Web web when target.Kind == BusinessDeepLink.Kind.Reservation &&
                _prefs.Mode == AdminMode.Restaurant &&
                ReservationsHub.Open(this, _session, target.Id, _notifications.TakeReservationLocation(target.Id)):
                break;
            case BusinessDeepLink.Route.Web web:
                External.Open(_session.Brand.AdminWebBase.TrimEnd('/') + web.Path);
                break;
        }
    }

    /// <summary>
    /// Can be called again at any time; it rebuilds the root screen from the current sign-in,
    /// session, company and mode state.
    /// </summary>
    public async Task ShowCurrentAsync()
    {
        if (!await _auth.Sessions.IsSignedInAsync())
        {
            // Signing out resets every company flag, so the next sign-in checks the company again.
            await EndSessionAsync();
            _companyChecked = false;
            _companyCheck = null;
            CompanyMissing = false;
            _signIn = new SignInHost(_auth, _lifecycle, _signupChannel, OnSignedInAsync);
            Navigate(_signIn, "sign-in");
            return;
        }
        _signIn = null;
        // One session per sign-in. Its startup runs in the background, and the stored task lets
        // later calls wait for it.
        if (_session is null)
        {
            _session = new BusinessSession(_auth, _layout, _prefs, _log);
            _sessionStart = StartSessionAsync(_session);
        }
        // первый последующий показ — при вошедшем — сборку стартуем сами
        if (_sessionStart is { } starting) await starting;
        // Sign-out can end the session while its start is awaited.
        if (_session is null) return;
        // компанию проверять: только что созданную — вместо проверки
        if (_pendingSignup is { } signed)
        {
            // A company just created during sign-in replaces the check and counts as checked.
            _pendingSignup = null;
            _companyChecked = true;
            await ApplySignupAsync(signed);
        }
        else if (!_companyChecked)
        {
            // The ??= makes a concurrent call await the same check instead of starting a second
            // one.
            var needSetup = await (_companyCheck ??= CompanyStepAsync());
            _companyChecked = true;
            _companyCheck = null;
            // True means a setup screen is now the root. No mode screen is shown, and pending
            // targets stay queued.
            if (needSetup) return; // открыт шаг настройки компании
        }
        // Restaurant gets the home screen with the one-time tab, and Salon gets its own screen. With
        // no mode, the picker stores the choice and re-enters this method. Any other mode gets the
        // shop screen.
        switch (_prefs.Mode)
        {
            case AdminMode.Restaurant:
                var shopHome = new HomeScreen(this, _session);
                if (_pendingTab is { } tab) shopHome.InitialTab = tab;
                _pendingTab = null;
                Navigate(shopHome, "home");
                break;
            case AdminMode.Salon:
                Navigate(new SalonScreen(this, _session), "salon");
                break;
            case null:
                Navigate(new ModePickerScreen(_session.SuggestedMode(),
                    m => { _prefs.Mode = m; _ = ShowCurrentAsync(); }), "mode-picker");
                break;
            default:
                Navigate(new ShopScreen(this, _session), "shop");
                break;
        }
        // Runs after the root screen is set, because Navigate clears the stack and anything pushed
        // earlier would be lost.
        OpenPendingMail();
        OpenPendingGuest();
        OpenPendingLead();
        OpenPendingEnrollment();
    }

    /// <summary>Компания не вышла из шагов сама — «Продолжить настройку» в «Аккаунте».</summary>
    public bool CompanyMissing { get; private set; }

    public AccountLifecycle Lifecycle => _lifecycle;
    public AccountDeletionFlow Deletion => _deletion;

    /// <summary>Новая компания: вход → шаги → показ как после обычного входа.</summary>
    private async Task OnSignedInAsync(Completed company)
    {
        // Stored first so that ShowCurrentAsync applies it instead of running the company check.
        _pendingSignup = company;
        await ShowCurrentAsync();  // компания сразу, без ложного «добавьте компанию»
        await ResumeDeletionAsync();
    }

    /// <summary>Шаги начальной настройки компании (заведение входа же —
    /// по режиму): язык → активация → адрес. Оба входа продолжают с того же шага.</summary>
    private OwnerSignupFlow NewSignup()
    {
        var signup = _lifecycle.CreateOwnerSignup("business", _signupChannel);
        signup.AppVersion = Program.Version;
        signup.Language = GarvoraLanguage.Current;
        return signup;
    }

    /// <summary>true — повторный шаг (ввод/выбор) открыт; false — компания есть, вход дальше.
    /// Приложение активно — обычная быстрая проверка. Свежий вход — её не торопят:
    /// событие «вход принят» приходит с сервера раньше, чем читается компания,
    /// а ложный «добавьте компанию» тут хуже любого ожидания. «Это не вы» => Heartbeat 403
    /// завершает процесс, поэтому ждать вечно не страшно.</summary>
    private async Task<bool> CompanyStepAsync()
    {
        // Returns false, meaning carry on to the mode screen, in every case except one: a setup
        // step is actually shown. Cancellation also returns false.
        if (_session is not { } s) return false;
        try
        {
            // The gate is computed from session data alone: owner flag, loading flag, load error
            // and location count.
            var gate = Gate(s);
            // Места ещё грузятся — до CompanyCheckTimeout ждём их, а не шлём
            // заведомо лишний запрос и не показываем при ему подобном сбое (офлайн).
            if (gate == CompanyGate.Loading)
            {
                _log.Info("signup", "проверка компании: точки ещё грузятся — жду");
                // Waits for locations, bounded by the check's wait time, instead of calling the
                // server while they are still loading.
                await WaitLocationsAsync(s, CompanyCheck.LocationsWait);
                gate = Gate(s);
            }
            // Still loading after the wait: the owner is told to continue setup from the account
            // screen instead of being blocked.
            if (gate == CompanyGate.Loading)
            {
                _log.Warn("signup", $"проверка компании: точки не загрузились за {CompanyCheck.LocationsWait.TotalSeconds:0} с" +
                    " — «Продолжить настройку» в «Аккаунте»");
                CompanyMissing = true;
                return false;
            }
            // Proven means the session already shows a company, so no server call is made.
            if (gate == CompanyGate.Proven) return false;
            var flow = NewSignup();
            // Retrying is left to CompanyCheck; the session lifetime cancels it when the session
            // ends.
            var result = await CompanyCheck.RunAsync(flow.CheckAfterSignInAsync, life: s.Life);
            if (result.Kind == CompanyCheckKind.Unknown)
            {
                _log.Warn("signup", $"проверка компании после входа не удалась за {result.Attempts} попыт. ({result.Reason})" +
                    " — «Продолжить настройку» в «Аккаунте»");
                CompanyMissing = true;
                return false;
            }
            _log.Info("signup", $"проверка компании: {result.Reason} (попыток {result.Attempts})" +
                (gate == CompanyGate.LocationsUnavailable ? ", точки не прочитались" : ""));
            // A finished flow is applied like a fresh signup.
            if (flow.Result is { } company)
            {
                await ApplySignupAsync(company);
                return false;
            }
            // Pause covers only the activation, verification and billing steps. With step
            // NoCompany, pause is false, so CompanyMissing becomes true and the method returns
            // false. With Billing and an unavailable gate, CompanyMissing is true and no screen is
            // shown. With Billing and any other gate, setup is shown and the method returns true.
            var pause = flow.Step is OwnerSignupStep.Activation or OwnerSignupStep.Verification or OwnerSignupStep.Billing;
            CompanyMissing = flow.Step == OwnerSignupStep.NoCompany ||
                gate == CompanyGate.LocationsUnavailable && pause;
            if (!pause || gate == CompanyGate.LocationsUnavailable) return false;
            ShowCompanySetup(flow, false);
            return true;
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>Владелец и компания есть в снимке сессии — сборка дочитала места
    /// компании или они были в кэше; «только владелец» вход сам добивает смотр до точек.</summary>
    private static CompanyGate Gate(BusinessSession s) => CompanyCheck.Gate(
        s.IsAccountOwner, s.LocationsLoading, s.LocationsError is not null, s.Locations.Count);

    /// <summary>
    /// Subscribes before reading the flag, so a load that finishes in between is not missed.
    /// Whichever comes first ends the wait: loading ends or the timeout passes. A timeout does not
    /// throw, and the caller re-reads the gate. Only a cancelled session lifetime throws.
    /// </summary>
    private static async Task WaitLocationsAsync(BusinessSession s, TimeSpan timeout)
    {
        // Asynchronous continuations keep the awaiting code from running inside the
        // LocationsChanged handler.
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnLoaded() { if (!s.LocationsLoading) loaded.TrySetResult(); }
        s.LocationsChanged += OnLoaded;
        try
        {
            // Already loaded, so no event will come.
            if (!s.LocationsLoading) return;   // кэш уже был, событая не будет
            await Task.WhenAny(loaded.Task, Task.Delay(timeout, s.Life));
            s.Life.ThrowIfCancellationRequested();
        }
        finally { s.LocationsChanged -= OnLoaded; }
    }

    /// <summary>Сборка сессии — фоном; после неё к сессии подключаются уведомления.</summary>
    private async Task StartSessionAsync(BusinessSession session)
    {
        // Cancellation returns without attaching notifications. Other failures are logged and
        // reported, and notifications are still attached.
        try { await session.StartAsync(); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { _log.Error("session", "старт сессии", ex); _telemetry.Capture(ex, "business.session-start", true); }
        _notifications.Attach(session);
    }

    /// <summary>Из «Аккаунта»: дошагать, если проверка компании сбоила.</summary>
    public void OpenCompanySetup()
    {
        // Pushed over the current screen, so closing it pops back to where the owner was.
        ShowCompanySetup(NewSignup(), true);
    }

    private void ShowCompanySetup(OwnerSignupFlow flow, bool push)
    {
        // Finishing hands the company on. Closing pops a pushed screen, or rebuilds the root when
        // the setup screen is the root.
        var screen = new CompanySetupScreen(flow,
            company => _ = FinishCompanySetupAsync(company),
            () => { if (push) Pop(); else _ = ShowCurrentAsync(); });
        if (push) Push(screen, "owner-signup"); else Navigate(screen, "owner-signup");
    }

    /// <summary>Шаги дошли до конца — показ как после входа; null — шаг закрыт крестом.</summary>
    private async Task FinishCompanySetupAsync(Completed? company)
    {
        // A null company means the step was closed; the root is still rebuilt.
        if (company is not null) await ApplySignupAsync(company);
        await ShowCurrentAsync();
    }

    /// <summary>Компания нужна: начальный режим с типа (анонс 5.6, стало 24.07;
    /// у уже выбранного владелец режим не трогают), сессия собрана к ней.</summary>
    private async Task ApplySignupAsync(Completed company)
    {
        CompanyMissing = false;
        // Only an unset mode takes the one derived from the new company; a mode the owner already
        // chose is kept.
        _prefs.Mode ??= AccountSetup.ModeAfterSignup(company); // выбор владельца дороже
        if (_session is { } s) await s.ApplySignupResultAsync(company);
    }

    /// <summary>План с сервера: коды, лимиты и оплата — одним чтением
    /// на запуск. Нет сети/сервера — null (извещения без числа и ссылки).</summary>
    public async Task<FreePlanInfo?> FreePlanAsync()
    {
        // The cache is keyed by brand domain, so a brand change reloads it. Null results and
        // failures are not cached, so the next call tries again.
        var brand = _auth.Sessions.Brand;
        if (_freePlan is { } cached && cached.Domain == brand.Domain)
            return cached.Info;
        try
        {
            var options = await NewSignup().LoadOptionsAsync(brand);
            if (options is null) return null;
            _freePlan = (brand.Domain, options.FreePlan);
            return options.FreePlan;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("signup", "лимиты бесплатного тарифа", ex);
            return null;
        }
    }

    /// <summary>
    /// Gives the account screen the deletion flow, a lookup of the current deletion kind, the
    /// export link in the current language, and quiet sign-out.
    /// </summary>
    public AccountDeletionSection CreateDeletionSection() =>
        new(_deletion,
            async ct => (await _lifecycle.DeletionSessionAsync(ct))?.Kind,
            () => _lifecycle.ExportUrl(GarvoraLanguage.Current),
            SignOutQuietAsync);

    private async Task ResumeDeletionAsync()
    {
        try
        {
            // A stored intent starts deletion and shows its window. Otherwise a deletion already
            // in progress is restored and shown. Failures are only logged.
            if (await _deletion.TakeIntentAsync())
            {
                await _deletion.BeginAsync();
                ShowDeletionWindow();
            }
            else if (await _deletion.RestoreAsync())
            {
                ShowDeletionWindow();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("deletion", "восстановление удаления аккаунта", ex);
        }
    }

    private void ShowDeletionWindow() =>
        AccountDeletionWindow.Show(this, _deletion, () => _lifecycle.ExportUrl(GarvoraLanguage.Current),
            SignOutQuietAsync);

    private void OpenPendingEnrollment()
    {
        // Leaves the target pending until a session exists, sign-in is closed and a mode is
        // chosen.
        if (_pendingEnrollment is not { } target || _session is not { } s ||
            _signIn is not null || _prefs.Mode is not { } mode) return;
        _pendingEnrollment = null;
        EnrollmentsHub.Open(this, s, target);
    }

    private void OpenPendingLead()
    {
        if (_pendingLead is not { } path || _session is not { } s || _signIn is not null ||
            _prefs.Mode is not { } mode) return;
        _pendingLead = null;
        // Opens the lead in the app when the leads hub accepts the path; otherwise falls back to
        // the web admin URL, if one can be built.
        if (LeadsHub.OpenLink(this, s, path)) return;
        var url = LineAlertPush.WebUrl(s.Brand.AdminWebBase, s.Locale, path);
        if (url is not null) External.Open(url);
    }

    /// <summary>Гостевой чат — во вкладке домна «ЧАТЫ» отсека компании — внутри коробки
    /// режима, как переписка 3.3: в окне другого отсека чатов — push. Смена
    /// компании по открытию — в той же функции.</summary>
    private void OpenPendingGuest()
    {
        if (!_pendingGuest || _session is not { } s || _signIn is not null || _prefs.Mode is not { } mode)
            return;
        var conversation = _pendingGuestConversation;
        // Cleared before opening, so a later ShowCurrentAsync does not open the same chat again.
        _pendingGuest = false;
        _pendingGuestConversation = null;
        var hub = GuestInboxHub.For(this, s);
        // Push wraps bare screens in a ScreenScaffold, so both shapes are checked. This keeps a
        // second inbox off the stack when one is already showing.
        if (Content is not ScreenScaffold { Content: GuestInboxScreen } &&
            Content is not GuestInboxScreen)
            Push(new GuestInboxScreen(this, s, hub), "guest-chat");
        hub.OpenConversation(conversation);
    }

    private void OpenPendingMail()
    {
        if (_pendingMail is not { } target || _session is not { } s || _signIn is not null || _prefs.Mode is not { } mode) return;
        _pendingMail = null;
        BusinessMail.Open(this, s, target); // отсек из входа/ссылки: смена домна — в почте
    }

    /// <summary>Другая коробка: home у shop сейчас, salon — когда стоит (3.3).</summary>
    public async Task SwitchModeAsync()
    {
        // Clearing the mode makes ShowCurrentAsync show the mode picker.
        _prefs.Mode = null;
        await ShowCurrentAsync();
    }

    /// <summary>Клиент не принимает уведомления — «Системе» включить;
    /// сбой запроса прав — нет, молчание.</summary>
    public bool SystemNotificationsOff => _notifications.SystemNotificationsOff;

    public Task SignOutAsync() => SignOutAsync(confirmMail: true);

    /// <summary>Удаление аккаунта — наружу; это приложение, нестандартный вход — несколько кнопок выхода.</summary>
    public Task SignOutQuietAsync() => SignOutAsync(confirmMail: false);

    private async Task SignOutAsync(bool confirmMail)
    {
        // Declining the mail confirmation cancels the whole sign-out.
        if (confirmMail && _session is not null &&
            !await MailSignOut.ConfirmAsync(this, BusinessMail.Existing(_session), BusinessStrings.SignOut))
            return;
        BusinessMail.SignOut(_session);
        _pendingMail = null;
        _pendingGuest = false;
        _pendingGuestConversation = null;
        _pendingLead = null;
        _pendingEnrollment = null;
        // Pending targets are cleared and the session is ended before the gateway sign-out. The
        // sign-in screen is shown last.
        await EndSessionAsync();
        await _notifications.SignOutAsync(() => _auth.Gateway.SignOutAsync());
        await ShowCurrentAsync();
    }

    /// <summary>Вход отвергнут посреди работы: вход поверх экрана — позиция
    /// и то, что таблица показывала, живы; вошёл тот же аккаунт — корень перезагружается
    /// (новый токен, устройство на месте), другой — сборка заново; не вошёл — назад.</summary>
    private void OnSessionDormant()
    {
        // Ignored if an overlay is already up, a sign-in screen is shown, or there is no session.
        if (_reauth || _signIn is not null || _session is null) return;
        _reauth = true;
        // Captured to tell, after sign-in, whether the same person came back.
        var person = _auth.Sessions.CachePersonKey;
        var signIn = new SignInHost(_auth, async () =>
        {
            _reauth = false;
            _signIn = null;
            // The same person removes the overlay and refreshes account and locations on the
            // existing session. Anyone else gets a new session from scratch.
            if (_auth.Sessions.CachePersonKey == person && _session is { } s)
            {
                Pop();
                s.RefreshAccountAsync();
                s.RefreshLocationsAsync();
            }
            else
            {
                await EndSessionAsync();
                // Another person: their company is checked again, as after a sign-out.
                _companyChecked = false;
                _companyCheck = null;
                CompanyMissing = false;
                await ShowCurrentAsync();
            }
        });
        _signIn = signIn;
        var back = Ux.Button($"← {UiStrings.Back}", null,
            () => { _reauth = false; _signIn = null; Pop(); }, ButtonKind.Normal, true);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        // вход для заново введённого — наружу сказать, что экран и весь ввод на месте
        var note = Ux.Text(RecoveryStrings.Session, "Garvora.Text.Body", wrap: true);
        note.Margin = new Thickness(0, 8, 0, 0);
        var bar = new StackPanel { Margin = new Thickness(12, 8, 12, 4), Children = { back, note } };
        var host = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        host.Children.Add(bar);
        host.Children.Add(signIn);
        _log.Info("session", "вход отвергнут посреди работы — вход поверх экрана");
        // Pushed rather than navigated, so the screen underneath and its input survive.
        Push(host, "sign-in-reauth");
    }

    public void Navigate(UIElement screen, string route)
    {
        // Navigating away makes a pending re-sign-in overlay obsolete.
        _reauth = false; // путь вошёл иначе — отвергнутый вход по кэшу не нужен
        _stack.Clear();
        _routes.Clear();
        _routes.Add(route);
        Content = screen;
        NotifyVoiceRoutes();
        _telemetry.AddBreadcrumb("navigation", route);
        _log.Info("nav", route);
    }

    public void Push(UIElement screen, string route)
    {
        // Non-scaffold screens are wrapped in a headerless ScreenScaffold.
        _stack.Push(Content);
        _routes.Add(route);
        Content = screen is ScreenScaffold ? screen : new ScreenScaffold
        {
            ShowHeader = false,
            Content = screen,
        };
        FocusInto(Content as UIElement);
        NotifyVoiceRoutes();
        _telemetry.AddBreadcrumb("navigation", route);
    }

    public void Pop()
    {
        // Does nothing on an empty stack, and the root route is never removed.
        if (_stack.Count <= 0) return;
        if (_routes.Count > 1) _routes.RemoveAt(_routes.Count - 1);
        Content = _stack.Pop();
        FocusInto(Content as UIElement);
        NotifyVoiceRoutes();
    }

    // Стек маршрутов — местоимению «назад». Канал внутри (одно место переходов
    // 9.06); здесь единственный способ навигации, отдавать канал самой распаковке — лишнее.
    private void NotifyVoiceRoutes()
    {
        // The voice handling of the current session gets the full route list after every change;
        // without a session it is skipped.
        if (_session is { } session) BusinessVoice.For(session).OnRouteStack(_routes);
    }

    /// <summary>Экран без фокуса — RDP подключается и до сети, команда не доходит;
    /// навигация вперёд/назад и смена домна — подтверждённое действие, фокус с него.</summary>
    private void FocusInto(UIElement? root)
    {
        // Deferred to Loaded priority so the new content is in the tree. Nothing happens if
        // Content changed meanwhile, the root is hidden, or focus is already inside it.
        if (root is null) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (Content != root || !root.IsVisible) return;
            if (Keyboard.FocusedElement is DependencyObject focused && IsInside(root, focused)) return;
            root.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }, DispatcherPriority.Loaded);
    }

    private static bool IsInside(DependencyObject root, DependencyObject node)
    {
        // Walks up through visual parents for visual nodes and through logical parents otherwise,
        // so content elements are also followed.
        for (var current = node; current is not null;
             current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
            if (ReferenceEquals(current, root)) return true;
        return false;
    }

    private async Task EndSessionAsync()
    {
        if (_session is not { } session) return;
        // Fields are cleared before disposal, so a call made meanwhile sees no session. Dispose
        // failures are only logged.
        _session = null;
        _sessionStart = null;
        try { await session.DisposeAsync(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _log.Warn("session", "остановка сессии", ex); }
    }
}
