/*
 * Gives typed access to a second localized string table, built the same way as TalkStrings, with
 * keys grouped by prefix: Salon first, then Shop, then three Doctor keys. Getters read text from
 * Table by key on every access, and ShopScanNotFound formats its key with one positional argument.
 * Keys holds the same keys as constants, and AllKeys lists all 63. A module initializer registers
 * Table with GarvoraStrings at module load. As in TalkStrings, the three lists are kept by hand
 * and must stay identical.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

public static class VerticalStrings
{
    /// <summary>
    /// The nameof parts produce "Garvora.BrareTec.Strings.VerticalStrings", which differs from the
    /// TalkStrings name only in the class part, so the two tables get distinct names as long as the
    /// class names differ. The third value here is "business-vertical".
    /// </summary>
    public static readonly GarvoraStringTable Table = new(typeof(VerticalStrings).Assembly,
        $"{nameof(Garvora)}.{nameof(BrareTec)}.{nameof(Strings)}.{nameof(VerticalStrings)}", "business-vertical");

    /// <summary>
    /// Each getter issues a new Table.Get with a literal key equal to its name. A typo in a literal
    /// compiles fine and simply asks the table for a different key.
    /// </summary>
    public static string SalonTitle => Table.Get("SalonTitle");
    public static string SalonSpecialist => Table.Get("SalonSpecialist");
    public static string SalonService => Table.Get("SalonService");
    public static string SalonClient => Table.Get("SalonClient");
    public static string SalonNewAppointment => Table.Get("SalonNewAppointment");
    public static string SalonSpecialists => Table.Get("SalonSpecialists");
    public static string SalonToday => Table.Get("SalonToday");
    public static string SalonEmptyColumn => Table.Get("SalonEmptyColumn");
    public static string SalonUnassigned => Table.Get("SalonUnassigned");
    public static string SalonAnySpecialist => Table.Get("SalonAnySpecialist");
    public static string SalonNoService => Table.Get("SalonNoService");
    /// <summary>
    /// Returned as a separate string; any joining with a number happens in calling code, since
    /// nothing here takes a number.
    /// </summary>
    public static string SalonMinutesSuffix => Table.Get("SalonMinutesSuffix");
    /// <summary>
    /// Six SalonSt keys are followed by five SalonAct keys. The two groups are independent entries,
    /// and this class has no mapping between them.
    /// </summary>
    public static string SalonStPending => Table.Get("SalonStPending");
    public static string SalonStConfirmed => Table.Get("SalonStConfirmed");
    public static string SalonStSeated => Table.Get("SalonStSeated");
    public static string SalonStCompleted => Table.Get("SalonStCompleted");
    public static string SalonStNoShow => Table.Get("SalonStNoShow");
    public static string SalonStCancelled => Table.Get("SalonStCancelled");
    public static string SalonActConfirm => Table.Get("SalonActConfirm");
    public static string SalonActSeat => Table.Get("SalonActSeat");
    public static string SalonActComplete => Table.Get("SalonActComplete");
    public static string SalonActNoShow => Table.Get("SalonActNoShow");
    public static string SalonActCancel => Table.Get("SalonActCancel");
    public static string SalonClientName => Table.Get("SalonClientName");
    public static string SalonPhone => Table.Get("SalonPhone");
    public static string SalonComment => Table.Get("SalonComment");
    public static string SalonChooseService => Table.Get("SalonChooseService");
    public static string SalonChooseSpecialist => Table.Get("SalonChooseSpecialist");
    public static string SalonDurationLabel => Table.Get("SalonDurationLabel");
    public static string SalonDateLabel => Table.Get("SalonDateLabel");
    public static string SalonTimeLabel => Table.Get("SalonTimeLabel");
    public static string SalonPartySize => Table.Get("SalonPartySize");
    public static string SalonSave => Table.Get("SalonSave");
    public static string SalonClose => Table.Get("SalonClose");
    public static string SalonAddSpecialist => Table.Get("SalonAddSpecialist");
    public static string SalonNameLabel => Table.Get("SalonNameLabel");
    public static string SalonActiveLabel => Table.Get("SalonActiveLabel");
    public static string SalonRemove => Table.Get("SalonRemove");
    public static string SalonEmptyRoster => Table.Get("SalonEmptyRoster");
    public static string SalonNameRequired => Table.Get("SalonNameRequired");
    /// <summary>
    /// The Shop keys start here. Each prefix group keeps the same position in Keys and AllKeys, so
    /// Shop begins as the 41st entry in each, after the 40 Salon keys.
    /// </summary>
    public static string ShopTitle => Table.Get("ShopTitle");
    public static string ShopScanHint => Table.Get("ShopScanHint");
    public static string ShopCameraPermNeeded => Table.Get("ShopCameraPermNeeded");
    public static string ShopGrantPermission => Table.Get("ShopGrantPermission");
    public static string ShopCart => Table.Get("ShopCart");
    public static string ShopTotal => Table.Get("ShopTotal");
    public static string ShopEmptyCart => Table.Get("ShopEmptyCart");
    public static string ShopCheckout => Table.Get("ShopCheckout");
    public static string ShopClear => Table.Get("ShopClear");
    public static string ShopChoosePayment => Table.Get("ShopChoosePayment");
    public static string ShopPayCash => Table.Get("ShopPayCash");
    public static string ShopPayCard => Table.Get("ShopPayCard");
    public static string ShopManualAdd => Table.Get("ShopManualAdd");
    /// <summary>
    /// The On and Off texts are two separate keys, not one formatted string, so choosing between
    /// them is left to the caller.
    /// </summary>
    public static string ShopFixedScannerModeOn => Table.Get("ShopFixedScannerModeOn");
    public static string ShopFixedScannerModeOff => Table.Get("ShopFixedScannerModeOff");
    /// <summary>
    /// The only member of this class with a parameter. It passes the key "ShopScanNotFound" and
    /// arg1 to FormatPositional, so ShopScanNotFound("12345") hands the table "12345" as the first
    /// positional argument and returns the result. The parameter is typed object, so a code can be
    /// passed as a string or a number without conversion.
    /// </summary>
    public static string ShopScanNotFound(object arg1) => Table.FormatPositional("ShopScanNotFound", arg1);
    public static string ShopScanWeighted => Table.Get("ShopScanWeighted");
    public static string ShopAdded => Table.Get("ShopAdded");
    public static string ShopCheckoutDone => Table.Get("ShopCheckoutDone");
    public static string ShopCheckoutFailed => Table.Get("ShopCheckoutFailed");
    /// <summary>
    /// The three Doctor keys close the list and are also the last three entries in Keys and
    /// AllKeys.
    /// </summary>
    public static string DoctorBusy => Table.Get("DoctorBusy");
    public static string DoctorOwnOnly => Table.Get("DoctorOwnOnly");
    public static string DoctorLoadFailed => Table.Get("DoctorLoadFailed");


    /// <summary>
    /// Const mirrors of every key, for code that needs the key string rather than the localized
    /// text. Const values are compiled into each caller, so editing one requires rebuilding its
    /// callers, and the value must keep matching the getter literal and the AllKeys entry.
    /// </summary>
    public static class Keys
    {
        public const string SalonTitle = "SalonTitle";
        public const string SalonSpecialist = "SalonSpecialist";
        public const string SalonService = "SalonService";
        public const string SalonClient = "SalonClient";
        public const string SalonNewAppointment = "SalonNewAppointment";
        public const string SalonSpecialists = "SalonSpecialists";
        public const string SalonToday = "SalonToday";
        public const string SalonEmptyColumn = "SalonEmptyColumn";
        public const string SalonUnassigned = "SalonUnassigned";
        public const string SalonAnySpecialist = "SalonAnySpecialist";
        public const string SalonNoService = "SalonNoService";
        public const string SalonMinutesSuffix = "SalonMinutesSuffix";
        public const string SalonStPending = "SalonStPending";
        public const string SalonStConfirmed = "SalonStConfirmed";
        public const string SalonStSeated = "SalonStSeated";
        public const string SalonStCompleted = "SalonStCompleted";
        public const string SalonStNoShow = "SalonStNoShow";
        public const string SalonStCancelled = "SalonStCancelled";
        public const string SalonActConfirm = "SalonActConfirm";
        public const string SalonActSeat = "SalonActSeat";
        public const string SalonActComplete = "SalonActComplete";
        public const string SalonActNoShow = "SalonActNoShow";
        public const string SalonActCancel = "SalonActCancel";
        public const string SalonClientName = "SalonClientName";
        public const string SalonPhone = "SalonPhone";
        public const string SalonComment = "SalonComment";
        public const string SalonChooseService = "SalonChooseService";
        public const string SalonChooseSpecialist = "SalonChooseSpecialist";
        public const string SalonDurationLabel = "SalonDurationLabel";
        public const string SalonDateLabel = "SalonDateLabel";
        public const string SalonTimeLabel = "SalonTimeLabel";
        public const string SalonPartySize = "SalonPartySize";
        public const string SalonSave = "SalonSave";
        public const string SalonClose = "SalonClose";
        public const string SalonAddSpecialist = "SalonAddSpecialist";
        public const string SalonNameLabel = "SalonNameLabel";
        public const string SalonActiveLabel = "SalonActiveLabel";
        public const string SalonRemove = "SalonRemove";
        public const string SalonEmptyRoster = "SalonEmptyRoster";
        public const string SalonNameRequired = "SalonNameRequired";
        public const string ShopTitle = "ShopTitle";
        public const string ShopScanHint = "ShopScanHint";
        public const string ShopCameraPermNeeded = "ShopCameraPermNeeded";
        public const string ShopGrantPermission = "ShopGrantPermission";
        public const string ShopCart = "ShopCart";
        public const string ShopTotal = "ShopTotal";
        public const string ShopEmptyCart = "ShopEmptyCart";
        public const string ShopCheckout = "ShopCheckout";
        public const string ShopClear = "ShopClear";
        public const string ShopChoosePayment = "ShopChoosePayment";
        public const string ShopPayCash = "ShopPayCash";
        public const string ShopPayCard = "ShopPayCard";
        public const string ShopManualAdd = "ShopManualAdd";
        public const string ShopFixedScannerModeOn = "ShopFixedScannerModeOn";
        public const string ShopFixedScannerModeOff = "ShopFixedScannerModeOff";
        /// <summary>
        /// This is the key that ShopScanNotFound formats through FormatPositional. A plain Get on
        /// it passes no argument.
        /// </summary>
        public const string ShopScanNotFound = "ShopScanNotFound";
        public const string ShopScanWeighted = "ShopScanWeighted";
        public const string ShopAdded = "ShopAdded";
        public const string ShopCheckoutDone = "ShopCheckoutDone";
        public const string ShopCheckoutFailed = "ShopCheckoutFailed";
        public const string DoctorBusy = "DoctorBusy";
        public const string DoctorOwnOnly = "DoctorOwnOnly";
        /// <summary>
        /// This is the last constant. Keys has one constant per getter, 63 in all.
        /// </summary>
        public const string DoctorLoadFailed = "DoctorLoadFailed";
    }

    /// <summary>
    /// Restates every key as a literal, in getter order, 63 entries in all. Code that enumerates it
    /// sees only what is written here, so an entry added to the getters or Keys but not here is
    /// left out of any such pass.
    /// </summary>
    public static readonly string[] AllKeys =
    [
        "SalonTitle", "SalonSpecialist", "SalonService", "SalonClient", "SalonNewAppointment", "SalonSpecialists", "SalonToday", "SalonEmptyColumn", "SalonUnassigned", "SalonAnySpecialist", "SalonNoService", "SalonMinutesSuffix", "SalonStPending", "SalonStConfirmed", "SalonStSeated", "SalonStCompleted", "SalonStNoShow", "SalonStCancelled", "SalonActConfirm", "SalonActSeat", "SalonActComplete", "SalonActNoShow", "SalonActCancel", "SalonClientName", "SalonPhone", "SalonComment", "SalonChooseService", "SalonChooseSpecialist", "SalonDurationLabel", "SalonDateLabel", "SalonTimeLabel", "SalonPartySize", "SalonSave", "SalonClose", "SalonAddSpecialist", "SalonNameLabel", "SalonActiveLabel", "SalonRemove", "SalonEmptyRoster", "SalonNameRequired", "ShopTitle", "ShopScanHint", "ShopCameraPermNeeded", "ShopGrantPermission", "ShopCart", "ShopTotal", "ShopEmptyCart", "ShopCheckout", "ShopClear", "ShopChoosePayment", "ShopPayCash", "ShopPayCard", "ShopManualAdd", "ShopFixedScannerModeOn", "ShopFixedScannerModeOff", "ShopScanNotFound", "ShopScanWeighted", "ShopAdded", "ShopCheckoutDone", "ShopCheckoutFailed", "DoctorBusy", "DoctorOwnOnly", "DoctorLoadFailed",
    ];

    /// <summary>
    /// Runs at module load. Touching Table first runs the static initializer of VerticalStrings, so
    /// Register gets a constructed table. This initializer and the one in TalkStrings each register
    /// their own table, and which runs first is not fixed by anything in these files.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
