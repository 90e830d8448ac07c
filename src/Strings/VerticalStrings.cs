/*
 * Exposes the salon, shop and Doctor-prefixed interface text as static properties that look text
 * up by key in one shared GarvoraStringTable. The table is built once over this assembly's
 * embedded bundle and passed to GarvoraStrings.Register by a module initializer, which .NET runs
 * before other code in the module, so the table is registered before any accessor can be read.
 * Each property, and the one formatting method, passes a constant from the nested Keys class to
 * the table on every call. AllKeys repeats the same names as plain literals, in the same order, so
 * coverage tests can walk them.
 */
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>
/// Button and label text for the salon and shop consoles — static
/// accessors over the <c>business-vertical</c>
/// <see cref="GarvoraStringTable"/>. Reach for these instead of a literal.
/// </summary>
public static class VerticalStrings
{
    /// <summary>
    /// The vertical bundle's <see cref="GarvoraStringTable"/>, registered
    /// when the assembly loads.
    /// </summary>
    public static readonly GarvoraStringTable Table
        = new(typeof(VerticalStrings).Assembly,
            bundleResourceName: "BrareTec.Strings.VerticalStrings",
            bundleKey: "business-vertical");

    /// <summary>Registers <see cref="Table"/> when the assembly loads.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable()
        => GarvoraStrings.Register(Table);

    /// <summary>Every key this bundle defines, for coverage tests.</summary>
    public static readonly string[] AllKeys = new[]
    {
        "SalonTitle", "SalonSpecialist", "SalonService", "SalonClient",
        "SalonNewAppointment", "SalonSpecialists", "SalonToday",
        "SalonEmptyColumn", "SalonUnassigned", "SalonAnySpecialist",
        "SalonNoService", "SalonMinutesSuffix",
        "SalonStPending", "SalonStConfirmed", "SalonStSeated",
        "SalonStCompleted", "SalonStNoShow", "SalonStCancelled",
        "SalonActConfirm", "SalonActSeat", "SalonActComplete", "SalonActNoShow",
        "SalonActCancel", "SalonActRebook",
        "SalonClientName", "SalonPhone", "SalonComment", "SalonChooseService",
        "SalonChooseSpecialist", "SalonDurationLabel", "SalonDateLabel",
        "SalonTimeLabel", "SalonSave", "SalonClose", "SalonAddSpecialist",
        "SalonNameLabel", "SalonActiveLabel", "SalonRemove", "SalonEmptyRoster",
        "SalonNameRequired", "SalonPickDate", "SalonCancel", "SalonRosterHint",
        "SalonConfirmNoShowTitle", "SalonConfirmCancelTitle", "SalonConfirmKeep",
        "SalonConfirmNoShowYes", "SalonConfirmCancelYes", "SalonDestructiveHint",
        "ShopTitle", "ShopScanHint", "ShopCameraPermNeeded", "ShopGrantPermission",
        "ShopCart", "ShopTotal", "ShopEmptyCart", "ShopCheckout", "ShopClear",
        "ShopChoosePayment", "ShopPayCash", "ShopPayCard", "ShopManualAdd",
        "ShopFixedScannerModeOn", "ShopFixedScannerModeOff", "ShopScanNotFound",
        "ShopScanWeighted", "ShopAdded", "ShopCheckoutDone", "ShopCheckoutFailed",
        "DoctorBusy", "DoctorOwnOnly", "DoctorLoadFailed",
    };

