/*
 * Shows the couriers of one chosen location as a list of cards next to a map, and lets managers
 * send an open order to an online courier. A snapshot is read from the repository on load, every
 * 15 seconds, on the refresh button and after an assignment. After each read, venue coordinates
 * and per-order destination coordinates are fetched in the background into caches that the view
 * keeps. Render rebuilds every visual from the fields, and most changes go through Queue so that
 * several changes in one dispatcher turn cause only one redraw. The map control is created once
 * and moved into each new layout.
 */
using BrareTec.Data;
using BrareTec.Delivery;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Delivery.Models;
using Garvora.Delivery.Windows.Map;
using Garvora.UI.Controls;
using System.IO;
using System.Text.Json.Nodes;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrareTec.Screens.Couriers
{
    // Радар курьеров точки: список и карта.
    public sealed class CouriersView : UserControl
    {
        private readonly BusinessSession _s;
        private readonly Action _onClose;
        private readonly Action<OrderSummary> _onOpenOrder;
        private readonly CouriersText _t;
        private readonly CouriersRepository _repo;
        /// <summary>
        /// The timer runs only between Loaded and Unloaded; each tick asks LoadAsync for a fresh
        /// read.
        /// </summary>
        private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(15) };
        private readonly StackPanel _root = new() { Margin = new Thickness(12) };
        /// <summary>
        /// Destinations keyed by order id, compared case-insensitively like the feed lookups. A
        /// null entry is written before a fetch so overlapping loads skip that order, and a missing
        /// key means the order has not been tried or its last fetch failed.
        /// </summary>
        private readonly Dictionary<string, OrderDestination?> _destinations = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Venue coordinates per location id; a key is present once a profile read has started for
        /// that location.
        /// </summary>
        private readonly Dictionary<string, (double Lat, double Lng)?> _venues = new(StringComparer.Ordinal);
        /// <summary>
        /// Sub ids of courier cards whose order list is open; cleared when the location changes.
        /// </summary>
        private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
        private CourierMap? _map;
        /// <summary>
        /// Replaced on every Loaded by a source linked to the session lifetime and cancelled on
        /// Unloaded, so work started while shown stops when the view leaves the tree.
        /// </summary>
        private CancellationTokenSource _cts = new();
        private string _locationId;
        /// <summary>
        /// Last good snapshot; it is kept when a later read fails so the error card can show its
        /// age.
        /// </summary>
        private CouriersSnapshot? _snapshot;
        private CouriersFailure? _failure;
        /// <summary>
        /// _loading blocks overlapping reads and disables the refresh button; _queued marks that a
        /// redraw is already posted.
        /// </summary>
        private bool _loading, _queued;
        /// <summary>
        /// Banner text after an assignment; _assignedTimer clears it.
        /// </summary>
        private string? _assigned;
        private DispatcherTimer? _assignedTimer;

        public CouriersView(BusinessSession s, string? initialLocationId,
            Action onClose, Action<OrderSummary> onOpenOrder)
        {
            _s = s; _onClose = onClose; _onOpenOrder = onOpenOrder;
            _t = CouriersText.ForLocale(s.Locale);
            _repo = CouriersRepository.Of(s.Env);
            var locs = Locations;
            // The location is picked in this order: initialLocationId if the monitor lists it,
            // else the session's selected location if listed, else the first location, else "".
            // Example: initial "x" is not listed and the selected "b" is, so "b" is used. With ""
            // LoadAsync never reads and Render shows only the loading text.
            _locationId = initialLocationId is not null && locs.Any(l => l.Id == initialLocationId)
                ? initialLocationId
                : (s.Selected?.Id is { } sel && locs.Any(l => l.Id == sel)
                   ? sel
                   : locs.FirstOrDefault()?.Id ?? "");
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _root };
            this.TestId("couriers");
            AutomationName(this, _t.Title);

            _poll.Tick += (_, _) => _ = LoadAsync();
            Loaded += (_, _) =>
            {
                // A new linked source per load, because the previous one was cancelled by
                // Unloaded.
                _cts.Dispose();
                _cts = CancellationTokenSource.CreateLinkedTokenSource(_s.Life);
                // Subscribed only while loaded and removed on Unloaded, so feed changes don't
                // redraw a view that is out of the tree.
                _s.Monitor.OrdersChanged += OnOrders;
                _poll.Start();
                // Render runs first so the header and loading text appear before the first read
                // finishes.
                Render();
                _ = LoadAsync();
            };
            Unloaded += (_, _) =>
            {
                _s.Monitor.OrdersChanged -= OnOrders;
                _poll.Stop();
                _assignedTimer?.Stop();
                // Reads and detail fetches in flight see this token; their results are then not
                // applied.
                _cts.Cancel();
            };
        }

        IReadOnlyList<LocationInfo> Locations => _s.Monitor.Orders.Locations;

        static void AutomationName(DependencyObject d, string name) =>
            AutomationProperties.SetName(d, name);

        // Перемена в ленте монитора перерисовывает радар через Queue.
        void OnOrders(Garvora.Orders.State.OrdersUi _) => Queue();

        // Перерисовка батчем: флаг + BeginInvoke сливают запросы в один кадр диспетчера.
        void Queue()
        {
            if (_queued) return;
            _queued = true;
            Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
        }

        async Task LoadAsync()
        {
            // Polling ticks, the refresh button and assignments can all land here; a read already
            // in flight makes the call a no-op.
            if (_loading || _locationId.Length == 0) return;
            _loading = true;
            // The location is captured so that a result for a location left during the await can
            // be recognised and dropped.
            var loc = _locationId;
            // Redraws so the refresh button shows as disabled during the read.
            Queue();
            try
            {
                var read = await _repo.ReadAsync(loc, _cts.Token);
                // The user switched location during the read; the result is dropped, but finally
                // still clears _loading and redraws.
                if (loc != _locationId) return;
                if (read.Snapshot is { } snap)
                {
                    // A good read clears any earlier error.
                    _snapshot = snap; _failure = null;
                }
                else
                {
                    // Прежний снимок остаётся и показывается рядом с ошибкой.
                    _failure = read.Failure ?? CouriersFailure.Unknown;
                }
                // The venue is requested at most once per location while its key stays present.
                if (!_venues.ContainsKey(loc)) _ = LoadVenueAsync(loc);
                // Destinations are looked up for whichever snapshot is current, new or kept.
                if (_snapshot is { } repl) _ = LoadDestinationsAsync(repl);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Only the exception type name is logged.
                _s.Log.Warn("couriers", $"курьеры точки не прочитаны: {ex.GetType().Name}");
                // An unexpected throw shows as a request failure while the previous snapshot stays
                // on screen.
                _failure = CouriersFailure.Request;
            }
            finally { _loading = false; Queue(); if (loc != _locationId) _ = LoadAsync(); }
        }

        async Task LoadVenueAsync(string loc)
        {
            _venues[loc] = null;   // сентинел до конца попытки — без повтора на каждом тике
            try
            {
                // The profile callback posts the dictionary write and redraw to the dispatcher, so
                // _venues is only changed there.
                await _s.LocationsRepo.LoadProfileRawAsync(loc, snap =>
                {
                    var venue = DeliveryConfigCodec.FromProfile(snap.Value).Venue;
                    Dispatcher.BeginInvoke(() => { _venues[loc] = venue; Queue(); });
                }, _cts.Token);
            }
            catch (Exception)
            {
                // The sentinel is removed on failure or cancellation so a later load tries the venue again.
                _venues.Remove(loc);
            }
        }

        // Координаты адресов заказов читаются из OrderDetails по одному заказу; best-effort.
        async Task LoadDestinationsAsync(CouriersSnapshot snap)
        {
            // Compares the snapshot's orders with the cache keys and returns those not yet
            // present.
            var missing = CouriersCodec.MissingDestinations(snap, _destinations);
            if (missing.Count == 0) return;
            foreach (var o in missing) _destinations[o.OrderId] = null;   // чтобы не грузить заново

            var monitor = _s.Monitor;
            // Orders are fetched one after another, not in parallel.
            foreach (var o in missing)
            {
                try
                {
                    // Each fetch gets its own 15-second limit linked to the view's token. A
                    // timeout alone leaves _cts uncancelled, so it reaches the general catch and
                    // the order is retried on a later load.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    cts.CancelAfter(TimeSpan.FromSeconds(15));
                    var detail = await monitor.OrdersRepository.FetchOrderDetailsAsync(o.Domain, o.OrderId, cts.Token);
                    _destinations[o.OrderId] = CouriersCodec.DestinationOf(o.OrderId, detail);
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    foreach (var r in missing.SkipWhile(x => x.OrderId != o.OrderId)) _destinations.Remove(r.OrderId);
                    return;
                }
                catch (Exception) { _destinations.Remove(o.OrderId); }   // не загрузилось - попробуем позже
            }
            // One redraw after all fetches, so the new addresses and map points appear together.
            Queue();
        }

        void SelectLocation(string id)
        {
            // Clicking the current location's chip does nothing.
            if (id == _locationId) return;
            // Снимок и раскрытые строки прежней точки на новую не переносятся.
            _locationId = id;
            _snapshot = null;
            _failure = null;
            _expanded.Clear();
            // Rendering before the read clears the old location's list and shows the loading text
            // at once.
            Render();
            _ = LoadAsync();
        }

        // --- рендер ----------------------------------------------------

        void Render()
        {
            // The whole tree is rebuilt on each call; only the map control survives, through _map.
            _root.Children.Clear();
            // One clock reading serves every age shown in this pass, so all cards are measured
            // against the same moment.
            var now = _s.Env.NowMs();
            // Лента монитора.
            var feed = _s.Monitor.Orders.Orders;

            // Docked children stack from the right in the order they are added: close ends up
            // rightmost with refresh to its left, and the title, added last, fills the rest.
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var title = Ux.Text("🛵 " + _t.Title, "Garvora.Text.Title", null, true, true);
            var close = Ux.IconButton("\uE711", _t.Close, "couriers-close", _onClose);
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            var refresh = Ux.IconButton("\uE72C", _t.Refresh, "couriers-refresh", () => _ = LoadAsync());
            refresh.IsEnabled = !_loading;
            DockPanel.SetDock(refresh, Dock.Right);
            header.Children.Add(refresh);
            header.Children.Add(title);
            _root.Children.Add(header);

            // Location chips appear only when there is more than one location to choose.
            if (Locations.Count > 1)
            {
                var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
                foreach (var l in Locations)
                {
                    var chip = Ux.Chip(l.DisplayName, l.Id == _locationId,
                        $"couriers-location-{l.Id}", () => SelectLocation(l.Id));
                    chip.Margin = new Thickness(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                _root.Children.Add(chips);
            }

            if (_assigned is { } sent)
            {
                var banner = new Border
                {
                    Background = Ux.Rgb(0xDCFCE7, 1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                banner.Child = Ux.Text("✓ " + sent, "Garvora.Text.Body", Ux.Rgb(0x166534, 1), false, true);
                _root.Children.Add(Ux.Group("couriers-assigned", banner, sent));
            }

            if (_failure is { } failure)
            {
                var msg = CouriersCodec.FailureLabel(_t, failure);
                // The snapshot age is added only for request failures while an older snapshot is
                // kept, so the user sees how old the list below is.
                if (_snapshot is { } snap && failure == CouriersFailure.Request)
                    msg += " · " + CouriersText.Fill(_t.StaleSnapshot,
                        ("age", CouriersCodec.Age(_t, CouriersCodec.SnapshotAgeSec(snap, now))));
                var card = new Border
                {
                    Background = Ux.Rgb(0xFEF3C7, 1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                card.Child = Ux.Text(msg, "Garvora.Text.Body", Ux.Rgb(0x92400E, 1), false, true);
                _root.Children.Add(Ux.Group("couriers-error", card, msg));
            }

            // Without a snapshot only the header, banners and error card show; the loading text is
            // left out when an error card is already there.
            if (_snapshot is not { } s)
            {
                if (_failure is null) _root.Children.Add(Ux.Muted(_t.Loading));
                return;
            }

            var summary = CouriersText.Fill(_t.Summary, ("on", s.OnLine), ("n", s.Couriers.Count), ("free", s.Free));
            _root.Children.Add(Ux.Group("couriers-summary", Ux.Text(summary, "Garvora.Text.Body", null, true, true), summary));
            // An empty location still gets the split below, so the map and the venue stay visible.
            if (s.Couriers.Count == 0)
            {
                var empty = Ux.Column(4,
                    Ux.Text(_t.Empty, "Garvora.Text.Body", null, true, true), Ux.Muted(_t.EmptyHint));
                empty.Margin = new Thickness(0, 12, 0, 0);
                _root.Children.Add(Ux.Group("couriers-empty", empty, _t.Empty));
            }

            // Две колонки: список и карта рядом.
            var split = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // Two equal star columns, each at least 280 wide, hold the list and the map side by
            // side.
            split.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star), MinWidth = 280
            });
            split.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star), MinWidth = 280
            });

            var list = new StackPanel();
            if (s.Couriers.Count > 0) list.Children.Add(Ux.Caption(_t.ListTitle));
            foreach (var c in s.Couriers) list.Children.Add(CourierRowView(c, s, now, feed));
            var listGroup = Ux.Group("couriers-list", list, _t.ListTitle);
            Grid.SetColumn(listGroup, 0);
            split.Children.Add(listGroup);

            var mapPanel = MapPanel(s, feed);
            mapPanel.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(mapPanel, 1);
            split.Children.Add(mapPanel);
            _root.Children.Add(split);
        }

        UIElement CourierRowView(CourierRow c, CouriersSnapshot snap, long now, IReadOnlyList<OrderSummary> feed)
        {
            // A blank name shows as a dash; AssignAsync uses the same rule.
            var name = string.IsNullOrWhiteSpace(c.Name) ? "—" : c.Name;
            var body = new StackPanel();

            // Верхняя строка: чип состояния, имя и состояние.
            var head = new DockPanel();
            // Online couriers get Free or Busy by Available; offline couriers get their state
            // label in a neutral pill.
            var pill = Ux.Pill(
                c.Online ? c.Available ? _t.Free : _t.Busy : CouriersCodec.StateLabel(_t, c.State),
                c.Online ? c.Available ? 0xFF16A34A : 0xFFD97706 : 0xFF6B7280, null);
            DockPanel.SetDock(pill, Dock.Right);
            head.Children.Add(pill);
            head.Children.Add(Ux.Row(Ux.Text(name, "Garvora.Text.Body", null, true, false), Ux.Caption("  " + CouriersCodec.StateLabel(_t, c.State))));
            body.Children.Add(head);

            // SOS — предупреждение сильнее подписи; чтение строки не должно его упустить.
            if (c.SosActive)
                body.Children.Add(Ux.Group("couriers-row-sos-" + c.Sub,
                    Ux.Pill("🆘 " + _t.Sos, 0xFFDC2626, null), _t.Sos));

            // Свежесть позиции, либо причина её отсутствия.
            var age = CouriersCodec.AgeNowSec(c, snap.FetchedAtMs, now);
            // An age means a position with a time. Without one, online couriers get a warning line
            // and offline couriers get nothing.
            if (age is { } a)
            {
                body.Children.Add(Ux.Caption("📍 " + CouriersCodec.Age(_t, a)));
            }
            else if (c.Online && !c.HasPosition)
            {
                body.Children.Add(Ux.Group("couriers-row-nopos-" + c.Sub,
                    Ux.Text("📍 " + _t.NoPosition, "Garvora.Text.Caption", Ux.Rgb(0xB45309, 1), false, true), _t.NoPosition));
            }
            else if (c.Online)
            {
                body.Children.Add(Ux.Group("couriers-row-nopos-" + c.Sub,
                    Ux.Text("📍 " + _t.StalePosition, "Garvora.Text.Caption", Ux.Rgb(0xB45309, 1), false, true), _t.StalePosition));
            }

            // Загрузка по заказам этой точки.
            if (c.Orders.Count > 0)
            {
                // Counts only this location's orders, split into in transit and waiting for
                // pickup.
                var load = $"📦 {_t.InTransit} {c.InTransit.Count} · {_t.WaitingPickup} {c.WaitingPickup.Count}";
                body.Children.Add(Ux.Group("couriers-row-load-" + c.Sub, Ux.Caption(load), load));
            }

            // ActiveOrders counts across all locations. Example: 3 active and 1 here shows the
            // extra line filled with 3.
            if (c.ActiveOrders > c.Orders.Count)
                body.Children.Add(Ux.Caption(CouriersText.Fill(_t.LoadOtherPoints, ("n", c.ActiveOrders))));

            if (_expanded.Contains(c.Sub))
            {
                var orders = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                if (c.Orders.Count == 0) orders.Children.Add(Ux.Muted(_t.NoOrders));
                foreach (var o in c.Orders)
                {
                    // The cache entry may be missing or null; the label then has no address.
                    _destinations.TryGetValue(o.OrderId, out var dest);
                    var label = CouriersCodec.OrderLabel(o.OrderId, feed, dest) + " · " +
                                (o.InTransit ? _t.InTransit : _t.WaitingPickup) +
                                (string.IsNullOrWhiteSpace(dest?.Address) ? "" : " · " + dest!.Address);
                    // Заказ открывается по записи ленты; без неё строка неактивна.
                    var live = feed.FirstOrDefault(x => string.Equals(x.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase));
                    // Without a feed entry the button is disabled and its action does nothing.
                    var row = Ux.Button(label, "couriers-order-" + o.OrderId,
                        () => { if (live is not null) _onOpenOrder(live); },
                        ButtonKind.Normal, live is not null);
                    row.HorizontalAlignment = HorizontalAlignment.Left;
                    row.ToolTip = live is null ? null : _t.OpenOrder;
                    orders.Children.Add(row);
                }
                body.Children.Add(Ux.Group("couriers-row-orders-" + c.Sub, orders, name));
            }

            // The assign button appears only for managers and only on online couriers.
            if (_s.IsManager && c.Online)
            {
                var assign = Ux.Button(_t.Assign, "couriers-assign-" + c.Sub, () => _ = AssignAsync(c), ButtonKind.Normal, true);
                assign.HorizontalAlignment = HorizontalAlignment.Left;
                assign.Margin = new Thickness(0, 6, 0, 0);
                body.Children.Add(assign);
            }

            // An active SOS adds a 2-pixel border around the card.
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 6, 0, 0),
                Child = body,
                BorderThickness = new Thickness(c.SosActive ? 2 : 0),
                BorderBrush = Ux.Rgb(0xDC2626, 1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            // Клик по кнопке внутри строки строку не раскрывает.
            card.MouseLeftButtonUp += (_, e) =>
            {
                // Clicks that start inside a button go to that button only and don't toggle the
                // card.
                if (e.OriginalSource is DependencyObject d && FindButton(d, card)) return;
                Toggle(c.Sub);
            };
            return Ux.Group("couriers-row-" + c.Sub, card, name);
        }

        static bool FindButton(DependencyObject d, DependencyObject stop)
        {
            // Walks up the visual parents from the clicked element until it reaches the card; any
            // ButtonBase on the way means the click belongs to a button.
            for (var x = d; x is not null && x != stop; x = VisualTreeHelper.GetParent(x))
                if (x is System.Windows.Controls.Primitives.ButtonBase) return true;
            return false;
        }

        void Toggle(string sub)
        {
            // Remove returns false when the id is absent, and the id is then added, so one call
            // flips the row open or closed.
            if (!_expanded.Remove(sub)) _expanded.Add(sub);
            Render();
        }

        FrameworkElement MapPanel(CouriersSnapshot snap, IReadOnlyList<OrderSummary> feed)
        {
            var sp = new StackPanel();
            sp.Children.Add(Ux.Caption(_t.MapTitle));

            // The venue may be absent, when no read has started, or null.
            _venues.TryGetValue(_locationId, out var venue);
            var points = CouriersCodec.MapPoints(snap, venue, _t.Venue, _destinations, feed);

            // One map control for the life of the view keeps its tiles and state across redraws; a
            // WPF element can have only one parent, so it is first detached from the last layout.
            _map ??= CreateMap();
            // Контрол карты переживает перерисовки: его снимают с прежнего родителя.
            if (_map.Parent is Panel parent) parent.Children.Remove(_map);
            else if (_map.Parent is Decorator dec) dec.Child = null;

            // Couriers become Courier stops and orders become Destination stops; the venue and any
            // other kind become School stops. Only the venue gets its label as the first text
            // argument.
            _map.SetStops(points.Select(p => new MapStop(
                p.Id, new LatLng(p.Lat, p.Lng),
                p.Kind switch
                {
                    CourierMapPoint.Kinds.Courier => MapStopKind.Courier,
                    CourierMapPoint.Kinds.Order => MapStopKind.Destination,
                    _ => MapStopKind.School
                },
                p.Kind == CourierMapPoint.Kinds.Venue ? p.Label : null,
                p.Label, false)).ToList());

            // Конверт задаёт карте высоту и обрезает её по углам.
            var envelope = new Border
            {
                Height = 420,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Child = _map
            };
            sp.Children.Add(Ux.Group("couriers-map", envelope, _t.MapTitle));

            // Пояснение, чего на карте нет.
            var notes = new List<string>();
            // The no-venue note appears when the location has a venue entry that holds no
            // coordinates.
            if (_venues.ContainsKey(_locationId) && venue is null) notes.Add(_t.NoVenue);
            if (snap.WithoutPosition > 0)
                notes.Add(CouriersText.Fill(_t.NoPositionMap, ("n", snap.WithoutPosition)));
            if (notes.Count > 0)
            {
                var note = string.Join(" · ", notes);
                sp.Children.Add(Ux.Group("couriers-map-note", Ux.Caption(note), note));
            }
            return sp;
        }

        CourierMap CreateMap()
        {
            // Map tiles are cached in a "tiles" folder under the session's layout root.
            var map = new CourierMap(new OsmTileCache(Path.Combine(_s.Layout.Root, "tiles"),
                "BrareTec/" + Program.Version + " (Windows; +https://garvora.example)",
                "https://tile.openstreetmap.org/{z}/{x}/{y}.png"))
            {
                StopTestIdPrefix = "couriers-map-stop-"
            };
            // Marker ids look like "courier:<sub>" or "order:<orderId>". An order marker opens the
            // card of the courier whose snapshot orders include that id.
            map.StopClicked += id =>
            {
                // Клик по маркеру раскрывает строку курьера.
                // id "courier:<sub>" / "order:<orderId>".
                string? sub = id.StartsWith("courier:", StringComparison.Ordinal)
                    ? id["courier:".Length..]
                    : _snapshot?.Couriers.FirstOrDefault(c => c.Orders.Any(o => "order:" + o.OrderId == id))?.Sub;
                // An unknown id, or an order no courier carries, leaves the view as it is.
                if (sub is null) return;
                // Add rather than Toggle, so clicking a marker never closes a card that is already
                // open.
                _expanded.Add(sub);
                Render();
            };
            return map;
        }

        async Task AssignAsync(CourierRow c)
        {
            var name = string.IsNullOrWhiteSpace(c.Name) ? "—" : c.Name;
            // Offers orders from the monitor feed that Assignable accepts for the current
            // location.
            var assignable = CouriersCodec.Assignable(_s.Monitor.Orders.Orders, _locationId);
            OrderSummary? picked = null;
            var host = new StackPanel();
            // The dialog is declared before the buttons so their closures can close it once it
            // exists.
            GarvoraDialog? dlg = null;
            if (assignable.Count == 0)
                host.Children.Add(Ux.Group("couriers-assign-empty", Ux.Muted(_t.AssignEmpty), _t.AssignEmpty));
            foreach (var o in assignable)
            {
                var row = Ux.Button(
                    $"#{o.OrderNumber} · {Garvora.Orders.Logic.OrderDisplay.FormatPrice(o.TotalAmount, _s.CurrencyOf(o.LocationId))}",
                    "couriers-assign-order-" + o.OrderId,
                    () =>
                    {
                        // Choosing an order stores it and closes the dialog; the Cancel button
                        // leaves picked null, and the method then returns.
                        picked = o;
                        dlg?.RequestClose(true);
                    },
                    ButtonKind.Normal, true);
                row.HorizontalContentAlignment = HorizontalAlignment.Left;
                row.Margin = new Thickness(0, 0, 0, 6);
                host.Children.Add(row);
            }
            dlg = new GarvoraDialog
            {
                Title = CouriersText.Fill(_t.AssignTitle, ("name", name)),
                Content = host,
                PrimaryText = _t.Cancel,
                ShowSecondary = false,
            };
            dlg.TestId("couriers-assign-sheet");
            await GarvoraDialogs.ShowAsync(this, dlg);
            if (picked is not { } order) return;

            _assigned = CouriersText.Fill(_t.AssignSent,
                ("order", "#" + order.OrderNumber), ("name", name));
            // Any earlier banner timer is stopped so its tick can't clear the new text early.
            _assignedTimer?.Stop();
            _assignedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            // After six seconds the banner text is cleared and a redraw is queued.
            _assignedTimer.Tick += (_, _) => { _assignedTimer?.Stop(); _assigned = null; Queue(); };
            _assignedTimer.Start();
            // The banner is shown before the assignment call is awaited.
            Render();

            await CourierClaimWatch.AssignAsync(_s, order, c.Sub, c.Name, false);
            // Reloads after the assignment so the courier's new load shows.
            _ = LoadAsync();
        }
    }
}
