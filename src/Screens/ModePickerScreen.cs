/*
 * Shows three business modes as clickable cards in a width-limited stack inside a branded
 * scaffold, highlighting the suggested mode and passing the clicked mode to a callback.
 */
using System.Windows.Controls;
using BrareTec.Common;
using System.Windows;
using BrareTec.Strings;
using Garvora.UI.Controls;

namespace BrareTec.Screens;

public sealed class ModePickerScreen : UserControl
{
    public const string Brand = "Garvora";

    /// <summary>
    /// When suggested is null, no card is highlighted, because null never equals an AdminMode
    /// value.
    /// </summary>
    public ModePickerScreen(AdminMode? suggested, Action<AdminMode> onPick)
    {
        var cards = new StackPanel { MaxWidth = 560 };
        Bar(AdminMode.Restaurant, BusinessStrings.ModeRestaurantTitle,
            BusinessStrings.ModeRestaurantDesc, "mode-pick-restaurant");
        Bar(AdminMode.Salon, BusinessStrings.ModeSalonTitle, BusinessStrings.ModeSalonDesc, "mode-pick-salon");
        Bar(AdminMode.Shop, BusinessStrings.ModeShopTitle, BusinessStrings.ModeShopDesc, "mode-pick-shop");
        Content = new ModePickerScaffold
        {
            Brand = Brand,
            Subtitle = BusinessStrings.ModePickerTitle,
            Content = cards,
        };

        // Cards appear in call order: Restaurant, Salon, Shop.
        void Bar(AdminMode mode, string title, string desc, string testId)
        {
            var card = new ModeCard
            {
                Title = title,
                Description = desc,
                Highlighted = suggested == mode,
            }.TestId(testId);
            // Each handler captures its own mode argument, so clicking the Salon card calls
            // onPick(AdminMode.Salon).
            card.Click += (_, _) => onPick(mode);
            cards.Children.Add(card);
        }
    }
}
