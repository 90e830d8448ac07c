/*
 * Builds the order-history screen as a code-built WPF control over the session's order repository.
 * The constructor lays out a header, filters, search box, notes, a scrolling list and a footer. It
 * wires the events and then calls Reload. Two sources can fill the list: pages loaded for the
 * current period, location and status, filtered locally as the user types, or a server phone
 * search that runs on its own generation counter. Every state change ends in Render, which clears
 * each section and rebuilds it from the fields. Async answers are dropped when a newer request has
 * bumped `_gen` or `_phoneGen`.
 */
using Garvora.Auth.Orders;
using Garvora.Orders.Data;
using BrareTec.Orders;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Models;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrareTec.Screens;

/// <summary>
/// The front's own order history — a read-only list/search screen, NOT a
/// Monitor screen.
///
/// Plain search filters the rows loaded for the current period. A query that
/// looks like a phone number can be sent to the server instead
/// (ORDERS_PHONE_SEARCH_SPEC); once a seat learns the server cannot answer
/// such a query, the screen stops offering it and the loaded rows are still
/// filtered locally.
///
/// Rows and footer totals are pure logic (<see cref="OrdersHistoryCodec"/>,
/// <see cref="OrdersPhoneSearch"/>); everything here is WPF wiring over it.
/// </summary>
internal sealed class OrdersHistoryView : UserControl
{
    /// <summary>
    /// Session that supplies the locale, the auth services, the monitor's live orders and
    /// locations, and the `Life` token passed to every async call.
    /// </summary>
    readonly BusinessSession _s;
    readonly Action _onClose;
    /// <summary>
    /// Called by Open when the tapped row matches a live order that is not in a closed status.
    /// </summary>
    readonly Action<OrderSummary> _onOpenLive;
    /// <summary>
    /// Called for every other row, together with the localised read-only label.
    /// </summary>
    readonly Action<HistoryRow, string> _onOpenReadOnly;
    readonly OrdersHistoryText _t;               // ORDERS_HISTORY_SPEC §4.1
    readonly OrdersPhoneSearchText _ps;          // ORDERS_PHONE_SEARCH_SPEC §8.2
    readonly SessionOrdersListAuth _auth;
    /// <summary>
    /// The repository reads through the session-backed auth, a cache store over the session cache
    /// and the session HTTP client; WindowFor and LoadAsync are the only calls made on it.
    /// </summary>
    readonly OrdersHistoryRepository _repo;
    readonly IReadOnlyList<LocationInfo> _locations;
    readonly System.Globalization.CultureInfo _culture;

    /// <summary>
    /// Period, location and status together form Q; every chip that changes one of them calls
    /// Reload.
    /// </summary>
    HistoryRange _range = HistoryRange.Last24Hours;   // ORDERS.md §1 — default 24h
    string? _locationId;                         // null = all locations
    HistoryStatusGroup _status = HistoryStatusGroup.All;
    IReadOnlyList<HistoryRow> _rows = [];
    /// <summary>
    /// Continuation of the last page; non-null means more rows exist, which enables scroll paging,
    /// the "more" button and retry-as-continue.
    /// </summary>
    string? _cursor;
    /// <summary>
    /// Partial and index-missing flags come from the first page; LoadMore updates only _partial.
    /// </summary>
    bool _partial;
    bool _indexMissing;
    /// <summary>
    /// Starts true because the constructor calls Reload before the first paint.
    /// </summary>
    bool _loading = true;
    HistoryFailure? _failure;
    /// <summary>
    /// Non-null when the page was served from cache; Reload then also sets an Offline failure, and
    /// Complete becomes false.
    /// </summary>
    long? _cachedAt;
    HistoryWindow? _window;                      // reused by Load more
    /// <summary>
    /// Reload increments it; each load compares its captured value after every await and throws
    /// away its result if a newer Reload has started.
    /// </summary>
    int _gen;                                    // discards stale responses

