/*
 * Provides two kinds of status feedback: StateBanner, an inline bordered strip whose border and
 * count colours follow its kind, and GarvoraToasts, a short-lived popup centred at the bottom of a
 * window. The banner builds its element tree once in the constructor, and its properties only
 * update that tree and its automation name. A toast closes by timer, through its action button, or
 * when the next toast replaces it. Only one toast at a time is tracked, in a static field.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>
/// A strip above a screen's content telling of a state (offline, failed, pending): a line, an
/// optional count, and a retry button when a command is given.
/// </summary>
public class StateBanner : ContentControl
{
    private readonly Border _frame = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 8, 8), BorderThickness = new Thickness(1) };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _count = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly Button _retry = new() { Content = UiStrings.Retry, Margin = new Thickness(8, 0, 0, 0), MinHeight = 32, Visibility = Visibility.Collapsed };
    private StateBannerKind _kind = StateBannerKind.Info;

    public StateBanner()
    {
        IsTabStop = false;
        Margin = new Thickness(0, 0, 0, 8);
        _text.SetResourceReference(StyleProperty, "Garvora.Text.Body");
        AutomationProperties.SetAutomationId(_retry, "banner-retry");
        var row = new DockPanel();
        // Docked children are added before the undocked _text, which as the last child fills the
        // remaining width. Retry ends up rightmost and the count sits just left of it.
        DockPanel.SetDock(_retry, Dock.Right);
        DockPanel.SetDock(_count, Dock.Right);
        row.Children.Add(_retry);
        row.Children.Add(_count);
        row.Children.Add(_text);
        _frame.Child = row;
        Content = _frame;
        // Paints with the default Info kind so the frame has brushes before Kind is ever set.
        Paint();
    }

    public StateBannerKind Kind { get => _kind; set { _kind = value; Paint(); } }

    public string Text { get => _text.Text; set { _text.Text = value; AutomationProperties.SetName(this, value); } }

    /// <summary>How many items the banner stands for; zero or less hides the number.</summary>
    public int Count
    {
        // The count is stored only as the label's text and parsed back from it. Before any set the
        // text is empty, so this returns 0.
        get => int.TryParse(_count.Text, out var n) ? n : 0;
        set { _count.Text = value.ToString(); _count.Visibility = value > 0 ? Visibility.Visible : Visibility.Collapsed; }
    }

    public ICommand? Command
    {
        get => _retry.Command;
        set { _retry.Command = value; _retry.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible; }
    }

    private void Paint()
    {
        // Error and Warning have their own brushes. Info and any other kind fall back to the
        // accent brush, which is used for both the border and the count.
        var key = _kind switch
        {
            StateBannerKind.Error => "Garvora.Brand.Danger.Brush",
            StateBannerKind.Warning => "Garvora.Brand.Warning.Brush",
            _ => "Garvora.Brand.Accent.Brush",
        };
        // Resource references rather than fixed brushes, so a change of theme resources repaints
        // the banner.
        _frame.SetResourceReference(Border.BorderBrushProperty, key);
        _frame.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        _count.SetResourceReference(TextBlock.ForegroundProperty, key);
    }
}

/// <summary>Short notes at the bottom of a window that go away by themselves, with an optional action.</summary>
public static class GarvoraToasts
{
    private static Popup? _shown;

    public static void Show(DependencyObject anchor, string text, string? action = null, Action? onAction = null)
    {
        // The popup is placed against the window's root content so it centres on the whole window.
        // Outside a window the anchor itself is used, and an anchor that is not a UIElement shows
        // nothing.
        var target = (Window.GetWindow(anchor)?.Content as UIElement) ?? anchor as UIElement;
        if (target is null) return;
        // Any toast still open is closed first, so a new toast replaces it rather than stacking on
        // top.
        _shown?.SetCurrentValue(Popup.IsOpenProperty, false);

        var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520 };
        line.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Background.Brush");
        var row = new DockPanel();
        var frame = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 10, 10), Child = row, Margin = new Thickness(0, 0, 0, 24) };
        frame.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.TextPrimary.Brush");
        AutomationProperties.SetAutomationId(frame, "toast");
        AutomationProperties.SetName(frame, text);
        AutomationProperties.SetLiveSetting(frame, AutomationLiveSetting.Polite);

        // The custom placement centres the popup horizontally and puts its bottom at the target's
        // bottom edge. For example, a 1000×700 target and a 400×60 popup give (300, 640); the
        // frame's 24 bottom margin then lifts it off the edge.
        var popup = new Popup
        {
            Child = frame,
            PlacementTarget = target,
            Placement = PlacementMode.Custom,
            AllowsTransparency = true,
            StaysOpen = true,
            CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
                [new CustomPopupPlacement(new Point((targetSize.Width - popupSize.Width) / 2, targetSize.Height - popupSize.Height), PopupPrimaryAxis.None)],
        };
        if (action is not null)
        {
            var act = new Button { Content = action, Margin = new Thickness(12, 0, 0, 0), MinHeight = 32 };
            AutomationProperties.SetAutomationId(act, "toast-action");
            // The action closes the toast before running the caller's callback.
            act.Click += (_, _) => { popup.IsOpen = false; onAction?.Invoke(); };
            DockPanel.SetDock(act, Dock.Right);
            row.Children.Add(act);
        }
        row.Children.Add(line);

        // Toasts with an action stay open for 7 seconds, plain ones for 4.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(action is null ? 4 : 7) };
        timer.Tick += (_, _) => { timer.Stop(); popup.IsOpen = false; };
        // However the popup closes, its timer stops. _shown is cleared only while it still points
        // at this popup, so closing an older toast never drops a newer one.
        popup.Closed += (_, _) => { timer.Stop(); if (_shown == popup) _shown = null; };
        _shown = popup;
        popup.IsOpen = true;
        timer.Start();
    }
}
