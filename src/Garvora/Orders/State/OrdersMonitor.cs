using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.Courier;
using Garvora.Orders.Data;
using Garvora.Orders.Signals;
using Garvora.Core.Signal;

namespace Garvora.Orders.State;

public sealed record OrdersMonitorOptions(bool AllLocations, bool CanCancelCashOtherStaff, bool BaristaPinCompanion,
    bool FilterByActingStaff, bool Cautious);

/// <summary>The live list as the orders screens show it.</summary>
public sealed record OrdersUi
{
    public IReadOnlyList<OrderSummary> Orders { get; init; } = [];
    public IReadOnlyList<LocationInfo> Locations { get; init; } = [];
    public bool Loading { get; init; } = true;
    public string? Error { get; init; }
    /// <summary>No live channel: the list is polled.</summary>
    public bool PollingMode { get; init; } = true;
    /// <summary>When the shown list was read, if it is a kept copy.</summary>
    public long? SyncedAtMs { get; init; }
    public string? LocationFilter { get; init; }
    /// <summary>A normalized status the list is narrowed to (the list view applies it).</summary>
    public string? StatusFilter { get; init; }
    /// <summary>Only the orders whose waiter is the signed-in person.</summary>
    public bool MineOnly { get; init; }
    /// <summary>New orders not opened yet.</summary>
    public IReadOnlySet<string> HighlightedOrders { get; init; } = new HashSet<string>();
    /// <summary>Waiter calls dismissed here, until the row stops calling.</summary>
    public IReadOnlySet<string> AcknowledgedWaiterCalls { get; init; } = new HashSet<string>();
    public MenuNames MenuNames { get; init; } = MenuNames.Empty;
    /// <summary>The orders after the location and "mine" filters.</summary>
    public IReadOnlyList<OrderSummary> VisibleOrders { get; init; } = [];
}

/// <summary>Names of menu items and options by id, for order lines.</summary>
public sealed record MenuNames(IReadOnlyDictionary<string, string> Items, IReadOnlyDictionary<string, string> Options)
{
    public static readonly MenuNames Empty = new(new Dictionary<string, string>(), new Dictionary<string, string>());
}

/// <summary>The open order card: its loaded file, the actions under way and the last notice.</summary>
public sealed record DetailUi
{
    public OrderSummary? Summary { get; init; }
    public OrderFile? Order { get; init; }
    public bool Loading { get; init; }
    public string? Error { get; init; }
    /// <summary>A short notice about the last action (a failure or a queued change).</summary>
    public string? Flash { get; init; }
    /// <summary>The card should close (its order left the live list).</summary>
    public bool CloseRequested { get; init; }
    public bool PendingOrderAction { get; init; }
    public IReadOnlySet<string> PendingItemActions { get; init; } = new HashSet<string>();
}

/// <summary>A new order or a waiter call, raised once per event.</summary>
public sealed record OrderAlert(OrderAlert.AlertKind Kind, string OrderId, string? OrderNumber, string? QrCode,
    string? QrCodeName, string? Reason)
{
    public enum AlertKind
    {
        /// <summary>A new customer order.</summary>
        None,
        WaiterCall,
    }
}

/// <summary>The websocket's "something changed" messages of one kind: "orders.changed" (your
/// orders), or "salon.changed" (a location's appointment journal) for the salon board.</summary>
public sealed class WebSocketLiveFeed(GarvoraWebSocketClient client, string type = "orders.changed") : IOrdersLiveFeed
{
    public event Action? Changed;
    public event Action<bool>? ConnectedChanged;
    public bool Connected => client.Connected;

    public Task RunAsync(CancellationToken ct)
    {
        client.Message += OnMessage;
        client.ConnectedChanged += OnConnected;
        return client.RunAsync(ct);
    }

    private void OnConnected(bool on) => ConnectedChanged?.Invoke(on);

    private void OnMessage(string text)
    {
        try
        {
            if ((string?)(JsonNode.Parse(text) as JsonObject)?["type"] == type) Changed?.Invoke();
        }
        catch (System.Text.Json.JsonException) { }
    }
}

