/*
 * Serves the texts of the voice question-and-answer sheet and its model page from the talk string
 * table. It follows the same pattern as the reservations strings: one shared table, properties
 * that read through it on every access, a module initializer that registers the table, and two key
 * lists. The one difference is in texts that carry a value. ModelsDownloading and ModelsUsed call
 * Table.FormatPositional with an unnamed argument, not Table.Format with a named pair. The keys
 * live in their own table, so names such as Close and NotFound can repeat those of the
 * reservations table.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>
/// Localized UI strings for the ASK sheet (voice questions and answers)
/// and its model management page (<c>talk</c> string table).
/// </summary>
public static class TalkStrings
{
    /// <summary>
    /// The base name is a string literal, not derived from the type, so renaming or moving the
    /// class leaves it unchanged. Only the assembly argument follows the type. The table id talk is
    /// what separates these keys from other registered tables.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(TalkStrings).Assembly,
        "BrareTec.Strings.TalkStrings",
        "talk");

    /// <summary>
    /// Each key passed is the member's own name, and the same names appear in AllKeys and Keys. A
    /// property renamed without its key string would still look up the old key.
    /// </summary>
    public static string Title => Table.Get("Title");
    public static string Subtitle => Table.Get("Subtitle");
    public static string ScopeLabel => Table.Get("ScopeLabel");
    public static string AllKnowledge => Table.Get("AllKnowledge");
    public static string TapToAsk => Table.Get("TapToAsk");
    public static string Listening => Table.Get("Listening");
    public static string Thinking => Table.Get("Thinking");
    public static string Speaking => Table.Get("Speaking");
    public static string FollowUp => Table.Get("FollowUp");
    public static string Stop => Table.Get("Stop");
    public static string AskAgain => Table.Get("AskAgain");
    public static string TypeHint => Table.Get("TypeHint");
    public static string Send => Table.Get("Send");
    /// <summary>
    /// The same key name exists in the reservations table. The lookup stays separate because it
    /// goes through this class's Table.
    /// </summary>
    public static string Close => Table.Get("Close");
    public static string NewChat => Table.Get("NewChat");
    public static string Sources => Table.Get("Sources");
    public static string NotFound => Table.Get("NotFound");
    public static string You => Table.Get("You");
    public static string MicPermission => Table.Get("MicPermission");
    public static string GrantMic => Table.Get("GrantMic");
    public static string UnlockToAsk => Table.Get("UnlockToAsk");
    /// <summary>
    /// Each failure has its own Err key. Choosing which one to show is left to callers.
    /// </summary>
    public static string ErrBudget => Table.Get("ErrBudget");
    public static string TopUp => Table.Get("TopUp");
    public static string ErrSubscription => Table.Get("ErrSubscription");
    public static string ErrBusy => Table.Get("ErrBusy");
    public static string ErrServer => Table.Get("ErrServer");
    public static string ErrOffline => Table.Get("ErrOffline");
    public static string ErrTimeout => Table.Get("ErrTimeout");
    public static string ErrLangUnsupported => Table.Get("ErrLangUnsupported");
    public static string ErrNoSpeech => Table.Get("ErrNoSpeech");
    public static string ErrStt => Table.Get("ErrStt");
    public static string ErrClient => Table.Get("ErrClient");
    public static string ErrSignedOut => Table.Get("ErrSignedOut");
    public static string WidgetAsk => Table.Get("WidgetAsk");

    // Model management page.
    public static string ModelsTitle => Table.Get("ModelsTitle");
    public static string ModelsSubtitle => Table.Get("ModelsSubtitle");
    public static string ModelsWifiOnly => Table.Get("ModelsWifiOnly");
    public static string ModelsDownload => Table.Get("ModelsDownload");
    public static string ModelsDelete => Table.Get("ModelsDelete");
    public static string ModelsCancel => Table.Get("ModelsCancel");
    public static string ModelsInstalled => Table.Get("ModelsInstalled");
    public static string ModelsQueuedWifi => Table.Get("ModelsQueuedWifi");
    public static string ModelsQueued => Table.Get("ModelsQueued");
    /// <summary>
    /// The value is passed by position. FormatPositional gets only the key and arg1, so the stored
    /// text refers to the value by its place rather than by a name. For example,
    /// ModelsDownloading(42) calls FormatPositional("ModelsDownloading", 42).
    /// </summary>
    public static string ModelsDownloading(object arg1) => Table.FormatPositional("ModelsDownloading", arg1);
    public static string ModelsFailed => Table.Get("ModelsFailed");
    public static string ModelsNoSpace => Table.Get("ModelsNoSpace");
    public static string ModelsUnsupported => Table.Get("ModelsUnsupported");
    public static string ModelsSlow => Table.Get("ModelsSlow");
    public static string ModelsOnPhone => Table.Get("ModelsOnPhone");
    public static string ModelsViaCloud => Table.Get("ModelsViaCloud");
    /// <summary>
    /// This uses the same positional form. A value type passed here is boxed, and FormatPositional
    /// decides how it is rendered.
    /// </summary>
    public static string ModelsUsed(object arg1) => Table.FormatPositional("ModelsUsed", arg1);
    public static string ModelsVoices => Table.Get("ModelsVoices");
    public static string ModelsVoiceReady => Table.Get("ModelsVoiceReady");
    public static string ModelsVoiceDownload => Table.Get("ModelsVoiceDownload");
    public static string ModelsVoiceHint => Table.Get("ModelsVoiceHint");
    public static string ModelsVoiceCloud => Table.Get("ModelsVoiceCloud");
    public static string ModelsLicenses => Table.Get("ModelsLicenses");
    public static string ModelsEmpty => Table.Get("ModelsEmpty");

    /// <summary>
    /// A hand-kept list of the 58 keys above, in property order, including the two positional ones.
    /// It must change whenever a property is added, removed or renamed, or a walk over the table
    /// misses that text.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        "Title", "Subtitle", "ScopeLabel", "AllKnowledge", "TapToAsk", "Listening", "Thinking",
        "Speaking", "FollowUp", "Stop", "AskAgain", "TypeHint", "Send", "Close", "NewChat", "Sources",
        "NotFound", "You", "MicPermission", "GrantMic", "UnlockToAsk", "ErrBudget", "TopUp",
        "ErrSubscription", "ErrBusy", "ErrServer", "ErrOffline", "ErrTimeout", "ErrLangUnsupported",
        "ErrNoSpeech", "ErrStt", "ErrClient", "ErrSignedOut", "WidgetAsk",
        "ModelsTitle", "ModelsSubtitle", "ModelsWifiOnly", "ModelsDownload",
        "ModelsDelete", "ModelsCancel", "ModelsInstalled", "ModelsQueuedWifi", "ModelsQueued",
        "ModelsDownloading", "ModelsFailed", "ModelsNoSpace", "ModelsUnsupported", "ModelsSlow",
        "ModelsOnPhone", "ModelsViaCloud", "ModelsUsed", "ModelsVoices", "ModelsVoiceReady",
        "ModelsVoiceDownload", "ModelsVoiceHint", "ModelsVoiceCloud", "ModelsLicenses", "ModelsEmpty"
    };

    /// <summary>
    /// Reading Table here runs the class's static field initialization first, so Register never
    /// receives a null field. Each table class registers itself, so a new table needs its own
    /// initializer, not an edit to an existing one.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// Constants whose values equal the member names. They are compiled into callers, so a changed
    /// value takes effect only after callers are rebuilt.
    /// </summary>
    public static class Keys
    {
        public const string Title = "Title";
        public const string Subtitle = "Subtitle";
        public const string ScopeLabel = "ScopeLabel";
        public const string AllKnowledge = "AllKnowledge";
        public const string TapToAsk = "TapToAsk";
        public const string Listening = "Listening";
        public const string Thinking = "Thinking";
        public const string Speaking = "Speaking";
        public const string FollowUp = "FollowUp";
        public const string Stop = "Stop";
        public const string AskAgain = "AskAgain";
        public const string TypeHint = "TypeHint";
        public const string Send = "Send";
        public const string Close = "Close";
        public const string NewChat = "NewChat";
        public const string Sources = "Sources";
        public const string NotFound = "NotFound";
        public const string You = "You";
        public const string MicPermission = "MicPermission";
        public const string GrantMic = "GrantMic";
        public const string UnlockToAsk = "UnlockToAsk";
        public const string ErrBudget = "ErrBudget";
        public const string TopUp = "TopUp";
        public const string ErrSubscription = "ErrSubscription";
        public const string ErrBusy = "ErrBusy";
        public const string ErrServer = "ErrServer";
        public const string ErrOffline = "ErrOffline";
        public const string ErrTimeout = "ErrTimeout";
        public const string ErrLangUnsupported = "ErrLangUnsupported";
        public const string ErrNoSpeech = "ErrNoSpeech";
        public const string ErrStt = "ErrStt";
        public const string ErrClient = "ErrClient";
        public const string ErrSignedOut = "ErrSignedOut";
        public const string WidgetAsk = "WidgetAsk";

        /// <summary>
        /// The model page keys share the Models prefix. ModelsDownloading and ModelsUsed name
        /// positional texts, so callers that format them through these constants must supply the
        /// value by position.
        /// </summary>
        public const string ModelsTitle = "ModelsTitle";
        public const string ModelsSubtitle = "ModelsSubtitle";
        public const string ModelsWifiOnly = "ModelsWifiOnly";
        public const string ModelsDownload = "ModelsDownload";
        public const string ModelsDelete = "ModelsDelete";
        public const string ModelsCancel = "ModelsCancel";
        public const string ModelsInstalled = "ModelsInstalled";
        public const string ModelsQueuedWifi = "ModelsQueuedWifi";
        public const string ModelsQueued = "ModelsQueued";
        public const string ModelsDownloading = "ModelsDownloading";
        public const string ModelsFailed = "ModelsFailed";
        public const string ModelsNoSpace = "ModelsNoSpace";
        public const string ModelsUnsupported = "ModelsUnsupported";
        public const string ModelsSlow = "ModelsSlow";
        public const string ModelsOnPhone = "ModelsOnPhone";
        public const string ModelsViaCloud = "ModelsViaCloud";
        public const string ModelsUsed = "ModelsUsed";
        public const string ModelsVoices = "ModelsVoices";
        public const string ModelsVoiceReady = "ModelsVoiceReady";
        public const string ModelsVoiceDownload = "ModelsVoiceDownload";
        public const string ModelsVoiceHint = "ModelsVoiceHint";
        public const string ModelsVoiceCloud = "ModelsVoiceCloud";
        public const string ModelsLicenses = "ModelsLicenses";
        /// <summary>
        /// This is the last key. It matches the last entries of AllKeys and of the properties, with
        /// 58 keys in each.
        /// </summary>
        public const string ModelsEmpty = "ModelsEmpty";
    }
}
