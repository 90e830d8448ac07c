/*
 * Shows a hand-off screen: a centred column with an icon, a title, a hint and an open button.
 * Refresh rebuilds the column each time and picks the hint by whether PhoneHandoff.Probe returns
 * anything.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Screens.Phone;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using static BrareTec.Ui.Ux;

namespace BrareTec.Screens;

/// <summary>
/// Экран "Телефон": касса отправила задание телефонному приложению, основное
/// окно открывать нечего — показываем это и даём открыть Garvora Phone.
/// </summary>
public sealed class PhoneView : UserControl, IRefreshable
{
    /// <summary>
    /// The one column this view owns; Refresh empties and refills it.
    /// </summary>
    private readonly StackPanel _col;

    public PhoneView(HomeScreen home)
    {
        _col = new StackPanel { MaxWidth = 560, Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Content = Group("phone-handed-off", _col, BusinessDeviceStrings.PhoneHandedOffTitle);
        // Builds the children once at construction; each later Refresh call repeats the probe.
        Refresh();
    }

    public void Refresh()
    {
        // A non-null probe result picks the handed-off hint; null picks the install hint.
        bool installed = PhoneHandoff.Probe(true) is not null;

        // Clearing first stops repeated calls from stacking duplicate controls.
        _col.Children.Clear();
        _col.Children.Add(new GarvoraIcon { Concept = "phone", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center });
        TextBlock title = Title(BusinessDeviceStrings.PhoneHandedOffTitle);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.TextAlignment = TextAlignment.Center;
        title.Margin = new Thickness(0, 12, 0, 6);
        _col.Children.Add(title);
        TextBlock hint = Muted(installed ? BusinessDeviceStrings.PhoneHandedOffHint : BusinessDeviceStrings.PhoneInstallHint);
        hint.TextAlignment = TextAlignment.Center;
        _col.Children.Add(hint);

        // The button appears whatever the probe returned, and its task is discarded, so the click
        // does not wait for the phone app.
        Button open = Button(BusinessDeviceStrings.PhoneOpen, "open-garvora-phone", () => _ = PhoneHandoff.OpenPhoneAsync(), ButtonKind.Primary, true);
        open.HorizontalAlignment = HorizontalAlignment.Center;
        open.Margin = new Thickness(0, 16, 0, 0);
        _col.Children.Add(open);
    }
}