/// <summary>
/// The session's orders monitor: keeps the live list (refreshed when the websocket says the orders
/// changed, polled while it is off: often in front, seldom in the background), raises an alert for
/// each new order and waiter call, and keeps the notices that need the owner.
/// </summary>
public sealed class OrdersMonitorController : IAsyncDisposable
{
    private static readonly TimeSpan ForegroundPoll = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BackgroundPoll = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LivePoll = TimeSpan.FromMinutes(2);

    private readonly OrdersRepository _orders;
    private readonly Data.LocationsRepository _locations;
    private readonly WebSocketLiveFeed? _feed;
    private readonly Func<bool, CancellationToken, Task<WriterTrust?>> _writerTrust;
    private readonly Func<bool> _wsEnabled;
    private readonly ICoreLog? _log;
    private readonly CancellationTokenSource _life = new();
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly Lock _gate = new();
    private HashSet<string>? _seenOrders;
    private HashSet<string> _calling = [];
    private readonly HashSet<string> _highlighted = [];
    private readonly HashSet<string> _askedNames = [];
    private List<UnconfirmedNotice> _notices = [];
    private bool _foreground = true;
    private Task _loops = Task.CompletedTask;

    public OrdersMonitorController(OrdersRepository orders, Data.LocationsRepository locations, MenuNamesRepository menuNames,
        OrderActionsRepository actions, OrdersText strings, OrdersMonitorOptions options, WebSocketLiveFeed? feed,
        Func<bool, CancellationToken, Task<WriterTrust?>> writerTrust, Func<bool> wsEnabled, ICoreLog? log = null)
    {
        _orders = orders;
        _locations = locations;
        MenuNames = menuNames;
        Actions = actions;
        Strings = strings;
        Options = options;
        _feed = feed;
        _writerTrust = writerTrust;
        _wsEnabled = wsEnabled;
        _log = log;
    }

    public OrdersRepository OrdersRepository => _orders;
    public MenuNamesRepository MenuNames { get; }
    public OrderActionsRepository Actions { get; }
    public OrdersText Strings { get; }
    public OrdersMonitorOptions Options { get; }
    public OrdersUi Orders { get; private set; } = new();
    public CancelledBy? ActingStaff { get; set; }
    public string? MySub { get; private set; }
    public string Locale { get; private set; } = "en";
    /// <summary>Whether the storage takes this person's writes; null until known.</summary>
    public WriterTrust? WriterTrust { get; private set; }

    public DetailUi Detail { get; private set; } = new();
    public WsState FeedState { get; private set; } = WsState.Disconnected;
    /// <summary>The owner whose orders these are (after <see cref="StartAsync"/>).</summary>
    public string OwnerId { get; private set; } = "";

    public event Action<OrdersUi>? OrdersChanged;
    public event Action<DetailUi>? DetailChanged;
    public event Action<WsState>? FeedStateChanged;
    public event Action<WriterTrust?>? WriterTrustChanged;
    public event Action<OrderAlert>? OrderAlertRaised;
    public event Action<IReadOnlyList<UnconfirmedNotice>>? NoticesChanged;

    public IReadOnlyList<UnconfirmedNotice> Notices
    {
        get { lock (_gate) return _notices.ToList(); }
    }

    public void SetMySub(string? sub) => MySub = sub;

    /// <summary>In front the list is polled more often (when there is no live channel).</summary>
    public void SetForeground(bool foreground)
    {
        bool wake = foreground && !_foreground;
        _foreground = foreground;
        if (wake) Wake();
    }

