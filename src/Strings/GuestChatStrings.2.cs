/*
 * Exposes the 'guest-chat' strings as static properties, each of which looks up its own key in one
 * shared GarvoraStringTable. The table is built from this assembly, the name
 * "BrareTec.Strings.GuestChatStrings" and "guest-chat". A module initializer passes the table to
 * GarvoraStrings.Register, so no caller has to register it. Each key is spelled three times: as
 * the literal in its property, in the AllKeys array and as a constant in the nested Keys class, in
 * the same order in all three. Adding, renaming or removing a key means changing all three, since
 * nothing here checks that they agree.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

#pragma warning disable CS8669
#nullable disable

namespace BrareTec.Strings
{
    /// <summary>
    /// Garvora string table for the 'guest-chat' bundle.
    /// </summary>
    public static class GuestChatStrings
    {
        /// <summary>
        /// The property passes the same text as its own name to Table.Get and calls it on every
        /// read. Nothing is cached here, so each access returns whatever the table yields at that
        /// moment. The getter reads the static Table field, which forces the class's static field
        /// initializers to run first, so Table always exists by the time Get is called.
        /// </summary>
        public static string Title => Table.Get("Title");

        public static string EntryLabel => Table.Get("EntryLabel");

        /// <summary>
        /// The View* keys form one unbroken run here, in AllKeys and in Keys; a new key in this run
        /// belongs at the same position in all three lists so that AllKeys keeps matching
        /// declaration order.
        /// </summary>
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
        /// Lookups go by string, so each Channel* literal must match the AllKeys entry and the Keys
        /// constant letter for letter; a mismatch still compiles and is only seen when the table is
        /// asked for a key it was not meant to get.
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

        /// <summary>
        /// AssignedToMe, AssignedTo and Unassigned are separate keys with separate table entries,
        /// and Unassigned is looked up independently of the ViewUnassigned key above.
        /// </summary>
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

        /// <summary>
        /// Like every property, the Activity* ones go through the single Table instance and the
        /// class keeps no per-key state, so the order in which properties are read has no effect on
        /// what they return.
        /// </summary>
        public static string ActivitySlaFirstResponse => Table.Get("ActivitySlaFirstResponse");

        public static string ActivitySlaResolution => Table.Get("ActivitySlaResolution");

        public static string ActivityMention => Table.Get("ActivityMention");

        public static string StatusOnline => Table.Get("StatusOnline");

        public static string StatusOffline => Table.Get("StatusOffline");

        public static string StatusOnlineHint => Table.Get("StatusOnlineHint");

        public static string StatusOfflineHint => Table.Get("StatusOfflineHint");

        public static string OfflineBanner => Table.Get("OfflineBanner");

        public static string Refresh => Table.Get("Refresh");

        public static string Back => Table.Get("Back");

        public static string MoreActions => Table.Get("MoreActions");

        public static string Today => Table.Get("Today");

        public static string Yesterday => Table.Get("Yesterday");

        public static string NotifyWaiting => Table.Get("NotifyWaiting");

        public static string NotifyAssigned => Table.Get("NotifyAssigned");

        public static string NotifyMention => Table.Get("NotifyMention");

        /// <summary>
        /// Last property in the list; a key added after it must also be appended after
        /// "NotifyFollowed" in AllKeys and after the NotifyFollowed constant in Keys to keep the
        /// three lists in the same order.
        /// </summary>
        public static string NotifyFollowed => Table.Get("NotifyFollowed");

        /// <summary>
        /// ModuleInitializer makes the runtime call this method once, before any other static field
        /// access or method call in this assembly's module, with no explicit call anywhere. The
        /// attribute requires the method to stay static, parameterless, void-returning, non-generic
        /// and at least internal, so making it private or adding a parameter is a compile error.
        /// Reading Table here first runs the class's static field initializers, in textual order,
        /// so Table is constructed before Register receives it and before AllKeys is built.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterTable() => GarvoraStrings.Register(Table);

        /// <summary>The shared string table for this bundle.</summary>
        public static readonly GarvoraStringTable Table = new(
            typeof(GuestChatStrings).Assembly,
            "BrareTec.Strings.GuestChatStrings",
            "guest-chat");

        /// <summary>All known keys in this bundle, in declaration order.</summary>
        public static readonly string[] AllKeys = new[]
        {
            "Title", "EntryLabel", "ViewMine", "ViewUnassigned", "ViewOpen", "ViewBot", "ViewPending", "ViewSnoozed", "ViewResolved", "EmptyThreads", "ChatDisabled", "LoadError", "Loading", "NoLocations", "VisitorAnon", "ChannelWidget", "ChannelWhatsapp", "ChannelTelegram", "ChannelEmail", "ChannelFacebook", "ChannelInstagram", "ChannelApi", "ChannelVk", "ChannelMax", "AssignedToMe", "AssignedTo", "Unassigned", "TakeItBtn", "UnassignBtn", "AssignToBtn", "AssignNoCandidates", "ResolveBtn", "ReopenBtn", "PendingBtn", "PendingBackBtn", "SnoozeBtn", "Snooze1h", "Snooze4h", "SnoozeTomorrow", "SnoozeMonday", "SnoozeClear", "SnoozedUntil", "ComposerModeReply", "ComposerModeNote", "MessagePlaceholder", "NotePlaceholder", "Send", "Sending", "NoteBadge", "DraftBadge", "BotBadge", "AttachBtn", "AttachUnsupportedType", "AttachTooLarge", "AttachUploading", "AttachFileGeneric", "CannedTitle", "CannedHint", "ThreadActionError", "SendError", "NotFound", "DeliveryFailed", "ActivitySlaFirstResponse", "ActivitySlaResolution", "ActivityMention", "StatusOnline", "StatusOffline", "StatusOnlineHint", "StatusOfflineHint", "OfflineBanner", "Refresh", "Back", "MoreActions", "Today", "Yesterday", "NotifyWaiting", "NotifyAssigned", "NotifyMention", "NotifyFollowed"
        };

        /// <summary>
        /// Keys holds the same strings as compile-time constants, so callers can name a key where a
        /// constant is required, such as attribute arguments or switch cases, or pass it to
        /// Table.Get themselves. Const values are copied into the calling assembly when that
        /// assembly compiles, so a changed value here only reaches another assembly after that
        /// assembly is rebuilt.
        /// </summary>
        public static class Keys
        {
            /// <summary>
            /// Each constant's value equals its name and the literal in the matching property
            /// above, so Table.Get(Keys.Title) and GuestChatStrings.Title look up the same entry.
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
            public const string Snooze1h = "Snooze1h";
            public const string Snooze4h = "Snooze4h";
            public const string SnoozeTomorrow = "SnoozeTomorrow";
            public const string SnoozeMonday = "SnoozeMonday";
            public const string SnoozeClear = "SnoozeClear";
            public const string SnoozedUntil = "SnoozedUntil";
            public const string ComposerModeReply = "ComposerModeReply";
            public const string ComposerModeNote = "ComposerModeNote";
            public const string MessagePlaceholder = "MessagePlaceholder";
            public const string NotePlaceholder = "NotePlaceholder";
            /// <summary>
            /// Keys.Send is the key text "Send", not the displayed text; GuestChatStrings.Send or
            /// Table.Get(Keys.Send) gives the value the table holds for it.
            /// </summary>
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
            /// <summary>
            /// Last constant, closing the same sequence that ends AllKeys and the property list; a
            /// key appended to the bundle goes after it here as well.
            /// </summary>
            public const string NotifyFollowed = "NotifyFollowed";
        }
    }
}
