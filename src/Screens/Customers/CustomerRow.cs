/*
 * Draws one customer row from a model that bundles the entry, the labels and the call callback.
 * The host builds its card again whenever its DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Customers;
using BrareTec.Strings;
using BrareTec.Ui;

namespace BrareTec.Screens.Customers;

/// <summary>
/// Passes the screen's call action along with each entry, so the row never needs to reach back to
/// the screen.
/// </summary>
sealed record CustomerRowModel(
    CustomerEntry Entry, CustomersLabels Labels, Action<CustomerEntry> Call);

/// <summary>
/// Хост строки — ContentControl без своего фокусного шага; содержимое собирается
/// заново при смене модели.
/// </summary>
sealed class CustomerRowHost : ContentControl
{
    public CustomerRowHost()
    {
        // The host takes no focus or tab stop of its own, so keyboard focus goes to the call
        // button inside the row.
        IsTabStop = false;
        Focusable = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Any DataContext other than a row model clears the content instead of leaving an old row
        // on screen.
        DataContextChanged += (_, _) => Content = DataContext is CustomerRowModel m
            ? Build(m)
            : null;
    }

    static UIElement Build(CustomerRowModel m)
    {
        CustomerEntry e = m.Entry;
        var text = new StackPanel();
        text.Children.Add(Ux.Text(e.DisplayName ?? BusinessStrings.CustomersNoName,
            "Garvora.Text.Body", bold: true));
        text.Children.Add(Ux.Muted(e.Phone));
        // Manually added customers get a single caption in place of stats and last order.
        if(CustomersLogic.IsManuallyAdded(e))
        {
            text.Children.Add(Ux.Caption(BusinessStrings.CustomersAddedManually));
        }
        else
        {
            text.Children.Add(Ux.Caption(CustomersFormat.Stats(e, m.Labels)));
            string? last = CustomersFormat.LastOrder(e, m.Labels);
            // LastOrder may return null, and then no caption is added.
            if(last != null) text.Children.Add(Ux.Caption(last));
        }

        Button call = Ux.IconButton("\uE717", BusinessStrings.CustomersCall,
            "customer-call", () => m.Call(e));
        call.VerticalAlignment = VerticalAlignment.Center;
        var row = Ux.Split(text, call);
        var card = new Border
        {
            Padding = new Thickness(16, 10, 8, 10),
            Child = row,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // A resource reference keeps the border brush following theme changes.
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return card;
    }
}
