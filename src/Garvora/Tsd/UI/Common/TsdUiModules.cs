/*
 * Registers the inventory operation and builds its view: a hint, a scrolling list of counted codes
 * with − and + buttons, and a Finish button that exports the count and shows the file's path in a
 * toast. While the view is loaded, it is the shell's scan target and redraws when the shell raises
 * Changed. Both the scan handling and the redraw are queued onto the view's dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.UI.Controls;

namespace Garvora.Tsd.UI.Common;

/// <summary>Registers the shell's operations with their views.</summary>
public static class TsdUiModules
{
    /// <summary>
    /// The title is a function, so it is read again each time it is shown; each shell gets its own
    /// view.
    /// </summary>
    public static void RegisterAll(OperationRegistry registry) =>
        registry.Register(new TsdOperation("inventory", () => TsdShellStrings.InventoryTitle, shell => new InventoryView(shell)));
}

/// <summary>The stock count: every scan adds one of its code; lines can be corrected; finishing
/// exports the count.</summary>
internal sealed class InventoryView : UserControl
{
    private readonly TsdShellController _shell;
    private readonly StackPanel _lines = new();
    private readonly Button _finish = new Button { Content = TsdShellStrings.InventoryFinish, MinHeight = 48, Margin = new Thickness(0, 12, 0, 0) }.TestId("tsd-inventory-finish");

    public InventoryView(TsdShellController shell)
    {
        _shell = shell;
        _finish.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        // FinishCount writes the CSV and clears the count; the Changed it raises redraws the
        // now-empty list.
        _finish.Click += (_, _) => GarvoraToasts.Show(this, TsdShellStrings.InventorySaved(_shell.FinishCount()));
        var hint = new TextBlock { Text = TsdShellStrings.InventoryHint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        hint.SetResourceReference(StyleProperty, "Garvora.Text.Muted");
        var dock = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(hint, Dock.Top);
        DockPanel.SetDock(_finish, Dock.Bottom);
        dock.Children.Add(hint);
        dock.Children.Add(_finish);
        // Added last, the scroll viewer fills the space between the hint at the top and the button
        // at the bottom.
        dock.Children.Add(new ScrollViewer { Content = _lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = dock;
        // Changed may be raised from any thread, so Render is queued onto the view's dispatcher.
        void Changed() => Dispatcher.BeginInvoke(Render);
        // Scans can arrive from other threads; Count is queued on the UI thread because it changes
        // the Lines that Render reads.
        Loaded += (_, _) => { _shell.ScanTarget = code => Dispatcher.BeginInvoke(() => _shell.Count(code)); _shell.Changed += Changed; Render(); };
        // Only the Changed handler is removed; the next Loaded adds it again.
        Unloaded += (_, _) => _shell.Changed -= Changed;
    }

    private void Render()
    {
        _lines.Children.Clear();
        // Finish is disabled while there is nothing to export.
        _finish.IsEnabled = _shell.Inventory.Lines.Count > 0;
        if (_shell.Inventory.Lines.Count == 0)
            _lines.Children.Add(new TextBlock { Text = TsdShellStrings.InventoryEmpty });
        // The most recently changed code is listed first, because Add reinserts a line at the
        // front.
        foreach (var (code, qty) in _shell.Inventory.Lines)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var controls = new StackPanel { Orientation = Orientation.Horizontal };
            // At a quantity of 1, the minus button drops the line altogether.
            controls.Children.Add(Step("−", () => _shell.Count(code, -1)));
            controls.Children.Add(new TextBlock { Text = qty.ToString(), MinWidth = 40, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            controls.Children.Add(Step("+", () => _shell.Count(code, 1)));
            DockPanel.SetDock(controls, Dock.Right);
            row.Children.Add(controls);
            var name = _shell.NameOf(code);
            row.Children.Add(new TextBlock { Text = name is null ? code : $"{name}  ·  {code}", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            _lines.Children.Add(row);
        }
    }

    private static Button Step(string label, Action run)
    {
        var b = new Button { Content = label, MinWidth = 44, MinHeight = 44 };
        b.Click += (_, _) => run();
        return b;
    }
}
