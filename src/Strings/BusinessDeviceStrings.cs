/*
 * Exposes this assembly's localized UI strings as static properties: phone hand-off text,
 * notification channel names and messages, and the contour selector. Each property looks its key
 * up in one shared table on every read. The table is built from the resources named by base name
 * "BrareTec.Strings.BusinessDeviceStrings" under the "business-device" scope. A module initializer
 * registers it with the global string registry when the module loads, so lookups through the
 * registry work before any property here is touched. Each key is spelled in three places: the
 * property, AllKeys and the Keys constants.
 */
namespace BrareTec.Strings;

/// Typed accessors over this assembly's localized string table.
public static class BusinessDeviceStrings
{
    /// This assembly's string table, registered under the `business-device`
    /// scope.
    public static readonly Garvora.UI.Localization.GarvoraStringTable Table =
        new(typeof(BusinessDeviceStrings).Assembly,
            "BrareTec.Strings.BusinessDeviceStrings", "business-device");

    /// Registers the table when the assembly loads.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => Garvora.UI.Localization.GarvoraStrings.Register(Table);

    // --- Phone screen -----------------------------------------------------

    public static string PhoneInstallHint
        => Table.Get("PhoneInstallHint");

    /// <summary>
    /// Each accessor is expression-bodied, so Table.Get runs on every read rather than once.
    /// Storing a result in a field would freeze whatever the table returned at that moment.
    /// </summary>
    public static string PhoneHandedOffTitle
        => Table.Get("PhoneHandedOffTitle");

    public static string PhoneHandedOffHint
        => Table.Get("PhoneHandedOffHint");

    public static string PhoneOpen
        => Table.Get("PhoneOpen");

    // --- Notification channels --------------------------------------------

    public static string NotifyChannelReservationsName
        => Table.Get("NotifyChannelReservationsName");

    public static string NotifyChannelReservationsDesc
        => Table.Get("NotifyChannelReservationsDesc");

    /// <summary>
    /// The key string passed to Table.Get is not checked by the compiler. A misspelling here still
    /// builds and only shows up when the lookup runs, so it must match AllKeys and Keys exactly.
    /// </summary>
    public static string NotifyNewReservation
        => Table.Get("NotifyNewReservation");

    public static string NotifyCancelledReservation
        => Table.Get("NotifyCancelledReservation");

    public static string NotifyMovedReservation
        => Table.Get("NotifyMovedReservation");

    public static string NotifyOpenToView
        => Table.Get("NotifyOpenToView");

    public static string NotifyChannelOrdersName
        => Table.Get("NotifyChannelOrdersName");

    public static string NotifyChannelOrdersDesc
        => Table.Get("NotifyChannelOrdersDesc");

    public static string NotifyNewOrder
        => Table.Get("NotifyNewOrder");

    public static string NotifyOrderReady
        => Table.Get("NotifyOrderReady");

    public static string NotifyOrderFallback
        => Table.Get("NotifyOrderFallback");

    /// <summary>
    /// Accessors only fetch text; anything inserted into these strings has to be done by callers on
    /// the returned value.
    /// </summary>
    public static string NotifySummaryItems
        => Table.Get("NotifySummaryItems");

    public static string NotifySummaryTotal
        => Table.Get("NotifySummaryTotal");

    public static string NotifyOpenOrder
        => Table.Get("NotifyOpenOrder");

    /// <summary>
    /// The PBX alerts channel has only a name and description here. It has no message keys, unlike
    /// the reservation, order and lead groups.
    /// </summary>
    public static string NotifyChannelPbxAlertsName
        => Table.Get("NotifyChannelPbxAlertsName");

    public static string NotifyChannelPbxAlertsDesc
        => Table.Get("NotifyChannelPbxAlertsDesc");

    public static string NotifyChannelLeadsName
        => Table.Get("NotifyChannelLeadsName");

    public static string NotifyChannelLeadsDesc
        => Table.Get("NotifyChannelLeadsDesc");

    public static string NotifyNewLead
        => Table.Get("NotifyNewLead");

    public static string NotifyLeadCallback
        => Table.Get("NotifyLeadCallback");

    public static string NotifyLeadWebsite
        => Table.Get("NotifyLeadWebsite");

    // --- Contour selector -------------------------------------------------

    public static string ContourTitle
        => Table.Get("ContourTitle");

