using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.UI.Controls;

namespace BrareTec.Ui;

public enum ButtonKind { Normal, Primary, Danger, Subtle }

/// Tiny element factories shared by the screens.
public static class Ux
{
    public const double Touch = 48;

    /// Icon-font glyphs the screens share.
    public static class Icon
    {
        public const string Refresh = "\uE72C";
    }

    public static Brush Argb(uint argb, double alpha = 1)
    {
        var b = new SolidColorBrush(Color.FromArgb((byte)Math.Round(((argb >> 24) & 0xFF) * alpha),
            (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        b.Freeze();
        return b;
    }

    public static Brush Rgb(uint rgb, double alpha = 1) => Argb(0xFF000000u | rgb, alpha);

    // ---- text ------------------------------------------------------------

    /// `subtle` draws the text dimmed, `markdown` turns **double-starred** runs bold, and
    /// `explicitForeground` only says the colour is meant (a local colour already outranks the style).
    public static TextBlock Text(string text, string style = "Garvora.Text.Body", Brush? color = null,
        bool bold = false, bool wrap = true, bool italic = false, bool subtle = false, bool markdown = false,
        bool explicitForeground = false)
    {
        var t = new TextBlock
        {
            Text = text,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        if (color != null) t.Foreground = color;
        if (bold) t.FontWeight = FontWeights.SemiBold;
        if (italic) t.FontStyle = FontStyles.Italic;
        if (subtle) t.Opacity = 0.7;
        if (markdown) SetMarkdown(t, text);
        return t;
    }

    /// Fills the block from `text`, with the parts between `**` pairs in bold.
    static void SetMarkdown(TextBlock t, string text)
    {
        var parts = text.Split("**");
        if (parts.Length < 3) return;
        t.Inlines.Clear();
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0)
                t.Inlines.Add(i % 2 == 1 ? new System.Windows.Documents.Bold(new System.Windows.Documents.Run(parts[i])) : new System.Windows.Documents.Run(parts[i]));
    }

    public static TextBlock Title(string text) => Text(text, "Garvora.Text.Title");
    public static TextBlock Muted(string text) => Text(text, "Garvora.Text.Muted");
    public static TextBlock Caption(string text) => Text(text, "Garvora.Text.Caption");
    public static TextBlock Section(string text) => Text(text, "Garvora.Text.Section");

    // ---- buttons ---------------------------------------------------------

    /// Sizes: `compact` is a short toolbar button, `large` a big call to action, `wide` has a
    /// generous minimum width, `fullWidth` stretches across its column, and `touch` keeps the full
    /// touch height even when compact. `mirror` draws the kind as an outline (its colour on the text
    /// and border) instead of a fill. `markdown` turns **double-starred** runs of the label bold.
    public static Button Button(string label, string? testId = null, Action? onClick = null,
        ButtonKind kind = ButtonKind.Normal, bool enabled = true, bool fullWidth = false, bool compact = false,
        bool touch = false, bool large = false, bool wide = false, bool markdown = false, bool mirror = false)
    {
        var b = new Button { Content = label, MinHeight = Touch, Padding = new Thickness(14, 6, 14, 6), IsEnabled = enabled };
        var color = kind switch
        {
            ButtonKind.Primary => "Garvora.Brand.Accent.Brush",
            ButtonKind.Danger => "Garvora.Brand.Danger.Brush",
            _ => null,
        };
        if (mirror)
        {
            b.Background = Brushes.Transparent;
            if (color != null) { b.SetResourceReference(Control.ForegroundProperty, color); b.SetResourceReference(Control.BorderBrushProperty, color); }
        }
        else if (kind == ButtonKind.Primary) b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        else if (kind == ButtonKind.Danger) b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.DangerButton");
        else if (kind == ButtonKind.Subtle) b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        if (compact) { b.MinHeight = touch ? Touch : 32; b.Padding = new Thickness(10, 2, 10, 2); }
        if (large) { b.MinHeight = 56; b.Padding = new Thickness(24, 10, 24, 10); b.FontSize = 18; }
        if (wide) b.MinWidth = 200;
        if (fullWidth) b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        if (markdown) { var t = new TextBlock { Text = label }; SetMarkdown(t, label); b.Content = t; }
        if (testId != null) AutomationProperties.SetAutomationId(b, testId);
        AutomationProperties.SetName(b, label.Replace("**", ""));
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    /// Toolbar-style button with an icon glyph. The name doubles as tooltip
    /// and automation name.
    public static Button IconButton(string glyph, string name, string? testId = null, Action? onClick = null)
    {
        var b = new Button { Content = new GarvoraIcon { Glyph = glyph }, MinWidth = Touch, MinHeight = Touch, ToolTip = name };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        if (testId != null) AutomationProperties.SetAutomationId(b, testId);
        AutomationProperties.SetName(b, name);
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    // ---- chips / pills / cards -------------------------------------------

    public static ToggleButton Chip(string label, bool selected, string? testId = null, Action? onClick = null)
    {
        var c = new ChipButton(onClick ?? (() => { })) { Content = label, IsChecked = selected, MinHeight = 40, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 6) };
        if (testId != null) AutomationProperties.SetAutomationId(c, testId);
        AutomationProperties.SetName(c, label);
        return c;
    }

    /// Status pill: a rounded badge. The colour overload paints the
    /// background with the hue at 16% and the text at full strength.
    public static Border Pill(string text, Brush color, Brush background, string? testId = null)
    {
        var pill = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = background,
            Padding = new Thickness(8, 2, 8, 2),
            Child = new TextBlock { Text = text, Foreground = color, FontWeight = FontWeights.SemiBold, FontSize = 12 },
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (testId != null) { AutomationProperties.SetAutomationId(pill, testId); AutomationProperties.SetName(pill, text); }
        return pill;
    }

    /// A pill without a colour is neutral grey.
    public static Border Pill(string text, uint argb = 0xFF6B7280, string? testId = null)
        => Pill(text, Argb(argb), Argb(argb, 0.16), testId);

    /// Bordered card as a button, for tile/photo grids. Selection is shown by
    /// recolouring the border and (optionally) tinting the background — never
    /// by moving the content, so a QR code keeps its geometry when picked.
    public static Button CardButton(UIElement content, string? testId, string name, Action onClick,
                                     Brush? border = null, Brush? background = null, double borderWidth = 1)
    {
        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            BorderThickness = new Thickness(borderWidth),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        if (border != null) card.BorderBrush = border;
        if (background != null) card.Background = background;
        var btn = new Button
        {
            Content = card,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = PlainTemplate(),
        };
        if (testId != null) AutomationProperties.SetAutomationId(btn, testId);
        AutomationProperties.SetName(btn, name);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// No hover/press visuals on the outer button — the border is the cue.
    static ControlTemplate PlainTemplate() => new(typeof(Button))
    {
        VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)),
    };

    /// Wrapper that makes a block of controls a single addressable test "card",
    /// so UI tests can reach its whole content as one element.
    public static UserControl Group(string testId, UIElement content, string? name = null)
    {
        var g = new UserControl { Content = content, IsTabStop = false, Focusable = false };
        AutomationProperties.SetAutomationId(g, testId);
        if (name != null) AutomationProperties.SetName(g, name);
        return g;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static StackPanel Column(double gap, params UIElement[] children)
    {
        var p = new StackPanel();
        foreach (var c in children)
        {
            if (c is FrameworkElement fe && p.Children.Count > 0)
                fe.Margin = new Thickness(fe.Margin.Left, gap, fe.Margin.Right, fe.Margin.Bottom);
            p.Children.Add(c);
        }
        return p;
    }

    /// A thin horizontal hairline between two independent blocks stacked in a
    /// column — a visual break, no effect on anything else.
    public static System.Windows.Controls.Border Divider()
    {
        var d = new System.Windows.Controls.Border { Margin = new Thickness(0, 8, 0, 8) };
        d.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Divider");
        return d;
    }

    /// Places two blocks side by side: `right` docks to the right edge,
    /// `left` fills the rest.
    public static DockPanel Split(UIElement left, UIElement right)
    {
        var d = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(right, System.Windows.Controls.Dock.Right);
        d.Children.Add(right);
        d.Children.Add(left);
        return d;
    }

    /// Same as `Row` but wraps onto further lines instead of overflowing the
    /// window — for chip bars and other short, addressable pickers.
    public static WrapPanel Wrap(params UIElement[] children)
    {
        var p = new WrapPanel();
        foreach (var c in children) p.Children.Add(c);
        return p;
    }
}

/// A toggle chip that hands each toggle to a callback instead of flipping
/// `IsChecked` itself; the caller rebuilds with the new selection.
public sealed class ChipButton(Action onToggle) : ToggleButton
{
    protected override void OnToggle() => onToggle();
}

/// ICommand adapter over a delegate.
public sealed class RelayCommand(Action run, Func<bool>? canRun = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
    public bool CanExecute(object? parameter) => canRun?.Invoke() ?? true;
    public void Execute(object? parameter) => run();
}
