/*
 * Turns push, WNS, fallback inbox and local order events into system notifications, and
 * notification clicks into UI events. The constructor builds the push installation, a toast
 * presenter (or a silent one if toast setup throws), a showing center, and a silent center that
 * only forwards WNS messages to RouteAsync. Start registers the installation and starts the inbox
 * loop once. Attach chooses which session's order alerts feed in. One bounded key set stops an
 * event showing twice, whichever source delivers it. Dispose cancels the lifetime token that the
 * loop and registration share.
 */
using System.IO;
using System.Linq;
using Garvora.Auth;
using BrareTec.Enrollments;
using BrareTec.Notify;
using BrareTec.Session;
using Garvora.Chat.Guest;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Mail.UI.Core;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.Sync;
using CoreModels = Garvora.Core.Models;
using OrderState = Garvora.Orders.State;
using Mail = Garvora.Mail;

namespace BrareTec.NotifyUi;

/// <summary>
/// Уведомления приложения BrareTec: регистрация установки для push, Windows WNS,
/// резервный inbox и системные toast-уведомления. Payload переносит тип события и
/// идентификатор сущности.
/// </summary>
public sealed class BusinessNotifications : IDisposable {
  private readonly AuthServices _auth;
  private readonly ICoreLog _log;
  private readonly WnsPushProvider? _wns;
  private readonly NotificationCenter _wnsInbox;
  private readonly INotificationPresenter _presenter;
  /// <summary>
  /// Session whose monitor is subscribed to OnOrderAlert; null until Attach and again after
  /// sign-out.
  /// </summary>
  private BusinessSession? _session;
  /// <summary>
  /// Kept so Start launches the inbox loop only on its first call.
  /// </summary>
  private Task? _loop;
  /// <summary>
  /// Ключи уже показанных уведомлений (<see cref="BusinessPush.DedupKey"/>): одно и то же событие
  /// не показывается дважды. При активном окне локальное оповещение о заказе
  /// (<see cref="OnOrderAlert"/>) только помечается показанным.
  /// </summary>
  private readonly PresentedNotices _presented = new(capacity: 500);
  /// <summary>
  /// Cancelled only in Dispose; its token stops the inbox loop, its delay and registration syncs.
  /// </summary>
  private readonly CancellationTokenSource _life = new();
  /// <summary>
  /// Зал открываемой брони по её идентификатору: ключ забирается при первом же чтении.
  /// </summary>
  private readonly Dictionary<string, string> _reservationLocations = new(StringComparer.Ordinal);

  public BusinessNotifications(AuthServices auth, AppDataLayout layout, string version, ICoreLog log) {
    _auth = auth;
    _log = log;
    PackageIdentity package = WindowsAppPaths.Package();
    PushApi records = new(async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
        ct => auth.Sessions.CurrentIdTokenAsync(ct));
    // The provider lambda reads _wns when it is called, not now, so the WNS provider created
    // further down is included; unpackaged runs give an empty provider list.
    Push = new PushInstallations(new JsonFilePushStateStore(
        Path.Combine(layout.Root, "push", "state.json")),
      records, _ => Task.FromResult<IReadOnlyList<IPushProvider>>(_wns is { } w ? [w] : []),
      ct => IdentityAsync(ct), () => SyncRuntime.LoadInstallationId(layout), "business",
      "BrareTec", version, log: log);
    // Any failure here except out-of-memory swaps in NullPresenter, so notifications go silent but
    // registration, inbox and routing still run.
    try {
      _presenter = new WindowsToastPresenter("BrareTec", "Garvora Admin", null, package, log);
      if (!package.IsPackaged) ProtocolRegistration.EnsureForCurrentUser("business", "Garvora Admin");
    } catch (Exception ex) when (ex is not OutOfMemoryException) {
      log.Warn("notify", "toast недоступен", ex);
      _presenter = new NullPresenter();
    }
    Center = new NotificationCenter("business", _presenter, Push, log: log);
    // Сообщения WNS принимает отдельный inbox без собственного показа и передаёт их в общий маршрут.
    _wnsInbox = new NotificationCenter("business", new NullPresenter(), log: log);
    // Fire-and-forget: RouteAsync logs its own failures, so nothing escapes into the signal
    // raiser.
    _wnsInbox.Signal += n => RouteAsync(n.Data, n.High);
    // Only packaged runs get WNS; otherwise the inbox loop is the only remote source of events.
    if (package.IsPackaged) {
      _wns = new WnsPushProvider(_wnsInbox, package, log);
      // Канал WNS сменился — переподписываем установку немедленно.
      _wns.ChannelChanged += _ => SyncAsync(force: true);
    }
    Center.Activated += OnActivated;
  }

