/*
 * Asks the operator why an order is being cancelled and returns the answer. Preset chips fill in a
 * free-text box, and the box's trimmed text is returned only when the destructive confirm is
 * pressed.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens;

/// <summary>
/// The one shared «why are we cancelling» prompt: many OrderCancel call sites ask
/// the same way, each naming only its own title and destructive confirm TestId. The
/// operator may fill it in or skip it — a blank answer is still an answer.
/// </summary>
public static class CancelReasonDialog
{
    /// <summary>Asks for the reason. `null` = the operator backed out.</summary>
    public static async Task<string?> AskAsync(FrameworkElement anchor, string title, string confirmTestId)
    {
        // Multi-line box whose text is the answer; the chips below write into it, and it is read
        // once after the dialog closes.
        TextBox text  = new() { MinWidth = 380, MinHeight = 64, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(6) };
        text.TestId("cancel-reason-text");

        WrapPanel presets = new();
        // Clicking a chip puts its text in the box; clicking the same chip again while the box
        // still holds exactly that text clears it, so a chip toggles.
        foreach (string preset in new[] { OrdersStrings.ReasonCashierError, OrdersStrings.ReasonGuestDecline, OrdersStrings.ReasonDishDefect, OrdersStrings.ReasonLongWait, OrdersStrings.ReasonTestTraining })
            presets.Children.Add(Ux.Chip(preset, false, null, () => text.Text = text.Text == preset ? "" : preset));

        GarvoraDialog dialog = new()
        {
            Title           = title,
            Content         = Ux.Group("cancel-reason-dialog", Ux.Column(8,
                presets,
                Ux.Caption(OrdersStrings.ReasonLabel),
                text,
                Ux.Muted(OrdersStrings.ReasonPlaceholder))),
            PrimaryText     = title,
            SecondaryText   = OrdersStrings.DialogKeep,
            IsDestructive   = true,
            CloseOnBackdrop = false,
            PrimaryTestId   = confirmTestId,
            SecondaryTestId = "cancel-reason-keep",
        };
        // Backdrop clicks are off, so only Keep or the confirm button can end the wait.
        bool confirmed = await GarvoraDialogs.ShowAsync(anchor, dialog);
        // A confirmed dialog with an empty box yields "" rather than null, so callers can tell "no
        // reason given" from "backed out".
        return confirmed ? text.Text.Trim() : null;
    }
}
