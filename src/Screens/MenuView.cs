/*
 * Drives a menu-management screen: a header band (pick header, search row, chips, custom-menu
 * actions, error banner, outbox bar), a scrolling list of category headers and dish rows, and a
 * bottom slot holding either the undo toast or the bulk-selection bar. MenuController owns the
 * data and the pick, bulk, undo and outbox state, and its Changed event redraws everything through
 * Render; the search box, width changes and collapse toggles redraw only the list. Three
 * DispatcherTimers run beside it: undo expiry, outbox retry and portion refresh. Every action
 * opens a dialog or sheet, or calls the controller, which then raises Changed to redraw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrareTec.Common;
using BrareTec.Menu;
using BrareTec.Screens.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using BrareTec.VoiceUi;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.Voice.Windows.Strings;

namespace BrareTec.Screens;

/// <summary>
/// Location subscriptions and the portion timer are tied to Loaded and Unloaded, so a view that
/// leaves the visual tree stops polling and stops reacting to location changes until it is loaded
/// again.
/// </summary>
public sealed class MenuView : UserControl, IRefreshable
{
    private readonly HomeScreen _home;
    private readonly MenuController _menu;
    /// <summary>
    /// Width in device-independent units below which rows drop thumbnails, shorten labels and
    /// tighten padding.
    /// </summary>
    private const double NarrowWidth = 560;
    /// <summary>
    /// Last layout mode applied, so the SizeChanged handler redraws only when the width crosses
    /// NarrowWidth and not on every resize.
    /// </summary>
    private bool _narrow;

    private readonly DockPanel _root = new();
    private readonly SearchBox _search = new SearchBox {
        Placeholder = BusinessStrings.Search, ClearTestId = "menu-search-clear" }
        .TestId("menu-search");
    /// <summary>
    /// Kept as a field so Render can collapse the whole search line, including its buttons, while
    /// dishes are being picked.
    /// </summary>
    private readonly UIElement _searchRow;

    /// <summary>Pick header: category name, running count, Done (SPEC.md §18.6).</summary>
    private readonly Border _pickHeader = new() { Padding = new(16, 10, 16, 10) };

    /// <summary>
    /// Filter and custom-menu chip strip; Render hides it in pick mode and otherwise rebuilds it
    /// every time.
    /// </summary>
    private readonly ContentControl _chips = new();
    /// <summary>
    /// Pick and Edit buttons for the selected custom menu; null when no custom menu is selected.
    /// </summary>
    private readonly ContentControl _menuActions = new();
    /// <summary>Menu-load trouble inside an otherwise working screen (SPEC.md §15.3);
    /// a failed load over an empty menu is shown in the list instead.</summary>
    private readonly ContentControl _banner = new();
    /// <summary>
    /// Holds the unsent-changes bar, or null when the outbox is empty.
    /// </summary>
    private readonly ContentControl _outboxHost = new();
    /// <summary>
    /// Swaps between a loading box, the load-failure panel, the empty-menu state and the shared
    /// _list scroll viewer. _list itself is reused, so its scroll offset survives re-renders.
    /// </summary>
    private readonly ContentControl _listHost = new();
    private readonly ScrollViewer _list = new ScrollViewer {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
        .TestId("menu-list");
    private readonly ContentControl _undoHost = new();
    /// <summary>
    /// Undo offers expire after 8 seconds; the Tick handler stops the timer and dismisses the offer
    /// it was counting.
    /// </summary>
    private readonly DispatcherTimer _undoTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>Which offer the toast is timing, so a new offer restarts the count (§18.5).</summary>
    private long? _shownUndo;
    /// <summary>
    /// Automatic outbox retry every 30 seconds, started by RenderOutbox and stopped once nothing is
    /// queued.
    /// </summary>
    private readonly DispatcherTimer _outboxTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>Ticking while the screen is shown: a portion counter that changes
    /// while it is on screen has to show it (SPEC.md §18.8).</summary>
    private readonly DispatcherTimer _portionsTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Ids of collapsed categories. A toggle adds or removes an id, and the set is never cleared,
    /// so collapse state outlives searches and filters.
    /// </summary>
    private readonly HashSet<string> _collapsed = [];
    /// <summary>
    /// Location the current data was loaded for; OnLocations compares against it so only a real
    /// change of location triggers a reload.
    /// </summary>
    private string? _locationId;
    /// <summary>
    /// The stop-list and hidden-online filters are mutually exclusive: each chip that turns one on
    /// clears the other and the custom-menu selection.
    /// </summary>
    private bool _stopFilter;
    private bool _hiddenOnlineFilter;

    public MenuView(HomeScreen home)
    {
        _home = home;
        // Each view builds its own controller from the home screen, so pick, bulk, undo and filter
        // state belong to this view instance.
        _menu = new MenuController(home);

        _pickHeader.SetResourceReference(Border.BackgroundProperty,
            "Garvora.Brand.SurfaceAlt.Brush");
        // Discarded task: the click returns at once while the category dialog and save continue
        // asynchronously.
        var addCategory = Ux.Button("＋ " + BusinessStrings.AddCategory, "add-category",
            () => _ = AddCategoryAsync());
        addCategory.Margin = new Thickness(6, 0, 0, 0);
        // Dock order decides who keeps the width: the buttons dock right and the
        // SearchBox, added last, fills what is left of the row.
        var searchLine = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(addCategory, Dock.Right);
        searchLine.Children.Add(addCategory);
        // The microphone button hands off to the session's voice UI; the view keeps no voice state
        // of its own.
        var micButton = Ux.IconButton("\uE720", VoiceStrings.Title, "menu-voice", () => BusinessVoice.For(S).TapMic());
        micButton.ToolTip = VoiceStrings.MicHint;
        micButton.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(micButton, Dock.Right);
        searchLine.Children.Add(micButton);
        _search.MinWidth = 160;
        searchLine.Children.Add(_search);
        _searchRow = new Border { Padding = new(12, 8, 12, 8), Child = searchLine };
        // A text change redraws only the list, because Display reads the search text directly and
        // nothing above the list depends on it.
        var searchText = DependencyPropertyDescriptor.FromProperty(SearchBox.TextProperty, typeof(SearchBox));
        EventHandler onSearch = (_, _) => RenderList();

        // Pick header, search, chips, menu actions, banner and outbox bar in one
        // band above the list.
        var top = new StackPanel();
        top.Children.Add(_pickHeader);
        top.Children.Add(_searchRow);
        top.Children.Add(_chips);
        top.Children.Add(_menuActions);
        top.Children.Add(_banner);
        top.Children.Add(_outboxHost);
        DockPanel.SetDock(top, Dock.Top);
        _root.Children.Add(top);

        DockPanel.SetDock(_undoHost, Dock.Bottom);
        _root.Children.Add(_undoHost);
        _root.Children.Add(_listHost);
        Content = _root;

        // Every controller change redraws the whole screen, so state mutations only need to raise
        // Changed, not touch any UI.
        _menu.Changed += Render;
        // Passes _shownUndo rather than the current offer, so the dismissal targets the offer
        // whose 8-second count actually ran out.
        _undoTimer.Tick += (_, _) => { _undoTimer.Stop(); _menu.DismissUndo(_shownUndo); };
        SizeChanged += (_, e) =>
        {
            // A width of 0 (not laid out yet) counts as wide. For example, 600 to 540 switches to
            // narrow and redraws; 540 to 500 changes nothing and skips the redraw.
            bool narrow = e.NewSize.Width > 0 && e.NewSize.Width < NarrowWidth;
            if (narrow == _narrow) return;
            _narrow = narrow;
            RenderList();
        };
        // Re-reads portion counters every 30 seconds while loaded; any change comes back through
        // Changed and Render.
        _portionsTimer.Tick += (_, _) => _menu.RefreshPortions();
        _outboxTimer.Tick += (_, _) =>
        {
            // Stops itself once neither the outbox nor the card queues hold anything; otherwise it
            // starts a send without awaiting it, so ticks keep coming while the send runs.
            if (_menu.MyOutbox.Count == 0 && !_menu.HasCardQueues) { _outboxTimer.Stop(); return; }
            _menu.FlushOutboxAsync();
        };
        // The subscription is added on every Loaded and removed on every Unloaded, which keeps
        // handlers balanced when the view is reparented. The immediate OnLocations call catches
        // location changes made while the view was unloaded.
        Loaded += (_, _) =>
        {
            searchText.AddValueChanged(_search, onSearch);
            S.LocationsChanged += OnLocations;
            OnLocations();
            // 30 s (SPEC.md §18.8).
            _portionsTimer.Start();
        };
        // All three timers stop here. The outbox timer restarts on the next RenderOutbox that
        // finds queued work, and the undo timer on the next new offer.
        Unloaded += (_, _) => { searchText.RemoveValueChanged(_search, onSearch); S.LocationsChanged -= OnLocations; _portionsTimer.Stop(); _undoTimer.Stop(); _outboxTimer.Stop(); };

        // Captured before the first load, so OnLocations only reloads when the selection later
        // differs from this value.
        _locationId = S.Selected?.Id;
        Render();
        _menu.RefreshAsync();
        _menu.RefreshChannels();
        _menu.RefreshPortions();
    }

    private BusinessSession S => _home.Session;
    private string Locale => S.Locale;
    /// <summary>
    /// Null text is treated as empty, so the search code never needs its own null checks.
    /// </summary>
    private string Query => _search.Text ?? "";
    private MenuLabels L => _menu.Labels;

    /// <summary>
    /// Called by the navigation bar when the screen is shown again; an already-loaded menu is left
    /// as it is.
    /// </summary>
    public void Refresh()
    {
        // The nav bar hops between main screens without tearing a screen down.
        // Reload only when nothing is loaded yet: a wipe here would flash an
        // empty menu, and navigation is not a restart (SPEC.md §15.3).
        if (_menu.Categories.Count == 0) _ = _menu.RefreshAsync();
    }

    /// <summary>
    /// Queued on the dispatcher because LocationsChanged may be raised off the UI thread. It always
    /// redraws, since chip and channel content depend on the selected location even when its id is
    /// unchanged.
    /// </summary>
    private void OnLocations() => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (S.Selected?.Id != _locationId)
        {
            _locationId = S.Selected?.Id;
            _ = _menu.RefreshAsync();
            _menu.RefreshChannels();
            _menu.RefreshPortions();
        }
        Render();
    }));

    /// <summary>
    /// Rebuilds the header band, banner, outbox bar and bottom slot, then the list. Pick mode hides
    /// the search, chips and menu actions and shows the pick header instead, and the stop and
    /// hidden-online filters are ignored by Display while picking.
    /// </summary>
    private void Render()
    {
        // Both values are read once so every part of this render agrees on the mode and the
        // selected menu.
        var picking = _menu.PickMode;
        var selection = _menu.SelectedMenu;

        _pickHeader.Visibility = picking ? Visibility.Visible : Visibility.Collapsed;
        _searchRow.Visibility = picking ? Visibility.Collapsed : Visibility.Visible;
        _chips.Visibility = _menuActions.Visibility =
            picking ? Visibility.Collapsed : Visibility.Visible;

        if (picking)
        {
            // An empty string when no custom menu is selected, so the header still reads as "·
            // count".
            var name = selection is null ? ""
                : Localize.Localized(selection.Name, selection.NameTranslations, Locale);
            // The count is the whole point of being inside: it has to match
            // what Done will write, without trusting the reader to count.
            var done = Ux.Button(BusinessStrings.Done, "pick-done",
                () => _ = _menu.DonePickAsync(), ButtonKind.Primary);
            // The count is PickSelection.Count at render time; every TogglePick raises Changed and
            // rebuilds this header. For example, three ticked boxes show "3" beside the menu name.
            _pickHeader.Child = Ux.Split(Ux.Column(2, Ux.Text(BusinessStrings.PickDishes,
                    "Garvora.Text.Body", null, true, true),
                Ux.Muted($"{name} · {_menu.PickSelection.Count} {BusinessStrings.SelectedCount}")),
                done);
        }
        else
        {
            // Every custom menu is a chip, beside the filters (SPEC.md §18.1).
            _chips.Content = CustomMenuChips();

            // With no custom menu selected the Pick and Edit actions are removed entirely, not
            // disabled.
            if (selection is null)
            {
                _menuActions.Content = null;
            }
            else
            {
                // Pick and Edit for the selected custom menu.
                var pick = Ux.Button("＋ " + BusinessStrings.PickDishes, "pick-dishes",
                    _menu.EnterPickMode);
                var edit = Ux.Button("✎ " + BusinessStrings.Edit, "edit-custom-menu",
                    () => _ = EditCustomMenuAsync(selection));
                edit.Margin = new Thickness(8, 0, 0, 0);
                _menuActions.Content = new Border
                {
                    Padding = new(12, 4, 12, 4),
                    Child = Ux.Row(pick, edit),
                };
            }
        }

        // The banner only appears when an error exists but the load did not fail outright; a total
        // failure on an empty menu is drawn by RenderList instead, so the message never shows
        // twice.
        _banner.Content = _menu.Error is { } raw && !_menu.LoadFailed
            ? new StateBanner
            {
                Kind = StateBannerKind.Error,
                Text = raw,
                Command = new RelayCommand(() => _ = _menu.RefreshAsync()),
            }
            : null;

        // The undo slot and the list come last, after the header state above has been set.
        RenderOutbox();
        RenderUndo();
        RenderList();
    }

    /// <summary>
    /// Unsent work, with the one way out of it (SPEC.md §18.4).
    /// </summary>
    private void RenderOutbox()
    {
        // Counts only MyOutbox. Card queues never show a bar, but they do keep the retry timer
        // running.
        var n = _menu.MyOutbox.Count;
        // The timer keeps retrying while anything is queued, and stops
        // once nothing is left.
        if (n == 0)
        {
            _outboxHost.Content = null;
            // With an empty outbox the timer stops only when the card queues are empty too;
            // otherwise it is (re)started so those queues keep being retried.
            if (!_menu.HasCardQueues) _outboxTimer.Stop();
            else if (!_outboxTimer.IsEnabled) _outboxTimer.Start();
            return;
        }
        // Idempotent: IsEnabled guards against restarting, which would reset the 30-second count
        // on every render.
        if (!_outboxTimer.IsEnabled) _outboxTimer.Start();

        // Fill substitutes the "n" placeholder of the label with the queued count, for example 4
        // unsent changes yields the label with 4 in place.
        var text = Ux.Text(MenuLabels.Fill(L.QueuedBar, ("n", n)), "Garvora.Text.Body", null, true, false);
        text.VerticalAlignment = VerticalAlignment.Center;
        var send = Ux.Button(L.QueuedSend, "outbox-send",
            () => _ = _menu.FlushOutboxAsync(manual: true), ButtonKind.Primary);
        var discard = Ux.Button(L.QueuedDiscard, "outbox-discard",
            () => _ = DiscardOutboxAsync());
        discard.Margin = new Thickness(6, 0, 0, 0);

        var group = Ux.Group("outbox-bar", new Border
        {
            Padding = new Thickness(14, 6, 8, 6),
            Margin = new Thickness(12, 4, 12, 4),
            CornerRadius = new CornerRadius(10),
            Background = Ux.Rgb(0xF59E0B, 0.15),
            Child = Ux.Split(text, Ux.Row(send, discard)),
        }, null);
        // A polite live region, so screen readers announce the bar's appearance and count changes
        // without interrupting.
        AutomationProperties.SetLiveSetting(group, AutomationLiveSetting.Polite);
        _outboxHost.Content = group;
    }

    /// <summary>Ask first, and keep the work if the cook backs out.</summary>
    private async Task DiscardOutboxAsync()
    {
        var n = _menu.MyOutbox.Count;
        // Stops without discarding when the outbox is already empty or the confirmation sheet
        // returns false.
        if (n == 0 || !await BulkSheets.DiscardOutboxAsync(this, _menu, n)) return;
        _menu.DiscardOutbox();
    }

    /// <summary>The bulk-selection bar: the count and the actions on the selected dishes (SPEC.md §18.5).</summary>
    private UIElement BulkBar()
    {
        // The bar is rebuilt on every Changed, so the count and the enabled state follow each
        // ToggleBulk.
        var n = _menu.BulkSelection.Count;
        var count = new TextBlock
        {
            Text = MenuLabels.Fill(L.BulkSelected, ("n", n)),
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        }.TestId("bulk-count");

        var stop = BarButton(L.Stop, "bulk-stop", () => _menu.BulkStop());
        var back = BarButton(L.Restore, "bulk-restore", () => _menu.BulkRestore());
        var price = BarButton(L.BulkPrice, "bulk-price", () => _ = BulkPriceAsync());
        var close = BarButton(L.BulkClose, "bulk-close", _menu.ExitBulk);
        // With nothing selected the three actions are disabled, but Close stays enabled so bulk
        // mode can always be left.
        stop.IsEnabled = back.IsEnabled = price.IsEnabled = n > 0;

        var buttons = Ux.Row(stop, back, price, close);
        buttons.VerticalAlignment = VerticalAlignment.Center;
        return Ux.Group("bulk-bar", new Border
        {
            Background = Ux.Rgb(0x1F2937, 1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 6, 6, 6),
            Margin = new Thickness(12, 6, 12, 10),
            Child = Ux.Split(count, buttons),
        }, null);
    }

    private async Task BulkPriceAsync()
    {
        // Null means the sheet was cancelled; otherwise both parts of the returned plan go
        // straight to the controller.
        if (await BulkSheets.PriceAsync(this, _menu) is { } plan)
            _menu.BulkPrice(plan.Item1, plan.Item2);
    }

    private void RenderUndo()
    {
        // Bulk mode takes the bottom slot. Clearing _shownUndo means an offer still present when
        // bulk mode ends is treated as new and gets a fresh 8-second count.
        if (_menu.BulkMode)
        {
            _undoHost.Content = BulkBar();
            _undoTimer.Stop();
            _shownUndo = null;
            return;
        }

        // No offer: clear the slot and stop the count so a stale tick cannot dismiss a later
        // offer.
        if (_menu.Undo is not { } offer)
        {
            _undoHost.Content = null;
            _shownUndo = null;
            _undoTimer.Stop();
            return;
        }

        // The timer restarts only for a new offer id. Ordinary re-renders of the same offer do not
        // extend its 8 seconds, while a second undoable change restarts the count.
        if (_shownUndo != offer.Id) { _shownUndo = offer.Id; _undoTimer.Stop(); _undoTimer.Start(); }

        // Detail is appended after a middle dot only when present, for example "message · detail";
        // otherwise the message shows alone.
        var text = new TextBlock
        {
            Text = string.IsNullOrEmpty(offer.Detail) ? offer.Message : $"{offer.Message} · {offer.Detail}",
            Foreground = System.Windows.Media.Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var actions = Ux.Row();
        actions.VerticalAlignment = VerticalAlignment.Center;
        // A stopped dish also offers changing the stop's term in one tap.
        if (offer.Kind == UndoKind.Stop
            && _menu.FindDish(offer.ItemId) is { } dish)
            actions.Children.Add(BarButton(L.ChangeTerm, "undo-term", () =>
            {
                // The offer is dismissed first, so the toast is gone before the term sheet opens;
                // the sheet gets the latest copy of the dish when the controller still has it,
                // else the one captured at render.
                _menu.DismissUndo(offer.Id);
                _ = QuickSheets.StopAsync(this, _menu, _menu.FindDish(dish.Id) ?? dish);
            }));
        // Runs the offer's own action directly; any resulting state change redraws through
        // Changed.
        actions.Children.Add(BarButton(L.Undo, "undo-action", offer.Run));

        var group = Ux.Group("undo-bar", new Border
        {
            Background = Ux.Rgb(0x1F2937, 1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 6, 6, 6),
            Margin = new Thickness(12, 6, 12, 10),
            Child = Ux.Split(text, actions),
        }, null);
        AutomationProperties.SetLiveSetting(group, AutomationLiveSetting.Polite);
        _undoHost.Content = group;
    }

    /// <summary>
    /// Shared style for the actions on the dark undo and bulk bars: transparent, borderless,
    /// semibold text buttons.
    /// </summary>
    private static Button BarButton(string label, string testId, Action onClick)
    {
        var button = Ux.Button(label, testId, onClick);
        button.Background = System.Windows.Media.Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Foreground = Ux.Rgb(0x93C5FD, 1);
        button.FontWeight = System.Windows.FontWeights.SemiBold;
        button.Margin = new Thickness(4, 0, 0, 0);
        return button;
    }

    /// <summary>Every custom menu + cross-cutting filters + the add button — one strip.</summary>
    private UIElement CustomMenuChips()
    {
        // Rebuilt on every Render, so chip selection states always reflect the current filter
        // flags and menu id.
        var row = new StackPanel { Orientation = Orientation.Horizontal };

        // "All dishes" is active only when no menu and no filter is set, and a click clears all
        // three at once.
        row.Children.Add(Ux.Chip(BusinessStrings.AllDishes,
            _menu.SelectedMenuId is null && !_stopFilter && !_hiddenOnlineFilter, "chip-all", () =>
        {
            _stopFilter = false;
            _hiddenOnlineFilter = false;
            _menu.SelectCustomMenu(null);
            Render();
        }));

        // It lives here: the stop list is a filter over the menus, not one more menu.
        var stopped = _menu.StoppedCount;
        // The label carries the stopped count only when it is above zero, so an empty stop list
        // shows the bare name.
        row.Children.Add(Ux.Chip(
            stopped > 0 ? $"{L.StopListChip} {stopped}" : L.StopListChip,
            _stopFilter, "chip-stoplist", () =>
            {
                _stopFilter = !_stopFilter;
                // Turning the stop filter on clears the hidden-online filter and the menu
                // selection; turning it off leaves both unset, which returns to the whole menu.
                if (_stopFilter) { _hiddenOnlineFilter = false; _menu.SelectCustomMenu(null); }
                Render();
            }));

        // Surface only once at least one channel exists.
        if (_menu.SelectedChannels.Data.Channels.Count > 0)
        {
            // Shown only when the selected channel data has at least one channel; the count is
            // appended after a middle dot when positive.
            var hiddenCount = _menu.HiddenOnlineCount;
            var channelLabels = _menu.ChannelLabels;
            row.Children.Add(Ux.Chip(
                hiddenCount > 0 ? $"🌐 {channelLabels.FilterChip} · {hiddenCount}" : $"🌐 {channelLabels.FilterChip}",
                _hiddenOnlineFilter, "menu-filter-hidden-online", () =>
            {
                _hiddenOnlineFilter = !_hiddenOnlineFilter;
                if (_hiddenOnlineFilter) { _stopFilter = false; _menu.SelectCustomMenu(null); }
                Render();
            }));
        }

        // One chip per custom menu. A chip is active only when its menu is selected and no filter
        // is on, so at most one chip in the strip reads as selected.
        foreach (var menu in _menu.CustomMenus)
        {
            var id = menu.Id;
            var name = Localize.Localized(menu.Name, menu.NameTranslations, Locale);
            // A blank localized name shows as a dash so the chip is never empty; the test id uses
            // the raw menu id.
            row.Children.Add(Ux.Chip(string.IsNullOrWhiteSpace(name) ? "—" : name,
                _menu.SelectedMenuId == id && !_stopFilter && !_hiddenOnlineFilter,
                "chip-" + menu.Id, () =>
            {
                _stopFilter = false;
                _hiddenOnlineFilter = false;
                _menu.SelectCustomMenu(id);
                Render();
            }));
        }

        // ＋ ends the strip, at the strip's 40-dip height. The end margin keeps
        // it off the edge the scrollbar below draws along.
        var addMenu = Ux.Button("＋ " + BusinessStrings.CustomMenu, "chip-new-custom-menu",
            () => _ = CreateCustomMenuAsync());
        // The 40-unit minimum height matches the chip strip, and the bottom and end margins keep
        // the button clear of the horizontal scrollbar.
        addMenu.MinHeight = 40;
        addMenu.Margin = new Thickness(0, 0, 6, 6);
        row.Children.Add(addMenu);

        // Horizontal-only: a strip this long has no business growing vertically.
        return new ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(12, 2, 12, 2),
        };
    }

    /// <summary>The menu, narrowed by the search box, the filters and the custom-menu chip.</summary>
    private IReadOnlyList<CategorySummary> Display()
    {
        // Leading and trailing spaces are ignored, so a query of only spaces shows the unfiltered
        // menu.
        var query = Query.Trim();
        // A dish matches on its raw or its localized name. A category whose own localized name
        // matches is kept with all its dishes; any other is kept with its matching dishes, if any.
        IReadOnlyList<CategorySummary> searched = query.Length == 0 ? _menu.Categories
            : _menu.Categories
                .Select(c =>
                {
                    var items = c.Items.Where(d => Has(d.Name, query)
                        || Has(Localize.Localized(d.Name, d.NameTranslations, Locale), query)).ToList();
                    return Has(Localize.Localized(c.Name, c.NameTranslations, Locale), query) ? c
                        : items.Count > 0 ? c with { Items = items } : null;
                })
                .OfType<CategorySummary>().ToList();

        // The stop-list filter is its own surface (SPEC.md §14.13): a dish
        // stopped in Garvora must read, to the cook, exactly like one stopped
        // through SellaFen.
        if (_stopFilter && !_menu.PickMode)
        {
            // Only one filter branch runs because the chips keep the filters exclusive. The search
            // result is filtered again, so searching inside the stop list works and emptied
            // categories drop out.
            return searched
                .Select(c =>
                {
                    // A dish counts as stopped when StopStateOf returns any state; the same test
                    // drives the header badge and the restore-all count.
                    var items = c.Items.Where(d => _menu.StopStateOf(d) is not null).ToList();
                    return items.Count > 0 ? c with { Items = items } : null;
                })
                .OfType<CategorySummary>()
                .ToList();
        }

        // Narrowed through the per-channel view: a dish counts when any
        // channel hides it — see SPEC.md §16.4.
        if (_hiddenOnlineFilter && !_menu.PickMode)
        {
            return searched
                .Select(c =>
                {
                    // Passes the listing category id along with the dish, so the channel summary
                    // is taken for the section the row appears under.
                    var items = c.Items.Where(d => _menu.ChannelSummaryOf(d, c.Id).AnyHidden)
                        .ToList();
                    return items.Count > 0 ? c with { Items = items } : null;
                })
                .OfType<CategorySummary>()
                .ToList();
        }

        // Picking needs to see everything that exists: filtering the source
        // here would make the count a lie about what was considered.
        if (_menu.PickMode || _menu.SelectedMenu is not { } menu) return searched;

        // The selected menu's ids are put in a HashSet so each dish lookup is constant time, not a
        // scan of the menu's list.
        var ids = menu.ItemIds.ToHashSet();
        return searched
            .Select(c =>
            {
                // Only the custom menu's dishes; categories left empty drop out.
                var items = c.Items.Where(d => ids.Contains(d.Id)).ToList();
                return items.Count > 0 ? c with { Items = items } : null;
            })
            .OfType<CategorySummary>().ToList();
    }

    /// <summary>
    /// Culture-aware, case-insensitive substring match; an empty query matches every text.
    /// </summary>
    private static bool Has(string text, string query)
        => text.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    private void RenderList()
    {
        // The loading box replaces the list only on first load; a reload over existing data keeps
        // showing the old rows.
        if (_menu.Loading && _menu.Categories.Count == 0)
        {
            _listHost.Content = new LoadingBox();
            return;
        }

        // A failed read over an empty menu must not read as an empty menu.
        if (_menu.LoadFailed && _menu.Categories.Count == 0)
        {
            // Retry calls RefreshAsync again, and the resulting Changed rebuilds this panel or the
            // loaded list.
            var retry = Ux.Button(BusinessStrings.Retry, "menu-retry",
                () => _ = _menu.RefreshAsync(), ButtonKind.Primary);
            retry.HorizontalAlignment = HorizontalAlignment.Center;
            retry.Margin = new Thickness(0, 12, 0, 0);
            var message = Ux.Text(L.LoadFailed, "Garvora.Text.Body", null, false, true);
            message.TextAlignment = TextAlignment.Center;
            _listHost.Content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24),
                Children =
                {
                    message,
                    retry,
                },
            };
            return;
        }

        // Everything below draws from Display's result, so the counts shown match the rows
        // actually listed.
        var categories = Display();

        // The restore-all link (SPEC.md §11): the count it acts on is the one
        // this filter is showing.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        // The stopped count is summed from the filtered categories, so under a search it covers
        // only the matching stopped dishes, and restore-all receives that same number for its
        // confirmation.
        if (_stopFilter && !_menu.PickMode)
        {
            var stopped = categories.Sum(c => c.Items.Count);
            var bar = new DockPanel { Margin = new Thickness(16, 6, 12, 6) };
            if (stopped > 0)
            {
                var all = Ux.Button(L.RestoreAll, "restore-all",
                    () => _ = RestoreAllAsync(stopped));
                DockPanel.SetDock(all, Dock.Right);
                bar.Children.Add(all);
            }
            var count = Ux.Muted(MenuLabels.Fill(L.StoppedCount, ("n", stopped)));
            count.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(count);
            panel.Children.Add(bar);
        }
        // Three empty cases: an empty stop list keeps the count bar and adds a message; a search
        // with no hits names the query; anything else, including a custom menu with no dishes,
        // replaces the whole host with the empty-menu state.
        if (categories.Count == 0)
        {
            if (_stopFilter && !_menu.PickMode)
                panel.Children.Add(Centered(L.StopListEmpty));
            // "No matches" is not "the menu is empty": a search that finds nothing
            // says so, rather than showing the empty-menu state.
            else if (Query.Trim().Length > 0)
                panel.Children.Add(Centered(MenuLabels.Fill(L.NothingFound, ("q", Query.Trim()))));
            else
                { _listHost.Content = new EmptyState { Concept = "menu", Title = BusinessStrings.EmptyMenu }; return; }
            // The stop-list and no-match messages go into the panel directly, not into the scroll
            // viewer.
            _listHost.Content = panel; return;
        }

        // The hidden-online filter and custom menus are not included, so collapsed categories stay
        // collapsed under them; a search or the stop list expands everything.
        var filtering = Query.Trim().Length > 0 || _stopFilter;
        for (var i = 0; i < categories.Count; i++)
        {
            var cat = categories[i];
            // The synthetic "__uncategorized__" section uses a fixed label instead of a stored
            // name.
            var name = cat.Id == "__uncategorized__" ? BusinessStrings.Uncategorized
                : Localize.Localized(cat.Name, cat.NameTranslations, Locale);

            // While filtering, every match has to be visible or the screen is
            // lying about what it found.
            var collapsed = !filtering && !_menu.PickMode && _collapsed.Contains(cat.Id);

            // Pick mode uses a plain heading, with no collapse, add or menu buttons, and collapse
            // state is ignored, so every dish is reachable for picking.
            panel.Children.Add(_menu.PickMode
                ? PickCategoryHeader(name)
                : CategoryHeader(cat, name, i > 0, i < categories.Count - 1, collapsed));
            // A collapsed category shows only its header; its dishes are not built at all.
            if (collapsed) continue;
            for (var j = 0; j < cat.Items.Count; j++)
                panel.Children.Add(DishRow(cat, cat.Items[j], j > 0, j < cat.Items.Count - 1));
        }

        // The offset is taken before the content is replaced and restored
        // afterwards, so a re-render keeps the scroll position.
        var offset = _list.VerticalOffset;
        _list.Content = panel;
        _listHost.Content = _list;
        // Restored only when positive; at the top there is nothing to restore.
        if (offset > 0) _list.ScrollToVerticalOffset(offset);
    }

    /// <summary>
    /// Shared muted, centered message for the stop-list-empty and no-match states.
    /// </summary>
    private static UIElement Centered(string text)
    {
        var block = Ux.Muted(text);
        block.TextAlignment = TextAlignment.Center;
        block.Margin = new Thickness(24, 32, 24, 24);
        return block;
    }

    /// <summary>ONE confirmation, then every listed dish back (SPEC.md §11).</summary>
    private async Task RestoreAllAsync(int n)
    {
        // The count passed in is the one on the stop-list bar, so the confirmation names the
        // number the cook saw.
        var dialog = new GarvoraDialog
        {
            Title = L.RestoreAll,
            Content = GarvoraDialogs.Message(MenuLabels.Fill(L.RestoreAllConfirm, ("n", n))),
            PrimaryText = L.RestoreAll,
            PrimaryTestId = "restore-all-confirm",
            SecondaryText = BusinessStrings.Cancel,
        };
        // Cancel or close makes the dialog return false, and nothing is restored.
        if (await GarvoraDialogs.ShowAsync(this, dialog)) _menu.RestoreAllStops();
    }

    /// <summary>A category row in pick mode: a heading only, because the row is not a target (§18.6).</summary>
    private static UIElement PickCategoryHeader(string name)
    {
        // Same surface brush as the normal category header, so the list keeps its banding in pick
        // mode.
        var border = new Border { Padding = new Thickness(16, 8, 16, 8), Child = Ux.Text(name, "Garvora.Text.Body", null, true, true) };
        border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return border;
    }

    private UIElement CategoryHeader(CategorySummary cat, string name, bool canMoveUp, bool canMoveDown, bool collapsed)
    {
        // True for every category except the "__uncategorized__" section; it gates the whole ⋯
        // menu and the photo drop target.
        var uncategorized = cat.Id != "__uncategorized__";

        var left = new StackPanel { Orientation = Orientation.Horizontal };
        // A direction, not a bullet: the whole row collapses the category —
        // that is why ＋ and ⋯ sit outside this button (SPEC.md §15.5).
        var chevron = Ux.Text(collapsed ? "▸" : "▾", "Garvora.Text.Muted", null, false, false);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        chevron.Margin = new Thickness(0, 0, 8, 0);
        left.Children.Add(chevron);
        // An image is shown when the category has images or a version stamp, and only when the
        // owner id is non-empty, since the URL is built from it.
        if (cat.ImageCount > 0 || cat.ImageVersion is not null)
            if (S.OwnerSub.Length > 0)
            {
                // The category's own image, leading the row like the
                // dish thumbnail leads a dish row.
                var category = MenuPictures.Box(S.Menu.CategoryImageUrl(S.OwnerSub, cat.Id, cat.ImageVersion, "medium"),
                    32, "📁", 6);
                category.Margin = new Thickness(0, 0, 10, 0);
                left.Children.Add(category);
            }
        var title = Ux.Text(name, "Garvora.Text.Body", null, true, false);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        left.Children.Add(title);
        // Counts the items in the displayed category, so under a search or filter it is the number
        // of matches, not the category's full size.
        var itemCount = Ux.Muted($"  {cat.Items.Count}");
        itemCount.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(itemCount);
        // The red badge shows how many of the listed dishes are stopped and is left out when none
        // are.
        var stopped = cat.Items.Count(d => _menu.StopStateOf(d) is not null);
        if (stopped > 0)
        {
            var badge = Ux.Pill($"{L.Stop} {stopped}", 0xFFDC2626, null);
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.Margin = new Thickness(8, 0, 0, 0);
            left.Children.Add(badge);
        }

        // The whole left of the row, not just its words (SPEC.md §14.3).
        var button = Flat(left, collapsed ? $"{name} — {L.ExpandCategory}" : $"{name} — {L.CollapseCategory}", () =>
        {
            // HashSet.Add returns false when the id is already present, so one line toggles: add
            // to collapse, otherwise remove to expand. Only the list is redrawn.
            if (!_collapsed.Add(cat.Id)) _collapsed.Remove(cat.Id);
            RenderList();
        }).TestId("cat-" + cat.Id);

        // ＋ is always visible: it is the only way to put the first dish in
        // an empty category. On a narrow layout it shrinks to the sign alone.
        var add = Ux.Button(_narrow ? "＋" : "＋ " + BusinessStrings.AddDish, "add-dish-" + cat.Id,
            () => _ = DishEditor.OpenAsync(_home, _menu, this, cat.Id, null));
        // The narrow button shows only the sign, so its tooltip and accessible name carry the full
        // label.
        if (_narrow)
        {
            add.ToolTip = BusinessStrings.AddDish;
            AutomationProperties.SetName(add, BusinessStrings.AddDish);
        }
        // The click action is empty; Attach wires the click to open the context menu, and does
        // nothing when the menu has no items.
        var more = Ux.IconButton("\uE712", BusinessStrings.EditCategory,
            "cat-menu-" + cat.Id, () => { });
        var menu = new ContextMenu();
        // The uncategorized section gets no items at all, so its ⋯ button has no menu and does
        // nothing.
        if (uncategorized)
        {
            menu.Items.Add(Item(BusinessStrings.EditCategory,
                () => _ = RenameCategoryAsync(cat)));
            menu.Items.Add(Item("📁 " + BusinessStrings.AddPhoto,
                () => PickCategoryPhoto(cat.Id)).TestId("cat-photo-" + cat.Id));
            // No items, nothing to select (SPEC.md §18.6).
            if (cat.Items.Count > 0 && !_menu.PickMode)
                // Select the whole category; any of those rows' menus then
                // carries the bulk action.
                menu.Items.Add(Item("☑ " + L.SelectCategory,
                    () => _menu.EnterBulk(cat.Items.Select(d => d.Id))).TestId("cat-select-" + cat.Id));
            // Channel visibility needs a selected location, so the entry is left out without one.
            if (S.Selected is not null)
                menu.Items.Add(Item("🌐 " + _menu.ChannelLabels.CategoryAction,
                    () => _ = ChannelSheets.OpenAsync(this, _menu,
                        Localize.Localized(cat.Name, cat.NameTranslations, Locale),
                        null, cat.Id, null)).TestId("cat-channels-" + cat.Id));
            menu.Items.Add(Item(BusinessStrings.DeleteCategory,
                () => _ = DeleteCategoryAsync(cat)));
            // Moves request the category's SortOrder minus or plus 15. For example, a category at
            // 30 asks for 15 going up and 45 going down. canMoveUp and canMoveDown come from the
            // position in the displayed list.
            if (canMoveUp)
                menu.Items.Add(Item("↑", () => _ = _menu.MoveCategoryAsync(cat.Id, cat.SortOrder - 15)));
            if (canMoveDown)
                menu.Items.Add(Item("↓", () => _ = _menu.MoveCategoryAsync(cat.Id, cat.SortOrder + 15)));
        }
        // Attached last so the item count reflects every condition above.
        Attach(more, menu);

        var right = Ux.Row(add, more);
        right.VerticalAlignment = VerticalAlignment.Center;

        var border = new Border
        {
            Padding = new Thickness(12, 2, 4, 2),
            Child = Ux.Split(button, right),
        };
        border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // Photo in, photo out (SPEC.md §12): dropping onto a category replaces its
        // image, as on a dish — except onto Uncategorized.
        if (uncategorized)
            PhotoPicker.AcceptDrop(border,
                p => _menu.SetCategoryImageAsync(cat.Id, p.Bytes, p.Ext),
                message => _home.Toast(message));
        // Drops onto the header pass the picked bytes and extension to the controller; messages
        // from the picker go to the home toast.
        return border;
    }

    private UIElement DishRow(CategorySummary cat, DishSummary dish, bool canMoveUp, bool canMoveDown)
    {
        var picking = _menu.PickMode;
        // Bulk mode counts only outside pick mode, so pick mode wins when both flags are set.
        var bulking = _menu.BulkMode && !picking;
        var narrow = _narrow;
        // The dish's home category, or the section it is listed under when it has none.
        var catId = dish.CategoryId ?? cat.Id;
        // Without a selected location, the prefix and currency are empty strings; the empty prefix
        // means no thumbnail URL is built.
        var prefix = S.Selected?.S3Prefix ?? "";
        var currency = S.Selected?.Currency ?? "";
        var name = Localize.Localized(dish.Name, dish.NameTranslations, Locale);

        // The menu's own medium rendition, not the full image.
        var thumb = dish.ImageCount > 0 && prefix.Length > 0
            ? S.Menu.ImageUrl(prefix, dish.Id, dish.ImageVersion, "medium") : null;

        // Evaluated once for the row: the badge and the buttons must never
        // disagree about whether the dish is stopped.
        var stop = picking ? null : _menu.StopStateOf(dish);

        // Narrow layouts drop the thumbnail, so the text margin shrinks from 12 to 4.
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(narrow ? 4 : 12, 0, 0, 0) };
        var title = Ux.Text(string.IsNullOrWhiteSpace(name) ? "—" : name,
            dish.Status == "active" ? "Garvora.Text.Body" : "Garvora.Text.Muted",
            null, false, true);
        title.FontWeight = System.Windows.FontWeights.Medium;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // Three lines on a narrow layout, two otherwise.
        title.MaxHeight = title.FontSize * 1.4 * (narrow ? 3 : 2);
        // Inactive dishes use the muted text style. The height cap is FontSize × 1.4 × lines; at
        // font size 14 that is 39.2 units wide and 58.8 narrow.
        copy.Children.Add(title);
        // Only the paused and archived statuses get a pill; any other non-active status is shown
        // only by the muted title.
        if (dish.Status == "paused") copy.Children.Add(StatusPill(BusinessStrings.Paused, 0xFFD97706));
        else if (dish.Status == "archived") copy.Children.Add(StatusPill(BusinessStrings.Archived, 0xFF6B7280));

        // Left: thumbnail + name (tap → edit). Right: price (tap → edit price)
        // + Stop + ⋯. A narrow viewport drops the thumbnail.
        var center = new DockPanel();
        // The thumbnail docks left, so the text takes the rest of the row.
        if (!narrow)
        {
            var leading = MenuPictures.Box(thumb, 48, "🍽", 8);
            DockPanel.SetDock(leading, Dock.Left);
            center.Children.Add(leading);
        }
        center.Children.Add(copy);
        var button = Flat(center, name, () =>
        {
            // One row tap means three things: toggle the pick, toggle the bulk selection, or open
            // the editor under the dish's own category.
            if (picking) { _menu.TogglePick(dish.Id); return; }
            if (bulking) { _menu.ToggleBulk(dish.Id); return; }
            _ = DishEditor.OpenAsync(_home, _menu, this, catId, dish.Id);
        }).TestId("dish-" + dish.Id);

        var part = new StackPanel();
        var band = new DockPanel { LastChildFill = true };

        if (picking)
        {
            // The handlers only toggle when the selection disagrees with the box,
            // so a box redrawn after a row click does not toggle back (SPEC.md §18.6).
            var box = new CheckBox { IsChecked = _menu.PickSelection.Contains(dish.Id), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }
                .TestId("pick-" + dish.Id).A11yName(name);
            // Each handler checks the selection first. Redrawing after a toggle creates the box
            // with IsChecked already matching, so the Checked event it raises does not toggle
            // again.
            box.Checked += (_, _) => { if (!_menu.PickSelection.Contains(dish.Id)) _menu.TogglePick(dish.Id); };
            box.Unchecked += (_, _) => { if (_menu.PickSelection.Contains(dish.Id)) _menu.TogglePick(dish.Id); };
            DockPanel.SetDock(box, Dock.Left);
            band.Children.Add(box);
        }
        else if (bulking)
        {
            // Same guard as the pick box, applied to the bulk selection.
            var box = new CheckBox { IsChecked = _menu.BulkSelection.Contains(dish.Id), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }
                .TestId("select-" + dish.Id).A11yName(name);
            box.Checked += (_, _) => { if (!_menu.BulkSelection.Contains(dish.Id)) _menu.ToggleBulk(dish.Id); };
            box.Unchecked += (_, _) => { if (_menu.BulkSelection.Contains(dish.Id)) _menu.ToggleBulk(dish.Id); };
            DockPanel.SetDock(box, Dock.Left);
            band.Children.Add(box);
        }
        else
        {
            // No resolved price shows a dash. Narrow layouts drop the currency; for example a
            // price of 12.5 shows the formatted number only, wide shows it followed by the
            // currency.
            var resolved = _menu.PriceOf(dish);
            var priceNumber = resolved is { } p ? (narrow ? MenuQuick.FormatNumber(p) : $"{MenuQuick.FormatNumber(p)} {currency}".Trim()) : "—";
            var price = Ux.Button(priceNumber, "price-" + dish.Id, () => _ = EditPriceAsync(dish));
            AutomationProperties.SetName(price, BusinessStrings.Price + ": " + priceNumber);
            Compact(price, narrow);
            var stopButton = Ux.Button(stop is null ? L.Stop : L.Restore, "stop-" + dish.Id, () =>
            {
                // Reads the current dish and its stop state at click time, not the captured stop,
                // so a tap acts on the latest state even if the row is stale.
                var current = _menu.FindDish(dish.Id) ?? dish;
                // One tap stops or restores; right-click asks for the term.
                if (_menu.StopStateOf(current) is not null) _menu.QuickRestore(current);
                else _menu.QuickStop(current);
            });
            AutomationProperties.SetName(stopButton, (stop is null ? L.Stop : L.Restore) + ": " + name);
            stopButton.ToolTip = L.TermTitle;
            stopButton.MouseRightButtonUp += (_, e) =>
            {
                // Marking the event handled keeps the right-click from going on to other handlers,
                // such as a context menu further up.
                e.Handled = true;
                _ = QuickSheets.StopAsync(this, _menu, _menu.FindDish(dish.Id) ?? dish);
            };
            // Fixed width, tinted only while stopped (SPEC.md §14.13).
            Compact(stopButton, narrow);
            // A fixed minimum width keeps Stop and Restore from shifting the row when the label
            // changes.
            stopButton.MinWidth = narrow ? 76 : 104;
            stopButton.Margin = new Thickness(6, 0, 0, 0);
            if (stop is not null)
            {
                stopButton.Background = Ux.Rgb(0xDC2626, 1);
                stopButton.Foreground = System.Windows.Media.Brushes.White;
                stopButton.FontWeight = System.Windows.FontWeights.SemiBold;
            }

            // As on the category header, the button's own action is empty and Attach opens the
            // menu on click.
            var more = Ux.IconButton("\uE712", L.ItemActions,
                "dish-menu-" + dish.Id, () => { });
            var itemMenu = new ContextMenu();
            if (canMoveUp)
                itemMenu.Items.Add(Item("↑ " + BusinessStrings.MoveUp,
                    () => _ = _menu.MoveDishAsync(cat.Id, dish.Id, true))
                    .TestId("dish-up-" + dish.Id));
            if (canMoveDown)
                itemMenu.Items.Add(Item("↓ " + BusinessStrings.MoveDown,
                    () => _ = _menu.MoveDishAsync(cat.Id, dish.Id, false))
                    .TestId("dish-down-" + dish.Id));
            itemMenu.Items.Add(Item("📁 " + BusinessStrings.MoveToCategory,
                () => _ = MoveDishAsync(dish, catId)).TestId("dish-move-" + dish.Id));
            // Enters bulk mode with this dish pre-selected.
            itemMenu.Items.Add(Item("☑ " + L.SelectItems, () => _menu.EnterBulk([dish.Id])));
            if (S.Selected is not null)
                itemMenu.Items.Add(Item("🌐 " + _menu.ChannelLabels.Action,
                    () => OpenChannels(dish)).TestId("dish-channels-" + dish.Id));
            if (S.Selected is not null)
                itemMenu.Items.Add(Item("🔢 " + _menu.PortionsLabels.Action,
                    () => OpenPortions(dish)).TestId("dish-portions-" + dish.Id));
            itemMenu.Items.Add(Item("🗑 " + BusinessStrings.DeleteDish,
                () => _ = DeleteDishAsync(dish, catId)));
            // This menu always has items, so the ⋯ button always opens it.
            Attach(more, itemMenu);

            var bar = Ux.Row(price, stopButton, more);
            bar.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(bar, Dock.Right);
            band.Children.Add(bar);
        }

        // Added after the bar so it fills the width left between the checkbox or action bar and
        // the row edge.
        band.Children.Add(button);
        part.Children.Add(band);

        // Channel badge (SPEC.md §16.4): the cook sees at a glance that a row
        // is not live everywhere, and a tap opens the same sheet as the menu entry.
        if (!picking && !bulking && _menu.ChannelLabels.Badge(_menu.ChannelSummaryOf(dish, cat.Id)) is { } badge)
        {
            // Shown only when Badge returns a label for this row's channel summary, and never in
            // pick or bulk mode.
            var channels = Ux.Button("🌐 " + badge, "menu-row-channels-" + dish.Id, () => OpenChannels(dish));
            channels.Background = System.Windows.Media.Brushes.Transparent;
            channels.BorderThickness = new Thickness(0);
            channels.Foreground = Ux.Rgb(0x1D4ED8, 1);
            channels.MinHeight = 28;
            channels.Padding = new Thickness(narrow ? 4 : 72, 0, 8, 0);
            channels.HorizontalAlignment = HorizontalAlignment.Left;
            channels.HorizontalContentAlignment = HorizontalAlignment.Left;
            part.Children.Add(channels);
        }

        // The row's portion counter, when one is set (SPEC.md §18.8); a tap
        // opens its sheet.
        if (!picking && _menu.PortionsOf(dish.Id) is { } portions)
        {
            // Exhausted counters get a different icon and color; in bulk mode the counter stays
            // visible but is disabled.
            var counter = Ux.Button((portions.Exhausted ? "⛔ " : "🔢 ") + _menu.PortionsLabels.Row(portions),
                "menu-row-portions-" + dish.Id, () => OpenPortions(dish));
            counter.IsEnabled = !bulking;
            counter.Background = System.Windows.Media.Brushes.Transparent;
            counter.BorderThickness = new Thickness(0);
            counter.Foreground = portions.Exhausted
                ? Ux.Rgb(0xDC2626, 1) : Ux.Rgb(0xB45309, 1);
            counter.FontWeight = System.Windows.FontWeights.SemiBold;
            counter.MinHeight = 28;
            counter.Padding = new Thickness(narrow ? 4 : 72, 0, 8, 0);
            counter.HorizontalAlignment = HorizontalAlignment.Left;
            counter.HorizontalContentAlignment = HorizontalAlignment.Left;
            part.Children.Add(counter);
        }

        // "Pending sync" (SPEC.md §11.7): the dish has changes still in the outbox.
        if (!picking && _menu.IsQueued(dish.Id))
        {
            // The badge comes from the controller's queue, independent of the outbox bar, so each
            // row shows its own unsent state.
            var pending = Ux.Pill("⏳ " + L.QueuedBadge, 0xFFD97706, null).TestId("queued-" + dish.Id);
            pending.HorizontalAlignment = HorizontalAlignment.Left;
            pending.Margin = new Thickness(narrow ? 4 : 72, 2, 8, 2);
            part.Children.Add(pending);
        }

        // Stop-list state on the row ITSELF, not only the chip above the list
        // (SPEC.md §14.13): the line says until when the stop runs, and a tap
        // opens the stop sheet.
        if (stop is not null)
        {
            // Built from the same captured stop as the button and the tint; a tap opens the term
            // sheet with the latest copy of the dish.
            var line = Ux.Button(L.OnStop + " · " + _menu.StopLine(stop.Scope, stop.Until), "stop-line-" + dish.Id,
                () => _ = QuickSheets.StopAsync(this, _menu, _menu.FindDish(dish.Id) ?? dish));
            line.Background = System.Windows.Media.Brushes.Transparent;
            line.BorderThickness = new Thickness(0);
            line.Foreground = Ux.Rgb(0xDC2626, 1);
            line.MinHeight = 32;
            line.Padding = new Thickness(narrow ? 4 : 72, 0, 8, 0);
            line.HorizontalAlignment = HorizontalAlignment.Left;
            line.HorizontalContentAlignment = HorizontalAlignment.Left;
            part.Children.Add(line);
        }
        else if (!picking && _menu.OtherLocalStops(dish) is { } elsewhere and > 0)
        {
            // A dish can be available here and stopped at another location
            // of the same owner (SPEC.md §14.15).
            var caption = Ux.Caption(MenuLabels.Fill(L.AlsoStoppedElsewhere, ("n", elsewhere)));
            // Only when the dish is not stopped here and at least one other location stops it; the
            // count fills the "n" placeholder.
            caption.Margin = new Thickness(narrow ? 4 : 72, 0, 8, 2);
            part.Children.Add(caption);
        }

        var border = new Border
        {
            Padding = new Thickness(12, 6, 4, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = part,
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        // A light red wash marks the whole row while stopped, matching the Stop button's tint.
        if (stop is not null) border.Background = Ux.Rgb(0xDC2626, 0.07);
        return border;
    }

    /// <summary>
    /// Tighter padding for the row's price and Stop buttons on a narrow layout.
    /// </summary>
    private static void Compact(Button b, bool narrow)
    {
        // Wide layouts keep the button's default padding.
        if (!narrow) return;
        b.Padding = new Thickness(8, 4, 8, 4);
    }

    private static Border StatusPill(string text, uint argb)
    {
        var p = Ux.Pill(text, argb, null);
        p.HorizontalAlignment = HorizontalAlignment.Left;
        p.Margin = new Thickness(0, 2, 0, 0);
        return p;
    }

    /// <summary>
    /// A flat, hit-testable row surface: a button whose template is a
    /// transparent border around its content.
    /// </summary>
    private static Button Flat(UIElement content, string name, Action onClick)
    {
        // The template is just a transparent Border around a ContentPresenter, so the whole row
        // area receives clicks (a null background would not) and no button chrome is drawn.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = border;
        var button = new Button
        {
            Content = content,
            Template = template,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = System.Windows.Input.Cursors.Hand, MinHeight = Ux.Touch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Named for screen readers; an empty name reads as a dash.
        button.A11yName(string.IsNullOrWhiteSpace(name) ? "—" : name);
        // The Click handler is the only input wiring; the template has no visual states for hover
        // or press.
        button.Click += (_, _) => onClick();
        return button;
    }

    private static MenuItem Item(string header, Action onClick)
    {
        // The 48-unit height gives menu entries the same touch target as row surfaces.
        var item = new MenuItem { Header = header, MinHeight = Ux.Touch };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>
    /// Uses the controller's latest copy of the dish when present, otherwise the one captured at
    /// render.
    /// </summary>
    private void OpenPortions(DishSummary dish) => PortionsSheets.OpenAsync(
        this, _menu, _menu.FindDish(dish.Id) ?? dish);

    private void OpenChannels(DishSummary dish)
    {
        // Passes the dish title, id and resolved price; the category slot is null for a dish-level
        // sheet.
        var current = _menu.FindDish(dish.Id) ?? dish;
        _ = ChannelSheets.OpenAsync(this, _menu, _menu.DishTitle(current),
            current.Id, null, _menu.PriceOf(current));
    }

    // The ⋯ button opens its menu on a left click as well; an empty menu
    // attaches nothing.
    private static void Attach(Button button, ContextMenu menu)
    {
        if (menu.Items.Count == 0) return;
        button.ContextMenu = menu;
        // A right click still opens the menu the usual way through ContextMenu; this handler adds
        // left-click opening anchored to the button.
        button.Click += (_, _) =>
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        };
    }

    // ─── Categories ─────────────────────────────────────────────────────

    private async Task AddCategoryAsync()
    {
        // The dialog starts with an empty name and no translations; a null result means cancel and
        // creates nothing.
        if (await MenuDialogs.CategoryAsync(this, BusinessStrings.NewCategory, "",
                new Dictionary<string, string>(), S.ContentLanguages, Locale) is { } result)
            await _menu.CreateCategoryAsync(result.Item1, result.Item2);
    }

    private async Task RenameCategoryAsync(CategorySummary cat)
    {
        // Prefilled with the category's current name and translations; a cancel leaves it
        // unchanged.
        if (await MenuDialogs.CategoryAsync(this, BusinessStrings.EditCategory, cat.Name, cat.NameTranslations,
                S.ContentLanguages, Locale) is { } result)
            await _menu.RenameCategoryAsync(cat.Id, result.Item1, result.Item2);
    }

    private async Task DeleteCategoryAsync(CategorySummary cat)
    {
        // Accepts either a bool or nullable bool result; anything but true skips the delete.
        if (await GarvoraDialogs.ConfirmIrreversibleAsync(this,
            BusinessStrings.DeleteCategory, BusinessStrings.ConfirmDelete,
            BusinessStrings.Delete) is true)
            await _menu.DeleteCategoryAsync(cat.Id);
    }

    private void PickCategoryPhoto(string categoryId)
    {
        // A null pick (cancelled or rejected, with any message sent to the toast) uploads nothing.
        if (PhotoPicker.Pick(message => _home.Toast(message)) is { } pick)
            _ = _menu.SetCategoryImageAsync(categoryId, pick.Bytes, pick.Ext);
    }

    // ─── Dishes ─────────────────────────────────────────────────────────

    private async Task EditPriceAsync(DishSummary dish)
    {
        // The quick path (SPEC.md §11.5): no translation form, no modal stack
        // over the screen the question came from.
        var current = _menu.FindDish(dish.Id) ?? dish;
        // Looks the dish up again after the sheet closes, since the menu may have reloaded while
        // it was open.
        if (await QuickSheets.PriceAsync(this, _menu, current) is { } price)
            _menu.QuickPrice(_menu.FindDish(dish.Id) ?? current, price);
    }

    private async Task MoveDishAsync(DishSummary dish, string sourceCategoryId)
    {
        // Any other category but Uncategorized is a destination.
        var targets = _menu.Categories
            .Where(c => c.Id != sourceCategoryId && c.Id != "__uncategorized__").ToList();
        // The source category and the uncategorized section are removed from the targets; a null
        // choice moves nothing.
        if (await MenuDialogs.MoveToCategoryAsync(this, targets, Locale) is { } target)
            await _menu.MoveDishToCategoryAsync(dish.Id, sourceCategoryId, target);
    }

    private async Task DeleteDishAsync(DishSummary dish, string categoryId)
    {
        // Deletes through the category the row resolved, the dish's own or the listing section.
        if (await GarvoraDialogs.ConfirmIrreversibleAsync(this,
            BusinessStrings.DeleteDish, BusinessStrings.ConfirmDelete,
            BusinessStrings.Delete) is true)
            await _menu.DeleteDishAsync(categoryId, dish.Id);
    }

    // ─── Custom menus ───────────────────────────────────────────────────

    private async Task CreateCustomMenuAsync()
    {
        var name = await MenuDialogs.PromptAsync(this, BusinessStrings.NewCustomMenu,
            BusinessStrings.CustomMenuName, "");
        // A null or empty name does nothing; a name of only spaces still reaches the controller.
        if (!string.IsNullOrEmpty(name)) await _menu.CreateCustomMenuAsync(name);
    }

    private async Task EditCustomMenuAsync(CustomMenu menu)
    {
        var (action, value) = await MenuDialogs.CustomMenuAsync(
            this, menu, S.ContentLanguages, Locale);

        // Any action other than Save or Delete, such as a cancel, leaves the menu unchanged.
        if (action == MenuDialogs.CustomMenuAction.Save)
            await _menu.SaveCustomMenuAsync(value);
        else if (action == MenuDialogs.CustomMenuAction.Delete)
            await _menu.DeleteCustomMenuAsync(menu.Id);
    }
}