  public PushInstallations Push { get; }

  public NotificationCenter Center { get; }

  /// <summary>Системные уведомления приложения отключены в Windows.</summary>
  public bool SystemNotificationsOff
    => _presenter is WindowsToastPresenter toast && toast.Disabled;

  /// <summary>Открыть заявку: путь панели администратора.</summary>
  public event Action<string>? LeadOpened;

  /// <summary>
  /// Зал открываемой брони — единоразово: запись заполняется обработчиком активации
  /// <see cref="OnActivated"/> и снимается при чтении.
  /// </summary>
  public string? TakeReservationLocation(string reservationId) {
    // Locked because OnActivated writes the map. Example: after activation stores "r1" with hall
    // "h2", the first call returns "h2" and a second returns null.
    lock (_reservationLocations)
      return _reservationLocations.Remove(reservationId, out string? location) ? location : null;
  }

  /// <summary>Открыть ссылку брони или заказа («braretec://…»); null — без конкретной цели.</summary>
  public event Action<string>? Opened;

  /// <summary>Открыть путь панели администратора.</summary>
  public event Action<string>? AdminPathOpened;

  /// <summary>Открыть экран гостевого чата по идентификатору беседы.</summary>
  public event Action<string>? GuestConversationOpened;

  /// <summary>Открыть запись на занятие.</summary>
  public event Action<EnrollmentTarget>? EnrollmentOpened;

  /// <summary>Секция почты для сессии: она решает, как показать push почты.</summary>
  public Func<BusinessSession, Mail.UI.Host.MailSection>? MailFor { get; set; }

  /// <summary>Открыть почту на нужном сообщении.</summary>
  public event Action<MailPushTarget>? MailOpened;

  /// <summary>
  /// Built anew on each call; OnOrderAlert and the generic branch of RouteAsync use these texts to
  /// render reservation, order and lead notices.
  /// </summary>
  public static NotifyLabels Labels()
    => new() {
      ChannelReservationsName = Strings.BusinessDeviceStrings.NotifyChannelReservationsName,
      ChannelReservationsDesc = Strings.BusinessDeviceStrings.NotifyChannelReservationsDesc,
      NewReservation = Strings.BusinessDeviceStrings.NotifyNewReservation,
      CancelledReservation = Strings.BusinessDeviceStrings.NotifyCancelledReservation,
      MovedReservation = Strings.BusinessDeviceStrings.NotifyMovedReservation,
      OpenToView = Strings.BusinessDeviceStrings.NotifyOpenToView,
      ChannelOrdersName = Strings.BusinessDeviceStrings.NotifyChannelOrdersName,
      ChannelOrdersDesc = Strings.BusinessDeviceStrings.NotifyChannelOrdersDesc,
      NewOrder = Strings.BusinessDeviceStrings.NotifyNewOrder,
      OrderReady = Strings.BusinessDeviceStrings.NotifyOrderReady,
      OrderFallback = Strings.BusinessDeviceStrings.NotifyOrderFallback,
      SummaryItems = Strings.BusinessDeviceStrings.NotifySummaryItems,
      SummaryTotal = Strings.BusinessDeviceStrings.NotifySummaryTotal,
      OpenOrder = Strings.BusinessDeviceStrings.NotifyOpenOrder,
      ChannelLeadsName = Strings.BusinessDeviceStrings.NotifyChannelLeadsName,
      ChannelLeadsDesc = Strings.BusinessDeviceStrings.NotifyChannelLeadsDesc,
      NewLead = Strings.BusinessDeviceStrings.NotifyNewLead,
      LeadCallback = Strings.BusinessDeviceStrings.NotifyLeadCallback,
      LeadWebsite = Strings.BusinessDeviceStrings.NotifyLeadWebsite
    };

  /// <summary>Запустить регистрацию установки и цикл резервного inbox (цикл — один раз).</summary>
  public void Start() {
    // Not awaited; SyncAsync logs failures instead of throwing.
    SyncAsync(force: false);
    _loop ??= Task.Run(InboxLoopAsync);
  }

