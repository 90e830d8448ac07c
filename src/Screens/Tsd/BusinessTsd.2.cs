using System.Windows;
using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.Core.Support;
using Garvora.Scan.Hid;
using Garvora.Scan.Windows.Hid;
using Garvora.Tsd;
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Shell;
using BrareTec.Session;
using Garvora.UI.Localization;

namespace BrareTec.Screens.Tsd;

/// <summary>
/// The Business host profile for the SHARED TSD shell: a shared
/// <see cref="TsdRuntime"/> with the host profile "business" and no remote catalog.
/// <para>
/// The HID scanner is attached while the shell is shown and detached on close.
/// </para></summary>
public static class BusinessTsd
{
    /// <summary>Registered operation modules, once per process.</summary>
    private static readonly Lazy<OperationRegistry> Registry = new(() =>
    {
        var registry = new OperationRegistry();
        TsdUiModules.RegisterAll(registry);
        return registry;
    });

    /// <summary>
    /// Composes the shell for the requested <paramref name="mode"/> and pushes
    /// it onto the window.
    /// </summary>
    public static void Open(
        BusinessWindow window,
        BusinessSession session,
        string mode)
    {
        TsdShellController? shell = null;
        WpfHidScanReceiver? hid = null;
        try
        {
            var runtime = TsdRuntime.Shared(() => new TsdRuntime(
                host: "business",
                layout: session.Layout,
                auth: session.Auth.Sessions,
                language: () => GarvoraLanguage.Current,
                appVersion: Program.Version));

            // No remote catalog: Business never passes one.
            shell = new TsdShellController(
                runtime,
                new TsdHost("business", mode),
                GarvoraLanguage.Current,
                Registry.Value);
            hid = shell.Hub.AttachHid((Window)window);

            var shellView = new TsdShellView(shell, new TsdShellViewOptions(OnClose: () => CloseShell(window, shell, hid, OnWindowActivated)));
            // Reclaim the scanner capture once the operator returns to the window.
            window.Activated += OnWindowActivated;
            window.Push(shellView, "tsd");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            session.Log.Error("tsd", "оболочка ТСД не открылась", ex);
            window.Telemetry.Capture(ex, "business.tsd-open", fatal: true);
            window.Activated -= OnWindowActivated;
            if (shell is not null && hid is not null)
                shell.Hub.Detach(hid);
            shell?.Dispose();
        }

        void OnWindowActivated(object? sender, EventArgs e) => shell?.ForegroundAsync();
    }

    private static void CloseShell(BusinessWindow window, TsdShellController shell, WpfHidScanReceiver? hid, EventHandler onActivated)
    {
        window.Activated -= onActivated;
        if (hid is not null) shell.Hub.Detach(hid);
        shell.Dispose();
        window.Pop();
    }
}
