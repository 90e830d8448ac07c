/*
 * Builds a first-run choice screen and its choice cards in code, with no XAML. ModePickerScaffold
 * swaps its template for a bare ContentPresenter and fills its own base content with a scrolling,
 * centred column of brand, subtitle and a presenter for the choices. Its hiding Content property
 * sends whatever a caller sets into that choices presenter, so the frame stays in place. ModeCard
 * is a Button drawn only as a bordered card. Its Highlighted flag repaints the border width and
 * brush through theme resource references.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Garvora.UI.Controls;

/// <summary>The frame of a first-run choice screen: the brand, a line under it, and the choices.</summary>
public class ModePickerScaffold : ContentControl
{
    private readonly TextBlock _brand = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _subtitle = new() { HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 20) };
    private readonly ContentPresenter _choices = new() { HorizontalAlignment = HorizontalAlignment.Center };

    public ModePickerScaffold()
    {
        IsTabStop = false;
        _brand.SetResourceReference(StyleProperty, "Garvora.Text.Headline");
        _subtitle.SetResourceReference(StyleProperty, "Garvora.Text.Muted");
        var column = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
        column.Children.Add(_brand);
        column.Children.Add(_subtitle);
        column.Children.Add(_choices);
        // The template is just a ContentPresenter, so the control shows its base content (the
        // scroll viewer below) without any of the default chrome.
        Template = new ControlTemplate(typeof(ModePickerScaffold)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        // This must go through base.Content because the class hides Content; setting Content here
        // would put the frame inside its own choices presenter.
        base.Content = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public string Brand { get => _brand.Text; set => _brand.Text = value; }
    public string Subtitle { get => _subtitle.Text; set => _subtitle.Text = value; }

    /// <summary>The choices, shown under the subtitle.</summary>
    public new object? Content { get => _choices.Content; set => _choices.Content = value; }
}

/// <summary>One choice on a <see cref="ModePickerScaffold"/>: a title and a description on a card; a highlighted card is the suggested one.</summary>
public class ModeCard : Button
{
    private readonly Border _card = new() { CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14), BorderThickness = new Thickness(1) };
    private readonly TextBlock _title = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private bool _highlighted;

    public ModeCard()
    {
        _title.SetResourceReference(StyleProperty, "Garvora.Text.Section");
        _description.SetResourceReference(StyleProperty, "Garvora.Text.Muted");
        var text = new StackPanel();
        text.Children.Add(_title);
        text.Children.Add(_description);
        _card.Child = text;
        _card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        Content = _card;
        Margin = new Thickness(0, 0, 0, 12);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Cursor = System.Windows.Input.Cursors.Hand;
        // Replacing the Button template drops the default button look, so only the card border
        // shows; the card gives the only visual cue for a highlight.
        Template = new ControlTemplate(typeof(ModeCard)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        // The first paint sets the 1-pixel border-brush reference; without it the card would have
        // no border brush until Highlighted is set.
        Paint();
    }

    /// <summary>
    /// The automation name follows the title, so assistive tools announce the card by its title and
    /// not by the card's nested content.
    /// </summary>
    public string Title { get => _title.Text; set { _title.Text = value; AutomationProperties.SetName(this, value); } }
    public string Description { get => _description.Text; set => _description.Text = value; }
    public bool Highlighted { get => _highlighted; set { _highlighted = value; Paint(); } }

    private void Paint()
    {
        _card.BorderThickness = new Thickness(_highlighted ? 2 : 1);
        // These are resource references, not fixed brushes, so a theme switch recolours the border
        // without another Paint call.
        _card.SetResourceReference(Border.BorderBrushProperty, _highlighted ? "Garvora.Brand.Accent.Brush" : "Garvora.Brand.Border.Brush");
    }
}
