/*
 * Contains three input controls. SearchBox wraps a TextBox with a placeholder, an icon and a clear
 * button, and mirrors its text both ways with a two-way Text dependency property. VirtualList is
 * an ItemsControl on a recycling virtualizing panel whose row containers come from a caller's
 * factory and receive each item as DataContext. LanguageMenuButton shows the chosen interface
 * language and offers the system choice plus GarvoraLanguages.All in a context menu. On a pick it
 * applies the override, saves it to the preferences store and raises LanguageChosen.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>A one-line search field with a placeholder and a clear button; <see cref="Text"/> is observable.</summary>
public class SearchBox : ContentControl
{
    /// <summary>
    /// Binds two-way by default so a binding on Text updates its source as the user types. The
    /// change callback treats null as empty.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(SearchBox),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((SearchBox)d).OnTextChanged((string?)e.NewValue ?? "")));

    /// <summary>
    /// The left and right padding leave room for the icon and the clear button that share the same
    /// grid cell.
    /// </summary>
    private readonly TextBox _box = new() { Padding = new Thickness(30, 6, 30, 6), VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 36 };
    /// <summary>
    /// The placeholder ignores hit testing so clicks pass through to the box beneath it.
    /// </summary>
    private readonly TextBlock _placeholder = new() { Margin = new Thickness(32, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
    private readonly Button _clear = new() { Content = "\u2715", MinWidth = 32, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right };

    public SearchBox()
    {
        IsTabStop = false;
        _placeholder.SetResourceReference(StyleProperty, "Garvora.Text.Muted");
        _clear.SetResourceReference(StyleProperty, "Garvora.Style.IconButton");
        AutomationProperties.SetName(_clear, UiStrings.Clear);
        AutomationProperties.SetAutomationId(_clear, "search-clear");
        var icon = new GarvoraIcon { Glyph = "\uE721", Margin = new Thickness(10, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_placeholder);
        grid.Children.Add(icon);
        grid.Children.Add(_clear);
        Content = grid;
        // Typing flows from the box to Text through SetCurrentValue, which keeps an existing
        // binding in place. OnTextChanged then finds the box already equal and does not write it
        // back.
        _box.TextChanged += (_, _) => SetCurrentValue(TextProperty, _box.Text);
        // Esc clears only a non-empty box and is then marked handled; on an empty box the key is
        // left alone.
        _box.KeyDown += (_, e) => { if (e.Key == Key.Escape && _box.Text.Length > 0) { _box.Clear(); e.Handled = true; } };
        // Clearing goes through TextChanged, so Text becomes "" and the clear button hides again.
        _clear.Click += (_, _) => { _box.Clear(); _box.Focus(); };
        // The automation id given to the search box goes to the text field inside it.
        Loaded += (_, _) => AutomationProperties.SetAutomationId(_box, AutomationProperties.GetAutomationId(this));
    }

    public SearchBox(string placeholder) : this() => Placeholder = placeholder;

    /// <summary>
    /// Setting null stores "".
    /// </summary>
    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value ?? ""); }

    public string Placeholder
    {
        get => _placeholder.Text;
        set { _placeholder.Text = value; AutomationProperties.SetName(_box, value); }
    }

    public string ClearTestId { get => AutomationProperties.GetAutomationId(_clear); set => AutomationProperties.SetAutomationId(_clear, value); }

    private void OnTextChanged(string text)
    {
        // The equality check stops a write-back loop between the box and the property, and it
        // avoids resetting the caret while the user types.
        if (_box.Text != text) _box.Text = text;
        _placeholder.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _clear.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>
/// A virtualised vertical list whose rows come from <see cref="Factory"/> and are recycled: each
/// row receives its item as DataContext and draws itself from it.
/// </summary>
public class VirtualList : ItemsControl
{
    public VirtualList()
    {
        VirtualizingPanel.SetIsVirtualizing(this, true);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(this, true);
        IsTabStop = false;
        // Rows are created only for the visible area, because the template wraps a
        // VirtualizingStackPanel in a ScrollViewer with CanContentScroll set.
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        scroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
        scroll.SetValue(FocusableProperty, false);
        scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        Template = new ControlTemplate(typeof(VirtualList)) { VisualTree = scroll };
    }

    /// <summary>Makes one row element.</summary>
    public Func<FrameworkElement>? Factory { get; set; }

    /// <summary>
    /// Every item gets a container, even an item that is itself an element, so items are always
    /// treated as data.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item) => false;

    /// <summary>
    /// Without a Factory each item gets a plain ContentPresenter.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() => Factory?.Invoke() ?? new ContentPresenter();

    // The row draws itself from its DataContext, so the base (which would set Content) is skipped.
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        // The fallback presenter shows the item as its Content, while a factory row gets it as
        // DataContext. With recycling, the same row is handed each new item here.
        if (element is ContentPresenter cp) cp.Content = item;
        else if (element is FrameworkElement fe) fe.DataContext = item;
    }
}

/// <summary>
/// Picks the interface language: the system's or one of <see cref="GarvoraLanguages.All"/>. The choice
/// takes effect at once for texts read afterwards and is saved with the interface preferences;
/// <see cref="LanguageChosen"/> tells the host to redraw.
/// </summary>
public class LanguageMenuButton : Button
{
    private bool _isRow;

    public LanguageMenuButton()
    {
        MinHeight = 40;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetAutomationId(this, "language-menu");
        AutomationProperties.SetName(this, UiStrings.Language);
        // Drawn on Loaded so the current language is read from preferences when the button
        // appears.
        Loaded += (_, _) => Render();
    }

    /// <summary>Drawn as a full-width settings row (label left, current language right) instead of a compact button.</summary>
    public bool IsRow { get => _isRow; set { _isRow = value; Render(); } }

    public event EventHandler? LanguageChosen;

    /// <summary>
    /// Read fresh from the store on each use. Null, meaning no store or no saved choice, stands for
    /// the system language.
    /// </summary>
    private static string? Chosen => UiPreferencesStore.Current?.Load().Language;

    private void Render()
    {
        // A saved code that is not in GarvoraLanguages.All also shows as the system language.
        var current = GarvoraLanguages.All.FirstOrDefault(l => l.Code == Chosen)?.Name ?? UiStrings.LanguageSystem;
        var globe = new GarvoraIcon { Glyph = "\uE774", Margin = new Thickness(0, 0, 8, 0) };
        if (!_isRow)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(globe);
            row.Children.Add(new TextBlock { Text = current, VerticalAlignment = VerticalAlignment.Center });
            Content = row;
            return;
        }
        var dock = new DockPanel();
        // The right-docked value is added before the label, which as the last child fills the
        // middle.
        var value = new TextBlock { Text = current + "  \u25BE", VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(globe, Dock.Left);
        DockPanel.SetDock(value, Dock.Right);
        dock.Children.Add(globe);
        dock.Children.Add(value);
        dock.Children.Add(new TextBlock { Text = UiStrings.Language, VerticalAlignment = VerticalAlignment.Center });
        Content = dock;
    }

    protected override void OnClick()
    {
        // Calling the base first keeps Click handlers and Command working before the menu opens.
        base.OnClick();
        var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Add(string? code, string name)
        {
            // The system entry is checked when no language is saved, since null equals null.
            var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = Chosen == code };
            AutomationProperties.SetAutomationId(item, "language-" + (code ?? "system"));
            item.Click += (_, _) => Choose(code);
            menu.Items.Add(item);
        }
        Add(null, UiStrings.LanguageSystem);
        foreach (var l in GarvoraLanguages.All) Add(l.Code, l.Name);
        menu.IsOpen = true;
    }

    private void Choose(string? code)
    {
        // The override is applied first, so texts read by Render and by LanguageChosen handlers
        // are already in the new language.
        GarvoraLanguage.SetOverride(code);
        // Saved only when a store exists; the with expression keeps every other preference.
        if (UiPreferencesStore.Current is { } store) store.Save(store.Load() with { Language = code });
        Render();
        LanguageChosen?.Invoke(this, EventArgs.Empty);
    }
}
