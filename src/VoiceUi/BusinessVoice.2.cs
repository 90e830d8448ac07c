using BrareTec.Common;
using BrareTec.Data;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Screens.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using BrareTec.Voice;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Voice;
using Garvora.UI.Controls;
using Garvora.Voice.Windows;
using Garvora.Voice.Windows.Ui;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;

namespace BrareTec.VoiceUi;

/// <summary>
/// The admin office's voice dictation. It is a capability, not a page: whatever is open, it speaks the
/// same handler, whose reads and writes stop at the repositories with their offline queues.
/// </summary>
public sealed class BusinessVoice : IAdminVoiceHost
{
    /// <summary>One interface and one history per sign-in, kept here rather than on the screen so the
    /// two cannot be created apart from each other.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BusinessSession, BusinessVoice> PerSession = [];

    /// <summary>Only ever for the backend's audio exchange, never for tenant data.</summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly BusinessSession _s;
    private Screens.HomeScreen? _home;
    private VoiceAssistantView? _view;
    private VoiceHotkeys? _hotkeys;

    private bool _menuLoaded;
    private IReadOnlyList<CategorySummary> _categories = [];

    /// <summary>Where the operator is. Replaced wholesale as they move: a tab change, a category drilled
    /// into, a dish opened. The next message speaks from this, so "this dish" means the one on screen.</summary>
    public string CurrentPage { get; private set; } = "menu";