    /// <summary>
    /// Every property below is computed, not stored: it calls Table.Get on each read. A caller that
    /// keeps the returned string keeps the text of that moment, while one that reads again gets
    /// whatever the table returns then. Each getter's key constant has the same spelling as the
    /// property name.
    /// </summary>
    public static string SalonTitle => Table.Get(Keys.SalonTitle);
    public static string SalonSpecialist => Table.Get(Keys.SalonSpecialist);
    public static string SalonService => Table.Get(Keys.SalonService);
    public static string SalonClient => Table.Get(Keys.SalonClient);
    public static string SalonNewAppointment => Table.Get(Keys.SalonNewAppointment);
    public static string SalonSpecialists => Table.Get(Keys.SalonSpecialists);
    public static string SalonToday => Table.Get(Keys.SalonToday);
    public static string SalonEmptyColumn => Table.Get(Keys.SalonEmptyColumn);
    public static string SalonUnassigned => Table.Get(Keys.SalonUnassigned);
    public static string SalonAnySpecialist => Table.Get(Keys.SalonAnySpecialist);
    public static string SalonNoService => Table.Get(Keys.SalonNoService);
    /// <summary>
    /// SalonMinutesSuffix goes through Get like the rest and takes only the key, so any number
    /// shown beside it is never passed through this class.
    /// </summary>
    public static string SalonMinutesSuffix => Table.Get(Keys.SalonMinutesSuffix);
    /// <summary>
    /// The SalonSt group and the SalonAct group that follows are separate keys, so a label and a
    /// button built on the same word, such as SalonStNoShow and SalonActNoShow, can be worded
    /// differently in the bundle.
    /// </summary>
    public static string SalonStPending => Table.Get(Keys.SalonStPending);
    public static string SalonStConfirmed => Table.Get(Keys.SalonStConfirmed);
    public static string SalonStSeated => Table.Get(Keys.SalonStSeated);
    public static string SalonStCompleted => Table.Get(Keys.SalonStCompleted);
    public static string SalonStNoShow => Table.Get(Keys.SalonStNoShow);
    public static string SalonStCancelled => Table.Get(Keys.SalonStCancelled);
    public static string SalonActConfirm => Table.Get(Keys.SalonActConfirm);
    public static string SalonActSeat => Table.Get(Keys.SalonActSeat);
    public static string SalonActComplete => Table.Get(Keys.SalonActComplete);
    public static string SalonActNoShow => Table.Get(Keys.SalonActNoShow);
    public static string SalonActCancel => Table.Get(Keys.SalonActCancel);
    public static string SalonActRebook => Table.Get(Keys.SalonActRebook);
    /// <summary>
    /// SalonCancel and SalonActCancel are distinct keys, as are SalonClose and SalonConfirmKeep;
    /// picking the wrong one still compiles and only shows up as the wrong text on screen.
    /// </summary>
    public static string SalonClientName => Table.Get(Keys.SalonClientName);
    public static string SalonPhone => Table.Get(Keys.SalonPhone);
    public static string SalonComment => Table.Get(Keys.SalonComment);
    public static string SalonChooseService => Table.Get(Keys.SalonChooseService);
    public static string SalonChooseSpecialist => Table.Get(Keys.SalonChooseSpecialist);
    public static string SalonDurationLabel => Table.Get(Keys.SalonDurationLabel);
    public static string SalonDateLabel => Table.Get(Keys.SalonDateLabel);
    public static string SalonTimeLabel => Table.Get(Keys.SalonTimeLabel);
    public static string SalonSave => Table.Get(Keys.SalonSave);
    public static string SalonClose => Table.Get(Keys.SalonClose);
    public static string SalonAddSpecialist => Table.Get(Keys.SalonAddSpecialist);
    public static string SalonNameLabel => Table.Get(Keys.SalonNameLabel);
    public static string SalonActiveLabel => Table.Get(Keys.SalonActiveLabel);
    public static string SalonRemove => Table.Get(Keys.SalonRemove);
    public static string SalonEmptyRoster => Table.Get(Keys.SalonEmptyRoster);
    public static string SalonNameRequired => Table.Get(Keys.SalonNameRequired);
    public static string SalonPickDate => Table.Get(Keys.SalonPickDate);
    public static string SalonCancel => Table.Get(Keys.SalonCancel);
    public static string SalonRosterHint => Table.Get(Keys.SalonRosterHint);
    /// <summary>
    /// The confirmation entries come in pairs per action, a title and a yes text for NoShow and for
    /// Cancel, while SalonConfirmKeep and SalonDestructiveHint have no per-action variant.
    /// </summary>
    public static string SalonConfirmNoShowTitle => Table.Get(Keys.SalonConfirmNoShowTitle);
    public static string SalonConfirmCancelTitle => Table.Get(Keys.SalonConfirmCancelTitle);
    public static string SalonConfirmKeep => Table.Get(Keys.SalonConfirmKeep);
    public static string SalonConfirmNoShowYes => Table.Get(Keys.SalonConfirmNoShowYes);
    public static string SalonConfirmCancelYes => Table.Get(Keys.SalonConfirmCancelYes);
    public static string SalonDestructiveHint => Table.Get(Keys.SalonDestructiveHint);
    /// <summary>
    /// Shop keys start here; they live in the same business-vertical bundle as the salon keys, so
    /// the single Register call covers both consoles.
    /// </summary>
    public static string ShopTitle => Table.Get(Keys.ShopTitle);
    public static string ShopScanHint => Table.Get(Keys.ShopScanHint);
    public static string ShopCameraPermNeeded => Table.Get(Keys.ShopCameraPermNeeded);
    public static string ShopGrantPermission => Table.Get(Keys.ShopGrantPermission);
    public static string ShopCart => Table.Get(Keys.ShopCart);
    public static string ShopTotal => Table.Get(Keys.ShopTotal);
    public static string ShopEmptyCart => Table.Get(Keys.ShopEmptyCart);
    public static string ShopCheckout => Table.Get(Keys.ShopCheckout);
    public static string ShopClear => Table.Get(Keys.ShopClear);
    public static string ShopChoosePayment => Table.Get(Keys.ShopChoosePayment);
    public static string ShopPayCash => Table.Get(Keys.ShopPayCash);
    public static string ShopPayCard => Table.Get(Keys.ShopPayCard);
    public static string ShopManualAdd => Table.Get(Keys.ShopManualAdd);
    /// <summary>
    /// The scanner mode uses two keys, one per state, rather than one text with a slot.
    /// </summary>
    public static string ShopFixedScannerModeOn => Table.Get(Keys.ShopFixedScannerModeOn);
    public static string ShopFixedScannerModeOff => Table.Get(Keys.ShopFixedScannerModeOff);

