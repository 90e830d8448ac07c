/*
 * Builds a form with three labelled text boxes for a location's name, currency and country, shows
 * it over an anchor element, and returns the entered values or null. Save starts disabled and a
 * TextChanged handler enables it only while the name holds non-whitespace text. Returned values
 * are trimmed, and currency and country are uppercased.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Locations;

public static class NewLocationDialog
{
    public sealed record Input(string Name, string Currency, string Country);

    public static async Task<Input?> AskAsync(FrameworkElement anchor,
                                              string defaultCurrency, string defaultCountry)
    {
        var name = Box("", BusinessStrings.LocationName);
        name.TestId("new-location-name");
        var currency = Box(defaultCurrency, BusinessStrings.Currency);
        var country = Box(defaultCountry, BusinessStrings.Country);

        var dialog = new GarvoraDialog
        {
            Title               = BusinessStrings.NewLocation,
            Content             = Ux.Column(8,
                Ux.Column(2, Ux.Caption(BusinessStrings.LocationName), name),
                Ux.Column(2, Ux.Caption(BusinessStrings.Currency), currency),
                Ux.Column(2, Ux.Caption(BusinessStrings.Country), country)),
            PrimaryText         = BusinessStrings.Save,
            SecondaryText       = BusinessStrings.Cancel,
            CloseOnBackdrop     = false,
            IsPrimaryEnabled    = false
        };
        ((FrameworkElement)dialog.Content!).MinWidth = 420;

        // Only the name gates Save, so blank currency or country values can still be saved.
        name.TextChanged += (_, _) =>
            dialog.IsPrimaryEnabled = !string.IsNullOrWhiteSpace(name.Text);

        // The name is checked again after the dialog closes, so a caller never receives a blank
        // name even when ShowAsync returns true.
        if (!await GarvoraDialogs.ShowAsync(anchor, dialog) || string.IsNullOrWhiteSpace(name.Text)) return null;
        // For example, " usd " becomes "USD", and "  Main St " becomes "Main St" with its casing
        // kept.
        return new Input(name.Text.Trim(), currency.Text.Trim().ToUpperInvariant(),
                         country.Text.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// The label goes into the automation name because the visible caption is a separate element
    /// placed above the box.
    /// </summary>
    private static TextBox Box(string value, string label)
    {
        var box = new TextBox { Text = value, Padding = new Thickness(6), MinHeight = 36 };
        AutomationProperties.SetName(box, label);
        return box;
    }
}
