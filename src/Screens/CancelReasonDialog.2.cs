/*
 * Builds a modal cancel-reason prompt from preset chips and one shared text box, shows it and
 * waits for the dialog result. Chips only write into the box, so the text box is the single source
 * of the returned reason. Confirming returns the trimmed text and any other close returns null.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens;

/// <summary>The cancel reason: five presets to pick, free text for anything else.
/// A preset is one tap and typing is never required. Returns the reason, null when kept.</summary>
public static class CancelReasonDialog
{
    public static async Task<string?> AskAsync(FrameworkElement anchor, string title, string confirmTestId)
    {
        var text = new TextBox
        {
            MinWidth = 380, MinHeight = 64, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, Padding = new Thickness(6),
        }.TestId("cancel-reason-text");
        var presets = new WrapPanel();
        string[] labels =
        [
            OrdersStrings.ReasonCashierError, OrdersStrings.ReasonGuestDecline,
            OrdersStrings.ReasonDishDefect, OrdersStrings.ReasonLongWait, OrdersStrings.ReasonTestTraining,
        ];
        foreach (var preset in labels)
            presets.Children.Add(Ux.Chip(preset, false, null, () => text.Text = text.Text == preset ? "" : preset));
        var dialog = new GarvoraDialog
        {
            Title = title,
            Content = Ux.Group("cancel-reason-dialog", Ux.Column(8, presets, Ux.Caption(OrdersStrings.ReasonLabel), text,
                Ux.Muted(OrdersStrings.ReasonPlaceholder))),
            PrimaryText = title, SecondaryText = OrdersStrings.DialogKeep,
            IsDestructive = true, CloseOnBackdrop = false,
            PrimaryTestId = confirmTestId, SecondaryTestId = "cancel-reason-keep",
        };
        var confirmed = await GarvoraDialogs.ShowAsync(anchor, dialog);
        // Confirming with an empty or blank box gives "" rather than null, so callers must tell an
        // empty reason apart from a kept order.
        return confirmed ? text.Text.Trim() : null;
    }
}
