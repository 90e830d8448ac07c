using System.Windows.Controls;
using BrareTec.Devices;
using BrareTec.Session;
using BrareTec.Strings;
using Garvora.Auth.Login;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Devices;

public sealed partial class ConnectDeviceScreen
{
    /// <summary>Opens over a window and session (also from the Salon/Shop menu), optionally with a
    /// device code to look up. Tabs: approve a code, link by QR, device codes, admin codes; all calls
    /// go with the person's bearer token.</summary>
    public ConnectDeviceScreen(BusinessWindow window, BusinessSession session, string? userCode = null)
        : base(window, session, ConnectDeviceStrings.PageTitle)
    {
        var api = new LoginApi(session.Auth.Http, session.Auth.Sessions.ApiBase, ct => BearerAsync(session, ct));
        var codes = new LoginCodesRepository(api);
        _qr = new LinkQrPanel(this, new LinkCodeApi(api));
        _tabs = new TabControl { Margin = new System.Windows.Thickness(12, 0, 12, 0) }.TestId("connect-device-tabs");
        _tabs.Items.Add(Tab(ConnectDeviceStrings.TabApprove, "connect-device-tab-approve", new ApproveDevicePanel(this, new DeviceApproval(api), userCode)));
        _tabs.Items.Add(Tab(ConnectDeviceStrings.TabQr, "connect-device-tab-qr", _qr));
        _tabs.Items.Add(Tab(ConnectDeviceStrings.TabDeviceCodes, "connect-device-tab-device-codes", new LoginCodesPanel(this, codes, LoginCodeKind.Device)));
        _tabs.Items.Add(Tab(ConnectDeviceStrings.TabAdminCodes, "connect-device-tab-admin-codes", new LoginCodesPanel(this, codes, LoginCodeKind.Admin)));
        _tabs.SelectionChanged += OnTab;
        _tabs.Unloaded += OnTabUnloaded;
        Body = _tabs;
    }
}
