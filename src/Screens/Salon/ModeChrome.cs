/*
 * Builds the shared pieces of the mode screens: a location picker, an overflow menu, culture
 * lookup, money text, and labelled text inputs. The location picker lists the session's locations,
 * and choosing one calls SelectLocation. The overflow menu puts the caller's items first, then
 * fixed entries for connecting a device, switching mode and signing out. Both menus go through
 * OpenOnClick, which makes an ordinary click open the menu. Neither menu updates itself, so
 * callers rebuild them to show new state.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Locations;
using BrareTec.Screens.Devices;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;

namespace BrareTec.Screens.Salon;

/// <summary>Общая обвязка режимных экранов: переключатель точки, меню, поля ввода.</summary>
internal static class ModeChrome
{
    /// <summary>
    /// Кнопка с текущей точкой и меню выбора точки; без доступных точек — null.
    /// </summary>
    public static UIElement? LocationSwitcher(BusinessSession session)
    {
        // With no locations there is nothing to choose, so callers get null and must check before
        // adding the result to a panel.
        if (session.Locations.Count == 0) return null;

        // The button's own click action is empty because the menu is opened by OpenOnClick; the
        // label falls back to ChooseLocation while no location is selected.
        Button button = Ux.Button((session.Selected?.DisplayName ?? BusinessStrings.ChooseLocation) + "  ▾", "location-switcher", () => { });
        ContextMenu menu = new();
        foreach (LocationInfo loc in session.Locations)
        {
            LocationInfo location = loc;
            // The tick is set by comparing Ids, so when Selected is null no item is checked.
            MenuItem item = new() { Header = location.DisplayName, MinHeight = Ux.Touch, IsChecked = location.Id == session.Selected?.Id };
            // The handler only calls SelectLocation; this menu keeps its old tick until the caller
            // builds a new switcher.
            item.Click += (_, _) => session.SelectLocation(location);
            menu.Items.Add(item);
        }
        OpenOnClick(button, menu);

        button.Margin = new Thickness(0, 0, 8, 0);
        return button;
    }

    /// <summary>⋮: одна кнопка с меню вместо набора команд в ряд.</summary>
    public static UIElement Overflow(BusinessWindow window, BusinessSession session, params (string Label, Action OnClick)[] items)
    {
        ContextMenu menu = new();
        // Caller items are added in the order given, above the fixed entries below.
        foreach ((string label, Action onClick) in items)
        {
            MenuItem item = new() { Header = label, MinHeight = Ux.Touch };
            item.Click += (_, _) => onClick();
            menu.Items.Add(item);
        }

        MenuItem scannerClaims = new() { Header = ConnectDeviceStrings.PageTitle, MinHeight = Ux.Touch };
        // Each click pushes a new ConnectDeviceScreen under the "connect-device" key.
        scannerClaims.Click += (_, _) => window.Push(new ConnectDeviceScreen(window, session), "connect-device");
        menu.Items.Add(scannerClaims);

        MenuItem modeSwitch = new() { Header = BusinessStrings.ModeSwitchMode, MinHeight = Ux.Touch };
        modeSwitch.Click += (_, _) => window.SwitchModeAsync();
        menu.Items.Add(modeSwitch);

        menu.Items.Add(new Separator());

        MenuItem exit = new() { Header = BusinessStrings.SignOut, MinHeight = Ux.Touch };
        exit.Click += (_, _) => window.SignOutAsync();
        menu.Items.Add(exit);

        // The icon button gets an empty handler; its menu opens through OpenOnClick just like the
        // location switcher.
        Button button = Ux.IconButton("\uE712", "⋮", onClick: delegate { });
        OpenOnClick(button, menu);
        return button;
    }

    /// <summary>
    /// Assigning ContextMenu gives right-click opening, and the Click handler adds left-click or
    /// touch opening, with PlacementTarget set so the menu is positioned against this button.
    /// </summary>
    private static void OpenOnClick(Button b, ContextMenu menu)
    {
        b.ContextMenu = menu;
        b.Click += (_, _) =>
        {
            menu.PlacementTarget = b;
            menu.IsOpen = true;
        };
    }

    public static CultureInfo Culture(BusinessSession session)
    {
        try
        {
            // GetCultureInfo throws CultureNotFoundException for a name it does not know, and that
            // case falls back to the current culture.
            return CultureInfo.GetCultureInfo(session.Locale);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.CurrentCulture;
        }
    }

    /// <summary>Денежная сумма с кодом валюты.</summary>
    public static string Money(double value, string currency, CultureInfo culture) => $"{value.ToString("F2", culture)} {currency}";

    /// <summary>Подпись над полем ввода.</summary>
    public static StackPanel Field(string label, UIElement input) => Ux.Column(4, Ux.Caption(label), input);

    /// <summary>Одна строка ввода с вертикально центрированным текстом.</summary>
    public static TextBox Input(string value = "", string? name = null)
    {
        TextBox input = new()
        {
            Text = value,
            MinHeight = 40,
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // When a name is given it becomes the UI Automation name of the box; without one, no
        // automation name is set.
        if (name != null)
            System.Windows.Automation.AutomationProperties.SetName(input, name);
        return input;
    }
}