    readonly StackPanel _filters = new();
    /// <summary>
    /// Input is capped at 40 characters.
    /// </summary>
    readonly TextBox _search = new() { MinHeight = 36, MaxLength = 40, Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Shares the grid cell with the text box as an overlay hint; disabling hit-testing lets clicks
    /// pass through to the box underneath.
    /// </summary>
    readonly TextBlock _searchHint = new() { IsHitTestVisible = false, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Opacity = 0.55 };
    readonly Button _clear;
    readonly StackPanel _notes = new();
    readonly StackPanel _list = new();
    readonly ScrollViewer _scroll;
    readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Hidden rather than Collapsed, so the 2-pixel row keeps its space and the list does not jump
    /// while loading.
    /// </summary>
    readonly ProgressBar _progress = new() { Height = 2, IsIndeterminate = true, Visibility = Visibility.Hidden };

    // ── Phone search (ORDERS_PHONE_SEARCH_SPEC) ─────────────────────────────
    string _supportKey = "";                               // tenant + seat scope
    /// <summary>
    /// Unknown until a support value is read for `_supportKey`; OrdersPhoneSearch.Offer decides
    /// from it whether a query may go to the server.
    /// </summary>
    PhoneSearchSupport _phoneSupport = PhoneSearchSupport.Unknown;
    string? _phoneAsked;                                   // normalised query of _phoneResult; null = local search
    PhoneSearchOutcome? _phoneResult;
    HistoryFailure? _phoneMoreFailure;
    bool _phoneLoading;
    HistoryWindow? _phoneWindow;                           // reused by "search older"
    /// <summary>
    /// Separate from `_gen`, so a phone search and a period load can be in flight together without
    /// discarding each other.
    /// </summary>
    int _phoneGen;

    public OrdersHistoryView(
        BusinessSession s,
        string? initialLocationId,
        Action onClose,
        Action<OrderSummary> onOpenLive,
        Action<HistoryRow, string> onOpenReadOnly)
    {
        _s = s;
        _onClose = onClose;
        _onOpenLive = onOpenLive;
        _onOpenReadOnly = onOpenReadOnly;
        _t = OrdersHistoryText.ForLocale(s.Locale);
        _ps = OrdersPhoneSearchText.ForLocale(s.Locale);

        // Reads ride the monitor's own token source: the session's trust
        // context IS the orders one, so seat trust is unchanged by this screen
        _auth = new SessionOrdersListAuth(s.Auth.Sessions);
        _repo = new OrdersHistoryRepository(_auth, new SwrOrdersStore(s.Auth.Cache), s.Auth.Http);

        _locations = s.Monitor.Orders.Locations;
        // The caller's location is kept only when several locations exist and one of them has that
        // id. A single-location front, or an unknown id, falls back to null (all), which matches
        // the location chips being hidden.
        _locationId = initialLocationId is not null && _locations.Count > 1 && _locations.Any(l => l.Id == initialLocationId)
            ? initialLocationId : null;
        // A blank locale uses "en"; a culture name that cannot be found falls back to the
        // invariant culture for time and date formatting.
        try { _culture = System.Globalization.CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(s.Locale) ? "en" : s.Locale); }
        catch (System.Globalization.CultureNotFoundException) { _culture = System.Globalization.CultureInfo.InvariantCulture; }

        // Docked-top children stack in the order they are added: header, progress, filters,
        // search, notes. The footer docks at the bottom, and the scroll viewer is added last, so
        // it fills whatever space remains.
        var root = new DockPanel { Margin = new Thickness(12, 8, 12, 0) };
        var header = new DockPanel();
        var closeBtn = Ux.IconButton("\uE711", _t.Close, null, onClose);
        var refreshBtn = Ux.IconButton("\uE72C", _t.Refresh, "orders-history-refresh", () => Reload());
        var headerButtons = Ux.Row(refreshBtn, closeBtn);
        DockPanel.SetDock(headerButtons, Dock.Right);
        header.Children.Add(headerButtons);
        var title = Ux.Text("🕘 " + _t.Title, "Garvora.Text.Title", bold: true);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        DockPanel.SetDock(_progress, Dock.Top);
        root.Children.Add(_progress);
        DockPanel.SetDock(_filters, Dock.Top);
        root.Children.Add(_filters);

        _search.TestId("orders-history-search");
        _search.SetValue(AutomationProperties.NameProperty, _t.SearchHint);
        _clear = Ux.IconButton("\uE711", _t.Close, "orders-history-search-clear", () =>
        {
            // Clearing the text raises TextChanged, so OnQuery runs and voids any phone search
            // asked for the old text.
            _search.Text = "";
            _search.Focus();
        });
        var searchRow = new DockPanel { Margin = new Thickness(0, 6, 0, 2) };
        DockPanel.SetDock(_clear, Dock.Right);
        searchRow.Children.Add(_clear);
        var searchField = new Grid();
        searchField.Children.Add(_search);
        searchField.Children.Add(_searchHint);
        searchRow.Children.Add(searchField);
        DockPanel.SetDock(searchRow, Dock.Top);
        root.Children.Add(searchRow);

        DockPanel.SetDock(_notes, Dock.Top);
        root.Children.Add(_notes);
        DockPanel.SetDock(_footer, Dock.Bottom);
        root.Children.Add(_footer);

        _scroll = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.TestId("orders-history-list");
        root.Children.Add(_scroll);
        Content = Ux.Group("orders-history", root);

        _search.TextChanged += (_, _) => OnQuery();
        // Enter sends the query to the server only when Offer accepts the current text under the
        // known support; otherwise the local filter alone applies.
        _search.KeyDown += (_, e) => { if (e.Key == Key.Enter && OrdersPhoneSearch.Offer(_search.Text, _phoneSupport)) SearchPhone(more: false); };

        _scroll.ScrollChanged += (_, e) =>
        {
            // Ignores upward scrolls that came without any change in content height; growth in
            // content height still reaches the paging check.
            if (e.VerticalChange <= 0 && e.ExtentHeightChange == 0) return;   // ORDERS_HISTORY_SPEC §9
            // Pages in when fewer than 200 pixels remain below the view, for example
            // ScrollableHeight 1000 and offset 850 leave 150. Paging is blocked while searching,
            // while loading, with no cursor, or after a failure, so the scroll cannot retry a
            // failed page in a loop.
            if (_scroll.ScrollableHeight - _scroll.VerticalOffset < 200 && _cursor is not null && !Searching && !_loading && _failure is null)
                LoadMore();
        };
        Loaded += async (_, _) =>
        {
            // The bucket key is resolved only once the control is loaded; any non-cancellation
            // error leaves the empty key.
            try { _supportKey = await _auth.DataBucketAsync(_s.Life); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _supportKey = ""; }
            catch (OperationCanceledException) { return; }
            _phoneSupport = OrdersPhoneSearch.Support.Get(_supportKey);
            Render();
        };

        Reload();
    }

