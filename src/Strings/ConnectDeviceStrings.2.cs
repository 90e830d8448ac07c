/*
 * Exposes every display text of the device-connection screens as a static member that reads its
 * current value from one GarvoraStringTable, so views and code hold no literal wording. Plain
 * texts are properties that call Table.Get with their key. Texts with placeholders are methods
 * that call Table.Format with the key and one named value per placeholder. A module initializer
 * hands that same table to GarvoraStrings.Register when the module loads. AllKeys lists every key
 * in one array, and the nested Keys class repeats each key as a compile-time constant. The member
 * name, the key literal, the AllKeys entry and the Keys constant are kept identical by hand.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>
/// Strings for the "connect a device" area (approve QR /
/// device-login codes / administration codes).
/// </summary>
public static class ConnectDeviceStrings
{
    /// <summary>
    /// Each property is an expression-bodied getter, so every read calls Table.Get again and this
    /// class stores no text of its own. Whatever Table returns at the moment of the read is what
    /// the caller sees. The key literal repeats the property name exactly.
    /// </summary>
    public static string PageTitle => Table.Get("PageTitle");
    public static string SectionDescription => Table.Get("SectionDescription");
    public static string Back => Table.Get("Back");
    public static string TabApprove => Table.Get("TabApprove");
    public static string TabQr => Table.Get("TabQr");
    public static string TabDeviceCodes => Table.Get("TabDeviceCodes");
    public static string TabAdminCodes => Table.Get("TabAdminCodes");
    public static string EnterLabel => Table.Get("EnterLabel");
    public static string EnterHint => Table.Get("EnterHint");
    public static string EnterSubmit => Table.Get("EnterSubmit");
    public static string ScanQr => Table.Get("ScanQr");
    public static string ScanHint => Table.Get("ScanHint");
    public static string ScanNotDeviceLogin => Table.Get("ScanNotDeviceLogin");
    public static string CameraPermission => Table.Get("CameraPermission");
    public static string AllowCamera => Table.Get("AllowCamera");
    public static string CodeInvalid => Table.Get("CodeInvalid");
    public static string Loading => Table.Get("Loading");
    /// <summary>
    /// Templated texts take their values as object and pass each one to Table.Format paired with a
    /// placeholder name. The name in the tuple, here "app", must match the name used inside the
    /// table's text for that key. For example, CardTitle(x) sends the key "CardTitle" with the
    /// single pair ("app", x). How x is turned into text is left to Table.Format.
    /// </summary>
    public static string CardTitle(object app) => Table.Format("CardTitle", ("app", app));
    /// <summary>
    /// CheckCode uses the placeholder name "code", the same name DeleteConfirmTitle and CodeCreated
    /// use further down. Each call still looks up its own key, so the three texts are translated
    /// separately.
    /// </summary>
    public static string CheckCode(object code) => Table.Format("CheckCode", ("code", code));
    public static string DeviceLabel => Table.Get("DeviceLabel");
    public static string AppLabel => Table.Get("AppLabel");
    public static string NetworkLabel => Table.Get("NetworkLabel");
    public static string RequestedLabel => Table.Get("RequestedLabel");
    /// <summary>
    /// ExpiresIn fills "time" with whatever object the caller gives. Expired below is a separate
    /// fixed text, so the caller decides which of the two to show; this class makes no such choice.
    /// </summary>
    public static string ExpiresIn(object time) => Table.Format("ExpiresIn", ("time", time));
    public static string Expired => Table.Get("Expired");
    public static string ChooseLabel => Table.Get("ChooseLabel");
    public static string AsSelf => Table.Get("AsSelf");
    public static string AsSelfHint => Table.Get("AsSelfHint");
    public static string AsDevice => Table.Get("AsDevice");
    public static string AsDeviceHint => Table.Get("AsDeviceHint");
    public static string DeviceOwnerOnly => Table.Get("DeviceOwnerOnly");
    public static string LocationLabel => Table.Get("LocationLabel");
    public static string NoLocations => Table.Get("NoLocations");
    public static string PhishingNote => Table.Get("PhishingNote");
    public static string Approve => Table.Get("Approve");
    public static string NotMe => Table.Get("NotMe");
    public static string ApprovedTitle => Table.Get("ApprovedTitle");
    /// <summary>
    /// ApprovedText passes two pairs, ("app", app) and then ("device", device). Each value travels
    /// with its own name and not only by position. Swapping the two arguments at a call site still
    /// compiles but puts the device where the app belongs.
    /// </summary>
    public static string ApprovedText(object app, object device) => Table.Format("ApprovedText", ("app", app), ("device", device));
    public static string UsedTitle => Table.Get("UsedTitle");
    /// <summary>
    /// UsedText passes three named pairs. The "time" name is also used by ExpiresIn and
    /// LinkDoneText, yet each key has its own template.
    /// </summary>
    public static string UsedText(object app, object device, object time) => Table.Format("UsedText", ("app", app), ("device", device), ("time", time));
    public static string UsedAsSelf => Table.Get("UsedAsSelf");
    /// <summary>
    /// UsedAsDevice needs a location value. UsedAsDeviceGeneric is a separate plain text with no
    /// placeholder, so a caller without a location uses that one instead of passing an empty value.
    /// </summary>
    public static string UsedAsDevice(object location) => Table.Format("UsedAsDevice", ("location", location));
    public static string UsedAsDeviceGeneric => Table.Get("UsedAsDeviceGeneric");
    public static string RevokeHint => Table.Get("RevokeHint");
    public static string Revoke => Table.Get("Revoke");
    public static string RevokeConfirmTitle => Table.Get("RevokeConfirmTitle");
    /// <summary>
    /// RevokeConfirmMessage and RevokedText both fill a placeholder named "life" from an object
    /// argument. TokenLifeShort and TokenLifeHour just below are ordinary plain texts read with
    /// Table.Get.
    /// </summary>
    public static string RevokeConfirmMessage(object life) => Table.Format("RevokeConfirmMessage", ("life", life));
    public static string RevokeConfirmYes => Table.Get("RevokeConfirmYes");
    public static string Cancel => Table.Get("Cancel");
    public static string RevokedTitle => Table.Get("RevokedTitle");
    public static string RevokedText(object life) => Table.Format("RevokedText", ("life", life));
    public static string TokenLifeShort => Table.Get("TokenLifeShort");
    public static string TokenLifeHour => Table.Get("TokenLifeHour");
    public static string DeniedTitle => Table.Get("DeniedTitle");
    public static string DeniedText => Table.Get("DeniedText");
    public static string Another => Table.Get("Another");
    public static string Close => Table.Get("Close");
    public static string Retry => Table.Get("Retry");
    /// <summary>
    /// The Err properties are all plain texts with no placeholders. Nothing in this class maps an
    /// error condition to one of them, so that choice rests with the caller.
    /// </summary>
    public static string ErrNotFound => Table.Get("ErrNotFound");
    public static string ErrRateLimited => Table.Get("ErrRateLimited");
    public static string ErrSessionNotAllowed => Table.Get("ErrSessionNotAllowed");
    public static string ErrSessionEnded => Table.Get("ErrSessionEnded");
    public static string ErrAlreadyDecided => Table.Get("ErrAlreadyDecided");
    public static string ErrMfa => Table.Get("ErrMfa");
    public static string ErrPasswordReset => Table.Get("ErrPasswordReset");
    public static string ErrAsNotAllowed => Table.Get("ErrAsNotAllowed");
    public static string ErrLocationRequired => Table.Get("ErrLocationRequired");
    public static string ErrLocationForbidden => Table.Get("ErrLocationForbidden");
    public static string ErrDeviceIdentity => Table.Get("ErrDeviceIdentity");
    public static string ErrDeviceInactive => Table.Get("ErrDeviceInactive");
    public static string ErrUnavailable => Table.Get("ErrUnavailable");
    public static string ErrNetwork => Table.Get("ErrNetwork");
    public static string ErrGeneric => Table.Get("ErrGeneric");
    public static string ErrNotUsed => Table.Get("ErrNotUsed");
    public static string ErrSessionUnknown => Table.Get("ErrSessionUnknown");
    /// <summary>
    /// The Link texts follow the same two shapes. Most are fixed texts read with Table.Get.
    /// LinkRefreshIn, LinkDoneText and the two IP lines are templates filled through Table.Format.
    /// </summary>
    public static string LinkTitle => Table.Get("LinkTitle");
    public static string LinkDescription => Table.Get("LinkDescription");
    public static string LinkShow => Table.Get("LinkShow");
    public static string LinkStep1 => Table.Get("LinkStep1");
    public static string LinkStep2 => Table.Get("LinkStep2");
    public static string LinkStep3 => Table.Get("LinkStep3");
    /// <summary>
    /// LinkRefreshIn fills the "sec" placeholder and returns a finished string, not a live binding.
    /// A caller that shows a changing value must call it again for each new value.
    /// </summary>
    public static string LinkRefreshIn(object sec) => Table.Format("LinkRefreshIn", ("sec", sec));
    public static string LinkPrivacyNote => Table.Get("LinkPrivacyNote");
    public static string LinkDoneTitle => Table.Get("LinkDoneTitle");
    public static string LinkDoneText(object time) => Table.Format("LinkDoneText", ("time", time));
    public static string LinkAnother => Table.Get("LinkAnother");
    public static string LinkPausedTitle => Table.Get("LinkPausedTitle");
    public static string LinkPausedText => Table.Get("LinkPausedText");
    public static string LinkResume => Table.Get("LinkResume");
    public static string LinkSessionNotAllowed => Table.Get("LinkSessionNotAllowed");
    public static string LinkMfa => Table.Get("LinkMfa");
    public static string LinkGenericError => Table.Get("LinkGenericError");
    public static string LinkDeviceUnknown => Table.Get("LinkDeviceUnknown");
    /// <summary>
    /// LinkIpLine and LinkIpCountryLine are separate keys; there is no single method with an
    /// optional country. A line with only an IP address uses LinkIpLine. A line with both values
    /// uses LinkIpCountryLine, which passes ("ip", ip) and ("country", country).
    /// </summary>
    public static string LinkIpLine(object ip) => Table.Format("LinkIpLine", ("ip", ip));
    public static string LinkIpCountryLine(object ip, object country) => Table.Format("LinkIpCountryLine", ("ip", ip), ("country", country));
    public static string CodesOwnerOnly => Table.Get("CodesOwnerOnly");
    public static string DeviceCodesHint => Table.Get("DeviceCodesHint");
    public static string AdminCodesHint => Table.Get("AdminCodesHint");
    public static string NewDeviceCode => Table.Get("NewDeviceCode");
    public static string NewAdminCode => Table.Get("NewAdminCode");
    public static string EmptyCodes => Table.Get("EmptyCodes");
    public static string CodesLoadFailed => Table.Get("CodesLoadFailed");
    public static string CodeName => Table.Get("CodeName");
    public static string CodeNameRequired => Table.Get("CodeNameRequired");
    public static string ScreenLabel => Table.Get("ScreenLabel");
    /// <summary>
    /// The Type texts are five separate keys. Adding a further choice means a new property, a new
    /// AllKeys entry, a new Keys constant and a translation for the new key.
    /// </summary>
    public static string TypeOrdersMonitor => Table.Get("TypeOrdersMonitor");
    public static string TypeMenuManagement => Table.Get("TypeMenuManagement");
    public static string TypeKitchenDisplay => Table.Get("TypeKitchenDisplay");
    public static string TypePhone => Table.Get("TypePhone");
    public static string TypeOther => Table.Get("TypeOther");
    public static string AllLocations => Table.Get("AllLocations");
    public static string LocationsLabel => Table.Get("LocationsLabel");
    public static string ExpiryLabel => Table.Get("ExpiryLabel");
    public static string ExpiryNone => Table.Get("ExpiryNone");
    /// <summary>
    /// The digits in Expiry30, Expiry90 and Expiry365 are part of each key name, not a parameter,
    /// so each option is its own fixed text. ExpiryNone stands beside them with no digits.
    /// </summary>
    public static string Expiry30 => Table.Get("Expiry30");
    public static string Expiry90 => Table.Get("Expiry90");
    public static string Expiry365 => Table.Get("Expiry365");
    /// <summary>
    /// ExpiryOn and ExpiredOn differ by one letter in both the method name and the key, and both
    /// fill a placeholder named "date". Picking the wrong one compiles fine and shows the other
    /// text.
    /// </summary>
    public static string ExpiryOn(object date) => Table.Format("ExpiryOn", ("date", date));
    public static string ExpiredOn(object date) => Table.Format("ExpiredOn", ("date", date));
    public static string RightsLabel => Table.Get("RightsLabel");
    public static string PermViewOrders => Table.Get("PermViewOrders");
    public static string PermManageOrders => Table.Get("PermManageOrders");
    public static string PermChangeAvailability => Table.Get("PermChangeAvailability");
    public static string PermManageStopStatus => Table.Get("PermManageStopStatus");
    public static string PermChangePrice => Table.Get("PermChangePrice");
    public static string PermEditMenu => Table.Get("PermEditMenu");
    public static string RequirePin => Table.Get("RequirePin");
    public static string PinLabel => Table.Get("PinLabel");
    /// <summary>
    /// PinDeviceInvalid and PinAdminInvalid are distinct keys, so the device code form and the
    /// administration code form can word their PIN error differently.
    /// </summary>
    public static string PinDeviceInvalid => Table.Get("PinDeviceInvalid");
    public static string PinAdminInvalid => Table.Get("PinAdminInvalid");
    public static string NoPinWarning => Table.Get("NoPinWarning");
    public static string PinBadge => Table.Get("PinBadge");
    public static string NoPinBadge => Table.Get("NoPinBadge");
    public static string Create => Table.Get("Create");
    public static string Delete => Table.Get("Delete");
    /// <summary>
    /// DeleteConfirmTitle is a template taking "code", while DeleteConfirmText is a plain text. A
    /// confirmation that shows both needs one call of each.
    /// </summary>
    public static string DeleteConfirmTitle(object code) => Table.Format("DeleteConfirmTitle", ("code", code));
    public static string DeleteConfirmText => Table.Get("DeleteConfirmText");
    public static string ShowQr => Table.Get("ShowQr");
    public static string Share => Table.Get("Share");
    public static string CodeCreated(object code) => Table.Format("CodeCreated", ("code", code));
    public static string CodeDeleted => Table.Get("CodeDeleted");
    public static string SaveFailed => Table.Get("SaveFailed");
    /// <summary>
    /// QrFullscreenHint is the last text here. AllKeys and Keys list the keys in this same order
    /// and end with this same key, which lets the three lists be compared side by side.
    /// </summary>
    public static string QrFullscreenHint => Table.Get("QrFullscreenHint");

    /// <summary>
    /// ModuleInitializer makes the runtime call RegisterTable once, when this assembly's module is
    /// initialized and before other code in the module runs. The table therefore reaches
    /// GarvoraStrings.Register without any startup code calling it. Reading Table here first runs
    /// the class's static field initializers. That is why Table is already built when Register
    /// receives it, even though the field is declared after this method.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// Built once per process as a static readonly field, and every property and method above reads
    /// through this one instance. The assembly argument comes from typeof(ConnectDeviceStrings).
    /// The second argument repeats the class's full name as a literal, so renaming the class or its
    /// namespace does not update it. The third argument is passed as given.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(ConnectDeviceStrings).Assembly,
        "BrareTec.Strings.ConnectDeviceStrings",
        "business-connect");

    /// <summary>
    /// Lists every key as a literal, in the same order as the members above. Nothing here checks
    /// this list against the properties or the Keys constants, so a key added or renamed in one
    /// place has to be changed here too.
    /// </summary>
    public static readonly string[] AllKeys =
    [
        "PageTitle", "SectionDescription", "Back", "TabApprove", "TabQr", "TabDeviceCodes", "TabAdminCodes", "EnterLabel", "EnterHint", "EnterSubmit", "ScanQr", "ScanHint", "ScanNotDeviceLogin", "CameraPermission", "AllowCamera", "CodeInvalid", "Loading", "CardTitle", "CheckCode", "DeviceLabel", "AppLabel", "NetworkLabel", "RequestedLabel", "ExpiresIn", "Expired", "ChooseLabel", "AsSelf", "AsSelfHint", "AsDevice", "AsDeviceHint", "DeviceOwnerOnly", "LocationLabel", "NoLocations", "PhishingNote", "Approve", "NotMe", "ApprovedTitle", "ApprovedText", "UsedTitle", "UsedText", "UsedAsSelf", "UsedAsDevice", "UsedAsDeviceGeneric", "RevokeHint", "Revoke", "RevokeConfirmTitle", "RevokeConfirmMessage", "RevokeConfirmYes", "Cancel", "RevokedTitle", "RevokedText", "TokenLifeShort", "TokenLifeHour", "DeniedTitle", "DeniedText", "Another", "Close", "Retry", "ErrNotFound", "ErrRateLimited", "ErrSessionNotAllowed", "ErrSessionEnded", "ErrAlreadyDecided", "ErrMfa", "ErrPasswordReset", "ErrAsNotAllowed", "ErrLocationRequired", "ErrLocationForbidden", "ErrDeviceIdentity", "ErrDeviceInactive", "ErrUnavailable", "ErrNetwork", "ErrGeneric", "ErrNotUsed", "ErrSessionUnknown", "LinkTitle", "LinkDescription", "LinkShow", "LinkStep1", "LinkStep2", "LinkStep3", "LinkRefreshIn", "LinkPrivacyNote", "LinkDoneTitle", "LinkDoneText", "LinkAnother", "LinkPausedTitle", "LinkPausedText", "LinkResume", "LinkSessionNotAllowed", "LinkMfa", "LinkGenericError", "LinkDeviceUnknown", "LinkIpLine", "LinkIpCountryLine", "CodesOwnerOnly", "DeviceCodesHint", "AdminCodesHint", "NewDeviceCode", "NewAdminCode", "EmptyCodes", "CodesLoadFailed", "CodeName", "CodeNameRequired", "ScreenLabel", "TypeOrdersMonitor", "TypeMenuManagement", "TypeKitchenDisplay", "TypePhone", "TypeOther", "AllLocations", "LocationsLabel", "ExpiryLabel", "ExpiryNone", "Expiry30", "Expiry90", "Expiry365", "ExpiryOn", "ExpiredOn", "RightsLabel", "PermViewOrders", "PermManageOrders", "PermChangeAvailability", "PermManageStopStatus", "PermChangePrice", "PermEditMenu", "RequirePin", "PinLabel", "PinDeviceInvalid", "PinAdminInvalid", "NoPinWarning", "PinBadge", "NoPinBadge", "Create", "Delete", "DeleteConfirmTitle", "DeleteConfirmText", "ShowQr", "Share", "CodeCreated", "CodeDeleted", "SaveFailed", "QrFullscreenHint"
    ];

    /// <summary>Key constants for string bindings.</summary>
    public static class Keys
    {
        /// <summary>
        /// These are const fields, so their values are copied at compile time into any assembly
        /// that uses them. After a key is renamed, such assemblies must be rebuilt, or they keep
        /// the old text. Each constant's value equals its own name.
        /// </summary>
        public const string PageTitle = "PageTitle";
        public const string SectionDescription = "SectionDescription";
        public const string Back = "Back";
        public const string TabApprove = "TabApprove";
        public const string TabQr = "TabQr";
        public const string TabDeviceCodes = "TabDeviceCodes";
        public const string TabAdminCodes = "TabAdminCodes";
        public const string EnterLabel = "EnterLabel";
        public const string EnterHint = "EnterHint";
        public const string EnterSubmit = "EnterSubmit";
        public const string ScanQr = "ScanQr";
        public const string ScanHint = "ScanHint";
        public const string ScanNotDeviceLogin = "ScanNotDeviceLogin";
        public const string CameraPermission = "CameraPermission";
        public const string AllowCamera = "AllowCamera";
        public const string CodeInvalid = "CodeInvalid";
        public const string Loading = "Loading";
        public const string CardTitle = "CardTitle";
        public const string CheckCode = "CheckCode";
        public const string DeviceLabel = "DeviceLabel";
        public const string AppLabel = "AppLabel";
        public const string NetworkLabel = "NetworkLabel";
        public const string RequestedLabel = "RequestedLabel";
        public const string ExpiresIn = "ExpiresIn";
        public const string Expired = "Expired";
        public const string ChooseLabel = "ChooseLabel";
        public const string AsSelf = "AsSelf";
        public const string AsSelfHint = "AsSelfHint";
        public const string AsDevice = "AsDevice";
        public const string AsDeviceHint = "AsDeviceHint";
        public const string DeviceOwnerOnly = "DeviceOwnerOnly";
        public const string LocationLabel = "LocationLabel";
        public const string NoLocations = "NoLocations";
        public const string PhishingNote = "PhishingNote";
        public const string Approve = "Approve";
        public const string NotMe = "NotMe";
        public const string ApprovedTitle = "ApprovedTitle";
        /// <summary>
        /// Template keys such as ApprovedText and UsedText appear here as plain constants too. A
        /// constant gives only the key; the named values still have to be supplied, as the methods
        /// above do through Table.Format.
        /// </summary>
        public const string ApprovedText = "ApprovedText";
        public const string UsedTitle = "UsedTitle";
        public const string UsedText = "UsedText";
        public const string UsedAsSelf = "UsedAsSelf";
        public const string UsedAsDevice = "UsedAsDevice";
        public const string UsedAsDeviceGeneric = "UsedAsDeviceGeneric";
        public const string RevokeHint = "RevokeHint";
        public const string Revoke = "Revoke";
        public const string RevokeConfirmTitle = "RevokeConfirmTitle";
        public const string RevokeConfirmMessage = "RevokeConfirmMessage";
        public const string RevokeConfirmYes = "RevokeConfirmYes";
        public const string Cancel = "Cancel";
        public const string RevokedTitle = "RevokedTitle";
        public const string RevokedText = "RevokedText";
        public const string TokenLifeShort = "TokenLifeShort";
        public const string TokenLifeHour = "TokenLifeHour";
        public const string DeniedTitle = "DeniedTitle";
        public const string DeniedText = "DeniedText";
        public const string Another = "Another";
        public const string Close = "Close";
        public const string Retry = "Retry";
        public const string ErrNotFound = "ErrNotFound";
        public const string ErrRateLimited = "ErrRateLimited";
        public const string ErrSessionNotAllowed = "ErrSessionNotAllowed";
        public const string ErrSessionEnded = "ErrSessionEnded";
        public const string ErrAlreadyDecided = "ErrAlreadyDecided";
        public const string ErrMfa = "ErrMfa";
        public const string ErrPasswordReset = "ErrPasswordReset";
        public const string ErrAsNotAllowed = "ErrAsNotAllowed";
        public const string ErrLocationRequired = "ErrLocationRequired";
        public const string ErrLocationForbidden = "ErrLocationForbidden";
        public const string ErrDeviceIdentity = "ErrDeviceIdentity";
        public const string ErrDeviceInactive = "ErrDeviceInactive";
        public const string ErrUnavailable = "ErrUnavailable";
        public const string ErrNetwork = "ErrNetwork";
        public const string ErrGeneric = "ErrGeneric";
        public const string ErrNotUsed = "ErrNotUsed";
        public const string ErrSessionUnknown = "ErrSessionUnknown";
        public const string LinkTitle = "LinkTitle";
        public const string LinkDescription = "LinkDescription";
        public const string LinkShow = "LinkShow";
        public const string LinkStep1 = "LinkStep1";
        public const string LinkStep2 = "LinkStep2";
        public const string LinkStep3 = "LinkStep3";
        public const string LinkRefreshIn = "LinkRefreshIn";
        public const string LinkPrivacyNote = "LinkPrivacyNote";
        public const string LinkDoneTitle = "LinkDoneTitle";
        public const string LinkDoneText = "LinkDoneText";
        public const string LinkAnother = "LinkAnother";
        public const string LinkPausedTitle = "LinkPausedTitle";
        public const string LinkPausedText = "LinkPausedText";
        public const string LinkResume = "LinkResume";
        public const string LinkSessionNotAllowed = "LinkSessionNotAllowed";
        public const string LinkMfa = "LinkMfa";
        public const string LinkGenericError = "LinkGenericError";
        public const string LinkDeviceUnknown = "LinkDeviceUnknown";
        public const string LinkIpLine = "LinkIpLine";
        public const string LinkIpCountryLine = "LinkIpCountryLine";
        public const string CodesOwnerOnly = "CodesOwnerOnly";
        public const string DeviceCodesHint = "DeviceCodesHint";
        public const string AdminCodesHint = "AdminCodesHint";
        public const string NewDeviceCode = "NewDeviceCode";
        public const string NewAdminCode = "NewAdminCode";
        public const string EmptyCodes = "EmptyCodes";
        public const string CodesLoadFailed = "CodesLoadFailed";
        public const string CodeName = "CodeName";
        public const string CodeNameRequired = "CodeNameRequired";
        public const string ScreenLabel = "ScreenLabel";
        public const string TypeOrdersMonitor = "TypeOrdersMonitor";
        public const string TypeMenuManagement = "TypeMenuManagement";
        public const string TypeKitchenDisplay = "TypeKitchenDisplay";
        public const string TypePhone = "TypePhone";
        public const string TypeOther = "TypeOther";
        public const string AllLocations = "AllLocations";
        public const string LocationsLabel = "LocationsLabel";
        public const string ExpiryLabel = "ExpiryLabel";
        public const string ExpiryNone = "ExpiryNone";
        public const string Expiry30 = "Expiry30";
        public const string Expiry90 = "Expiry90";
        public const string Expiry365 = "Expiry365";
        public const string ExpiryOn = "ExpiryOn";
        public const string ExpiredOn = "ExpiredOn";
        public const string RightsLabel = "RightsLabel";
        public const string PermViewOrders = "PermViewOrders";
        public const string PermManageOrders = "PermManageOrders";
        public const string PermChangeAvailability = "PermChangeAvailability";
        public const string PermManageStopStatus = "PermManageStopStatus";
        public const string PermChangePrice = "PermChangePrice";
        public const string PermEditMenu = "PermEditMenu";
        public const string RequirePin = "RequirePin";
        public const string PinLabel = "PinLabel";
        public const string PinDeviceInvalid = "PinDeviceInvalid";
        public const string PinAdminInvalid = "PinAdminInvalid";
        public const string NoPinWarning = "NoPinWarning";
        public const string PinBadge = "PinBadge";
        public const string NoPinBadge = "NoPinBadge";
        public const string Create = "Create";
        public const string Delete = "Delete";
        public const string DeleteConfirmTitle = "DeleteConfirmTitle";
        public const string DeleteConfirmText = "DeleteConfirmText";
        public const string ShowQr = "ShowQr";
        public const string Share = "Share";
        public const string CodeCreated = "CodeCreated";
        public const string CodeDeleted = "CodeDeleted";
        public const string SaveFailed = "SaveFailed";
        /// <summary>
        /// A new text needs its constant added here as well as its property and its AllKeys entry,
        /// all with the same spelling.
        /// </summary>
        public const string QrFullscreenHint = "QrFullscreenHint";
    }
}
