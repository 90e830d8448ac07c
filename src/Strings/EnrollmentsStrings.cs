/*
 * Gives the client bookings and enrollments screens their texts by key from one string table,
 * built from this assembly with a resource name and a short id. A module initializer hands that
 * table to the shared registry when the assembly loads, so it is listed there before any text is
 * read. Plain texts are read-only properties that call Get on each read. Texts that carry values
 * are methods that call Format with named values. AllKeys and the Keys constants repeat the same
 * key strings so each language table can be checked for completeness.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>Клиентское бронирование: записи и регистрации.</summary>
public static class EnrollmentsStrings
{
    /// <summary>Таблица этого объекта — без пробелов в пути.</summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(EnrollmentsStrings).Assembly,
        "BrareTec.Strings.EnrollmentsStrings",
        "business-enrollments");

    /// <summary>
    /// The runtime calls this once, before any other code in the module runs, so the table is
    /// registered even if no text from this class has been read yet. Reading Table here runs the
    /// class's static initializers first, so Register always gets the constructed table and not
    /// null.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// The same key strings appear here, in Keys and as literals in the getters below. Adding or
    /// renaming a text means changing all three, and a key left out of this array is skipped by any
    /// check that walks it.
    /// </summary>
    public static readonly string[] AllKeys = new[] { "Title", "TitleMine", "Close", "Refresh", "OnlyAttention", "Attention", "Loading", "LoadFailed", "SeatsFailed", "NoLocation", "Empty", "EmptyAttention", "NoSeats", "Fill", "CancelledSession", "SchoolLesson", "OpenWeb", "Call", "StConfirmed", "StHold", "StWait", "StOffer", "StSeated", "StCompleted", "StNoShow", "StCancelled", "Trial", "Over", "Seats", "AConfirm", "ASeated", "ACompleted", "ANoShow", "ACancel", "CancelTitle", "CancelReason", "CancelOk", "Back", "NDone", "NRejected", "NUnknown", "NFailed", "NNotFound", "RFull", "RForbidden", "TitleSchool", "TitleMineSchool", "EmptySchool" };

    /// <summary>Ключи — для проверки полноты таблиц языков.</summary>
    public static class Keys
    {
        /// <summary>
        /// These are compile-time constants, so other assemblies that use them keep the old value
        /// until rebuilt. The getters use their own literals, so changing a constant alone changes
        /// no lookup.
        /// </summary>
        public const string Title = "Title";
        public const string TitleMine = "TitleMine";
        public const string Close = "Close";
        public const string Refresh = "Refresh";
        public const string OnlyAttention = "OnlyAttention";
        public const string Attention = "Attention";
        public const string Loading = "Loading";
        public const string LoadFailed = "LoadFailed";
        public const string SeatsFailed = "SeatsFailed";
        public const string NoLocation = "NoLocation";
        public const string Empty = "Empty";
        public const string EmptyAttention = "EmptyAttention";
        public const string NoSeats = "NoSeats";
        public const string Fill = "Fill";
        public const string CancelledSession = "CancelledSession";
        public const string SchoolLesson = "SchoolLesson";
        public const string OpenWeb = "OpenWeb";
        public const string Call = "Call";
        public const string StConfirmed = "StConfirmed";
        public const string StHold = "StHold";
        public const string StWait = "StWait";
        public const string StOffer = "StOffer";
        public const string StSeated = "StSeated";
        public const string StCompleted = "StCompleted";
        public const string StNoShow = "StNoShow";
        public const string StCancelled = "StCancelled";
        public const string Trial = "Trial";
        public const string Over = "Over";
        public const string Seats = "Seats";
        public const string AConfirm = "AConfirm";
        public const string ASeated = "ASeated";
        public const string ACompleted = "ACompleted";
        public const string ANoShow = "ANoShow";
        public const string ACancel = "ACancel";
        public const string CancelTitle = "CancelTitle";
        public const string CancelReason = "CancelReason";
        public const string CancelOk = "CancelOk";
        public const string Back = "Back";
        public const string NDone = "NDone";
        public const string NRejected = "NRejected";
        public const string NUnknown = "NUnknown";
        public const string NFailed = "NFailed";
        public const string NNotFound = "NNotFound";
        public const string RFull = "RFull";
        public const string RForbidden = "RForbidden";
        public const string TitleSchool = "TitleSchool";
        public const string TitleMineSchool = "TitleMineSchool";
        public const string EmptySchool = "EmptySchool";
    }

    #region Строки
    /// <summary>
    /// Each read calls Get again and nothing is cached here. A caller that stores the result keeps
    /// that text, while a fresh read returns whatever the table gives at that moment.
    /// </summary>
    public static string Title => Table.Get("Title");

    public static string TitleMine => Table.Get("TitleMine");

    public static string Close => Table.Get("Close");

    public static string Refresh => Table.Get("Refresh");

    public static string OnlyAttention => Table.Get("OnlyAttention");

    /// <summary>
    /// This is a method rather than a property because the text needs a value: Attention(3) calls
    /// Format with key Attention and the pair ("n", 3). The name string is what ties the value to
    /// the stored text, so it has to match the placeholder the language tables use.
    /// </summary>
    public static string Attention(object n) => Table.Format("Attention", ("n", n));

    public static string Loading => Table.Get("Loading");

    public static string LoadFailed => Table.Get("LoadFailed");

    public static string SeatsFailed => Table.Get("SeatsFailed");

    public static string NoLocation => Table.Get("NoLocation");

    public static string Empty => Table.Get("Empty");

    public static string EmptyAttention => Table.Get("EmptyAttention");

    public static string NoSeats => Table.Get("NoSeats");

    /// <summary>
    /// This passes two named values: Fill(7, 10) sends ("taken", 7) and ("cap", 10) to Format. Both
    /// parameters are object, so numbers are boxed and their text form is left to Format.
    /// </summary>
    public static string Fill(object taken, object cap) => Table.Format("Fill", ("taken", taken), ("cap", cap));

    public static string CancelledSession => Table.Get("CancelledSession");

    public static string SchoolLesson => Table.Get("SchoolLesson");

    public static string OpenWeb => Table.Get("OpenWeb");

    public static string Call => Table.Get("Call");

    public static string StConfirmed => Table.Get("StConfirmed");

    public static string StHold => Table.Get("StHold");

    /// <summary>
    /// This follows the same pattern as Attention: the single value goes in under the name "n", but
    /// with key StWait.
    /// </summary>
    public static string StWait(object n) => Table.Format("StWait", ("n", n));

    public static string StOffer => Table.Get("StOffer");

    public static string StSeated => Table.Get("StSeated");

    public static string StCompleted => Table.Get("StCompleted");

    public static string StNoShow => Table.Get("StNoShow");

    public static string StCancelled => Table.Get("StCancelled");

    public static string Trial => Table.Get("Trial");

    public static string Over => Table.Get("Over");

    /// <summary>
    /// Seats also names its value "n", yet it reads its own key, so its text can differ from
    /// Attention and StWait.
    /// </summary>
    public static string Seats(object n) => Table.Format("Seats", ("n", n));

    public static string AConfirm => Table.Get("AConfirm");

    public static string ASeated => Table.Get("ASeated");

    public static string ACompleted => Table.Get("ACompleted");

    public static string ANoShow => Table.Get("ANoShow");

    public static string ACancel => Table.Get("ACancel");

    public static string CancelTitle => Table.Get("CancelTitle");

    public static string CancelReason => Table.Get("CancelReason");

    public static string CancelOk => Table.Get("CancelOk");

    public static string Back => Table.Get("Back");

    public static string NDone => Table.Get("NDone");

    public static string NRejected => Table.Get("NRejected");

    public static string NUnknown => Table.Get("NUnknown");

    public static string NFailed => Table.Get("NFailed");

    public static string NNotFound => Table.Get("NNotFound");

    public static string RFull => Table.Get("RFull");

    public static string RForbidden => Table.Get("RForbidden");

    /// <summary>
    /// TitleSchool, TitleMineSchool and EmptySchool are separate keys beside Title, TitleMine and
    /// Empty. This class only returns them, and which one a screen shows is decided by its caller.
    /// </summary>
    public static string TitleSchool => Table.Get("TitleSchool");

    public static string TitleMineSchool => Table.Get("TitleMineSchool");

    /// <summary>
    /// This is the last key and matches the last entry in AllKeys and in Keys. A new text added
    /// after it needs the same three entries.
    /// </summary>
    public static string EmptySchool => Table.Get("EmptySchool");
    #endregion
}