    string Query => _search.Text;
    /// <summary>
    /// Text that normalises to an empty string counts as not searching, so day headers, period
    /// totals and the end caption stay visible.
    /// </summary>
    bool Searching => OrdersHistoryCodec.NormalizeNumberQuery(Query).Length > 0;
    HistoryQuery Q => new(_range, _locationId, _status);

    // A request in flight (or failed) for a different query never paints its
    // questions into another one's rows (ORDERS_PHONE_SEARCH_SPEC §5.2).
    bool PhoneActive => _phoneAsked is not null && _phoneAsked == OrdersPhoneSearch.Normalize(Query);
    PhoneSearchOutcome.Found? PhoneFound => PhoneActive ? _phoneResult as PhoneSearchOutcome.Found : null;

    // A paging stall (cursor kept, partial, or the API's missing-index answer)
    // means the totals below cover a window, not what "today's revenue" must.
    bool Complete => _cursor is null && !_partial && _cachedAt is null && _failure is null && !_indexMissing;

    /// <summary>
    /// A row whose location is unknown is priced in the first location's currency, and in an empty
    /// currency code if there are no locations.
    /// </summary>
    string CurrencyOf(string id) =>
        _locations.FirstOrDefault(l => l.Id == id)?.Currency
        ?? _locations.FirstOrDefault()?.Currency
        ?? "";

    // ── Load cycle ───────────────────────────────────────────────────────────

    async void Reload()
    {
        // Pre-incrementing makes this the newest load, which voids any earlier Reload or LoadMore
        // still awaiting.
        int my = ++_gen;
        _loading = true;
        _failure = null;
        // Old rows stay on screen during the reload; only the cursor is cleared, so neither
        // scrolling nor the button can page the old window.
        _cursor = null;
        var q = Q;
        // The window is fixed once per reload and stored, so that LoadMore continues under the
        // same window.
        var w = _repo.WindowFor(q);
        _window = w;
        Render();

        // A phone search in progress is asked again under the new filters.
        if (_phoneAsked is not null) SearchPhone(more: false);

        try
        {
            var loaded = await _repo.LoadAsync(q, w, null, _s.Life);
            if (my != _gen) return;
            _rows = loaded.Page.Rows;
            _cursor = loaded.Page.NextCursor;   // server-driven; null = exhausted within the window
            _partial = loaded.Page.Partial;
            _indexMissing = loaded.Page.IndexMissing;
            _cachedAt = loaded.CachedAtMs;
            // A cached answer still fills the rows, but it is also marked Offline, which shows the
            // stale-time strip and keeps the totals pending.
            if (loaded.CachedAtMs is not null) _failure = HistoryFailure.Offline;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (my != _gen) return;
            // A failed reload clears every page field, so the list, the totals and the retry logic
            // all see an empty, non-paging state.
            _rows = [];
            _cursor = null;
            _partial = _indexMissing = false;
            _cachedAt = null;
            _failure = OrdersHistoryCodec.FailureOf(ex);
        }
        catch (OperationCanceledException) { return; }
        if (my != _gen) return;
        _loading = false;
        Render();
    }

