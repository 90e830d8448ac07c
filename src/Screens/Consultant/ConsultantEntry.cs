/*
 * Exposes the Consultant through a home-screen icon button and a Ctrl+Shift+K handler attached to
 * each window once. Create registers the window's Hotkey and points it at the latest home screen.
 * Open restarts a Consultant already shown, either directly or inside a ScreenScaffold, and
 * otherwise pushes a new screen. The hotkey acts on the home screen, or over a scaffold while the
 * session's Life token is not cancelled.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Talk.Session;
using Garvora.UI.Controls;
using Trigger = Garvora.Talk.Session.Trigger;

namespace BrareTec.Screens.Consultant;

/// <summary>Точка входа Консультанта: кнопка на главном экране и
/// Ctrl+Shift+K в окне приложения.</summary>
public static class ConsultantEntry
{
    public const Key HotKey = Key.K;
    public const ModifierKeys HotKeyModifiers = ModifierKeys.Control | ModifierKeys.Shift;

    /// <summary>
    /// The weak table keys handlers by window without keeping windows alive, and GetValue creates a
    /// handler only on first use, so PreviewKeyDown is subscribed once per window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Hotkey> Hotkeys = new();

    /// <summary>Хоткей подписывается на окно один раз; кнопка
    /// открывает Консультанта.</summary>
    public static UIElement Create(HomeScreen home)
    {
        // Later calls only reassign Home, so the hotkey uses the most recently created home
        // screen.
        Hotkeys.GetValue(home.Window, w => new Hotkey(w)).Home = home;
        return Ux.IconButton("\uE95B", TalkStrings.Title + " (Ctrl+Shift+K)",
            "nav-consultant", () => Open(home, Trigger.Preset));
    }

    public static void Open(HomeScreen home, Trigger trigger)
    {
        // Консультант уже открыт — перезапускаем его, а не кладём
        // второй экран.
        if (Current(home.Window) is { } current)
        {
            current.Start(trigger);
            return;
        }
        home.Window.Push(new ConsultantScreen(home, trigger), "consultant");
    }

    /// <summary>
    /// Consultant counts as open only when it is the window content or the content of a
    /// ScreenScaffold.
    /// </summary>
    private static ConsultantScreen? Current(Window window) => window.Content switch
    {
        ConsultantScreen c => c,
        ScreenScaffold { Content: ConsultantScreen c } => c,
        _ => null
    };

    /// <summary>Обработчик Ctrl+Shift+K на одном окне.</summary>
    private sealed class Hotkey
    {
        private readonly Window _window;

        public Hotkey(Window window)
        {
            _window = window;
            window.PreviewKeyDown += OnKey;
        }

        public HomeScreen? Home { get; set; }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Modifiers must match exactly, so Ctrl+Alt+Shift+K is ignored, and nothing happens
            // until Create has set Home.
            if (e.Key != HotKey || Keyboard.Modifiers != HotKeyModifiers
                || Home is not { } home)
                return;
            // На главном экране — запоминаем его как текущий.
            if (_window.Content is HomeScreen shown)
                home = Home = shown;
            // Поверх экрана-обёртки — только пока сессия жива.
            else if (_window.Content is not ScreenScaffold || !Alive(home))
                return;
            // The event is marked handled only on the paths that open the Consultant, so declined
            // cases keep routing.
            e.Handled = true;
            Open(home, Trigger.Hotkey);
        }

        private static bool Alive(HomeScreen home)
        {
            // A disposed session counts as not alive instead of throwing out of the key handler.
            try { return !home.Session.Life.IsCancellationRequested; }
            catch (ObjectDisposedException) { return false; }
        }
    }
}
