/*
 * Exposes the reservation screen's texts as static members that all read from one shared string
 * table, identified by a resource base name and the table id business-reservations. Plain texts
 * are properties that pass their key to Table.Get. Texts with a value inside are methods that pass
 * a named argument to Table.Format. A module initializer hands the table to
 * GarvoraStrings.Register when the assembly loads, before app code reads any member. AllKeys and
 * the nested Keys class repeat the same key names as data, so the properties, the array and the
 * constants must be edited together.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>
/// Localized UI strings for the tablet reservations screen and its
/// dialogs (<c>business-reservations</c> string table).
/// </summary>
public static class ReservationsStrings
{
    /// <summary>
    /// Built once, when the class's static fields are initialized. The arguments are this class's
    /// own assembly, a resource base name inside it, and the table id. Every member below reads
    /// through this one instance, and RegisterTable registers this same instance.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(ReservationsStrings).Assembly,
        "BrareTec.Strings.ReservationsStrings",
        "business-reservations");

    /// <summary>
    /// Each property is expression-bodied, so Table.Get runs on every read rather than once. A
    /// screen that reads Title again gets whatever Table.Get returns at that moment, not a value
    /// held here.
    /// </summary>
    public static string Title => Table.Get("Title");
    public static string Entry => Table.Get("Entry");

    /// <summary>
    /// The talk table has its own Close key. The two do not collide because every lookup here goes
    /// through this class's Table.
    /// </summary>
    public static string Close => Table.Get("Close");
    public static string Refresh => Table.Get("Refresh");
    public static string Today => Table.Get("Today");
    public static string Tomorrow => Table.Get("Tomorrow");
    public static string Yesterday => Table.Get("Yesterday");
    public static string PrevDay => Table.Get("PrevDay");
    public static string NextDay => Table.Get("NextDay");
    public static string ShowFinished => Table.Get("ShowFinished");

    /// <summary>
    /// Texts with a slot are methods instead of properties. The argument is passed as a (name,
    /// value) pair, here named n, and Table.Format places it. The parameter is object, so a number
    /// such as 3 is boxed and reaches Format unconverted.
    /// </summary>
    public static string Pending(object n) => Table.Format("Pending", ("n", n));
    public static string Loading => Table.Get("Loading");
    public static string Empty => Table.Get("Empty");
    public static string LoadFailed => Table.Get("LoadFailed");
    /// <summary>
    /// The slot here is named time. Because the parameter is untyped, the caller chooses what time
    /// value to pass, and its rendering is left to Table.Format.
    /// </summary>
    public static string Offline(object time) => Table.Format("Offline", ("time", time));
    public static string NoLocation => Table.Get("NoLocation");
    /// <summary>
    /// Guests(4) calls Table.Format("Guests", ("n", 4)). The stored text for Guests supplies the
    /// wording around the 4.
    /// </summary>
    public static string Guests(object n) => Table.Format("Guests", ("n", n));
    public static string SourceGuest => Table.Get("SourceGuest");
    public static string SourceAdmin => Table.Get("SourceAdmin");

    /// <summary>
    /// One text per booking status. Nothing in this class ties these texts to a status value;
    /// callers choose which one to show.
    /// </summary>
    public static string StatusPending => Table.Get("StatusPending");
    public static string StatusConfirmed => Table.Get("StatusConfirmed");
    public static string StatusSeated => Table.Get("StatusSeated");
    public static string StatusCompleted => Table.Get("StatusCompleted");
    public static string StatusCancelled => Table.Get("StatusCancelled");
    public static string StatusNoShow => Table.Get("StatusNoShow");
    public static string AnyTable => Table.Get("AnyTable");

    public static string Confirm => Table.Get("Confirm");
    public static string Decline => Table.Get("Decline");
    public static string Seat => Table.Get("Seat");
    public static string Complete => Table.Get("Complete");
    public static string NoShow => Table.Get("NoShow");
    public static string CancelBooking => Table.Get("CancelBooking");
    public static string Move => Table.Get("Move");
    public static string Call => Table.Get("Call");

    public static string DeclineTitle => Table.Get("DeclineTitle");
    public static string CancelTitle => Table.Get("CancelTitle");
    public static string ReasonLabel => Table.Get("ReasonLabel");
    public static string ReasonHint => Table.Get("ReasonHint");
    public static string Keep => Table.Get("Keep");

    public static string MoveTitle => Table.Get("MoveTitle");
    public static string Date => Table.Get("Date");
    public static string Time => Table.Get("Time");
    public static string Duration => Table.Get("Duration");
    /// <summary>
    /// Minutes(90) passes ("n", 90) to Table.Format, using the same slot name as Pending and
    /// Guests.
    /// </summary>
    public static string Minutes(object n) => Table.Format("Minutes", ("n", n));
    public static string MoveOk => Table.Get("MoveOk");

    public static string Ok => Table.Get("Ok");
    public static string Overlap => Table.Get("Overlap");
    public static string NoChange => Table.Get("NoChange");

    public static string SavedConfirmed => Table.Get("SavedConfirmed");
    public static string SavedDeclined => Table.Get("SavedDeclined");
    public static string SavedSeated => Table.Get("SavedSeated");
    public static string SavedCompleted => Table.Get("SavedCompleted");
    public static string SavedNoShow => Table.Get("SavedNoShow");
    public static string SavedCancelled => Table.Get("SavedCancelled");
    public static string SavedMoved => Table.Get("SavedMoved");
    public static string SavedTable => Table.Get("SavedTable");
    public static string Rejected => Table.Get("Rejected");
    /// <summary>
    /// Rejected carries no value. This variant carries the reason under the slot name reason.
    /// </summary>
    public static string RejectedReason(object reason) => Table.Format("RejectedReason", ("reason", reason));
    public static string Unknown => Table.Get("Unknown");
    public static string Failed => Table.Get("Failed");
    public static string NotFound => Table.Get("NotFound");
    public static string OpenWeb => Table.Get("OpenWeb");

    /// <summary>
    /// The same keys as the members above, in the same order, as plain strings for code that walks
    /// the whole table. The array is filled by hand, so a key added as a property but not here is
    /// skipped by any walk over it. Formatted keys such as Pending appear by key only; their slot
    /// names are not recorded.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        "Title", "Entry", "Close", "Refresh", "Today", "Tomorrow", "Yesterday", "PrevDay", "NextDay",
        "ShowFinished", "Pending", "Loading", "Empty", "LoadFailed", "Offline", "NoLocation", "Guests",
        "SourceGuest", "SourceAdmin", "StatusPending", "StatusConfirmed", "StatusSeated",
        "StatusCompleted", "StatusCancelled", "StatusNoShow", "AnyTable", "Confirm", "Decline", "Seat",
        "Complete", "NoShow", "CancelBooking", "Move", "Call", "DeclineTitle", "CancelTitle",
        "ReasonLabel", "ReasonHint", "Keep", "MoveTitle", "Date", "Time", "Duration", "Minutes",
        "MoveOk", "Ok", "Overlap", "NoChange", "SavedConfirmed", "SavedDeclined", "SavedSeated",
        "SavedCompleted", "SavedNoShow", "SavedCancelled", "SavedMoved",
        "SavedTable", "Rejected", "RejectedReason", "Unknown", "Failed", "NotFound", "OpenWeb"
    };

    /// <summary>
    /// The runtime calls a ModuleInitializer method once, when the module loads and before other
    /// code in it runs. Reading Table here forces the static field initializer first, so Register
    /// receives the built instance. The method must stay static, parameterless, void-returning and
    /// at least internal, or the build rejects the attribute.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// These are const strings, so their values are compiled into calling code. Changing a value
    /// here without rebuilding callers leaves them using the old key. Being constants, they work in
    /// switch cases and attribute arguments, where the properties above cannot. Each value equals
    /// its member name.
    /// </summary>
    public static class Keys
    {
        public const string Title = "Title";
        public const string Entry = "Entry";
        public const string Close = "Close";
        public const string Refresh = "Refresh";
        public const string Today = "Today";
        public const string Tomorrow = "Tomorrow";
        public const string Yesterday = "Yesterday";
        public const string PrevDay = "PrevDay";
        public const string NextDay = "NextDay";
        public const string ShowFinished = "ShowFinished";
        public const string Pending = "Pending";
        public const string Loading = "Loading";
        public const string Empty = "Empty";
        public const string LoadFailed = "LoadFailed";
        public const string Offline = "Offline";
        public const string NoLocation = "NoLocation";
        public const string Guests = "Guests";
        public const string SourceGuest = "SourceGuest";
        public const string SourceAdmin = "SourceAdmin";
        public const string StatusPending = "StatusPending";
        public const string StatusConfirmed = "StatusConfirmed";
        public const string StatusSeated = "StatusSeated";
        public const string StatusCompleted = "StatusCompleted";
        public const string StatusCancelled = "StatusCancelled";
        public const string StatusNoShow = "StatusNoShow";
        public const string AnyTable = "AnyTable";
        public const string Confirm = "Confirm";
        public const string Decline = "Decline";
        public const string Seat = "Seat";
        public const string Complete = "Complete";
        public const string NoShow = "NoShow";
        public const string CancelBooking = "CancelBooking";
        public const string Move = "Move";
        public const string Call = "Call";
        public const string DeclineTitle = "DeclineTitle";
        public const string CancelTitle = "CancelTitle";
        public const string ReasonLabel = "ReasonLabel";
        public const string ReasonHint = "ReasonHint";
        public const string Keep = "Keep";
        public const string MoveTitle = "MoveTitle";
        public const string Date = "Date";
        public const string Time = "Time";
        public const string Duration = "Duration";
        public const string Minutes = "Minutes";
        public const string MoveOk = "MoveOk";
        public const string Ok = "Ok";
        public const string Overlap = "Overlap";
        public const string NoChange = "NoChange";
        public const string SavedConfirmed = "SavedConfirmed";
        public const string SavedDeclined = "SavedDeclined";
        public const string SavedSeated = "SavedSeated";
        public const string SavedCompleted = "SavedCompleted";
        public const string SavedNoShow = "SavedNoShow";
        public const string SavedCancelled = "SavedCancelled";
        public const string SavedMoved = "SavedMoved";
        public const string SavedTable = "SavedTable";
        public const string Rejected = "Rejected";
        public const string RejectedReason = "RejectedReason";
        public const string Unknown = "Unknown";
        public const string Failed = "Failed";
        public const string NotFound = "NotFound";
        /// <summary>
        /// This is the last entry. The properties, AllKeys and Keys each hold 62 keys, which gives
        /// a quick count check after an edit.
        /// </summary>
        public const string OpenWeb = "OpenWeb";
    }
}