    /// <summary>Appends the next page of the same window. A continuation is
    /// never re-sent with the filter set it was issued under
    /// (ORDERS_API.md §3.11), so <c>_window</c> is the one it came back with.</summary>
    async void LoadMore()
    {
        // The _loading check stops a scroll event and the "more" button from requesting the same
        // page twice.
        if (_cursor is not { } cursor || _window is not { } w || _loading) return;
        // Captures the generation without bumping it: a continuation never supersedes the main
        // load, but any Reload supersedes it.
        int my = _gen;
        _loading = true;
        _failure = null;    // re-arms paging after a failed attempt (REQUEST.md §2.8)
        Render();
        try
        {
            var loaded = await _repo.LoadAsync(Q, w, cursor, _s.Life);
            if (my != _gen) return;
            // New rows are combined with the loaded ones through OrdersHistoryCodec.Merge;
            // _indexMissing and _cachedAt keep their first-page values.
            _rows = OrdersHistoryCodec.Merge(_rows, loaded.Page.Rows);
            _cursor = loaded.Page.NextCursor;
            _partial = loaded.Page.Partial;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { if (my == _gen) _failure = OrdersHistoryCodec.FailureOf(ex); }
        if (my != _gen) return;
        _loading = false;
        Render();
    }

    /// <summary>ORDERS_PHONE_SEARCH_SPEC §5 — resets from the first page
    /// (<paramref name="more"/>=false) or continues <c>_phoneResult</c>'s
    /// cursor (<paramref name="more"/>=true). A newer request or a query
    /// change discards this one's answer (generation guard).</summary>
    async void SearchPhone(bool more)
    {
        var merging = more ? _phoneResult as PhoneSearchOutcome.Found : null;  // captured here: _phoneResult may be overwritten by the time this continuation resumes
        // A follow-up keeps the question already asked; a fresh search normalises whatever the
        // field holds now, and a null result stops the search.
        string? asked = more ? _phoneAsked : OrdersPhoneSearch.Normalize(Query);
        if (asked is null) return;
        string? cursor = null;
        if (more)
        {
            // Continuing needs a current Found result that has a cursor; without one there is
            // nothing further to fetch.
            if (merging?.NextCursor is not { } c) return;
            cursor = c;
        }
        // A cursor already issued must go back with the window it came from
        // (ORDERS_API.md §3.11) — `_phoneWindow` only ever matches
        // `_phoneAsked`, so a follow-up can never outlive its question.
        var window = more ? _phoneWindow : _repo.WindowFor(Q);
        // A follow-up with no stored window returns before touching any state.
        if (window is null) return;
        // Bumping `_phoneGen` voids any earlier phone request that has not answered yet.
        int my = ++_phoneGen;
        _phoneAsked = asked;
        _phoneWindow = window;
        _phoneLoading = true;
        _phoneMoreFailure = null;
        // A fresh search drops the previous result at once, so the notes show the searching state
        // instead of an old answer; a follow-up keeps the rows on screen.
        if (!more) _phoneResult = null;
        Render();

        PhoneSearchOutcome outcome;
        try { outcome = await OrdersPhoneSearch.RunAsync(_repo, Q, asked, window, cursor, _s.Life); }
        catch (OperationCanceledException) { return; }
        // An answer that was superseded by a newer search, or voided by OnQuery, changes nothing,
        // not even the learned support.
        if (my != _phoneGen) return;

        // Learning the support flag does not wait for this query's result to
        // be shown: the next keystroke reads it synchronously, and has to see
        // a star-out that arrived but has not yet been asked to leave
        // (ORDERS_PHONE_SEARCH_SPEC §2c: follow-ups reuse a learned answer).
        OrdersPhoneSearch.Support.Learn(_supportKey, outcome);
        _phoneSupport = OrdersPhoneSearch.Support.Get(_supportKey);

        // Unsupported falls back to the local filter; a follow-up's Found is merged into the
        // result it continued; a follow-up's failure becomes a note under the kept rows; any other
        // outcome replaces the result.
        switch (outcome)
        {
            case PhoneSearchOutcome.Unsupported:
                // The local filter already shows what the cache holds —
                // showing it twice ("unsupported" then "partial") says nothing
                // useful once the supported path works for every later query.
                _phoneAsked = null;
                _phoneResult = null;
                break;
            case PhoneSearchOutcome.Found f when more && merging is not null:
                _phoneResult = OrdersPhoneSearch.Merge(merging, f);
                break;
            case PhoneSearchOutcome.Failed failed when more:
                _phoneMoreFailure = failed.Failure;   // FOUND rows already shown stay
                break;
            default:
                _phoneResult = outcome;
                break;
        }
        // The spinner stops only for the current request, because a stale answer has already
        // returned above.
        _phoneLoading = false;
        Render();
    }

    void OnQuery()
    {
        // Editing the query past what a request was asked for voids that
        // request: its rows, cursor, and any mid-flight page must never paint
        // into whatever the field holds now (ORDERS_PHONE_SEARCH_SPEC §5.2).
        if (_phoneAsked is not null && OrdersPhoneSearch.Normalize(Query) != _phoneAsked)
        {
            _phoneGen++;
            _phoneAsked = null;
            _phoneResult = null;
            _phoneLoading = false;
            _phoneMoreFailure = null;
        }
        Render();
    }

    void Open(HistoryRow row)
    {
        // The history row is matched to a live monitor order by id, ignoring case.
        var live = _s.Monitor.Orders.Orders.FirstOrDefault(o => string.Equals(o.OrderId, row.OrderId, StringComparison.OrdinalIgnoreCase));
        // The live status is trimmed and lowercased before the ClosedStatuses lookup; an order
        // that is absent or closed opens read-only.
        if (live is not null && !OrdersHistoryCodec.ClosedStatuses.Contains(live.Status.Trim().ToLowerInvariant()))
        {
            // An order still open on the front opens its live view
            // (ORDERS_HISTORY_SPEC §8).
            _onOpenLive(live);
            return;
        }
        _onOpenReadOnly(row, _t.ReadOnly);
    }

    // ── Render ───────────────────────────────────────────────────────────────

    static TextBlock Note(string text, string testId)
    {
        var note = Ux.Text(text, "Garvora.Text.Caption", subtle: true);
        note.Margin = new Thickness(4, 2, 4, 2);
        return note.TestId(testId);
    }

    void Render()
    {
        _progress.Visibility = _loading || _phoneLoading ? Visibility.Visible : Visibility.Hidden;
        // An empty field shows the hint with a "# " prefix: the search hint when support is Star,
        // the phone hint otherwise.
        _searchHint.Text = Query.Length > 0 ? "" : "# " + (_phoneSupport == PhoneSearchSupport.Star ? _t.SearchHint : _ps.Hint);
        _clear.Visibility = Query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderFilters();
        RenderNotes();
        RenderList();
        RenderFooter();
    }

    void RenderFilters()
    {
        // Filters are rebuilt on every Render, so the chip marked as selected always reflects the
        // current fields.
        _filters.Children.Clear();
        var periodRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var r in HistoryWire.Ranges)
        {
            var rr = r;
            periodRow.Children.Add(Ux.Chip(_t.Range(r), r == _range, "orders-history-range-" + HistoryWire.Wire(r), () => { _range = rr; Reload(); }));
        }
        _filters.Children.Add(periodRow);

        // The location row appears only with two or more locations, which is also the only case in
        // which the constructor keeps a location id.
        if (_locations.Count > 1)
        {
            var locRow = new WrapPanel();
            locRow.Children.Add(Ux.Chip(_t.AllLocations, _locationId is null, "orders-history-location-all", () => { _locationId = null; Reload(); }));
            foreach (var l in _locations)
            {
                var id = l.Id;
                locRow.Children.Add(Ux.Chip(l.DisplayName, l.Id == _locationId, "orders-history-location-" + l.Id, () => { _locationId = id; Reload(); }));
            }
            _filters.Children.Add(locRow);
        }

        var statusRow = new WrapPanel();
        foreach (var g in HistoryWire.Statuses)
        {
            var gg = g;
            statusRow.Children.Add(Ux.Chip(_t.Status(g), g == _status, "orders-history-status-" + HistoryWire.Wire(g), () => { _status = gg; Reload(); }));
        }
        _filters.Children.Add(statusRow);
    }

