using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.Data;
using Garvora.Orders.Signals;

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

/// <summary>The websocket's "your orders changed" messages.</summary>
public sealed class WebSocketLiveFeed(GarvoraWebSocketClient client)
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
            if ((string?)(JsonNode.Parse(text) as JsonObject)?["type"] == "orders.changed") Changed?.Invoke();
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

    public event Action<OrdersUi>? OrdersChanged;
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
        try
        {
            var locations = Orders.Locations;
            try { locations = await _locations.LoadAsync(ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { _log?.Warn("orders", "feed locations not read", e); }
            var feed = await _orders.LoadAsync(ct).ConfigureAwait(false);
            var shown = feed.Orders.Where(o => Options.AllLocations || locations.Any(l => l.Id == o.LocationId)).ToList();
            Orders = Orders with
            {
                Orders = shown, Locations = locations, Loading = false, Error = null, SyncedAtMs = feed.SyncedAtMs,
                PollingMode = _feed is not { Connected: true },
            };
            Alert(shown);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            _log?.Warn("orders", "orders not read", e);
            Orders = Orders with { Loading = false, Error = e.Message };
        }
        finally { _refresh.Release(); }
        OrdersChanged?.Invoke(Orders);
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
                    alerts.Add(new OrderAlert(OrderAlert.AlertKind.None, o.OrderId, o.OrderNumber, o.QrCode, o.QrCodeName, null));
            var calling = orders.Where(o => o.WaiterCallActive).Select(o => o.OrderId).ToHashSet();
            foreach (var o in orders)
                if (o.WaiterCallActive && !_calling.Contains(o.OrderId) && !first)
                    alerts.Add(new OrderAlert(OrderAlert.AlertKind.WaiterCall, o.OrderId, o.OrderNumber, o.QrCode, o.QrCodeName, o.WaiterCallReason));
            _calling = calling;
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

    public async ValueTask DisposeAsync()
    {
        await _life.CancelAsync().ConfigureAwait(false);
        try { await _loops.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}