    /// <summary>The "not found" text with <paramref name="value"/> in its first slot.</summary>
    public static string ShopScanNotFound(object value)
        => Table.FormatPositional(Keys.ShopScanNotFound, new[] { value });

    /// <summary>
    /// ShopScanNotFound, just above, is the only entry that is a method: it wraps its one argument
    /// in a single-element array, so value fills the bundle text's first positional slot, index 0.
    /// The entries from here on take no argument and go through Table.Get rather than
    /// FormatPositional.
    /// </summary>
    public static string ShopScanWeighted => Table.Get(Keys.ShopScanWeighted);
    public static string ShopAdded => Table.Get(Keys.ShopAdded);
    public static string ShopCheckoutDone => Table.Get(Keys.ShopCheckoutDone);
    public static string ShopCheckoutFailed => Table.Get(Keys.ShopCheckoutFailed);
    /// <summary>
    /// The three Doctor-prefixed entries close the list. Like every other entry, a new one here
    /// needs a matching constant in Keys and a literal in AllKeys, or the coverage tests that walk
    /// AllKeys will not see it.
    /// </summary>
    public static string DoctorBusy => Table.Get(Keys.DoctorBusy);
    public static string DoctorOwnOnly => Table.Get(Keys.DoctorOwnOnly);
    public static string DoctorLoadFailed => Table.Get(Keys.DoctorLoadFailed);

    /// <summary>The bundle's keys as constants.</summary>
    public static class Keys
    {
        /// <summary>
        /// These are const, so each value is copied into every assembly that uses it at build time.
        /// Changing a key's value means rebuilding those callers as well as updating the bundle and
        /// AllKeys, since the string itself is what the table looks up.
        /// </summary>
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
        /// <summary>
        /// The constants follow the same order as AllKeys and the accessors above, so a missing or
        /// extra entry shows up by walking the three lists side by side.
        /// </summary>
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
        public const string SalonActRebook = "SalonActRebook";
        public const string SalonClientName = "SalonClientName";
        public const string SalonPhone = "SalonPhone";
        public const string SalonComment = "SalonComment";
        public const string SalonChooseService = "SalonChooseService";
        public const string SalonChooseSpecialist = "SalonChooseSpecialist";
        public const string SalonDurationLabel = "SalonDurationLabel";
        public const string SalonDateLabel = "SalonDateLabel";
        public const string SalonTimeLabel = "SalonTimeLabel";
        public const string SalonSave = "SalonSave";
        public const string SalonClose = "SalonClose";
        public const string SalonAddSpecialist = "SalonAddSpecialist";
        public const string SalonNameLabel = "SalonNameLabel";
        public const string SalonActiveLabel = "SalonActiveLabel";
        public const string SalonRemove = "SalonRemove";
        public const string SalonEmptyRoster = "SalonEmptyRoster";
        public const string SalonNameRequired = "SalonNameRequired";
        public const string SalonPickDate = "SalonPickDate";
        public const string SalonCancel = "SalonCancel";
        public const string SalonRosterHint = "SalonRosterHint";
        public const string SalonConfirmNoShowTitle = "SalonConfirmNoShowTitle";
        public const string SalonConfirmCancelTitle = "SalonConfirmCancelTitle";
        public const string SalonConfirmKeep = "SalonConfirmKeep";
        public const string SalonConfirmNoShowYes = "SalonConfirmNoShowYes";
        public const string SalonConfirmCancelYes = "SalonConfirmCancelYes";
        public const string SalonDestructiveHint = "SalonDestructiveHint";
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
        /// ShopScanNotFound is handed to FormatPositional rather than Get, so its bundle text is
        /// the one entry here expected to carry a positional slot.
        /// </summary>
        public const string ShopScanNotFound = "ShopScanNotFound";
        public const string ShopScanWeighted = "ShopScanWeighted";
        public const string ShopAdded = "ShopAdded";
        public const string ShopCheckoutDone = "ShopCheckoutDone";
        public const string ShopCheckoutFailed = "ShopCheckoutFailed";
        public const string DoctorBusy = "DoctorBusy";
        public const string DoctorOwnOnly = "DoctorOwnOnly";
        /// <summary>
        /// DoctorLoadFailed is the last constant, and AllKeys ends with the same name; both lists
        /// hold 72 entries and should keep matching.
        /// </summary>
        public const string DoctorLoadFailed = "DoctorLoadFailed";
    }
}