  /// <summary>
  /// Подключить активную сессию: её оповещения о заказах идут в уведомления.
  /// </summary>
  public void Attach(BusinessSession session) {
    // Attaching the same session again does nothing, so the handler is never doubled.
    if (ReferenceEquals(_session, session)) return;
    // The previous session is unsubscribed first, so its alerts stop once another session takes
    // over.
    if (_session is { } previous) previous.Monitor.OrderAlertRaised -= OnOrderAlert;
    _session = session;
    session.Monitor.OrderAlertRaised += OnOrderAlert;
    Start();
  }

  /// <summary>Разбор активации: true — ссылка принадлежит уведомлениям.</summary>
  public bool Activate(IEnumerable<string> args) {
    // Every argument is tried. The protocol prefix is compared case-insensitively. The result is
    // true if any one argument was accepted by Center.
    bool any = false;
    foreach (string arg in args)
      if (arg.StartsWith(PushContract.Protocol("business") + ":", StringComparison.OrdinalIgnoreCase))
        any |= Center.Activate(arg);
    return any;
  }

  /// <summary>
  /// Выход: сессия отключается от уведомлений, установка снимается с регистрации.
  /// </summary>
  public Task SignOutAsync(Func<Task> clearSession) {
    // The session is unsubscribed before the installation signs out, so no alert arrives mid
    // sign-out.
    if (_session is { } session) session.Monitor.OrderAlertRaised -= OnOrderAlert;
    _session = null;
    return Push.SignOutAsync(clearSession);
  }

  /// <summary>
  /// Оповещение монитора активной сессии — только вида по умолчанию (<c>Kind == None</c>).
  /// В активном окне toast не нужен: событие лишь помечается показанным. Иначе оно уходит
  /// обычным уведомлением, которое ведёт на конкретный заказ — как у push-сообщения.
  /// </summary>
  private void OnOrderAlert(OrderState.OrderAlert a) {
    // Other alert kinds are dropped here.
    if (a.Kind != OrderState.OrderAlert.AlertKind.None) return;
    // Blocks until the UI thread answers; without an Application the window counts as not in
    // front.
    bool foreground = System.Windows.Application.Current?.Dispatcher.Invoke(
        () => System.Windows.Application.Current.MainWindow is { } w
              && w.IsActive && w.WindowState != System.Windows.WindowState.Minimized)
      ?? false;
    // The summary can be missing, and then location, item count and total go through as null.
    CoreModels.OrderSummary? summary = _session?.Monitor.Orders.Orders
        .FirstOrDefault(o => o.OrderId == a.OrderId);
    IReadOnlyDictionary<string, string> data = BusinessPush.FromOrderAlert(
        a.OrderId, a.OrderNumber, summary?.LocationId, summary?.ItemsCount, summary?.TotalAmount);
    PushNotice? n = PushPresenter.Present(data, Labels());
    // In front, the key is only recorded, so a push or inbox copy of the same event is later
    // skipped by TryAdd in RouteAsync; a null notice still goes through RouteAsync.
    if (n is not null && foreground) {
      _presented.TryAdd(BusinessPush.DedupKey(data["type"], n));
      return;
    }
    // Not awaited and always high priority.
    _ = RouteAsync(data, high: true);
  }

