/*
 * Holds a location's editable profile as nested immutable records; serialized with web defaults,
 * their properties set the profile's field names. LocationCodec.FromProfile reads a stored profile
 * into a fresh draft, where absent fields keep the property initializers. LocationCodec.Diff
 * compares the JSON of two drafts to build the save patch, so the shape of each property decides
 * how a change is sent.
 */
using Garvora.Orders.Abstractions;

namespace BrareTec.Locations;

/// <summary>A payment provider as connected on the server (outside the draft's save).</summary>
public sealed record PaymentProviderState(bool Connected, string Mode);

/// <summary>A location's editable profile, as the location editor holds it. The profile JSON has the
/// same names in camelCase (<see cref="LocationCodec"/>).</summary>
public sealed record LocationDraft
{
    /// <summary>
    /// Only properties declared here are read from a profile: FromProfile drops any stored field
    /// whose name the serialized draft lacks, and Diff never writes such a field.
    /// </summary>
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? DisplayNameLanguage { get; init; }
    /// <summary>
    /// Maps serialize as JSON objects, so Diff patches them entry by entry: editing one translation
    /// sends only that key, and a removed key is sent as null.
    /// </summary>
    public IReadOnlyDictionary<string, string> DisplayNameTranslations { get; init; } = new Dictionary<string, string>();
    public string Currency { get; init; } = "";
    public string Country { get; init; } = "";
    public string Timezone { get; init; } = "";
    public string MenuLanguage { get; init; } = "";
    /// <summary>
    /// These initial values are what a profile without the field yields; for example, a profile
    /// with no posServiceMode reads as "table".
    /// </summary>
    public string PosServiceMode { get; init; } = "table";
    /// <summary>
    /// Numeric values are held as text. A stored number such as 12.5 reads as "12.5", and an edited
    /// value goes into the patch as a JSON string.
    /// </summary>
    public string ServiceCharge { get; init; } = "";
    public string ServiceChargeType { get; init; } = "percentage";
    public bool TipsEnabled { get; init; }
    public string TipPresets { get; init; } = "";
    public bool AllowCustomTip { get; init; }

    public string Address { get; init; } = "";
    public IReadOnlyDictionary<string, string> AddressTranslations { get; init; } = new Dictionary<string, string>();
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Latitude { get; init; } = "";
    public string Longitude { get; init; } = "";
    public IReadOnlyDictionary<string, string> SocialLinks { get; init; } = new Dictionary<string, string>();

    public bool DineIn { get; init; }
    public bool Delivery { get; init; }
    public string DeliveryEta { get; init; } = "";
    public bool DeliveryScheduled { get; init; }
    public bool Pickup { get; init; }
    public string PickupEta { get; init; } = "";
    public bool PickupScheduled { get; init; }
    public bool WhatsappEnabled { get; init; }
    public string WhatsappNumber { get; init; } = "";
    public bool Reviews { get; init; }
    public bool CallWaiter { get; init; }
    public bool OrderingDisabled { get; init; }

    public string DomainName { get; init; } = "";
    public string PageTitle { get; init; } = "";
    public IReadOnlyDictionary<string, string> PageTitleTranslations { get; init; } = new Dictionary<string, string>();
    public bool ShowCategoryMenu { get; init; }
    public bool ShowPausedItems { get; init; }
    public bool ShowStoplistItems { get; init; }
    public bool CookiesEnabled { get; init; }
    public string CardLayout { get; init; } = "";
    /// <summary>
    /// Nested records serialize as objects and are diffed recursively, so changing only the accent
    /// color sends just webAppearance.accentColor.
    /// </summary>
    public WebAppearanceDraft WebAppearance { get; init; } = new();
    /// <summary>
    /// Null is written out as null, so two drafts without a version compare equal and add nothing
    /// to the patch.
    /// </summary>
    public long? HeroImageVersion { get; init; }
    public long? LogoImageVersion { get; init; }
    public long? BackgroundImageVersion { get; init; }
    public string BackgroundDisplayMode { get; init; } = "";

