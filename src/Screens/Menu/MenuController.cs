/*
 * Backs the menu screen by keeping an immutable category snapshot that every edit replaces at
 * once, then writing the change through S.Menu and either keeping it or restoring the saved
 * `before` snapshot when the result arrives. Quick edits (stop, restore, price) run through
 * Commit. Commit overlays a pending edit, may offer an undo, serializes writes per item and
 * globally, and checks a price again 21.5 seconds after it is written. When the network is
 * missing, edits go to one of three file-backed outboxes: dish edits, location membership and
 * option stops. Each outbox is filtered to the current OwnerSub and flushed when the network
 * returns or a network load succeeds. Sales channels and portion counters come from per-session
 * controllers held in static weak tables. Every state change ends in Raise, which fires Changed
 * for the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BrareTec.Data;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using BrareTec.Common;
using Garvora.Core.Signal;
using System.Text.Json.Nodes;

namespace BrareTec.Screens.Menu;

/// <summary>
/// Passes itself as `this` to MembershipWriter and OptionStopWriter, which call back through the
/// two interfaces for canon reads, full writes, delta writes and the clock. Callbacks from loaders
/// and shared controllers are marshalled to the home screen's Dispatcher before they touch any
/// field here.
/// </summary>
public sealed class MenuController : IMembershipApi, IOptionStopApi
{
    /// <summary>
    /// GetValue creates one ChannelController per BusinessSession and returns the same instance for
    /// every later call, so all screens on that session share it, and the weak table drops it with
    /// the session. The Changed handler is attached only once per MenuController, guarded by
    /// _channelsHooked, and re-raises through BeginInvoke so the view is notified on the dispatcher
    /// without blocking the controller.
    /// </summary>
    public ChannelController Channels {
        get {
            var c = ChannelHub.GetValue(S, _ => new ChannelController(new ChannelsRepository(_.Env, _.LocationsRepo)));
            if (!_channelsHooked) {
                _channelsHooked = true;
                c.Changed += () => _home.Dispatcher.BeginInvoke(new Action(Raise));
            }
            return c;
        }
    }
    public ChannelText ChannelLabels => ChannelText.ForLocale(S.Locale);
    public string? SelectedChannelsLocation => S.Selected?.Id;
    public bool IsOwner => S.IsAccountOwner;
    /// <summary>
    /// With no selected location this returns ChannelsEntry.Empty instead of asking the controller,
    /// so callers always get a non-null entry.
    /// </summary>
    public ChannelsEntry SelectedChannels {
        get {
            var loc = S.Selected?.Id;
            return loc == null ? ChannelsEntry.Empty : Channels.EntryOf(loc);
        }
    }
    /// <summary>
    /// Does nothing without a selected location. The refresh is started and not awaited;
    /// GuardChannels absorbs its failure.
    /// </summary>
    public void RefreshChannels() {
        var loc = S.Selected?.Id;
        if (string.IsNullOrEmpty(loc)) return;
        _ = GuardChannels(Channels.RefreshAsync(loc, S.IsAccountOwner, S.Life));
    }
    /// <summary>
    /// Wraps a discarded task so that cancellation ends silently and any other exception is logged
    /// as a warning instead of escaping unobserved.
    /// </summary>
    private async Task GuardChannels(Task t) {
        try { await t; } catch (Exception ex) when (ex is not OperationCanceledException) { S.Log.Warn("menu", "каналы продаж", ex); } catch (OperationCanceledException) { }
    }
    /// <summary>
    /// When the caller passes no category, the dish's own CategoryId decides which category's
    /// channel rules apply.
    /// </summary>
    public ChannelSummary ChannelSummaryOf(DishSummary d, string? categoryId)
        => SelectedChannels.Data.Summary(d.Id, categoryId ?? d.CategoryId);
    public void SetChannel(SalesChannel ch, string itemId, string? categoryId, ChannelState next) {
        var loc = S.Selected?.Id;
        if (string.IsNullOrEmpty(loc)) return;
        _ = GuardChannels(Channels.SetAsync(loc, ch, itemId, categoryId, next, S.Life));
    }
    /// <summary>
    /// Counts category rows, not distinct dishes: a dish listed in two categories is counted once
    /// for each category in which any channel hides it.
    /// </summary>
    public int HiddenOnlineCount
        => Categories.Sum(c => c.Items.Count(d => ChannelSummaryOf(d, c.Id).AnyHidden));

    // ——— данные экрана «Меню» ———

    public MenuController(HomeScreen home) {
        _home = home;
        _catalogLocaleHooked = HookCatalogLocale(_home);
    }
    private readonly bool _catalogLocaleHooked;

    public IReadOnlyList<CategorySummary> Categories => _categories;
    /// <summary>
    /// Time of the last successful membership write per item. MenuMembership.WriteDelay uses it to
    /// space out the next write for the same item.
    /// </summary>
    private readonly Dictionary<string, long> _lastMembershipWriteMs = new();
    /// <summary>
    /// Counter per item, bumped on every membership request. A failing write or a delayed check
    /// compares its captured value against this one to learn whether a newer request has superseded
    /// it.
    /// </summary>
    private readonly Dictionary<string, long> _membershipSeq = new();
    /// <summary>
    /// Same superseding counter for option stops, keyed by "itemId|edit.Key" so different options
    /// of one item do not cancel each other.
    /// </summary>
    private readonly Dictionary<string, long> _optionStopSeq = new();

    public IReadOnlyList<CustomMenu> CustomMenus => _customMenus;

    /// <summary>Все продукты склада, для выбора из меню.</summary>
    public IReadOnlyList<(string Id, string Name)> Products { get; private set; } = Array.Empty<(string, string)>();

    /// <summary>Открытое своё меню; null — общее меню.</summary>
    public string? SelectedMenuId { get; private set; }

    /// <summary>Режим отбора позиций в открытом своём меню.</summary>
    public bool PickMode { get; private set; }

    /// <summary>Выбранные в открытом своём меню.</summary>
    public HashSet<string> PickSelection { get; private set; } = new();

    public bool BulkMode { get; private set; }
    public HashSet<string> BulkSelection { get; } = new();

    public bool Loading { get; private set; }
    public string? Error { get; private set; }
    public event Action? Changed;

    private BusinessSession S => _home.Session;
    private readonly HomeScreen _home;
    /// <summary>
    /// Always replaced wholesale, never mutated in place. Each optimistic edit keeps the previous
    /// reference as `before`, and Settle or SaveMenusAsync put it back when the write fails.
    /// </summary>
    private IReadOnlyList<CategorySummary> _categories = Array.Empty<CategorySummary>();
    private IReadOnlyList<CustomMenu> _customMenus = Array.Empty<CustomMenu>();
    /// <summary>
    /// Both outbox fields are filled lazily on first use. The list is then served from memory until
    /// SaveOutbox replaces it.
    /// </summary>
    private BrareTec.Menu.MenuOutboxStore? _outboxStore;
    private IReadOnlyList<BrareTec.Menu.QueuedEdit>? _outbox;
    /// <summary>
    /// Stops FlushOutboxAsync from running twice at once when a network event and a successful load
    /// both trigger it.
    /// </summary>
    private bool _flushing;
    private bool _networkWatched;
    private bool _channelsHooked;
    private bool _portionsHooked;
    /// <summary>
    /// Exhausted-counter item ids last seen for _portionsSeenLocation. WatchExhausted compares
    /// against them to spot counters that have just run out.
    /// </summary>
    private HashSet<string>? _portionsSeenOut;
    private string? _portionsSeenLocation;
    /// <summary>
    /// Edits shown over loaded data, keyed by item id. Overlay keeps them until they expire or the
    /// loaded data already reflects them.
    /// </summary>
    private Dictionary<string, PendingEdit> _pending = new();
    /// <summary>
    /// Global counter of quick edits. Only the write or check holding the newest value triggers a
    /// full refresh, so a burst of edits causes one reload instead of many.
    /// </summary>
    private long _quickSeq;
    /// <summary>
    /// Ids for undo offers. DismissUndo with an older id leaves a newer offer open.
    /// </summary>
    private long _offerSeq;
    /// <summary>
    /// One gate per item, created on that item's first quick write and kept afterwards, so writes
    /// to the same dish never overlap.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _itemWrites = new();
    private readonly Dictionary<string, long> _lastPriceWriteMs = new();
    /// <summary>
    /// A single global gate, so at most one quick write is in flight across all items at any
    /// moment.
    /// </summary>
    private readonly SemaphoreSlim _quickWrites = new(1, 1);
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BusinessSession, ChannelController> ChannelHub = new();
    private static readonly ConditionalWeakTable<BusinessSession, PortionsController> PortionsHub = new();
    /// <summary>
    /// The file menu-outbox.json sits under the session layout root and is shared by every employee
    /// using that layout.
    /// </summary>
    private BrareTec.Menu.MenuOutboxStore OutboxStore => _outboxStore
        ??= new BrareTec.Menu.MenuOutboxStore(System.IO.Path.Combine(S.Layout.Root, "menu-outbox.json"));
    private IReadOnlyList<BrareTec.Menu.QueuedEdit> AllOutbox => _outbox ??= OutboxStore.Load();

    /// <summary>
    /// Returns an empty list when the owner is unknown. Each call builds a new list, so a loop over
    /// it can call RemoveQueued, which rewrites the outbox, without disturbing the loop.
    /// </summary>
    public IReadOnlyList<QueuedEdit> MyOutbox {
        get { return S.OwnerSub.Length == 0 ? new List<QueuedEdit>() : AllOutbox.Where(q => q.Owner == S.OwnerSub).ToList(); }
    }

    /// <summary>
    /// False whenever OwnerSub is empty, so an employee with no known owner never sees edits as
    /// queued.
    /// </summary>
    public bool IsQueued(string itemId)
        => S.OwnerSub.Length > 0 && AllOutbox.Any(q => q.ItemId == itemId && q.Owner == S.OwnerSub);

    /// <summary>
    /// Updates the cache and the file together, so AllOutbox and the stored file never disagree
    /// within this controller.
    /// </summary>
    private void SaveOutbox(IReadOnlyList<QueuedEdit> list) {
        _outbox = list;
        OutboxStore.Save(list);
    }

    // ——— массовые правки ———

    public void EnterBulk(IEnumerable<string> itemIds) {
        if (PickMode) return;
        BulkMode = true;
        foreach (var id in itemIds) BulkSelection.Add(id);
        Undo = null;
        Raise();
    }
    /// <summary>
    /// HashSet.Add returns false for an id already present, so one call either adds or removes the
    /// id.
    /// </summary>
    public void ToggleBulk(string itemId) {
        if (!BulkSelection.Add(itemId)) BulkSelection.Remove(itemId);
        Raise();
    }
    public void ExitBulk() {
        BulkMode = false;
        BulkSelection.Clear();
        Raise();
    }
    public IReadOnlyList<DishSummary> BulkDishes()
        => _categories.SelectMany(c => c.Items).Where(d => BulkSelection.Contains(d.Id)).ToList();

    /// <summary>
    /// MenuBulk.ToStop decides which of the selected dishes can still be stopped here. With none,
    /// the user gets a toast and bulk mode stays on. `until` here only feeds the undo detail line,
    /// because each QuickStopForBulk computes its own from NowMs.
    /// </summary>
    public int BulkStop() {
        var targets = MenuBulk.ToStop(BulkDishes(), LocationId, NowMs);
        if (targets.Count == 0) {
            _home.Toast(Labels.BulkNothingToStop);
            return 0;
        }
        var until = MenuQuick.UntilFor(DefaultTerm, S.Selected?.Timezone, NowMs);
        var undos = targets.Select(d => QuickStopForBulk(d)).ToList();
        // One undo offer covers the whole batch; it runs every per-dish inverse in turn.
        OfferBulkUndo(MenuLabels.Fill(Labels.BulkStopped, ("n", targets.Count)), StopLine(DefaultScope, until), undos);
        ExitBulk();
        return targets.Count;
    }
    /// <summary>
    /// Dishes that turn out to have no current stop give a null undo, which OfType&lt;Action&gt;
    /// drops. The returned number is still targets.Count.
    /// </summary>
    public int BulkRestore() {
        var targets = MenuBulk.ToRestore(BulkDishes(), LocationId, NowMs);
        if (targets.Count == 0) {
            _home.Toast(Labels.BulkNothingToRestore);
            return 0;
        }
        var undos = targets.Select(d => QuickRestoreForBulk(d)).OfType<Action>().ToList();
        OfferBulkUndo(MenuLabels.Fill(Labels.BulkRestored, ("n", targets.Count)), null, undos);
        ExitBulk();
        return targets.Count;
    }
    public BulkPricePlan BulkPricePlan(int percent, PriceRounding rounding)
        => MenuBulk.PricePlan(BulkDishes(), LocationId, percent, rounding);
    /// <summary>
    /// An empty plan returns early and leaves bulk mode on. Each line reads the dish again through
    /// Current, so both the edit and its inverse start from the values now on screen, including
    /// earlier pending overlays.
    /// </summary>
    public void BulkPrice(BulkPricePlan plan, int percent) {
        if (plan.Lines.Count == 0) return;
        var undos = plan.Lines
            .Select(line => CommitReturningUndo(Current(line.Dish), MenuQuick.PriceEdit(Current(line.Dish), LocationId, line.New, NowMs)))
            .ToList();
        OfferBulkUndo(MenuLabels.Fill(Labels.BulkPriced, ("n", plan.Lines.Count), ("pct", MenuBulk.SignedPercent(percent))), null, undos);
        ExitBulk();
    }
    private Action QuickStopForBulk(DishSummary dish) {
        var until = MenuQuick.UntilFor(DefaultTerm, S.Selected?.Timezone, NowMs);
        return CommitReturningUndo(dish, MenuQuick.StopEdit(dish, LocationId, DefaultScope, until, NowMs));
    }
    private Action? QuickRestoreForBulk(DishSummary dish) {
        var stop = StopStateOf(dish);
        if (stop == null) return null;
        return CommitReturningUndo(dish, MenuQuick.RestoreEdit(dish, LocationId, stop, NowMs));
    }
    /// <summary>
    /// Computes the inverse from the dish before committing, then commits without an undo kind, so
    /// no per-item offer replaces the bulk one. The returned action applies that inverse to the
    /// dish as it is when undo runs, with a lifetime of 5 × 60 000 ms = 300 000 ms, or five
    /// minutes.
    /// </summary>
    private Action CommitReturningUndo(DishSummary dish, PendingEdit edit) {
        var inverse = MenuQuick.Inverse(dish, edit, NowMs);
        Commit(dish, edit, null, "", null);
        return () => Commit(Current(dish), inverse with { ExpiresAtMs = NowMs + 5 * 60_000 }, null, "", null);
    }
    /// <summary>
    /// With no undos, nothing is offered and Undo keeps its previous value. The bulk offer has an
    /// empty item id because it is not tied to one dish.
    /// </summary>
    private void OfferBulkUndo(string message, string? detail, IReadOnlyList<Action> undos) {
        if (undos.Count == 0) return;
        var id = ++_offerSeq;
        Undo = new UndoOffer(id, "", UndoKind.Bulk, message, detail, () => {
            Undo = null;
            foreach (var undo in undos) undo();
            Raise();
        });
        Raise();
    }

    // ——— офлайн-очередь быстрых правок ———

    private void QueueOffline(DishSummary dish, PendingEdit edit, PendingEdit inverse) {
        var before = AllOutbox;
        var next = MenuOutbox.Enqueue(before, MenuOutbox.Of(dish, edit, inverse, S.OwnerSub, DishTitle(dish), NowMs));
        SaveOutbox(next);
        var queued = next.FirstOrDefault(x => x.ItemId == dish.Id && x.Owner == S.OwnerSub);
        // When no entry for this item and owner remains after enqueueing, the pending overlay is
        // dropped and the edit is applied straight to the shown categories.
        if (queued == null) {
            _pending.Remove(dish.Id);
            _categories = MapDish(_categories, dish.Id, d => MenuQuick.Apply(d, edit));
        } else {
            // The queued entry becomes the overlay with a lifetime of 86 400 000 ms, or 24 hours,
            // long enough to outlast a typical offline stretch.
            _pending[dish.Id] = MenuOutbox.ToPending(queued, NowMs, 86_400_000);
            // The toast appears only when the list grew, so an edit merged into an existing entry
            // stays silent.
            if (next.Count > before.Count) _home.Toast(Labels.QueuedToast);
        }
        WatchNetwork();
        Raise();
    }
    /// <summary>
    /// Runs before every category publish. It keeps an overlay that still has more than five
    /// minutes left and otherwise rebuilds it from the queued entry with a 24-hour lifetime, so
    /// queued edits stay visible over fresh server data.
    /// </summary>
    private void ShowOutbox() {
        foreach (var q in MyOutbox) {
            _pending[q.ItemId] = _pending.TryGetValue(q.ItemId, out var held) && held.ExpiresAtMs > NowMs + 5 * 60_000
                ? held
                : MenuOutbox.ToPending(q, NowMs, 86_400_000);
        }
        if (MyOutbox.Count > 0 || HasCardQueues) WatchNetwork();
    }
    /// <summary>
    /// Card queues are flushed first and unconditionally, since they have their own guards. The
    /// dish outbox is then walked one item at a time, and each entry is judged against the canon it
    /// reads back from the server.
    /// </summary>
    public async Task FlushOutboxAsync(bool manual = false) {
        FlushCardQueues(manual);
        if (MyOutbox.Count == 0 || _flushing) return;
        _flushing = true;
        try {
            var sent = 0;
            var dropped = new List<string>();
            foreach (var q in MyOutbox) {
                EditableDish canon;
                try {
                    // A failed canon read ends the whole flush and leaves every remaining entry
                    // queued, on the assumption that the network is still missing.
                    canon = await S.Menu.LoadDishAsync(q.ItemId, null, S.Life);
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                    S.Log.Warn("menu", "очередь: канон не прочитан, сети всё ещё нет? " + q.ItemId, ex);
                    if (manual) _home.Toast(Labels.QueuedStillOffline);
                    return;
                }
                // The entry is read again after the await, because DiscardOutbox or a new Commit
                // may have removed or merged it meanwhile.
                var fresh = MyOutbox.FirstOrDefault(x => x.ItemId == q.ItemId);
                if (fresh == null) continue;
                // The edit sent now gets a five-minute lifetime instead of 24 hours, because it is
                // expected to land shortly.
                var edit = MenuOutbox.ToPending(fresh, NowMs, 5 * 60_000);
                // For a dish no longer on screen, a minimal summary is built from the queued name
                // and category, falling back to the canon's category.
                var dish = FindDish(q.ItemId)
                    ?? new DishSummary(q.ItemId, q.Name, new Dictionary<string, string>(), null, "active", 0, q.CategoryId ?? canon.CategoryId, 0, null, false, null, null, null, null);
                // An unknown canon is treated as Overtaken and the entry is dropped. Otherwise
                // VerdictOf compares the queued edit with the canon prices and stops and decides
                // whether to write it, count it as already landed, or drop it.
                var verdict = canon.CanonUnknown
                    ? MenuOutbox.Verdict.Overtaken
                    : MenuOutbox.VerdictOf(fresh, canon.Price, canon.LocationPrices, canon.Stoplist, canon.StoplistUntil, MenuOutbox.StopByLocationOf(canon.Raw), NowMs);
                switch (verdict) {
                    case MenuOutbox.Verdict.Write: {
                        SignalResult r;
                        try {
                            r = await WriteSpacedAsync(dish, edit);
                        } catch (Exception ex) when (ex is not OperationCanceledException) {
                            // An offline error leaves the entry queued and ends the flush. Any
                            // other error becomes a failed result, so the entry is still removed
                            // below.
                            if (MenuOutbox.IsOfflineError(ex)) {
                                if (manual) _home.Toast(Labels.QueuedStillOffline);
                                return;
                            }
                            r = new SignalResult(false, "failed", null, ReadFailures.Text(ex), null);
                        }
                        RemoveQueued(q.ItemId);
                        if (r.Success) {
                            sent++;
                            // After a successful write the sent edit remains the overlay until a
                            // refresh shows it or it expires.
                            _pending[q.ItemId] = edit;
                        } else {
                            _pending.Remove(q.ItemId);
                            _home.Toast(MenuLabels.Fill(Labels.NotSaved, ("name", fresh.Name.Length > 0 ? fresh.Name : q.ItemId)));
                        }
                        break;
                    }
                    case MenuOutbox.Verdict.Landed:
                        RemoveQueued(q.ItemId);
                        _pending.Remove(q.ItemId);
                        break;
                    // Every other verdict drops the entry and its overlay, and names the dish in
                    // the summary toast.
                    default:
                        dropped.Add(fresh.Name.Length > 0 ? fresh.Name : q.ItemId);
                        RemoveQueued(q.ItemId);
                        _pending.Remove(q.ItemId);
                        break;
                }
                Raise();
            }
            // The summary lists at most three names and adds an ellipsis for more. A dropped list
            // takes precedence over the sent count. Returns inside the loop skip this summary and
            // the refresh, but the finally block still clears the flag.
            if (dropped.Count > 0)
                _home.Toast(MenuLabels.Fill(Labels.QueuedDropped, ("names", string.Join(", ", dropped.Take(3)) + (dropped.Count > 3 ? "…" : ""))));
            else if (sent > 0)
                _home.Toast(MenuLabels.Fill(Labels.QueuedSent, ("n", sent)));
            _ = RefreshAsync();
        } finally {
            _flushing = false;
            Raise();
        }
    }
    /// <summary>
    /// Removes only this owner's entry for the item; entries from other employees stay in the file.
    /// </summary>
    private void RemoveQueued(string itemId)
        => SaveOutbox(AllOutbox.Where(x => x.ItemId != itemId || x.Owner != S.OwnerSub).ToList());

    /// <summary>
    /// Collects this owner's item ids before rewriting the file, drops their overlays, and reloads
    /// so the screen goes back to server values.
    /// </summary>
    public void DiscardOutbox() {
        var mine = MyOutbox.Select(q => q.ItemId).ToHashSet();
        SaveOutbox(AllOutbox.Where(q => q.Owner != S.OwnerSub).ToList());
        foreach (var id in mine) _pending.Remove(id);
        Raise();
        _ = RefreshAsync();
    }
    /// <summary>
    /// Subscribes at most once per controller and holds it only weakly; the handler removes itself
    /// once the controller is gone. When the network becomes
    /// available, the flush is posted to the dispatcher because the event may be raised on another
    /// thread. If the platform refuses the subscription, the failure is only logged.
    /// </summary>
    private void WatchNetwork() {
        if (_networkWatched) return;
        _networkWatched = true;
        try {
            var self = new WeakReference<MenuController>(this);
            NetworkAvailabilityChangedEventHandler? handler = null;
            handler = (sender, e) => {
                if (!self.TryGetTarget(out var c)) {
                    NetworkChange.NetworkAvailabilityChanged -= handler;
                    return;
                }
                if (e.IsAvailable)
                    c._home.Dispatcher.BeginInvoke(new Action(() => { _ = c.FlushOutboxAsync(); }));
            };
            NetworkChange.NetworkAvailabilityChanged += handler;
        } catch (Exception ex) when (ex is NetworkInformationException || ex is PlatformNotSupportedException) {
            S.Log.Warn("menu", "очередь: слежение за сетью недоступно — отправка по таймеру экрана", ex);
        }
    }
    /// <summary>
    /// Counts as offline if either the storage read classifier or the menu outbox recognises the
    /// exception.
    /// </summary>
    private static bool IsOfflineRead(Exception e)
        => StorageReadFailures.Classify(e) == StorageReadFailure.Offline || MenuOutbox.IsOfflineError(e);

    // ——— загрузка ———

    // Каталог читает имена на языке сессии.
    private static bool HookCatalogLocale(HomeScreen h) {
        var s = h.Session;
        s.Menu.Locale = () => s.Locale;
        return true;
    }
    internal bool CatalogLocaleHooked => _catalogLocaleHooked;

    /// <summary>
    /// Null both when no custom menu is open and when the open id no longer exists in the list.
    /// </summary>
    public CustomMenu? SelectedMenu => _customMenus.FirstOrDefault(m => m.Id == SelectedMenuId);
    public bool DishesAreProducts => S.AccountInfo?.DishesAreProducts ?? false;

    private void Raise() => Changed?.Invoke();
    /// <summary>
    /// Invoke is synchronous, so a loader callback waits until the dispatcher has applied the
    /// snapshot.
    /// </summary>
    private void OnUi(Action a) => _home.Dispatcher.Invoke(a);

    /// <summary>
    /// Loading is set here and cleared only by LoadCategoriesAsync, so the flag ignores how long
    /// the custom-menu load takes. Both loads run in parallel.
    /// </summary>
    public async Task RefreshAsync() {
        Loading = true;
        Raise();
        await Task.WhenAll(LoadCategoriesAsync(), LoadCustomMenusAsync());
    }
    /// <summary>
    /// The loader may report several snapshots, and each is applied on the dispatcher.
    /// </summary>
    private async Task LoadCategoriesAsync() {
        try {
            await S.Menu.LoadCategoriesAsync(snap => OnUi(() => {
                // A failed snapshot replaces the shown categories only if it carries data, so a
                // failed empty read never blanks the screen.
                if (snap.Failure == null || snap.Value.Count > 0) PublishCategories(snap.Value);
                Error = snap.Failure is { } failure ? ReadFailures.Text(failure) : null;
                // The full-screen failure state applies only when the read failed and nothing is
                // shown at all.
                LoadFailed = snap.Failure != null && _categories.Count == 0;
                Raise();
                // Only a clean network snapshot proves connectivity, so only that one starts a
                // flush of queued edits.
                if (snap.Source == ReadSource.Network && snap.Failure == null && (MyOutbox.Count > 0 || HasCardQueues))
                    _ = FlushOutboxAsync();
            }), S.Life);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            Error = ReadFailures.Text(ex);
            LoadFailed = _categories.Count == 0;
        }
        Loading = false;
        Raise();
    }
    private async Task LoadCustomMenusAsync() {
        try {
            await S.Menu.LoadCustomMenusAsync(snap => OnUi(() => {
                // As with categories, a failed empty snapshot leaves the previous custom menus in
                // place.
                if (snap.Failure == null || snap.Value.Count > 0) _customMenus = snap.Value;
                Raise();
            }), S.Life);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            S.Log.Warn("menu", "не удалось прочитать свои меню", ex);
        }
    }
    public async Task LoadProductsAsync() {
        try {
            await S.Menu.LoadProductsAsync(snap => OnUi(() => {
                if (snap.Failure == null || snap.Value.Count > 0) Products = snap.Value;
                Raise();
            }), S.Life);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            S.Log.Warn("menu", "не удалось прочитать продукты склада", ex);
        }
    }
    /// <summary>
    /// Returns the first match in category order, or null when the dish is not on screen.
    /// </summary>
    public DishSummary? FindDish(string itemId)
        => _categories.SelectMany(c => c.Items).FirstOrDefault(d => d.Id == itemId);

    public bool IsStoplisted(bool stoplist, string? until)
        => MenuAvailability.IsStoplisted(stoplist, until, S.Env.Clock.GetUtcNow());
    public string StoplistEod() => MenuFormat.StoplistEod(S.Selected?.Timezone, S.Env.Clock.GetUtcNow());
    public string StoplistTomorrow() => MenuFormat.StoplistTomorrow(S.Selected?.Timezone, S.Env.Clock.GetUtcNow());

    // ——— блюда и категории ———

    public async Task<SignalResult> SaveDishAsync(EditableDish? original, EditableDish edited, string categoryId) {
        if (original != null && original.CanonUnknown) {
            var failed = Failed(BusinessStrings.NoNetwork);
            _home.ToastResult(failed);
            return failed;
        }
        // MirrorSingleLocationPrice reconciles location prices with a changed base price before
        // the edit is shown or sent.
        if (original != null)
            edited = edited with { LocationPrices = MenuQuick.MirrorSingleLocationPrice(original.Price, edited.Price, original.LocationPrices, edited.LocationPrices) };
        var before = _categories;
        _categories = WithDish(_categories, edited, categoryId, original == null);
        Raise();
        var r = await Guard(async () => {
            if (original == null) {
                // The category name comes from the snapshot taken before the optimistic change,
                // for the create call.
                var categoryName = before.FirstOrDefault(c => c.Id == categoryId)?.Name;
                return await S.Menu.CreateDishAsync(categoryId, categoryName, DishCodec.ToMenuItemJson(edited, S.Env.NowIso(), null), S.Life);
            }
            return await WriteDishAsync(original, edited, categoryId);
        });
        Settle(r, before);
        return r;
    }
    /// <summary>
    /// Without raw canon JSON the whole item is rebuilt and written. Otherwise only the fields
    /// DishCodec.Delta finds changed are sent, and no difference at all counts as success with no
    /// network call.
    /// </summary>
    private async Task<SignalResult> WriteDishAsync(EditableDish original, EditableDish edited, string categoryId) {
        if (original.Raw == null)
            return await S.Menu.UpdateDishFullAsync(categoryId, edited.Id, DishCodec.ToMenuItemJson(edited, S.Env.NowIso(), original), S.Life);
        var delta = DishCodec.Delta(original, edited);
        if (delta.Count == 0) return new SignalResult(true, "success", null, null, null);
        return await S.Menu.UpdateDishDeltaAsync(categoryId, edited.Id, delta, S.Life);
    }
    /// <summary>
    /// Failures are shown as a toast prefixed with the stock tab title. Nothing on screen is rolled
    /// back because nothing was changed optimistically.
    /// </summary>
    public async Task SaveDishProductAsync(EditableDish dish, DishProductAttrs attrs) {
        try {
            await S.Menu.SaveDishProductAsync(dish.Id, dish.Name, dish.NameTranslations, attrs, dish.TrackStock, S.Life);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _home.Toast(BusinessStrings.TabStock + ": " + ReadFailures.Text(ex));
        }
    }
    /// <summary>
    /// Null when the dish is no product yet. A failure is shown as a toast prefixed with the stock
    /// tab title and thrown on, so the editor does not take it for a dish without attributes.
    /// </summary>
    public async Task<DishProductAttrs?> LoadDishProductAttrsAsync(string itemId) {
        try {
            return await S.Menu.LoadDishProductAttrsAsync(itemId, S.Life);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _home.Toast(BusinessStrings.TabStock + ": " + ReadFailures.Text(ex));
            throw;
        }
    }
    /// <summary>
    /// Removes the item from every category on screen, not just categoryId.
    /// </summary>
    public async Task DeleteDishAsync(string categoryId, string itemId) {
        var before = _categories;
        _categories = _categories.Select(c => c with { Items = c.Items.Where(d => d.Id != itemId).ToList() }).ToList();
        Raise();
        Settle(await Guard(() => S.Menu.DeleteDishAsync(categoryId, itemId, S.Life)), before);
    }
    /// <summary>
    /// Swaps the dish with its neighbour and renumbers the whole category as index × 10. Moving up
    /// at the top or down at the bottom does nothing.
    /// </summary>
    public async Task MoveDishAsync(string categoryId, string itemId, bool up) {
        var category = _categories.FirstOrDefault(c => c.Id == categoryId);
        if (category == null) return;
        var from = category.Items.ToList().FindIndex(d => d.Id == itemId);
        if (from < 0) return;
        var to = up ? from - 1 : from + 1;
        if (to < 0 || to >= category.Items.Count) return;
        var items = category.Items.ToList();
        (items[from], items[to]) = (items[to], items[from]);
        // Example: A(0), B(10), C(20) with C moved up becomes A, C, B with 0, 10, 20. C changes
        // from 20 to 10 and B from 10 to 20, so two writes are sent and A is untouched.
        var renumbered = items.Select((d, i) => (Dish: d, Sort: i * 10)).ToList();
        var before = _categories;
        _categories = _categories.Select(c => c.Id != categoryId
            ? c
            : c with { Items = renumbered.Select(x => x.Dish with { SortOrder = x.Sort }).ToList() }).ToList();
        Raise();
        var results = new List<SignalResult>();
        foreach (var (d, sort) in renumbered) {
            // d.SortOrder is the value from before the move, so only rows whose number actually
            // changed are written, one after another.
            if (d.SortOrder != sort)
                results.Add(await Guard(() => S.Menu.SetSortOrderAsync(categoryId, d.Id, sort, S.Life)));
        }
        // The worst result decides: if any write fails, the whole category returns to the old
        // order on screen. With no changed rows there is no toast.
        if (results.Count > 0) Settle(SignalResults.Worst(results), before);
    }
    public async Task MoveDishToCategoryAsync(string itemId, string sourceCategoryId, CategorySummary target) {
        var before = _categories;
        var moved = _categories.FirstOrDefault(c => c.Id == sourceCategoryId)?.Items.FirstOrDefault(d => d.Id == itemId);
        // The screen moves the dish only when it is found in the source category, and it is
        // appended to the end of the target. The server move is sent either way.
        if (moved != null) {
            _categories = _categories.Select(c =>
                c.Id == sourceCategoryId ? c with { Items = c.Items.Where(d => d.Id != itemId).ToList() }
                : c.Id == target.Id ? c with { Items = [.. c.Items, moved with { CategoryId = target.Id }] }
                : c).ToList();
            Raise();
        }
        Settle(await Guard(() => S.Menu.MoveDishToCategoryAsync(itemId, sourceCategoryId, target.Id, target.Name, target.NameTranslations, S.Life)), before);
    }
    public async Task CreateCategoryAsync(string name, IReadOnlyDictionary<string, string> translations) {
        var id = MenuFormat.NewId("cat", S.Env.NowMs());
        // The new sort is the highest sort among real categories plus one; the uncategorized
        // pseudo-category and rows at int.MaxValue are skipped. Example: sorts 1 and 4 give 5, and
        // an empty list gives null, so 0 + 1 = 1.
        var sort = _categories
            .Where(c => c.Id != "__uncategorized__" && c.SortOrder != int.MaxValue)
            .Select(c => (int?)c.SortOrder)
            .Max().GetValueOrDefault() + 1;
        var before = _categories;
        _categories = [.. _categories, new CategorySummary(id, name, translations, sort, "active", null, null, 0, null)];
        // The list is re-sorted so the new category lands in position, with the uncategorized row
        // still last.
        _categories = _categories.OrderBy(c => c.SortOrder).ToList();
        Raise();
        Settle(await Guard(() => S.Menu.CreateCategoryAsync(id, name, translations, sort, S.Life)), before);
    }
    public async Task RenameCategoryAsync(string id, string name, IReadOnlyDictionary<string, string> translations) {
        var before = _categories;
        _categories = _categories.Select(c => c.Id != id ? c : c with { Name = name, NameTranslations = translations }).ToList();
        Raise();
        Settle(await Guard(() => S.Menu.RenameCategoryAsync(id, name, translations, S.Life)), before);
    }
    public async Task DeleteCategoryAsync(string id) {
        var before = _categories;
        _categories = _categories.Where(c => c.Id != id).ToList();
        Raise();
        Settle(await Guard(() => S.Menu.DeleteCategoryAsync(id, S.Life)), before);
    }
    /// <summary>
    /// Only this category gets the new number, so ties with others are possible. OrderBy is stable
    /// and keeps tied rows in their previous order.
    /// </summary>
    public async Task MoveCategoryAsync(string id, int newSortOrder) {
        var before = _categories;
        _categories = _categories
            .Select(c => c.Id != id ? c : c with { SortOrder = newSortOrder })
            .OrderBy(c => c.SortOrder).ToList();
        Raise();
        Settle(await Guard(() => S.Menu.SetCategorySortOrderAsync(id, newSortOrder, S.Life)), before);
    }
    /// <summary>
    /// The image is uploaded before anything changes on screen. An upload failure toasts and
    /// returns with the screen untouched.
    /// </summary>
    public async Task SetCategoryImageAsync(string categoryId, byte[] bytes, string ext) {
        (string, long) up;
        try {
            up = await S.Images.UploadCategoryOriginalAsync(categoryId, bytes, ext, S.Life);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _home.ToastResult(Failed(ReadFailures.Text(ex)));
            return;
        }
        var before = _categories;
        // The upload result supplies the image version, so the view can tell that the category
        // image changed. The reference write then goes through the usual rollback path.
        _categories = _categories.Select(c => c.Id != categoryId ? c : c with { ImageCount = 1, ImageVersion = up.Item2 }).ToList();
        Raise();
        Settle(await Guard(() => S.Menu.SetCategoryImageAsync(categoryId, up.Item1, S.Life)), before);
    }

    // ——— свои меню ———

    public void SelectCustomMenu(string? id) {
        // Choosing the menu that is already open closes it, returning to the shared menu. Picking
        // always ends.
        SelectedMenuId = id == SelectedMenuId ? null : id;
        PickMode = false;
        Raise();
    }
    public async Task CreateCustomMenuAsync(string name) {
        var id = MenuFormat.NewId("cm", S.Env.NowMs());
        // The next sort is the highest SortOrder plus one, with a missing order counted as 0; with
        // no custom menus the result is 1.
        var sort = _customMenus.Max(m => (int?)(m.SortOrder ?? 0)).GetValueOrDefault() + 1;
        var menu = new CustomMenu {
            Id = id,
            Name = name.Trim(),
            SortOrder = sort,
            Raw = new JsonObject { ["createdAt"] = S.Env.NowIso() },
        };
        // The new menu is selected before saving. If the save fails, SaveMenusAsync clears the
        // selection because the id is not in the old list.
        SelectedMenuId = id;
        await SaveMenusAsync([.. _customMenus, menu]);
    }
    /// <summary>
    /// Replaces the menu with the same id. An unknown id leaves the list unchanged, but it is still
    /// written.
    /// </summary>
    public Task SaveCustomMenuAsync(CustomMenu menu)
        => SaveMenusAsync(_customMenus.Select(m => m.Id == menu.Id ? menu : m).ToList());
    public Task DeleteCustomMenuAsync(string id) {
        if (SelectedMenuId == id) {
            SelectedMenuId = null;
            PickMode = false;
        }
        return SaveMenusAsync(_customMenus.Where(m => m.Id != id).ToList());
    }
    /// <summary>
    /// Does nothing without an open custom menu. The selection starts as the menu's current items.
    /// </summary>
    public void EnterPickMode() {
        var menu = SelectedMenu;
        if (menu == null) return;
        var selection = new HashSet<string>();
        foreach (var id in menu.ItemIds) selection.Add(id);
        PickSelection = selection;
        PickMode = true;
        Raise();
    }
    public void TogglePick(string itemId) {
        if (!PickSelection.Add(itemId)) PickSelection.Remove(itemId);
        Raise();
    }
    /// <summary>
    /// Leaving pick mode always happens. With no open menu, it only raises Changed.
    /// </summary>
    public async Task DonePickAsync() {
        PickMode = false;
        var id = SelectedMenuId;
        if (id == null) {
            Raise();
            return;
        }
        IReadOnlyList<string> current = SelectedMenu?.ItemIds ?? Array.Empty<string>();
        // Items already in the menu keep their order and drop out if unpicked. Newly picked ids
        // follow in HashSet enumeration order, which is not defined. Example: current [a, b, c]
        // with picks {c, a, d} gives [a, c, d].
        var sel = current.Where(PickSelection.Contains)
            .Concat(PickSelection.Where(x => !current.Contains(x)))
            .ToList();
        await SaveMenusAsync(_customMenus.Select(m => m.Id != id ? m : m with { ItemIds = sel }).ToList());
    }
    /// <summary>
    /// The whole list is saved at once. On failure the old list comes back and a selection pointing
    /// at a menu that existed only in the new list is cleared. The result is passed to ToastResult
    /// either way.
    /// </summary>
    private async Task SaveMenusAsync(IReadOnlyList<CustomMenu> next) {
        var before = _customMenus;
        _customMenus = next;
        Raise();
        var r = await Guard(() => S.Menu.SaveCustomMenusAsync(next, S.Life));
        if (!r.Success) {
            _customMenus = before;
            var sel = SelectedMenuId;
            if (sel != null && before.All(m => m.Id != sel)) SelectedMenuId = null;
            Raise();
        }
        _home.ToastResult(r);
    }

    /// <summary>
    /// Restores the snapshot taken before the optimistic change when the write failed, and always
    /// passes the result to ToastResult.
    /// </summary>
    private void Settle(SignalResult r, IReadOnlyList<CategorySummary> before) {
        if (!r.Success) {
            _categories = before;
            Raise();
        }
        _home.ToastResult(r);
    }
    private static SignalResult Failed(string reason) => new SignalResult(false, "failed", null, reason, null);
    /// <summary>
    /// Turns every exception except cancellation into a failed result, so callers need only check
    /// Success. Cancellation still propagates.
    /// </summary>
    private static async Task<SignalResult> Guard(Func<Task<SignalResult>> write) {
        try {
            return await write();
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            return Failed(ReadFailures.Text(ex));
        }
    }
    /// <summary>
    /// Rebuilds only the categories that contain the item; all other category objects keep their
    /// identity.
    /// </summary>
    private static IReadOnlyList<CategorySummary> MapDish(IReadOnlyList<CategorySummary> cats, string itemId, Func<DishSummary, DishSummary> patch)
        => cats.Select(c => !c.Items.Any(d => d.Id == itemId)
            ? c
            : c with { Items = c.Items.Select(d => d.Id == itemId ? patch(d) : d).ToList() }).ToList();

    /// <summary>
    /// Copies the edited display fields over the summary. For an existing dish, sort order and
    /// category stay as they are.
    /// </summary>
    private static IReadOnlyList<CategorySummary> WithDish(IReadOnlyList<CategorySummary> cats, EditableDish d, string categoryId, bool isNew) {
        DishSummary Patch(DishSummary s) => s with {
            Name = d.Name, NameTranslations = d.NameTranslations, Price = d.Price, Status = d.Status,
            ImageCount = d.ImageCount, ImageVersion = d.ImageVersion, Stoplist = d.Stoplist,
            StoplistUntil = d.StoplistUntil, LocationPrices = d.LocationPrices,
        };
        if (!isNew) return MapDish(cats, d.Id, Patch);
        // A new dish starts from a blank summary that Patch fills, including Status. If categoryId
        // is not on screen, no row is added.
        var row = Patch(new DishSummary(d.Id, d.Name, d.NameTranslations, null, "active", d.SortOrder, categoryId, 0, null, false, null, null, null, null));
        return cats.Select(c => c.Id == categoryId ? c with { Items = [.. c.Items, row] } : c).ToList();
    }

    // ——— членство в местах и стопы опций ———

    async Task<EditableDish> IMembershipApi.LoadDishAsync(string itemId, CancellationToken ct)
        => await S.Menu.LoadDishAsync(itemId, FindDish(itemId), ct);
    /// <summary>
    /// Reduces the write result to its Success flag for the interface.
    /// </summary>
    public async Task<bool> WriteFullAsync(string categoryId, string itemId, JsonObject menuItem, CancellationToken ct = default)
        => (await S.Menu.UpdateDishFullAsync(categoryId, itemId, menuItem, ct)).Success;
    public string NowIso() => S.Env.NowIso();

    /// <summary>
    /// Returns the written location prices, a patch to show, an error reason, and a flag that is
    /// true when the change went to the offline queue instead of being written.
    /// </summary>
    public async Task<(IReadOnlyDictionary<string, double>?, IReadOnlyDictionary<string, double?>, string?, bool)> SetDishMembershipAsync(
        string itemId, string categoryId, string locationId, bool member, double? restorePrice, Action<string> onNotLanded) {
        var seq = _membershipSeq[itemId] = _membershipSeq.GetValueOrDefault(itemId) + 1;
        // With an entry for this item and location already queued, the new change is queued behind
        // it so the two cannot reach the server in the wrong order.
        if (MyMembershipOutbox.Any(q => q.ItemId == itemId && q.LocationId == locationId)) {
            QueueMembership(itemId, categoryId, locationId, member, restorePrice);
            return (null, new Dictionary<string, double?>(), null, true);
        }
        // Writes to one item are spaced by MenuMembership.WriteDelay, which works from the last
        // successful write time.
        var delay = MenuMembership.WriteDelay(_lastMembershipWriteMs.TryGetValue(itemId, out var last) ? last : null, NowMs);
        if (delay > 0) await Task.Delay(TimeSpan.FromMilliseconds(delay));
        (IReadOnlyDictionary<string, double>, IReadOnlyDictionary<string, double?>) written;
        try {
            written = await MembershipWriter.WriteAsync(this, itemId, categoryId, locationId, member, restorePrice, S.Life);
            _lastMembershipWriteMs[itemId] = NowMs;
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            S.Log.Warn("menu", "членство не записано: " + itemId, ex);
            var patch = MenuMembership.Patch(locationId, member, null, restorePrice);
            // When offline, the request is queued only if no newer request for this item arrived
            // during the await; the screen gets the patch either way.
            if (IsOfflineFailure(ex)) {
                if (_membershipSeq.GetValueOrDefault(itemId) == seq)
                    QueueMembership(itemId, categoryId, locationId, member, restorePrice);
                return (null, patch, null, true);
            }
            // An exception that the writer marks offline but the outbox does not classify as
            // offline is not queued. It is reported with the offline wording as a failure.
            var reason = ex is MembershipWriteException { Offline: true } ? OptionStopLabels.OfflineReason : ReadFailures.Text(ex);
            return (null, patch, reason, false);
        }
        // After a successful write the categories reload, a delayed landing check starts, and any
        // card queues waiting for this owner are flushed, since the network is evidently up.
        _ = RefreshAsync();
        _ = VerifyLandedAsync();
        if (HasCardQueues) FlushCardQueues(false);
        return (written.Item1, written.Item2, null, false);

        async Task VerifyLandedAsync() {
            // Waits 21.5 seconds and then gives up silently if a newer membership request for the
            // item has been made.
            await Task.Delay(TimeSpan.FromMilliseconds(21_500));
            if (_membershipSeq.GetValueOrDefault(itemId) != seq) return;
            // Only an explicit false triggers the callback and a reload; any other outcome is left
            // alone.
            if (await MembershipWriter.LandedAsync(this, itemId, locationId, member, S.Life) == false) {
                onNotLanded(CardAvailabilityText.ForLocale(S.Locale).MemberNotLanded);
                _ = RefreshAsync();
            }
        }
    }

    // Очередь общая для организации, но отправлять, показывать и удалять
    // надо только свои записи.
    private OfflineQueueStore<QueuedMembership>? _membershipStore;
    private IReadOnlyList<BrareTec.Menu.QueuedMembership>? _membershipOutbox;
    private bool _membershipFlushing;
    /// <summary>
    /// Sequence number of the newest quick edit per item. Async writes and checks compare against
    /// it to find out whether a later edit has taken over the item.
    /// </summary>
    private readonly Dictionary<string, long> _itemEditSeq = new();


    private OfflineQueueStore<QueuedMembership> MembershipStore => _membershipStore
        ??= new OfflineQueueStore<QueuedMembership>(System.IO.Path.Combine(S.Layout.Root, "membership-outbox.json"), MembershipOutbox.Encode, MembershipOutbox.Decode);

    private OfflineQueueStore<QueuedOptionStop>? _optionStore;
    private IReadOnlyList<BrareTec.Menu.QueuedOptionStop>? _optionOutbox;
    private bool _optionFlushing;
    /// <summary>
    /// Set when a flush is requested while one is running, so the finally block starts another pass
    /// instead of losing the request.
    /// </summary>
    private bool _optionFlushAgain;
    private OfflineQueueStore<QueuedOptionStop> OptionStore => _optionStore
        ??= new OfflineQueueStore<QueuedOptionStop>(System.IO.Path.Combine(S.Layout.Root, "option-stop-outbox.json"), OptionStopOutbox.Encode, OptionStopOutbox.Decode);

    private IReadOnlyList<QueuedMembership> AllMembershipOutbox => _membershipOutbox ??= MembershipStore.Load();
    private IReadOnlyList<BrareTec.Menu.QueuedOptionStop> AllOptionOutbox => _optionOutbox ??= OptionStore.Load();

    public IReadOnlyList<BrareTec.Menu.QueuedMembership> MyMembershipOutbox {
        get { return S.OwnerSub.Length == 0 ? new List<BrareTec.Menu.QueuedMembership>() : AllMembershipOutbox.Where(q => q.Owner == S.OwnerSub).ToList(); }
    }

    public IReadOnlyList<BrareTec.Menu.QueuedOptionStop> MyOptionOutbox {
        get { return S.OwnerSub.Length == 0 ? new List<BrareTec.Menu.QueuedOptionStop>() : AllOptionOutbox.Where(q => q.Owner == S.OwnerSub).ToList(); }
    }

    public bool HasCardQueues => MyMembershipOutbox.Count > 0 || MyOptionOutbox.Count > 0;

    /// <summary>Ждёт ли членство позиции в месте отправки из офлайн-очереди; null — владелец неизвестен.</summary>
    public bool? MembershipQueuedFor(string itemId, string locationId) => S.OwnerSub.Length == 0
        ? null
        : MembershipOutbox.Pending(AllMembershipOutbox, S.OwnerSub, itemId, locationId);
    public IReadOnlyList<OptionStopEdit> QueuedOptionStops(string itemId) => MyOptionOutbox
        .Where(q => q.ItemId == itemId)
        .Select(OptionStopOutbox.ToEdit).ToList();

    /// <summary>
    /// Unlike SaveOutbox, both card-queue saves also raise Changed, so each removal during a flush
    /// redraws the view.
    /// </summary>
    private void SaveMembershipOutbox(IReadOnlyList<BrareTec.Menu.QueuedMembership> list) {
        _membershipOutbox = list;
        MembershipStore.Save(list);
        Raise();
    }
    private void SaveOptionOutbox(IReadOnlyList<BrareTec.Menu.QueuedOptionStop> list) {
        _optionOutbox = list;
        OptionStore.Save(list);
        Raise();
    }
    private static bool IsOfflineFailure(Exception e) => BrareTec.Menu.MenuOutbox.IsOfflineError(e);

    /// <summary>
    /// WasMember is recorded as the opposite of the requested state. The name is empty when the
    /// dish is not on screen.
    /// </summary>
    private void QueueMembership(string itemId, string categoryId, string locationId, bool member, double? restorePrice) {
        var dish = FindDish(itemId);
        var name = dish != null ? DishTitle(dish) : "";
        SaveMembershipOutbox(MembershipOutbox.Enqueue(AllMembershipOutbox, new QueuedMembership {
            ItemId = itemId,
            Owner = S.OwnerSub,
            Name = name,
            CategoryId = categoryId,
            LocationId = locationId,
            Member = member,
            WasMember = !member,
            RestorePrice = restorePrice,
            QueuedAtMs = NowMs,
        }));
        WatchNetwork();
    }
    private void QueueOptionStop(string itemId, string categoryId, string itemName, string label, OptionStopEdit edit, OptionStopEdit inverse) {
        SaveOptionOutbox(OptionStopOutbox.Enqueue(AllOptionOutbox, OptionStopOutbox.Of(itemId, S.OwnerSub, itemName, label, categoryId, edit, inverse, NowMs)));
        WatchNetwork();
    }
    /// <summary>
    /// Each queue is started only when this owner has entries in it. The tasks are not awaited.
    /// </summary>
    private void FlushCardQueues(bool manual) {
        if (MyMembershipOutbox.Count > 0) _ = FlushMembershipOutboxAsync(manual);
        if (MyOptionOutbox.Count > 0) _ = FlushOptionOutboxAsync(manual);
    }
    private void RemoveQueuedMembership(QueuedMembership q)
        => SaveMembershipOutbox(AllMembershipOutbox
            .Where(x => x.ItemId != q.ItemId || x.LocationId != q.LocationId || x.Owner != S.OwnerSub).ToList());
    private void RemoveQueuedOptionStop(QueuedOptionStop q)
        => SaveOptionOutbox(AllOptionOutbox
            .Where(x => x.ItemId != q.ItemId || x.Key != q.Key || x.Owner != S.OwnerSub).ToList());

    /// <summary>
    /// Same shape as the dish flush, but per item and location. An unknown canon drops the entry
    /// outright, and only a flush that sent something reloads the categories.
    /// </summary>
    public async Task FlushMembershipOutboxAsync(bool manual = false) {
        if (MyMembershipOutbox.Count == 0 || _membershipFlushing) return;
        _membershipFlushing = true;
        try {
            var sent = 0;
            var dropped = new List<string>();
            var t = CardAvailabilityText.ForLocale(S.Locale);
            foreach (var q in MyMembershipOutbox) {
                EditableDish canon;
                try {
                    canon = await S.Menu.LoadDishAsync(q.ItemId, null, S.Life);
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                    S.Log.Warn("menu", "очередь членства: канон не прочитан, сети всё ещё нет? " + q.ItemId, ex);
                    if (manual) _home.Toast(Labels.QueuedStillOffline);
                    return;
                }
                // Entries are matched by item and location, because one item can have separate
                // queued changes for several locations.
                var fresh = MyMembershipOutbox.FirstOrDefault(x => x.ItemId == q.ItemId && x.LocationId == q.LocationId);
                if (fresh == null) continue;
                var title = fresh.Name.Length > 0 ? fresh.Name : q.ItemId;
                if (canon.CanonUnknown) {
                    RemoveQueuedMembership(q);
                    dropped.Add(title);
                    continue;
                }
                // Write and Landed end with continue; every other verdict falls through to the
                // removal and the dropped list below.
                switch (MembershipOutbox.VerdictOf(fresh, canon.LocationPrices, NowMs)) {
                    case MenuOutbox.Verdict.Write: {
                        // The same spacing is applied as for live writes, so a queued change
                        // cannot crowd a recent write for the same item.
                        var delay = MenuMembership.WriteDelay(_lastMembershipWriteMs.TryGetValue(q.ItemId, out var last) ? last : null, NowMs);
                        if (delay > 0) await Task.Delay(TimeSpan.FromMilliseconds(delay));
                        try {
                            await MembershipWriter.WriteAsync(this, q.ItemId, fresh.CategoryId, fresh.LocationId, fresh.Member, fresh.RestorePrice, S.Life);
                            _lastMembershipWriteMs[q.ItemId] = NowMs;
                        } catch (Exception ex) when (ex is not OperationCanceledException) {
                            if (IsOfflineFailure(ex)) {
                                if (manual) _home.Toast(Labels.QueuedStillOffline);
                                return;
                            }
                            // Failures other than offline remove the entry and toast the
                            // location's display name, or its id when the location is not known.
                            RemoveQueuedMembership(q);
                            var loc = S.Locations.FirstOrDefault(l => l.Id == fresh.LocationId)?.DisplayName ?? fresh.LocationId;
                            _home.Toast(title + " — " + CardAvailabilityText.Fill(t.MemberNotSaved, ("loc", loc), ("reason", ReadFailures.Text(ex))));
                            continue;
                        }
                        sent++;
                        RemoveQueuedMembership(q);
                        continue;
                    }
                    case MenuOutbox.Verdict.Landed:
                        RemoveQueuedMembership(q);
                        continue;
                }
                RemoveQueuedMembership(q);
                dropped.Add(title);
            }
            if (dropped.Count > 0)
                _home.Toast(MenuLabels.Fill(Labels.QueuedDropped, ("names", string.Join(", ", dropped.Take(3)) + (dropped.Count > 3 ? "…" : ""))));
            else if (sent > 0)
                _home.Toast(MenuLabels.Fill(Labels.QueuedSent, ("n", sent)));
            if (sent > 0) _ = RefreshAsync();
        } finally {
            _membershipFlushing = false;
            Raise();
        }
    }
    /// <summary>
    /// A call that arrives during a flush only sets _optionFlushAgain and returns at once.
    /// </summary>
    public async Task FlushOptionOutboxAsync(bool manual = false) {
        if (MyOptionOutbox.Count == 0) return;
        if (_optionFlushing) {
            _optionFlushAgain = true;
            return;
        }
        _optionFlushing = true;
        _optionFlushAgain = false;
        try {
            var sent = 0;
            var dropped = new List<string>();
            var t = OptionStopLabels;
            foreach (var q in MyOptionOutbox) {
                JsonObject? canon;
                try {
                    canon = await LoadCanonAsync(q.ItemId, S.Life);
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                    S.Log.Warn("menu", "очередь опций: канон не прочитан, сети всё ещё нет? " + q.ItemId, ex);
                    if (manual) _home.Toast(Labels.QueuedStillOffline);
                    return;
                }
                var fresh = MyOptionOutbox.FirstOrDefault(x => x.ItemId == q.ItemId && x.Key == q.Key);
                if (fresh == null) continue;
                // The title joins the dish name and option label, skipping blank parts, and falls
                // back to the item id when both are blank.
                var title = string.Join(" · ", new[] { fresh.Name, fresh.Label }.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (title.Length == 0) title = q.ItemId;
                // A canon read that returned no object drops the entry, since there is nothing to
                // compare the queued stop against.
                if (canon == null) {
                    RemoveQueuedOptionStop(q);
                    dropped.Add(title);
                    continue;
                }
                switch (OptionStopOutbox.VerdictOf(fresh, OptionStops.Parse(canon), NowMs)) {
                    case MenuOutbox.Verdict.Write:
                        try {
                            await OptionStopWriter.WriteAsync(this, q.ItemId, fresh.CategoryId, OptionStopOutbox.ToEdit(fresh), S.Life);
                        } catch (Exception ex) when (ex is not OperationCanceledException) {
                            if (IsOfflineFailure(ex)) {
                                if (manual) _home.Toast(Labels.QueuedStillOffline);
                                return;
                            }
                            RemoveQueuedOptionStop(q);
                            _home.Toast(OptionStopText.Fill(t.NotSaved, ("name", title), ("reason", ReadFailures.Text(ex))));
                            continue;
                        }
                        sent++;
                        RemoveQueuedOptionStop(q);
                        continue;
                    case MenuOutbox.Verdict.Landed:
                        RemoveQueuedOptionStop(q);
                        continue;
                }
                RemoveQueuedOptionStop(q);
                dropped.Add(title);
            }
            if (dropped.Count > 0)
                _home.Toast(MenuLabels.Fill(Labels.QueuedDropped, ("names", string.Join(", ", dropped.Take(3)) + (dropped.Count > 3 ? "…" : ""))));
            else if (sent > 0)
                _home.Toast(MenuLabels.Fill(Labels.QueuedSent, ("n", sent)));
            if (sent > 0) _ = RefreshAsync();
        } finally {
            _optionFlushing = false;
            Raise();
            // A request noted during this pass starts a new non-manual pass after the flag is
            // cleared.
            if (_optionFlushAgain) {
                _optionFlushAgain = false;
                _ = FlushOptionOutboxAsync(false);
            }
        }
    }

    public OptionStopText OptionStopLabels => OptionStopText.ForLocale(S.Locale);
    public DateTimeOffset Now => S.Env.Clock.GetUtcNow();
    public string? SelectedLocationId => S.Selected?.Id;
    /// <summary>
    /// Reads the stored dish document directly by a key built from the owner id. The result is
    /// whatever ParseObject makes of it.
    /// </summary>
    public async Task<JsonObject?> LoadCanonAsync(string itemId, CancellationToken ct = default) {
        var ownerId = await S.Env.OwnerIdAsync(ct);
        return BusinessEnv.ParseObject(await S.Env.ReadOrNullAsync(MenuRepository.DishKey(ownerId, itemId), ct));
    }
    public async Task<bool> WriteDeltaAsync(string categoryId, string itemId, JsonObject delta, CancellationToken ct = default)
        => (await S.Menu.UpdateDishDeltaAsync(categoryId, itemId, delta, ct)).Success;

    /// <summary>Запись стопа опции; без сети — в офлайн-очередь.</summary>
    public async Task<(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? Shown, bool ManualVerify)> WriteOptionStopAsync(string itemId, string categoryId, string itemName, string label, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> shown, OptionStopEdit edit) {
        var inv = OptionStops.Inverse(shown, edit);
        var key = itemId + "|" + edit.Key;
        var seq = _optionStopSeq[key] = _optionStopSeq.GetValueOrDefault(key) + 1;
        // Any queued option stop for the same item, whatever its key, sends this one to the queue
        // too, keeping all option stops for an item in order.
        if (MyOptionOutbox.Any(q => q.ItemId == itemId)) {
            QueueOptionStop(itemId, categoryId, itemName, label, edit, inv);
            return (null, true);
        }
        try {
            var outcome = await OptionStopWriter.WriteAsync(this, itemId, categoryId, edit, S.Life);
            if (HasCardQueues) FlushCardQueues(false);
            return (outcome, false);
        } catch (Exception ex) when (ex is not OperationCanceledException && IsOfflineFailure(ex)) {
            S.Log.Warn("menu", "стоп опции ждёт сети: " + itemId + " " + edit.Key, ex);
            // The stop is queued only if no newer write for the same item and option key started
            // during the await.
            if (_optionStopSeq.GetValueOrDefault(key) == seq) QueueOptionStop(itemId, categoryId, itemName, label, edit, inv);
            return (null, true);
        }
    }
    /// <summary>Проверка через 21,5 с: легла ли запись стопа опции в канон.</summary>
    public async Task<(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Shown, bool ManualVerify)?>
        VerifyOptionStopAsync(string itemId, OptionStopEdit edit) {
        await Task.Delay(TimeSpan.FromMilliseconds(21_500));
        return await OptionStopWriter.VerifyAsync(this, itemId, edit, S.Life);
    }

    // ——— счётчики порций ———

    public PortionsController PortionCounters {
        get {
            var p = PortionsHub.GetValue(S, s => new PortionsController(new SessionPortionsStore(s.Env), s.Env.Clock, 5));
            if (!_portionsHooked) {
                _portionsHooked = true;
                p.Changed += () => _home.Dispatcher.BeginInvoke(new Action(() => {
                    WatchExhausted();
                    Raise();
                }));
            }
            return p;
        }
    }
    public PortionsText PortionsLabels => PortionsText.ForLocale(S.Locale);
    public PortionsEntry SelectedPortions {
        get {
            var loc = S.Selected?.Id;
            return loc == null ? PortionsEntry.Empty : PortionCounters.EntryOf(loc);
        }
    }
    /// <summary>
    /// Null when the entry for the location is missing or not yet known, so the view can tell
    /// unknown apart from no counter.
    /// </summary>
    public PortionCounter? PortionsOf(string itemId) {
        var entry = SelectedPortions;
        if (entry == null || !entry.Known) return null;
        return entry.Of(itemId);
    }
    public void RefreshPortions() {
        var loc = S.Selected?.Id;
        if (string.IsNullOrEmpty(loc)) return;
        _ = GuardPortions(PortionCounters.RefreshAsync(loc, S.Life));
    }
    private async Task GuardPortions(Task t) {
        try { await t; } catch (OperationCanceledException) { } catch (Exception ex) { S.Log.Warn("menu", "порции", ex); }
    }
    /// <summary>
    /// The first call for a location only records which counters are exhausted. Later calls reload
    /// the categories when an item has newly run out. Example: seen {a} and now {a, b} reloads; now
    /// {} does not.
    /// </summary>
    private void WatchExhausted() {
        var loc = S.Selected?.Id;
        var entry = SelectedPortions;
        if (loc == null || !entry.Known) return;
        var exhausted = entry.CountersMap.Where(kv => kv.Value.Exhausted).Select(kv => kv.Key).ToHashSet();
        if (_portionsSeenLocation != loc) {
            _portionsSeenLocation = loc;
            _portionsSeenOut = exhausted;
            return;
        }
        var seen = _portionsSeenOut;
        _portionsSeenOut = exhausted;
        if (seen != null && exhausted.Except(seen).Any()) _ = RefreshAsync();
    }
    public void SetPortions(DishSummary dish, int? count) {
        var lid = S.Selected?.Id;
        if (string.IsNullOrEmpty(lid)) return;
        // The callback gets the previous counter and does nothing unless that counter was
        // exhausted.
        _ = GuardPortions(PortionCounters.SetAsync(lid, dish.Id, count, null, prev => {
            if (prev?.Exhausted != true) return;
            // Счётчик был исчерпан: снять стоп, поставленный только здесь.
            _home.Dispatcher.BeginInvoke(new Action(() => {
                var current = FindDish(dish.Id) ?? dish;
                // When the dish has no entry for this location, a copy gets a null entry for it
                // before StopStateOf runs, so the stop state is judged as if the location were
                // listed.
                var scoped = current.StoplistByLocation.ContainsKey(lid)
                    ? current
                    : current with { StoplistByLocation = new Dictionary<string, string>(current.StoplistByLocation) { [lid] = null! } };
                var stop = StopStateOf(scoped);
                // The stop is lifted without an undo offer, and only when its scope is this
                // location.
                if (stop != null && stop.Scope == StopScope.Here) QuickRestore(scoped, false);
            }));
        }, S.Life));
    }

    public bool LoadFailed { get; private set; }
    /// <summary>Последняя незаписанная правка: позиция, текст и время.</summary>
    public (string Item, string Text, long AtMs)? LastNotSaved { get; private set; }
    private void NoteNotSaved(DishSummary dish, string? reason = null) {
        // С причиной — фраза из строк каталога с подставленной причиной;
        // без причины — прежняя фраза по имени.
        var text = string.IsNullOrWhiteSpace(reason)
            ? MenuLabels.Fill(Labels.NotSaved, ("name", DishTitle(dish)))
            : CatalogPatchText.Fill(CatalogPatchText.ForLocale(S.Locale).NotSaved,
                ("name", DishTitle(dish)), ("reason", reason));
        LastNotSaved = (dish.Id, text, NowMs);
        _home.Toast(text);
        Raise();
    }

    // ——— быстрые правки: стоп, стоп-лист на потом, восстановление, цена ———

    /// <summary>Открытая отмена последней правки; null — отменять нечего.</summary>
    public UndoOffer? Undo { get; private set; }

    public MenuLabels Labels => MenuLabels.ForLocale(S.Locale);
    /// <summary>
    /// Unix milliseconds from the session clock, the time base for all pending-edit expiry and
    /// write spacing.
    /// </summary>
    private long NowMs => S.Env.Clock.GetUtcNow().ToUnixTimeMilliseconds();
    private string? LocationId => S.Selected?.Id;
    public StopTerm DefaultTerm => StopTerms.FromWire(S.Prefs.StopTerm);
    public int ActiveLocationCount => S.Locations.Count(l => l.Active);
    public bool MultiLocation => ActiveLocationCount > 1;
    /// <summary>
    /// With more than one active location, a quick stop defaults to this location only.
    /// </summary>
    public StopScope DefaultScope => MultiLocation ? StopScope.Here : StopScope.Everywhere;
    public StopState? StopStateOf(DishSummary d) => MenuQuick.StopStateOf(d, LocationId, NowMs);
    public int OtherLocalStops(DishSummary d) => MenuQuick.OtherLocalStops(d, LocationId, NowMs);
    public double? PriceOf(DishSummary d) => MenuQuick.EffectivePrice(d, LocationId);
    public bool PriceIsLocationOnly(DishSummary d) => MenuQuick.PriceIsLocationOnly(d, LocationId);
    public StopTerm? TermOf(string? until) => MenuQuick.TermOf(until, S.Selected?.Timezone, NowMs);

    /// <summary>
    /// Falls back from the localized name to the base name, and then to an em dash, so the title is
    /// never blank.
    /// </summary>
    public string DishTitle(DishSummary d) {
        var localized = Localize.Localized(d.Name, d.NameTranslations, S.Locale);
        if (!string.IsNullOrWhiteSpace(localized)) return localized;
        if (!string.IsNullOrWhiteSpace(d.Name)) return d.Name;
        return "—";
    }
    /// <summary>
    /// The scope suffix is added only when several locations are active, because otherwise it
    /// carries no information.
    /// </summary>
    public string StopLine(StopScope scope, string? until) {
        var l = Labels;
        var phrase = TermPhrase(until);
        if (!MultiLocation) return phrase;
        return phrase + " · " + (scope == StopScope.Here ? l.ScopeHere : l.ScopeEverywhere);
    }
    /// <summary>
    /// An unknown locale name falls back to the invariant culture instead of throwing.
    /// </summary>
    private CultureInfo Culture() {
        try {
            return CultureInfo.GetCultureInfo(S.Locale);
        } catch (CultureNotFoundException) {
            return CultureInfo.InvariantCulture;
        }
    }
    /// <summary>
    /// Falls back to the machine's local time zone id when the selected location has none.
    /// </summary>
    public string TimeZoneName {
        get {
            var tz = S.Selected?.Timezone;
            return string.IsNullOrEmpty(tz) ? TimeZoneInfo.Local.Id : tz;
        }
    }
    public string Currency => S.Selected?.Currency ?? "";
    public string SelectedLocationName => S.Selected?.DisplayName ?? "";
    public int StoppedCount => _categories.SelectMany(c => c.Items).Count(d => StopStateOf(d) != null);

    /// <summary>
    /// `until` is computed from the term in the selected location's time zone.
    /// </summary>
    public void QuickStop(DishSummary dish, StopTerm? term = null, StopScope? scope = null, bool offerUndo = true) {
        var t = term ?? DefaultTerm;
        var s = scope ?? DefaultScope;
        var until = MenuQuick.UntilFor(t, S.Selected?.Timezone, NowMs);
        var edit = MenuQuick.StopEdit(dish, LocationId, s, until, NowMs);
        // Choosing a term other than the saved default makes it the new default for later stops.
        if (t != DefaultTerm) S.Prefs.StopTerm = StopTerms.Wire(t);
        Commit(dish, edit, offerUndo ? UndoKind.Stop : null,
            MenuLabels.Fill(Labels.StoppedToast, ("name", DishTitle(dish))), StopLine(s, until));
    }
    public void QuickRestore(DishSummary dish, bool offerUndo = true) {
        var stop = StopStateOf(dish);
        if (stop == null) return;
        var edit = MenuQuick.RestoreEdit(dish, LocationId, stop, NowMs);
        Commit(dish, edit, offerUndo ? UndoKind.Restore : null,
            MenuLabels.Fill(Labels.RestoredToast, ("name", DishTitle(dish))), null);
    }
    public void QuickPrice(DishSummary dish, double price, bool offerUndo = true) {
        var edit = MenuQuick.PriceEdit(dish, LocationId, price, NowMs);
        // The old price is the effective price here, or a dash when there is none. Trim drops the
        // trailing space when the currency is empty.
        var old = PriceOf(dish) is { } p ? MenuQuick.FormatNumber(p) : "—";
        var message = MenuLabels.Fill(Labels.PriceToast,
            ("name", DishTitle(dish)),
            ("old", old),
            ("new", (MenuQuick.FormatNumber(price) + " " + Currency).Trim()));
        Commit(dish, edit, offerUndo ? UndoKind.Price : null, message, null);
    }
    /// <summary>
    /// Any open offer is withdrawn, and each restore runs without its own undo.
    /// </summary>
    public void RestoreAllStops() {
        Undo = null;
        // ToList takes a snapshot first, because every QuickRestore replaces _categories.
        foreach (var d in _categories.SelectMany(c => c.Items).Where(d => StopStateOf(d) != null).ToList())
            QuickRestore(d, false);
        Raise();
    }
    public void DismissUndo(long? id = null) {
        if (Undo == null) return;
        if (id is { } expected && Undo.Id != expected) return;
        Undo = null;
        Raise();
    }
    /// <summary>
    /// ShowOutbox runs first, so queued edits are in _pending before the overlay is built.
    /// </summary>
    private void PublishCategories(IReadOnlyList<CategorySummary> loaded) {
        ShowOutbox();
        // Overlay returns the categories with pending edits applied and the pending edits that
        // should still be kept; only those survive.
        var (shown, pending) = MenuQuick.Overlay(loaded, _pending, NowMs);
        _pending = new Dictionary<string, PendingEdit>(pending);
        _categories = shown;
    }
    /// <summary>
    /// With keep, the edit is merged into any overlay already held for the item; without keep, the
    /// overlay is dropped. Either way the edit is applied to the shown list at once.
    /// </summary>
    private void ShowEdit(string itemId, PendingEdit edit, bool keep) {
        if (keep)
            _pending[itemId] = _pending.TryGetValue(itemId, out var held) ? held.MergedWith(edit) : edit;
        else
            _pending.Remove(itemId);
        _categories = MapDish(_categories, itemId, d => MenuQuick.Apply(d, edit));
        Raise();
    }
    private DishSummary Current(DishSummary dish) => FindDish(dish.Id) ?? dish;

    /// <summary>
    /// Shows the edit at once, optionally opens an undo offer, then either queues the edit behind
    /// existing offline entries or writes it in the background and checks the outcome.
    /// </summary>
    private void Commit(
            DishSummary dish,
            PendingEdit edit,
            UndoKind? undo,
            string message,
            string? detail)
    {
        // The inverse must be taken from the dish before ShowEdit changes it, or undo would
        // restore the edited value.
        var inverse = MenuQuick.Inverse(dish, edit, NowMs);
        ShowEdit(dish.Id, edit, keep: true);
        var seq = ++_quickSeq;
        // Marks this edit as the newest for the item. Older writes still in flight then leave the
        // screen and queue alone.
        _itemEditSeq[dish.Id] = seq;

        long? offerId = null;
        // A new offer replaces any previous one. Its action applies the inverse to the current
        // dish with a five-minute lifetime and no further undo.
        if (undo is { } u)
        {
            var id = ++_offerSeq;
            offerId = id;
            Undo = new UndoOffer(id, dish.Id, u, message, detail,
                () =>
                {
                    Undo = null;
                    Commit(Current(dish), inverse with { ExpiresAtMs = NowMs + 5 * 60_000 }, null, "", null);
                });
            Raise();
        }
        // Пока по позиции есть очередь, новая правка встаёт за ней.
        if (IsQueued(dish.Id)) {
            QueueOffline(dish, edit, inverse);
            return;
        }
        // The write is started and not awaited, so the caller returns as soon as the edit is
        // visible.
        _ = WriteAndSettleAsync();

        async Task WriteAndSettleAsync()
        {
            SignalResult w;
            try {
                w = await WriteSpacedAsync(dish, edit);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Офлайн не ошибка, а очередь: сдвиг показан и удержан до сети.
                if (IsOfflineRead(ex))
                {
                    // An offline failure is queued only if this is still the item's newest edit,
                    // or if the item already has queued entries that this edit must join.
                    if (_itemEditSeq.GetValueOrDefault(dish.Id) == seq || IsQueued(dish.Id))
                        QueueOffline(dish, edit, inverse);
                    return;
                }
                w = new SignalResult(false, "failed", null, ReadFailures.Text(ex), null);
            }
            if (!w.Success)
            {
                S.Log.Warn("menu",
                    $"быстрая правка не записана: {dish.Id} ({w.Error ?? w.Reason ?? w.DeliveryStatus})");
                // Сдвиг не лёг — на экран возвращается прежнее значение.
                if (_itemEditSeq.GetValueOrDefault(dish.Id) == seq)
                    ShowEdit(dish.Id, inverse, keep: false);
                // Only the offer created by this edit is withdrawn; a newer offer stays open.
                if (offerId is { } oid) DismissUndo(oid);
                NoteNotSaved(dish, w.Error ?? w.Reason);
                return;
            }
            // Only the globally newest edit reloads now; the later price check may reload again.
            if (seq == _quickSeq) _ = RefreshAsync();
            await SettleAsync(dish, edit, inverse, seq, retry: true);
        }
    }

    private async Task<SignalResult> WriteSpacedAsync(DishSummary dish, PendingEdit edit) {
        // Entries are created on first use and reused for every later write to the same item.
        if (!_itemWrites.TryGetValue(dish.Id, out var gate))
            _itemWrites[dish.Id] = gate = new SemaphoreSlim(1, 1);
        await gate.WaitAsync();
        try {
            if (edit.HasPrice) {
                // A price write too soon after the previous one waits for the delay from
                // MenuQuick.PriceWriteDelay.
                var delay = MenuQuick.PriceWriteDelay(_lastPriceWriteMs.TryGetValue(dish.Id, out var last) ? last : null, NowMs);
                if (delay > 0) {
                    await Task.Delay(TimeSpan.FromMilliseconds(delay));
                    // The overlay is extended by five minutes after the wait, so it does not
                    // expire while the write is still pending.
                    if (_pending.TryGetValue(dish.Id, out var held))
                        _pending[dish.Id] = held with { ExpiresAtMs = NowMs + 5 * 60_000 };
                }
            }
            SignalResult r;
            // The global gate is taken inside the per-item gate, so the per-item wait and any
            // price delay do not hold up other items.
            await _quickWrites.WaitAsync();
            try {
                r = await WriteQuickAsync(dish, edit);
            } finally {
                _quickWrites.Release();
            }
            // The time is recorded only for successful price writes, so a failed write does not
            // delay the next attempt.
            if (edit.HasPrice && r.Success) _lastPriceWriteMs[dish.Id] = NowMs;
            return r;
        } finally {
            gate.Release();
        }
    }
    /// <summary>
    /// Reads the canon first, so the updates are built against the server's current location prices
    /// and not the screen's.
    /// </summary>
    private async Task<SignalResult> WriteQuickAsync(DishSummary dish, PendingEdit edit) {
        EditableDish canon;
        try {
            canon = await S.Menu.LoadDishAsync(dish.Id, FindDish(dish.Id), S.Life);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // An offline read becomes OfflineWriteException, which Commit recognises as offline
            // and sends to the queue. Other read failures become a failed result.
            if (IsOfflineRead(ex))
                throw new OfflineWriteException("menu item " + dish.Id + ": canon unreadable offline", ex);
            return new SignalResult(false, "failed", null, ReadFailures.Text(ex), null);
        }
        var updates = MenuQuick.UpdatesOf(edit, canon.LocationPrices);
        // The category comes from the summary, then from the canon, and is empty when neither has
        // one.
        var categoryId = dish.CategoryId ?? canon.CategoryId ?? "";
        // Without raw canon JSON, the updates are merged into a full rebuilt item and written
        // whole.
        if (canon.Raw == null)
            return await S.Menu.UpdateDishFullAsync(categoryId, dish.Id,
                MenuQuick.MergeUpdates(DishCodec.ToMenuItemJson(canon, S.Env.NowIso(), canon), updates), S.Life);
        return await S.Menu.UpdateDishDeltaAsync(categoryId, dish.Id, updates, S.Life);
    }
    /// <summary>
    /// Waits 21.5 seconds and then, for price edits that are still the item's newest, reads the
    /// canon again to see whether the old price came back.
    /// </summary>
    private async Task SettleAsync(DishSummary dish, PendingEdit edit, PendingEdit inverse, long seq, bool retry)
    {
        await Task.Delay(TimeSpan.FromMilliseconds(21_500));
        if (edit.HasPrice && _itemEditSeq.GetValueOrDefault(dish.Id) == seq) {
            EditableDish? canon = null;
            // A failed read leaves canon null, which skips the check without reporting anything.
            try { canon = await S.Menu.LoadDishAsync(dish.Id, null, S.Life); } catch (Exception ex) when (ex is not OperationCanceledException) {}
            // The check needs raw, known canon. Prior means the canon still shows the price from
            // before the edit.
            if (canon != null && canon.Raw != null && !canon.CanonUnknown
                && MenuQuick.PriceLandingOf(canon.Price, canon.LocationPrices, edit, inverse.Price) == MenuQuick.PriceLanding.Prior) {
                S.Log.Warn("menu", $"быстрая цена затёрта сервером: {dish.Id} (повтор={retry})");
                if (retry) {
                    // The edit is shown again for five minutes and written once more; a successful
                    // retry is checked again with retry off, and that second pass handles the
                    // reload.
                    ShowEdit(dish.Id, edit with { ExpiresAtMs = NowMs + 5 * 60_000 }, keep: true);
                    SignalResult r;
                    try {
                        r = await WriteSpacedAsync(dish, edit);
                    } catch (Exception ex) when (ex is not OperationCanceledException) {
                        r = new SignalResult(false, "failed", null, null, null);
                    }
                    if (r.Success) { await SettleAsync(dish, edit, inverse, seq, retry: false); return; }
                }
                // The price did not hold after one retry, or the retry write failed, so the old
                // price goes back on screen and the failure is recorded.
                ShowEdit(dish.Id, inverse, keep: false);
                NoteNotSaved(dish);
            }
        }
        if (seq == _quickSeq) _ = RefreshAsync();
    }

    public string TermPhrase(string? until)
    {
        var l = Labels;
        var whenRaw = MenuQuick.DescribeReturn(until, S.Selected?.Timezone, NowMs, Culture());
        // Any return kind other than today, tomorrow or a date uses the until-cancelled phrase.
        return whenRaw.Kind switch
        {
            StopReturnKind.Today => MenuLabels.Fill(l.UntilToday, ("time", whenRaw.Time)),
            StopReturnKind.Tomorrow => MenuLabels.Fill(l.UntilTomorrow, ("time", whenRaw.Time)),
            StopReturnKind.Dated => MenuLabels.Fill(l.UntilDate, ("date", whenRaw.Date), ("time", whenRaw.Time)),
            _ => l.UntilCancel,
        };
    }
}
