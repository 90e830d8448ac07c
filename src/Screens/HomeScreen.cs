/*
 * Builds the main back-office screen: a tab shell whose section views are created on first visit
 * and cached, a shared strip of section actions, and a stack of sync and notice banners. Selecting
 * a tab goes through the navigation shell's SelectionChanged into ShowTab, which builds or
 * refreshes the view and then redraws the strip. Session events only queue a redraw, and
 * QueueChrome merges a burst of them into one RenderChrome on the dispatcher. Those handlers are
 * attached on Loaded and detached on Unloaded. Width changes trigger a redraw only when the number
 * of actions that fit changes, and actions that don't fit fold into a "more" menu.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Orders.Confirm;
using Garvora.UI.Controls;
using Garvora.UI.Navigation;
using Garvora.UI.Theme;

namespace BrareTec.Screens;

using Orders = Garvora.Orders;
using Sync = Garvora.Sync;

/// <summary>
/// Главный экран: вкладки разделов, общая панель действий и баннеры синхронизации.
/// Действия не пропадают: переполненная строка сворачивается в «ещё».
/// </summary>
public sealed class HomeScreen : UserControl
{
    /// <summary>
    /// The tab last passed to ShowTab; RenderChrome and OnResized read it to decide whether the
    /// location switcher takes space.
    /// </summary>
    private AdminHomeTab _tab;
    private readonly NavigationShell _nav = new();
    private readonly StackPanel _banners = new();
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// One view per tab, built on first visit and kept, so a view keeps its state across switches.
    /// </summary>
    private readonly Dictionary<AdminHomeTab, FrameworkElement> _views = new();
    /// <summary>
    /// True while a RenderChrome is already queued on the dispatcher, so further requests in the
    /// same burst are dropped.
    /// </summary>
    private bool _queued;

    /// <summary>Id of the tab opened first when the screen loads with nothing selected.</summary>
    public string? InitialTab { get; set; }
    /// <summary>An order to open once the Orders tab shows.</summary>
    private string? _pendingOrderId;

    /// <summary>Switches to Orders and opens the named order there.</summary>
    public void OpenOrderById(string orderId)
    {
        // Stored before selecting so that ShowTab, when the selection change reaches it, passes
        // the id to the pane; the direct call below covers an Orders pane that already exists.
        _pendingOrderId = orderId;
        _nav.Select(AdminHomeTabs.TestId(AdminHomeTab.Orders));
        if (_pendingOrderId is not null && _views.TryGetValue(AdminHomeTab.Orders, out FrameworkElement? panel) && panel is OrdersPane orders)
        {
            orders.OpenPending(orderId);
            _pendingOrderId = null;
        }
    }
    /// <summary>
    /// How many section actions fit the current width; int.MaxValue until the first render, meaning
    /// "all fit".
    /// </summary>
    private int _fit = int.MaxValue;
    /// <summary>
    /// Number of section actions at the last render; OnResized uses it before any render has
    /// happened, hence a starting value.
    /// </summary>
    private int _sectionCount = 7;
    private readonly VoiceUi.BusinessVoice _voice;

    public HomeScreen(BusinessWindow window, BusinessSession session)
    {
        Window  = window;
        Session = session;
        Scaffold = new ScreenScaffold { Title = "BrareTec", Actions = _actions, Banners = _banners };
        foreach (AdminHomeTab tab in AdminHomeTabs.All)
        {
            // Each tab gets its TestId, label and a fixed key; Phone reuses the SIP title, and the
            // default arm covers Account and any other tab value.
            _nav.Items.Add(new NavItem(AdminHomeTabs.TestId(tab), tab switch
            {
                AdminHomeTab.Menu      => BusinessStrings.NavMenu,
                AdminHomeTab.Labels    => BusinessStrings.NavLabels,
                AdminHomeTab.Codes     => BusinessStrings.NavCodes,
                AdminHomeTab.Locations => BusinessStrings.NavLocations,
                AdminHomeTab.Orders    => BusinessStrings.NavOrders,
                AdminHomeTab.Phone     => BusinessStrings.SipTitle,
                _                      => BusinessStrings.NavAccount,
            }, tab switch
            {
                AdminHomeTab.Menu      => "menu",
                AdminHomeTab.Labels    => "labels",
                AdminHomeTab.Codes     => "codes",
                AdminHomeTab.Locations => "locations",
                AdminHomeTab.Orders    => "orders",
                AdminHomeTab.Phone     => "phone",
                _                      => "account",
            }));
        }
        // Maps the selected item's TestId back to its tab, so nav items and tabs are linked only
        // by TestId.
        _nav.SelectionChanged += (_, change) => ShowTab(AdminHomeTabs.All.FirstOrDefault(t => AdminHomeTabs.TestId(t) == change.Item2?.TestId));
        // Empty placeholder until the first ShowTab swaps in a real view.
        _nav.Content = new ContentControl();
        _voice = VoiceUi.BusinessVoice.For(session);
        // The voice layer wraps the tab shell, and whatever Attach returns becomes the scaffold
        // body.
        Scaffold.Content = _voice.Attach(this, _nav);
        Content = Scaffold;
        SizeChanged += (_, _) => OnResized();
        // QueueChrome is the callback here too, so mail header changes redraw the strip like other
        // session events.
        Mail.BusinessMail.HeaderWatch(this, window, session, QueueChrome);

        // Subscribing on Loaded and unsubscribing on Unloaded keeps exactly one subscription per
        // event even when WPF loads the control more than once.
        Loaded += (_, _) =>
        {
            Session.LocationsChanged += QueueChrome;
            Session.SyncStatus.PropertyChanged += OnSync;
            Session.Monitor.NoticesChanged += OnNotices;
            Session.Monitor.OrderAlertRaised += OnAlert;
            if (_nav.SelectedItem is null)
            {
                // InitialTab is compared with the tab Id, not the TestId; a null or unknown value
                // opens Menu.
                AdminHomeTab first = AdminHomeTabs.All.FirstOrDefault(t => AdminHomeTabs.Id(t) == InitialTab, AdminHomeTab.Menu);
                _nav.Select(AdminHomeTabs.TestId(first));
            }
            // Drawn here as well because the selection above is skipped when a tab is already
            // selected.
            RenderChrome();
        };
        Unloaded += (_, _) =>
        {
            Session.LocationsChanged -= QueueChrome;
            Session.SyncStatus.PropertyChanged -= OnSync;
            Session.Monitor.NoticesChanged -= OnNotices;
            Session.Monitor.OrderAlertRaised -= OnAlert;
        };
    }

    public void Toast(string text, string? action = null, Action? onAction = null)
        => GarvoraToasts.Show(Scaffold, text, action, onAction);

    /// <summary>Toasts a settled command's outcome — the local commit's message, or the core's own text when we didn't own it.</summary>
    public void ToastResult(Garvora.Core.Models.SignalResult r, string? success = null)
        => Toast(Garvora.Core.Signal.SignalResults.IsConfirmed(r) && success is not null ? success
            : Sync.SyncFeedback.Message(r, Session.SyncStatus.Strings));

    public BusinessWindow    Window    { get; }
    public BusinessSession    Session    { get; }
    public ScreenScaffold     Scaffold   { get; }

    private void ShowTab(AdminHomeTab? tab)
    {
        if (tab is not { } shown) return;
        _tab = shown;
        // The voice layer is told about every switch, cached or new, by tab Id.
        _voice.OnTab(AdminHomeTabs.Id(shown));
        if (!_views.TryGetValue(shown, out FrameworkElement? content))
        {
            content = shown switch
            {
                AdminHomeTab.Menu      => new MenuView(this),
                AdminHomeTab.Labels    => new LabelsView(this),
                AdminHomeTab.Codes     => new CodesView(this),
                AdminHomeTab.Locations => new LocationsView(this),
                AdminHomeTab.Orders    => new OrdersPane(this),
                AdminHomeTab.Phone     => new PhoneView(this),
                _                      => new AccountView(this),
            };
            _views[shown] = content;
        }
        else if (content is IRefreshable stale) stale.Refresh();   // reopen == refresh
        _nav.Content = content;
        // A new or cached Orders pane receives the pending order once, the next time Orders is shown.
        if (shown == AdminHomeTab.Orders && _pendingOrderId is { } pending && content is OrdersPane pane)
        {
            pane.OpenPending(pending);
            _pendingOrderId = null;
        }
        // Redrawn because the strip depends on the tab: the location switcher appears only on
        // Menu.
        RenderChrome();
    }

    /// <summary>
    /// A view's own action reaching another tab. Re-entering the tab we are already
    /// on refreshes it, the same as reopening it.
    /// </summary>
    internal void OpenTab(AdminHomeTab tab)
    {
        // Otherwise the change goes through the nav selection, which reaches ShowTab through
        // SelectionChanged.
        if (_tab == tab && _views.TryGetValue(tab, out FrameworkElement? shown) && shown is IRefreshable live)
        { live.Refresh(); return; }
        _nav.Select(AdminHomeTabs.TestId(tab));
    }

    /// <summary>Fetch <paramref name="tab"/> again if it has already been visited —
    /// a mutation there whose own echo arrives on another tab and is dropped, so that
    /// tab would otherwise show its pre-change truth until re-entered.</summary>
    internal void RefreshTab(AdminHomeTab tab)
    {
        // Tabs never visited are left alone; they fetch fresh data when first built.
        if (_views.TryGetValue(tab, out FrameworkElement? shown) && shown is IRefreshable live)
            live.Refresh();
    }

    private void OnSync(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => QueueChrome();
    private void OnNotices(IReadOnlyList<UnconfirmedNotice> _) => QueueChrome();

    /// <summary>Coalesces chrome rebuilds into one dispatcher pass.</summary>
    private void QueueChrome()
    {
        // Example: a sync status change, a notices change and a locations change in one pass queue
        // a single RenderChrome.
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before rendering, so a change raised during the render queues
            // another pass instead of being lost.
            _queued = false;
            RenderChrome();
        });
    }

    /// <summary>
    /// A new customer order or waiter call, raised off the UI thread; the toast opens
    /// straight onto that order.
    /// </summary>
    private void OnAlert(Orders.State.OrderAlert a) => Dispatcher.BeginInvoke(() =>
    {
        // A blank QR name falls back to the raw QR code; a null code leads to the order number
        // being shown instead.
        string code = string.IsNullOrWhiteSpace(a.QrCodeName) ? a.QrCode : a.QrCodeName;
        string line = a.Kind == Orders.State.OrderAlert.AlertKind.WaiterCall
            ? $"🔔 {code ?? "#" + a.OrderNumber} — {Orders.Logic.WaiterCalls.ReasonLabel(a.Reason, Session.Monitor.Strings)}"
            : $"{OrdersStrings.StatusNew} · {OrdersStrings.OrderNumber}{a.OrderNumber}{(code == null ? "" : " · " + code)}";
        // The toast's action switches to Orders and opens the alerted order.
        Toast(line, BusinessStrings.NavOrders, () => OpenOrderById(a.OrderId));
    });

    /// <summary>
    /// Rebuild the universal strip: the location switcher on the left, section
    /// actions on the right, then the banners.
    /// </summary>
    private void RenderChrome()
    {
        // The strip is rebuilt from scratch each time, so no element survives from a previous
        // render.
        _actions.Children.Clear();
        // The switcher appears only on the Menu tab and only when the session has at least one
        // location.
        bool multi = _tab == AdminHomeTab.Menu && Session.Locations.Count > 0;
        if (multi) _actions.Children.Add(LocationSwitcher());
        List<UIElement> section = SectionActions().ToList();
        _sectionCount = section.Count;
        // Example: 900px wide with no switcher gives floor((900−220)/52)=13, so ten to twelve
        // actions all show; 600px with the switcher gives floor((600−450)/52)=2.
        _fit = ActionsFit(section.Count, multi);
        if (_fit >= section.Count)
            foreach (UIElement element in section) _actions.Children.Add(element);
        else
        {
            // With a fit of 2, keep is 1: the first action shows and the rest go into «…»; a fit
            // of 0 puts every action in the menu.
            int keep = Math.Max(0, _fit - 1);                       // one slot for «…»
            foreach (UIElement element in section.Take(keep)) _actions.Children.Add(element);
            _actions.Children.Add(MoreButton(section.Skip(keep).ToList(),
                MenuLabels.ForLocale(Session.Locale).ItemActions));
        }

        _banners.Children.Clear();
        if (Session.SyncStatus.Banner is { } banner)
        {
            // The badge counts both waiting and failed items.
            int undone = Session.SyncStatus.Status.Waiting + Session.SyncStatus.Status.Failed;
            _banners.Children.Add(new StateBanner
            {
                Kind    = banner.Tone == Sync.SyncBannerTone.Danger ? StateBannerKind.Error : StateBannerKind.Warning,
                Text    = banner.Text,
                Count   = undone,
                Command = new RelayCommand(() =>
                {
                    // Request-shaped changes are not replayed; everything else is
                    // genuine work and retried.
                    foreach (Sync.SyncQueueItem item in Session.SyncStatus.Items.Where(i => i.Kind is not (Sync.SyncQueueKind.Payment or Sync.SyncQueueKind.OrderLifecycle)))
                        _ = Session.SyncStatus.RetryAsync(item);
                    Session.Sync.Kick();
                }),
            }.TestId("offline-queue-bar"));
        }

        // Customer-order notices that could not be confirmed — actionable, never
        // auto-dismissed.
        foreach (UnconfirmedNotice n in Session.Monitor.Notices)
            _banners.Children.Add(Notice(n));
    }

    /// <summary>Actions that fit at 52px each, after the fixed chrome and the
    /// switcher when it takes space.</summary>
    private int ActionsFit(int count, bool switcher)
    {
        // Before the first layout the width is 0, so every action is reported as fitting; the
        // SizeChanged that follows recomputes this.
        if (ActualWidth <= 0) return count;
        // 220px of fixed chrome, 230px more for the switcher, then 52px per action.
        double overhead = 220 + (switcher ? 230 : 0);
        return (int)Math.Max(0, Math.Floor((ActualWidth - overhead) / 52));
    }

    private void OnResized()
    {
        bool multi = _tab == AdminHomeTab.Menu && Session.Locations.Count > 0;
        // Both sides are capped at the action count, so widths where everything fits compare
        // equal; a fit of 13 against 15 with 11 actions changes nothing.
        if (Math.Min(ActionsFit(_sectionCount, multi), _sectionCount) != Math.Min(_fit, _sectionCount)) RenderChrome();
    }

    /// <summary>
    /// Сворачивает хвост панели действий. Строим меню из тех же кнопок, не копируя их
    /// обработчики — один источник правды остаётся тем, что показан.
    /// </summary>
    private static Button MoreButton(IReadOnlyList<UIElement> hidden, string moreLabel)
    {
        // Its click does nothing here; the handler that opens the menu is attached below.
        Button more = Ux.IconButton("\uE712", moreLabel, "home-more", () => { });
        ContextMenu menu = new();
        foreach (UIElement element in hidden)
        {
            // Hidden elements with no button inside are left out of the menu.
            if (FindButton(element) is not { } button) continue;
            // The menu item takes its label and test id from the button's automation name and id.
            MenuItem item = new() { Header = AutomationProperties.GetName(button), MinHeight = Ux.Touch };
            string? id = AutomationProperties.GetAutomationId(button);
            if (!string.IsNullOrEmpty(id)) item.TestId(id);
            // Raising Click on the original button runs that button's own handlers, so the menu
            // holds no copy of them.
            item.Click += (_, _) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
            menu.Items.Add(item);
        }
        more.ContextMenu = menu;
        // PlacementTarget is set so the menu opens at the button rather than at the mouse.
        more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
        return more;
    }

    /// <summary>
    /// Searches depth-first through panels, decorators and content controls and returns the first
    /// button found, or null.
    /// </summary>
    private static Button? FindButton(object? element) => element switch
    {
        Button button                     => button,
        Panel panel                       => panel.Children.Cast<object?>().Select(FindButton).FirstOrDefault(x => x is not null),
        Decorator decorator               => FindButton(decorator.Child),
        ContentControl contentControl     => FindButton(contentControl.Content),
        _                                 => null,
    };

    /// <summary>
    /// Universal strip actions, each a single control — no drill-in sub-menu.
    /// Account lives in the tab strip alone, so it gets no strip entry.
    /// </summary>
    private IEnumerable<UIElement> SectionActions()
    {
        // Yield order is strip order; overflow keeps the first entries and moves the tail into
        // «…».
        yield return Screens.Consultant.ConsultantEntry.Create(this);
        yield return Ux.IconButton("\uE7B8", Garvora.Tsd.Strings.TsdShellStrings.ModeTitle, "home-open-tsd", () => Tsd.BusinessTsd.Open(Window, Session, "restaurant"));
        yield return Chat.GuestInboxEntry.Create(this);
        yield return Leads.LeadsHub.Entry(Window, Session);
        yield return Reservations.ReservationsHub.Entry(Window, Session);
        yield return Enrollments.EnrollmentsHub.Entry(Window, Session);
        yield return Ux.IconButton("\uE716", BusinessStrings.CustomersTitle, "nav-customers", () => Window.Push(new Screens.Customers.CustomersScreen(Session), "customers"));
        yield return Ux.IconButton("\uE779", BusinessStrings.StaffTitle, "nav-staff", () => Window.Push(new Screens.Staff.StaffScreen(this), "staff"));
        yield return Ux.IconButton("\uE9D2", BusinessStrings.AnalyticsTitle, "nav-analytics", () => Window.Push(new Screens.Analytics.AnalyticsScreen(this), "analytics"));
        yield return Ux.IconButton("\uE9D5", BusinessStrings.TasksTitle, "nav-shift-tasks", () => Window.Push(new Screens.Tasks.ShiftTasksScreen(this), "shift-tasks"));
        // The floor is built in AdminWeb, so this opens its editor in the browser —
        // only for business types that have a floor plan.
        if (Session.Selected is { } here && Orders.Hall.FloorPlanEditorLink.HasFloorPlan(here.BusinessType))
            yield return Ux.IconButton(
                "\uECA5",
                Orders.Hall.FloorPlanEditorLink.IsHotel(here.BusinessType) ? BusinessStrings.LocFloorPlanHotel : BusinessStrings.LocFloorPlanHall,
                "nav-floor-plan",
                () =>
                {
                    // When no URL can be made, or no browser opens it, the click does nothing.
                    if (Orders.Hall.FloorPlanEditorLink.Url(Session.Brand.AdminWebBase, Session.Locale, here.Id) is { } url)
                        External.Open(url);
                });
        // Mail adds an entry only when Entry returns one, so the action count is not fixed.
        if (Mail.BusinessMail.Entry(Window, Session) is { } mail) yield return mail;
    }

    private UIElement LocationSwitcher()
    {
        string chipName = Session.Selected?.DisplayName ?? BusinessStrings.ChooseLocation;
        // The chip's own click does nothing; a handler below opens the list.
        Button chip = Ux.Button(chipName + "  ▾", "location-switcher", () => { });
        ContextMenu menu = new();
        foreach (LocationInfo loc in Session.Locations)
        {
            MenuItem item = new()
            {
                Header    = loc.DisplayName + (loc.Active ? "" : " (" + BusinessStrings.Archived + ")"),
                MinHeight = Ux.Touch,
                IsChecked = loc.Id == Session.Selected?.Id,
            };
            // Only asks the session to switch; the strip itself is not redrawn here.
            item.Click += (_, _) => Session.SelectLocation(loc);
            menu.Items.Add(item);
        }
        chip.ContextMenu = menu;
        chip.Click += (_, _) => { menu.PlacementTarget = chip; menu.IsOpen = true; };
        chip.Margin = new Thickness(0, 0, 8, 0);
        return chip;
    }

    /// <summary>
    /// A customer-order notice that could not be confirmed, actionable: Retry when the
    /// notice offers one, Dismiss acknowledges it. None auto-dismiss.
    /// </summary>
    private UIElement Notice(UnconfirmedNotice n)
    {
        StackPanel actions = Ux.Row();
        // Retry is offered only when the notice carries a retry; Dismiss is always present.
        if (n.Retry is not null)
            actions.Children.Add(Ux.Button(BusinessStrings.Retry, "unconfirmed-retry-" + n.Id,
                () => Session.Monitor.RetryNotice(n.Id)));
        Button dismiss = Ux.Button(OrdersStrings.NoticeDismiss, "unconfirmed-dismiss-" + n.Id,
            () => Session.Monitor.DismissNotice(n.Id));
        dismiss.Margin = new Thickness(6, 0, 0, 0);
        actions.Children.Add(dismiss);
        Border card = new()
        {
            Background      = Ux.Rgb(14427686, 0.10),
            BorderBrush     = Ux.Rgb(14427686, 0.50),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(12, 6, 6, 6),
            Margin          = new Thickness(12, 4, 12, 4),
            Child           = Ux.Split(Ux.Text("⚠ " + n.Shown, "Garvora.Text.Body", Ux.Rgb(12131356, 1), false, true), actions),
        };
        // The group id includes the notice id, so each card and its buttons can be told apart.
        return Ux.Group("unconfirmed-notice-" + n.Id, card, n.Shown);
    }
}