  /// <summary>
  /// Checks run in a fixed order: line alert, mail, guest chat, class seat, then the generic
  /// reservation, order or lead notice; the first match posts and returns.
  /// </summary>
  private async Task RouteAsync(IReadOnlyDictionary<string, string> data, bool high, CancellationToken ct = default) {
    try {
      LineAlertNotice? lineAlert = LineAlertPush.Present(data);
      if (lineAlert is not null) {
        // A line alert already seen posts nothing at all.
        if (_presented.TryAdd(lineAlert.CollapseKey))
          await Center.PostAsync(new AppNotification {
            Data = lineAlert.LaunchData,
            Title = lineAlert.Title,
            Body = lineAlert.Body,
            CollapseKey = lineAlert.CollapseKey,
            High = true
          }, ct);
        return;
      }
      // Mail is not checked against the presented set here; PostMailAsync decides its text.
      if (Mail.UI.Core.MailPushModel.Parse(data) is { } mail) {
        await PostMailAsync(mail, ct);
        return;
      }
      if (Notify.GuestChatPush.Present(data, GuestText.NotifyTitle) is { } guest) {
        // A repeat still posts its launch data, but with title and body cleared, so it carries no
        // text.
        AppNotification notification = _presented.TryAdd(guest.DedupKey)
            ? new AppNotification {
              Data = guest.LaunchData,
              Title = guest.Title,
              Body = guest.Body,
              CollapseKey = guest.CollapseKey,
              High = true
            }
            : AppNotification.FromData(guest.LaunchData, high: high) with { Title = null, Body = null };
        await Center.PostAsync(notification, ct);
        return;
      }
      if (ClassSeatPush.Present(data, Strings.EnrollmentsStrings.Title) is { } seat) {
        AppNotification notification = _presented.TryAdd(seat.DedupKey)
            ? new AppNotification {
              Data = seat.LaunchData,
              Title = seat.Title,
              Body = seat.Body,
              CollapseKey = seat.CollapseKey,
              High = true
            }
            : AppNotification.FromData(seat.LaunchData, high: high) with { Title = null, Body = null };
        await Center.PostAsync(notification, ct);
        return;
      }
      PushNotice? notice = PushPresenter.Present(data, Labels());
      // Starts without text and gets title and body only when a notice exists and its key is new.
      // Reservations and orders are forced high, and the collapse key falls back to the data's
      // own.
      AppNotification generic = AppNotification.FromData(data, high: high) with { Title = null, Body = null };
      if (notice is not null
        && _presented.TryAdd(BusinessPush.DedupKey(data.GetValueOrDefault("type"), notice))) {
        generic = generic with {
          Title = notice.Title,
          Body = notice.Body,
          CollapseKey = BusinessPush.CollapseKey(notice) ?? generic.CollapseKey,
          High = notice.Kind is PushKind.Reservation or PushKind.Order || generic.High
        };
      }
      await Center.PostAsync(generic, ct);
    } catch (Exception ex) when (ex is not OperationCanceledException) {
      _log.Warn("notify", "уведомление не обработано", ex);
    }
  }

  /// <summary>
  /// Разместить push почты: при активной сессии секция почты сама формирует toast с учётом того,
  /// активно ли окно; без неё используются данные письма по умолчанию.
  /// </summary>
  private async Task PostMailAsync(MailPushEvent mail, CancellationToken ct) {
    // Stays null when there is no session, no MailFor or no Application; the post then uses
    // MailPushModel's defaults and no title or body.
    MailToast? toast = null;
    if (_session is { } session && MailFor is { } sectionFor)
      if (System.Windows.Application.Current is { } app)
        await app.Dispatcher.InvokeAsync(() => {
          bool foreground = app.MainWindow is { } w && w.IsActive
            && w.WindowState != System.Windows.WindowState.Minimized;
          toast = sectionFor(session).OnPush(mail, foreground);
        });
    await Center.PostAsync(new AppNotification {
      Data = toast?.LaunchData ?? MailPushModel.LaunchData(mail),
      Title = toast?.Title,
      Body = toast?.Body,
      CollapseKey = toast?.CollapseKey ?? MailPushModel.CollapseKey(mail)
    }, ct);
  }

