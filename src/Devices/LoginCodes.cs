namespace BrareTec.Devices;

public enum LoginCodeKind { Device, Admin }

/// <summary>Whether the signed-in person may manage login codes: not an admin, signed in on a
/// shared device (no personal session), or allowed.</summary>
public enum LoginCodesAccess { NotAdmin, NoSession, Allowed }

/// <summary>A stored login code: a device opens <see cref="TargetPage"/> with it, an admin signs in
/// with it; both optionally behind a PIN.</summary>
public sealed record LoginCodeItem(
    string Id,
    LoginCodeKind Kind,
    string Name,
    string CreatedAt,
    string? TargetPage,
    string? ExpiresAt,
    IReadOnlyCollection<string>? Locations,
    bool HasPin,
    IReadOnlyCollection<string>? Permissions)
{
    /// <summary>The locations the code is limited to; empty means all.</summary>
    public IReadOnlyCollection<string> LocationIds => Locations ?? [];

    /// <summary>What the QR holds: the code's address on the codes host.</summary>
    public string QrContent(string host) => $"https://{host}/{Id.ToUpperInvariant()}";
}

/// <summary>The screen a device code opens, with the rights that screen can be given.</summary>
public sealed record DeviceTarget(string Wire, IReadOnlyCollection<string> PermissionKeys, IReadOnlySet<string> DefaultOn)
{
    public static readonly DeviceTarget OrdersMonitor = new("orders-monitor",
        ["viewOrders", "manageOrders", "changeAvailability", "manageStopStatus"], new HashSet<string> { "viewOrders", "manageOrders" });
    public static readonly DeviceTarget MenuManagement = new("menu-management",
        ["changeAvailability", "manageStopStatus", "changePrice", "editMenu"], new HashSet<string> { "changeAvailability", "manageStopStatus" });
    public static readonly DeviceTarget KitchenDisplay = new("kitchen-display",
        ["viewOrders", "manageOrders"], new HashSet<string> { "viewOrders", "manageOrders" });
    public static readonly DeviceTarget Phone = new("phone",
        ["viewOrders", "manageOrders"], new HashSet<string> { "viewOrders" });

    public static readonly IReadOnlyList<DeviceTarget> All = [OrdersMonitor, MenuManagement, KitchenDisplay, Phone];
}

/// <summary>A device code to create; no locations means all, no PIN means none.</summary>
public sealed record NewDeviceCode(string Name, DeviceTarget Target, List<string> LocationIds, string? ExpiresAt, string? Pin, HashSet<string> Permissions);

public static class LoginCodesCodec
{
    /// <summary>The expiry instant (ISO) <paramref name="days"/> from now; null never expires.</summary>
    public static string? ExpiresAt(int? days, DateTimeOffset now) =>
        days is { } d ? now.AddDays(d).ToUniversalTime().ToString("O") : null;

    /// <summary>An admin PIN is exactly four digits.</summary>
    public static bool ValidAdminPin(string pin) => pin.Length == 4 && pin.All(char.IsAsciiDigit);

    /// <summary>A device PIN is four to ten digits.</summary>
    public static bool ValidDevicePin(string pin) => pin.Length is >= 4 and <= 10 && pin.All(char.IsAsciiDigit);
}
