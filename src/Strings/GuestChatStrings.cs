/*
 * Supplies the texts of the guest chat and ticket inbox from one string table, loaded from this
 * assembly by resource name and filed under its own short id. A module initializer registers the
 * table with the shared registry when the assembly loads. Nearly every text is a property that
 * calls Get on each read. Only TicketGuestSees and TicketReopenUntil are methods, each filling one
 * named value through Format. AllKeys and the Keys constants repeat the key strings so each
 * language table can be checked for completeness.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>Диалоги с гостями.</summary>
public static class GuestChatStrings
{
    /// <summary>Таблица этого объекта — без пробелов в пути.</summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(GuestChatStrings).Assembly,
        "BrareTec.Strings.GuestChatStrings",
        "guest-chat");

    /// <summary>
    /// This runs once, before any other code in the module, so the table is listed in the registry
    /// even if this class has not been touched yet. Reading Table first runs the static
    /// initializers, so Register receives the built table rather than null.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// This lists every key in the same order as Keys below. A completeness check that walks this
    /// array only sees what is listed, so a key added to the getters but not here goes unchecked.
    /// The array is built once, when the type initializes.
    /// </summary>
    public static readonly string[] AllKeys = new[] { "Title", "EntryLabel", "ViewMine", "ViewUnassigned", "ViewOpen", "ViewBot", "ViewPending", "ViewSnoozed", "ViewResolved", "EmptyThreads", "ChatDisabled", "LoadError", "Loading", "NoLocations", "VisitorAnon", "ChannelWidget", "ChannelWhatsapp", "ChannelTelegram", "ChannelEmail", "ChannelFacebook", "ChannelInstagram", "ChannelApi", "ChannelVk", "ChannelMax", "AssignedToMe", "AssignedTo", "Unassigned", "TakeItBtn", "UnassignBtn", "AssignToBtn", "AssignNoCandidates", "ResolveBtn", "ReopenBtn", "PendingBtn", "PendingBackBtn", "SnoozeBtn", "Snooze1h", "Snooze4h", "SnoozeTomorrow", "SnoozeMonday", "SnoozeClear", "SnoozedUntil", "ComposerModeReply", "ComposerModeNote", "MessagePlaceholder", "NotePlaceholder", "Send", "Sending", "NoteBadge", "DraftBadge", "BotBadge", "AttachBtn", "AttachUnsupportedType", "AttachTooLarge", "AttachUploading", "AttachFileGeneric", "CannedTitle", "CannedHint", "ThreadActionError", "SendError", "NotFound", "DeliveryFailed", "ActivitySlaFirstResponse", "ActivitySlaResolution", "ActivityMention", "StatusOnline", "StatusOffline", "StatusOnlineHint", "StatusOfflineHint", "OfflineBanner", "Refresh", "Back", "MoreActions", "Today", "Yesterday", "NotifyWaiting", "NotifyAssigned", "NotifyMention", "NotifyFollowed", "ViewTickets", "EmptyTickets", "TicketBlockTitle", "TicketGuestSees", "TicketStateReceived", "TicketStateInProgress", "TicketStateWaiting", "TicketStateResolved", "TicketStateClosed", "TicketCategoryLabel", "TicketCategoryOther", "TicketRefLabel", "TicketRefOrder", "TicketRefReservation", "TicketRefAppointment", "TicketRefRoom", "TicketRefProduct", "TicketRefOther", "TicketEmailVerified", "TicketReopenUntil", "TicketSourceOperator", "TicketSourceWidget", "TicketSourceStorefront", "TicketSourceEmailLink", "TicketStatusLabel", "NotifyTicketNew", "NotifyTicketReply" };

    /// <summary>Ключи — для проверки полноты таблиц языков.</summary>
    public static class Keys
    {
        /// <summary>
        /// These are compile-time constants, so assemblies that reference them copy the value at
        /// build time. The getters use their own literals, so a key renamed here must also be
        /// renamed in AllKeys and in its getter, or lookups keep the old name.
        /// </summary>
        public const string Title = "Title";
        public const string EntryLabel = "EntryLabel";
        public const string ViewMine = "ViewMine";
        public const string ViewUnassigned = "ViewUnassigned";
        public const string ViewOpen = "ViewOpen";
        public const string ViewBot = "ViewBot";
        public const string ViewPending = "ViewPending";
        public const string ViewSnoozed = "ViewSnoozed";
        public const string ViewResolved = "ViewResolved";
        public const string EmptyThreads = "EmptyThreads";
        public const string ChatDisabled = "ChatDisabled";
        public const string LoadError = "LoadError";
        public const string Loading = "Loading";
        public const string NoLocations = "NoLocations";
        public const string VisitorAnon = "VisitorAnon";
        /// <summary>
        /// There is one key per channel kind, and each is a separate entry that every language
        /// table needs. Adding a channel means adding its key here, in AllKeys and as a getter.
        /// </summary>
        public const string ChannelWidget = "ChannelWidget";
        public const string ChannelWhatsapp = "ChannelWhatsapp";
        public const string ChannelTelegram = "ChannelTelegram";
        public const string ChannelEmail = "ChannelEmail";
        public const string ChannelFacebook = "ChannelFacebook";
        public const string ChannelInstagram = "ChannelInstagram";
        public const string ChannelApi = "ChannelApi";
        public const string ChannelVk = "ChannelVk";
        public const string ChannelMax = "ChannelMax";
        public const string AssignedToMe = "AssignedToMe";
        /// <summary>
        /// AssignedTo is read with plain Get and takes no value, so a name shown with it is placed
        /// by the caller, not filled in here.
        /// </summary>
        public const string AssignedTo = "AssignedTo";
        public const string Unassigned = "Unassigned";
        public const string TakeItBtn = "TakeItBtn";
        public const string UnassignBtn = "UnassignBtn";
        public const string AssignToBtn = "AssignToBtn";
        public const string AssignNoCandidates = "AssignNoCandidates";
        public const string ResolveBtn = "ResolveBtn";
        public const string ReopenBtn = "ReopenBtn";
        public const string PendingBtn = "PendingBtn";
        public const string PendingBackBtn = "PendingBackBtn";
        public const string SnoozeBtn = "SnoozeBtn";
        /// <summary>
        /// These are fixed labels with no time passed in. Nothing here computes a snooze moment;
        /// the code only returns the text for each option.
        /// </summary>
        public const string Snooze1h = "Snooze1h";
        public const string Snooze4h = "Snooze4h";
        public const string SnoozeTomorrow = "SnoozeTomorrow";
        public const string SnoozeMonday = "SnoozeMonday";
        public const string SnoozeClear = "SnoozeClear";
        /// <summary>
        /// SnoozedUntil is read with plain Get, unlike TicketReopenUntil, so any time shown beside
        /// it has to be added by the caller.
        /// </summary>
        public const string SnoozedUntil = "SnoozedUntil";
        public const string ComposerModeReply = "ComposerModeReply";
        public const string ComposerModeNote = "ComposerModeNote";
        public const string MessagePlaceholder = "MessagePlaceholder";
        public const string NotePlaceholder = "NotePlaceholder";
        public const string Send = "Send";
        public const string Sending = "Sending";
        public const string NoteBadge = "NoteBadge";
        public const string DraftBadge = "DraftBadge";
        public const string BotBadge = "BotBadge";
        public const string AttachBtn = "AttachBtn";
        public const string AttachUnsupportedType = "AttachUnsupportedType";
        public const string AttachTooLarge = "AttachTooLarge";
        public const string AttachUploading = "AttachUploading";
        public const string AttachFileGeneric = "AttachFileGeneric";
        public const string CannedTitle = "CannedTitle";
        public const string CannedHint = "CannedHint";
        public const string ThreadActionError = "ThreadActionError";
        public const string SendError = "SendError";
        public const string NotFound = "NotFound";
        public const string DeliveryFailed = "DeliveryFailed";
        /// <summary>
        /// The Activity texts take no values, so an SLA limit or the name in a mention is not
        /// filled in through them.
        /// </summary>
        public const string ActivitySlaFirstResponse = "ActivitySlaFirstResponse";
        public const string ActivitySlaResolution = "ActivitySlaResolution";
        public const string ActivityMention = "ActivityMention";
        public const string StatusOnline = "StatusOnline";
        public const string StatusOffline = "StatusOffline";
        public const string StatusOnlineHint = "StatusOnlineHint";
        public const string StatusOfflineHint = "StatusOfflineHint";
        public const string OfflineBanner = "OfflineBanner";
        public const string Refresh = "Refresh";
        public const string Back = "Back";
        public const string MoreActions = "MoreActions";
        public const string Today = "Today";
        public const string Yesterday = "Yesterday";
        public const string NotifyWaiting = "NotifyWaiting";
        public const string NotifyAssigned = "NotifyAssigned";
        public const string NotifyMention = "NotifyMention";
        public const string NotifyFollowed = "NotifyFollowed";
        public const string ViewTickets = "ViewTickets";
        public const string EmptyTickets = "EmptyTickets";
        public const string TicketBlockTitle = "TicketBlockTitle";
        /// <summary>
        /// This is one of the two keys read through Format. Its stored texts are paired with a
        /// value named "state", so each language's text needs that placeholder.
        /// </summary>
        public const string TicketGuestSees = "TicketGuestSees";
        public const string TicketStateReceived = "TicketStateReceived";
        public const string TicketStateInProgress = "TicketStateInProgress";
        public const string TicketStateWaiting = "TicketStateWaiting";
        public const string TicketStateResolved = "TicketStateResolved";
        public const string TicketStateClosed = "TicketStateClosed";
        public const string TicketCategoryLabel = "TicketCategoryLabel";
        public const string TicketCategoryOther = "TicketCategoryOther";
        public const string TicketRefLabel = "TicketRefLabel";
        public const string TicketRefOrder = "TicketRefOrder";
        public const string TicketRefReservation = "TicketRefReservation";
        public const string TicketRefAppointment = "TicketRefAppointment";
        public const string TicketRefRoom = "TicketRefRoom";
        public const string TicketRefProduct = "TicketRefProduct";
        public const string TicketRefOther = "TicketRefOther";
        public const string TicketEmailVerified = "TicketEmailVerified";
        /// <summary>
        /// This is the other key read through Format, paired with a value named "date".
        /// </summary>
        public const string TicketReopenUntil = "TicketReopenUntil";
        public const string TicketSourceOperator = "TicketSourceOperator";
        public const string TicketSourceWidget = "TicketSourceWidget";
        public const string TicketSourceStorefront = "TicketSourceStorefront";
        public const string TicketSourceEmailLink = "TicketSourceEmailLink";
        public const string TicketStatusLabel = "TicketStatusLabel";
        public const string NotifyTicketNew = "NotifyTicketNew";
        public const string NotifyTicketReply = "NotifyTicketReply";
    }

    #region Строки
    /// <summary>
    /// Every property calls Get on each access, and nothing is cached here. A stored result keeps
    /// its text, while a fresh read returns what the table holds at that moment.
    /// </summary>
    public static string Title => Table.Get("Title");

    public static string EntryLabel => Table.Get("EntryLabel");

    public static string ViewMine => Table.Get("ViewMine");

    public static string ViewUnassigned => Table.Get("ViewUnassigned");

    public static string ViewOpen => Table.Get("ViewOpen");

    public static string ViewBot => Table.Get("ViewBot");

    public static string ViewPending => Table.Get("ViewPending");

    public static string ViewSnoozed => Table.Get("ViewSnoozed");

    public static string ViewResolved => Table.Get("ViewResolved");

    public static string EmptyThreads => Table.Get("EmptyThreads");

    public static string ChatDisabled => Table.Get("ChatDisabled");

    public static string LoadError => Table.Get("LoadError");

    public static string Loading => Table.Get("Loading");

    public static string NoLocations => Table.Get("NoLocations");

    public static string VisitorAnon => Table.Get("VisitorAnon");

    /// <summary>
    /// Each channel getter returns a fixed label for its key. Choosing which channel label to show
    /// is left to the caller.
    /// </summary>
    public static string ChannelWidget => Table.Get("ChannelWidget");

    public static string ChannelWhatsapp => Table.Get("ChannelWhatsapp");

    public static string ChannelTelegram => Table.Get("ChannelTelegram");

    public static string ChannelEmail => Table.Get("ChannelEmail");

    public static string ChannelFacebook => Table.Get("ChannelFacebook");

    public static string ChannelInstagram => Table.Get("ChannelInstagram");

    public static string ChannelApi => Table.Get("ChannelApi");

    public static string ChannelVk => Table.Get("ChannelVk");

    public static string ChannelMax => Table.Get("ChannelMax");

    public static string AssignedToMe => Table.Get("AssignedToMe");

    public static string AssignedTo => Table.Get("AssignedTo");

    public static string Unassigned => Table.Get("Unassigned");

    public static string TakeItBtn => Table.Get("TakeItBtn");

    public static string UnassignBtn => Table.Get("UnassignBtn");

    public static string AssignToBtn => Table.Get("AssignToBtn");

    public static string AssignNoCandidates => Table.Get("AssignNoCandidates");

    public static string ResolveBtn => Table.Get("ResolveBtn");

    public static string ReopenBtn => Table.Get("ReopenBtn");

    public static string PendingBtn => Table.Get("PendingBtn");

    public static string PendingBackBtn => Table.Get("PendingBackBtn");

    public static string SnoozeBtn => Table.Get("SnoozeBtn");

    /// <summary>
    /// Snooze1h and Snooze4h are separate keys with no number passed in, so the hours exist only in
    /// each language's stored text.
    /// </summary>
    public static string Snooze1h => Table.Get("Snooze1h");

    public static string Snooze4h => Table.Get("Snooze4h");

    public static string SnoozeTomorrow => Table.Get("SnoozeTomorrow");

    public static string SnoozeMonday => Table.Get("SnoozeMonday");

    public static string SnoozeClear => Table.Get("SnoozeClear");

    public static string SnoozedUntil => Table.Get("SnoozedUntil");

    public static string ComposerModeReply => Table.Get("ComposerModeReply");

    public static string ComposerModeNote => Table.Get("ComposerModeNote");

    public static string MessagePlaceholder => Table.Get("MessagePlaceholder");

    public static string NotePlaceholder => Table.Get("NotePlaceholder");

    public static string Send => Table.Get("Send");

    public static string Sending => Table.Get("Sending");

    public static string NoteBadge => Table.Get("NoteBadge");

    public static string DraftBadge => Table.Get("DraftBadge");

    public static string BotBadge => Table.Get("BotBadge");

    public static string AttachBtn => Table.Get("AttachBtn");

    /// <summary>
    /// AttachUnsupportedType and AttachTooLarge are fixed messages. No file type or size limit is
    /// filled in, so any limit the upload code applies does not appear through these texts.
    /// </summary>
    public static string AttachUnsupportedType => Table.Get("AttachUnsupportedType");

    public static string AttachTooLarge => Table.Get("AttachTooLarge");

    public static string AttachUploading => Table.Get("AttachUploading");

    public static string AttachFileGeneric => Table.Get("AttachFileGeneric");

    public static string CannedTitle => Table.Get("CannedTitle");

    public static string CannedHint => Table.Get("CannedHint");

    public static string ThreadActionError => Table.Get("ThreadActionError");

    public static string SendError => Table.Get("SendError");

    public static string NotFound => Table.Get("NotFound");

    public static string DeliveryFailed => Table.Get("DeliveryFailed");

    public static string ActivitySlaFirstResponse => Table.Get("ActivitySlaFirstResponse");

    public static string ActivitySlaResolution => Table.Get("ActivitySlaResolution");

    public static string ActivityMention => Table.Get("ActivityMention");

    public static string StatusOnline => Table.Get("StatusOnline");

    public static string StatusOffline => Table.Get("StatusOffline");

    public static string StatusOnlineHint => Table.Get("StatusOnlineHint");

    public static string StatusOfflineHint => Table.Get("StatusOfflineHint");

    public static string OfflineBanner => Table.Get("OfflineBanner");

    /// <summary>
    /// Refresh and Back also exist in the bookings table under the same key names. Because every
    /// getter here reads this class's own Table, the two tables can hold different texts for them.
    /// </summary>
    public static string Refresh => Table.Get("Refresh");

    public static string Back => Table.Get("Back");

    public static string MoreActions => Table.Get("MoreActions");

    /// <summary>
    /// Today and Yesterday are fixed words with no date passed in. Deciding which one applies to a
    /// moment is up to the caller.
    /// </summary>
    public static string Today => Table.Get("Today");

    public static string Yesterday => Table.Get("Yesterday");

    /// <summary>
    /// The Notify texts take no values, so nothing is filled into them here.
    /// </summary>
    public static string NotifyWaiting => Table.Get("NotifyWaiting");

    public static string NotifyAssigned => Table.Get("NotifyAssigned");

    public static string NotifyMention => Table.Get("NotifyMention");

    public static string NotifyFollowed => Table.Get("NotifyFollowed");

    public static string ViewTickets => Table.Get("ViewTickets");

    public static string EmptyTickets => Table.Get("EmptyTickets");

    public static string TicketBlockTitle => Table.Get("TicketBlockTitle");

    /// <summary>
    /// This fills one value named "state" into the TicketGuestSees text. For example,
    /// TicketGuestSees(TicketStateWaiting) sends ("state", that label's text) to Format. Any object
    /// is accepted, and its text form is decided by Format.
    /// </summary>
    public static string TicketGuestSees(object state) => Table.Format("TicketGuestSees", ("state", state));

    public static string TicketStateReceived => Table.Get("TicketStateReceived");

    public static string TicketStateInProgress => Table.Get("TicketStateInProgress");

    public static string TicketStateWaiting => Table.Get("TicketStateWaiting");

    public static string TicketStateResolved => Table.Get("TicketStateResolved");

    public static string TicketStateClosed => Table.Get("TicketStateClosed");

    public static string TicketCategoryLabel => Table.Get("TicketCategoryLabel");

    public static string TicketCategoryOther => Table.Get("TicketCategoryOther");

    public static string TicketRefLabel => Table.Get("TicketRefLabel");

    public static string TicketRefOrder => Table.Get("TicketRefOrder");

    public static string TicketRefReservation => Table.Get("TicketRefReservation");

    public static string TicketRefAppointment => Table.Get("TicketRefAppointment");

    public static string TicketRefRoom => Table.Get("TicketRefRoom");

    public static string TicketRefProduct => Table.Get("TicketRefProduct");

    public static string TicketRefOther => Table.Get("TicketRefOther");

    public static string TicketEmailVerified => Table.Get("TicketEmailVerified");

    /// <summary>
    /// This fills one value named "date". The parameter is object, so a DateTime is boxed and its
    /// pattern and culture are left to Format. A caller that passes an already formatted string
    /// fixes the pattern itself.
    /// </summary>
    public static string TicketReopenUntil(object date) => Table.Format("TicketReopenUntil", ("date", date));

    /// <summary>
    /// These four keys label where a ticket came from. Each returns fixed text, and picking the one
    /// to show is done by the caller.
    /// </summary>
    public static string TicketSourceOperator => Table.Get("TicketSourceOperator");

    public static string TicketSourceWidget => Table.Get("TicketSourceWidget");

    public static string TicketSourceStorefront => Table.Get("TicketSourceStorefront");

    public static string TicketSourceEmailLink => Table.Get("TicketSourceEmailLink");

    public static string TicketStatusLabel => Table.Get("TicketStatusLabel");

    /// <summary>
    /// NotifyTicketNew and NotifyTicketReply are plain texts, last in AllKeys and Keys as well.
    /// Like the other Notify keys, they take no value.
    /// </summary>
    public static string NotifyTicketNew => Table.Get("NotifyTicketNew");

    public static string NotifyTicketReply => Table.Get("NotifyTicketReply");
    #endregion
}
