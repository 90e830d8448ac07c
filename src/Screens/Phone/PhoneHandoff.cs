/*
 * Routes a dialed number either to the installed phone app or to the system `tel:` handler. `Dial`
 * probes for the app, with the answer cached for a minute behind a lock. It hands the number and
 * the probe result to `PhoneHandoffPlan`, then follows the chosen route, falling back to `tel:`
 * when the app cannot be opened. Only the plain `tel:` route may show a one-time toast suggesting
 * the app, and the toast's action calls `OpenPhoneAsync`. `OpenPhoneAsync` forces a fresh probe,
 * then tries the protocol, a package launch and finally the store pages.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrareTec.Phone;
using BrareTec.Strings;
using Garvora.Platform;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Phone;

/// <summary>Whether a dialed number leaves through the installed phone app or through Windows' own tel: handler.
/// This is the only place that touches Windows.ApplicationModel.</summary>
public static class PhoneHandoff
{
    /// <summary>What the Store phone app probe found on this machine, cached for a minute.
    /// <paramref name="Protocol"/> is true when garvora-phone: resolves through the Launcher; false means the probe fell
    /// back to the package enumeration.</summary>
    public sealed record Installed(bool Protocol, string FamilyName);

    /// <summary>
    /// `Gate` guards `_installed` and `_probedAt` together. A default `_probedAt` means no probe
    /// has run yet.
    /// </summary>
    private static readonly Lock Gate = new();
    private static Installed? _installed;
    private static DateTimeOffset _probedAt;

    /// <summary>Dials a record's phone field: the installed phone app, or Windows' tel:.</summary>
    public static bool Dial(string phone) => Dial(phone, null, null, null, null);
    /// <summary>The record's display name, source, location and owner ride along to the phone app.</summary>
    public static bool Dial(string phone, string? displayName, string? sourceRef, string? locationId, string? ownerId = null)
    {
        var installed = Probe();
        // When nothing was found, the plan is told the app's protocol is unavailable.
        var request = PhoneHandoffPlan.Plan(phone, displayName, ownerId, locationId, "business", sourceRef,
            installed?.Protocol ?? false);
        // A null plan means there is nothing to dial, so nothing is opened.
        if (request is null) return false;
        switch (request.Route)
        {
            case PhoneHandoffPlan.Route.RedialCached:
                // The phone app's URI first, then tel: when that could not be opened.
                return External.Open(PhoneHandoffPlan.PhoneUri(request)!) || OpenTel(request.Number);
            case PhoneHandoffPlan.Route.TelHandler:
                return OpenTel(request.Number);
            default:
                bool opened = OpenTel(request.Number);
                // The install hint is only considered after `tel:` actually opened.
                if (opened) MaybeSuggestInstall();
                return opened;
        }
    }

    /// <summary>Opens the phone app: by its protocol, else by the package family the probe found,
    /// then the Microsoft Store listing. False only when all of them fail.</summary>
    public static async Task<bool> OpenPhoneAsync()
    {
        // `force` bypasses the minute-long cache, so an app installed since the last probe is
        // seen.
        var known = Probe(force: true);
        if (known?.Protocol == true && External.Open("garvora-phone:")) return true;
        string? family = known?.FamilyName;
        // Reached when the protocol is not registered or did not open. The app is then started by
        // the family the probe found.
        if (family is not null && await LaunchPackageAsync(family)) return true;
        return External.Open(PhoneHandoffPlan.StoreUri) || External.Open(PhoneHandoffPlan.StoreWebUri);
    }

    /// <summary>Returns the cached answer when it is less than a minute old, else probes again (at most three seconds).</summary>
    public static Installed? Probe(bool force = false)
    {
        // Only the cache check holds the lock. The probe of up to three seconds runs outside it.
        using (Gate.EnterScope())
            if (!force && _probedAt != default && DateTimeOffset.UtcNow - _probedAt < TimeSpan.FromMinutes(1)) return _installed;
        // `Task.Run` starts the probe on the thread pool, so its awaits do not need to resume on
        // the calling thread, which is blocked in `Wait`.
        var task = Task.Run(ProbeAsync);
        // A timeout reads as not-installed and is cached like any other answer.
        Installed? got = task.Wait(TimeSpan.FromSeconds(3)) ? task.Result : null;
        // A null answer is cached too, so for a minute nothing is found without probing again.
        using (Gate.EnterScope()) { _installed = got; _probedAt = DateTimeOffset.UtcNow; }
        return got;
    }

    /// <remarks>The scheme's handlers first, then the package enumeration.</remarks>
    private static async Task<Installed?> ProbeAsync()
    {
        try
        {
            var handlers = await Windows.System.Launcher.FindUriSchemeHandlersAsync("garvora-phone");
            // Only a handler from a recognised phone family counts. Other handlers of the scheme
            // are ignored.
            var handler = handlers.FirstOrDefault(a => PhoneHandoffPlan.IsPhoneFamily(a.PackageFamilyName));
            if (handler is not null) return new(true, handler.PackageFamilyName);
        }
        catch (Exception) { /* no Launcher answer — the enumeration below decides on its own */ }
        try
        {
            var installed = new Windows.Management.Deployment.PackageManager().FindPackagesForUser(string.Empty)
                .FirstOrDefault(p => PhoneHandoffPlan.IsPhoneFamily(p.Id.FamilyName));
            // `Protocol` is false here because the package exists but the Launcher did not confirm
            // the scheme.
            return installed is null ? null : new(false, installed.Id.FamilyName);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Starts the Store phone app and reports whether the launcher accepted it.</summary>
    private static async Task<bool> LaunchPackageAsync(string family)
    {
        try
        {
            // `First` throws if the package is gone since the probe, and the catch turns that into
            // false.
            var candidates = await new Windows.Management.Deployment.PackageManager().FindPackagesForUser(string.Empty)
                .First(p => p.Id.FamilyName == family).GetAppListEntriesAsync();
            // Only the package's first app entry is launched, and a package without entries yields
            // false.
            return candidates.Count > 0 && await candidates[0].LaunchAsync();
        }
        catch (Exception) { return false; }
    }

    /// <summary>Windows' own tel: handler gets the number only.</summary>
    private static bool OpenTel(string? number)
    {
        // A null URI from `TelUri` means the number is unusable, so false is returned without
        // opening anything.
        var tel = PhoneHandoffPlan.TelUri(number);
        return tel is not null && External.Open(tel);
    }

    /// <summary>After the first dial through tel:, suggests the phone app once as a toast; a marker file keeps
    /// later dials quiet.</summary>
    private static void MaybeSuggestInstall()
    {
        try
        {
            // The marker is written before the toast is shown. A failed or missing toast still
            // leaves later dials quiet, and any I/O or access error skips the toast entirely.
            string marker = Path.Combine(WindowsAppPaths.For("Business").Root, "phone-handoff-hint");
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        // No toast appears without a main window that has content. The marker is already written
        // by then.
        if (Application.Current?.MainWindow?.Content is DependencyObject host)
            GarvoraToasts.Show(host, BusinessDeviceStrings.PhoneInstallHint,
                BusinessDeviceStrings.PhoneOpen, () => _ = OpenPhoneAsync());
    }
}
