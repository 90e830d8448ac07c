/*
 * Supplies the English strings for the delivery settings dialog and for switching delivery zones
 * on and off. Each class keeps one shared instance with every property preset. ForLocale hands
 * back that instance whatever locale it is given. The properties are init-only, so an object
 * initializer can replace single strings while the rest keep their defaults. Several strings hold
 * placeholders such as {name}, {n}, {min}, {max}, {km} and {fee}, which the caller fills with
 * Fill; Fill works on any template string, including ZoneToggleText ones.
 */
using System.Globalization;

namespace BrareTec.Delivery;

/// <summary>The delivery settings dialog's texts (English; the one set there is).</summary>
public sealed class DeliverySettingsText
{
    /// <summary>
    /// The one instance every ForLocale call returns; its init-only properties cannot change after
    /// construction, so every caller sees the same text.
    /// </summary>
    private static readonly DeliverySettingsText English = new();

    /// <summary>
    /// The locale is not read, so ForLocale("de") and ForLocale("en") both return English.
    /// </summary>
    public static DeliverySettingsText ForLocale(string locale) => English;

    /// <summary>The template with each {name} replaced by its value (numbers invariant).</summary>
    public static string Fill(string template, params (string Name, object Value)[] values)
    {
        // Each pair replaces every "{name}" occurrence by exact, case-sensitive match, in array
        // order; a placeholder with no pair stays as literal text. Example: Fill(RangeError,
        // ("min", 1), ("max", 10)) gives "Enter a whole number from 1 to 10."; a value of 2.5 is
        // written "2.5" under the invariant culture, never "2,5".
        foreach (var (name, value) in values)
            template = template.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        // The filled copy is returned; strings are immutable, so the caller's template is
        // unchanged.
        return template;
    }

    public string Title { get; init; } = "Delivery settings";
    public string Save { get; init; } = "Save";
    public string Saving { get; init; } = "Saving…";
    public string Cancel { get; init; } = "Cancel";
    /// <summary>
    /// Filled with Fill(SaveTarget, ("name", locationName)).
    /// </summary>
    public string SaveTarget { get; init; } = "Location: {name}";
    public string NotSaved { get; init; } = "Not saved. Check the connection and try again.";
    public string Retry { get; init; } = "Retry";
    public string LoadError { get; init; } = "Could not load the delivery settings.";
    public string Loading { get; init; } = "Loading…";
    public string DiscardTitle { get; init; } = "Unsaved changes";
    public string DiscardText { get; init; } = "Save the delivery settings before closing?";
    public string DiscardSave { get; init; } = "Save";
    public string DiscardDrop { get; init; } = "Discard changes";
    public string OffNote { get; init; } = "Delivery is turned off for this location; these settings apply once it is on.";
    public string AutoTitle { get; init; } = "Courier dispatch";
    public string AutoToggle { get; init; } = "Assign couriers automatically";
    public string AutoHint { get; init; } = "A new delivery order is offered to a free courier without a manager.";
    public string RetryTitle { get; init; } = "Retries";
    public string RetryHint { get; init; } = "When no courier takes the order, dispatch tries again.";
    public string Retries { get; init; } = "Attempts";
    public string RetrySec { get; init; } = "Seconds between attempts";
    public string WaitMin { get; init; } = "Minutes before a manager is alerted";
    public string WaitHint { get; init; } = "After this time the order waits for a manager to assign it.";
    public string OfferTitle { get; init; } = "Offers to couriers";
    public string OfferToggle { get; init; } = "Offer the order instead of assigning it";
    public string OfferHint { get; init; } = "The courier accepts or declines the offer within the time below.";
    public string NeedsAuto { get; init; } = "Offers work only with automatic assignment on.";
    public string OfferSec { get; init; } = "Seconds to accept an offer";
    /// <summary>
    /// The 45 here is fixed text, not a placeholder, so Fill leaves it as written.
    /// </summary>
    public string OfferSecHint { get; init; } = "Default: 45 s.";
    public string PodTitle { get; init; } = "Proof of delivery";
    public string PodHint { get; init; } = "What the courier confirms on handing the order over.";
    public string PodPin { get; init; } = "Customer PIN";
    public string PodPinHint { get; init; } = "The customer tells the courier the PIN from their order page.";
    public string PodPhoto { get; init; } = "Photo";
    public string PodPhotoHint { get; init; } = "The courier photographs the order at the door.";
    public string PodApplies { get; init; } = "Applies to new orders.";
    public string PodOff { get; init; } = "Off";
    public string PodOptional { get; init; } = "Optional";
    public string PodRequired { get; init; } = "Required";
    public string ZonesTitle { get; init; } = "Delivery zones";
    public string ZonesHint { get; init; } = "Zones are drawn in the web admin.";
    public string ZonesEmpty { get; init; } = "No zones yet.";
    public string ZonesOpenWeb { get; init; } = "Edit zones in the web admin";
    public string ZoneLegacy { get; init; } = "Delivery area (old format)";
    /// <summary>
    /// Takes {n}, so a caller fills it as Fill(ZoneUnnamed, ("n", 3)) to get "Zone 3".
    /// </summary>
    public string ZoneUnnamed { get; init; } = "Zone {n}";
    public string ZoneFee { get; init; } = "Fee";
    public string ZoneMin { get; init; } = "Min. order";
    public string ZoneEta { get; init; } = "Time";
    public string Minutes { get; init; } = "min";
    public string ZoneOff { get; init; } = "Off";
    public string ZoneIncomplete { get; init; } = "The zone has no area yet and is not used.";
    public string NotSet { get; init; } = "Not set";
    public string MapHint { get; init; } = "Zones and the venue on the map.";
    public string TariffTitle { get; init; } = "Tariff";
    public string TariffFee { get; init; } = "Delivery fee";
    public string TariffFree { get; init; } = "Free from";
    public string TariffMin { get; init; } = "Min. order";
    public string TariffRadius { get; init; } = "Radius";
    public string Km { get; init; } = "km";
    public string TariffPerKm { get; init; } = "Per km";
    /// <summary>
    /// Needs both {min} and {max}; if one pair is left out, its braces appear in the message as
    /// literal text.
    /// </summary>
    public string RangeError { get; init; } = "Enter a whole number from {min} to {max}.";
    /// <summary>
    /// Takes {n}, filled the same way as ZoneUnnamed.
    /// </summary>
    public string DefaultValue { get; init; } = "Default: {n}.";
}

