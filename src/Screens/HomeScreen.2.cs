/*
 * Hosts the admin home: a navigation shell whose selection builds each section view on first
 * visit, caches it and refreshes it on later visits, inside a scaffold that holds the action strip
 * and banners. Session events for locations, sync status, notices and order alerts are attached
 * only while the screen is loaded. They all funnel into QueueChrome, which collapses them into one
 * RenderChrome on the dispatcher. RenderChrome rebuilds the strip and banners from _tab and
 * session state each time. Order alerts become toasts whose action goes through OpenOrderById,
 * which passes an order id to the Orders pane either at once or when ShowTab first creates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Screens.Chat;
using BrareTec.Screens.Analytics;
using BrareTec.Screens.Consultant;
using BrareTec.Screens.Customers;
using BrareTec.Screens.Staff;
using BrareTec.Screens.Tasks;
using BrareTec.Screens.Tsd;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using BrareTec.VoiceUi;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.UI.Controls;
using Garvora.UI.Navigation;
using Garvora.Orders.Confirm;
using Garvora.Orders.State;
using Garvora.Orders.Logic;
using Garvora.Sync;
using Garvora.Tsd.Strings;

namespace BrareTec.Screens;

/// <summary>The tabbed home: a vertical navigation with the location switcher and
/// the section shortcuts as its action strip. One queue banner and the
/// unconfirmed-write notices sit above the sections, so a dropped write is never
/// buried inside one.</summary>
public sealed class HomeScreen : UserControl
{
    public BusinessWindow Window { get; }
    public BusinessSession Session { get; }
    public ScreenScaffold Scaffold { get; }

    /// <summary>A deep link to a section; normal use starts on Menu.</summary>
    public string? InitialTab { get; set; }

    /// <summary>
    /// Holds the enum's default value until ShowTab runs; RenderChrome reads it to decide on the
    /// location switcher, and OpenTab reads it to spot a reselect.
    /// </summary>
    private AdminHomeTab _tab;
    private readonly NavigationShell _nav = new();
    private readonly StackPanel _banners = new();
    private readonly StackPanel _actions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    /// <summary>
    /// Each view is built once and then reused, so state held inside a view survives switching
    /// tabs.
    /// </summary>
    private readonly Dictionary<AdminHomeTab, FrameworkElement> _views = [];
    /// <summary>
    /// True while a render is already posted; it is cleared inside the posted callback before
    /// rendering, so changes made during the render can queue one more pass.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// An order id waiting for an Orders pane that was not built yet when OpenOrderById ran;
    /// ShowTab hands it over and clears it.
    /// </summary>
    private string? _pendingOrderId;
    private readonly BusinessVoice _voice;

    public HomeScreen(BusinessWindow window, BusinessSession session)
    {
        Window = window;
        Session = session;
        Scaffold = new ScreenScaffold { Title = "BrareTec", Actions = _actions, Banners = _banners };
        // Each nav item is keyed by the tab's test id, which the SelectionChanged handler below
        // uses to map the item back to a tab; any tab not named in the switches gets the Account
        // strings.
        foreach (var tab in AdminHomeTabs.All)
            _nav.Items.Add(new NavItem(AdminHomeTabs.TestId(tab), tab switch
            {
                AdminHomeTab.Menu => BusinessStrings.NavMenu,
                AdminHomeTab.Labels => BusinessStrings.NavLabels,
                AdminHomeTab.Codes => BusinessStrings.NavCodes,
                AdminHomeTab.Locations => BusinessStrings.NavLocations,
                AdminHomeTab.Orders => BusinessStrings.NavOrders,
                AdminHomeTab.Phone => BusinessStrings.SipTitle,
                _ => BusinessStrings.NavAccount,
            }, tab switch
            {
                AdminHomeTab.Menu => "menu",
                AdminHomeTab.Labels => "labels",
                AdminHomeTab.Codes => "codes",
                AdminHomeTab.Locations => "locations",
                AdminHomeTab.Orders => "orders",
                AdminHomeTab.Phone => "phone",
                _ => "account",
            }));
        _nav.SelectionChanged += (_, e) => ShowTab(AdminHomeTabs.All
            .FirstOrDefault(t => AdminHomeTabs.TestId(t) == e.Item2?.TestId));
        _nav.Content = new ContentControl();
        _voice = BusinessVoice.For(session);
        Scaffold.Content = _voice.Attach(this, _nav);
        Content = Scaffold;
        // Handlers are attached on Loaded and detached on Unloaded in matching pairs, so the
        // session raises events into this screen only while it is in the visual tree, and a reload
        // attaches them again.
        Loaded += (_, _) =>
        {
            Session.LocationsChanged += QueueChrome;
            Session.SyncStatus.PropertyChanged += OnSync;
            Session.Monitor.NoticesChanged += OnNotices;
            Session.Monitor.OrderAlertRaised += OnAlert;
            // Only a load with nothing selected picks a tab, so a later reload keeps the user's
            // tab; InitialTab is matched against each tab's Id and falls back to Menu when none
            // matches.
            if (_nav.SelectedItem == null)
            {
                var first = AdminHomeTabs.All.FirstOrDefault(t => AdminHomeTabs.Id(t) == InitialTab, AdminHomeTab.Menu);
                _nav.Select(AdminHomeTabs.TestId(first));
            }
            // Renders at once instead of queuing, so the strip and banners are filled on load even
            // before any session event arrives.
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

    /// <summary>A confirmation at the bottom — view-owned controls use this so a
    /// host always hears back.</summary>
    public void Toast(string text, string? action = null, Action? onAction = null)
        => GarvoraToasts.Show(Scaffold, text, action, onAction);

    /// <summary>The success text for a confirmed write, otherwise what the sync
    /// feedback says happened.</summary>
    public void ToastResult(SignalResult r, string? success = null)
        => Toast(SignalResults.IsConfirmed(r) && success != null ? success : SyncFeedback.Message(r, Session.SyncStatus.Strings));

    /// <summary>A waiter-call toast's action opens the Orders tab on that order.</summary>
    public void OpenOrderById(string orderId)
    {
        // Set before selecting, so that ShowTab, when the selection runs it, can pass the id to a
        // pane it has just built.
        _pendingOrderId = orderId;
        _nav.Select(AdminHomeTabs.TestId(AdminHomeTab.Orders));
        // When the pane is already cached, the order opens here directly, which covers the case
        // where the selection did not run ShowTab.
        if (_views.TryGetValue(AdminHomeTab.Orders, out var o) && o is OrdersPane orders)
        {
            orders.OpenPending(orderId);
            _pendingOrderId = null;
        }
    }

    private void ShowTab(AdminHomeTab? tab)
    {
        if (tab is not { } t) return;
        _tab = t;
        _voice.OnTab(AdminHomeTabs.Id(t));
        // A first visit builds the view; on a revisit only views that implement IRefreshable are
        // refreshed, and the others are shown as they were left.
        if (!_views.TryGetValue(t, out var view))
        {
            view = t switch
            {
                AdminHomeTab.Menu => new MenuView(this),
                AdminHomeTab.Labels => new LabelsView(this),
                AdminHomeTab.Codes => new CodesView(this),
                AdminHomeTab.Locations => new LocationsView(this),
                AdminHomeTab.Orders => new OrdersPane(this),
                AdminHomeTab.Phone => new PhoneView(this),
                _ => new AccountView(this),
            };
            _views[t] = view;
        }
        else if (view is IRefreshable r) r.Refresh();

        _nav.Content = view;
        // The pending id is delivered once the pane is the shown content, then cleared so later
        // visits to Orders do not reopen it.
        if (t == AdminHomeTab.Orders && _pendingOrderId is { } id && view is OrdersPane op)
        {
            op.OpenPending(id);
            _pendingOrderId = null;
        }
        // The strip depends on the tab, since the location switcher appears only on Menu.
        RenderChrome();
    }

    internal void OpenTab(AdminHomeTab tab)
    {
        // Reselecting the current refreshable tab refreshes it in place; in every other case,
        // including a current tab whose view is not refreshable, the tab is selected through the
        // nav.
        if (_tab == tab && _views.TryGetValue(tab, out var view) && view is IRefreshable r)
            r.Refresh();
        else
            _nav.Select(AdminHomeTabs.TestId(tab));
    }

    internal void RefreshTab(AdminHomeTab tab)
    {
        // Tabs never visited are skipped, because their first visit builds a fresh view anyway.
        if (_views.TryGetValue(tab, out var v) && v is IRefreshable r) r.Refresh();
    }

    private void OnSync(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => QueueChrome();
    private void OnNotices(IReadOnlyList<UnconfirmedNotice> _) => QueueChrome();

    /// <summary>One refresh per burst of changes.</summary>
    private void QueueChrome()
    {
        // Three sync changes in one burst post a single render: the first sets _queued and the
        // next two return here.
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _queued = false;
            RenderChrome();
        });
    }

    /// <summary>A new order — or a waiter asking someone to come — raises the
    /// shared toast. The action opens the Orders tab on that order.</summary>
    private void OnAlert(OrderAlert a) => Dispatcher.BeginInvoke(() =>
    {
        // A blank name falls back to the QR code, for example name "" and code "T5" give "T5"; if
        // both are missing, who stays null.
        var who = string.IsNullOrWhiteSpace(a.QrCodeName) ? a.QrCode : a.QrCodeName;
        // A waiter call shows a bell, who (or "#" plus the order number) and the reason label; any
        // other alert shows the new-order status and number, adding who only when it is known.
        var line = a.Kind == OrderAlert.AlertKind.WaiterCall
            ? "🔔 " + (who ?? "#" + a.OrderNumber) + " — " + WaiterCalls.ReasonLabel(a.Reason, Session.Monitor.Strings)
            : $"{OrdersStrings.StatusNew} · {OrdersStrings.OrderNumber}{a.OrderNumber}{(who == null ? "" : " · " + who)}";
        // The whole body runs through the dispatcher, so the toast is built on the UI thread
        // whatever thread raised the alert.
        Toast(line, BusinessStrings.NavOrders, () => OpenOrderById(a.OrderId));
    });

    private void RenderChrome()
    {
        // Both panels are emptied before they are filled, so repeated renders never stack
        // duplicate controls.
        _actions.Children.Clear();
        // The switcher appears only on the Menu tab and only when there is at least one location.
        if (_tab == AdminHomeTab.Menu && Session.Locations.Count > 0) _actions.Children.Add(LocationSwitcher());
        foreach (var a in SectionActions()) _actions.Children.Add(a);
        _banners.Children.Clear();
        if (Session.SyncStatus.Banner is { } b)
        {
            // The badge count sums both queues, for example 2 waiting and 1 failed give 3.
            var open = Session.SyncStatus.Status.Waiting + Session.SyncStatus.Status.Failed;
            _banners.Children.Add(new StateBanner
            {
                Kind = b.Tone == SyncBannerTone.Failed
                    ? Garvora.UI.Theme.StateBannerKind.Error
                    : Garvora.UI.Theme.StateBannerKind.Pending,
                Text = b.Text, Count = open,
                // Retry resends the parked writes (not the location and phone
                // ones), then kicks the sync.
                Command = new RelayCommand(() =>
                {
                    // Retries are started without being awaited, so Kick runs right after they are
                    // launched, not after they finish.
                    foreach (var item in Session.SyncStatus.Items.Where(i => i.Kind is not (
                        SyncQueueKind.Locations or SyncQueueKind.Phone)))
                        _ = Session.SyncStatus.RetryAsync(item);
                    Session.Sync.Kick();
                }),
            }.TestId("offline-queue-bar"));
        }
        // Each unconfirmed notice gets its own banner below the sync banner, in the monitor's
        // order.
        foreach (var n in Session.Monitor.Notices) _banners.Children.Add(Notice(n));
    }

    /// <summary>The section icon row — consultant first, then the tools.</summary>
    private IEnumerable<UIElement> SectionActions()
    {
        // The yield order fixes the strip order, and each render creates new button instances.
        yield return ConsultantEntry.Create(this);
        yield return Ux.IconButton("\uE7B8", TsdShellStrings.ModeTitle, "home-open-tsd",
            () => BusinessTsd.Open(Window, Session, "restaurant"));
        yield return GuestInboxEntry.Create(this);
        yield return Ux.IconButton("\uE716", BusinessStrings.CustomersTitle, "nav-customers",
            () => Window.Push(new CustomersScreen(this), "customers"));
        yield return Ux.IconButton("\uE779", BusinessStrings.StaffTitle, "nav-staff",
            () => Window.Push(new StaffScreen(this), "staff"));
        yield return Ux.IconButton("\uE9D2", BusinessStrings.AnalyticsTitle, "nav-analytics",
            () => Window.Push(new AnalyticsScreen(this), "analytics"));
        yield return Ux.IconButton("\uE9D5", BusinessStrings.TasksTitle, "nav-shift-tasks",
            () => Window.Push(new ShiftTasksScreen(this), "shift-tasks"));
    }

    /// <summary>Which location the menu, labels and relocation work against.</summary>
    private System.Windows.UIElement LocationSwitcher()
    {
        // The button's own action does nothing; the Click handler below opens the menu instead.
        var button = Ux.Button((Session.Selected?.DisplayName ?? BusinessStrings.ChooseLocation) + "  ▾",
            "location-switcher", () => { }, ButtonKind.Normal, compact: true);
        var menu = new System.Windows.Controls.ContextMenu();
        foreach (var loc in Session.Locations)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = loc.DisplayName + (loc.Active ? "" : " (" + BusinessStrings.Archived + ")"),
                MinHeight = 48,
                IsChecked = loc.Id == Session.Selected?.Id,
            };
            item.Click += delegate { Session.SelectLocation(loc); };
            menu.Items.Add(item);
        }
        button.ContextMenu = menu;
        button.Click += delegate
        {
            // The placement target is set on every click, so the menu opens against this button.
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        };
        button.Margin = new System.Windows.Thickness(0, 0, 8, 0);
        return button;
    }

    /// <summary>Per unconfirmed-write notice: a retry when one is offered and a
    /// dismiss — nothing is force-applied.</summary>
    private System.Windows.UIElement Notice(UnconfirmedNotice n)
    {
        var bar = Ux.Row();
        // A retry button is added only when the notice offers one, while a dismiss button is
        // always added.
        if (n.Retry != null)
            bar.Children.Add(Ux.Button(BusinessStrings.Retry, "unconfirmed-retry-" + n.Id,
                () => Session.Monitor.RetryNotice(n.Id), ButtonKind.Normal, compact: true));
        var dismiss = Ux.Button(OrdersStrings.NoticeDismiss, "unconfirmed-dismiss-" + n.Id,
            () => Session.Monitor.DismissNotice(n.Id), ButtonKind.Normal, compact: true);
        dismiss.Margin = new System.Windows.Thickness(6, 0, 0, 0);
        bar.Children.Add(dismiss);
        var banner = new System.Windows.Controls.Border
        {
            Background = Ux.Rgb(0xDC2626, 0.10), BorderBrush = Ux.Rgb(0xDC2626, 0.5),
            BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new System.Windows.Thickness(12, 6, 6, 6),
            Margin = new System.Windows.Thickness(12, 4, 12, 4),
            Child = Ux.Split(Ux.Text("⚠ " + n.Message, "Garvora.Text.Body",
                    Ux.Rgb(0xB91C1C, 1), false, true), bar),
        };
        // The group key includes the notice id, so each notice's banner has its own identifier
        // next to the per-id retry and dismiss buttons.
        return Ux.Group("unconfirmed-notice-" + n.Id, banner, n.Message);
    }
}
