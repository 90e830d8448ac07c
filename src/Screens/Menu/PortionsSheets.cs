/*
 * Shows a dialog that sets or removes one dish's portion count. The text box starts at the current
 * count, or is empty when there is none. Save is allowed only when the text parses as a whole
 * number of 0 or more. The Clear button sets a flag and closes the dialog, so the count is removed
 * instead of parsed.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Menu;
using BrareTec.Ui;
using Garvora.UI.Controls;
using StrX = BrareTec.Strings.BusinessStrings;

namespace BrareTec.Screens.Menu;

/// <summary>The portion counter sheet of one dish at the selected location: how many portions
/// there are today, or no counter.</summary>
internal static class PortionsSheets
{
    public static async Task OpenAsync(FrameworkElement anchor, MenuController menu, DishSummary dish)
    {
        var t = menu.PortionsLabels;
        var counter = menu.PortionsOf(dish.Id);
        var input = new TextBox { Text = counter?.Set.ToString() ?? "", MinWidth = 160, Padding = new Thickness(8, 4, 8, 4) }
            .TestId("portions-input").A11yName(t.Count);
        var body = new StackPanel { MinWidth = 300, MaxWidth = 480 };
        body.Children.Add(Ux.Text(menu.DishTitle(dish), "Garvora.Text.Body", bold: true));
        body.Children.Add(Ux.Muted(counter is { } c ? t.Row(c) : t.None));
        body.Children.Add(Ux.Caption(t.Count));
        body.Children.Add(input);
        var clear = false;
        var dialog = new GarvoraDialog
        {
            Title = t.Title, Content = body, PrimaryText = StrX.Save, PrimaryTestId = "portions-save",
            SecondaryText = t.Clear, ShowSecondary = counter is not null,
        }.TestId("portions-sheet");
        // Only a whole number of portions (0 or more) saves.
        dialog.BeforePrimary = () => int.TryParse(input.Text.Trim(), out var n) && n >= 0;
        var clearButton = Ux.Button(t.Clear, "portions-clear", () => { clear = true; dialog.RequestClose(true); });
        // The Clear button is added only when a counter exists, matching ShowSecondary on the
        // dialog.
        if (counter is not null) body.Children.Add(clearButton);
        // A dismissed dialog returns before any change. Clear also closes with true, so the flag
        // below decides between saving and removing.
        if (!await GarvoraDialogs.ShowAsync(anchor, dialog)) return;
        // Clear sends null, which drops the counter. On Save the trimmed text has already passed
        // BeforePrimary, so this int.Parse reads a value 0 or above.
        menu.SetPortions(dish, clear ? null : int.Parse(input.Text.Trim()));
    }
}
