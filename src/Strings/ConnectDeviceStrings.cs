/*
 * Gives the connect-device screen its display texts as static string members, each of which
 * forwards a fixed key to one shared table. Plain members call Table.Get with their key. Members
 * that take values call Table.Format with the key and name-value pairs for the placeholders. Keys
 * holds the key constants, and AllKeys lists them again as an array. A module initializer hands
 * Table to GarvoraStrings.Register when the assembly loads, so the table is registered before any
 * member here can be read and callers need no particular call order.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>
/// The class holds no state apart from the two readonly fields further down. Every member is an
/// expression-bodied getter or method, so each read asks the table again and nothing is cached in
/// this class. Adding a text means touching three places by hand: an accessor here, a constant in
/// Keys and an entry in AllKeys.
/// </summary>
public static class ConnectDeviceStrings
{
    /// <summary>
    /// Every plain accessor follows this pattern: the Keys constant with the same name goes to
    /// Table.Get, and its result is returned unchanged. Because this is a getter and not a stored
    /// field, two reads can return different strings if the table's answer differs between them.
    /// </summary>
    public static string PageTitle => Table.Get(Keys.PageTitle);
    public static string SectionDescription => Table.Get(Keys.SectionDescription);
    public static string Back => Table.Get(Keys.Back);
    public static string TabApprove => Table.Get(Keys.TabApprove);
    public static string TabQr => Table.Get(Keys.TabQr);
    public static string TabDeviceCodes => Table.Get(Keys.TabDeviceCodes);
    public static string TabAdminCodes => Table.Get(Keys.TabAdminCodes);
    public static string EnterLabel => Table.Get(Keys.EnterLabel);
    public static string EnterHint => Table.Get(Keys.EnterHint);
    public static string EnterSubmit => Table.Get(Keys.EnterSubmit);
    public static string ScanQr => Table.Get(Keys.ScanQr);
    public static string ScanHint => Table.Get(Keys.ScanHint);
    public static string ScanNotDeviceLogin => Table.Get(Keys.ScanNotDeviceLogin);
    public static string CameraPermission => Table.Get(Keys.CameraPermission);
    public static string AllowCamera => Table.Get(Keys.AllowCamera);
    public static string CodeInvalid => Table.Get(Keys.CodeInvalid);
    public static string Loading => Table.Get(Keys.Loading);
    /// <summary>
    /// Every accessor with arguments follows this pattern: each value is paired with a placeholder
    /// name and passed to Table.Format along with the key. For CardTitle("Till 2") the call becomes
    /// Table.Format("CardTitle", ("app", "Till 2")). The value is typed object? and is forwarded
    /// exactly as given, null included. Turning it into text is left to Format.
    /// </summary>
    public static string CardTitle(object? app) => Table.Format(Keys.CardTitle, ("app", app));
    /// <summary>
    /// The placeholder name "code" is a plain string literal, not a constant, so a misspelling
    /// still compiles. DeleteConfirmTitle and CodeCreated use the same literal and must be kept in
    /// step with it by hand.
    /// </summary>
    public static string CheckCode(object? code) => Table.Format(Keys.CheckCode, ("code", code));
    public static string DeviceLabel => Table.Get(Keys.DeviceLabel);
    public static string AppLabel => Table.Get(Keys.AppLabel);
    public static string NetworkLabel => Table.Get(Keys.NetworkLabel);
    public static string RequestedLabel => Table.Get(Keys.RequestedLabel);
    /// <summary>
    /// The remaining time goes to Format as a single value under "time". No rounding or unit choice
    /// is made here, so any such work happens before this call or inside Format. UsedText,
    /// LinkDoneText and TvWaitOkHint use the same name.
    /// </summary>
    public static string ExpiresIn(object? time) => Table.Format(Keys.ExpiresIn, ("time", time));
    public static string Expired => Table.Get(Keys.Expired);
    public static string ChooseLabel => Table.Get(Keys.ChooseLabel);
    public static string AsSelf => Table.Get(Keys.AsSelf);
    public static string AsSelfHint => Table.Get(Keys.AsSelfHint);
    public static string AsDevice => Table.Get(Keys.AsDevice);
    public static string AsDeviceHint => Table.Get(Keys.AsDeviceHint);
    public static string DeviceOwnerOnly => Table.Get(Keys.DeviceOwnerOnly);
    public static string LocationLabel => Table.Get(Keys.LocationLabel);
    public static string NoLocations => Table.Get(Keys.NoLocations);
    public static string PhishingNote => Table.Get(Keys.PhishingNote);
    public static string Approve => Table.Get(Keys.Approve);
    public static string NotMe => Table.Get(Keys.NotMe);
    public static string ApprovedTitle => Table.Get(Keys.ApprovedTitle);
    /// <summary>
    /// Takes two placeholders, app first and device second. Each value travels with its name, so
    /// ApprovedText("Kiosk", "Tablet 3") sends ("app", "Kiosk") and ("device", "Tablet 3"). Both
    /// parameters are object?, so swapping the arguments at the call site still compiles and puts
    /// each value under the other name.
    /// </summary>
    public static string ApprovedText(object? app, object? device) => Table.Format(Keys.ApprovedText, ("app", app), ("device", device));
    public static string UsedTitle => Table.Get(Keys.UsedTitle);
    /// <summary>
    /// Reuses the app and device names from ApprovedText and adds time. All three parameters are
    /// object?, so the compiler cannot catch arguments passed in the wrong order.
    /// </summary>
    public static string UsedText(object? app, object? device, object? time) => Table.Format(Keys.UsedText, ("app", app), ("device", device), ("time", time));
    public static string UsedAsSelf => Table.Get(Keys.UsedAsSelf);
    /// <summary>
    /// Takes the location under "location". UsedAsDeviceGeneric below is a separate fixed text with
    /// no argument, and nothing in this class picks between the two, so a caller that has no
    /// location has to choose that member itself.
    /// </summary>
    public static string UsedAsDevice(object? location) => Table.Format(Keys.UsedAsDevice, ("location", location));
    public static string UsedAsDeviceGeneric => Table.Get(Keys.UsedAsDeviceGeneric);
    public static string RevokeHint => Table.Get(Keys.RevokeHint);
    public static string Revoke => Table.Get(Keys.Revoke);
    public static string RevokeConfirmTitle => Table.Get(Keys.RevokeConfirmTitle);
    /// <summary>
    /// RevokeConfirmMessage and RevokedText both take a value named "life" but use separate keys.
    /// The confirmation and the follow-up text can therefore be worded differently while receiving
    /// the same value.
    /// </summary>
    public static string RevokeConfirmMessage(object? life) => Table.Format(Keys.RevokeConfirmMessage, ("life", life));
    public static string RevokeConfirmYes => Table.Get(Keys.RevokeConfirmYes);
    /// <summary>
    /// A general button text with its own key, separate from TvCancel further down. Changing one
    /// never changes the other.
    /// </summary>
    public static string Cancel => Table.Get(Keys.Cancel);
    public static string RevokedTitle => Table.Get(Keys.RevokedTitle);
    public static string RevokedText(object? life) => Table.Format(Keys.RevokedText, ("life", life));
    public static string TokenLifeShort => Table.Get(Keys.TokenLifeShort);
    public static string TokenLifeHour => Table.Get(Keys.TokenLifeHour);
    public static string DeniedTitle => Table.Get(Keys.DeniedTitle);
    public static string DeniedText => Table.Get(Keys.DeniedText);
    public static string Another => Table.Get(Keys.Another);
    public static string Close => Table.Get(Keys.Close);
    public static string Retry => Table.Get(Keys.Retry);
    /// <summary>
    /// The texts from here down to ErrSessionUnknown are fixed strings with no arguments. This
    /// class maps no error condition to any of them, so whoever reads them decides which one to
    /// show.
    /// </summary>
    public static string ErrNotFound => Table.Get(Keys.ErrNotFound);
    public static string ErrRateLimited => Table.Get(Keys.ErrRateLimited);
    public static string ErrSessionNotAllowed => Table.Get(Keys.ErrSessionNotAllowed);
    public static string ErrSessionEnded => Table.Get(Keys.ErrSessionEnded);
    public static string ErrAlreadyDecided => Table.Get(Keys.ErrAlreadyDecided);
    public static string ErrMfa => Table.Get(Keys.ErrMfa);
    public static string ErrPasswordReset => Table.Get(Keys.ErrPasswordReset);
    public static string ErrAsNotAllowed => Table.Get(Keys.ErrAsNotAllowed);
    public static string ErrLocationRequired => Table.Get(Keys.ErrLocationRequired);
    public static string ErrLocationForbidden => Table.Get(Keys.ErrLocationForbidden);
    public static string ErrDeviceIdentity => Table.Get(Keys.ErrDeviceIdentity);
    public static string ErrDeviceInactive => Table.Get(Keys.ErrDeviceInactive);
    public static string ErrUnavailable => Table.Get(Keys.ErrUnavailable);
    public static string ErrNetwork => Table.Get(Keys.ErrNetwork);
    public static string ErrGeneric => Table.Get(Keys.ErrGeneric);
    public static string ErrNotUsed => Table.Get(Keys.ErrNotUsed);
    public static string ErrSessionUnknown => Table.Get(Keys.ErrSessionUnknown);
    /// <summary>
    /// The link texts run through LinkIpCountryLine. The three step texts are separate keys whose
    /// numbers appear only in their names, so the order they appear in is set by whoever displays
    /// them.
    /// </summary>
    public static string LinkTitle => Table.Get(Keys.LinkTitle);
    public static string LinkDescription => Table.Get(Keys.LinkDescription);
    public static string LinkShow => Table.Get(Keys.LinkShow);
    public static string LinkStep1 => Table.Get(Keys.LinkStep1);
    public static string LinkStep2 => Table.Get(Keys.LinkStep2);
    public static string LinkStep3 => Table.Get(Keys.LinkStep3);
    /// <summary>
    /// Takes one placeholder, "sec". The value is forwarded as given, and every call goes through
    /// Table.Format again, so a display that refreshes its countdown pays for a fresh format on
    /// each refresh.
    /// </summary>
    public static string LinkRefreshIn(object? sec) => Table.Format(Keys.LinkRefreshIn, ("sec", sec));
    public static string LinkPrivacyNote => Table.Get(Keys.LinkPrivacyNote);
    public static string LinkDoneTitle => Table.Get(Keys.LinkDoneTitle);
    /// <summary>
    /// Uses the shared "time" placeholder name. As with the other formatted members, a value-type
    /// argument is boxed into object? on the way in.
    /// </summary>
    public static string LinkDoneText(object? time) => Table.Format(Keys.LinkDoneText, ("time", time));
    public static string LinkAnother => Table.Get(Keys.LinkAnother);
    public static string LinkPausedTitle => Table.Get(Keys.LinkPausedTitle);
    public static string LinkPausedText => Table.Get(Keys.LinkPausedText);
    public static string LinkResume => Table.Get(Keys.LinkResume);
    public static string LinkSessionNotAllowed => Table.Get(Keys.LinkSessionNotAllowed);
    public static string LinkMfa => Table.Get(Keys.LinkMfa);
    public static string LinkGenericError => Table.Get(Keys.LinkGenericError);
    public static string LinkDeviceUnknown => Table.Get(Keys.LinkDeviceUnknown);
    /// <summary>
    /// LinkIpLine carries only ip, while LinkIpCountryLine below adds country. They are two
    /// separate keys, not one text with an optional part, so the caller picks the member that
    /// matches the values it has.
    /// </summary>
    public static string LinkIpLine(object? ip) => Table.Format(Keys.LinkIpLine, ("ip", ip));
    public static string LinkIpCountryLine(object? ip, object? country) => Table.Format(Keys.LinkIpCountryLine, ("ip", ip), ("country", country));
    /// <summary>
    /// The texts for the code lists and the creation form start here. All of them up to ScreenLabel
    /// are fixed texts read through Table.Get.
    /// </summary>
    public static string CodesOwnerOnly => Table.Get(Keys.CodesOwnerOnly);
    public static string DeviceCodesHint => Table.Get(Keys.DeviceCodesHint);
    public static string AdminCodesHint => Table.Get(Keys.AdminCodesHint);
    public static string NewDeviceCode => Table.Get(Keys.NewDeviceCode);
    public static string NewAdminCode => Table.Get(Keys.NewAdminCode);
    public static string EmptyCodes => Table.Get(Keys.EmptyCodes);
    public static string CodesLoadFailed => Table.Get(Keys.CodesLoadFailed);
    public static string CodeName => Table.Get(Keys.CodeName);
    public static string CodeNameRequired => Table.Get(Keys.CodeNameRequired);
    public static string ScreenLabel => Table.Get(Keys.ScreenLabel);
    /// <summary>
    /// These are fixed labels for screen types. No member of this class maps a type value to one of
    /// these labels.
    /// </summary>
    public static string TypeOrdersMonitor => Table.Get(Keys.TypeOrdersMonitor);
    public static string TypeMenuManagement => Table.Get(Keys.TypeMenuManagement);
    public static string TypeKitchenDisplay => Table.Get(Keys.TypeKitchenDisplay);
    public static string TypePhone => Table.Get(Keys.TypePhone);
    public static string TypeOther => Table.Get(Keys.TypeOther);
    public static string AllLocations => Table.Get(Keys.AllLocations);
    public static string LocationsLabel => Table.Get(Keys.LocationsLabel);
    public static string ExpiryLabel => Table.Get(Keys.ExpiryLabel);
    public static string ExpiryNone => Table.Get(Keys.ExpiryNone);
    /// <summary>
    /// The digits in Expiry30, Expiry90 and Expiry365 are part of the key strings only. No number
    /// reaches the table, so whatever each text says about a period is fixed in the stored text
    /// itself.
    /// </summary>
    public static string Expiry30 => Table.Get(Keys.Expiry30);
    public static string Expiry90 => Table.Get(Keys.Expiry90);
    public static string Expiry365 => Table.Get(Keys.Expiry365);
    /// <summary>
    /// ExpiryOn and ExpiredOn each take one value named "date". Unlike ExpiryNone and the fixed
    /// periods above, they are formatted, so a date object passes through untouched and Format
    /// renders it.
    /// </summary>
    public static string ExpiryOn(object? date) => Table.Format(Keys.ExpiryOn, ("date", date));
    public static string ExpiredOn(object? date) => Table.Format(Keys.ExpiredOn, ("date", date));
    public static string RightsLabel => Table.Get(Keys.RightsLabel);
    /// <summary>
    /// Each permission label is a fixed text. Their order here matches both AllKeys and Keys, which
    /// keeps the three lists easy to compare when a label is added or removed.
    /// </summary>
    public static string PermViewOrders => Table.Get(Keys.PermViewOrders);
    public static string PermManageOrders => Table.Get(Keys.PermManageOrders);
    public static string PermChangeAvailability => Table.Get(Keys.PermChangeAvailability);
    public static string PermManageStopStatus => Table.Get(Keys.PermManageStopStatus);
    public static string PermChangePrice => Table.Get(Keys.PermChangePrice);
    public static string PermEditMenu => Table.Get(Keys.PermEditMenu);
    /// <summary>
    /// The texts from RequirePin through NoPinBadge take no arguments. Device and admin PIN errors
    /// have separate keys and can be worded independently.
    /// </summary>
    public static string RequirePin => Table.Get(Keys.RequirePin);
    public static string PinLabel => Table.Get(Keys.PinLabel);
    public static string PinDeviceInvalid => Table.Get(Keys.PinDeviceInvalid);
    public static string PinAdminInvalid => Table.Get(Keys.PinAdminInvalid);
    public static string NoPinWarning => Table.Get(Keys.NoPinWarning);
    public static string PinBadge => Table.Get(Keys.PinBadge);
    public static string NoPinBadge => Table.Get(Keys.NoPinBadge);
    public static string Create => Table.Get(Keys.Create);
    public static string Delete => Table.Get(Keys.Delete);
    /// <summary>
    /// Formatted with the code under "code", while DeleteConfirmText below takes nothing. A title
    /// and body shown together therefore cost two separate table calls.
    /// </summary>
    public static string DeleteConfirmTitle(object? code) => Table.Format(Keys.DeleteConfirmTitle, ("code", code));
    public static string DeleteConfirmText => Table.Get(Keys.DeleteConfirmText);
    public static string ShowQr => Table.Get(Keys.ShowQr);
    public static string Share => Table.Get(Keys.Share);
    /// <summary>
    /// Uses the same "code" literal as CheckCode and DeleteConfirmTitle. The value is forwarded
    /// unchanged, null included.
    /// </summary>
    public static string CodeCreated(object? code) => Table.Format(Keys.CodeCreated, ("code", code));
    public static string CodeDeleted => Table.Get(Keys.CodeDeleted);
    public static string SaveFailed => Table.Get(Keys.SaveFailed);
    public static string QrFullscreenHint => Table.Get(Keys.QrFullscreenHint);
    /// <summary>
    /// The TV linking texts run to TvErrTransient. The Tv prefix keeps their keys apart from
    /// similar general texts such as Cancel and ErrRateLimited, which have their own entries.
    /// </summary>
    public static string TvHint => Table.Get(Keys.TvHint);
    public static string TvTitle => Table.Get(Keys.TvTitle);
    public static string TvCodeLabel => Table.Get(Keys.TvCodeLabel);
    public static string TvContinue => Table.Get(Keys.TvContinue);
    public static string TvPickScreen => Table.Get(Keys.TvPickScreen);
    public static string TvNoScreens => Table.Get(Keys.TvNoScreens);
    public static string TvNoScreensHint => Table.Get(Keys.TvNoScreensHint);
    public static string TvCreateProgram => Table.Get(Keys.TvCreateProgram);
    public static string TvWaitOk => Table.Get(Keys.TvWaitOk);
    /// <summary>
    /// Reuses the "time" placeholder name. Like every formatted member, it adds no wording of its
    /// own around the value.
    /// </summary>
    public static string TvWaitOkHint(object? time) => Table.Format(Keys.TvWaitOkHint, ("time", time));
    public static string TvCancel => Table.Get(Keys.TvCancel);
    public static string TvLinked => Table.Get(Keys.TvLinked);
    public static string TvLinkedHint => Table.Get(Keys.TvLinkedHint);
    public static string TvDone => Table.Get(Keys.TvDone);
    public static string TvAgain => Table.Get(Keys.TvAgain);
    public static string TvErrCodeNotFound => Table.Get(Keys.TvErrCodeNotFound);
    public static string TvErrAlreadyOffered => Table.Get(Keys.TvErrAlreadyOffered);
    public static string TvErrForbidden => Table.Get(Keys.TvErrForbidden);
    public static string TvErrNoProgram => Table.Get(Keys.TvErrNoProgram);
    public static string TvErrRejected => Table.Get(Keys.TvErrRejected);
    public static string TvErrConfirmTimeout => Table.Get(Keys.TvErrConfirmTimeout);
    public static string TvErrCancelled => Table.Get(Keys.TvErrCancelled);
    /// <summary>
    /// This is the only placeholder with a one-letter name, "n". A numeric count is boxed into
    /// object? here, and any number formatting is done by Format.
    /// </summary>
    public static string TvErrRateLimited(object? n) => Table.Format(Keys.TvErrRateLimited, ("n", n));
    public static string TvErrTooManyDevices => Table.Get(Keys.TvErrTooManyDevices);
    /// <summary>
    /// This is the last accessor. Anything added after it needs a matching Keys constant and a
    /// matching AllKeys entry, because neither list is generated from the accessors.
    /// </summary>
    public static string TvErrTransient => Table.Get(Keys.TvErrTransient);

    /// <summary>
    /// The runtime runs a module initializer once, when the module loads and before any other code
    /// in it runs. Registration is therefore complete before any accessor can be called. The
    /// compiler rejects a module initializer that is private, generic, takes parameters or returns
    /// a value, so this signature must stay as it is.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// This single instance backs every member. Reading it from RegisterTable makes the runtime run
    /// this class's static field initializers first, so Register receives a constructed table. A
    /// constructor exception would surface as a TypeInitializationException during module load. The
    /// second argument is a literal equal to the namespace-qualified class name, and renaming
    /// either one does not update it.
    /// </summary>
    public static readonly GarvoraStringTable Table =
        new(typeof(ConnectDeviceStrings).Assembly, "BrareTec.Strings.ConnectDeviceStrings", "business-connect");

    /// <summary>
    /// Lists every key once, in the order of the accessors and the Keys constants. The array is
    /// written out by hand, so a key missing here compiles without complaint. Static initializers
    /// run in textual order, so this array is built after Table, and neither depends on the other.
    /// </summary>
    public static readonly string[] AllKeys =
    [
        Keys.PageTitle, Keys.SectionDescription, Keys.Back, Keys.TabApprove, Keys.TabQr, Keys.TabDeviceCodes,
        Keys.TabAdminCodes, Keys.EnterLabel, Keys.EnterHint, Keys.EnterSubmit, Keys.ScanQr, Keys.ScanHint,
        Keys.ScanNotDeviceLogin, Keys.CameraPermission, Keys.AllowCamera, Keys.CodeInvalid, Keys.Loading,
        Keys.CardTitle, Keys.CheckCode, Keys.DeviceLabel, Keys.AppLabel, Keys.NetworkLabel, Keys.RequestedLabel,
        Keys.ExpiresIn, Keys.Expired, Keys.ChooseLabel, Keys.AsSelf, Keys.AsSelfHint, Keys.AsDevice,
        Keys.AsDeviceHint, Keys.DeviceOwnerOnly, Keys.LocationLabel, Keys.NoLocations, Keys.PhishingNote,
        Keys.Approve, Keys.NotMe, Keys.ApprovedTitle, Keys.ApprovedText, Keys.UsedTitle, Keys.UsedText,
        Keys.UsedAsSelf, Keys.UsedAsDevice, Keys.UsedAsDeviceGeneric, Keys.RevokeHint, Keys.Revoke,
        Keys.RevokeConfirmTitle, Keys.RevokeConfirmMessage, Keys.RevokeConfirmYes, Keys.Cancel, Keys.RevokedTitle,
        Keys.RevokedText, Keys.TokenLifeShort, Keys.TokenLifeHour, Keys.DeniedTitle, Keys.DeniedText, Keys.Another,
        Keys.Close, Keys.Retry, Keys.ErrNotFound, Keys.ErrRateLimited, Keys.ErrSessionNotAllowed,
        Keys.ErrSessionEnded, Keys.ErrAlreadyDecided, Keys.ErrMfa, Keys.ErrPasswordReset, Keys.ErrAsNotAllowed,
        Keys.ErrLocationRequired, Keys.ErrLocationForbidden, Keys.ErrDeviceIdentity, Keys.ErrDeviceInactive,
        Keys.ErrUnavailable, Keys.ErrNetwork, Keys.ErrGeneric, Keys.ErrNotUsed, Keys.ErrSessionUnknown,
        Keys.LinkTitle, Keys.LinkDescription, Keys.LinkShow, Keys.LinkStep1, Keys.LinkStep2, Keys.LinkStep3,
        Keys.LinkRefreshIn, Keys.LinkPrivacyNote, Keys.LinkDoneTitle, Keys.LinkDoneText, Keys.LinkAnother,
        Keys.LinkPausedTitle, Keys.LinkPausedText, Keys.LinkResume, Keys.LinkSessionNotAllowed, Keys.LinkMfa,
        Keys.LinkGenericError, Keys.LinkDeviceUnknown, Keys.LinkIpLine, Keys.LinkIpCountryLine,
        Keys.CodesOwnerOnly, Keys.DeviceCodesHint, Keys.AdminCodesHint, Keys.NewDeviceCode, Keys.NewAdminCode,
        Keys.EmptyCodes, Keys.CodesLoadFailed, Keys.CodeName, Keys.CodeNameRequired, Keys.ScreenLabel,
        Keys.TypeOrdersMonitor, Keys.TypeMenuManagement, Keys.TypeKitchenDisplay, Keys.TypePhone, Keys.TypeOther,
        Keys.AllLocations, Keys.LocationsLabel, Keys.ExpiryLabel, Keys.ExpiryNone, Keys.Expiry30, Keys.Expiry90,
        Keys.Expiry365, Keys.ExpiryOn, Keys.ExpiredOn, Keys.RightsLabel, Keys.PermViewOrders,
        Keys.PermManageOrders, Keys.PermChangeAvailability, Keys.PermManageStopStatus, Keys.PermChangePrice,
        Keys.PermEditMenu, Keys.RequirePin, Keys.PinLabel, Keys.PinDeviceInvalid, Keys.PinAdminInvalid,
        Keys.NoPinWarning, Keys.PinBadge, Keys.NoPinBadge, Keys.Create, Keys.Delete, Keys.DeleteConfirmTitle,
        Keys.DeleteConfirmText, Keys.ShowQr, Keys.Share, Keys.CodeCreated, Keys.CodeDeleted, Keys.SaveFailed,
        Keys.QrFullscreenHint, Keys.TvHint, Keys.TvTitle, Keys.TvCodeLabel, Keys.TvContinue, Keys.TvPickScreen,
        Keys.TvNoScreens, Keys.TvNoScreensHint, Keys.TvCreateProgram, Keys.TvWaitOk, Keys.TvWaitOkHint,
        Keys.TvCancel, Keys.TvLinked, Keys.TvLinkedHint, Keys.TvDone, Keys.TvAgain, Keys.TvErrCodeNotFound,
        Keys.TvErrAlreadyOffered, Keys.TvErrForbidden, Keys.TvErrNoProgram, Keys.TvErrRejected,
        Keys.TvErrConfirmTimeout, Keys.TvErrCancelled, Keys.TvErrRateLimited, Keys.TvErrTooManyDevices,
        Keys.TvErrTransient,
    ];

    /// <summary>
    /// Each key constant equals its own member name. Const values are copied into every assembly
    /// that uses them at compile time, so after changing a value, those assemblies must be rebuilt
    /// too.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// Table receives the quoted value, not the member name. Renaming the constant alone leaves
        /// the lookup unchanged, while editing the quoted string changes which entry is looked up.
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
        public const string QrFullscreenHint = "QrFullscreenHint";
        public const string TvHint = "TvHint";
        public const string TvTitle = "TvTitle";
        public const string TvCodeLabel = "TvCodeLabel";
        public const string TvContinue = "TvContinue";
        public const string TvPickScreen = "TvPickScreen";
        public const string TvNoScreens = "TvNoScreens";
        public const string TvNoScreensHint = "TvNoScreensHint";
        public const string TvCreateProgram = "TvCreateProgram";
        public const string TvWaitOk = "TvWaitOk";
        public const string TvWaitOkHint = "TvWaitOkHint";
        public const string TvCancel = "TvCancel";
        public const string TvLinked = "TvLinked";
        public const string TvLinkedHint = "TvLinkedHint";
        public const string TvDone = "TvDone";
        public const string TvAgain = "TvAgain";
        public const string TvErrCodeNotFound = "TvErrCodeNotFound";
        public const string TvErrAlreadyOffered = "TvErrAlreadyOffered";
        public const string TvErrForbidden = "TvErrForbidden";
        public const string TvErrNoProgram = "TvErrNoProgram";
        public const string TvErrRejected = "TvErrRejected";
        public const string TvErrConfirmTimeout = "TvErrConfirmTimeout";
        public const string TvErrCancelled = "TvErrCancelled";
        /// <summary>
        /// This is the key for a formatted text, but it is an ordinary constant like the rest.
        /// Nothing in Keys marks which entries expect placeholders.
        /// </summary>
        public const string TvErrRateLimited = "TvErrRateLimited";
        public const string TvErrTooManyDevices = "TvErrTooManyDevices";
        /// <summary>
        /// This is the last constant. AllKeys also ends with this key, so both lists stop at the
        /// same place.
        /// </summary>
        public const string TvErrTransient = "TvErrTransient";
    }
}