    public bool HoursEnabled { get; init; }
    public IReadOnlyDictionary<string, WorkingDay> WorkingHours { get; init; } = new Dictionary<string, WorkingDay>();
    /// <summary>
    /// Lists serialize as arrays, which Diff does not descend into, so any change to the list sends
    /// the whole edited array.
    /// </summary>
    public IReadOnlyList<ScheduleException> ScheduleExceptions { get; init; } = [];

    public IReadOnlyDictionary<string, string> TrackingCodes { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> SharePlatformsSelected { get; init; } = [];

    public PaymentsDraft Payments { get; init; } = new();
    public TelegramDraft Telegram { get; init; } = new();
    public KioskDraft Kiosk { get; init; } = new();
    public MarketplaceDraft Marketplace { get; init; } = new();

    public sealed record WebAppearanceDraft
    {
        public string AccentColor { get; init; } = "";
        public string PageBackground { get; init; } = "";
        public string FontFamily { get; init; } = "";
        public string CornerStyle { get; init; } = "";
        public string WelcomeText { get; init; } = "";
        public IReadOnlyDictionary<string, string> WelcomeTextTranslations { get; init; } = new Dictionary<string, string>();
    }

    public sealed record PaymentsDraft
    {
        public bool OnlineEnabled { get; init; }
        /// <summary>
        /// Each provider's state serializes as an object with connected and mode, and Diff compares
        /// it field by field like the other nested objects.
        /// </summary>
        public IReadOnlyDictionary<string, PaymentProviderState> Providers { get; init; } = new Dictionary<string, PaymentProviderState>();
    }

    public sealed record TelegramDraft
    {
        public bool Enabled { get; init; }
        public string BotToken { get; init; } = "";
        public string BotUsername { get; init; } = "";
    }

    public sealed record KioskDraft
    {
        public bool Enabled { get; init; }
        public bool RequirePayment { get; init; }
        public bool PayAtCounter { get; init; }
        public bool AskName { get; init; }
        public bool TipPrompt { get; init; }
        public string IdleTimeoutSec { get; init; } = "";
        public string ExitPin { get; init; } = "";
    }

    public sealed record MarketplaceDraft
    {
        public bool SupplierShop { get; init; }
        public bool Embedding { get; init; }
    }

    /// <summary>
    /// The serializer skips static members, so these option lists never appear in a draft's JSON or
    /// in a save patch.
    /// </summary>
    public static readonly IReadOnlyList<string> SocialLinkKeys =
    [
        "facebookUrl", "instagramUrl", "youtubeUrl", "tiktokUrl", "whatsappNumber", "twitterUrl", "telegramUrl",
        "tripadvisorUrl", "googleMapsUrl", "yandexMapsUrl", "yelpUrl", "woltUrl", "glovoUrl", "boltFoodUrl", "bookingUrl",
    ];
    public static readonly IReadOnlyList<string> TrackingCodeKeys =
    [
        "googleTrackingId", "facebookPixelId", "yandexMetrikaId", "vkPixelId", "tiktokPixelId", "twitterPixelId",
        "snapPixelId", "pinterestTagId", "linkedInInsightTagId", "microsoftClarityId",
    ];
    public static readonly IReadOnlyList<string> CardLayouts = ["grid", "list", "compact"];
    public static readonly IReadOnlyList<string> FontPresetIds =
        ["inter", "roboto", "open-sans", "montserrat", "nunito", "comfortaa", "lora", "playfair-display", "merriweather", "oswald"];
    public static readonly IReadOnlyList<string> CornerStyles = ["rounded", "sharp", "pill"];
    public static readonly IReadOnlyList<string> BgDisplayModes = ["cover", "repeat"];
    public static readonly IReadOnlyList<string> SharePlatforms =
        ["instagram", "pinterest", "twitter", "facebook", "whatsapp", "telegram", "vk", "copy"];
    public static readonly IReadOnlyList<string> Weekdays =
        ["monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday"];
}
