/*
 * Hosts the business admin screens in a single window and decides which screen to show from the
 * sign-in state and the saved mode. On load it optionally signs out, restores the stored session,
 * shows the current screen, and only then handles a social callback and notification arguments
 * from launch. The sign-in host and the session are mutually exclusive, and incoming links are
 * routed by whichever exists. Top-level screens replace the content and clear the back stack,
 * while pushed screens stack on top and are popped back. The session is created lazily and torn
 * down on sign-out or close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;
using BrareTec.Common;
using BrareTec.Notify;
using BrareTec.NotifyUi;
using BrareTec.Screens;
using BrareTec.Screens.Salon;
using BrareTec.Screens.Shop;
using BrareTec.Session;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;

namespace BrareTec
{
    public sealed class BusinessWindow : Window
    {
        private readonly AuthServices _auth;
        private readonly AppDataLayout _layout;
        private readonly UiPreferencesStore _uiPrefs;
        private readonly ErrorTelemetry _telemetry;
        private readonly ICoreLog _log;
        private readonly BusinessOptions _options;
        private readonly BusinessPrefs _prefs;
        private readonly Stack<object> _stack = new();
        private SignInHost? _signIn;
        private BusinessSession? _session;
        private string? _pendingTab;
        private readonly BusinessNotifications _notifications;

        public BusinessWindow(
            AuthServices auth,
            AppDataLayout layout,
            UiPreferencesStore uiPrefs,
            ErrorTelemetry telemetry,
            ICoreLog log,
            BusinessOptions options)
        {
            _auth = auth;
            _layout = layout;
            _uiPrefs = uiPrefs;
            _telemetry = telemetry;
            _log = log;
            _options = options;
            _pendingTab = options.Tab;
            // The mode override from the command line replaces the stored mode before any screen
            // is chosen.
            _prefs = new BusinessPrefs(Path.Combine(layout.Root, "business-prefs.json"));
            if (options.ModeOverride is { } modeOverride)
            {
                _prefs.Mode = modeOverride;
            }

            // Сами уведомления — уже готовый подключаемый ресурс
            // (BusinessNotifications): этот экран только пробрасывает свои
            // источники сессии и ссылки внутрь.
            _notifications = new BusinessNotifications(auth, layout, Program.Version, log);
            // Links from notifications are ignored until a session exists, so a click while the
            // sign-in screen is showing is dropped rather than treated as a social callback.
            _notifications.Opened += link =>
            {
                if (link != null && _session is not null)
                {
                    _ = HandleUrlAsync(link);
                }
            };
            _notifications.AdminPathOpened += path =>
            {
                if (_session is null)
                {
                    return;
                }

                // WebUrl can yield null, and then nothing is opened.
                if (LineAlertPush.WebUrl(_session.Brand.AdminWebBase, _session.Locale, path) is { } link)
                {
                    External.Open(link);
                }
            };

            Title = "Garvora Admin";
            Width = 1360;
            Height = 860;
            MinWidth = 760;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Loaded += async (_, _) => await StartAsync();
            // Notifications are disposed before the session ends.
            Closed += async (_, _) =>
            {
                _notifications.Dispose();
                await EndSessionAsync();
            };
            Activated += (_, _) => _session?.Monitor.SetForeground(true);
            // Losing activation still counts as foreground unless the window is minimized, so a
            // visible but unfocused window stays in the foreground state.
            Deactivated += (_, _) => _session?.Monitor.SetForeground(WindowState != WindowState.Minimized);
        }

        public string? PendingCallback { get; set; }

        public UiPreferencesStore UiPreferences => _uiPrefs;

        public BusinessPrefs Prefs => _prefs;

        public ErrorTelemetry Telemetry => _telemetry;

        private async Task StartAsync()
        {
            // Sign-out runs before the restore, so the restore finds no session and the sign-in
            // screen is shown.
            if (_options.SignOutFirst)
            {
                await _auth.Gateway.SignOutAsync();
            }

            await _auth.Sessions.RestoreAsync();
            await ShowCurrentAsync();
            // The launch callback is handled only after ShowCurrentAsync has created the sign-in
            // host, so a social redirect completes sign-in instead of being parsed as a deep link.
            if (PendingCallback is { } callback)
            {
                await HandleUrlAsync(callback);
            }

            _notifications.Activate(Environment.GetCommandLineArgs());
        }

        // Дубль запуска: оказаться поверх и обработать переданное,
        // как при обычном входе.
        public async void OnActivated(string[] args)
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();

            // Notifications get the first claim on forwarded arguments; only when they do not
            // consume them is a social-scheme URL looked for.
            if (_notifications.Activate(args))
            {
                return;
            }

            if (args.FirstOrDefault(a => a.StartsWith(Program.Social.Scheme + "://", StringComparison.OrdinalIgnoreCase)) is { } url)
            {
                await HandleUrlAsync(url);
            }
        }

        private async Task HandleUrlAsync(string url)
        {
            // While signing in, every URL is passed to the social flow, whatever its shape.
            if (_signIn is { } signIn)
            {
                await signIn.Flow.CompleteSocialAsync(url);
                return;
            }

            var target = BusinessDeepLink.Parse(url);
            if (target is null || _session is null)
            {
                return;
            }

            // Order links open in place only when the current content is HomeScreen; other in-app
            // routes are dropped, and web routes open in the browser. Trimming the trailing slash
            // keeps a base ending in a slash and a path starting with one from producing a double
            // slash.
            switch (BusinessDeepLink.RouteTo(target, _prefs.Mode, _session.Locale))
            {
                case BusinessDeepLink.Route.InApp { Target: { Kind: BusinessDeepLink.Kind.Order } t }
                    when Content is HomeScreen shop:
                    shop.OpenOrderById(t.Id);
                    break;
                case BusinessDeepLink.Route.InApp:
                    break;
                case BusinessDeepLink.Route.Web web:
                    External.Open(_session.Brand.AdminWebBase.TrimEnd('/') + web.Path);
                    break;
            }
        }

        public async Task ShowCurrentAsync()
        {
            if (!await _auth.Sessions.IsSignedInAsync())
            {
                // Any leftover session is ended first; the sign-in host calls ShowCurrentAsync
                // back after sign-in, which then takes the signed-in branch.
                await EndSessionAsync();
                _signIn = new SignInHost(_auth, ShowCurrentAsync);
                Navigate(_signIn, "sign-in");
                return;
            }

            _signIn = null;
            if (_session is null)
            {
                // A failed start is logged and reported, but the session is kept and still
                // attached to notifications.
                _session = new BusinessSession(_auth, _layout, _prefs, _log);
                try
                {
                    await _session.StartAsync();
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _log.Error("session", "старт сессии", e);
                    _telemetry.Capture(e, "business.session-start");
                }
                _notifications.Attach(_session);
            }

            switch (_prefs.Mode)
            {
                case AdminMode.Shop:
                    var home = new HomeScreen(this, _session);
                    // The launch tab applies only to the first home screen shown and is cleared
                    // afterwards.
                    if (_pendingTab is string tab)
                    {
                        home.InitialTab = tab;
                    }
                    _pendingTab = null;
                    Navigate(home, "home");
                    break;
                case AdminMode.Salon:
                    Navigate(new SalonScreen(this, _session), "salon");
                    break;
                case null:
                    // Choosing a mode stores it and re-runs ShowCurrentAsync, which then takes the
                    // matching branch; the existing session is reused.
                    Navigate(new ModePickerScreen(_session.SuggestedMode(), mode =>
                    {
                        _prefs.Mode = mode;
                        _ = ShowCurrentAsync();
                    }), "mode-picker");
                    break;
                default:
                    Navigate(new ShopScreen(this, _session), "shop");
                    break;
            }
        }

        public async Task SwitchModeAsync()
        {
            // Clearing the mode makes ShowCurrentAsync show the mode picker while keeping the
            // session.
            _prefs.Mode = null;
            await ShowCurrentAsync();
        }

        public async Task SignOutAsync()
        {
            // The session is ended before the gateway sign-out, so nothing keeps using it;
            // ShowCurrentAsync then finds no sign-in and shows the sign-in screen.
            await EndSessionAsync();
            await _notifications.SignOutAsync(() => _auth.Gateway.SignOutAsync());
            await ShowCurrentAsync();
        }

        public void Navigate(UIElement screen, string route)
        {
            // Clearing the stack means Pop can never go back past a top-level screen.
            _stack.Clear();
            Content = screen;
            _telemetry.AddBreadcrumb("navigation", route);
            _log.Info("nav", route);
        }

        public void Push(UIElement screen, string route)
        {
            _stack.Push(Content);
            // Screens without a scaffold are wrapped in one with no header so every pushed layer
            // shares the same frame.
            UIElement target = screen is ScreenScaffold
                ? screen
                : new ScreenScaffold { ShowHeader = false, Content = screen };
            Content = target;
            FocusInto(Content as UIElement);
            _telemetry.AddBreadcrumb("navigation", route);
        }

        public void Pop()
        {
            // Pop on an empty stack does nothing.
            if (_stack.Count > 0)
            {
                Content = _stack.Pop();
                FocusInto(Content as UIElement);
            }
        }

        // Фокус должен переехать с кнопки родителя в открывшийся слой, иначе
        // клавиатурный обход дальше продолжается с кнопки, спрятанной за ним.
        private void FocusInto(UIElement? root)
        {
            if (root is null)
            {
                return;
            }

            // Focus is moved at Loaded priority so the new content is in the tree; it is skipped
            // if the content has been replaced in the meantime or is not visible.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (!ReferenceEquals(Content, root) || !root.IsVisible)
                {
                    return;
                }

                // Focus that is already somewhere inside the layer is left where it is.
                if (Keyboard.FocusedElement is DependencyObject current && IsInside(root, current))
                {
                    return;
                }

                root.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            });
        }

        private static bool IsInside(DependencyObject root, DependencyObject node)
        {
            var cursor = node;
            while (cursor is not null)
            {
                if (ReferenceEquals(cursor, root))
                {
                    return true;
                }

                // Visual and 3D nodes are walked through the visual tree and everything else
                // through the logical tree, so the walk can climb from content elements.
                cursor = cursor is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(cursor)
                    : LogicalTreeHelper.GetParent(cursor);
            }

            return false;
        }

        private async Task EndSessionAsync()
        {
            var session = _session;
            // The field is cleared before awaiting disposal, so event handlers and repeated calls
            // see no session while teardown is running.
            _session = null;
            if (session is not null)
            {
                try
                {
                    await session.DisposeAsync();
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Disposal failures are only logged, so sign-out and close continue.
                    _log.Warn("session", "остановка сессии", e);
                }
            }
        }
    }
}
