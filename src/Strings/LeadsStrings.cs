/*
 * Exposes every inbox text as a static property or method that looks its value up in one shared
 * string table each time it is read, so the class keeps no translated text of its own. Fixed
 * labels go through Table.Get with a constant from Keys. Texts that embed a value go through
 * Table.Format, which receives the value under a fixed name. A module initializer registers that
 * table with the shared translation service when the module loads. Keys, the members here and
 * AllKeys name the same set of entries and must be changed together.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>
/// Localizable UI strings for the callback inbox.
/// </summary>
public static class LeadsStrings
{
    /// <summary>
    /// Each property calls Table.Get on every read and stores nothing, so a caller always gets
    /// whatever the table returns at that moment. A binding or field that copies the string keeps
    /// the old text.
    /// </summary>
    public static string Title => Table.Get(Keys.Title);

    public static string Entry => Table.Get(Keys.Entry);

    public static string Close => Table.Get(Keys.Close);

    public static string Refresh => Table.Get(Keys.Refresh);

    public static string All => Table.Get(Keys.All);

    public static string Callbacks => Table.Get(Keys.Callbacks);

    public static string Forms => Table.Get(Keys.Forms);

    public static string Popups => Table.Get(Keys.Popups);

    public static string Messages => Table.Get(Keys.Messages);

    public static string OnlyOpen => Table.Get(Keys.OnlyOpen);

    public static string Loading => Table.Get(Keys.Loading);

    public static string Empty => Table.Get(Keys.Empty);

    public static string EmptyOpen => Table.Get(Keys.EmptyOpen);

    public static string NoLocation => Table.Get(Keys.NoLocation);

    /// <summary>
    /// The channels value is typed object and passed to Table.Format unchanged, paired with the
    /// name "channels"; how it is turned into text is left to the table. Denied below builds its
    /// text the same way from its own key.
    /// </summary>
    public static string Unavailable(object channels)
    {
        return Table.Format(Keys.Unavailable, ("channels", channels));
    }

    public static string Denied(object channels)
    {
        return Table.Format(Keys.Denied, ("channels", channels));
    }

    public static string StateNew => Table.Get(Keys.StateNew);

    public static string StateInWork => Table.Get(Keys.StateInWork);

    /// <summary>
    /// This is the variant of StateInWork that carries a person, passed under "name". StateMine has
    /// no argument, so a caller choosing between them must supply the name only here.
    /// </summary>
    public static string StateInWorkBy(object name)
    {
        return Table.Format(Keys.StateInWorkBy, ("name", name));
    }

    public static string StateMine => Table.Get(Keys.StateMine);

    public static string StateDone => Table.Get(Keys.StateDone);

    public static string StateDismissed => Table.Get(Keys.StateDismissed);

    public static string Call => Table.Get(Keys.Call);

    public static string Email => Table.Get(Keys.Email);

    public static string Claim => Table.Get(Keys.Claim);

    public static string Release => Table.Get(Keys.Release);

    public static string MarkDone => Table.Get(Keys.MarkDone);

    public static string MarkDismissed => Table.Get(Keys.MarkDismissed);

    public static string OpenWeb => Table.Get(Keys.OpenWeb);

    public static string Back => Table.Get(Keys.Back);

    public static string WhenNow => Table.Get(Keys.WhenNow);

    /// <summary>
    /// WhenNowAt and WhenScheduled both pass their value under "time" and differ only in key. So
    /// which one is called decides the wording, while the argument is handled identically.
    /// </summary>
    public static string WhenNowAt(object time)
    {
        return Table.Format(Keys.WhenNowAt, ("time", time));
    }

    public static string WhenScheduled(object time)
    {
        return Table.Format(Keys.WhenScheduled, ("time", time));
    }

    public static string Page => Table.Get(Keys.Page);

    public static string Captured => Table.Get(Keys.Captured);

    public static string Unsubscribed => Table.Get(Keys.Unsubscribed);

    public static string NoName => Table.Get(Keys.NoName);

    public static string NotFound => Table.Get(Keys.NotFound);

    public static string SavedDone => Table.Get(Keys.SavedDone);

    public static string SavedDismissed => Table.Get(Keys.SavedDismissed);

    public static string SavedClaim => Table.Get(Keys.SavedClaim);

    public static string SavedRelease => Table.Get(Keys.SavedRelease);

    public static string WriteDenied => Table.Get(Keys.WriteDenied);

    public static string WriteDeniedMark => Table.Get(Keys.WriteDeniedMark);

    public static string WriteFailed => Table.Get(Keys.WriteFailed);

    public static string ClaimedTitle => Table.Get(Keys.ClaimedTitle);

    /// <summary>
    /// Like the other formatted texts, the argument goes to the table untouched under "name".
    /// ClaimedTitle, ClaimAnyway and Cancel are separate plain keys that a caller combines with it.
    /// </summary>
    public static string ClaimedText(object name)
    {
        return Table.Format(Keys.ClaimedText, ("name", name));
    }

    public static string ClaimAnyway => Table.Get(Keys.ClaimAnyway);

    public static string Cancel => Table.Get(Keys.Cancel);

    /// <summary>
    /// The runtime calls a ModuleInitializer method once, before other code in the module is used.
    /// So the table is registered before any of these properties can be read. Reading Table here
    /// first runs this class's static field initializers, so the instance exists by the time it is
    /// handed to GarvoraStrings.Register.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable()
    {
        GarvoraStrings.Register(Table);
    }

    /// <summary>
    /// Each constant's value equals its own name, and that value is the lookup key. Renaming a
    /// constant alone changes nothing at run time, but editing its string changes which table entry
    /// every property and AllKeys refer to.
    /// </summary>
    public static class Keys
    {
        public const string Title = "Title";
        public const string Entry = "Entry";
        public const string Close = "Close";
        public const string Refresh = "Refresh";
        public const string All = "All";
        public const string Callbacks = "Callbacks";
        public const string Forms = "Forms";
        public const string Popups = "Popups";
        public const string Messages = "Messages";
        public const string OnlyOpen = "OnlyOpen";
        public const string Loading = "Loading";
        public const string Empty = "Empty";
        public const string EmptyOpen = "EmptyOpen";
        public const string NoLocation = "NoLocation";
        public const string Unavailable = "Unavailable";
        public const string Denied = "Denied";
        public const string StateNew = "StateNew";
        public const string StateInWork = "StateInWork";
        public const string StateInWorkBy = "StateInWorkBy";
        public const string StateMine = "StateMine";
        public const string StateDone = "StateDone";
        public const string StateDismissed = "StateDismissed";
        public const string Call = "Call";
        public const string Email = "Email";
        public const string Claim = "Claim";
        public const string Release = "Release";
        public const string MarkDone = "MarkDone";
        public const string MarkDismissed = "MarkDismissed";
        public const string OpenWeb = "OpenWeb";
        public const string Back = "Back";
        public const string WhenNow = "WhenNow";
        public const string WhenNowAt = "WhenNowAt";
        public const string WhenScheduled = "WhenScheduled";
        public const string Page = "Page";
        public const string Captured = "Captured";
        public const string Unsubscribed = "Unsubscribed";
        public const string NoName = "NoName";
        public const string NotFound = "NotFound";
        public const string SavedDone = "SavedDone";
        public const string SavedDismissed = "SavedDismissed";
        public const string SavedClaim = "SavedClaim";
        public const string SavedRelease = "SavedRelease";
        public const string WriteDenied = "WriteDenied";
        public const string WriteDeniedMark = "WriteDeniedMark";
        public const string WriteFailed = "WriteFailed";
        public const string ClaimedTitle = "ClaimedTitle";
        public const string ClaimedText = "ClaimedText";
        public const string ClaimAnyway = "ClaimAnyway";
        public const string Cancel = "Cancel";
    }

    /// <summary>
    /// Built once by the static field initializer, and shared by every member above and by the
    /// registration call. The class's own assembly is passed in, which ties the lookup to the
    /// assembly that holds these texts.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(LeadsStrings).Assembly,
        "BrareTec.Strings.LeadsStrings",
        "business-leads");

    /// <summary>
    /// Lists each constant of Keys exactly once, in declaration order, giving 49 entries. Nothing
    /// derives it from Keys, so a newly added key must also be appended here, or it will be missing
    /// from this array.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        Keys.Title, Keys.Entry, Keys.Close, Keys.Refresh, Keys.All,
        Keys.Callbacks, Keys.Forms, Keys.Popups, Keys.Messages,
        Keys.OnlyOpen, Keys.Loading, Keys.Empty, Keys.EmptyOpen,
        Keys.NoLocation, Keys.Unavailable, Keys.Denied,
        Keys.StateNew, Keys.StateInWork, Keys.StateInWorkBy,
        Keys.StateMine, Keys.StateDone, Keys.StateDismissed,
        Keys.Call, Keys.Email, Keys.Claim, Keys.Release, Keys.MarkDone,
        Keys.MarkDismissed, Keys.OpenWeb, Keys.Back, Keys.WhenNow,
        Keys.WhenNowAt, Keys.WhenScheduled, Keys.Page, Keys.Captured,
        Keys.Unsubscribed, Keys.NoName, Keys.NotFound, Keys.SavedDone,
        Keys.SavedDismissed, Keys.SavedClaim, Keys.SavedRelease,
        Keys.WriteDenied, Keys.WriteDeniedMark, Keys.WriteFailed,
        Keys.ClaimedTitle, Keys.ClaimedText, Keys.ClaimAnyway, Keys.Cancel,
    };
}
