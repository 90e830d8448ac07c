using System.Runtime.InteropServices;
using Garvora.Core.Support;
using Microsoft.Win32;
using Windows.UI.Notifications;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Windows toast notifications. A packaged run shows them as its package; an unpackaged run
/// registers its app id (name and icon) for the current user and takes it as the process's id.
/// </summary>
public sealed class WindowsToastPresenter : INotificationPresenter
{
    private readonly string _aumid;
    private readonly bool _packaged;
    private readonly ICoreLog? _log;
    private readonly ToastNotifier _notifier;

    public WindowsToastPresenter(string aumid, string displayName, string? iconPath, PackageIdentity package, ICoreLog? log = null)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            throw new PlatformNotSupportedException("toasts need Windows 10 1809 or later");
        _aumid = aumid;
        _packaged = package.IsPackaged;
        _log = log;
        if (!_packaged)
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{aumid}");
            key.SetValue("DisplayName", displayName);
            if (iconPath is not null) key.SetValue("IconUri", iconPath);
            Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(aumid));
        }
        _notifier = _packaged ? ToastNotificationManager.CreateToastNotifier() : ToastNotificationManager.CreateToastNotifier(aumid);
    }

    /// <summary>The user or a policy turned this app's notifications off.</summary>
    public bool Disabled
    {
        get
        {
            try { return _notifier.Setting != NotificationSetting.Enabled; }
            catch (Exception e) { _log?.Warn("notify", "toast setting not read", e); return false; }
        }
    }

    public void Show(string toastXml, string tag, string group, DateTimeOffset? expiresAt)
    {
        try
        {
            var doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(toastXml);
            var toast = new ToastNotification(doc) { Tag = tag, Group = group };
            if (expiresAt is { } at) toast.ExpirationTime = at;
            _notifier.Show(toast);
        }
        catch (Exception e) { _log?.Warn("notify", "toast not shown", e); }
    }

    public void Remove(string tag, string group)
    {
        if (_packaged) ToastNotificationManager.History.Remove(tag, group);
        else ToastNotificationManager.History.Remove(tag, group, _aumid);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}

/// <summary>Registers the app's notification protocol for the current user (unpackaged runs;
/// a package declares it in its manifest), so a click on a toast starts or reaches the app.</summary>
public static class ProtocolRegistration
{
    public static void EnsureForCurrentUser(string app, string displayName)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        var protocol = PushContract.Protocol(app);
        var command = $"\"{exe}\" \"%1\"";
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{protocol}");
        using var open = key.CreateSubKey(@"shell\open\command");
        if (open.GetValue(null) as string == command) return;
        key.SetValue(null, "URL:" + displayName);
        key.SetValue("URL Protocol", "");
        open.SetValue(null, command);
    }
}
