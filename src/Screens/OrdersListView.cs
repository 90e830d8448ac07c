/*
 * Builds a WPF list of orders from the session's orders monitor, and each render rebuilds the
 * whole view. A render runs when the control loads, when the monitor raises OrdersChanged (several
 * events are folded into one dispatcher call), and every 30 seconds on a timer so elapsed times
 * stay current. The subscription and the timer are active only between Loaded and Unloaded. Each
 * render splits the visible orders into browsing sessions and the main list, then applies the
 * monitor's location and status filters. It stacks a toolbar of chips, banners and a browsing
 * strip above a loading box, error box, empty state or scrolling column of order cards. Chips,
 * retry actions and the waiter bell call back into the monitor, while opening a card or a browsing
 * session goes through the onOpen callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BrareTec.Strings;
using System.Windows.Controls;
using System.Windows.Threading;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.Core.Models;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using Garvora.UI.Controls;

namespace BrareTec.Screens;

public sealed class OrdersListView : UserControl
{
    private readonly BusinessSession _session;
    /// <summary>
    /// When false, the "all / mine" chip row is left out of the toolbar.
    /// </summary>
    private readonly bool _showMine;
    /// <summary>
    /// When false, no orders are split off as browsing sessions or dropped as stale empty sessions,
    /// so every visible order can reach the main list.
    /// </summary>
    private readonly bool _showBrowsing;
    private readonly Action<OrderSummary> _onOpen;
    /// <summary>
    /// Set while a render is already queued on the dispatcher, so a burst of OrdersChanged events
    /// produces a single render.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// Re-renders every 30 seconds even without order changes, so elapsed-time labels move forward.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DockPanel _root = new();

    public OrdersListView(BusinessSession session, bool showMine, bool showBrowsing, Action<OrderSummary> onOpen)
    {
        _session = session;
        _showMine = showMine;
        _showBrowsing = showBrowsing;
        _onOpen = onOpen;
        Content = _root;
        _tick.Tick += (_, _) => Render();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the session's monitor from
        // calling Render, or holding a delegate to this view, while the control is detached.
        Loaded += (_, _) => { _session.Monitor.OrdersChanged += OnOrders; _tick.Start(); Render(); };
        Unloaded += (_, _) => { _session.Monitor.OrdersChanged -= OnOrders; _tick.Stop(); };
    }

    private OrdersMonitorController M => _session.Monitor;

    private void OnOrders(OrdersUi _)
    {
        if (_queued) return;
        _queued = true;
        // The flag is cleared before Render runs, so an event raised during or after this render
        // queues a fresh one instead of being lost.
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void Render()
    {
        var ts = M.Orders;
        // Taken once per render so that every card, the browsing strip and the filters judge time
        // against the same instant.
        var now = Now;
        // Browsing sessions and stale empty sessions stay out of the main list.
        var all = ts.VisibleOrders;
        var browsing = _showBrowsing
            ? all.Where(o => OrderDisplay.IsBrowsingSession(now, o) && (ts.LocationFilter == null || o.LocationId == ts.LocationFilter))
                .OrderBy(o => Ms(o.SessionStart ?? o.UpdatedAt) ?? long.MaxValue).ToList()
            : new System.Collections.Generic.List<OrderSummary>();
        var page = _showBrowsing
            ? all.Where(o => !OrderDisplay.IsBrowsingSession(now, o) && !OrderDisplay.IsStaleEmpty(now, o)).ToList()
            : all.ToList();
        // The status filter compares normalized statuses, and Blank turns a null or blank status
        // into "new" first.
        var orders = page
            .Where(o => (ts.LocationFilter == null || o.LocationId == ts.LocationFilter)
                        && (ts.StatusFilter == null || OrderStatuses.Normalize(Blank(o.Status)) == ts.StatusFilter))
            .ToList();

        _root.Children.Clear();

        var toolbar = new StackPanel { Margin = new Thickness(12, 8, 12, 0) };
        if (_showMine)
            toolbar.Children.Add(Ux.Wrap(
                Ux.Chip(OrdersStrings.FilterAll, !ts.MineOnly, "orders-all", () => M.SetMineOnly(false)),
                Ux.Chip(OrdersStrings.Mine, ts.MineOnly, "orders-mine", () => M.SetMineOnly(true))));
        if (ts.Locations.Count > 1)
        {
            // Location chips appear only when there is more than one location to choose between.
            var row = Ux.Wrap(Ux.Chip(OrdersStrings.AllLocations, ts.LocationFilter == null, null, () => M.SetLocationFilter(null)));
            foreach (var l in ts.Locations)
                row.Children.Add(Ux.Chip(l.DisplayName, ts.LocationFilter == l.Id, null, () => M.SetLocationFilter(l.Id)));
            toolbar.Children.Add(row);
        }

        // Status chips only for statuses present.
        var present = page.GroupBy(o => OrderStatuses.Normalize(Blank(o.Status))).ToDictionary(g => g.Key, g => g.Count());
        var statuses = OrderStatuses.FilterOrder.Where(s => present.GetValueOrDefault(s) > 0).ToList();
        // The row is shown when at least two statuses are present, or when a filter is active so
        // it can still be cleared; for example, three "new" orders and no filter show no row.
        if (statuses.Count > 1 || ts.StatusFilter != null)
        {
            var row = Ux.Wrap(Ux.Chip($"{OrdersStrings.FilterAll} · {page.Count}", ts.StatusFilter == null, null, () => M.SetStatusFilter(null)));
            foreach (var s in statuses)
                row.Children.Add(Ux.Chip($"{OrderDisplay.StatusLabel(M.Strings, s, null)} · {present[s]}",
                    ts.StatusFilter == s, null, () => M.SetStatusFilter(s)));
            toolbar.Children.Add(row);
        }

        // The browsing strip is hidden while loading and whenever an error is set.
        if (browsing.Count > 0 && !ts.Loading && ts.Error == null)
            toolbar.Children.Add(BrowsingStrip(browsing, now));

        // An error with orders already loaded shows a banner above the still-listed orders; an
        // error with none loaded is handled below by replacing the content with an ErrorBox.
        if (ts.Error != null && !ts.Loading && ts.Orders.Count > 0)
            toolbar.Children.Add(new StateBanner
            {
                Kind = Garvora.UI.Theme.StateBannerKind.Error,
                Text = OrdersStrings.RefreshFailed + " — " + ts.Error,
                Command = new RelayCommand(() => _ = M.RefreshAsync()),
            }.TestId("orders-refresh-failed-banner"));

        // The toolbar docks to the top, and the content added last fills the remaining space of
        // the DockPanel.
        DockPanel.SetDock(toolbar, Dock.Top);
        _root.Children.Add(toolbar);

        UIElement content;
        // Loading takes precedence over errors, and an error takes precedence over the empty
        // state.
        if (ts.Loading)
            content = new LoadingBox();
        else if (ts.Error != null && ts.Orders.Count == 0)
            content = new ErrorBox
            {
                Message = OrdersStrings.RefreshFailed + "\n" + ts.Error,
                RetryCommand = new RelayCommand(() => _ = M.RefreshAsync()),
            }.TestId("orders-refresh-failed");
        else if (orders.Count == 0)
            content = new EmptyState { Concept = "orders", Title = OrdersStrings.NoOrders };
        else
        {
            var list = new StackPanel { Margin = new Thickness(12) };
            foreach (var o in orders)
                list.Children.Add(OrderCard(ts, o, now));
            content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.TestId("orders-list");
        }

        _root.Children.Add(content);
    }

    /// <summary>Buttons for browsing sessions at a table; the rest are counted in a "no table" pill.</summary>
    private UIElement BrowsingStrip(System.Collections.Generic.IReadOnlyList<OrderSummary> sessions, long now)
    {
        // Only sessions that have a QR code get a button; the rest are counted, so 5 sessions with
        // 3 codes give 3 buttons and a "+2" pill, while the header still shows 5.
        var tables = sessions.Where(s => !string.IsNullOrWhiteSpace(s.QrCode)).ToList();
        var fallback = sessions.Count - tables.Count;
        var rows = new WrapPanel();
        foreach (var o in tables)
        {
            // The label prefers the QR code's name over the raw code and measures elapsed time
            // from the session start, or from the last update when there is no start.
            var b = Ux.Button($"{o.QrCodeName ?? o.QrCode} · {OrderDisplay.FormatElapsed(now, o.SessionStart ?? o.UpdatedAt)}",
                testId: $"browsing-session-{o.OrderId}", onClick: () => _onOpen(o));
            b.Margin = new Thickness(0, 0, 6, 6);
            b.MinHeight = 36;
            rows.Children.Add(b);
        }
        if (fallback > 0)
            rows.Children.Add(Ux.Pill($"+{fallback} {OrdersStrings.BrowsingNoTable}", 0xFF10B981, "browsing-sessions-no-table"));
        return Ux.Group("browsing-sessions-strip", new Border
        {
            Background = Ux.Argb(0xFF10B981, 0.08),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 4, 0, 4),
            Child = Ux.Column(6,
                Ux.Text($"{OrdersStrings.BrowsingNow} · {sessions.Count}", "Garvora.Text.Caption", Ux.Argb(0xFF10B981, 1), bold: true),
                rows),
        }, OrdersStrings.BrowsingNow);
    }

    private UIElement OrderCard(OrdersUi ui, OrderSummary o, long now)
    {
        var status = Blank(o.Status);
        var accent = OrderDisplay.StatusColor(status);
        // Highlighted orders get a thicker card outline and no half-opacity accent brush in the
        // card call below.
        var isNew = ui.HighlightedOrders.Contains(o.OrderId);
        var acked = ui.AcknowledgedWaiterCalls.Contains(o.OrderId);
        var loc = ui.Locations.FirstOrDefault(l => l.Id == o.LocationId);
        // The currency comes from the order's location, with a fixed code as the fallback when the
        // location isn't found.
        var currency = loc?.Currency ?? "GEL";
        // A bell shows for a valid, unacknowledged waiter call, or for an acknowledged call that
        // is still active, where it appears disabled.
        var hasBell = (OrderDisplay.IsWaiterCallValid(now, o) && !acked) || (acked && o.WaiterCallActive);

        var top = new DockPanel();
        var pill = Ux.Pill(OrderDisplay.StatusLabel(M.Strings, status, o.OrderType), accent);
        DockPanel.SetDock(pill, Dock.Right);
        top.Children.Add(pill);
        var num = Ux.Row(Ux.Text($"{OrdersStrings.OrderNumber}{o.OrderNumber}", "Garvora.Text.Title", null, true, false));
        if (!string.IsNullOrWhiteSpace(o.QrCodeName))
            num.Children.Add(Ux.Muted("  " + o.QrCodeName));
        if (hasBell) num.Children.Add(WaiterBell(o, acked));
        top.Children.Add(num);

        var column = Ux.Column(4, top);
        if (!string.IsNullOrWhiteSpace(loc?.DisplayName))
            column.Children.Add(Ux.Caption(loc.DisplayName));

        // Course-hold wait badge.
        var hold = CourseHold.Wait(o, now, 30);
        // A badge is added only when CourseHold.Wait returns a result, and an overdue wait
        // switches the badge colour.
        if (hold != null)
        {
            var badge = Ux.Pill(OrdersStrings.CourseWaitBadge(hold.Course, hold.Minutes),
                hold.Overdue ? 0xFFDC2626 : 0xFFB45309, $"order-hold-{o.OrderId}");
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            column.Children.Add(badge);
        }

        column.Children.Add(Ux.Divider());

        // Per-item rows are shown when item ids are known; otherwise only the item count appears.
        if (o.ItemIds.Count > 0)
            foreach (var item in o.ItemIds)
                column.Children.Add(ItemPreview(item, ui.MenuNames.Items));
        else
            column.Children.Add(Ux.Caption($"{o.ItemsCount} {OrdersStrings.ItemsCount}"));

        var footer = Ux.Column(0, Ux.Text(OrderDisplay.FormatPrice(o.TotalAmount, currency), "Garvora.Text.Title", bold: true));
        if (o.UnconfirmedAmount > 0)
            footer.Children.Add(Ux.Text("+" + OrderDisplay.FormatPrice(o.UnconfirmedAmount, currency) + " " + OrdersStrings.Unconfirmed,
                "Garvora.Text.Caption", Ux.Rgb(0xDC2626u, 1)));
        var elapsed = OrderDisplay.FormatElapsed(now, o.SessionStart ?? o.UpdatedAt);
        // A second time appears only when UpdatedAt differs from SessionStart; with no
        // SessionStart the comparison is u != u, which is false, since elapsed already uses
        // UpdatedAt.
        var updated = o.UpdatedAt is { } u && u != (o.SessionStart ?? u) ? OrderDisplay.FormatElapsed(now, u) : null;
        var right = Ux.Row(Ux.Caption(elapsed));
        if (updated != null) right.Children.Add(Ux.Text(" / " + updated, "Garvora.Text.Caption", Ux.Rgb(0xF97316u, 1)));
        right.VerticalAlignment = VerticalAlignment.Bottom;
        column.Children.Add(Ux.Split(footer, right));

        return WithMargin(Ux.CardButton(column, $"order-card-{o.OrderId}", $"{OrdersStrings.OrderNumber}{o.OrderNumber}",
            () => _onOpen(o), isNew ? null : Ux.Argb(accent, 0.5), Ux.Argb(accent, 0.08), isNew ? 2 : 1));
    }

    private UIElement WaiterBell(OrderSummary o, bool acknowledged)
    {
        // The dismiss task is started and discarded, and the button is disabled once the call has
        // been acknowledged.
        var bell = Ux.Button("🔔", onClick: () => _ = M.DismissWaiterAsync(o), enabled: !acknowledged);
        bell.MinHeight = 32;
        bell.Padding = new Thickness(6, 0, 6, 0);
        bell.Margin = new Thickness(8, 0, 0, 0);
        bell.Foreground = Ux.Rgb(acknowledged ? 0x22C55Eu : 0xEF4444u, 1);
        bell.ToolTip = acknowledged ? OrdersStrings.WaiterAcknowledged : OrdersStrings.DismissWaiter;
        return bell;
    }

    /// <summary>Item row with a status band whose width follows the item's progress.</summary>
    private static UIElement ItemPreview(ItemIdRef item, IReadOnlyDictionary<string, string> names)
    {
        // A missing item status counts as "new", and any unrecognized status gets cover 0 and so
        // no band.
        var state = item.S ?? "new";
        double cover;
        switch (state)
        {
            case "accepted": cover = 0.25; break;
            case "preparing": cover = 0.55; break;
            case "ready": cover = 0.75; break;
            case "rejected" or "cancelled" or "served" or "paid": cover = 1.0; break;
            default: cover = 0; break;
        }
        uint stripe = state switch
        {
            "rejected" or "cancelled" => 0xFFEF4444,
            "served" or "paid" => 0xFF22C55E,
            "ready" => 0xFFEAB308,
            "preparing" => 0xFFF59E0B,
            _ => 0xFF3B82F6,
        };
        var row = new Grid();
        if (cover > 0)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cover, GridUnitType.Star) });
            // The band sits in column 0; for "preparing" the columns are 0.55 and 0.4501 stars, so
            // it fills about 55% of the row, and at cover 1.0 the second column still keeps a tiny
            // positive share.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - cover + 0.0001, GridUnitType.Star) });
            var band = new Border { Background = Ux.Argb(stripe, 0.25), CornerRadius = new CornerRadius(3) };
            row.Children.Add(band);
        }
        var label = Ux.Row(
            Ux.Caption(QtyFormat.FormatLineQtySuffixed(item.Qty, false) + " "),
            Ux.Caption(names.TryGetValue(item.Id, out var n) ? n : item.Id));
        // The label spans both columns so the text runs across the band; when cover is 0 the grid
        // has no defined columns and no band.
        Grid.SetColumnSpan(label, 2);
        row.Children.Add(label);
        return row;
    }

    private static UIElement WithMargin(FrameworkElement e) { e.Margin = new Thickness(0, 0, 0, 8); return e; }

    private static string Blank(string? s) => string.IsNullOrWhiteSpace(s) ? "new" : s!;

    /// <summary>
    /// Parses an ISO timestamp with invariant culture and treats a value without an offset as UTC;
    /// null or unparseable input gives null.
    /// </summary>
    private static long? Ms(string? iso) =>
        DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUnixTimeMilliseconds() : null;
}