    private BusinessVoice(BusinessSession session)
    {
        _s = session;
        Handler = new AdminVoiceHandler(this, null);
        // One voice session per seat, keeping its mutation cache.
        Session = WindowsVoice.Create(new AdminVoiceContext(this), Handler, session.Auth.Sessions, Http, session.Log, keepMutationCache: true);
        session.Life.Register(() => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            _hotkeys?.Dispose();
            _hotkeys = null;
            _ = Session.DisposeAsync();
        }));
    }

    /// <summary>The one conversation with <paramref name="session"/>.</summary>
    public static BusinessVoice For(BusinessSession session) =>
        PerSession.GetValue(session, static s => new BusinessVoice(s));

    /// <summary>The conversation and its microphone, for whoever should close it.</summary>
    public VoiceSession Session { get; }

    public AdminVoiceHandler Handler { get; }

    /// <summary>Asked for after a voice mutation, so an open editor does not save its old form over what
    /// the voice assistant has just changed. The host wires it to the menu and locations pages.</summary>
    public event Action<VoiceMutationReceipt>? EditorsRefreshRequested;

    /// <summary>
    /// Puts the assistant beside <paramref name="content"/>, which stays in the tree under its handle.
    /// </summary>
    /// <returns>What to put on screen instead: the same content, with the mic at its right edge.</returns>
    public UIElement Attach(Screens.HomeScreen home, UIElement content)
    {
        _home = home;
        VoiceAssistantView view = _view = new(Session, content);

        // Hotkeys belong to the window, and this view is re-created for every tab. They are wired on the
        // element's Loaded and dropped with its Unloaded, the only window they can be used in.
        view.Loaded += (_, _) =>
        {
            _home = home;
            _view = view;
            _hotkeys?.Dispose();
            _hotkeys = null;
            if (Window.GetWindow(view) is { } window)
                _hotkeys = new(window, Session, static () => VoiceKeyBindings.Defaults, () => view.MicVisible);
            // Each tab change re-creates this view; the menu is warmed once and then kept fresh by
            // mutations, rather than re-read from local storage on every open.
            if (!_menuLoaded) _ = ReloadMenuAsync();
        };
        view.Unloaded += (_, _) =>
        {
            // A view only of that tab's lifetime; a newer view can be created while navigating before
            // the old element's unload is observed.
            if (!ReferenceEquals(_view, view)) return;
            _hotkeys?.Dispose();
            _hotkeys = null;
            // Leaving the screen discards a recording in progress rather than uploading it afterwards.
            _ = Session.CancelAsync();
        };
        return view;
    }

    /// <summary>The active tab replaces the page description wholesale, including when it clears.</summary>
    public void OnTab(string tabId)
    {
        // The phone tab has its own home screen which the orb's transcript would cover; the page
        // description is still replaced, so a post-call reply can still act on the dialog.
        CurrentPage = AdminVoicePages.ForTab(tabId);
        if (_view is not null) _view.MicVisible = tabId != "phone";
    }

    // IAdminVoiceHost

    public string Locale => _s.Locale;
    public IReadOnlyList<CategorySummary> Categories => _categories;
    public IReadOnlyList<LocationInfo> Locations => _s.Locations;
    public LocationInfo? Selected => _s.Selected;

    // Every write is stopped at the repository: one choke hands the change to the offline queue and to an
    // optimistic local apply. Going through the repository rather than the callback buses is what keeps
    // the local list and the queue in step.
    public Task<bool> SetPriceAsync(string categoryId, string itemId, double price) =>
        Accepted(_s.Menu.SetPriceAsync(categoryId, itemId, price, _s.Life));

    public Task<bool> UpdateDishDeltaAsync(string categoryId, string itemId, JsonObject delta) =>
        Accepted(_s.Menu.UpdateDishDeltaAsync(categoryId, itemId, delta, _s.Life));

    public Task<bool> Set86Async(string categoryId, string itemId, bool stoplist, string until) =>
        Accepted(_s.Menu.Set86Async(categoryId, itemId, stoplist, until, _s.Life));

    public Task<bool> SetStatusAsync(string categoryId, string itemId, string status) =>
        Accepted(_s.Menu.SetStatusAsync(categoryId, itemId, status, _s.Life));

    public Task<bool> DeleteDishAsync(string categoryId, string itemId) =>
        Accepted(_s.Menu.DeleteDishAsync(categoryId, itemId, _s.Life));

    /// <summary>Moves a dish to <paramref name="target"/> and reloads the menu once the move is accepted.</summary>
    public async Task<bool> MoveDishToCategoryAsync(string itemId, string sourceCategoryId, CategorySummary target)
    {
        if (!await Accepted(_s.Menu.MoveDishToCategoryAsync(itemId, sourceCategoryId, target.Id, target.Name,
                target.NameTranslations, _s.Life)))
            return false;
        RefreshMenu();
        return true;
    }

    /// <summary>A new dish in the given category.</summary>
    public Task<bool> CreateDishAsync(string categoryId, string categoryName, JsonObject menuItem) =>
        Accepted(_s.Menu.CreateDishAsync(categoryId, categoryName, menuItem, _s.Life));

    /// <summary>A new category, ordered after the last one on screen.</summary>
    public async Task<bool> CreateCategoryAsync(string name)
    {
        string id = MenuFormat.NewId("cat", _s.Env.NowMs());
        int sortOrder = _categories.Where(c => c.Id != "__uncategorized__" && c.SortOrder != int.MaxValue)
            .Select(c => (int?)c.SortOrder).Max() is { } last ? last + 1 : 1;
        if (!await Accepted(_s.Menu.CreateCategoryAsync(id, name, new Dictionary<string, string>(), sortOrder, _s.Life)))
            return false;
        RefreshMenu();
        return true;
    }

    public async Task<bool> RenameCategoryAsync(string categoryId, string name,
        IReadOnlyDictionary<string, string> nameTranslations)
    {
        if (!await Accepted(_s.Menu.RenameCategoryAsync(categoryId, name, nameTranslations, _s.Life))) return false;
        RefreshMenu();
        return true;
    }

    /// <summary>
    /// The locations write goes through the locations repository, and the locations are refreshed once it
    /// succeeds.
    /// </summary>
    public async Task<bool> SaveLocationAsync(string locationId, JsonObject updates)
    {
        SignalResult result = await _s.LocationsRepo.SaveLocationAsync(locationId, updates, _s.Life);
        _home?.ToastResult(result, BusinessStrings.SavedToast);
        if (result.Success)
            RefreshLocations();
        return result.Success;
    }

    /// <summary>Reloads the menu the voice context speaks from.</summary>
    public void RefreshMenu() => _ = ReloadMenuAsync();

    public void RefreshLocations()
    {
        _s.RefreshLocationsAsync();
        RefreshTab(AdminHomeTab.Locations);
    }

    public void RefreshAccount()
    {
        _s.RefreshAccountAsync();
        RefreshTab(AdminHomeTab.Account);
    }

    public void LoadProducts() => RefreshTab(AdminHomeTab.Menu);

    public void RefreshEditors(VoiceMutationReceipt receipt) =>
        OnUi(() => EditorsRefreshRequested?.Invoke(receipt));

    /// <summary>
    /// The tab identifiers are decided here, by the host that knows the shell; a voice backend never names
    /// one. Anything not listed opens the account tab.
    /// </summary>
    public void Navigate(VoiceTab tab) => OnUi(() =>
    {
        if (_home is null) return;
        _home.OpenTab(tab switch
        {
            VoiceTab.Menu => AdminHomeTab.Menu,
            VoiceTab.Labels => AdminHomeTab.Labels,
            VoiceTab.Codes => AdminHomeTab.Codes,
            VoiceTab.Locations => AdminHomeTab.Locations,
            VoiceTab.Orders => AdminHomeTab.Orders,
            _ => AdminHomeTab.Account,
        });
    });

    private async Task ReloadMenuAsync()
    {
        _menuLoaded = true;
        RefreshTab(AdminHomeTab.Menu);
        try
        {
            await _s.Menu.LoadCategoriesAsync(snap =>
            {
                // A cached menu that fails to read is answered from the last one rather than blanking the
                // assistant's context; a live one that genuinely is empty still wins.
                if (snap.Failure is null || snap.Value.Count > 0) _categories = snap.Value;
            }, _s.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _s.Log.Warn("voice", "меню для голоса не прочитано", ex); }
    }

    private void RefreshTab(AdminHomeTab tab) => OnUi(() => _home?.RefreshTab(tab));

    /// <summary>
    /// Stops a voice write the backend rejected. The repository hands back the server's own reason, so the
    /// toast carries more than a blanket failure would.
    /// </summary>
    private async Task<bool> Accepted(Task<SignalResult> write)
    {
        SignalResult result = await write;
        if (!result.Success) OnUi(() => _home?.ToastResult(result));
        return result.Success;
    }

    private static void OnUi(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) { action(); return; }
        dispatcher.BeginInvoke(action);
    }
}
