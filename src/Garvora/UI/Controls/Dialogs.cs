/*
 * Shows a modal card in its own borderless window laid over the owner window. GarvoraDialog never
 * closes itself: its buttons call RequestClose, which applies the BeforeDismiss veto to false
 * results and then invokes Closer, a delegate that ShowAsync installs. ShowAsync covers the
 * owner's bounds with a darkened backdrop, disables the owner, and completes its task once Closer
 * runs. The window's own close, Esc and backdrop clicks are all routed through
 * RequestClose(false), so the veto applies to them too. Property setters store values and call
 * Sync, which copies them onto the template parts once those parts exist.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>
/// A modal card: a title, the caller's content, and a primary and a secondary button. The primary
/// button resolves true (after <see cref="BeforePrimary"/> allows it); the secondary button, the
/// close button, Esc and a backdrop click resolve false (after <see cref="BeforeDismiss"/> allows it).
/// The template names its parts PART_Primary, PART_Secondary and PART_Close.
/// </summary>
public class GarvoraDialog : ContentControl
{
    private Button? _primary, _secondary, _close;
    private TextBlock? _title;
    private string _titleText = "", _primaryText = "OK";
    private string? _secondaryText;
    private bool _primaryEnabled = true, _showSecondary = true, _destructive;
    /// <summary>
    /// Set by GarvoraDialogs.ShowAsync while the dialog is shown and cleared when it closes. With
    /// no Closer, RequestClose does nothing.
    /// </summary>
    internal Action<bool>? Closer;

    public GarvoraDialog()
    {
        Template = DefaultTemplate();
        Focusable = false;
    }

    /// <summary>
    /// Each setter calls Sync, which skips parts not yet found, and OnApplyTemplate syncs again, so
    /// properties may be set before or after the template is applied.
    /// </summary>
    public string Title { get => _titleText; set { _titleText = value; AutomationProperties.SetName(this, value); Sync(); } }
    public string PrimaryText { get => _primaryText; set { _primaryText = value; Sync(); } }
    public string? SecondaryText { get => _secondaryText; set { _secondaryText = value; Sync(); } }
    public bool IsPrimaryEnabled { get => _primaryEnabled; set { _primaryEnabled = value; Sync(); } }
    public bool ShowSecondary { get => _showSecondary; set { _showSecondary = value; Sync(); } }
    public bool IsDestructive { get => _destructive; set { _destructive = value; Sync(); } }
    public string PrimaryTestId { get; set; } = "dialog-primary";
    public string SecondaryTestId { get; set; } = "dialog-secondary";
    public string CloseTestId { get; set; } = "dialog-close";
    public bool CloseOnBackdrop { get; set; } = true;

    /// <summary>Asked on a primary click; false keeps the dialog open.</summary>
    public Func<bool>? BeforePrimary { get; set; }

    /// <summary>Asked before any close that resolves false; false keeps the dialog open.</summary>
    public Func<bool>? BeforeDismiss { get; set; }

    /// <summary>Closes the dialog with <paramref name="result"/>; a false close asks <see cref="BeforeDismiss"/> first.</summary>
    public void RequestClose(bool result)
    {
        // A true result skips BeforeDismiss, because the primary button asks BeforePrimary itself
        // before calling here.
        if (!result && BeforeDismiss is { } ask && !ask()) return;
        Closer?.Invoke(result);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _primary = GetTemplateChild("PART_Primary") as Button;
        _secondary = GetTemplateChild("PART_Secondary") as Button;
        _close = GetTemplateChild("PART_Close") as Button;
        _title = GetTemplateChild("PART_Title") as TextBlock;
        // A null BeforePrimary counts as allowing the close.
        if (_primary != null) _primary.Click += (_, _) => { if (BeforePrimary?.Invoke() ?? true) RequestClose(true); };
        if (_secondary != null) _secondary.Click += (_, _) => RequestClose(false);
        if (_close != null) _close.Click += (_, _) => RequestClose(false);
        Sync();
    }

    private void Sync()
    {
        if (_title != null) _title.Text = _titleText;
        if (_primary != null)
        {
            _primary.Content = _primaryText;
            _primary.IsEnabled = _primaryEnabled;
            AutomationProperties.SetAutomationId(_primary, PrimaryTestId);
            // A destructive dialog swaps the primary button to the danger style; both styles are
            // theme resource references.
            _primary.SetResourceReference(StyleProperty, _destructive ? "Garvora.Style.DangerButton" : "Garvora.Style.PrimaryButton");
        }
        if (_secondary != null)
        {
            _secondary.Content = _secondaryText;
            // The secondary button shows only when ShowSecondary is true and it has text.
            // SecondaryText starts null, so by default only the primary button and the close
            // button show.
            _secondary.Visibility = _showSecondary && !string.IsNullOrEmpty(_secondaryText) ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetAutomationId(_secondary, SecondaryTestId);
        }
        if (_close != null) AutomationProperties.SetAutomationId(_close, CloseTestId);
    }

    /// <summary>
    /// Builds the card in code. The header (close on the right, title filling) is docked at the top
    /// and the buttons at the bottom, and the ContentPresenter is added last so it fills the
    /// middle.
    /// </summary>
    private static ControlTemplate DefaultTemplate()
    {
        var card = new FrameworkElementFactory(typeof(Border));
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        card.SetValue(Border.PaddingProperty, new Thickness(20, 14, 20, 16));
        card.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        card.AppendChild(dock);

        var header = new FrameworkElementFactory(typeof(DockPanel));
        header.SetValue(DockPanel.DockProperty, Dock.Top);
        header.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 12));
        var close = new FrameworkElementFactory(typeof(Button), "PART_Close");
        close.SetValue(DockPanel.DockProperty, Dock.Right);
        close.SetValue(ContentProperty, "\u2715");
        close.SetValue(MinWidthProperty, 36.0);
        close.SetValue(MinHeightProperty, 36.0);
        close.SetValue(AutomationProperties.NameProperty, UiStrings.Close);
        close.SetResourceReference(StyleProperty, "Garvora.Style.IconButton");
        var title = new FrameworkElementFactory(typeof(TextBlock), "PART_Title");
        title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        title.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        title.SetResourceReference(StyleProperty, "Garvora.Text.Title");
        header.AppendChild(close);
        header.AppendChild(title);

        var buttons = new FrameworkElementFactory(typeof(StackPanel), "PART_Buttons");
        buttons.SetValue(DockPanel.DockProperty, Dock.Bottom);
        buttons.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        buttons.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
        buttons.SetValue(MarginProperty, new Thickness(0, 16, 0, 0));
        var secondary = new FrameworkElementFactory(typeof(Button), "PART_Secondary");
        secondary.SetValue(MinHeightProperty, 40.0);
        secondary.SetValue(MinWidthProperty, 96.0);
        secondary.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        var primary = new FrameworkElementFactory(typeof(Button), "PART_Primary");
        primary.SetValue(MinHeightProperty, 40.0);
        primary.SetValue(MinWidthProperty, 96.0);
        // IsDefault lets Enter press the primary button.
        primary.SetValue(Button.IsDefaultProperty, true);
        // Secondary is added before primary, so primary sits rightmost.
        buttons.AppendChild(secondary);
        buttons.AppendChild(primary);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        dock.AppendChild(header);
        dock.AppendChild(buttons);
        dock.AppendChild(content);
        return new ControlTemplate(typeof(GarvoraDialog)) { VisualTree = card };
    }
}

/// <summary>Shows <see cref="GarvoraDialog"/>s over the window of an anchor element.</summary>
public static class GarvoraDialogs
{
    /// <summary>Shows the dialog modally over the anchor's window; true when it closed through its primary button.</summary>
    public static Task<bool> ShowAsync(DependencyObject anchor, GarvoraDialog dialog)
    {
        // Falls back to the application's main window when the anchor is in no window. The owner
        // stays null if neither exists.
        var owner = Window.GetWindow(anchor) ?? Application.Current?.MainWindow;
        var done = new TaskCompletionSource<bool>();
        // A dialog still inside a panel from an earlier showing is detached first, since an
        // element can have only one parent.
        if (dialog.Parent is Panel old) old.Children.Remove(dialog);
        dialog.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.VerticalAlignment = VerticalAlignment.Center;
        dialog.Margin = new Thickness(24);
        // A partly transparent black backdrop fills the host window behind the centred card.
        var backdrop = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0)) };
        backdrop.Children.Add(dialog);
        var host = new Window
        {
            Owner = owner,
            Content = backdrop,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Title = dialog.Title,
        };
        if (owner != null)
        {
            // The host takes the owner's bounds so the backdrop covers it exactly. For a maximized
            // owner, RestoreBounds gives the normal bounds and the host is then maximized too.
            var b = owner.WindowState == WindowState.Maximized ? owner.RestoreBounds : new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
            (host.Left, host.Top, host.Width, host.Height) = (b.Left, b.Top, b.Width, b.Height);
            if (owner.WindowState == WindowState.Maximized) host.WindowState = WindowState.Maximized;
        }
        else
        {
            // Without an owner the window sizes to the card and centres on the screen.
            host.SizeToContent = SizeToContent.WidthAndHeight;
            host.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var closed = false;
        // The closed flag makes closing run once. The host.Close call inside raises Closing again,
        // which now returns early instead of asking for another dismiss.
        dialog.Closer = result =>
        {
            if (closed) return;
            closed = true;
            dialog.Closer = null;
            // The owner is re-enabled before the host closes so it can take activation back. The
            // dialog is then detached so it can be shown again, and the task completes last.
            if (owner != null) owner.IsEnabled = true;
            host.Close();
            backdrop.Children.Remove(dialog);
            owner?.Activate();
            done.TrySetResult(result);
        };
        host.Closing += (_, e) =>
        {
            if (closed) return;
            // A close from outside, such as Alt+F4, is cancelled and turned into a dismiss
            // request, so BeforeDismiss can refuse it.
            e.Cancel = true;
            dialog.RequestClose(false);
        };
        host.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            dialog.RequestClose(false);
        };
        backdrop.MouseLeftButtonDown += (_, e) =>
        {
            // Only clicks on the backdrop itself count; a click inside the card has the card or
            // one of its children as OriginalSource.
            if (e.OriginalSource == backdrop && dialog.CloseOnBackdrop) dialog.RequestClose(false);
        };
        // Focus moves to the first focusable element inside the dialog once the window has loaded.
        host.Loaded += (_, _) => dialog.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        // Disabling the owner and using Show rather than ShowDialog makes the dialog modal without
        // blocking, so the task is returned at once.
        if (owner != null) owner.IsEnabled = false;
        host.Show();
        return done.Task;
    }

    /// <summary>A plain wrapped line of text as dialog content.</summary>
    public static UIElement Message(string text)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 };
        t.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Text.Body");
        return t;
    }

    /// <summary>Asks before something that can't be undone; the confirm button is drawn as dangerous.</summary>
    public static Task<bool> ConfirmIrreversibleAsync(DependencyObject anchor, string title, string message, string confirm, string? testId = null) =>
        ShowAsync(anchor, new GarvoraDialog
        {
            Title = title,
            Content = Message(message),
            PrimaryText = confirm,
            SecondaryText = UiStrings.Cancel,
            IsDestructive = true,
            PrimaryTestId = testId ?? "confirm-irreversible",
        });
}
