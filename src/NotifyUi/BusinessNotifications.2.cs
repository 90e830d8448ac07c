/*
 * Runs the business app's notification pipeline: it registers this installation for push, takes in
 * events and shows them as toasts, and turns toast clicks into navigation requests. Events come
 * from three sources: the attached session's order monitor through OnOrderAlert, WNS through the
 * silent _wnsInbox centre when the app is packaged, and a polled cloud inbox. All three end in
 * RouteAsync, which checks the shared _presented set before posting to Center. Clicks come back
 * through Center.Activated to OnActivated, which raises Opened or AdminPathOpened on the UI
 * dispatcher. Start begins registration and polling, and Dispose cancels the shared _life token
 * that both use.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using Garvora.Auth;
using BrareTec.Notify;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using BrareTec.Session;
using BrareTec.Strings;
using Garvora.Orders.State;
using Garvora.Sync;

namespace BrareTec.NotifyUi;

/// <summary>
/// Линия уведомлений: регистрация установки в облаке, приём событий и показ найденного.
/// </summary>
public sealed class BusinessNotifications : IDisposable
{
    private readonly AuthServices _auth;
    private readonly ICoreLog _log;
    private readonly WnsPushProvider? _wns;
    private readonly NotificationCenter _wnsInbox;
    /// <summary>
    /// Replaced by Attach and cleared by SignOutAsync, so order alerts always come from the current
    /// session only.
    /// </summary>
    private BusinessSession? _session;
    /// <summary>
    /// Set once by Start; the ??= keeps repeated Start or Attach calls from launching a second poll
    /// loop.
    /// </summary>
    private Task? _loop;
    /// <summary>
    /// Shared cancellation for registration syncs and the inbox loop; only Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private static readonly TimeSpan InboxEvery = TimeSpan.FromSeconds(60);

    public BusinessNotifications(AuthServices auth, AppDataLayout layout, string version, ICoreLog log)
    {
        _auth = auth;
        _log = log;
        var package = WindowsAppPaths.Package();
        var api = new PushApi(
            async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => auth.Sessions.CurrentIdTokenAsync(ct));
        // The provider lambda reads _wns when it is called, not now, so it sees the WNS provider
        // assigned further down; unpackaged runs get an empty provider list.
        Push = new PushInstallations(
            new JsonFilePushStateStore(Path.Combine(layout.Root, "push", "state.json")), api,
            _ => Task.FromResult(_wns is null ? (IReadOnlyList<IPushProvider>)[] : [_wns]),
            IdentityAsync, () => SyncRuntime.LoadInstallationId(layout), "business", "BrareTec", version,
            log: log);
        INotificationPresenter presenter;
        // If the toast presenter or protocol registration throws, Center still gets built with a
        // NullPresenter, so posting works but nothing is shown.
        try
        {
            presenter = new WindowsToastPresenter("BrareTec", "Garvora Admin", package: package, log: log);
            if (!package.IsPackaged)
            {
                // Only unpackaged runs register the "business" protocol for the current user here.
                ProtocolRegistration.EnsureForCurrentUser("business", "Garvora Admin");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Warn("notify", "toast недоступен", ex);
            presenter = new NullPresenter();
        }
        Center = new NotificationCenter("business", presenter, Push, log: log);
        // WNS payloads land in this centre, which shows nothing itself; its Signal forwards the
        // data to RouteAsync so pushed events get the same dedup and presentation as the other
        // sources.
        _wnsInbox = new NotificationCenter("business", new NullPresenter(), log: log);
        _wnsInbox.Signal += n => _ = RouteAsync(n.Data, n.High);
        if (package.IsPackaged)
        {
            _wns = new WnsPushProvider(_wnsInbox, package, log);
            // A changed WNS channel forces a registration sync so the cloud learns the new
            // channel.
            _wns.ChannelChanged += _ => _ = SyncAsync(true);
        }
        Center.Activated += OnActivated;
    }

    public PushInstallations Push { get; }
    public NotificationCenter Center { get; }

    /// <summary>
    /// Открыть экран по ссылке из уведомления (или без неё). Колбэк уже на UI-потоке.
    /// </summary>
    public event Action<string>? Opened;

    public event Action<string>? AdminPathOpened;

    /// <summary>
    /// Builds a fresh label set on each call from the localized device strings.
    /// </summary>
    public static NotifyLabels Labels() => new()
    {
        ChannelReservationsName = BusinessDeviceStrings.NotifyChannelReservationsName,
        ChannelReservationsDesc = BusinessDeviceStrings.NotifyChannelReservationsDesc,
        NewReservation = BusinessDeviceStrings.NotifyNewReservation,
        CancelledReservation = BusinessDeviceStrings.NotifyCancelledReservation,
        MovedReservation = BusinessDeviceStrings.NotifyMovedReservation,
        OpenToView = BusinessDeviceStrings.NotifyOpenToView,
        ChannelOrdersName = BusinessDeviceStrings.NotifyChannelOrdersName,
        ChannelOrdersDesc = BusinessDeviceStrings.NotifyChannelOrdersDesc,
        NewOrder = BusinessDeviceStrings.NotifyNewOrder,
        OrderReady = BusinessDeviceStrings.NotifyOrderReady,
        OrderFallback = BusinessDeviceStrings.NotifyOrderFallback,
        SummaryItems = BusinessDeviceStrings.NotifySummaryItems,
        SummaryTotal = BusinessDeviceStrings.NotifySummaryTotal,
        OpenOrder = BusinessDeviceStrings.NotifyOpenOrder,
        ChannelLeadsName = BusinessDeviceStrings.NotifyChannelLeadsName,
        ChannelLeadsDesc = BusinessDeviceStrings.NotifyChannelLeadsDesc,
        NewLead = BusinessDeviceStrings.NotifyNewLead,
        LeadCallback = BusinessDeviceStrings.NotifyLeadCallback,
        LeadWebsite = BusinessDeviceStrings.NotifyLeadWebsite,
    };

    /// <summary>
    /// Each call starts a non-forced registration sync without awaiting it, while the inbox loop is
    /// started only once.
    /// </summary>
    public void Start()
    {
        _ = SyncAsync(false);
        _loop ??= Task.Run(InboxLoopAsync);
    }

    /// <summary>Подписаться на оповещения о заказах нового сеанса и запустить линию.</summary>
    public void Attach(BusinessSession session)
    {
        // Re-attaching the same session does nothing, so handlers are never doubled and Start is
        // not re-run.
        if (ReferenceEquals(_session, session))
        {
            return;
        }
        if (_session is { } previous)
        {
            previous.Monitor.OrderAlertRaised -= OnOrderAlert;
        }
        _session = session;
        session.Monitor.OrderAlertRaised += OnOrderAlert;
        Start();
    }

    /// <summary>Запуск по ссылке из уведомления.</summary>
    public bool Activate(IEnumerable<string> args)
    {
        bool handled = false;
        foreach (string a in args)
        {
            // Only arguments carrying the business protocol prefix, in any letter case, are passed
            // to Center; the result is true if at least one of them was handled.
            if (a.StartsWith(PushContract.Protocol("business") + ":", StringComparison.OrdinalIgnoreCase))
            {
                handled |= Center.Activate(a);
            }
        }
        return handled;
    }

    /// <summary>Отвязать сеанс и снять регистрацию push.</summary>
    public Task SignOutAsync(Func<Task> clearSession)
    {
        // Unhooks order alerts before clearing the session; the inbox loop keeps running but reads
        // nothing while signed out.
        if (_session is { } session)
        {
            session.Monitor.OrderAlertRaised -= OnOrderAlert;
        }
        _session = null;
        return Push.SignOutAsync(clearSession);
    }

    /// <summary>
    /// One dedup set for every source: the first route to add a key shows the notice, and later
    /// ones with the same key do not.
    /// </summary>
    private readonly PresentedNotices _presented = new(500);

    private void OnOrderAlert(OrderAlert a)
    {
        // Only new-order alerts produce a notification; other alert kinds are dropped here.
        if (a.Kind != OrderAlert.AlertKind.NewOrder)
        {
            return;
        }

        bool foreground = false;
        // Assigns the captured flag as well as returning it, because Dispatcher.Invoke is given
        // this as an Action and its result would be lost.
        bool IsForeground()
        {
            Window? w = System.Windows.Application.Current.MainWindow;
            return foreground = w is not null && w.IsActive && w.WindowState != WindowState.Minimized;
        }
        // Invoke blocks until the UI thread has run the check, so foreground is set before it is
        // read below; with no Application it stays false and the alert is routed.
        System.Windows.Application.Current?.Dispatcher.Invoke(IsForeground);
        OrderSummary? order = _session?.Monitor.Orders.Orders.FirstOrDefault(o => o.OrderId == a.OrderId);
        IReadOnlyDictionary<string, string> data = BusinessPush.FromOrderAlert(
            a.OrderId, a.OrderNumber, order?.LocationId, order?.ItemsCount, order?.TotalAmount);
        PushNotice? notice = PushPresenter.Present(data, Labels());
        // When the main window is active and not minimized, no toast is posted, but the key is
        // still recorded so a later push for the same order does not pop up either.
        if (notice is not null && foreground)
        {
            _presented.TryAdd(BusinessPush.DedupKey(data["type"], notice));
            return;
        }
        _ = RouteAsync(data, true);
    }

    private async Task RouteAsync(IReadOnlyDictionary<string, string> data, bool high, CancellationToken ct = default)
    {
        try
        {
            // Line alerts take priority: each collapse key is posted once, always as high
            // priority, and repeats are dropped without posting.
            LineAlertNotice? alert = LineAlertPush.Present(data);
            if (alert is not null)
            {
                if (_presented.TryAdd(alert.CollapseKey))
                {
                    await Center.PostAsync(new AppNotification
                    {
                        Data = alert.LaunchData,
                        Title = alert.Title,
                        Body = alert.Body,
                        CollapseKey = alert.CollapseKey,
                        High = true,
                    }, ct);
                }
                return;
            }
            PushNotice? notice = PushPresenter.Present(data, Labels());
            // Title and body are cleared first, so unless a new notice is recognized below Center
            // receives only the data, flags and collapse key.
            AppNotification append = AppNotification.FromData(data, null, high) with { Title = null, Body = null };
            if (notice is { } n && _presented.TryAdd(BusinessPush.DedupKey(data.GetValueOrDefault("type"), n)))
            {
                append = append with
                {
                    Title = n.Title,
                    Body = n.Body,
                    CollapseKey = BusinessPush.CollapseKey(n) ?? append.CollapseKey,
                    High = n.Kind is PushKind.NewOrder or PushKind.OrderReady || append.High,
                };
            }
            await Center.PostAsync(append, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("notify", "уведомление не обработано", ex);
        }
    }

    /// <summary>
    /// Checks line alerts first, then leads, then reservation and order types; the first match
    /// decides where the click goes.
    /// </summary>
    private void OnActivated(NotificationActivation a)
    {
        if (LineAlertPush.Matches(a.Data))
        {
            // The link from the payload goes through SafeAdminPath before it is handed to
            // listeners.
            string path = LineAlertPush.SafeAdminPath(a.Data.GetValueOrDefault("link"));
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => AdminPathOpened?.Invoke(path));
            return;
        }
        if (PushPresenter.IsLead(a.Data))
        {
            string path = PushPresenter.LeadAdminPath(a.Data);
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => AdminPathOpened?.Invoke(path));
            return;
        }

        string? type = a.Type, target = null, id = null;
        if (type?.StartsWith("reservation:", StringComparison.Ordinal) == true)
        {
            target = "booking";
            id = a.Data.GetValueOrDefault("reservationId");
            // The shared deep-link state is set even when the id is missing.
            PushDeepLink.Shared.SetReservation(id);
        }
        else if (type?.StartsWith("order:", StringComparison.Ordinal) == true)
        {
            target = "order";
            id = a.Data.GetValueOrDefault("orderId");
            PushDeepLink.Shared.SetOrder(id);
        }
        // An unknown type or a blank id gives a null link; Opened still fires, so the app opens
        // with no target.
        string? link = target is null || string.IsNullOrWhiteSpace(id)
            ? null
            : "braretec://" + target + "/" + Uri.EscapeDataString(id);
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Opened?.Invoke(link));
    }

    private async Task SyncAsync(bool force)
    {
        try
        {
            // force is true only after a WNS channel change; Start passes false.
            PushSyncResult result = await Push.SyncAsync(force, _life.Token);
            _log.Info("push", $"регистрация: {result}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("push", "регистрация установки не удалась", ex);
        }
    }

    private async Task InboxLoopAsync()
    {
        while (!_life.IsCancellationRequested)
        {
            try
            {
                if (await _auth.Sessions.IsSignedInAsync(_life.Token))
                {
                    // Reads the inbox only while signed in; otherwise the pass just waits for the
                    // next interval.
                    foreach (InboxEvent ev in await Push.RefreshInboxAsync(5, _life.Token))
                    {
                        AppNotification value = AppNotification.FromInbox(ev);
                        // Works on a copy of the data; TryAdd keeps any title or body already in
                        // it and only adds the inbox text when the key is missing.
                        var data = new Dictionary<string, string>(value.Data, StringComparer.Ordinal);
                        if (!string.IsNullOrEmpty(value.Title))
                        {
                            data.TryAdd("title", value.Title);
                        }
                        if (!string.IsNullOrEmpty(value.Body))
                        {
                            data.TryAdd("body", value.Body);
                        }
                        await RouteAsync(data, value.High, _life.Token);
                    }
                }
            }
            catch (OperationCanceledException) when (_life.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Warn("push", "inbox не прочитан", ex);
            }
            // The wait follows every pass, failed ones included, and cancelling it during the
            // delay exits the loop.
            try { await Task.Delay(InboxEvery, _life.Token); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Gives no identity while signed out or when the owner or user id is empty, so registration
    /// has nothing to bind to in those cases.
    /// </summary>
    private async Task<PushIdentity?> IdentityAsync(CancellationToken ct)
    {
        if (!await _auth.Sessions.IsSignedInAsync(ct))
        {
            return null;
        }
        string owner = await _auth.Sessions.CurrentOwnerIdAsync(ct);
        string user = await _auth.Sessions.CurrentUserSubAsync(ct);
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(user))
        {
            return null;
        }
        BrandInfo brand = _auth.Sessions.Brand;
        return PushIdentity.Of(SyncRuntime.CloudOf(brand), brand.Domain, owner, user);
    }

    public void Dispose()
    {
        // Cancelling _life stops the inbox loop and any sync in progress; the WNS provider exists
        // only in packaged runs.
        _life.Cancel();
        _wns?.Dispose();
    }

    /// <summary>Показ, который ничего не показывает.</summary>
    private sealed class NullPresenter : INotificationPresenter
    {
        public void Show(string toastXml, string tag, string group, DateTimeOffset? expiresAt) { }
        public void Remove(string tag, string group) { }
    }
}
