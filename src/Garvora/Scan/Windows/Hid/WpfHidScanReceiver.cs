using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Garvora.Scan.Hid;

namespace Garvora.Scan.Windows.Hid;

/// <summary>
/// A keyboard-wedge scanner on a window: watches the window's keystrokes, and a burst ended by Enter
/// goes to the hub as a scan (the Enter is swallowed, so it presses no focused button). While a text
/// field has the focus the keys are left to it.
/// </summary>
public sealed class WpfHidScanReceiver
{
    private readonly Window _window;
    private readonly ScanHub _hub;
    private readonly HidBurstDetector _detector = new();

    internal WpfHidScanReceiver(Window window, ScanHub hub)
    {
        _window = window;
        _hub = hub;
        window.PreviewTextInput += OnText;
        window.PreviewKeyDown += OnKey;
    }

    internal void Detach()
    {
        _window.PreviewTextInput -= OnText;
        _window.PreviewKeyDown -= OnKey;
        _detector.Reset();
    }

    private static bool InTextField() => Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox { IsEditable: true };

    private void OnText(object sender, TextCompositionEventArgs e)
    {
        if (InTextField()) { _detector.Reset(); return; }
        foreach (var c in e.Text) if (!char.IsControl(c)) _detector.Char(c, (uint)e.Timestamp);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || InTextField()) return;
        if (_detector.Enter((uint)e.Timestamp) is not { } code) return;
        e.Handled = true;
        _hub.Publish(new ScanEvent(code));
    }
}

public static class ScanHubWindows
{
    /// <summary>Starts reading a keyboard-wedge scanner on <paramref name="window"/> into the hub.</summary>
    public static WpfHidScanReceiver AttachHid(this ScanHub hub, Window window) => new(window, hub);

    public static void Detach(this ScanHub hub, WpfHidScanReceiver receiver) => receiver.Detach();
}
