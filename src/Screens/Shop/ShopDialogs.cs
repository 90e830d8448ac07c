/*
 * Shows the two modal dialogs of the shop section over an anchor element. The tiles dialog lists
 * the controller's tiles at the moment it opens, and each tap adds that item to the cart without
 * closing the dialog, so several items can be added in a row. The payment dialog offers cash or
 * card. Picking an option stores its code in a captured local and closes the dialog, and the
 * method returns that code after the dialog finishes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Screens.Salon;
using BrareTec.Shop;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Shop;

/// <summary>Диалоги раздела «Магазин»: ручное добавление товара плиткой и выбор способа оплаты.</summary>
internal static class ShopDialogs
{
    /// <summary>
    /// The list is built once from controller.Ui.Tiles and is not refreshed while the dialog is
    /// open; the returned task completes when the dialog closes.
    /// </summary>
    public static Task TilesAsync(FrameworkElement anchor, ShopController controller, string currency, CultureInfo culture)
    {
        StackPanel list = new();
        foreach (ShopItem item in controller.Ui.Tiles)
        {
            TextBlock name = Ux.Text(item.Name, "Garvora.Text.Body", null, false, false);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            // Money formats with two decimals in the given culture, e.g. 3.5 with currency "GEL"
            // under en-US gives "3.50 GEL".
            TextBlock price = Ux.Text(ModeChrome.Money(item.Price, currency, culture), "Garvora.Text.Body", null, false, false);
            price.Margin = new Thickness(12, 0, 0, 0);

            DockPanel row = new() { LastChildFill = true };
            // The price is docked right and added before the name, so the name, as last child
            // under LastChildFill, takes the remaining width and is trimmed with an ellipsis.
            DockPanel.SetDock(price, Dock.Right);
            row.Children.Add(price);
            row.Children.Add(name);

            // The tap only calls AddTile; the dialog stays open until its Close button is pressed.
            Button tile = Ux.CardButton(row, null, item.Name, () => controller.AddTile(item), null, null, 1);
            tile.Margin = new Thickness(0, 0, 0, 4);
            list.Children.Add(tile);
        }

        // The ScrollViewer caps the list at 480 pixels high and scrolls longer lists.
        GarvoraDialog dialog = new()
        {
            Title = VerticalStrings.ShopManualAdd,
            Content = new ScrollViewer
            {
                MaxHeight = 480,
                MinWidth = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list
            },
            PrimaryText = VerticalStrings.SalonClose,
            ShowSecondary = false
        };
        return GarvoraDialogs.ShowAsync(anchor, dialog);
    }

    /// <summary>Выбор способа оплаты: "cash" или "card"; null — диалог закрыт без выбора.</summary>
    public static async Task<string?> PaymentAsync(FrameworkElement anchor)
    {
        // It stays null when the dialog is closed with its own Close button, which the caller
        // treats as no choice.
        string? picked = null;
        GarvoraDialog dialog = new()
        {
            Title = VerticalStrings.ShopChoosePayment,
            PrimaryText = VerticalStrings.SalonClose,
            ShowSecondary = false
        };

        Button Option(string label, string method)
        {
            Button button = Ux.Button(label, null, () =>
            {
                picked = method;
                // The method is stored before RequestClose, so it is already set when ShowAsync
                // returns below.
                dialog.RequestClose(true);
            }, ButtonKind.Normal, true);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0, 0, 0, 8);
            return button;
        }

        StackPanel options = new() { MinWidth = 320 };
        // These codes, "cash" and "card", are the only values other than null that PaymentAsync
        // returns.
        options.Children.Add(Option(VerticalStrings.ShopPayCash, "cash"));
        options.Children.Add(Option(VerticalStrings.ShopPayCard, "card"));
        dialog.Content = options;

        await GarvoraDialogs.ShowAsync(anchor, dialog);
        return picked;
    }
}
