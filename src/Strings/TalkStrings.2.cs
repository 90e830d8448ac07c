/*
 * Gives typed access to one localized string table. Each property asks the static Table for the
 * text under a key spelled like its own name, and two methods format a key with one positional
 * argument. Keys repeats every key as a constant, and AllKeys lists them as an array. A module
 * initializer registers Table with GarvoraStrings when the module loads, ahead of other code in
 * it. Nothing links the three key lists, so adding, renaming or removing a string means editing
 * the getter, the Keys constant and the AllKeys entry together.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

public static class TalkStrings
{
    /// <summary>
    /// The resource name is assembled from nameof parts and comes out as
    /// "Garvora.BrareTec.Strings.TalkStrings". Since nameof yields only the last identifier,
    /// renaming the class changes this string and so the name the table is built with. The third
    /// value, "talk", is passed to the table as is.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(typeof(TalkStrings).Assembly,
        $"{nameof(Garvora)}.{nameof(BrareTec)}.{nameof(Strings)}.{nameof(TalkStrings)}", "talk");

    /// <summary>
    /// Each getter makes a fresh Table.Get call with a literal key. No text is held in this class,
    /// so every read returns what the table yields at that moment, and the literal, not the
    /// property name, decides the lookup.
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
    public static string Close => Table.Get("Close");
    public static string NewChat => Table.Get("NewChat");
    public static string Sources => Table.Get("Sources");
    public static string NotFound => Table.Get("NotFound");
    public static string You => Table.Get("You");
    public static string MicPermission => Table.Get("MicPermission");
    public static string GrantMic => Table.Get("GrantMic");
    public static string UnlockToAsk => Table.Get("UnlockToAsk");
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
    /// One of two members here that take an argument. It calls FormatPositional instead of Get, so
    /// ModelsDownloading(42) hands the table "ModelsDownloading" and 42 and returns the formatted
    /// result. The parameter is typed object, so numbers or strings pass without conversion, and
    /// how they are rendered is left to the table.
    /// </summary>
    public static string ModelsDownloading(object arg1) => Table.FormatPositional("ModelsDownloading", arg1);
    public static string ModelsFailed => Table.Get("ModelsFailed");
    public static string ModelsNoSpace => Table.Get("ModelsNoSpace");
    public static string ModelsUnsupported => Table.Get("ModelsUnsupported");
    public static string ModelsSlow => Table.Get("ModelsSlow");
    public static string ModelsOnPhone => Table.Get("ModelsOnPhone");
    public static string ModelsViaCloud => Table.Get("ModelsViaCloud");
    /// <summary>
    /// Same pattern as ModelsDownloading: the key "ModelsUsed" plus one positional value.
    /// </summary>
    public static string ModelsUsed(object arg1) => Table.FormatPositional("ModelsUsed", arg1);
    public static string ModelsVoices => Table.Get("ModelsVoices");
    public static string ModelsVoiceReady => Table.Get("ModelsVoiceReady");
    public static string ModelsVoiceDownload => Table.Get("ModelsVoiceDownload");
    public static string ModelsVoiceHint => Table.Get("ModelsVoiceHint");
    public static string ModelsVoiceCloud => Table.Get("ModelsVoiceCloud");
    public static string ModelsLicenses => Table.Get("ModelsLicenses");
    /// <summary>
    /// This is the last getter. The getters run in the same order as the Keys constants and
    /// AllKeys, so the three lists can be compared line by line.
    /// </summary>
    public static string ModelsEmpty => Table.Get("ModelsEmpty");


    /// <summary>
    /// Exposes the raw key strings for code that needs a key rather than its text, for example to
    /// call Table.Get or FormatPositional directly. Because they are const, their values are copied
    /// into each calling assembly at compile time, so changing one requires rebuilding those
    /// callers.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// The value of each constant equals its name, which is also the literal in the matching
        /// getter above.
        /// </summary>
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
        public const string ModelsTitle = "ModelsTitle";
        public const string ModelsSubtitle = "ModelsSubtitle";
        public const string ModelsWifiOnly = "ModelsWifiOnly";
        public const string ModelsDownload = "ModelsDownload";
        public const string ModelsDelete = "ModelsDelete";
        public const string ModelsCancel = "ModelsCancel";
        public const string ModelsInstalled = "ModelsInstalled";
        public const string ModelsQueuedWifi = "ModelsQueuedWifi";
        public const string ModelsQueued = "ModelsQueued";
        /// <summary>
        /// This is the key that ModelsDownloading reads through FormatPositional rather than Get.
        /// </summary>
        public const string ModelsDownloading = "ModelsDownloading";
        public const string ModelsFailed = "ModelsFailed";
        public const string ModelsNoSpace = "ModelsNoSpace";
        public const string ModelsUnsupported = "ModelsUnsupported";
        public const string ModelsSlow = "ModelsSlow";
        public const string ModelsOnPhone = "ModelsOnPhone";
        public const string ModelsViaCloud = "ModelsViaCloud";
        /// <summary>
        /// This is the key that ModelsUsed reads through FormatPositional, the other formatted
        /// entry in this table.
        /// </summary>
        public const string ModelsUsed = "ModelsUsed";
        public const string ModelsVoices = "ModelsVoices";
        public const string ModelsVoiceReady = "ModelsVoiceReady";
        public const string ModelsVoiceDownload = "ModelsVoiceDownload";
        public const string ModelsVoiceHint = "ModelsVoiceHint";
        public const string ModelsVoiceCloud = "ModelsVoiceCloud";
        public const string ModelsLicenses = "ModelsLicenses";
        public const string ModelsEmpty = "ModelsEmpty";
    }

    /// <summary>
    /// A separate literal holding all 58 keys, in the same order as the getters and Keys. It is not
    /// derived from Keys, so a key left out here is simply absent from anything that enumerates
    /// this array.
    /// </summary>
    public static readonly string[] AllKeys =
    [
        "Title", "Subtitle", "ScopeLabel", "AllKnowledge", "TapToAsk", "Listening", "Thinking", "Speaking", "FollowUp", "Stop", "AskAgain", "TypeHint", "Send", "Close", "NewChat", "Sources", "NotFound", "You", "MicPermission", "GrantMic", "UnlockToAsk", "ErrBudget", "TopUp", "ErrSubscription", "ErrBusy", "ErrServer", "ErrOffline", "ErrTimeout", "ErrLangUnsupported", "ErrNoSpeech", "ErrStt", "ErrClient", "ErrSignedOut", "WidgetAsk", "ModelsTitle", "ModelsSubtitle", "ModelsWifiOnly", "ModelsDownload", "ModelsDelete", "ModelsCancel", "ModelsInstalled", "ModelsQueuedWifi", "ModelsQueued", "ModelsDownloading", "ModelsFailed", "ModelsNoSpace", "ModelsUnsupported", "ModelsSlow", "ModelsOnPhone", "ModelsViaCloud", "ModelsUsed", "ModelsVoices", "ModelsVoiceReady", "ModelsVoiceDownload", "ModelsVoiceHint", "ModelsVoiceCloud", "ModelsLicenses", "ModelsEmpty",
    ];

    /// <summary>
    /// The module initializer runs once when this module is loaded. Referencing Table here triggers
    /// the static field initializer of TalkStrings, so the table is constructed before Register
    /// receives it. VerticalStrings registers its own table the same way, and nothing in this code
    /// sets which of the two initializers runs first.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