    /// <summary>
    /// The five contour keys appear in the same order in AllKeys and in Keys.
    /// </summary>
    public static string ContourAuto
        => Table.Get("ContourAuto");

    public static string ContourInternational
        => Table.Get("ContourInternational");

    public static string ContourRussia
        => Table.Get("ContourRussia");

    public static string ContourHint
        => Table.Get("ContourHint");

    /// Every key this assembly's table carries.
    public static readonly string[] AllKeys =
    {
        "PhoneInstallHint", "PhoneHandedOffTitle", "PhoneHandedOffHint", "PhoneOpen",
        "NotifyChannelReservationsName", "NotifyChannelReservationsDesc",
        "NotifyNewReservation", "NotifyCancelledReservation", "NotifyMovedReservation",
        "NotifyOpenToView",
        "NotifyChannelOrdersName", "NotifyChannelOrdersDesc",
        "NotifyNewOrder", "NotifyOrderReady", "NotifyOrderFallback",
        "NotifySummaryItems", "NotifySummaryTotal", "NotifyOpenOrder",
        "NotifyChannelPbxAlertsName", "NotifyChannelPbxAlertsDesc",
        "NotifyChannelLeadsName", "NotifyChannelLeadsDesc", "NotifyNewLead",
        "NotifyLeadCallback", "NotifyLeadWebsite",
        "ContourTitle", "ContourAuto", "ContourInternational", "ContourRussia", "ContourHint",
    };

    /// The table's keys as constants.
    public static class Keys
    {
        /// <summary>
        /// Each constant's value equals its own name, as in AllKeys, so code that takes a key
        /// string can use these instead of literals. Because they are const, their values are
        /// copied into any calling assembly when that assembly is compiled. Changing one therefore
        /// needs those callers rebuilt.
        /// </summary>
        public const string PhoneInstallHint = "PhoneInstallHint";
        public const string PhoneHandedOffTitle = "PhoneHandedOffTitle";
        public const string PhoneHandedOffHint = "PhoneHandedOffHint";
        public const string PhoneOpen = "PhoneOpen";

        /// <summary>
        /// Reservation, order, PBX and lead keys run here without blank-line breaks, unlike the
        /// accessor section.
        /// </summary>
        public const string NotifyChannelReservationsName = "NotifyChannelReservationsName";
        public const string NotifyChannelReservationsDesc = "NotifyChannelReservationsDesc";
        public const string NotifyNewReservation = "NotifyNewReservation";
        public const string NotifyCancelledReservation = "NotifyCancelledReservation";
        public const string NotifyMovedReservation = "NotifyMovedReservation";
        public const string NotifyOpenToView = "NotifyOpenToView";
        public const string NotifyChannelOrdersName = "NotifyChannelOrdersName";
        public const string NotifyChannelOrdersDesc = "NotifyChannelOrdersDesc";
        public const string NotifyNewOrder = "NotifyNewOrder";
        public const string NotifyOrderReady = "NotifyOrderReady";
        public const string NotifyOrderFallback = "NotifyOrderFallback";
        public const string NotifySummaryItems = "NotifySummaryItems";
        public const string NotifySummaryTotal = "NotifySummaryTotal";
        public const string NotifyOpenOrder = "NotifyOpenOrder";
        /// <summary>
        /// Keys also covers the two PBX channel entries, so a caller can name every accessor's key.
        /// </summary>
        public const string NotifyChannelPbxAlertsName = "NotifyChannelPbxAlertsName";
        public const string NotifyChannelPbxAlertsDesc = "NotifyChannelPbxAlertsDesc";
        public const string NotifyChannelLeadsName = "NotifyChannelLeadsName";
        public const string NotifyChannelLeadsDesc = "NotifyChannelLeadsDesc";
        public const string NotifyNewLead = "NotifyNewLead";
        public const string NotifyLeadCallback = "NotifyLeadCallback";
        public const string NotifyLeadWebsite = "NotifyLeadWebsite";

        /// <summary>
        /// There are 30 accessors, 30 AllKeys entries and 30 constants. Adding a string means
        /// adding it to all three and to the resources.
        /// </summary>
        public const string ContourTitle = "ContourTitle";
        public const string ContourAuto = "ContourAuto";
        public const string ContourInternational = "ContourInternational";
        public const string ContourRussia = "ContourRussia";
        /// <summary>
        /// Removing a key from the table needs the same change here, in AllKeys and in its
        /// accessor.
        /// </summary>
        public const string ContourHint = "ContourHint";
    }
}
