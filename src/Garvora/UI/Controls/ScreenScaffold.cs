/*
 * Frames a screen with a template built in code: a header (back button, one action button, a panel
 * of actions, a title), a banner area, and the body. The property setters only store values in
 * fields and call Sync. Sync pushes those values into the template parts that OnApplyTemplate
 * looks up by name. Before the template is applied, those parts are null and Sync skips them, and
 * OnApplyTemplate calls Sync once more to catch up. Panels and the action button are detached from
 * any earlier Panel parent before they are shown.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Garvora.UI.Controls;

/// <summary>
/// The frame of a screen: a header (back button "screen-back", title, actions), a stack of
/// banners, and the screen's content. A scaffold with no header is a plain host for a pushed screen.
/// </summary>
public class ScreenScaffold : ContentControl
{
    private FrameworkElement? _header;
    private Button? _back;
    private TextBlock? _title;
    private ContentPresenter? _actions, _banners, _action;
    private string _titleText = "";
    private Panel? _actionsPanel, _bannersPanel;
    private bool _showHeader = true, _addBack;
    private ICommand? _backCommand;
    private Button? _actionButton;

    public ScreenScaffold()
    {
        Template = BuildTemplate();
        IsTabStop = false;
        // The scaffold itself takes no focus, so Tab goes straight to the back button, the actions
        // and the body.
        Focusable = false;
    }

    public string Title { get => _titleText; set { _titleText = value; Sync(); } }
    public Panel? Actions { get => _actionsPanel; set { _actionsPanel = value; Sync(); } }
    public Panel? Banners { get => _bannersPanel; set { _bannersPanel = value; Sync(); } }
    public bool ShowHeader { get => _showHeader; set { _showHeader = value; Sync(); } }

    /// <summary>What the back button runs; the button shows only when there is one (or <see cref="AddBackButton"/>).</summary>
    public ICommand? BackCommand { get => _backCommand; set { _backCommand = value; Sync(); } }
    /// <summary>
    /// With AddBackButton true and no BackCommand, the button is shown but runs no command.
    /// </summary>
    public bool AddBackButton { get => _addBack; set { _addBack = value; Sync(); } }

    /// <summary>The screen's content (same as <see cref="ContentControl.Content"/>).</summary>
    public object? Body { get => Content; set => Content = value; }

    /// <summary>The automation id of the whole screen.</summary>
    public string TestId { get => AutomationProperties.GetAutomationId(this); init => AutomationProperties.SetAutomationId(this, value); }

    /// <summary>A single header action button with this label (see <see cref="Action"/>).</summary>
    public string? ActionLabel { get => Action.Content as string; init { Action.Content = value; AutomationProperties.SetName(Action, value ?? ""); Sync(); } }
    public string? ActionAutomationId { get => AutomationProperties.GetAutomationId(Action); init => AutomationProperties.SetAutomationId(Action, value ?? ""); }
    /// <summary>
    /// The button is created on first access. The ActionLabel and ActionAutomationId init setters
    /// create it, so a scaffold without them leaves _actionButton null and PART_Action stays empty.
    /// </summary>
    public Button Action => _actionButton ??= new Button { MinHeight = 40, Margin = new Thickness(8, 0, 0, 0) };

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The as-casts leave a field null when a part is missing or has another type, and Sync
        // then leaves that part alone.
        _header = GetTemplateChild("PART_Header") as FrameworkElement;
        _back = GetTemplateChild("PART_Back") as Button;
        _title = GetTemplateChild("PART_Title") as TextBlock;
        _actions = GetTemplateChild("PART_Actions") as ContentPresenter;
        _action = GetTemplateChild("PART_Action") as ContentPresenter;
        _banners = GetTemplateChild("PART_Banners") as ContentPresenter;
        Sync();
    }

    private void Sync()
    {
        if (_header != null) _header.Visibility = _showHeader ? Visibility.Visible : Visibility.Collapsed;
        if (_title != null) _title.Text = _titleText;
        if (_back != null)
        {
            _back.Command = _backCommand;
            _back.Visibility = _backCommand != null || _addBack ? Visibility.Visible : Visibility.Collapsed;
        }
        // The reference check skips work when the part already shows this object. Detach runs
        // first because a WPF element may have only one logical parent, and placing one still held
        // in another Panel would throw.
        if (_actions != null && !ReferenceEquals(_actions.Content, _actionsPanel)) _actions.Content = Detach(_actionsPanel);
        if (_action != null && !ReferenceEquals(_action.Content, _actionButton)) _action.Content = Detach(_actionButton);
        if (_banners != null && !ReferenceEquals(_banners.Content, _bannersPanel)) _banners.Content = Detach(_bannersPanel);
    }

    private static FrameworkElement? Detach(FrameworkElement? e)
    {
        // Only Panel parents are handled; an element held by any other parent comes back
        // unchanged.
        if (e?.Parent is Panel p) p.Children.Remove(e);
        return e;
    }

    private static ControlTemplate BuildTemplate()
    {
        var root = new FrameworkElementFactory(typeof(DockPanel));

        // The factory names (PART_…) are what GetTemplateChild finds in OnApplyTemplate.
        var header = new FrameworkElementFactory(typeof(Border), "PART_Header");
        header.SetValue(DockPanel.DockProperty, Dock.Top);
        header.SetValue(Border.PaddingProperty, new Thickness(12, 8, 12, 8));
        header.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
        header.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        header.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        var bar = new FrameworkElementFactory(typeof(DockPanel));
        header.AppendChild(bar);
        var back = new FrameworkElementFactory(typeof(Button), "PART_Back");
        back.SetValue(DockPanel.DockProperty, Dock.Left);
        back.SetValue(ContentProperty, "\u2190");
        back.SetValue(MinWidthProperty, 44.0);
        back.SetValue(MinHeightProperty, 44.0);
        back.SetValue(FontSizeProperty, 18.0);
        back.SetValue(AutomationProperties.AutomationIdProperty, "screen-back");
        back.SetValue(AutomationProperties.NameProperty, Strings.UiStrings.Back);
        back.SetResourceReference(StyleProperty, "Garvora.Style.IconButton");
        var action = new FrameworkElementFactory(typeof(ContentPresenter), "PART_Action");
        action.SetValue(DockPanel.DockProperty, Dock.Right);
        var actions = new FrameworkElementFactory(typeof(ContentPresenter), "PART_Actions");
        actions.SetValue(DockPanel.DockProperty, Dock.Right);
        actions.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var title = new FrameworkElementFactory(typeof(TextBlock), "PART_Title");
        title.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        title.SetValue(MarginProperty, new Thickness(8, 0, 8, 0));
        title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        title.SetResourceReference(StyleProperty, "Garvora.Text.Title");
        // Docking order matters: back docks left, the action button docks right at the far edge,
        // and the actions dock right inside it. The title is added last, so as the DockPanel's
        // last child it fills the space between them and trims with an ellipsis.
        bar.AppendChild(back);
        bar.AppendChild(action);
        bar.AppendChild(actions);
        bar.AppendChild(title);

        var banners = new FrameworkElementFactory(typeof(ContentPresenter), "PART_Banners");
        banners.SetValue(DockPanel.DockProperty, Dock.Top);
        banners.SetValue(MarginProperty, new Thickness(12, 8, 12, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // The header docks top, the banners dock top under it, and the undocked content presenter
        // is the last child, so it fills the rest of the screen.
        root.AppendChild(header);
        root.AppendChild(banners);
        root.AppendChild(content);
        return new ControlTemplate(typeof(ScreenScaffold)) { VisualTree = root };
    }
}
