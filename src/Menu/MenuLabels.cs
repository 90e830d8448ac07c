/*
 * Holds the menu screen's display strings, grouped into small tables such as cards, option stops,
 * portions and channels. Each property looks up its own text by key in one shared string table, in
 * the language the instance was built with. `T` turns the calling property's name into the key,
 * and each table subclass puts its own prefix in front. `Fill` substitutes named values into a
 * looked-up template. A module initializer registers the shared table before any of these lookups
 * run.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Menu;

/// <summary>The menu screen's texts (stop, price, bulk, outbox) in one language.</summary>
public sealed class MenuLabels(string language) : MenuTextTable(language, "")
{
    /// <summary>
    /// Builds a new instance on every call. The locale becomes the language passed to every lookup.
    /// Nothing is cached per locale here.
    /// </summary>
    public static MenuLabels ForLocale(string locale) => new(locale);

    /// <summary>
    /// The compiler supplies "Stop" as the key through `CallerMemberName`. With this table's empty
    /// prefix the lookup key is just "Stop". Renaming a property therefore changes which resource
    /// entry it reads.
    /// </summary>
    public string Stop => T();
    public string Restore => T();
    public string OnStop => T();
    public string OnSale => T();
    public string ChangeTerm => T();
    public string Undo => T();
    public string StoppedToast => T();
    public string RestoredToast => T();
    public string PriceToast => T();
    public string ScopeHere => T();
    public string ScopeEverywhere => T();
    public string UntilToday => T();
    public string UntilTomorrow => T();
    public string UntilDate => T();
    public string UntilCancel => T();
    public string TermTitle => T();
    public string TermEndOfDay => T();
    public string TermTomorrow => T();
    public string TermUntilCancel => T();
    public string ScopeTitle => T();
    public string ScopeHereOption => T();
    public string ScopeEverywhereOption => T();
    public string ScopeEverywhereWarn => T();
    public string TimeZoneNote => T();
    public string RestoreEverywhere => T();
    public string RestoreNow => T();
    public string PriceTitle => T();
    public string PriceNow => T();
    public string PriceNoPrice => T();
    public string PriceOnlyHere => T();
    public string PriceInvalid => T();
    public string PriceConfirm => T();
    public string PriceSame => T();
    public string PriceZeroWarn => T();
    public string PriceBigWarn => T();
    public string PriceChange => T();
    public string StopListChip => T();
    public string LoadFailed => T();
    public string RestoreAll => T();
    public string RestoreAllConfirm => T();
    public string StoppedCount => T();
    public string StopListEmpty => T();
    public string NothingFound => T();
    public string ExpandCategory => T();
    public string CollapseCategory => T();
    public string SelectCategory => T();
    public string ItemActions => T();
    public string SelectItems => T();
    public string AlsoStoppedElsewhere => T();
    public string BulkNothingToStop => T();
    public string BulkStopped => T();
    public string BulkNothingToRestore => T();
    public string BulkRestored => T();
    public string BulkPriced => T();
    public string BulkPriceTitle => T();
    public string BulkApply => T();
    public string BulkApplyConfirm => T();
    public string BulkPercentInvalid => T();
    public string BulkPercentLabel => T();
    public string BulkMore => T();
    public string BulkSkippedNoPrice => T();
    public string BulkNothingChanges => T();
    public string BulkBigWarn => T();
    public string BulkOnlyHere => T();
    public string BulkRoundTo => T();
    public string BulkSelected => T();
    public string BulkPrice => T();
    public string BulkClose => T();
    public string QueuedToast => T();
    public string QueuedStillOffline => T();
    public string QueuedDropped => T();
    public string QueuedSent => T();
    public string QueuedBar => T();
    public string QueuedSend => T();
    public string QueuedDiscard => T();
    public string QueuedDiscardConfirm => T();
    public string QueuedBadge => T();
    public string NotSaved => T();
    public string AiGenerating => T();
    public string AiApplyFailed => T();
    public string UnsavedTitle => T();
    public string UnsavedBody => T();
    public string UnsavedDiscard => T();
    public string UnsavedStay => T();
    public string NameRequired => T();
    public string NoChanges => T();

    /// <summary>Why an AI image failed, for the toast.</summary>
    public string AiFailureText(object kind, string? detail) => kind.ToString() switch
    {
        "Limit" => T("AiFailedLimit"),
        "Refused" or "Rejected" => T("AiFailedRefused"),
        _ => string.IsNullOrWhiteSpace(detail) ? T("AiFailed") : T("AiFailed") + ": " + detail,
    };
}

/// <summary>The dish card's availability and location membership texts.</summary>
public sealed class CardAvailabilityText(string language) : MenuTextTable(language, "Card_")
{
    /// <summary>
    /// Same pattern with the prefix "Card_". For example, `PriceBase` reads the key
    /// "Card_PriceBase" in the chosen language.
    /// </summary>
    public static CardAvailabilityText ForLocale(string locale) => new(locale);

    public string PriceBase => T();
    public string NotInMenu => T();
    public string StopHint => T();
    public string TzLine => T();
    public string NewItemStop => T();
    public string MemberTitle => T();
    public string MemberOn => T();
    public string MemberOff => T();
    public string MemberShared => T();
    public string MemberHint => T();
    public string MemberQueued => T();
    public string MemberLast => T();
    public string MemberAdded => T();
    public string MemberRemoved => T();
    public string MemberNotSaved => T();
    public string MemberNotLanded => T();
}

/// <summary>The texts of option (variant, add-on) stops.</summary>
public sealed class OptionStopText(string language) : MenuTextTable(language, "Option_")
{
    public static OptionStopText ForLocale(string locale) => new(locale);

    /// <summary>
    /// Property names here repeat some in `MenuLabels`, such as `OnSale`, `Restore` and `NotSaved`.
    /// The "Option_" prefix keeps their keys apart, so `OnSale` reads "Option_OnSale" rather than
    /// "OnSale".
    /// </summary>
    public string Title => T();
    public string Hint => T();
    public string HintSingle => T();
    public string More => T();
    public string OnSale => T();
    public string OnStop => T();
    public string OtherLocations => T();
    public string Unsaved => T();
    public string Queued => T();
    public string Stopped => T();
    public string Restored => T();
    public string Restore => T();
    public string NotSaved => T();
    public string OfflineReason => T();
}

/// <summary>The texts of a catalogue write that failed.</summary>
public sealed class CatalogPatchText(string language) : MenuTextTable(language, "Patch_")
{
    public static CatalogPatchText ForLocale(string locale) => new(locale);

    /// <summary>
    /// Read as "Patch_Offline" and "Patch_NotSaved", so they are separate entries from the
    /// unprefixed `NotSaved` of `MenuLabels`.
    /// </summary>
    public string Offline => T();
    public string NotSaved => T();
}

/// <summary>The portion counter texts.</summary>
public sealed class PortionsText(string language) : MenuTextTable(language, "Portions_")
{
    public static PortionsText ForLocale(string locale) => new(locale);

    /// <summary>
    /// The explicit key "Row" used by the counter line below also passes through `T`. It gets the
    /// same "Portions_" prefix and reads "Portions_Row".
    /// </summary>
    public string Title => T();
    public string None => T();
    public string Action => T();
    public string Count => T();
    public string Clear => T();

    /// <summary>"3 of 10" for a counter.</summary>
    public string Row(PortionCounter c) => Fill(T("Row"), ("left", c.Left), ("set", c.Set));
}

/// <summary>The sales channel texts.</summary>
public sealed class ChannelText(string language) : MenuTextTable(language, "Channel_")
{
    public static ChannelText ForLocale(string locale) => new(locale);

    public string Title => T();
    public string CategoryTitle => T();
    public string HallNote => T();
    public string Loading => T();
    public string Partial => T();
    public string HideWeb => T();
    public string HideOn => T();
    public string OnlinePrice => T();
    public string NoRights => T();
    public string OwnerOnly => T();
    public string NoPlatforms => T();
    public string HideOnPlatform => T();
    public string PlatformPrice => T();
    public string PriceHint => T();
    public string Clear => T();
    public string Save => T();
    public string Saving => T();
    public string Retry => T();
    public string Dismiss => T();
    public string NotSaved => T();
    public string FilterChip => T();
    public string CategoryAction => T();
    public string Action => T();

    /// <summary>
    /// The key is built from the enum member's name, and `T` adds the table prefix. A `WebHideMode`
    /// member named X reads "Channel_Mode_X". `ChannelName` likewise reads "Channel_Channel_" plus
    /// the `SalesChannel` member name.
    /// </summary>
    public string Mode(WebHideMode m) => T("Mode_" + m);
    public string ChannelName(SalesChannel c) => T("Channel_" + c);
    /// <summary>A failed write's reason as shown.</summary>
    public string Failure(string reason) => reason;
    /// <summary>The row badge: set when a channel hides the dish.</summary>
    public string? Badge(ChannelSummary s) => s.AnyHidden ? T("BadgeHidden") : null;
}

/// <summary>A text table over MenuLabels.resx: a key per property (after a prefix per table),
/// with {name} placeholders filled by <see cref="Fill"/>.</summary>
public abstract class MenuTextTable(string language, string prefix)
{
    /// <summary>
    /// One static instance serves every table subclass. It reads the "BrareTec.Menu.MenuLabels"
    /// resources from this assembly. All tables therefore share a single resource set and differ
    /// only by key prefix.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(typeof(MenuTextTable).Assembly, "BrareTec.Menu.MenuLabels", "business-menu");

    /// <summary>
    /// Prepends the instance's prefix to the key and asks the shared table for it in the instance's
    /// language. With no argument, the key is the calling member's name; an explicit argument
    /// replaces only that name, not the prefix.
    /// </summary>
    protected string T([CallerMemberName] string key = "") => Table.Get(prefix + key, language);

    /// <summary><paramref name="template"/> with each {name} replaced by its value; unknown names stay.</summary>
    public static string Fill(string template, params (string Name, object? Value)[] values)
    {
        // Replaces the placeholders one pair at a time, in argument order, each time swapping
        // every occurrence of that pair's placeholder. Values are converted with the current
        // culture, and null becomes an empty string. For example, "{left} of {set}" with left=3
        // and set=10 gives "3 of 10". Because the steps run in sequence, a placeholder that
        // appears inside an earlier value is also replaced by a later pair.
        foreach (var (name, value) in values)
            template = template.Replace("{" + name + "}", Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? "");
        return template;
    }

    /// <summary>
    /// Runs when the assembly's module is initialized, before other code in it executes. Reading
    /// `Table` here creates the shared table, which is then registered once for the whole process.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
