using System.Windows;
using System.Windows.Controls;
using Garvora.UI.Controls;
using BrareTec.Screens.Phone;
using BrareTec.Strings;
using BrareTec.Ui;

namespace BrareTec.Screens;

/// <summary>
/// The phone section: the phone itself runs as a separate app.
/// <para>
/// Shows a concise status (handed off when the app is found, otherwise an
/// install hint) and a button that opens the phone app.
/// </para></summary>
public sealed class PhoneView : UserControl, IRefreshable
{
    private readonly StackPanel _col;

    public PhoneView(HomeScreen home)
    {
        _col = new StackPanel { MaxWidth = 560, Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Content = Ux.Group("phone-handed-off", _col, BusinessDeviceStrings.PhoneHandedOffTitle);
        Refresh();
    }

    public void Refresh()
    {
        var live = PhoneHandoff.Probe(true) is not null;
        _col.Children.Clear();
        _col.Children.Add(new GarvoraIcon { Concept = "phone", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center });
        var title = Ux.Title(BusinessDeviceStrings.PhoneHandedOffTitle);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.TextAlignment = System.Windows.TextAlignment.Center;
        title.Margin = new Thickness(0, 12, 0, 6);
        _col.Children.Add(title);
        var sub = Ux.Muted(live ? BusinessDeviceStrings.PhoneHandedOffHint : BusinessDeviceStrings.PhoneInstallHint);
        sub.TextAlignment = System.Windows.TextAlignment.Center;
        _col.Children.Add(sub);
        var b = Ux.Button(BusinessDeviceStrings.PhoneOpen, "open-garvora-phone", () => _ = PhoneHandoff.OpenPhoneAsync(),
            ButtonKind.Primary, large: true);
        b.HorizontalAlignment = HorizontalAlignment.Center;
        b.Margin = new Thickness(0, 16, 0, 0);
        _col.Children.Add(b);
    }
}
