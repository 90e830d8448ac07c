/*
 * Lays out elements side by side in a Grid, giving each added element its own new equal star-width
 * column.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrareTec.Screens;

/// <summary>
/// Equal-width columns, left-to-right.
/// </summary>
internal sealed class UniformGrid2
{
    public Grid Panel { get; } = new();

    public void Add(FrameworkElement e)
    {
        int col = Panel.ColumnDefinitions.Count;
        Panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Every column after the first gets a 4-unit left gap.
        e.Margin = new Thickness(col == 0 ? 0 : 4, 0, 0, 0);
        e.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(e, col);
        Panel.Children.Add(e);
    }
}
