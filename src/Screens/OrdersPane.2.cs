/*
 * Shows the owner's order feed as a two-column grid: the left column docks a header, a returns
 * strip and the shared order list, and the right column holds the order detail, which stays at
 * zero width until an order is opened. While the pane is loaded it listens to the monitor's order,
 * writer-trust and feed-state events. Each burst of these events is merged into one dispatcher
 * pass that redraws the header and returns strip and retries any pending order open. A 10-second
 * timer redraws only the header so the sync-age label keeps moving. Courier options are fetched
 * once in the background and read lazily by the detail view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Garvora.Auth.Aws;
using BrareTec.Ui;
using BrareTec.Strings;
using BrareTec.Session;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.Courier;
using Garvora.Orders.Logic;
using Garvora.Orders.State;

namespace BrareTec.Screens;

/// <summary>
/// Orders workspace: monitor feed + owner actions.
/// The list is the shared virtualized <see cref="OrdersListView"/>. Detail is an
/// in-pane side panel (second grid column), NOT a second window.
///
/// Reject and cancel ask for a reason first. A pending order
/// (<see cref="OpenPending"/>) opens its detail once it appears on the feed.
/// </summary>
public sealed class OrdersPane : UserControl {
    private readonly HomeScreen _home;
    private readonly Grid _body = new();
    private readonly ContentControl _detail = new();
    private readonly StackPanel _head;
    private readonly ContentControl _returns;
    /// <summary>
    /// Replaced as a whole list once the staff registry loads; the detail view reads it through the
    /// Couriers delegate, so it always sees the latest list.
    /// </summary>
    private IReadOnlyList<CourierOption> _couriers = Array.Empty<CourierOption>();
    /// <summary>
    /// Set while a courier load is running or has succeeded; reset only when a load fails, so a
    /// later Loaded can try again.
    /// </summary>
    private bool _couriersRequested;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Order id waiting to appear on the feed; cleared once its detail opens.
    /// </summary>
    private string? _pendingOrderId;
    /// <summary>
    /// True while a render pass is already posted to the dispatcher, so further events add no
    /// second pass.
    /// </summary>
    private bool _queued;

    public OrdersPane(HomeScreen home)
    {
        _home = home;
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Zero width hides the detail column; OpenOrder widens it and CloseOrder collapses it
        // again.
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });

        // Шапка и зона «Возвраты» прикреплены сверху, список занимает остаток.
        _head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 8, 12, 0) };
        // IsTabStop/Focusable=false → сама зона фокус не берёт.
        _returns = new ContentControl { IsTabStop = false, Focusable = false };
        DockPanel root = new();
        DockPanel.SetDock(_head, Dock.Top);
        root.Children.Add(_head);
        DockPanel.SetDock(_returns, Dock.Top);
        root.Children.Add(_returns);
        root.Children.Add(new OrdersListView(home.Session, false, true, OpenOrder));
        Grid.SetColumn(_detail, 1);
        _body.Children.Add(root);
        _body.Children.Add(_detail);
        Content = _body;

        _tick.Tick += (_, _) => RenderHead(); // sync-age label refresh

        // Loaded can fire more than once, so subscriptions made here are undone in Unloaded to
        // keep handlers from stacking.
        Loaded += (_, _) =>
        {
            Monitor.OrdersChanged += OnOrders;
            Monitor.WriterTrustChanged += OnTrust;
            Monitor.FeedStateChanged += OnFeed;
            Monitor.SetForeground(true);
            _tick.Start();
            // The first render runs directly, since no monitor event may arrive right after load.
            RenderHead();
            RenderReturns();
            LoadCouriers();
        };
        Unloaded += (_, _) =>
        {
            Monitor.OrdersChanged -= OnOrders;
            Monitor.WriterTrustChanged -= OnTrust;
            Monitor.FeedStateChanged -= OnFeed;
            _tick.Stop();
        };
    }

    private BusinessSession S => _home.Session;
    private OrdersMonitorController Monitor => S.Monitor;

    /// <summary>
    /// Owner handoff: open the order detail panel directly.
    /// Deferred until the order materializes on the feed.
    /// </summary>
    public void OpenPending(string orderId)
    {
        _pendingOrderId = orderId;
        TryOpenPending();
    }

    private void TryOpenPending()
    {
        if (_pendingOrderId is not { } id) return;
        // Matched without regard to case, so "ab12" finds "AB12"; if the order is absent, the id
        // stays set and the next Queue pass tries again.
        var o = Monitor.Orders.Orders.FirstOrDefault(x => string.Equals(x.OrderId, id, StringComparison.OrdinalIgnoreCase));
        if (o is null) return;
        // Cleared before opening so that later render passes do not reopen the same order.
        _pendingOrderId = null;
        OpenOrder(o);
    }

    // Серия событий коалесится в ОДИН рендер через Dispatcher.
    private void OnOrders(OrdersUi _) => Queue();
    private void OnTrust(WriterTrust? _) => Queue();
    private void OnFeed(WsState _) => Queue();

    private void Queue()
    {
        // Three events in a row post only one render; the flag is reset at the start of the
        // callback, so events raised during the render post a new pass.
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _queued = false;
            RenderHead();
            RenderReturns();
            TryOpenPending();
        });
    }

    private void OpenOrder(OrderSummary o)
    {
        Monitor.OpenOrder(o);
        _detail.Content = new OrderDetailView(S, o, new OrderDetailHost(
            CloseAction: CloseOrder,
            EditAction: null,
            CancelAction: x => _ = CancelAsync(x),
            AcceptAction: x => _ = Monitor.AcceptOrderAsync(x),
            RejectAction: x => _ = RejectAsync(x),
            IsExpoNew: false,
            Couriers: () => _couriers));
        // The panel takes 42% of the pane with a floor of 420: a 1200-wide pane gives 504, and an
        // 800-wide pane gives 336, which is raised to 420.
        _body.ColumnDefinitions[1].Width = new GridLength(Math.Max(420, ActualWidth * 0.42));
    }

    private void CloseOrder()
    {
        _detail.Content = null;
        _body.ColumnDefinitions[1].Width = new GridLength(0);
        Monitor.CloseDetail();
    }

    private async Task RejectAsync(OrderSummary o)
    {
        var reason = await CancelReasonDialog.AskAsync(this, OrdersStrings.RejectOrder, confirmAutomationId: "order-reject-confirm");
        // A null reason means the dialog was dismissed and nothing is sent; a blank or whitespace
        // reason is sent as null.
        if (reason is not null) await Monitor.RejectOrderAsync(o, string.IsNullOrWhiteSpace(reason) ? null : reason);
    }

    private async Task CancelAsync(OrderSummary o)
    {
        var reason = await CancelReasonDialog.AskAsync(this, OrdersStrings.CancelOrderAction, confirmAutomationId: "order-cancel-confirm");
        // Same rule as reject, and the monitor's acting staff member is also passed along.
        if (reason is not null)
            await Monitor.CancelOrderAsync(o, string.IsNullOrWhiteSpace(reason) ? null : reason, Monitor.ActingStaff);
    }

    private void LoadCouriers()
    {
        // Один запрос за раз; при неуспехе флаг сбрасывается, и следующий Loaded
        // перечитывает реестр. Загрузка вне UI-потока, результат — через Dispatcher.
        if (_couriersRequested) return;
        // The flag is set before the task starts, so a second Loaded during the fetch does not
        // start another one.
        _couriersRequested = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // Any result other than Ok resets the flag so the next Loaded retries.
                if (await new Staff.StaffRepository(S.Env).ListAsync(S.Life) is
                    Staff.StaffResult<IReadOnlyList<Staff.StaffEmployee>>.Ok ok)
                {
                    var fresh = Staff.StaffLogic.Couriers(ok.Value)
                        .Select(e => new CourierOption(e.Sub, e.Name)).ToList();
                    // The list is handed over on the UI thread, and an open detail view is
                    // refreshed so its courier choices update right away.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _couriers = fresh;
                        (_detail.Content as OrderDetailView)?.Refresh();
                    });
                }
                else _couriersRequested = false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                S.Log.Warn("orders", "реестр курьеров не прочитан", ex);
                _couriersRequested = false;
            }
        });
    }

    // Возвраты владельца: заказы, которые курьер везёт обратно
    // (OwnerLifecycle.ReturnsToReceive), по карточке на заказ.
    private void RenderReturns()
    {
        // With no inbound returns, the strip is removed completely rather than shown empty.
        var inbound = OwnerLifecycle.ReturnsToReceive(Monitor.Orders.Orders);
        if (inbound.Count == 0) { _returns.Content = null; return; }
        var col = Ux.Column(6, Ux.Text(
            $"📦 {OrdersStrings.LifecycleExpoSectionReturns} · {inbound.Count}",
            "Garvora.Text.Body", bold: true));
        foreach (var o in inbound)
        {
            // Relies on every order from ReturnsToReceive carrying custody data.
            var mk = o.Custody!;
            var row = new DockPanel();
            var head = Ux.Text($"{OrdersStrings.OrderNumber}{o.OrderNumber}  ", "Garvora.Text.Body");
            DockPanel.SetDock(head, Dock.Left);
            row.Children.Add(head);
            // Отменённый заказ в возврате помечается явной плашкой ✕.
            if (OwnerLifecycle.CustodyCancelled.Contains(OwnerLifecycle.NormStatus(o.Status)))
            {
                var br = Ux.Group("orders-return-cancelled-" + o.OrderId,
                    Ux.Text("✕", "Garvora.Text.Body", Ux.Rgb(0xDC2626), bold: true),
                    OrdersStrings.StatusCancelled);
                DockPanel.SetDock(br, Dock.Right);
                row.Children.Add(br);
            }
            // The holder's name is used when present, otherwise the holder's sub.
            var by = OrdersStrings.LifecycleReturningWith(mk.HolderName ?? mk.HolderSub);
            row.Children.Add(Ux.Text(by, "Garvora.Text.Body", null, false, true));
            // Карточка возврата: номер + у кого заказ (A11y-метка).
            var target = o;
            col.Children.Add(Ux.CardButton(row, "orders-return-card-" + o.OrderId,
                $"{OrdersStrings.OrderNumber}{o.OrderNumber} · {by}", () => OpenOrder(target)));
        }
        _returns.Content = Ux.Group("orders-returns", new Border
        {
            Background = Ux.Rgb(0x7C3AED, 0.12),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 8, 0, 0),
            Child = col,
        }, OrdersStrings.LifecycleExpoSectionReturns);
    }

    private void RenderHead()
    {
        // The header is rebuilt from scratch each time, which is why the timer and the event pass
        // can both call this freely.
        _head.Children.Clear();
        var title = Ux.Text("Garvora · " + OrdersStrings.ModeMonitor, "Garvora.Text.Title");
        title.Margin = new Thickness(0, 0, 12, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        _head.Children.Add(title);
        _head.Children.Add(WithMargin(FeedBadge()));
        // Only the Untrusted state adds the warning chip.
        if (Monitor.WriterTrust == WriterTrust.Untrusted)
            _head.Children.Add(WithMargin(Ux.Pill("⚠ " + OrdersStrings.StaffAccessWarning,
                0xFFDC2626, "writer-trust-chip")));
        _head.Children.Add(Ux.IconButton("\uE72C", OrdersStrings.Refresh, null,
            () => _ = Monitor.RefreshAsync()));
    }

    private FrameworkElement FeedBadge()
    {
        var ui = Monitor.Orders;
        // In polling mode, or after an error following at least one sync, the badge shows the sync
        // age; it is grey without an error and amber with one, and reads Offline when no age label
        // is produced.
        if (ui.PollingMode || (ui.Error is not null && ui.SyncedAtMs is not null))
            return Ux.Pill(LivePolling.SyncAgeLabel(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ui.SyncedAtMs, Monitor.Strings)
                ?? OrdersStrings.Offline,
                ui.Error is null ? 0xFF6B7280 : 0xFFF59E0B,
                "sync-age-badge");
        // Otherwise the live connection state picks the badge: green when connected, amber on auth
        // failure, red for any other state.
        return Monitor.FeedState switch
        {
            WsState.Connected => Ux.Pill(OrdersStrings.Live, 0xFF10B981, null),
            WsState.AuthFailed => Ux.Pill(OrdersStrings.AuthFailed, 0xFFF59E0B, null),
            _ => Ux.Pill(OrdersStrings.Offline, 0xFFEF4444, null),
        };
    }

    /// <summary>
    /// Changes the given element in place and returns that same element so it can be used inline.
    /// </summary>
    private static FrameworkElement WithMargin(FrameworkElement e)
    {
        e.Margin = new Thickness(0, 0, 8, 0);
        e.VerticalAlignment = VerticalAlignment.Center;
        return e;
    }
}