    void RenderNotes()
    {
        _notes.Children.Clear();
        // The branches are exclusive and checked in this order: phone search waiting, phone
        // answer, offer button, phone-shaped but not offered, plain local scope.
        var phone = PhoneActive ? _phoneResult : null;
        // Shown only before a first answer exists; a follow-up keeps showing the result note while
        // it loads.
        if (PhoneActive && _phoneLoading && phone is null)
            _notes.Children.Add(Note(_ps.Searching, "orders-history-phone-searching"));
        else if (PhoneActive && phone is not null)
        {
            _notes.Children.Add(phone switch
            {
                PhoneSearchOutcome.Found => Note(OrdersPhoneSearchText.Fill(_ps.Scope, ("phone", Query.Trim())), "orders-history-phone-scope"),
                PhoneSearchOutcome.InvalidPhone => Note(_ps.Invalid, "orders-history-phone-invalid"),
                PhoneSearchOutcome.Failed pf => Note(pf.Failure == HistoryFailure.Offline ? _ps.Offline : _t.Failure(pf.Failure), "orders-history-phone-error"),
                _ => Note(_ps.Unavailable, "orders-history-phone-note"),
            });
            // A follow-up failure is shown below the result note, and the rows found so far stay
            // visible.
            if (_phoneMoreFailure is { } mf)
                _notes.Children.Add(Note(mf == HistoryFailure.Offline ? _ps.Offline : _t.Failure(mf), "orders-history-phone-error"));
        }
        else if (Searching && OrdersPhoneSearch.Offer(Query, _phoneSupport))
        {
            // Every eligible query offers the cross-period attempt — the
            // local filter often lags rather than lacks the rows, so the
            // offer cannot hinge on the local result being empty
            // (ORDERS_PHONE_SEARCH_SPEC §4.4, §5.1).
            var offer = Ux.Button("📞 " + _ps.Action, "orders-history-phone-search",
                () => SearchPhone(more: false), ButtonKind.Normal, fullWidth: true);
            offer.HorizontalAlignment = HorizontalAlignment.Stretch;
            offer.Margin = new Thickness(0, 2, 0, 2);
            _notes.Children.Add(offer);
        }
        else if (Searching && OrdersHistoryCodec.LooksLikePhone(Query))
            _notes.Children.Add(Note(_ps.Unavailable, "orders-history-phone-note"));
        else if (Searching)
            _notes.Children.Add(Note(OrdersHistoryText.Fill(_t.SearchScope, ("n", _rows.Count)), "orders-history-search-scope"));

        if (_failure is { } f)
        {
            // With a cached page, the strip shows the cache time in short local format in place of
            // the failure text.
            var stamp = _cachedAt is { } ms
                ? OrdersHistoryText.Fill(_t.Stale, ("time", DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("t", _culture)))
                : _t.Failure(f);
            var retry = Ux.Button(_t.Retry, "orders-history-retry", () =>
            {
                // Offline with a cached window keeps that page (§7.2); retry
                // pulls older rows rather than wiping what is still visible
                if (_rows.Count > 0 && _cursor is not null && _cachedAt is null)
                {
                    _failure = null;
                    LoadMore();
                }
                else Reload();
            }, ButtonKind.Normal, fullWidth: true);
            DockPanel.SetDock(retry, Dock.Right);
            var strip = new DockPanel();
            strip.Children.Add(retry);
            var text = Ux.Text(stamp, "Garvora.Text.Caption", Ux.Rgb(0xDC2626), subtle: true);
            text.VerticalAlignment = VerticalAlignment.Center;
            strip.Children.Add(text);
            _notes.Children.Add(Ux.Group("orders-history-error", new Border
            {
                Background = Ux.Rgb(0xDC2626, 0.10), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 4, 6, 4), Margin = new Thickness(0, 4, 0, 4),
                Child = strip,
            }));
        }
        // Shown alongside, or instead of, the failure strip; the footer is hidden while this flag
        // is set.
        if (_indexMissing) _notes.Children.Add(Note(_t.IndexMissing, "orders-history-index-missing"));
    }

    DateTime? DayOf(HistoryRow r) =>
        StorePauseCodec.ParseInstant(r.CreatedAt) is { } i ? i.ToLocalTime().Date : null;

    string DayLabel(DateTime? d)
    {
        if (d is not { } day) return "—";
        // Today and yesterday are judged by the local clock at render time, so labels only update
        // on the next Render.
        var today = DateTime.Now.Date;
        var shape = day.ToString("D", _culture);
        if (day == today) return _t.Today + ", " + shape;
        if (day == today.AddDays(-1)) return _t.Yesterday + ", " + shape;
        return shape;
    }

    void RenderList()
    {
        _list.Children.Clear();
        bool searching = Searching;
        bool phone = PhoneActive;
        var found = PhoneFound;
        // A phone search that is active but has not found anything shows no rows at all, not the
        // local matches.
        var visible = phone
            ? found?.Rows ?? []
            : OrdersHistoryCodec.SearchRows(_rows, Query);
        // Location names appear on the cards only when several locations are shown together.
        bool multi = _locations.Count > 1 && _locationId is null;

        DateTime? prev = null;
        bool first = true;
        foreach (var r in visible)
        {
            var day = DayOf(r);
            // A header starts the list and each change of day; prev moves only when a header is
            // written. Rows dated 3rd, 3rd, 2nd give two headers; while searching no headers are
            // drawn.
            if (!searching && (first || day != prev))   // day rule suppressed while searching (ORDERS_HISTORY_SPEC §6.2)
            {
                var dayLabel = Ux.Muted(DayLabel(day)).TestId("orders-history-day-" + (day?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "none"));
                dayLabel.Margin = new Thickness(4, 10, 4, 2);
                _list.Children.Add(dayLabel);
                prev = day;
            }
            first = false;
            _list.Children.Add(RowCard(r, multi));
        }

        // One centred item below the rows — which one depends on how the
        // list came about. No trailing Caption/Divider: those sit in the
        // stack's left corner, far from this item, and above the group's own
        // bottom padding, so the list's real end read as open (reference
        // picker list: nothing ever draws past the last row).
        var foot = new StackPanel { Margin = new Thickness(0, 8, 0, 12), HorizontalAlignment = HorizontalAlignment.Center };
        if (phone && _phoneLoading && found is not null)
            foot.Children.Add(new Spinner { Width = 20, Height = 20 });
        else if (phone && found?.NextCursor is not null)
            foot.Children.Add(Ux.Button(_t.SearchMore, "orders-history-more", () => SearchPhone(more: true), ButtonKind.Normal, fullWidth: true));
        else if (phone && found is not null && found.Rows.Count == 0 && OrdersPhoneSearch.Complete(found))
            // Only a set the cursor chain ran out of answers to: a stopped
            // chain means more pages exist and this period holds nothing that
            // matches, which says something else (ORDERS_PHONE_SEARCH_SPEC §6.2)
            foot.Children.Add(Ux.Text(_ps.Nothing, "Garvora.Text.Body", subtle: true).TestId("orders-history-phone-nothing"));
        else if (!phone)
        {
            // The foot spinner appears only for paging that extends existing rows; a first load
            // shows only the top progress bar.
            if (_loading && _rows.Count > 0)
                foot.Children.Add(new Spinner { Width = 20, Height = 20 });
            else if (_cursor is not null && _cachedAt is null)
                foot.Children.Add(Ux.Button(searching ? _t.SearchMore : _t.More, "orders-history-more", () => { _failure = null; LoadMore(); }, ButtonKind.Normal, fullWidth: true));
            else if (!_loading && _rows.Count == 0 && _failure is null && !_indexMissing)
                foot.Children.Add(Ux.Muted(_t.Empty).TestId("orders-history-empty"));
            else if (!_loading && Complete && _rows.Count > 0 && !searching)
                foot.Children.Add(Ux.Caption(_t.EndOfPeriod));
        }
        // Added under the foot item when a local search matches none of the loaded rows, and never
        // while loading.
        if (!phone && searching && visible.Count == 0 && _rows.Count > 0 && !_loading)
            foot.Children.Add(Ux.Text(OrdersHistoryText.Fill(_t.NothingFound, ("n", _rows.Count)), "Garvora.Text.Body", subtle: true).TestId("orders-history-nothing"));
        _list.Children.Add(foot);
    }

    UIElement RowCard(HistoryRow r, bool multi)
    {
        // Selectable + tappable to open details.
        var status = r.Status.Trim().ToLowerInvariant();
        // Cancelled or rejected statuses are red, finished statuses green, and everything else
        // blue, all after trimming and lowercasing.
        Brush tone = status is "cancelled" or "rejected"
            ? Ux.Rgb(0xDC2626)
            : status is "paid" or "completed" or "closed" or "delivered"
                ? Ux.Rgb(0x16A34A)
                : Ux.Rgb(0x2563EB);
        // With no order number, up to the first six characters of the id are shown: "a1b2c3d4"
        // becomes "a1b2c3", and "ab" stays "ab".
        string number = OrdersStrings.OrderNumber + (string.IsNullOrWhiteSpace(r.OrderNumber) ? r.OrderId[..Math.Min(6, r.OrderId.Length)] : r.OrderNumber);
        string time = StorePauseCodec.ParseInstant(r.CreatedAt) is { } i
            ? i.ToLocalTime().ToString("t", _culture)
            : "";
        var meta = Ux.Row(
            Ux.Text(number, "Garvora.Text.Body", bold: true));
        var icon = OrdersHistoryCodec.TypeIcon(r.OrderType);
        if (!string.IsNullOrEmpty(icon)) meta.Children.Add(Ux.Text("  " + icon, "Garvora.Text.Body"));
        meta.Children.Add(Ux.Caption("  " + time));
        // A Channel value is shown unless it is blank or "own"; otherwise Source is used under the
        // same rule, and otherwise nothing.
        var channelRaw = !string.IsNullOrWhiteSpace(r.Channel) && r.Channel != "own" ? r.Channel
            : !string.IsNullOrWhiteSpace(r.Source) && r.Source != "own" ? r.Source : null;
        // Status label, channel and location are joined with " · ", with blank parts skipped.
        var sub = string.Join(" · ", new[] {
            Garvora.Orders.Logic.OrderDisplay.StatusLabel(_s.Monitor.Strings, r.Status, r.OrderType),
            channelRaw,
            multi ? _locations.FirstOrDefault(l => l.Id == r.LocationId)?.DisplayName : null,
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var left = Ux.Column(2, meta, Ux.Text(sub, "Garvora.Text.Caption", tone));

        // Each row is priced in its own location's currency through CurrencyOf.
        var total = Ux.Text(Garvora.Orders.Logic.OrderDisplay.FormatPrice(r.Total, CurrencyOf(r.LocationId)), "Garvora.Text.Body", bold: true);
        var right = Ux.Column(2, total);
        right.HorizontalAlignment = HorizontalAlignment.Right;
        // The items caption appears only for a positive count.
        if (r.ItemsCount > 0) right.Children.Add(Ux.Caption(OrdersHistoryText.Fill(_t.Items, ("n", r.ItemsCount))));

        var inner = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        inner.Children.Add(right);
        inner.Children.Add(left);
        var row = Ux.CardButton(inner, "orders-history-row-" + r.OrderId, number + " · " + sub, () => Open(r));
        row.Margin = new Thickness(0, 2, 0, 2);
        return row;
    }

    void RenderFooter()
    {
        // A phone query replaces the local totals with its own count, shown
        // only once rows were found.
        if (PhoneActive)
        {
            // A phone footer appears only after a Found answer, choosing the "found" or "found
            // more" text by whether its chain completed.
            _footer.Content = PhoneFound is { } fp
                ? Ux.Group("orders-history-total", FooterBox(
                    Ux.Text(OrdersPhoneSearchText.Fill(OrdersPhoneSearch.Complete(fp) ? _ps.Found : _ps.FoundMore, ("n", fp.Rows.Count)), "Garvora.Text.Body", subtle: true)))
                : null;
            return;
        }
        // No totals are shown when the index is missing or when a failure left no rows.
        if (_indexMissing || (_rows.Count == 0 && _failure is not null)) { _footer.Content = null; return; }

        UIElement inner;
        if (Searching)
        {
            // Search shows "n of m": matches against loaded rows, without any sums.
            inner = Ux.Text(OrdersHistoryText.Fill(_t.Found, ("n", OrdersHistoryCodec.SearchRows(_rows, Query).Count), ("m", _rows.Count)), "Garvora.Text.Body", subtle: true);
        }
        else if (OrdersHistoryCodec.Total(_rows, Complete, CurrencyOf) is { } t)
        {
            string sum = string.Join(" + ", t.ByCurrency.Select(kv => Garvora.Orders.Logic.OrderDisplay.FormatPrice(kv.Value, kv.Key)));
            inner = Ux.Column(2,
                Ux.Text(OrdersHistoryText.Fill(_t.Total, ("n", t.Count), ("sum", sum.Length == 0 ? "0" : sum)), "Garvora.Text.Body", bold: true, subtle: true),
                Ux.Caption(_t.TotalNote));
        }
        else inner = Ux.Caption(_t.TotalPending);   // never a partly-filled total (§6.3)

        _footer.Content = Ux.Group("orders-history-total", FooterBox(inner));
    }

    static Border FooterBox(UIElement inner)
    {
        var box = new Border
        {
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 4, 0, 8),
            Child = inner, CornerRadius = new CornerRadius(8),
        };
        // A resource reference, unlike a fixed brush, keeps following the theme brush if the
        // resource changes later.
        box.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return box;
    }
}
