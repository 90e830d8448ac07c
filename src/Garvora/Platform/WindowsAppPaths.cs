using Garvora.Core.Platform;

namespace Garvora.Platform;

/// <summary>The app's package identity; unpackaged runs have none.</summary>
public sealed record PackageIdentity(string? FamilyName, bool IsPackaged);

/// <summary>Where the app's files live on Windows, and whether it runs from a package.</summary>
public static class WindowsAppPaths
{
    /// <summary>%LOCALAPPDATA%\BrareTec\{app} (created).</summary>
    public static AppDataLayout For(string app)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrareTec", app);
        Directory.CreateDirectory(root);
        return new AppDataLayout(root);
    }

    public static PackageIdentity Package()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240)) return new PackageIdentity(null, false);
        try { return new PackageIdentity(Windows.ApplicationModel.Package.Current.Id.FamilyName, true); }
        catch (InvalidOperationException) { return new PackageIdentity(null, false); }
    }
}

/// <summary>How the app was installed.</summary>
public enum InstallChannel
{
    /// <summary>From the store: a package whose publisher id the store assigned.</summary>
    WindowsStore,
    /// <summary>An installer or a side-loaded package.</summary>
    WindowsDirect,
}

public static class InstallChannels
{
    /// <summary>Store packages are signed by the store, so their family name ends in the store's
    /// 13-character publisher id; an unpackaged run (no family name) is a direct install.</summary>
    public static InstallChannel Classify(string? familyName) =>
        familyName is { } f && f.LastIndexOf('_') is var i and > 0 && f.Length - i - 1 == 13
            ? InstallChannel.WindowsStore : InstallChannel.WindowsDirect;
}
