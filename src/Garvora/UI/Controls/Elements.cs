/*
 * Provides small building blocks for screens: automation id and name helpers, text style keys, an
 * icon-font glyph, a spinning busy ring, and loading, empty, error and busy-button states built
 * from them. Each control puts together plain WPF elements in its constructor and exposes a few
 * properties that write straight into those elements, often also setting the control's accessible
 * name. Colours and text styles come from theme resource keys rather than fixed values.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>Automation handles on any element, returning the element for chaining.</summary>
public static class ElementIds
{
    /// <summary>Sets the automation id (what UI tests and voice find the element by).</summary>
    public static T TestId<T>(this T element, string id) where T : DependencyObject
    {
        // Returns the same element so the call can follow an object initializer, as in new Button
        // { … }.TestId("x").
        AutomationProperties.SetAutomationId(element, id);
        return element;
    }

    /// <summary>Sets the accessible name.</summary>
    public static T A11yName<T>(this T element, string name) where T : DependencyObject
    {
        AutomationProperties.SetName(element, name);
        return element;
    }
}

/// <summary>Style keys of the theme's text styles.</summary>
public static class TextStyle
{
    public const string Body = "Garvora.Text.Body";
    public const string Caption = "Garvora.Text.Caption";
}

/// <summary>A glyph from the Windows icon font, by code point or by a named concept.</summary>
public class GarvoraIcon : TextBlock
{
    private static readonly Dictionary<string, string> Concepts = new()
    {
        ["menu"] = "\uE8A1", ["labels"] = "\uE8EC", ["codes"] = "\uED14", ["locations"] = "\uE707",
        ["orders"] = "\uE7BF", ["phone"] = "\uE717", ["account"] = "\uE77B", ["search"] = "\uE721",
        ["error"] = "\uE783", ["empty"] = "\uE7C3",
    };

    public GarvoraIcon()
    {
        // In a comma-separated family list, the second font is used for glyphs the first does not
        // provide or when the first is not installed.
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        FontSize = 16;
        TextAlignment = TextAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
    }

    public string Glyph { get => Text; set => Text = value; }

    /// <summary>A named concept ("orders", "phone", …); an unknown one shows the generic glyph.</summary>
    private string? _concept;

    public string? Concept
    {
        get => _concept;
        // Null clears the glyph, and a name missing from Concepts gets the same code point as
        // "empty".
        set { _concept = value; Text = value is null ? "" : Concepts.GetValueOrDefault(value, "\uE7C3"); }
    }
}

/// <summary>An indeterminate busy ring.</summary>
public class Spinner : ContentControl
{
    public Spinner()
    {
        Width = Height = 24;
        IsTabStop = false;
        var turn = new RotateTransform();
        var ring = new Ellipse
        {
            StrokeThickness = 3,
            StrokeDashArray = [6, 4],
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = turn,
        };
        ring.SetResourceReference(Shape.StrokeProperty, "Garvora.Brand.Accent.Brush");
        Content = ring;
        AutomationProperties.SetName(this, UiStrings.Loading);
        // One full turn per second, repeated without end.
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
        // Only a shown spinner turns, so hidden ones cost nothing.
        void Run() => turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible ? spin : null);
        // Run starts the animation when the spinner is visible and removes it by passing null when
        // hidden, so both events can call it any number of times.
        IsVisibleChanged += (_, _) => Run();
        Loaded += (_, _) => Run();
        // Unloading removes the animation whatever the visibility.
        Unloaded += (_, _) => turn.BeginAnimation(RotateTransform.AngleProperty, null);
    }
}

/// <summary>A spinner with an optional line under it, centred in the space it is given.</summary>
public class LoadingBox : ContentControl
{
    private readonly TextBlock _text = new() { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };

    public LoadingBox()
    {
        IsTabStop = false;
        _text.SetResourceReference(StyleProperty, "Garvora.Text.Muted");
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
        stack.Children.Add(new Spinner());
        stack.Children.Add(_text);
        Content = stack;
        AutomationProperties.SetName(this, UiStrings.Loading);
    }

    public string? Text
    {
        get => _text.Text;
        // Null and empty text both hide the line, and the stored text is kept as "" rather than
        // null.
        set { _text.Text = value ?? ""; _text.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }
}

/// <summary>Nothing to show yet: an icon and a line.</summary>
public class EmptyState : ContentControl
{
    /// <summary>
    /// Starts on the same generic glyph that an unknown concept gets.
    /// </summary>
    private readonly GarvoraIcon _icon = new() { FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center, Text = "\uE7C3" };
    private readonly TextBlock _title = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };

    public EmptyState()
    {
        IsTabStop = false;
        _icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        _title.SetResourceReference(StyleProperty, "Garvora.Text.Muted");
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24), MaxWidth = 420 };
        stack.Children.Add(_icon);
        stack.Children.Add(_title);
        Content = stack;
    }

    /// <summary>
    /// Concept and Glyph both write the icon's text, so whichever is set last wins.
    /// </summary>
    public string? Concept { get => _icon.Concept; set => _icon.Concept = value; }
    public string Glyph { get => _icon.Glyph; set => _icon.Glyph = value; }
    public string Title { get => _title.Text; set { _title.Text = value; AutomationProperties.SetName(this, value); } }
}

/// <summary>A failure message with a retry button when a retry command is given.</summary>
public class ErrorBox : ContentControl
{
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly Button _retry = new() { Content = UiStrings.Retry, Margin = new Thickness(0, 12, 0, 0), MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };

    public ErrorBox()
    {
        IsTabStop = false;
        _message.SetResourceReference(StyleProperty, "Garvora.Text.Body");
        _message.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        AutomationProperties.SetAutomationId(_retry, "error-retry");
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24), MaxWidth = 480 };
        stack.Children.Add(_message);
        stack.Children.Add(_retry);
        Content = stack;
    }

    public string Message { get => _message.Text; set { _message.Text = value; AutomationProperties.SetName(this, value); } }

    public System.Windows.Input.ICommand? RetryCommand
    {
        get => _retry.Command;
        // With no command the retry button stays collapsed and only the message shows.
        set { _retry.Command = value; _retry.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible; }
    }
}

/// <summary>A button that shows a spinner and ignores clicks while its work runs.</summary>
public class LoadingButton : Button
{
    private readonly Spinner _spinner = new() { Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _label = new() { VerticalAlignment = VerticalAlignment.Center };

    public LoadingButton()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_spinner);
        row.Children.Add(_label);
        Content = row;
        MinHeight = 40;
    }

    public string Label { get => _label.Text; set { _label.Text = value; AutomationProperties.SetName(this, value); } }

    public bool IsLoading
    {
        // The loading state is kept only as the spinner's visibility.
        get => _spinner.Visibility == Visibility.Visible;
        set => _spinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override void OnClick()
    {
        // Clicks during loading are dropped before Click or Command fire. IsEnabled is not
        // changed, so the button keeps its enabled look.
        if (!IsLoading) base.OnClick();
    }
}
