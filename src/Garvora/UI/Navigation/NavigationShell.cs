using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Garvora.UI.Controls;

namespace Garvora.UI.Navigation;

/// <summary>One destination of a <see cref="NavigationShell"/>: its automation id, label and icon key.</summary>
public sealed record NavItem(string TestId, string Label, string Key);

/// <summary>
/// A side rail of destinations beside a content area. The host listens to <see cref="SelectionChanged"/>
/// and puts the matching view into <see cref="Content"/>.
/// </summary>
public class NavigationShell : DockPanel
{
    private readonly StackPanel _rail = new() { Margin = new Thickness(8) };
    private readonly ContentControl _host = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly Dictionary<NavItem, ToggleButton> _buttons = [];

    public NavigationShell()
    {
        var rail = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = new ScrollViewer { Content = _rail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        rail.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        rail.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        SetDock(rail, Dock.Left);
        Children.Add(rail);
        Children.Add(_host);
        Items.CollectionChanged += (_, _) => BuildRail();
    }

    public ObservableCollection<NavItem> Items { get; } = [];

    public NavItem? SelectedItem { get; private set; }

    public object? Content { get => _host.Content; set => _host.Content = value; }

    /// <summary>Raised with the previous and the new item.</summary>
    public event EventHandler<(NavItem? Old, NavItem? New)>? SelectionChanged;

    /// <summary>Selects the item with this automation id; an unknown id or the current one changes nothing.</summary>
    public void Select(string testId)
    {
        var item = Items.FirstOrDefault(i => i.TestId == testId);
        if (item is null || item == SelectedItem) { Mark(); return; }
        var old = SelectedItem;
        SelectedItem = item;
        Mark();
        SelectionChanged?.Invoke(this, (old, item));
    }

    private void BuildRail()
    {
        _rail.Children.Clear();
        _buttons.Clear();
        foreach (var item in Items)
        {
            var label = new StackPanel();
            label.Children.Add(new GarvoraIcon { Concept = item.Key, FontSize = 20 });
            label.Children.Add(new TextBlock { Text = item.Label, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
            var b = new ToggleButton { Content = label, MinWidth = 84, MinHeight = 60, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(6) };
            AutomationProperties.SetAutomationId(b, item.TestId);
            AutomationProperties.SetName(b, item.Label);
            b.Click += (_, _) => Select(item.TestId);
            _buttons[item] = b;
            _rail.Children.Add(b);
        }
        Mark();
    }

    private void Mark()
    {
        foreach (var (item, b) in _buttons) b.IsChecked = item == SelectedItem;
    }
}