/// <summary>Texts of switching delivery zones on and off (English).</summary>
public sealed class ZoneToggleText
{
    private static readonly ZoneToggleText English = new();

    /// <summary>
    /// Like DeliverySettingsText.ForLocale, the locale is ignored and the shared English instance
    /// is returned.
    /// </summary>
    public static ZoneToggleText ForLocale(string locale) => English;

    public string Hint { get; init; } = "Switch a zone off to stop delivering there for a while.";
    public string AllOff { get; init; } = "Every zone is off.";
    /// <summary>
    /// {name} is filled through DeliverySettingsText.Fill; TurnedOff, NotSaved and Gone use the
    /// same placeholder.
    /// </summary>
    public string TurnedOn { get; init; } = "{name} is on.";
    public string TurnedOff { get; init; } = "{name} is off.";
    public string Undo { get; init; } = "Undo";
    public string OffHint { get; init; } = "Orders from this zone are not accepted.";
    public string Enabled { get; init; } = "Deliver to this zone";
    public string NotSaved { get; init; } = "{name}: not saved. Try again.";
    public string Gone { get; init; } = "{name} was changed in the web admin; the list is updated.";
    public string LastOffTitle { get; init; } = "Turn off the last zone?";
    public string LastOffConfirm { get; init; } = "Turn off";
    public string LastOffCancel { get; init; } = "Keep it on";
    /// <summary>
    /// Needs {km} and {fee}; Fill adds no currency sign or unit, so a numeric fee of 3.5 shows as
    /// "3.5".
    /// </summary>
    public string LastOffRadius { get; init; } = "With no zone on, delivery goes by the tariff: within {km} km for {fee}.";
    public string LastOffNone { get; init; } = "With no zone on, delivery orders are no longer accepted.";
}