  /// <summary>
  /// Same kind of order as RouteAsync: mail, line alert, guest chat, enrollment, lead, then
  /// reservation or order. Each target is raised on the UI thread through BeginInvoke, and nothing
  /// is raised when there is no Application.
  /// </summary>
  private void OnActivated(NotificationActivation a) {
    if (MailPushModel.TargetOf(a.Data) is { } mailTarget) {
      System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => MailOpened?.Invoke(mailTarget)));
      return;
    }
    if (LineAlertPush.Matches(a.Data)) {
      // The raw link passes through SafeAdminPath before it reaches subscribers.
      string path = LineAlertPush.SafeAdminPath(a.Data.GetValueOrDefault("link"));
      System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => AdminPathOpened?.Invoke(path)));
      return;
    }
    if (GuestChatPush.Matches(a.Data)) {
      string conversation = GuestChatPush.ConversationOf(a.Data);
      System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => GuestConversationOpened?.Invoke(conversation)));
      return;
    }
    if (ClassEnrollments.Target(a.Data) is { } enrollment) {
      System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => EnrollmentOpened?.Invoke(enrollment)));
      return;
    }
    if (PushPresenter.IsLead(a.Data)) {
      string leadLink = Leads.Leads.PushPath(a.Data, PushPresenter.LeadAdminPath(a.Data));
      System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => LeadOpened?.Invoke(leadLink)));
      return;
    }
    string entity = a.Type ?? "";
    // Example: type "reservation:42" gives kind "booking" and reads "reservationId"; type
    // "order:7" gives "order" and reads "orderId"; any other type gives a null kind and a null
    // link.
    string? kind = entity.StartsWith("reservation:", StringComparison.Ordinal) ? "booking"
        : entity.StartsWith("order:", StringComparison.Ordinal) ? "order" : null;
    // Бронь и заказ переходят через общий DeepLink; зал из payload запоминается для брони.
    string? locationId = a.Data.GetValueOrDefault("locationId");
    string? idPayload = kind is null ? null
        : a.Data.GetValueOrDefault(kind == "booking" ? "reservationId" : "orderId");
    if (kind == "booking") {
      // Called even when the id is missing, so the shared deep link gets that empty value too.
      PushDeepLink.Shared.SetReservation(idPayload);
      // Stored only when both id and location are present; TakeReservationLocation removes it on
      // first read.
      if (!string.IsNullOrWhiteSpace(idPayload) && locationId is { Length: > 0 })
        lock (_reservationLocations) _reservationLocations[idPayload!] = locationId;
    } else if (kind == "order") PushDeepLink.Shared.SetOrder(idPayload);
    string? link = kind is null || string.IsNullOrWhiteSpace(idPayload) ? null
        : $"braretec://{kind}/{Uri.EscapeDataString(idPayload)}";
    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => Opened?.Invoke(link)));
  }

  /// <summary>
  /// Not awaited by callers; only non-cancellation failures are logged.
  /// </summary>
  private async Task SyncAsync(bool force) {
    try {
      var result = await Push.SyncAsync(force, _life.Token);
      _log.Info("push", $"регистрация: {result}");
    } catch (Exception ex) when (ex is not OperationCanceledException) {
      _log.Warn("push", "регистрация установки не удалась", ex);
    }
  }

  private static readonly TimeSpan InboxEvery = TimeSpan.FromMinutes(1);

  private static readonly GuestChatText GuestText = new(key => Strings.GuestChatStrings.Table.Get(key));

  /// <summary>Резервный опрос inbox: раз в минуту новые записи проходят тот же маршрут, что и push.</summary>
  private async Task InboxLoopAsync() {
    // Each pass polls only when signed in, routes every returned item through RouteAsync in order,
    // then waits InboxEvery; a failed pass is logged and the next pass runs.
    while (!_life.IsCancellationRequested) {
      try {
        if (await _auth.Sessions.IsSignedInAsync(_life.Token))
          foreach (InboxEvent item in await Push.RefreshInboxAsync(5, _life.Token)) {
            AppNotification notification = AppNotification.FromInbox(item);
            // Copied into a writable ordinal dictionary so title and body can be added; TryAdd
            // keeps any title or body key the payload already has.
            var data = new Dictionary<string, string>(notification.Data, StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(notification.Title)) data.TryAdd("title", notification.Title!);
            if (!string.IsNullOrEmpty(notification.Body)) data.TryAdd("body", notification.Body!);
            await RouteAsync(data, notification.High, _life.Token);
          }
      } catch (OperationCanceledException) when (_life.IsCancellationRequested) {
        break;
      } catch (Exception ex) {
        _log.Warn("push", "inbox не прочитан", ex);
      }
      // Dispose cancelling the delay ends the loop at once instead of after the minute.
      try { await Task.Delay(InboxEvery, _life.Token); }
      catch (OperationCanceledException) { break; }
    }
  }

  /// <summary>
  /// Gives null when signed out or when the owner or user sub is empty.
  /// </summary>
  private async Task<PushIdentity?> IdentityAsync(CancellationToken ct) {
    if (!await _auth.Sessions.IsSignedInAsync(ct)) return null;
    string? owner = await _auth.Sessions.CurrentOwnerIdAsync(ct);
    string? sub = await _auth.Sessions.CurrentUserSubAsync(ct);
    if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(sub)) return null;
    BrandInfo brand = _auth.Sessions.Brand;
    return PushIdentity.Of(SyncRuntime.CloudOf(brand), brand.Domain, owner, sub);
  }

  public void Dispose() { _life.Cancel(); _wns?.Dispose(); }

  /// <summary>
  /// Drops every show and remove. It is used after toast setup fails, and for the WNS inbox so WNS
  /// messages are shown only by Center after routing.
  /// </summary>
  private sealed class NullPresenter : INotificationPresenter {
    public void Show(string toastXml, string tag, string group, DateTimeOffset? expiresAt) { }

    public void Remove(string tag, string group) { }
  }
}
