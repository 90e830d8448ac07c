/*
 * Runs the staff orders screen as a view over a session-wide monitor controller. The live list,
 * detail card, history and courier roster all read from that controller, and accept, reject and
 * cancel are sent through it. The left side stacks the header, pause strip, returns strip and a
 * feed slot that swaps between the live list, history and roster. The right grid column shows an
 * order card and has zero width when none is open. Monitor events are subscribed on Loaded,
 * removed on Unloaded, and coalesced into one dispatcher pass that redraws the header and returns,
 * feeds pause and bell, and retries a pending open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Aws;
using BrareTec.Delivery;
using BrareTec.Orders;
using BrareTec.Session;
using BrareTec.Staff;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.Courier;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using BrareTec.Screens.Couriers;

namespace BrareTec.Screens
{
    /// <summary>Экран заказов: подключается к общему per-session
    /// OrdersMonitorController — список, бейдж ленты и колокольчик берутся из него,
    /// локальных копий фида нет.</summary>
    public sealed class OrdersPane : UserControl
    {
        private readonly HomeScreen _home;
        private readonly Grid _body = new Grid();
        private readonly ContentControl _detail = new ContentControl();
        private readonly StackPanel _head = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 8, 12, 0),
        };
        /// <summary>
        /// Holds the returns strip; RenderReturns replaces its content, or sets it to null when
        /// nothing awaits receipt.
        /// </summary>
        private readonly ContentControl _returns = new ContentControl { IsTabStop = false, Focusable = false };
        private readonly StorePauseHost _pause;
        private readonly OrderArrivalBell _bell;
        /// <summary>
        /// Feed slot whose content is one of _live, _history or _couriersView; the header buttons
        /// check which one is shown.
        /// </summary>
        private readonly ContentControl _feed = new ContentControl { IsTabStop = false, Focusable = false };
        /// <summary>
        /// Created once and kept, so closing history or the roster puts the same list instance back
        /// into _feed.
        /// </summary>
        private readonly OrdersListView _live;
        /// <summary>
        /// Non-null only while history is shown; it and _couriersView are never both set, because
        /// each opener clears the other.
        /// </summary>
        private OrdersHistoryView? _history;
        private CouriersView? _couriersView;
        /// <summary>
        /// Monitor clock milliseconds of the last successful roster load; it stays null until one
        /// succeeds and is passed to RosterStale as is.
        /// </summary>
        private long? _couriersLoadedAt;
        /// <summary>
        /// Starts empty, so an open card's roster callback returns no couriers until the first load
        /// lands.
        /// </summary>
        private IReadOnlyList<CourierOption> _couriers = Array.Empty<CourierOption>();
        /// <summary>
        /// Guard that lets only one roster load run at a time; it is cleared on failure or when a
        /// stale refresh is requested.
        /// </summary>
        private bool _couriersRequested;
        /// <summary>
        /// Redraws the header every 10 seconds, so the sync-age badge keeps ageing even when no
        /// monitor event arrives.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _tick = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        /// <summary>
        /// Order id asked for through OpenPending that was not yet in the list; it is cleared once
        /// that order is opened.
        /// </summary>
        private string? _pendingOrderId;
        /// <summary>
        /// True from scheduling a dispatcher redraw until that redraw starts.
        /// </summary>
        private bool _queued;

        public OrdersPane(HomeScreen home)
        {
            _home = home;
            _pause = new StorePauseHost(home.Session, this);
            _bell = new OrderArrivalBell(home.Session, this);
            _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The second column holds the detail card; zero width hides it until OpenOrder or
            // OpenReadOnly widens it.
            _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            var left = new DockPanel();
            DockPanel.SetDock(_head, Dock.Top);
            left.Children.Add(_head);
            DockPanel.SetDock(_pause, Dock.Top);
            left.Children.Add(_pause);
            DockPanel.SetDock(_returns, Dock.Top);
            left.Children.Add(_returns);
            // Accept and reject are on the order card (reject asks for a reason first).
            _live = new OrdersListView(home.Session, false, true,
                OpenOrder);
            _feed.Content = _live;
            left.Children.Add(_feed);
            Grid.SetColumn(_detail, 1);
            _body.Children.Add(left);
            _body.Children.Add(_detail);
            Content = _body;

            _tick.Tick += (_, _) => RenderHead();
            // Subscribing here and removing in Unloaded keeps a detached pane from receiving
            // monitor events; the first RenderHead and RenderReturns cover state that arrived
            // before subscription.
            Loaded += (_, _) =>
            {
                M.OrdersChanged += OnOrders;
                M.WriterTrustChanged += OnTrust;
                M.FeedStateChanged += OnFeed;
                M.SetForeground(true);
                _tick.Start();
                RenderHead();
                RenderReturns();
                LoadCouriers();
                _pause.Start();
                _bell.Start();
            };
            Unloaded += (_, _) =>
            {
                M.OrdersChanged -= OnOrders;
                M.WriterTrustChanged -= OnTrust;
                M.FeedStateChanged -= OnFeed;
                _tick.Stop();
                _pause.Stop();
                _bell.Stop();
            };
        }

        /// <summary>
        /// Read on every use, so the pane always works against whatever _home.Session returns at
        /// that moment.
        /// </summary>
        private BusinessSession S => _home.Session;
        private OrdersMonitorController M => S.Monitor;

        /// <summary>Открывает заказ по id; если он ещё не в списке — при следующем
        /// обновлении списка.</summary>
        public void OpenPending(string orderId)
        {
            _pendingOrderId = orderId;
            TryOpenPending();
        }

        private void TryOpenPending()
        {
            var id = _pendingOrderId;
            if (id == null) return;
            // Ids compare case-insensitively, so "ab12" matches an order listed as "AB12".
            var hit = M.Orders.Orders.FirstOrDefault(x =>
                string.Equals(x.OrderId, id, StringComparison.OrdinalIgnoreCase));
            if (hit == null) return; // грузится — ловим на следующем OnOrders
            // Cleared before opening, so a later redraw pass does not open the same order again.
            _pendingOrderId = null;
            OpenOrder(hit);
        }

        private void OnOrders(OrdersUi a) => Queue();

        private void OnTrust(WriterTrust? a) => Queue();

        private void OnFeed(WsState a) => Queue();

        /// <summary>
        /// Shared by all three monitor events, so a burst of list, trust and feed changes costs one
        /// redraw.
        /// </summary>
        private void Queue()
        {
            // Один проход перерисовки на кадр, сколько бы событий ни пришло.
            if (_queued) return;
            _queued = true;
            Dispatcher.BeginInvoke(() =>
            {
                // Reset before rendering, so an event raised during this pass schedules a new pass
                // instead of being lost.
                _queued = false;
                RenderHead();
                RenderReturns();
                _pause.OnOrders();
                // The bell is given the whole current orders state on every pass, not only the
                // event that triggered it.
                _bell.OnFeed(M.Orders);
                // Runs last, once the list state it searches is current, so an id requested before
                // its order arrived opens here.
                TryOpenPending();
            });
        }

        // === Навигация ===

        private void OpenOrder(OrderSummary o)
        {
            // Acknowledging first means an order opened from the list, the returns strip or the
            // roster stops counting for the bell.
            _bell.Acknowledge(o.OrderId);
            M.OpenOrder(o);
            // Only live cards get action and courier callbacks; history cards are built in
            // OpenReadOnly with just close and a note.
            _detail.Content = new OrderDetailView(S, o, new OrderDetailHost(
                OnClose: CloseOrder,
                OnCancel: x => _ = CancelAsync(x),
                OnAccept: x => _ = M.AcceptOrderAsync(x),
                OnReject: x => _ = RejectAsync(x),
                Couriers: () => { RefreshCouriersIfStale(); return _couriers; }));
            // The card takes 42% of the pane with a 420 floor: at 1200 wide it gets 504, while at
            // 800 wide 0.42 gives 336, so 420 is used.
            _body.ColumnDefinitions[1].Width = new GridLength(Math.Max(420, ActualWidth * 0.42));
        }

        private void OpenHistory()
        {
            // Any open card is closed before the feed slot switches views.
            CloseOrder();
            _couriersView = null;
            _history = new OrdersHistoryView(S, M.Orders.LocationFilter,
                CloseHistory,
                live =>
                {
                    // Picking a live order in history goes back to the live list first, then opens
                    // that order's card there.
                    CloseHistory();
                    OpenOrder(live);
                },
                OpenReadOnly);
            _feed.Content = _history;
            RenderHead();
        }

        // Полноэкранный реестр курьеров поверх заказов.
        // История и реестр взаимоисключающи — открытие любого закрывает другой.
        private void OpenCouriers()
        {
            CloseOrder();
            _history = null;
            _couriersView = new CouriersView(
                S,
                M.Orders.LocationFilter,
                CloseCouriers,
                OpenOrder);
            _feed.Content = _couriersView;
            RenderHead();
        }

        private void CloseCouriers()
        {
            // Returns early when the roster is not shown, so a second call does nothing.
            if (_couriersView == null) return;
            _couriersView = null;
            // Открытая карточка закрывается вместе с реестром.
            CloseOrder();
            _feed.Content = _live;
            RenderHead();
        }

        /// <summary>Протухший реестр курьеров перечитывается.</summary>
        private void RefreshCouriersIfStale()
        {
            // A fresh roster returns here without a request; while no load has succeeded, the null
            // timestamp goes to RosterStale unchanged.
            if (!CourierClaimConfirm.RosterStale(_couriersLoadedAt, S.Env.NowMs())) return;
            // Clearing the guard lets LoadCouriers start again, because a successful load never
            // clears it.
            _couriersRequested = false;
            LoadCouriers();
        }

        private void CloseHistory()
        {
            if (_history == null) return;
            _history = null;
            CloseOrder();
            _feed.Content = _live;
            RenderHead();
        }

        /// <summary>
        /// Opens a past order from a history row as a card with only a close action and the given
        /// note.
        /// </summary>
        private void OpenReadOnly(HistoryRow row, string note)
        {
            var o = OrdersHistoryCodec.ToSummary(row);
            M.OpenOrder(o);
            _detail.Content = new OrderDetailView(S, o, new OrderDetailHost(OnClose: CloseOrder, Note: note));
            _body.ColumnDefinitions[1].Width = new GridLength(Math.Max(420, ActualWidth * 0.42));
        }

        private void CloseOrder()
        {
            _detail.Content = null;
            _body.ColumnDefinitions[1].Width = new GridLength(0);
            // Every view switch passes through here, which also tells the monitor that no detail
            // is open.
            M.CloseDetail();
        }

        private async Task RejectAsync(OrderSummary o)
        {
            var r = await CancelReasonDialog.AskAsync(this, OrdersStrings.RejectOrder, "order-reject-confirm");
            // Null means the dialog was dismissed, while a blank answer is a confirm without
            // reason and is sent as null.
            if (r == null) return; // отмена диалога
            await M.RejectOrderAsync(o, string.IsNullOrWhiteSpace(r) ? null : r);
        }

        private async Task CancelAsync(OrderSummary o)
        {
            var r = await CancelReasonDialog.AskAsync(this, OrdersStrings.CancelOrderAction, "order-cancel-confirm");
            if (r == null) return;
            // Unlike reject, cancel also passes the monitor's acting staff member.
            await M.CancelOrderAsync(o, string.IsNullOrWhiteSpace(r) ? null : r, M.ActingStaff);
        }

        /// <summary>Реестр курьеров для выбора в карточке заказа. Грузится один раз;
        /// при неудаче флаг сбрасывается, и следующий заход догрузит.</summary>
        private void LoadCouriers()
        {
            if (_couriersRequested) return;
            _couriersRequested = true;
            // The fetch runs off the UI thread, and its results are applied through Dispatcher, so
            // _couriers and the card refresh change on the UI thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Only an Ok result fills the roster; any other result clears the guard, so
                    // the next call tries again.
                    if (await new StaffRepository(S.Env).ListAsync(S.Life) is BrareTec.Staff.StaffResult<System.Collections.Generic.IReadOnlyList<StaffEmployee>>.Ok ok)
                    {
                        var list = StaffLogic.Couriers(ok.Value)
                            .Select(e => new CourierOption(e.Sub, e.Name))
                            .ToList();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            _couriers = list;
                            // Set only on success, so staleness is measured from the last good
                            // load; the open card then refreshes to show the new list.
                            _couriersLoadedAt = S.Env.NowMs();
                            (_detail.Content as OrderDetailView)?.Refresh();
                        });
                    }
                    else _couriersRequested = false; // транзиент: следующий заход догрузит
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Cancellation is not caught and ends the task; any other error is logged and
                    // clears the guard for a retry.
                    S.Log.Warn("orders", "реестр курьеров не прочитан", e);
                    _couriersRequested = false;
                }
            });
        }

        /// <summary>Полоска возвратов, которые нужно принять: по карточке на заказ,
        /// нажатие открывает заказ.</summary>
        private void RenderReturns()
        {
            // An empty result sets the strip content to null, which takes the strip out of the
            // layout.
            var rows = OwnerLifecycle.ReturnsToReceive(M.Orders.Orders);
            if (rows.Count == 0)
            {
                _returns.Content = null;
                return;
            }
            var col = Ux.Column(6,
                Ux.Text($"📦 {OrdersStrings.LifecycleExpoSectionReturns} · {rows.Count}",
                    "Garvora.Text.Body", bold: true));
            foreach (var o in rows)
            {
                // The null-forgiving access relies on ReturnsToReceive returning only orders that
                // carry custody data.
                var c = o.Custody!;
                var row = new DockPanel();
                var head = Ux.Text($"{OrdersStrings.OrderNumber}{o.OrderNumber}  ", "Garvora.Text.Body", null, true, false);
                DockPanel.SetDock(head, Dock.Left);
                row.Children.Add(head);
                // The status is normalized before the lookup; a cancelled order still stays in the
                // strip but gets a marker docked on the right.
                if (OwnerLifecycle.CustodyCancelled.Contains(OwnerLifecycle.NormStatus(o.Status)))
                {
                    var cancelled = Ux.Group("orders-return-cancelled-" + o.OrderId,
                        Ux.Text("✕", "Garvora.Text.Body", Ux.Rgb(0xDC2626), bold: true), OrdersStrings.StatusCancelled);
                    DockPanel.SetDock(cancelled, Dock.Right);
                    row.Children.Add(cancelled);
                }
                // Falls back to the holder's sub when no name is known.
                var holder = OrdersStrings.LifecycleReturningWith(c.HolderName ?? c.HolderSub);
                row.Children.Add(Ux.Text(holder, "Garvora.Text.Body"));
                // Copied into a local, so each card's click handler opens its own order.
                var target = o;
                col.Children.Add(Ux.CardButton(row, "orders-return-card-" + o.OrderId,
                    $"{OrdersStrings.OrderNumber}{o.OrderNumber} · {holder}", () => OpenOrder(target)));
            }
            _returns.Content = Ux.Group(
                "orders-returns",
                new Border { Background = Ux.Rgb(0x7C3AED, 0.12), Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 8, 0, 0), Child = col },
                OrdersStrings.LifecycleExpoSectionReturns);
        }

        private void RenderHead()
        {
            // Rebuilt from scratch each time, so every button reflects the current trust, pause,
            // bell mode and view state.
            _head.Children.Clear();
            var title = Ux.Text("Garvora · " + OrdersStrings.ModeMonitor,
                "Garvora.Text.Title", null, true, false);
            title.Margin = new Thickness(0, 0, 12, 0);
            title.VerticalAlignment = VerticalAlignment.Center;
            _head.Children.Add(title);
            _head.Children.Add(WithMargin(FeedBadge()));
            if (M.WriterTrust == WriterTrust.StorageDenied)
            {
                _head.Children.Add(WithMargin(
                    Ux.Pill("⚠ " + OrdersStrings.StaffAccessWarning, 0xFFDC2626u, "writer-trust-chip")));
            }
            _head.Children.Add(Ux.IconButton("\uE72C", OrdersStrings.Refresh, null, () => _ = M.RefreshAsync()));
            // The pause host may offer no button, in which case nothing is added.
            if (_pause.OpenButton() is { } pauseOpen)
            {
                _head.Children.Add(WithMargin(pauseOpen));
            }

            var text = OrdersSettingsText.ForLocale(S.Locale);
            // The settings icon and tooltip change only when arrival sound is fully off.
            var sound = _bell.Mode == ArrivalSoundMode.Off;
            _head.Children.Add(Ux.IconButton(sound ? "\uE7ED" : "\uE713",
                sound ? text.Open + " · " + text.SoundOffBadge : text.Open,
                "orders-settings-open", () => _ = OpenSettingsAsync()));

            // The roster button needs a manager session, at least one location, and the live list
            // in the feed slot.
            if (_couriersView == null && _history == null && S.IsManager && M.Orders.Locations.Count > 0)
            {
                _head.Children.Add(WithMargin(Ux.Button("🛵 " + CouriersText.ForLocale(S.Locale).Open,
                    "orders-couriers-open", OpenCouriers, ButtonKind.Normal)));
            }

            if (_history == null && _couriersView == null && M.Orders.Locations.Count > 0)
            {
                _head.Children.Add(Ux.IconButton("\uE81C", OrdersHistoryText.ForLocale(S.Locale).Title,
                    "orders-history-open", OpenHistory));
            }
        }

        /// <summary>Настройки пункта; после закрытия шапка перерисовывается.</summary>
        private async Task OpenSettingsAsync()
        {
            // Awaited, so the header redraws after the sheet closes and picks up a changed bell
            // mode.
            await OrdersSettingsSheet.OpenAsync(this, S, _bell,
                M.Orders.Locations, S.Selected?.Id);
            RenderHead();
        }

        private FrameworkElement FeedBadge()
        {
            var o = M.Orders;
            // В режиме опроса (или при ошибке с известным временем синхронизации) —
            // не «вживую», а «обновлено N мин назад».
            if (o.PollingMode || (o.Error != null && o.SyncedAtMs != null))
            {
                // Age is measured against the wall clock; if SyncAgeLabel returns null the offline
                // text is shown, and the colour depends on whether an error is present.
                return Ux.Pill(
                    LivePolling.SyncAgeLabel(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), o.SyncedAtMs,
                        M.Strings) ?? OrdersStrings.Offline,
                    o.Error == null ? 0xFF6B7280u : 0xFFF59E0Bu, "sync-age-badge");
            }
            // Outside polling, the badge follows the socket state, and every state other than
            // connected or auth failure shows as offline.
            return M.FeedState switch
            {
                WsState.Connected => Ux.Pill(OrdersStrings.Live, 0xFF10B981u),
                WsState.AuthFailed => Ux.Pill(OrdersStrings.AuthFailed, 0xFFF59E0Bu),
                _ => Ux.Pill(OrdersStrings.Offline, 0xFFEF4444u)
            };
        }

        /// <summary>
        /// Sets a right gap and vertical centring on the element and returns it, so header items
        /// can be wrapped inline.
        /// </summary>
        private static FrameworkElement WithMargin(FrameworkElement e)
        {
            e.Margin = new Thickness(0, 0, 8, 0);
            e.VerticalAlignment = VerticalAlignment.Center;
            return e;
        }
    }
}
