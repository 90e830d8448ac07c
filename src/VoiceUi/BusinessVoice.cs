/*
 * Hosts one voice session per business session and keeps a lock-guarded snapshot of where the
 * admin is. The voice context reads that snapshot at each utterance. Screens feed it through
 * OnTab, OnRouteStack and the token-based BeginModal, UpdateModalTab and EndModal calls.
 * CurrentPage, CurrentTab, Windows and OpenEntity build their answers from it on read. Attach or
 * AttachMode puts the mic view over some content, and its Loaded handler re-anchors the window and
 * home references, rebinds hotkeys and starts the first menu load. Spoken writes go through
 * Accepted, which toasts failures, successful structural edits reload the menu, and every touch of
 * a WPF object is marshalled through OnUi.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using Garvora.Core.Models;
using BrareTec.Data;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Screens;
using BrareTec.Screens.Mail;
using BrareTec.Screens.Salon;
using BrareTec.Screens.Chat;
using BrareTec.Screens.Tsd;
using BrareTec.Screens.Tasks;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using BrareTec.Voice;
using Garvora.Core.Support;
using Garvora.UI.Controls;
using Garvora.Voice;
using Garvora.Voice.Windows;
using Garvora.Voice.Windows.Ui;
using LocationInfo = BrareTec.Locations.LocationInfo;

namespace BrareTec.VoiceUi;

/// Admin panel Alisa host. The Admin Desktop contract for every listed noun lives in
/// <see cref="AdminVoiceContext"/> and the executor catalogue in <see cref="AdminVoiceHandler"/>.
///
/// The state each noun needs is READ from whatever the admin is already looking at:
/// the tab the home screen reports, the route stack and the open modals.
///
/// One <see cref="VoiceSession"/> per admin session - the mic UI and hotkeys attach
/// to it. Created once per app session; survives tab and restaurant switches.
public sealed class BusinessVoice : IAdminVoiceHost
{
    /// <summary>
    /// Keyed weakly on the session, so the host lives exactly as long as its BusinessSession object
    /// is reachable, and the table itself never keeps a session alive.
    /// </summary>
    private static readonly ConditionalWeakTable<BusinessSession, BusinessVoice> PerSession = new();
    /// <summary>
    /// One client for every voice session in the process; with no client-level timeout, a request
    /// ends only when it completes or its own cancellation fires.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private readonly BusinessSession _s;
    private BusinessWindow? _window;
    private HomeScreen? _home;
    private VoiceAssistantView? _view;
    private VoiceHotkeys? _hotkeys;
    /// <summary>
    /// Set as soon as a menu reload starts, so the Loaded events of later or re-attached views do
    /// not reload again.
    /// </summary>
    private bool _menuLoaded;
    // Page and tab of the top route (or of the editor an anchored view was attached for).
    private string? _routePage;
    private string? _routeTab;
    // The tab the admin is on, reported by HomeScreen itself. Used when no route page is set.
    private string _homeTabPage = "menu";
    // One entry per route on the stack, bottom to top; open modals are kept separately.
    private List<WindowContextEntry> _routeWindows = [];
    // Open modals in the order they were begun; each is removed again by its token.
    private readonly List<ModalEntry> _modals = [];
    /// <summary>
    /// Guards the route, tab and modal state: screens write it while the voice context and EndModal
    /// may read or write it from other threads.
    /// </summary>
    private readonly object _ctxLock = new();
    // Replaced wholesale on each menu refresh so the locale thread never reads a list being built.
    private IReadOnlyList<CategorySummary> _categories = [];
    // What the open modal is about, so Alisa can still answer on Back and voice-close
    // can report which entity it closed.
    private sealed record ModalEntry(string Token, string Key, string? Id, string? Tab, string? EntityKind);

    /// <summary>
    /// Private so that For is the only way to build one; the handler receives this host before the
    /// session is created, because the session takes the handler.
    /// </summary>
    private BusinessVoice(BusinessSession session)
    {
        _s = session;
        Handler = new AdminVoiceHandler(this);
        var harness = Environment.GetEnvironmentVariable("GARVORA_UI_HARNESS_INPUT");
        // Input forms are on unless the variable is exactly "0"; an unset variable reads as null
        // and so also enables them.
        var useHarnessInput = harness != "0";
        // The context wraps this host, so every state read the voice session makes goes through
        // the properties below.
        Session = Garvora.Voice.Windows.WindowsVoice.Create(new AdminVoiceContext(this), Handler,
            session.Auth.Sessions, Http, session.Log, ownsSessionLifetime: true, inputFormsEnabled: useHarnessInput);
        // Teardown on the UI thread: the hotkeys and the voice session belong to it.
        session.Life.Register(() =>
        {
            // When Application.Current is null the teardown lambda is never queued, so nothing is
            // disposed from here.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                _hotkeys?.Dispose();
                _hotkeys = null;
                Session.DisposeAsync();
            });
        });
    }

    /// The admin's single voice surface. Idempotent per session - a second call
    /// returns the running one.
    public static BusinessVoice For(BusinessSession session) =>
        PerSession.GetValue(session, s => new BusinessVoice(s));

    public VoiceSession Session { get; }
    public AdminVoiceHandler Handler { get; }

    /// After a voice executor succeeds while the admin is IN the editor for that row,
    /// the HOST reloads the editor's own path (dish editor → dish, location editor →
    /// location). The executor only writes - this pushes the fresh row back so the open
    /// dialog cannot sit on the value it loaded three seconds ago.
    public event Action<VoiceMutationReceipt>? EditorsRefreshRequested;

    /// <summary>
    /// Wraps the home content in a voice view and records it as current; both event handlers close
    /// over this particular view, so a later Attach or AttachMode supersedes it.
    /// </summary>
    public UIElement Attach(HomeScreen home, UIElement content)
    {
        _home = home;
        _window = home.Window;
        var view = _view = new VoiceAssistantView(Session, content);
        view.Loaded += (_, _) =>
        {
            // HomeScreen keeps the same business window identity across restaurant switches. Re-anchor on load so
            // Alisa reads the home stack and gestures for the current shell, not a disposed predecessor.
            _home = home;
            _window = home.Window;
            _view = view;
            // Every load rebinds the hotkeys to this view, also when an older view's unload comes
            // later and is skipped.
            _hotkeys?.Dispose();
            _hotkeys = null;
            var window = Window.GetWindow(view);
            // GetWindow is null while the view is not yet inside a window; no hotkeys are
            // bound on that load.
            if (window is not null)
                _hotkeys = new VoiceHotkeys(window, Session, () => VoiceKeyBindings.Defaults, () => view.MicVisible);

            // Only the first load of any attached view starts the menu reload.
            if (!_menuLoaded) RefreshMenu();
        };
        view.Unloaded += (_, _) =>
        {
            // The login shell can host a newer HomeScreen before the old shell finishes
            // unloading. Only the current view may cancel; otherwise a stale unload
            // cancels the newly attached admin's voice task.
            if (!ReferenceEquals(_view, view)) return;
            _hotkeys?.Dispose();
            _hotkeys = null;
            // The session is not disposed here, only on session teardown registered in the
            // constructor, so a re-attached view reuses it.
            Session.CancelAsync();
        };
        return view;
    }

    /// Editor sessions have no HomeScreen to overlay, so their voice wraps the editor's
    /// own content: one view, mic bottom-right, the given page as the current one.
    public UIElement AttachMode(BusinessWindow window, UIElement content, string page)
    {
        // Editor hosts set the route page directly and clear the route tab, so CurrentPage reports
        // this page; _home is left as it was, so home-based sections in OpenSection fail without
        // an earlier Attach.
        _window = window;
        lock (_ctxLock)
        {
            _routePage = page;
            _routeTab = null;
        }
        var view = _view = new VoiceAssistantView(Session, content);
        view.Loaded += (_, _) =>
        {
            _window = window;
            _view = view;
            if (_hotkeys is null)
            {
                var host = Window.GetWindow(view);
                if (host is not null)
                    _hotkeys = new VoiceHotkeys(host, Session, () => VoiceKeyBindings.Defaults, () => view.MicVisible);
            }
            if (!_menuLoaded) RefreshMenu();
        };
        view.Unloaded += (_, _) =>
        {
            if (!ReferenceEquals(_view, view)) return;
            _hotkeys?.Dispose();
            _hotkeys = null;
            Session.CancelAsync();
        };
        return view;
    }

    /// Where the admin is on the home screen: sets the home page and the mic placement.
    public void OnTab(string tabId)
    {
        // A tab id with no page mapping falls back to "menu".
        lock (_ctxLock) _homeTabPage = AdminVoicePages.ForTab(tabId) ?? "menu";
        if (_view is { } view)
        {
            // The phone tab never shows the mic, and only the menu tab docks it
            // (elsewhere it floats, so the page's own bottom-right corner stays free).
            view.MicVisible = tabId != "phone";
            view.MicDocked = tabId == "menu";
        }
    }

    /// Public session route stack, bottom → top. Each non-blank route becomes one
    /// context entry with the tab its route maps to; the top route sets page and tab.
    public void OnRouteStack(IReadOnlyList<string> routesBottomToTop)
    {
        lock (_ctxLock)
        {
            var next = new List<WindowContextEntry>();
            foreach (var route in routesBottomToTop)
            {
                // Blank routes are dropped from the entries but are not skipped when the top route
                // is picked below.
                if (string.IsNullOrWhiteSpace(route)) continue;
                next.Add(new() { Key = route, Tab = AdminVoicePages.ForRoute(route).Item2 });
            }

            // Only the ten topmost routes are kept: with 12 non-blank routes, the bottom two are
            // removed.
            if (next.Count > 10) next.RemoveRange(0, next.Count - 10);
            _routeWindows = next;
            // An empty stack passes null to ForRoute; if the resulting page is null, CurrentPage
            // falls back to the home tab page.
            var top = routesBottomToTop.Count > 0 ? routesBottomToTop[^1] : null;
            var (page, tab) = AdminVoicePages.ForRoute(top);
            _routePage = page;
            _routeTab = tab;
        }
    }

    /// Registers an open modal and returns the token that ends it.
    public string BeginModal(string key, string? id = null, string? tab = null, string? entityKind = null)
    {
        // A fresh GUID in 32-digit hex form, so two modals with the same key and id can still be
        // ended separately.
        var token = Guid.NewGuid().ToString("N");
        lock (_ctxLock) _modals.Add(new ModalEntry(token, key, id, tab, entityKind));
        return token;
    }

    /// "jump to opening hours" is a sub-tab inside the SAME window - the state block
    /// has to follow, or it keeps reporting the tab the window opened on.
    public void UpdateModalTab(string token, string? tab)
    {
        // An unknown or already ended token changes nothing.
        lock (_ctxLock)
            if (_modals.FindIndex(m => m.Token == token) is var i and >= 0)
                _modals[i] = _modals[i] with { Tab = tab };
    }

    /// Callable from any thread - a dialog is dismissed off its caller's Task
    /// continuation, and a removal lost the race there would leave the frame reported
    /// in context forever.
    public void EndModal(string token)
    {
        // Removing an unknown token does nothing, so ending the same modal twice has no effect.
        lock (_ctxLock) _modals.RemoveAll(m => m.Token == token);
    }

    /// <summary>
    /// Does nothing until a view has been attached.
    /// </summary>
    public void TapMic() => _view?.TapMic();

    // IAdminVoiceHost

    public string Locale => _s.Locale;
    /// <summary>
    /// A route page always wins over the home tab page.
    /// </summary>
    public string CurrentPage { get { lock (_ctxLock) return _routePage ?? _homeTabPage; } }
    /// <summary>
    /// The tab of the most recently begun modal that has a non-blank tab wins; with no such modal,
    /// the top route's tab is used, and that may be null.
    /// </summary>
    public string? CurrentTab { get { lock (_ctxLock) return _modals.Where(m => !string.IsNullOrWhiteSpace(m.Tab)).Select(m => m.Tab).LastOrDefault() ?? _routeTab; } }

    /// FRESH at the moment of the utterance (every access returns a new list), so
    /// Навигация's `when` sees the live stack.
    public IReadOnlyList<WindowContextEntry>? Windows
    {
        get
        {
            lock (_ctxLock)
            {
                // Route entries come first and modal entries follow in the order they were begun,
                // so modals are the innermost frames.
                var all = new List<WindowContextEntry>(_routeWindows.Count + _modals.Count);
                all.AddRange(_routeWindows);
                foreach (var m in _modals) all.Add(new WindowContextEntry { Key = m.Key, Id = m.Id, Tab = m.Tab });
                // Null rather than an empty list means no window context; with 10 routes and 2
                // modals, the two bottom routes are dropped and both modals stay.
                if (all.Count == 0) return null;
                // Keep the last 10 rows.
                return all.Count > 10 ? all.GetRange(all.Count - 10, 10) : all;
            }
        }
    }

    /// Innermost modal that names an entity.
    public VoiceOpenEntity? OpenEntity
    {
        get
        {
            lock (_ctxLock)
            {
                // Walks from the newest modal back, so a nested dialog's entity wins over its
                // parent's; modals lacking either a kind or an id are skipped.
                for (var i = _modals.Count - 1; i >= 0; i--)
                {
                    var m = _modals[i];
                    if (!string.IsNullOrWhiteSpace(m.EntityKind) && !string.IsNullOrWhiteSpace(m.Id))
                        return new VoiceOpenEntity { Kind = m.EntityKind, Id = m.Id };
                }
                return null;
            }
        }
    }
    public string? BrandAdminWebBase => _s.Brand.AdminWebBase;
    public bool InputFormsEnabled => Session.InputFormsEnabled;
    /// <summary>
    /// The list last accepted by ReloadMenuAsync, read without the lock; it is empty until a load
    /// delivers categories.
    /// </summary>
    public IReadOnlyList<CategorySummary> Categories => _categories;
    public IReadOnlyList<LocationInfo> Locations => _s.Locations;
    public LocationInfo? Selected => _s.Selected;
    /// <summary>
    /// Each menu write below hands the session's Life to the repository and reports only success; a
    /// failure is toasted by Accepted.
    /// </summary>
    public Task<bool> SetPriceAsync(string categoryId, string itemId, double price) =>
        Accepted(_s.Menu.SetPriceAsync(categoryId, itemId, price, _s.Life));

    public Task<bool> UpdateDishDeltaAsync(string categoryId, string itemId, JsonObject delta) =>
        Accepted(_s.Menu.UpdateDishDeltaAsync(categoryId, itemId, delta, _s.Life));

    public Task<bool> Set86Async(string categoryId, string itemId, bool stoplist, string? until) =>
        Accepted(_s.Menu.Set86Async(categoryId, itemId, stoplist, until, _s.Life));

    public Task<bool> SetStatusAsync(string categoryId, string itemId, string status) =>
        Accepted(_s.Menu.SetStatusAsync(categoryId, itemId, status, _s.Life));

    public Task<bool> DeleteDishAsync(string categoryId, string itemId) =>
        Accepted(_s.Menu.DeleteDishAsync(categoryId, itemId, _s.Life));

    /// Reassign a dish to another category, then reload the menu so the dish visibly
    /// leaves the source category.
    public async Task<bool> MoveDishToCategoryAsync(string itemId, string sourceCategoryId, CategorySummary target)
    {
        var ok = await Accepted(_s.Menu.MoveDishToCategoryAsync(
            itemId, sourceCategoryId, target.Id, target.Name, target.NameTranslations, _s.Life));
        // Redraw while Alisa is still talking - the goal is a visibly moved dish, not a ready-when-you-look-back one.
        if (ok) RefreshMenu();
        return ok;
    }
    public Task<bool> CreateDishAsync(string categoryId, string categoryName, JsonObject menuItem) =>
        Accepted(_s.Menu.CreateDishAsync(categoryId, categoryName, menuItem, _s.Life));

    /// Appended after the last real category (`max + 1`): the spoken order carries no
    /// position.
    public async Task<bool> CreateCategoryAsync(string name)
    {
        var id = BrareTec.Screens.Menu.MenuFormat.NewId("cat", _s.Env.NowMs());
        // The next sort order is one past the highest real category, ignoring the uncategorized
        // bucket and entries at int.MaxValue: orders 1, 4 and MaxValue give 5, and no real
        // categories give 1.
        var order = (_categories.Where(c => c.Id != "__uncategorized__" && c.SortOrder != int.MaxValue)
            .Select(c => (int?)c.SortOrder).Max() ?? 0) + 1;
        // Created with an empty translations map, so the spoken name is the only one.
        var ok = await Accepted(_s.Menu.CreateCategoryAsync(id, name, new Dictionary<string, string>(), order, _s.Life));
        if (ok) RefreshMenu();
        return ok;
    }

    public async Task<bool> RenameCategoryAsync(string categoryId, string name, IReadOnlyDictionary<string, string> nameTranslations)
    {
        var ok = await Accepted(_s.Menu.RenameCategoryAsync(categoryId, name, nameTranslations, _s.Life));
        if (ok) RefreshMenu();
        return ok;
    }

    public async Task<bool> SaveLocationAsync(string locationId, JsonObject updates)
    {
        // Unlike the menu writes, a location save passes its result to the home screen's
        // ToastResult whether it succeeded or failed, together with the saved text.
        var result = await _s.LocationsRepo.SaveLocationAsync(locationId, updates, _s.Life);
        OnUi(() => _home?.ToastResult(result, BusinessStrings.SavedToast));
        if (result.Success) RefreshLocations();
        return result.Success;
    }

    /// <summary>
    /// Callers never wait for the reload; its failures are logged inside ReloadMenuAsync.
    /// </summary>
    public void RefreshMenu() => _ = ReloadMenuAsync();
    /// "обнови локации" must visibly do something, not just update the snapshot.
    public void RefreshLocations()
    {
        _s.RefreshLocationsAsync();
        RefreshTab(AdminHomeTab.Locations);
    }

    /// A self-change (`верни смену № 2`) has to surface like any other refresh - `RefreshLocations` does the same.
    public void RefreshAccount()
    {
        _ = _s.RefreshAccountAsync();
        RefreshTab(AdminHomeTab.Account);
    }

    /// Surfaces loaded products as a refresh of the menu tab.
    public void LoadProducts() => RefreshTab(AdminHomeTab.Menu);

    /// Signature fanout from every voice executor: after writing, ask each listening
    /// editor whether the change is its own.
    public void RefreshEditors(VoiceMutationReceipt receipt)
    {
        // Raised through OnUi, so listening editors can touch their own controls directly.
        OnUi(() => EditorsRefreshRequested?.Invoke(receipt));
    }

    /// <summary>
    /// Any tab not listed maps to the account tab; nothing happens when no home screen is attached.
    /// </summary>
    public void Navigate(VoiceTab tab) => OnUi(() => _home?.OpenTab(tab switch
    {
        VoiceTab.Menu => AdminHomeTab.Menu,
        VoiceTab.Labels => AdminHomeTab.Labels,
        VoiceTab.Codes => AdminHomeTab.Codes,
        VoiceTab.Locations => AdminHomeTab.Locations,
        VoiceTab.Orders => AdminHomeTab.Orders,
        _ => AdminHomeTab.Account,
    }));

    /// <summary>
    /// Returns whether the request was accepted, not whether a screen opened, because the push runs
    /// later through OnUi. It is false for unknown pages, when no window is attached, and for
    /// home-based sections when no home screen is attached. Pages are matched trimmed and
    /// lower-cased, so " Staff " opens staff.
    /// </summary>
    public bool OpenSection(string page, string? tab = null)
    {
        if (_window is not { } win) return false;
        switch (page.Trim().ToLowerInvariant())
        {
            case "tasks":
                if (_home is not { } homeTasks) return false;
                OnUi(() => win.Push(new ShiftTasksScreen(homeTasks), "shift-tasks"));
                return true;
            case "finance" or "statistics":
                if (_home is not { } homeFin) return false;
                OnUi(() => win.Push(new BrareTec.Screens.Analytics.AnalyticsScreen(homeFin),
                    "analytics"));
                return true;
            case "customers":
                if (_home is not { } homeCust) return false;
                OnUi(() => win.Push(new BrareTec.Screens.Customers.CustomersScreen(homeCust.Session),
                    "customers"));
                return true;
            case "staff":
                if (_home is not { } homeStaff) return false;
                OnUi(() => win.Push(new BrareTec.Screens.Staff.StaffScreen(homeStaff),
                    "staff"));
                return true;
            // Team chat: push the hub's inbox without unwinding the admin's stack. Already
            // open (directly or inside a scaffold): no-op.
            case "team-chat":
                OnUi(() =>
                {
                    var hub = GuestInboxHub.For(win, _s);
                    if (win.Content is not ScreenScaffold { Content: GuestInboxScreen }
                        && win.Content is not GuestInboxScreen)
                        win.Push(new GuestInboxScreen(win, _s, hub), "guest-chat");
                });
                return true;
            case "leads":
                OnUi(() => BrareTec.Screens.Leads.LeadsHub.Show(win, _s));
                return true;
            case "tables":
                OnUi(() => BrareTec.Screens.Reservations.ReservationsHub.Show(win, _s));
                return true;
            case "classes":
                OnUi(() => BrareTec.Screens.Enrollments.EnrollmentsHub.Show(win, _s));
                return true;
            case "appointments":
                OnUi(() =>
                {
                    // A salon screen already showing, either bare or inside a scaffold, is left
                    // alone instead of being pushed again.
                    if (win.Content is not BrareTec.Screens.Salon.SalonScreen)
                    {
                        if (win.Content is not ScreenScaffold { Content: BrareTec.Screens.Salon.SalonScreen })
                            win.Push(new BrareTec.Screens.Salon.SalonScreen(win, _s),
                                "salon");
                    }
                });
                return true;
            case "inventory":
                OnUi(() => BusinessTsd.Open(win, _s, "restaurant"));
                return true;
            case "calls":
                // Calls are a main tab, not a modal over the home shell.
                if (_home is not { } hPhone) return false;
                OnUi(() => hPhone.OpenTab(AdminHomeTab.Phone));
                return true;
            case "mail":
                OnUi(() => BusinessMail.Open(win, _s));
                return true;
            default:
                return false;
        }
    }

    /// Loads the category list voice works against, so a spoken dish edit works even
    /// before the admin has opened the menu tab.
    private async Task ReloadMenuAsync()
    {
        // Set before the load begins, so a failed or cancelled load still counts as loaded and
        // later view loads do not retry it.
        _menuLoaded = true;
        // The menu tab is refreshed when the load starts, not after the categories arrive.
        this.RefreshTab(AdminHomeTab.Menu);
        // A broken read must not blank the category list it replaces.
        // Only a genuinely EMPTY success (no failure) legitimately clears it.
        // A cancelled read isn't a failure worth a log line - it is the reload being superseded.
        try
        {
            // A failed read that still carries rows replaces the list, while a failed empty read
            // keeps the previous one.
            await _s.Menu.LoadCategoriesAsync(
                snap => { if (snap.Failure is null || snap.Value.Count > 0) _categories = snap.Value; },
                _s.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _s.Log.Warn("voice", "меню для голоса не прочитано", ex);
        }
    }


    /// Marshal a screen refresh onto the home view (voice IO arrives off the UI thread,
    /// and HomeScreen is a UI surface - never touch it there).
    private void RefreshTab(AdminHomeTab tab) => OnUi(() => _home?.RefreshTab(tab));

    /// Awaits a write; a failed one is shown as a toast on the home screen.
    private async Task<bool> Accepted(Task<SignalResult> write)
    {
        // A write that throws passes the exception to the caller; only a reported failure is
        // toasted.
        var result = await write;
        if (!result.Success)
            OnUi(() => _home?.ToastResult(result));
        return result.Success;
    }

    /// WPF has exactly one UI thread.
    private static void OnUi(Action a)
    {
        // Runs inline when already on the UI thread or when there is no application; otherwise it
        // queues the action and does not wait for it.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) a();
        else dispatcher.BeginInvoke(a);
    }

}