    /// <summary>Reads the list once, then keeps it live.</summary>
    public async Task StartAsync(string locale)
    {
        Locale = locale;
        var ct = _life.Token;
        try { OwnerId = await _orders.Sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false) ?? ""; }
        catch (Exception e) when (e is not OperationCanceledException) { _log?.Warn("orders", "owner not read", e); }
        try { WriterTrust = await _writerTrust(false, ct).ConfigureAwait(false); WriterTrustChanged?.Invoke(WriterTrust); }
        catch (Exception e) when (e is not OperationCanceledException) { _log?.Warn("orders", "writer trust not read", e); }
        await RefreshAsync().ConfigureAwait(false);
        var live = _feed is not null && _wsEnabled() ? RunFeedAsync(_feed, ct) : Task.CompletedTask;
        _loops = Task.WhenAll(live, PollAsync(ct));
    }

    /// <summary>Reads the locations and orders now and raises the alerts for what is new.</summary>
    public async Task RefreshAsync()
    {
        var ct = _life.Token;
        try { await _refresh.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        bool closeCard = false;
        try
        {
            var locations = Orders.Locations;
            try { locations = await _locations.LoadAsync(ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { _log?.Warn("orders", "feed locations not read", e); }
            var feed = await _orders.LoadAsync(ct).ConfigureAwait(false);
            var shown = feed.Orders.Where(o => Options.AllLocations || locations.Any(l => l.Id == o.LocationId)).ToList();
            // The menu's names are read again when a line names an item not asked for yet.
            var names = Orders.MenuNames;
            if (shown.SelectMany(o => o.ItemIds).Count(i => i.Id is not null && !names.Items.ContainsKey(i.Id) && _askedNames.Add(i.Id)) > 0)
                try { names = await MenuNames.LoadAsync(Locale, ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { _log?.Warn("orders", "menu names not read", e); }
            // A live card whose order left the list is asked to close (a closed order stays in it).
            var left = Detail.Summary is { } open && Orders.Orders.Any(o => o.OrderId == open.OrderId)
                && !shown.Any(o => o.OrderId == open.OrderId);
            Orders = Filtered(Orders with
            {
                Orders = shown, Locations = locations, Loading = false, Error = null, SyncedAtMs = feed.SyncedAtMs, MenuNames = names,
                PollingMode = _feed is not { Connected: true },
                AcknowledgedWaiterCalls = Orders.AcknowledgedWaiterCalls
                    .Where(id => shown.Any(o => o.OrderId == id && o.WaiterCallActive)).ToHashSet(),
            });
            Alert(shown);
            closeCard = left;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            _log?.Warn("orders", "orders not read", e);
            Orders = Orders with { Loading = false, Error = e.Message };
        }
        finally { _refresh.Release(); }
        OrdersChanged?.Invoke(Orders);
        if (closeCard) SetDetail(Detail with { CloseRequested = true });
    }

    /// <summary>New orders (after the first read) and newly active waiter calls.</summary>
    private void Alert(IReadOnlyList<OrderSummary> orders)
    {
        var alerts = new List<OrderAlert>();
        lock (_gate)
        {
            var first = _seenOrders is null;
            _seenOrders ??= [];
            foreach (var o in orders)
                if (_seenOrders.Add(o.OrderId) && !first && o.Status == "new")
                {
                    _highlighted.Add(o.OrderId);
                    alerts.Add(new OrderAlert(OrderAlert.AlertKind.None, o.OrderId, o.OrderNumber, o.QrCode, o.QrCodeName, null));
                }
            var calling = orders.Where(o => o.WaiterCallActive).Select(o => o.OrderId).ToHashSet();
            foreach (var o in orders)
                if (o.WaiterCallActive && !_calling.Contains(o.OrderId) && !first)
                    alerts.Add(new OrderAlert(OrderAlert.AlertKind.WaiterCall, o.OrderId, o.OrderNumber, o.QrCode, o.QrCodeName, o.WaiterCallReason));
            _calling = calling;
            _highlighted.IntersectWith(orders.Where(o => o.Status == "new").Select(o => o.OrderId));
            Orders = Orders with { HighlightedOrders = _highlighted.ToHashSet() };
        }
        foreach (var a in alerts) OrderAlertRaised?.Invoke(a);
    }

    public void PushNotice(UnconfirmedNotice notice)
    {
        lock (_gate) _notices = [.. _notices.Where(n => n.Id != notice.Id), notice];
        NoticesChanged?.Invoke(Notices);
    }

    public void DismissNotice(string id)
    {
        lock (_gate) _notices = _notices.Where(n => n.Id != id).ToList();
        NoticesChanged?.Invoke(Notices);
    }

    /// <summary>Takes the notice down and runs its retry.</summary>
    public void RetryNotice(string id)
    {
        var notice = Notices.FirstOrDefault(n => n.Id == id);
        if (notice?.Retry is null) return;
        DismissNotice(id);
        _ = notice.Retry();
    }

    private async Task RunFeedAsync(WebSocketLiveFeed feed, CancellationToken ct)
    {
        feed.Changed += OnFeedChanged;
        feed.ConnectedChanged += OnFeedConnected;
        try { await feed.RunAsync(ct).ConfigureAwait(false); }
        finally
        {
            feed.Changed -= OnFeedChanged;
            feed.ConnectedChanged -= OnFeedConnected;
        }
    }

    private void OnFeedChanged() => _ = RefreshAsync();

    /// <summary>A live channel that comes back may have missed changes: read at once.</summary>
    private void OnFeedConnected(bool on)
    {
        FeedState = on ? WsState.Connected : WsState.Disconnected;
        FeedStateChanged?.Invoke(FeedState);
        if (on) _ = RefreshAsync();
        else Wake();
    }

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pause = _feed is { Connected: true } ? LivePoll : _foreground ? ForegroundPoll : BackgroundPoll;
            try { await _wake.WaitAsync(pause, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            await RefreshAsync().ConfigureAwait(false);
        }
    }

    private void Wake()
    {
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    // ===== Filters =====

    public void SetLocationFilter(string? locationId) => ChangeFilters(Orders with { LocationFilter = locationId });
    public void SetStatusFilter(string? status) => ChangeFilters(Orders with { StatusFilter = status });
    public void SetMineOnly(bool mineOnly) => ChangeFilters(Orders with { MineOnly = mineOnly });

    private void ChangeFilters(OrdersUi ui)
    {
        Orders = Filtered(ui);
        OrdersChanged?.Invoke(Orders);
    }

    private OrdersUi Filtered(OrdersUi ui) => ui with
    {
        VisibleOrders = ui.Orders
            .Where(o => ui.LocationFilter is null || o.LocationId == ui.LocationFilter)
            .Where(o => !ui.MineOnly || (MySub is { Length: > 0 } me && o.WaiterSub == me))
            .ToList(),
    };

    // ===== The order card =====

    /// <summary>The orders-bucket folder of a location's orders: {owner}/{location}.</summary>
    public string OrderFolder(string locationId) => $"{OwnerId}/{locationId}";

    /// <summary>Opens the card of an order and loads its file.</summary>
    public void OpenOrder(OrderSummary order)
    {
        lock (_gate) _highlighted.Remove(order.OrderId);
        Orders = Orders with { HighlightedOrders = _highlighted.ToHashSet() };
        SetDetail(new DetailUi { Summary = order, Loading = true });
        _ = LoadDetailAsync(order.OrderId);
    }

    public void CloseDetail() => SetDetail(new DetailUi());

    public void ClearFlash() => SetDetail(Detail with { Flash = null });

    private void SetDetail(DetailUi detail)
    {
        Detail = detail;
        DetailChanged?.Invoke(detail);
    }

    private async Task LoadDetailAsync(string orderId)
    {
        if (Detail.Summary is not { } open || open.OrderId != orderId) return;
        try
        {
            var file = await _orders.FetchOrderDetailsAsync(OrderFolder(open.LocationId), orderId, _life.Token).ConfigureAwait(false);
            if (Detail.Summary?.OrderId == orderId)
                SetDetail(Detail with { Order = file ?? Detail.Order, Loading = false, Error = null });
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            _log?.Warn("orders", $"order {orderId} not read", e);
            if (Detail.Summary?.OrderId == orderId) SetDetail(Detail with { Loading = false, Error = e.Message });
        }
    }

    // ===== Order actions (sync signals; the backend applies them to the order) =====

    public Task AcceptOrderAsync(OrderSummary o) => ActAsync(o, "accept");

    public Task RejectOrderAsync(OrderSummary o, string? reason) =>
        ActAsync(o, "reject", new JsonObject { ["reason"] = reason });

    public Task CancelOrderAsync(OrderSummary o, string? reason, CancelledBy? by) =>
        ActAsync(o, "cancel", new JsonObject
        {
            ["reason"] = reason,
            ["cancelledBy"] = by is null ? null : new JsonObject { ["sub"] = by.Sub, ["name"] = by.Name },
        });

    /// <summary>Marks the call as seen here and tells the order the waiter is coming.</summary>
    public Task DismissWaiterAsync(OrderSummary o)
    {
        Orders = Orders with { AcknowledgedWaiterCalls = Orders.AcknowledgedWaiterCalls.Append(o.OrderId).ToHashSet() };
        OrdersChanged?.Invoke(Orders);
        return ActAsync(o, "dismiss_waiter");
    }

    public Task TakeOrderAsync(OrderSummary o, string sub, string name) =>
        ActAsync(o, "take", new JsonObject { ["waiter"] = new JsonObject { ["sub"] = sub, ["name"] = name } });

    public Task ChangeItemStatusAsync(OrderSummary o, string lineId, string status) =>
        ChangeItemsStatusAsync(o, [lineId], status);

    public Task ChangeItemsStatusAsync(OrderSummary o, IReadOnlyList<string> lineIds, string status) =>
        ActAsync(o, "item_status", new JsonObject { ["lineIds"] = Ids(lineIds), ["status"] = status }, lineIds);

    /// <summary>Sends a held course to the kitchen.</summary>
    public Task FireCourseAsync(OrderSummary o, IReadOnlyList<string> lineIds) =>
        ActAsync(o, "fire_course", new JsonObject { ["lineIds"] = Ids(lineIds) }, lineIds);

    /// <summary>Lets the kitchen start held lines ahead of their course.</summary>
    public Task PrepAheadAsync(OrderSummary o, string[] lineIds) =>
        ActAsync(o, "prep_ahead", new JsonObject { ["lineIds"] = Ids(lineIds) }, lineIds);

    public Task MarkAwaitingPickupAsync(OrderSummary o) => ActAsync(o, "awaiting_pickup");

    /// <summary>An order may wait for pickup unless it is paid or closed already.</summary>
    public static bool AwaitingPickupAllowed(OrderFile? order) =>
        order is not null && order.Status is not ("paid" or "completed" or "cancelled" or "rejected" or "awaiting_pickup");

    /// <summary>Asks the backend to give the delivery to this courier; without
    /// <paramref name="override"/> a courier already holding it keeps it.</summary>
    public Task AssignCourierAsync(OrderSummary o, string sub, string name, bool @override) =>
        ActAsync(o, "courier_assign", new JsonObject
        {
            ["courier"] = new JsonObject { ["sub"] = sub, ["name"] = name }, ["override"] = @override,
        }, throwOnFailure: true);

    public Task UnassignCourierAsync(OrderSummary o) => ActAsync(o, "courier_unassign");

    /// <summary>The notice an action shows once it reached the order.</summary>
    private static readonly Dictionary<string, string> DoneFlash = new()
    {
        ["accept"] = "FlashSentToKitchen", ["cancel"] = "FlashOrderCancelled", ["take"] = "FlashOrderTaken",
        ["fire_course"] = "FlashCourseFired", ["prep_ahead"] = "PrepAheadSent", ["awaiting_pickup"] = "FlashAwaitingPickup",
        ["courier_assign"] = "FlashCourierAssigned", ["courier_unassign"] = "FlashCourierUnassigned",
    };

    private static JsonArray Ids(IEnumerable<string> ids) => new(ids.Select(i => (JsonNode?)i).ToArray());

    /// <summary>Sends one action: the card shows it under way, a failure or a queued send flashes,
    /// and the list and the card are read again.</summary>
    private async Task ActAsync(OrderSummary o, string action, JsonObject? fields = null,
        IReadOnlyList<string>? lines = null, bool throwOnFailure = false)
    {
        bool mine = Detail.Summary?.OrderId == o.OrderId;
        if (mine) SetDetail(lines is null ? Detail with { PendingOrderAction = true }
            : Detail with { PendingItemActions = Detail.PendingItemActions.Union(lines).ToHashSet() });
        SignalResult result;
        try { result = await Actions.SendAsync(OwnerId, o, action, fields ?? [], _life.Token).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            result = new SignalResult(false, SignalResults.Failed, Error: e.Message);
        }
        if (!result.Success) _log?.Warn("orders", $"{action} {o.OrderId}: {result.Error}");
        if (Detail.Summary?.OrderId == o.OrderId)
            SetDetail(Detail with
            {
                PendingOrderAction = lines is null ? false : Detail.PendingOrderAction,
                PendingItemActions = lines is null ? Detail.PendingItemActions : Detail.PendingItemActions.Except(lines).ToHashSet(),
                Flash = !result.Success ? Strings["FlashActionFailed"]
                    : !SignalResults.IsConfirmed(result) ? Strings["FlashPending"]
                    : DoneFlash.TryGetValue(action, out var done) ? Strings[done] : null,
            });
        await RefreshAsync().ConfigureAwait(false);
        await LoadDetailAsync(o.OrderId).ConfigureAwait(false);
        if (throwOnFailure && !result.Success) throw new InvalidOperationException(result.Error ?? action);
    }

    // ===== Delivery custody (the card's retry / return / receive) =====

    public VenueLifecycleCommands Lifecycle { get; } = new();

    public Task RetryDeliveryAsync(OrderSummary o, OrderFile order) =>
        LifecycleAsync(o, "delivery_retry", new JsonObject { ["attemptId"] = OwnerLifecycle.CanonOf(order).OpenAttempt?.Id });

    public Task ReturnToVenueAsync(OrderSummary o, OrderFile order, string reason, string note) =>
        LifecycleAsync(o, "return_to_venue", new JsonObject
        {
            ["reason"] = reason, ["note"] = note.Length > 280 ? note[..280] : note,
            ["by"] = ActingStaff is { } me ? new JsonObject { ["sub"] = me.Sub, ["name"] = me.Name } : null,
        });

    public Task ReceiveReturnAsync(OrderSummary o, OrderFile order) =>
        LifecycleAsync(o, "receive_return", new JsonObject { ["returnId"] = OwnerLifecycle.CanonOf(order).OpenReturn?.Id });

    /// <summary>Reads the order again; the action's line goes once it is no longer waiting.</summary>
    public async Task RecheckLifecycleAsync(OrderSummary o)
    {
        await RefreshAsync().ConfigureAwait(false);
        await LoadDetailAsync(o.OrderId).ConfigureAwait(false);
        if (Lifecycle.EntryFor(o.OrderId)?.State.Phase is OwnerLifecycle.ActionPhase.Committed) Lifecycle.Remove(o.OrderId);
    }

    public void DismissLifecycle(OrderSummary o) => Lifecycle.Remove(o.OrderId);

    private async Task LifecycleAsync(OrderSummary o, string action, JsonObject fields)
    {
        Lifecycle.Set(o.OrderId, new OwnerLifecycle.ActionState(action, OwnerLifecycle.ActionPhase.Sending));
        SignalResult r;
        try { r = await Actions.SendAsync(OwnerId, o, action, fields, _life.Token).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { r = new SignalResult(false, SignalResults.Failed, Error: e.Message); }
        Lifecycle.Set(o.OrderId, new OwnerLifecycle.ActionState(action,
            !r.Success ? OwnerLifecycle.ActionPhase.Failed
            : SignalResults.IsConfirmed(r) ? OwnerLifecycle.ActionPhase.Committed : OwnerLifecycle.ActionPhase.Submitting, r.Error));
        await RefreshAsync().ConfigureAwait(false);
        await LoadDetailAsync(o.OrderId).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await _life.CancelAsync().ConfigureAwait(false);
        try { await _loops.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}
