/*
 * Runs the shop screen: barcode scans from a camera view and an attached HID scanner go through
 * one ScanHub into ShopController, and the cart is drawn from the controller's ShopUi. Controller
 * changes and location changes are merged into at most one Render per dispatcher pass. Loaded
 * subscribes to events, attaches the scanner, claims scans and sets the power state, and Unloaded
 * undoes each of these. The catalog starts again only when the selected location Id changes. Fixed
 * mode is saved in a prefs file, gives the camera more width and keeps the display awake.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Signals;
using Garvora.Scan;
using Garvora.Scan.Camera;
using Garvora.Scan.Feedback;
using Garvora.Scan.Hid;
using Garvora.Scan.Windows.Camera;
using Garvora.Scan.Windows.Feedback;
using Garvora.Scan.Windows.Hid;
using BrareTec.Locations;
using LocationInfo = BrareTec.Locations.LocationInfo;
using BrareTec.Screens.Chat;
using BrareTec.Screens.Salon;
using BrareTec.Session;
using BrareTec.Shop;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using Ux = BrareTec.Ui.Ux;

namespace BrareTec.Screens.Shop;

/// <summary>
/// Раздел «Магазин»: сканер ШК + корзина + раскладка. Экран не знает о магазине —
/// только рисует <see cref="ShopUi"/> и шлёт команды в контроллер; все правила корзины
/// живут в <see cref="ShopController"/>.
/// </summary>
public sealed class ShopScreen : UserControl
{
    private readonly BusinessWindow _window;
    private readonly BusinessSession _session;
    private readonly ShopController _controller;
    private readonly ShopScannerPrefs _prefs;
    private readonly ScreenScaffold _scaffold;
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal };
    private readonly ScanHub _hub = new();
    private readonly CameraScannerView _camera;
    private readonly ScanFeedbackPlayer _feedback = new();
    private readonly CultureInfo _culture;
    private readonly ContentControl _cart = new();
    private readonly Grid _layout = new();

    private WpfHidScanReceiver? _hid;
    private IDisposable? _claim;
    /// <summary>
    /// Id of the location whose catalog was last started; it blocks repeat starts for the same
    /// location.
    /// </summary>
    private string? _startedFor;
    private bool _fixedMode;
    /// <summary>
    /// True from the moment a render is scheduled until it runs, so later requests in the same pass
    /// are dropped.
    /// </summary>
    private bool _renderQueued;

    /// <summary>
    /// Flag values passed to the Win32 SetThreadExecutionState call below.
    /// </summary>
    [Flags]
    private enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        Continuous = 0x80000000
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(ExecutionState flags);

    public ShopScreen(BusinessWindow window, BusinessSession session)
    {
        _window = window;
        _session = session;
        _culture = ModeChrome.Culture(session);
        // Состояние режима хранится в layout.Root.
        _prefs = new ShopScannerPrefs(Path.Combine(session.Layout.Root, "shop-scanner.json"));
        _fixedMode = _prefs.FixedMode;

        var sessions = session.Auth.Sessions;
        // The bucket is read through a lambda, so the repository sees sessions.Brand.OrdersBucket
        // as it is at each call, not at construction.
        var repository = new OrderActionsRepository(session.Auth.Storage, () => sessions.Brand.OrdersBucket, session.Sync.Signals);
        _controller = new ShopController(
            repository,
            (emit, ct) => ShopCatalog.LoadBarcodeIndexAsync(session.Env, emit, ct),
            (emit, ct) => ShopCatalog.LoadItemsAsync(session.Menu, emit, ct),
            () => session.Locale);

        // The camera feeds the same hub as the HID scanner, fixed to barcode mode with its mode
        // picker hidden.
        _camera = new CameraScannerView { Hub = _hub, ShowModePicker = false, Mode = CameraScanMode.Barcode };

        // Подсказка прижата к низу, камера занимает остальное место.
        TextBlock hint = Ux.Caption(VerticalStrings.ShopScanHint);
        hint.Margin = new Thickness(12, 4, 12, 4);
        Border frame = new()
        {
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(8),
            ClipToBounds = true,
            Child = _camera
        };
        frame.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // The hint is docked bottom and added first, so the frame, as last child, fills the rest.
        DockPanel camera = new();
        DockPanel.SetDock(hint, Dock.Bottom);
        camera.Children.Add(hint);
        camera.Children.Add(frame);
        // Two star columns whose proportions Render sets on every pass.
        _layout.ColumnDefinitions.Add(new ColumnDefinition());
        _layout.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_cart, 1);
        _layout.Children.Add(camera);
        _layout.Children.Add(_cart);

        _scaffold = new ScreenScaffold { Title = VerticalStrings.ShopTitle, Actions = _actions, Content = _layout };
        Content = _scaffold;

        Loaded += (_, _) =>
        {
            _controller.Changed += OnChanged;
            _session.LocationsChanged += OnLocations;
            _hid = _hub.AttachHid(_window);
            // Scans reach OnScan only while this claim is held; Unloaded disposes it.
            _claim = _hub.Claim(OnScan);
            // Фиксированный режим держит экран включённым.
            KeepScreenOn(_fixedMode);
            // This first call starts the catalog for the location already selected when the screen
            // appears.
            OnLocations();
        };
        Unloaded += (_, _) =>
        {
            _controller.Changed -= OnChanged;
            _session.LocationsChanged -= OnLocations;
            _claim?.Dispose();
            _claim = null;
            if (_hid != null)
                _hub.Detach(_hid);
            _hid = null;
            // Passing false sends Continuous alone, which clears the display and system
            // requirements set earlier on this thread.
            KeepScreenOn(false);
        };
    }

    private void OnChanged(ShopUi _) => QueueRender();

    private void OnLocations()
    {
        // Запуск каталога и перерисовка — на UI-потоке; каталог перезапускается только
        // когда точка действительно сменилась.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            LocationInfo? shop = _session.Selected;
            // E.g. selecting A starts A; another event while A is still selected only renders;
            // switching to B starts B; with no selection nothing starts.
            if (shop != null && shop.Id != _startedFor)
            {
                // The Id is recorded before awaiting, so an event arriving during loading does not
                // start the same catalog twice.
                _startedFor = shop.Id;
                try
                {
                    await _controller.StartAsync(shop.Id, shop.S3Prefix);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // A failed load is logged and the screen still renders; _startedFor keeps the
                    // Id, so the same location is not retried.
                    _session.Log.Error("shop", "каталог магазина не загрузился", e);
                }
            }
            QueueRender();
        });
    }

    /// <summary>
    /// Пакетные изменения схлопываются в один рендер на проход диспетчера.
    /// </summary>
    private void QueueRender()
    {
        // E.g. three Changed events in one pass cause one BeginInvoke and one Render.
        if (_renderQueued) return;
        _renderQueued = true;
        _ = Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before Render, so a change raised during rendering queues a
            // fresh pass.
            _renderQueued = false;
            Render();
        });
    }

    /// <summary>Валюта выбранной точки; без точки — GEL.</summary>
    private string Currency => _session.Selected?.Currency ?? "GEL";

    private void Render()
    {
        // Every pass rebuilds the action bar, with both menus, and the cart, so the location tick
        // and the fixed-mode label always match current state.
        ShopUi ui = _controller.Ui;
        _actions.Children.Clear();
        UIElement? switcher = ModeChrome.LocationSwitcher(_session);
        if (switcher != null) _actions.Children.Add(switcher);
        _actions.Children.Add(GuestInboxEntry.Create(_window, _session));
        _actions.Children.Add(ModeChrome.Overflow(_window, _session,
            (VerticalStrings.ShopManualAdd, () => _ = ShopDialogs.TilesAsync(_scaffold, _controller, Currency, _culture)),
            (_fixedMode ? VerticalStrings.ShopFixedScannerModeOn : VerticalStrings.ShopFixedScannerModeOff, ToggleFixedMode)));

        // В фиксированном режиме больше места у камеры, в обычном — у корзины.
        _layout.ColumnDefinitions[0].Width = new GridLength(_fixedMode ? 6 : 38, GridUnitType.Star);
        // Fixed mode splits 6:4, giving the camera 60% of the width; normal mode splits 38:62,
        // giving it 38%.
        _layout.ColumnDefinitions[1].Width = new GridLength(_fixedMode ? 4 : 62, GridUnitType.Star);
        _cart.Content = CartPanel.Build(ui, Currency, _culture, _controller, () => _ = CheckoutAsync());
    }

    /// <summary>
    /// Saves the new value and applies the power state, then renders at once instead of queueing.
    /// </summary>
    private void ToggleFixedMode()
    {
        _fixedMode = !_fixedMode;
        _prefs.FixedMode = _fixedMode;
        KeepScreenOn(_fixedMode);
        Render();
    }

    private void OnScan(ScanEvent e)
    {
        // While a sale is being submitted, scans get no sound and no toast.
        if (_controller.Ui.Submitting) return;   // чек уже пошёл в продажу
        switch (_controller.OnScan(e.Raw))
        {
            case ScanOutcome.Added added:
                _feedback.Play(ScanEventClass.Success);
                Toast($"{VerticalStrings.ShopAdded}: {added.Name}");
                break;
            case ScanOutcome.NotFound notFound:
                _feedback.Play(ScanEventClass.Error);
                Toast(VerticalStrings.ShopScanNotFound(notFound.Code));
                break;
            // Any outcome other than Added or NotFound plays the error sound with the
            // weighted-item message.
            default:
                _feedback.Play(ScanEventClass.Error);
                Toast(VerticalStrings.ShopScanWeighted);
                break;
        }
    }

    private void Toast(string text) => GarvoraToasts.Show(_scaffold, text);

    private async Task CheckoutAsync()
    {
        // An empty cart never opens the payment dialog.
        if (_controller.Ui.Lines.Count == 0) return;
        string? method = await ShopDialogs.PaymentAsync(_scaffold);
        if (method == null) return;

        SignalResult result = await _controller.CheckoutAsync(method);
        // A null result fails the property pattern, so it shows the failure message just like
        // Success false does.
        Toast(result is { Success: true }
            ? VerticalStrings.ShopCheckoutDone
            : VerticalStrings.ShopCheckoutFailed);
    }

    /// <summary>
    /// Включает/снимает «не гасить экран и не усыплять систему» через kernel32
    /// SetThreadExecutionState.
    /// </summary>
    private static void KeepScreenOn(bool on)
    {
        try
        {
            // On gives Continuous|SystemRequired|DisplayRequired, 0x80000003; off gives 0x80000000
            // alone. With Continuous set, the state holds until the next call.
            _ = SetThreadExecutionState((ExecutionState)((uint)ExecutionState.Continuous |
                (on ? (uint)(ExecutionState.SystemRequired | ExecutionState.DisplayRequired) : 0)));
        }
        catch (Exception) { /* вызов недоступен — экран остаётся как есть */ }
    }
}
