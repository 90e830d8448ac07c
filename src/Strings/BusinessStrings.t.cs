/*
 * Maps every user-visible text of the app to a string key and reads it from one shared
 * GarvoraStringTable, which is built once and handed to GarvoraStrings.Register when the module
 * loads. Each parameterless property calls Table.Get with a literal equal to its own name on every
 * read, while the four members that take values call Table.Format with named pairs. AllKeys
 * repeats those literals as an array in declaration order, and the nested Keys class repeats them
 * again as compile-time constants. Adding, renaming or removing a text therefore means editing the
 * property name, its literal, its AllKeys entry and its Keys constant together. The table's own
 * name argument, "BrareTec.Strings.BusinessStrings", is a literal that matches this namespace and
 * class but does not follow either if they are renamed.
 */
using Garvora.UI.Localization;

namespace BrareTec.Strings;

/// <summary>
/// All user-visible Business app strings.
/// </summary>
public static class BusinessStrings
{
    /// <summary>App-wide string table (also registered in the Garvora index).</summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(BusinessStrings).Assembly,
        "BrareTec.Strings.BusinessStrings",
        "business");

    /// <summary>
    /// The ModuleInitializer attribute makes the runtime call RegisterTable once when this module
    /// loads, before any other member of the module is first used, so registration needs no call
    /// from startup code. Reading Table inside it first runs BusinessStrings' type initializer,
    /// which builds Table and then AllKeys in declaration order, so Register never receives a null
    /// table. The method must stay static, parameterless, void-returning and at least internal, or
    /// the compiler rejects the attribute. If the GarvoraStringTable constructor throws, the type
    /// initializer fails and every later use of BusinessStrings throws TypeInitializationException.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// Every parameterless property has this shape: no backing field and no cache, so each read
    /// calls Table.Get again with a literal identical to the property name. Reading
    /// BusinessStrings.AppTitle passes "AppTitle", the same text as Keys.AppTitle and as
    /// nameof(AppTitle). The class raises no change event, so a caller that stores a returned
    /// string keeps that copy even if Table.Get would later return something else.
    /// </summary>
    public static string AppTitle => Table.Get("AppTitle");
    /// <summary>
    /// Renaming the NavOrders property to another name still compiles and still reads key
    /// "NavOrders", because the literal is separate from the name. Changing only the literal also
    /// compiles, and then Keys.NavOrders and the "NavOrders" entry in AllKeys no longer name the
    /// key the property reads; the compiler checks none of these four spellings against each other.
    /// </summary>
    public static string NavMenu => Table.Get("NavMenu");
    public static string NavLabels => Table.Get("NavLabels");
    public static string NavCodes => Table.Get("NavCodes");
    public static string NavLocations => Table.Get("NavLocations");
    public static string NavOrders => Table.Get("NavOrders");
    public static string NavAccount => Table.Get("NavAccount");
    /// <summary>
    /// Save through Confirm are action words with no screen prefix, unlike the Qr, Loc, Tasks or
    /// Staff runs below, so one key serves every caller that reads it and a wording change here
    /// shows wherever the property is read.
    /// </summary>
    public static string Save => Table.Get("Save");
    public static string Cancel => Table.Get("Cancel");
    public static string Delete => Table.Get("Delete");
    public static string Add => Table.Get("Add");
    public static string Edit => Table.Get("Edit");
    public static string Close => Table.Get("Close");
    public static string Done => Table.Get("Done");
    public static string Retry => Table.Get("Retry");
    /// <summary>
    /// Loading and Saving are fetched through Table.Get on each access like the rest, so a caller
    /// that switches between them on every state change makes one table lookup per switch; no
    /// previous result is kept here.
    /// </summary>
    public static string Loading => Table.Get("Loading");
    public static string Saving => Table.Get("Saving");
    public static string Search => Table.Get("Search");
    public static string Confirm => Table.Get("Confirm");
    /// <summary>
    /// ConfirmDelete takes no argument, so the returned text cannot contain the name or count of
    /// what is being deleted; a caller that wants that detail must combine it with its own text.
    /// The same holds for StaffBlockConfirm, StaffUnblockConfirm and StaffRemoveConfirm further
    /// down.
    /// </summary>
    public static string ConfirmDelete => Table.Get("ConfirmDelete");
    public static string NoNetwork => Table.Get("NoNetwork");
    public static string SavedToast => Table.Get("SavedToast");
    /// <summary>
    /// Email and Password are field captions only; like every property here they return the key's
    /// text from Table.Get and carry no account data, so they give the same result whoever is
    /// signed in.
    /// </summary>
    public static string Email => Table.Get("Email");
    public static string Password => Table.Get("Password");
    public static string SignIn => Table.Get("SignIn");
    public static string SignOut => Table.Get("SignOut");
    public static string SignInWithQr => Table.Get("SignInWithQr");
    public static string SignInFailed => Table.Get("SignInFailed");
    /// <summary>
    /// The Qr keys run contiguously from QrSignInTitle to QrNotConnected, fourteen entries with one
    /// prefix. The last five, QrPinRequired through QrNotConnected, are separate keys rather than
    /// one text with a reason value, so a caller picks the message by choosing which property to
    /// read.
    /// </summary>
    public static string QrSignInTitle => Table.Get("QrSignInTitle");
    public static string QrCameraPermNeeded => Table.Get("QrCameraPermNeeded");
    public static string QrGrantPermission => Table.Get("QrGrantPermission");
    public static string QrEnterManually => Table.Get("QrEnterManually");
    public static string QrUseScanner => Table.Get("QrUseScanner");
    public static string QrEnterCodeTitle => Table.Get("QrEnterCodeTitle");
    public static string QrCodeLabel => Table.Get("QrCodeLabel");
    public static string QrPinLabel => Table.Get("QrPinLabel");
    public static string QrAlignHint => Table.Get("QrAlignHint");
    public static string QrPinRequired => Table.Get("QrPinRequired");
    public static string QrInvalidPin => Table.Get("QrInvalidPin");
    public static string QrExpired => Table.Get("QrExpired");
    public static string QrNotFound => Table.Get("QrNotFound");
    public static string QrNotConnected => Table.Get("QrNotConnected");
    public static string ChooseLocation => Table.Get("ChooseLocation");
    public static string NoLocations => Table.Get("NoLocations");
    /// <summary>
    /// EmptyMenu and Uncategorized are read the same way as titles; whether a list is empty or a
    /// dish has no category is decided by the caller, which then reads the matching property.
    /// </summary>
    public static string MenuTitle => Table.Get("MenuTitle");
    public static string AddDish => Table.Get("AddDish");
    public static string AddCategory => Table.Get("AddCategory");
    public static string EmptyMenu => Table.Get("EmptyMenu");
    public static string Uncategorized => Table.Get("Uncategorized");
    /// <summary>
    /// Active, Paused and Archived are three independent keys; turning a status value into one of
    /// them happens outside this class, and a status with no matching property has nothing here to
    /// read.
    /// </summary>
    public static string Active => Table.Get("Active");
    public static string Paused => Table.Get("Paused");
    public static string Archived => Table.Get("Archived");
    public static string Price => Table.Get("Price");
    /// <summary>
    /// The digits are part of each key name, exactly as in the matching Keys constants and AllKeys
    /// entries. The first key is SoldOut86 while the four after it use Sold86 without Out, so a
    /// text search for one spelling misses the other.
    /// </summary>
    public static string SoldOut86 => Table.Get("SoldOut86");
    public static string Sold86Now => Table.Get("Sold86Now");
    public static string Sold86Eod => Table.Get("Sold86Eod");
    public static string Sold86Tomorrow => Table.Get("Sold86Tomorrow");
    public static string Sold86Clear => Table.Get("Sold86Clear");
    public static string StoplistTitle => Table.Get("StoplistTitle");
    public static string MoveUp => Table.Get("MoveUp");
    public static string MoveDown => Table.Get("MoveDown");
    public static string DeleteDish => Table.Get("DeleteDish");
    public static string MoveToCategory => Table.Get("MoveToCategory");
    public static string AllDishes => Table.Get("AllDishes");
    /// <summary>
    /// The custom-menu keys from CustomMenu to DeleteCustomMenu are plain captions; NewCustomMenu
    /// and EditCustomMenuTitle are separate headings, so the caller picks one by whether it is
    /// creating or editing.
    /// </summary>
    public static string CustomMenu => Table.Get("CustomMenu");
    public static string NewCustomMenu => Table.Get("NewCustomMenu");
    public static string EditCustomMenuTitle => Table.Get("EditCustomMenuTitle");
    public static string CustomMenuName => Table.Get("CustomMenuName");
    public static string PickDishes => Table.Get("PickDishes");
    /// <summary>
    /// PickingPrefix returns only what Table.Get holds for its key; nothing is appended here, so
    /// whatever follows it on screen is joined by the caller.
    /// </summary>
    public static string PickingPrefix => Table.Get("PickingPrefix");
    /// <summary>
    /// SelectedCount is read through Get with no count argument, unlike the four Format members
    /// near AnalyticsCompareTitle. With 3 dishes chosen, the 3 has to be placed next to this text
    /// by the caller, since nothing in this class receives it.
    /// </summary>
    public static string SelectedCount => Table.Get("SelectedCount");
    public static string DishesInMenu => Table.Get("DishesInMenu");
    public static string DeleteCustomMenu => Table.Get("DeleteCustomMenu");
    public static string IncludeInMarket => Table.Get("IncludeInMarket");
    /// <summary>
    /// NewCategory and EditCategory are separate headings and CategoryName a field caption, so the
    /// editor's mode picks the heading without any flag passing through this class.
    /// </summary>
    public static string CategoryName => Table.Get("CategoryName");
    public static string NewCategory => Table.Get("NewCategory");
    public static string EditCategory => Table.Get("EditCategory");
    public static string DeleteCategory => Table.Get("DeleteCategory");
    /// <summary>
    /// The eight Tab keys share one prefix and sit together here, in AllKeys and in Keys; their
    /// order is declaration order only, and nothing in this class fixes the order in which tabs
    /// appear.
    /// </summary>
    public static string TabBasics => Table.Get("TabBasics");
    public static string TabPhoto => Table.Get("TabPhoto");
    public static string TabAvailability => Table.Get("TabAvailability");
    public static string TabOptions => Table.Get("TabOptions");
    public static string TabRecipe => Table.Get("TabRecipe");
    public static string TabMedia => Table.Get("TabMedia");
    public static string TabPricing => Table.Get("TabPricing");
    public static string TabStock => Table.Get("TabStock");
    public static string DishName => Table.Get("DishName");
    public static string DishDescription => Table.Get("DishDescription");
    public static string DishStatus => Table.Get("DishStatus");
    public static string DishCategory => Table.Get("DishCategory");
    public static string Translations => Table.Get("Translations");
    public static string AutoTranslateNote => Table.Get("AutoTranslateNote");
    public static string Flags => Table.Get("Flags");
    /// <summary>
    /// CookingTime returns only a caption; no duration value passes through this class, so the
    /// number of minutes shown beside it is formatted by the caller.
    /// </summary>
    public static string CookingTime => Table.Get("CookingTime");
    /// <summary>
    /// Nutrition heads four keys, Calories through Carbs, each fetched separately; a panel showing
    /// all of them reads five properties and so makes five Table.Get calls.
    /// </summary>
    public static string Nutrition => Table.Get("Nutrition");
    public static string Calories => Table.Get("Calories");
    public static string Proteins => Table.Get("Proteins");
    public static string Fats => Table.Get("Fats");
    public static string Carbs => Table.Get("Carbs");
    public static string NewDish => Table.Get("NewDish");
    /// <summary>
    /// AddPhoto and ReplacePhoto are distinct keys, so a caller chooses between them on whether a
    /// photo already exists; UploadingPhoto is read like any other text and carries no progress
    /// figure.
    /// </summary>
    public static string AddPhoto => Table.Get("AddPhoto");
    public static string TakePhoto => Table.Get("TakePhoto");
    public static string PickPhoto => Table.Get("PickPhoto");
    public static string ReplacePhoto => Table.Get("ReplacePhoto");
    public static string UploadingPhoto => Table.Get("UploadingPhoto");
    /// <summary>
    /// The Ai keys hold captions and messages only; AiFailed takes no error detail, so any reason
    /// from a failed request is shown, if at all, beside it by the caller.
    /// </summary>
    public static string AiImprove => Table.Get("AiImprove");
    public static string AiGenerate => Table.Get("AiGenerate");
    public static string AiEnhancing => Table.Get("AiEnhancing");
    public static string AiPromptHint => Table.Get("AiPromptHint");
    public static string AiPresets => Table.Get("AiPresets");
    public static string ApplyResult => Table.Get("ApplyResult");
    public static string AiFailed => Table.Get("AiFailed");
    /// <summary>
    /// RuleDiscountPercent and RuleAbsolutePrice are two separate captions, one per rule kind, and
    /// neither carries the percent or price of a rule.
    /// </summary>
    public static string ScheduleTitle => Table.Get("ScheduleTitle");
    public static string ScheduleAlways => Table.Get("ScheduleAlways");
    public static string HappyHour => Table.Get("HappyHour");
    public static string AddRule => Table.Get("AddRule");
    public static string RuleDiscountPercent => Table.Get("RuleDiscountPercent");
    public static string RuleAbsolutePrice => Table.Get("RuleAbsolutePrice");
    /// <summary>
    /// Open, From and To are one-word names at class scope; in code that imports this class with
    /// using static, a local or member named To or Open hides them, so the qualified
    /// BusinessStrings.To is the form that always reaches this text. Open here is a string
    /// property, not a method.
    /// </summary>
    public static string Open => Table.Get("Open");
    public static string From => Table.Get("From");
    public static string To => Table.Get("To");
    /// <summary>
    /// PriceDelta and IsDefault are captions for variant fields; the delta amount and the default
    /// flag belong to the caller's data and never pass through this class.
    /// </summary>
    public static string VariantGroups => Table.Get("VariantGroups");
    public static string AddVariantGroup => Table.Get("AddVariantGroup");
    public static string AddVariant => Table.Get("AddVariant");
    public static string GroupName => Table.Get("GroupName");
    public static string VariantName => Table.Get("VariantName");
    public static string PriceDelta => Table.Get("PriceDelta");
    public static string IsDefault => Table.Get("IsDefault");
    public static string Addons => Table.Get("Addons");
    public static string AddAddon => Table.Get("AddAddon");
    /// <summary>
    /// TechCard, AddComponent, Product and Quantity form one run and ComboSet with AddComboItem the
    /// next; nothing ties a key to one screen, so the generic Product and Quantity captions return
    /// the same text to any caller.
    /// </summary>
    public static string TechCard => Table.Get("TechCard");
    public static string AddComponent => Table.Get("AddComponent");
    public static string Product => Table.Get("Product");
    public static string Quantity => Table.Get("Quantity");
    public static string ComboSet => Table.Get("ComboSet");
    public static string AddComboItem => Table.Get("AddComboItem");
    public static string TrackStock => Table.Get("TrackStock");
    public static string NoProducts => Table.Get("NoProducts");
    public static string StockUnit => Table.Get("StockUnit");
    /// <summary>
    /// ParLevelField, BarcodeField and ShelfLifeField end in Field while ReorderPoint and StockUnit
    /// do not; the suffix is part of the key, so Keys.ParLevelField is "ParLevelField" and a lookup
    /// with "ParLevel" names a different key.
    /// </summary>
    public static string ReorderPoint => Table.Get("ReorderPoint");
    public static string ParLevelField => Table.Get("ParLevelField");
    public static string BarcodeField => Table.Get("BarcodeField");
    public static string ShelfLifeField => Table.Get("ShelfLifeField");
    public static string StorageField => Table.Get("StorageField");
    /// <summary>
    /// StorageNone through StorageAmbient are five choice captions after the StorageField caption;
    /// showing every choice takes five reads, and a sixth storage kind has no text until it gets
    /// its own property, literal, AllKeys entry and constant.
    /// </summary>
    public static string StorageNone => Table.Get("StorageNone");
    public static string StorageFrozen => Table.Get("StorageFrozen");
    public static string StorageChilled => Table.Get("StorageChilled");
    public static string StorageCool => Table.Get("StorageCool");
    public static string StorageAmbient => Table.Get("StorageAmbient");
    /// <summary>
    /// VideoUrl is a caption only; no address is stored or checked here, and SetCover and
    /// CoverBadge are read without any index of which image is the cover.
    /// </summary>
    public static string MediaGallery => Table.Get("MediaGallery");
    public static string AddImage => Table.Get("AddImage");
    public static string AddVideoLink => Table.Get("AddVideoLink");
    public static string VideoUrl => Table.Get("VideoUrl");
    public static string SetCover => Table.Get("SetCover");
    public static string CoverBadge => Table.Get("CoverBadge");
    /// <summary>
    /// PerLocationHint carries no location count or name, so the hint reads the same whether one
    /// location or ten are listed.
    /// </summary>
    public static string MultiLocationPrice => Table.Get("MultiLocationPrice");
    public static string BasePrice => Table.Get("BasePrice");
    public static string PerLocationHint => Table.Get("PerLocationHint");
    /// <summary>
    /// LabelCategory is followed by three category captions, LabelAllergen, LabelDietary and
    /// LabelSpecial; GenerateIcon and RegenerateIcon are separate keys, so the caller picks one by
    /// whether an icon already exists.
    /// </summary>
    public static string LabelsTitle => Table.Get("LabelsTitle");
    public static string AddLabel => Table.Get("AddLabel");
    public static string LabelName => Table.Get("LabelName");
    public static string LabelCategory => Table.Get("LabelCategory");
    public static string LabelAllergen => Table.Get("LabelAllergen");
    public static string LabelDietary => Table.Get("LabelDietary");
    public static string LabelSpecial => Table.Get("LabelSpecial");
    public static string GenerateIcon => Table.Get("GenerateIcon");
    public static string RegenerateIcon => Table.Get("RegenerateIcon");
    public static string LabelDescription => Table.Get("LabelDescription");
    public static string NoLabels => Table.Get("NoLabels");
    /// <summary>
    /// LocationsTitle through OpenWebMenu use names without the Loc prefix that the location editor
    /// texts further down carry; the prefix is only part of each key and gives no grouping inside
    /// the table.
    /// </summary>
    public static string LocationsTitle => Table.Get("LocationsTitle");
    public static string AddLocation => Table.Get("AddLocation");
    public static string NewLocation => Table.Get("NewLocation");
    public static string EditLocation => Table.Get("EditLocation");
    public static string LocationName => Table.Get("LocationName");
    public static string Address => Table.Get("Address");
    public static string Phone => Table.Get("Phone");
    public static string Currency => Table.Get("Currency");
    public static string Timezone => Table.Get("Timezone");
    public static string Country => Table.Get("Country");
    /// <summary>
    /// ServiceCharge, CodesServiceFee and AnalyticsServiceCharge are three different keys, so
    /// changing the wording of one leaves the other two as they were.
    /// </summary>
    public static string ServiceCharge => Table.Get("ServiceCharge");
    public static string DineIn => Table.Get("DineIn");
    public static string Delivery => Table.Get("Delivery");
    public static string Pickup => Table.Get("Pickup");
    public static string Reviews => Table.Get("Reviews");
    public static string MenuLanguage => Table.Get("MenuLanguage");
    /// <summary>
    /// Tips, AllowCustomTip and SuggestedTips return captions only; the suggested amounts are not
    /// held here, and AnalyticsTips below is a separate key with its own text.
    /// </summary>
    public static string Tips => Table.Get("Tips");
    public static string AllowCustomTip => Table.Get("AllowCustomTip");
    public static string SuggestedTips => Table.Get("SuggestedTips");
    public static string CallWaiter => Table.Get("CallWaiter");
    public static string OrderingDisabled => Table.Get("OrderingDisabled");
    /// <summary>
    /// ChargePercentage and ChargeFixed, like CodesFeePercent and CodesFeeFixed later, are one key
    /// per charge kind; neither includes a percent value or amount from data.
    /// </summary>
    public static string ChargeType => Table.Get("ChargeType");
    public static string ChargePercentage => Table.Get("ChargePercentage");
    public static string ChargeFixed => Table.Get("ChargeFixed");
    public static string ServiceMode => Table.Get("ServiceMode");
    /// <summary>
    /// ModeTable and ModeBar belong with ServiceMode yet share the Mode prefix with ModePickerTitle
    /// and the other Mode keys at the end of the class, so a search by that prefix mixes the two
    /// groups.
    /// </summary>
    public static string ModeTable => Table.Get("ModeTable");
    public static string ModeBar => Table.Get("ModeBar");
    public static string ShowCategoryMenu => Table.Get("ShowCategoryMenu");
    public static string ShowPausedItems => Table.Get("ShowPausedItems");
    public static string ShowStoplistItems => Table.Get("ShowStoplistItems");
    public static string WorkingHours => Table.Get("WorkingHours");
    public static string SpecifyHours => Table.Get("SpecifyHours");
    /// <summary>
    /// ClosedDay is one key for any closed day; no weekday is passed in, so a caller showing which
    /// day is closed adds the day itself.
    /// </summary>
    public static string ClosedDay => Table.Get("ClosedDay");
    /// <summary>
    /// EtaMinutes is read with no minute count; for an estimate of 25, the 25 is joined to this
    /// text by the caller.
    /// </summary>
    public static string EtaMinutes => Table.Get("EtaMinutes");
    public static string AllowScheduled => Table.Get("AllowScheduled");
    public static string WhatsappOrdering => Table.Get("WhatsappOrdering");
    public static string WhatsappNumber => Table.Get("WhatsappNumber");
    public static string LocationActive => Table.Get("LocationActive");
    /// <summary>
    /// ArchiveLocation and RestoreLocation are opposite actions with separate keys; the caller
    /// picks one by the location's current state, which never reaches this class.
    /// </summary>
    public static string ArchiveLocation => Table.Get("ArchiveLocation");
    public static string RestoreLocation => Table.Get("RestoreLocation");
    public static string OpenWebMenu => Table.Get("OpenWebMenu");
    public static string AccountTitle => Table.Get("AccountTitle");
    public static string Role => Table.Get("Role");
    public static string CurrentPlan => Table.Get("CurrentPlan");
    public static string Balance => Table.Get("Balance");
    public static string TopUp => Table.Get("TopUp");
    public static string Subscribe => Table.Get("Subscribe");
    public static string ChangePlan => Table.Get("ChangePlan");
    /// <summary>
    /// PerMonth and PerYear are read without a price; a plan costing 10 is displayed by the caller
    /// putting its own 10 next to the text of PerMonth or PerYear.
    /// </summary>
    public static string PerMonth => Table.Get("PerMonth");
    public static string PerYear => Table.Get("PerYear");
    public static string PlanFree => Table.Get("PlanFree");
    public static string OpenInBrowser => Table.Get("OpenInBrowser");
    public static string Language => Table.Get("Language");
    /// <summary>
    /// The Codes keys run from CodesEmpty to CodesWebOnlyNote, seventeen entries; CodesServiceFee
    /// is a caption and CodesServiceFeeValue a separate key, and neither receives the fee amount.
    /// </summary>
    public static string CodesEmpty => Table.Get("CodesEmpty");
    public static string CodesAdd => Table.Get("CodesAdd");
    public static string CodesEdit => Table.Get("CodesEdit");
    public static string CodesName => Table.Get("CodesName");
    public static string CodesServiceFee => Table.Get("CodesServiceFee");
    public static string CodesServiceFeeValue => Table.Get("CodesServiceFeeValue");
    public static string CodesFeeFixed => Table.Get("CodesFeeFixed");
    public static string CodesFeePercent => Table.Get("CodesFeePercent");
    public static string CodesMenuLanguages => Table.Get("CodesMenuLanguages");
    public static string CodesMenuLanguagesHint => Table.Get("CodesMenuLanguagesHint");
    public static string CodesBadgeCustomMenu => Table.Get("CodesBadgeCustomMenu");
    public static string CodesBadgeDelivery => Table.Get("CodesBadgeDelivery");
    public static string CodesInactive => Table.Get("CodesInactive");
    /// <summary>
    /// CodesCopyLink names the action and CodesLinkCopied the message after it; no link text passes
    /// through either.
    /// </summary>
    public static string CodesCopyLink => Table.Get("CodesCopyLink");
    public static string CodesShare => Table.Get("CodesShare");
    public static string CodesLinkCopied => Table.Get("CodesLinkCopied");
    public static string CodesWebOnlyNote => Table.Get("CodesWebOnlyNote");
    /// <summary>
    /// Seven LocTab keys are the location editor's tab captions; from here through LocAdMonitor
    /// every key begins with Loc.
    /// </summary>
    public static string LocTabGeneral => Table.Get("LocTabGeneral");
    public static string LocTabContacts => Table.Get("LocTabContacts");
    public static string LocTabOrdering => Table.Get("LocTabOrdering");
    public static string LocTabWeb => Table.Get("LocTabWeb");
    public static string LocFloorPlanHall => Table.Get("LocFloorPlanHall");
    public static string LocFloorPlanHotel => Table.Get("LocFloorPlanHotel");
    public static string LocTabHours => Table.Get("LocTabHours");
    public static string LocTabMarketing => Table.Get("LocTabMarketing");
    public static string LocTabIntegrations => Table.Get("LocTabIntegrations");
    public static string LocDisplayName => Table.Get("LocDisplayName");
    public static string LocRegional => Table.Get("LocRegional");
    /// <summary>
    /// LocLatitude and LocLongitude are captions only; no coordinate value or range is checked in
    /// this class.
    /// </summary>
    public static string LocLatitude => Table.Get("LocLatitude");
    public static string LocLongitude => Table.Get("LocLongitude");
    public static string LocSocialLinks => Table.Get("LocSocialLinks");
    public static string LocAddLink => Table.Get("LocAddLink");
    public static string LocTrackingCodes => Table.Get("LocTrackingCodes");
    public static string LocAddCode => Table.Get("LocAddCode");
    public static string LocDomainName => Table.Get("LocDomainName");
    /// <summary>
    /// LocDomainHint is a fixed text read like the rest; no domain value is passed to it.
    /// </summary>
    public static string LocDomainHint => Table.Get("LocDomainHint");
    public static string LocPageTitle => Table.Get("LocPageTitle");
    public static string LocVisibility => Table.Get("LocVisibility");
    public static string LocCookiesEnabled => Table.Get("LocCookiesEnabled");
    public static string LocCardLayout => Table.Get("LocCardLayout");
    public static string LocAppearance => Table.Get("LocAppearance");
    public static string LocAccentColor => Table.Get("LocAccentColor");
    public static string LocPageBackground => Table.Get("LocPageBackground");
    public static string LocFontFamily => Table.Get("LocFontFamily");
    public static string LocCornerStyle => Table.Get("LocCornerStyle");
    /// <summary>
    /// The three corner choice keys follow their caption key LocCornerStyle directly, here, in
    /// AllKeys and in Keys.
    /// </summary>
    public static string LocCornerSharp => Table.Get("LocCornerSharp");
    public static string LocCornerRounded => Table.Get("LocCornerRounded");
    public static string LocCornerPill => Table.Get("LocCornerPill");
    public static string LocWelcomeText => Table.Get("LocWelcomeText");
    public static string LocImages => Table.Get("LocImages");
    public static string LocHeroImage => Table.Get("LocHeroImage");
    public static string LocLogoImage => Table.Get("LocLogoImage");
    public static string LocBackgroundImage => Table.Get("LocBackgroundImage");
    public static string LocBackgroundDisplayMode => Table.Get("LocBackgroundDisplayMode");
    /// <summary>
    /// LocBgCover and LocBgRepeat shorten Background to Bg in the key, while LocBackgroundImage and
    /// LocBackgroundDisplayMode spell it out; each spelling is its own key and Keys repeats both
    /// forms exactly as here.
    /// </summary>
    public static string LocBgCover => Table.Get("LocBgCover");
    public static string LocBgRepeat => Table.Get("LocBgRepeat");
    public static string LocScheduleExceptions => Table.Get("LocScheduleExceptions");
    public static string LocScheduleExceptionsHint => Table.Get("LocScheduleExceptionsHint");
    /// <summary>
    /// LocExceptionDate is a caption; the dates and their formatting stay with the caller.
    /// </summary>
    public static string LocExceptionDate => Table.Get("LocExceptionDate");
    public static string LocExceptionClosed => Table.Get("LocExceptionClosed");
    public static string LocAddException => Table.Get("LocAddException");
    public static string LocSharePlatforms => Table.Get("LocSharePlatforms");
    public static string LocPayments => Table.Get("LocPayments");
    public static string LocOnlinePayments => Table.Get("LocOnlinePayments");
    /// <summary>
    /// LocConnected, LocNotConnected and LocNotTested are three status texts; LocNotConnected is a
    /// different key from QrNotConnected near the sign-in keys, so the two can hold different
    /// wording.
    /// </summary>
    public static string LocConnected => Table.Get("LocConnected");
    public static string LocNotConnected => Table.Get("LocNotConnected");
    public static string LocNotTested => Table.Get("LocNotTested");
    public static string LocConnect => Table.Get("LocConnect");
    public static string LocDisconnect => Table.Get("LocDisconnect");
    /// <summary>
    /// LocModeTest and LocModeLive are a pair of captions; the mode in force is not passed here, so
    /// the caller reads whichever one matches.
    /// </summary>
    public static string LocModeTest => Table.Get("LocModeTest");
    public static string LocModeLive => Table.Get("LocModeLive");
    public static string LocOptional => Table.Get("LocOptional");
    public static string LocTelegramShop => Table.Get("LocTelegramShop");
    /// <summary>
    /// The keys after LocOptional are field captions only; no token or user name value is stored in
    /// or passed through this class.
    /// </summary>
    public static string LocTelegramBotToken => Table.Get("LocTelegramBotToken");
    public static string LocTelegramBotUsername => Table.Get("LocTelegramBotUsername");
    public static string LocEnabled => Table.Get("LocEnabled");
    /// <summary>
    /// Six setting captions follow LocKiosk; LocKioskIdleTimeout carries no duration and
    /// LocKioskExitPin no PIN, so any value shown beside them comes from the caller.
    /// </summary>
    public static string LocKiosk => Table.Get("LocKiosk");
    public static string LocKioskRequirePayment => Table.Get("LocKioskRequirePayment");
    public static string LocKioskPayAtCounter => Table.Get("LocKioskPayAtCounter");
    public static string LocKioskAskName => Table.Get("LocKioskAskName");
    public static string LocKioskTipPrompt => Table.Get("LocKioskTipPrompt");
    public static string LocKioskIdleTimeout => Table.Get("LocKioskIdleTimeout");
    public static string LocKioskExitPin => Table.Get("LocKioskExitPin");
    public static string LocMarketplace => Table.Get("LocMarketplace");
    /// <summary>
    /// LocMpSupplierShop and LocMpEmbedding keep the Mp letters inside their keys, and Keys and
    /// AllKeys spell them the same way.
    /// </summary>
    public static string LocMpSupplierShop => Table.Get("LocMpSupplierShop");
    public static string LocMpEmbedding => Table.Get("LocMpEmbedding");
    public static string LocMoreIntegrations => Table.Get("LocMoreIntegrations");
    public static string LocMoreIntegrationsHint => Table.Get("LocMoreIntegrationsHint");
    public static string LocGoogleBusiness => Table.Get("LocGoogleBusiness");
    public static string LocAdMonitor => Table.Get("LocAdMonitor");
    /// <summary>
    /// The Tasks keys run from TasksTitle to TasksFilterByTag, twenty-nine entries with one prefix;
    /// the three Section keys name three sections, and TasksMoveToDoing, TasksMoveToDone and
    /// TasksReopen the moves between them.
    /// </summary>
    public static string TasksTitle => Table.Get("TasksTitle");
    public static string TasksQuickAddHint => Table.Get("TasksQuickAddHint");
    public static string TasksEmpty => Table.Get("TasksEmpty");
    public static string TasksSectionOpen => Table.Get("TasksSectionOpen");
    public static string TasksSectionDoing => Table.Get("TasksSectionDoing");
    public static string TasksSectionDone => Table.Get("TasksSectionDone");
    public static string TasksViewList => Table.Get("TasksViewList");
    public static string TasksViewKanban => Table.Get("TasksViewKanban");
    public static string TasksHideDone => Table.Get("TasksHideDone");
    public static string TasksRefresh => Table.Get("TasksRefresh");
    public static string TasksEditorTitle => Table.Get("TasksEditorTitle");
    public static string TasksFieldTitle => Table.Get("TasksFieldTitle");
    public static string TasksFieldNote => Table.Get("TasksFieldNote");
    public static string TasksFieldTags => Table.Get("TasksFieldTags");
    public static string TasksManageTags => Table.Get("TasksManageTags");
    /// <summary>
    /// Only two priority captions exist, TasksPriorityNormal and TasksPriorityHigh, so a third
    /// level has nothing here to read.
    /// </summary>
    public static string TasksPriority => Table.Get("TasksPriority");
    public static string TasksPriorityNormal => Table.Get("TasksPriorityNormal");
    public static string TasksPriorityHigh => Table.Get("TasksPriorityHigh");
    public static string TasksDueDate => Table.Get("TasksDueDate");
    public static string TasksClearDate => Table.Get("TasksClearDate");
    public static string TasksMoveToDoing => Table.Get("TasksMoveToDoing");
    public static string TasksMoveToDone => Table.Get("TasksMoveToDone");
    public static string TasksReopen => Table.Get("TasksReopen");
    public static string TasksTagManagerTitle => Table.Get("TasksTagManagerTitle");
    public static string TasksTagName => Table.Get("TasksTagName");
    public static string TasksAddTag => Table.Get("TasksAddTag");
    /// <summary>
    /// TasksColor is a caption; the color value a tag holds never passes through here, and
    /// TasksNoTags is the text a caller reads when its tag list has zero entries.
    /// </summary>
    public static string TasksColor => Table.Get("TasksColor");
    public static string TasksNoTags => Table.Get("TasksNoTags");
    public static string TasksFilterByTag => Table.Get("TasksFilterByTag");
    /// <summary>
    /// The Analytics run is the longest with one prefix and the only place where Table.Format is
    /// used; it goes from AnalyticsTitle to AnalyticsStaffLine, mixing plain properties with four
    /// value-taking methods.
    /// </summary>
    public static string AnalyticsTitle => Table.Get("AnalyticsTitle");
    /// <summary>
    /// The period length is part of each key name; nothing in this class turns a key into a period,
    /// and these texts only label the choices.
    /// </summary>
    public static string AnalyticsPeriod7d => Table.Get("AnalyticsPeriod7d");
    public static string AnalyticsPeriod30d => Table.Get("AnalyticsPeriod30d");
    public static string AnalyticsPeriod90d => Table.Get("AnalyticsPeriod90d");
    public static string AnalyticsPeriod12m => Table.Get("AnalyticsPeriod12m");
    public static string AnalyticsAllLocations => Table.Get("AnalyticsAllLocations");
    public static string AnalyticsEmpty => Table.Get("AnalyticsEmpty");
    /// <summary>
    /// AnalyticsRevenue through AnalyticsFoodCost are ten metric captions; the figures are not
    /// passed in, so a revenue of 1500 is formatted by the caller and placed beside the text of
    /// AnalyticsRevenue.
    /// </summary>
    public static string AnalyticsRevenue => Table.Get("AnalyticsRevenue");
    public static string AnalyticsOrders => Table.Get("AnalyticsOrders");
    public static string AnalyticsAvgCheck => Table.Get("AnalyticsAvgCheck");
    public static string AnalyticsCancelled => Table.Get("AnalyticsCancelled");
    public static string AnalyticsRefunds => Table.Get("AnalyticsRefunds");
    public static string AnalyticsTips => Table.Get("AnalyticsTips");
    public static string AnalyticsDelivery => Table.Get("AnalyticsDelivery");
    public static string AnalyticsPurchases => Table.Get("AnalyticsPurchases");
    public static string AnalyticsGrossProfit => Table.Get("AnalyticsGrossProfit");
    public static string AnalyticsFoodCost => Table.Get("AnalyticsFoodCost");
    public static string AnalyticsRevenueByDay => Table.Get("AnalyticsRevenueByDay");
    public static string AnalyticsChannels => Table.Get("AnalyticsChannels");
    public static string AnalyticsPayments => Table.Get("AnalyticsPayments");
    public static string AnalyticsTopDishes => Table.Get("AnalyticsTopDishes");
    /// <summary>
    /// Six channel captions follow AnalyticsChannels with AnalyticsChannelOther last, giving the
    /// caller a text for a channel that has no key of its own.
    /// </summary>
    public static string AnalyticsChannelDineIn => Table.Get("AnalyticsChannelDineIn");
    public static string AnalyticsChannelDelivery => Table.Get("AnalyticsChannelDelivery");
    public static string AnalyticsChannelPickup => Table.Get("AnalyticsChannelPickup");
    public static string AnalyticsChannelGlovo => Table.Get("AnalyticsChannelGlovo");
    public static string AnalyticsChannelWolt => Table.Get("AnalyticsChannelWolt");
    public static string AnalyticsChannelOther => Table.Get("AnalyticsChannelOther");
    /// <summary>
    /// The four Pay keys are distinct from LocPayments and LocOnlinePayments in the location
    /// editor, so editing one group's wording does not touch the other.
    /// </summary>
    public static string AnalyticsPayCash => Table.Get("AnalyticsPayCash");
    public static string AnalyticsPayCard => Table.Get("AnalyticsPayCard");
    public static string AnalyticsPayOnline => Table.Get("AnalyticsPayOnline");
    public static string AnalyticsPayUnknown => Table.Get("AnalyticsPayUnknown");
    /// <summary>
    /// There are three WebOnlyNote keys, for Codes, Analytics and Staff; each is its own key, so
    /// wording changed in one stays unchanged in the others.
    /// </summary>
    public static string AnalyticsWebOnlyNote => Table.Get("AnalyticsWebOnlyNote");
    /// <summary>
    /// AnalyticsPeriodToday is declared after the other period keys, and AllKeys and Keys keep that
    /// position, so the five period keys are not adjacent in any of the three lists.
    /// </summary>
    public static string AnalyticsPeriodToday => Table.Get("AnalyticsPeriodToday");
    public static string AnalyticsTodayByHour => Table.Get("AnalyticsTodayByHour");

    /// <summary>
    /// Unlike the properties, this method takes a value and calls Table.Format with a new
    /// one-element array pairing the name "time" with the argument, so AnalyticsCompareTitle(t)
    /// passes [("time", t)]. The parameter is object, so a DateTime, a string or null all compile,
    /// a value type is boxed, and a fresh array is allocated on every call. How the value becomes
    /// text is decided inside Table.Format, not here.
    /// </summary>
    public static string AnalyticsCompareTitle(object time) =>
        Table.Format("AnalyticsCompareTitle", new (string, object)[] { ("time", time) });

    /// <summary>
    /// AnalyticsCompareToday, AnalyticsCompareWeekAgo and AnalyticsCompareYearAgo are plain
    /// captions read by Get; of the compare keys only the title receives a value.
    /// </summary>
    public static string AnalyticsCompareToday => Table.Get("AnalyticsCompareToday");
    public static string AnalyticsCompareWeekAgo => Table.Get("AnalyticsCompareWeekAgo");
    public static string AnalyticsCompareYearAgo => Table.Get("AnalyticsCompareYearAgo");
    public static string AnalyticsCompareHint => Table.Get("AnalyticsCompareHint");
    public static string AnalyticsCompareEarly => Table.Get("AnalyticsCompareEarly");
    public static string AnalyticsFullDay => Table.Get("AnalyticsFullDay");
    public static string AnalyticsForecast => Table.Get("AnalyticsForecast");
    public static string AnalyticsForecastHint => Table.Get("AnalyticsForecastHint");
    public static string AnalyticsDiscounts => Table.Get("AnalyticsDiscounts");

    /// <summary>
    /// Two values go to Table.Format, each paired with its own name, n first and pct second.
    /// AnalyticsDiscountsLine(4, 12.5) builds [("n", 4), ("pct", 12.5)], boxing the int and the
    /// double. The value is passed as given, so whether a caller sends 12.5 or 0.125 for a
    /// percentage is settled between the caller and the stored text; nothing here checks it.
    /// </summary>
    public static string AnalyticsDiscountsLine(object n, object pct) =>
        Table.Format("AnalyticsDiscountsLine", new (string, object)[] { ("n", n), ("pct", pct) });

    /// <summary>
    /// AnalyticsServiceCharge is the caption read by Get, while AnalyticsServiceLine below is the
    /// separate key that receives a value.
    /// </summary>
    public static string AnalyticsServiceCharge => Table.Get("AnalyticsServiceCharge");

    /// <summary>
    /// Only one value, named "n", is passed: AnalyticsServiceLine(7) builds [("n", 7)].
    /// AnalyticsDiscountsLine and AnalyticsStaffLine also use the name "n", but each call sends its
    /// own array with its own key, so the shared name links nothing across them.
    /// </summary>
    public static string AnalyticsServiceLine(object n) =>
        Table.Format("AnalyticsServiceLine", new (string, object)[] { ("n", n) });

    /// <summary>
    /// AnalyticsStaffNone is a plain text the caller can read instead of AnalyticsStaffLine when
    /// there are no rows to show; the choice between them is not made here.
    /// </summary>
    public static string AnalyticsStaffSales => Table.Get("AnalyticsStaffSales");
    public static string AnalyticsStaffNone => Table.Get("AnalyticsStaffNone");

    /// <summary>
    /// AnalyticsStaffLine(12, 850) builds [("n", 12), ("avg", 850)] and passes it with the key
    /// "AnalyticsStaffLine"; no average is computed here, so avg must arrive already worked out.
    /// These value-taking members are methods and cannot be read as properties, yet their keys
    /// still appear in AllKeys and Keys like every other key.
    /// </summary>
    public static string AnalyticsStaffLine(object n, object avg) =>
        Table.Format("AnalyticsStaffLine", new (string, object)[] { ("n", n), ("avg", avg) });

    /// <summary>
    /// The Customers keys, eleven from CustomersTitle to CustomersCall, hold captions and messages
    /// only; CustomersOrders, CustomersSpent and CustomersLastOrder receive no figures, and
    /// CustomersNoName is the text a caller reads when a customer has no name.
    /// </summary>
    public static string CustomersTitle => Table.Get("CustomersTitle");
    public static string CustomersSearch => Table.Get("CustomersSearch");
    /// <summary>
    /// CustomersEmpty and CustomersNothingFound are separate keys, so the caller tells a list with
    /// zero customers apart from a search with zero matches by reading one or the other.
    /// </summary>
    public static string CustomersEmpty => Table.Get("CustomersEmpty");
    public static string CustomersNothingFound => Table.Get("CustomersNothingFound");
    public static string CustomersNoName => Table.Get("CustomersNoName");
    public static string CustomersOrders => Table.Get("CustomersOrders");
    public static string CustomersSpent => Table.Get("CustomersSpent");
    public static string CustomersLastOrder => Table.Get("CustomersLastOrder");
    public static string CustomersCancelled => Table.Get("CustomersCancelled");
    public static string CustomersAddedManually => Table.Get("CustomersAddedManually");
    public static string CustomersCall => Table.Get("CustomersCall");
    /// <summary>
    /// The Staff run, from StaffTitle to StaffExternalRecord, is the largest block of plain
    /// properties; none takes a value, so the dates and counts beside StaffSince, StaffLateCount
    /// and StaffMissedCount come from the caller.
    /// </summary>
    public static string StaffTitle => Table.Get("StaffTitle");
    public static string StaffSearch => Table.Get("StaffSearch");
    public static string StaffEmpty => Table.Get("StaffEmpty");
    public static string StaffNothingFound => Table.Get("StaffNothingFound");
    public static string StaffTabList => Table.Get("StaffTabList");
    public static string StaffTabTimesheet => Table.Get("StaffTabTimesheet");
    public static string StaffFilterAll => Table.Get("StaffFilterAll");
    public static string StaffFilterOnShift => Table.Get("StaffFilterOnShift");
    public static string StaffFilterBlocked => Table.Get("StaffFilterBlocked");
    /// <summary>
    /// StaffOnShift, StaffOffShift and StaffOnBreak are status keys, while StaffFilterOnShift above
    /// is a different key used as a filter caption; changing one of the two OnShift texts leaves
    /// the other unchanged.
    /// </summary>
    public static string StaffOnShift => Table.Get("StaffOnShift");
    public static string StaffOffShift => Table.Get("StaffOffShift");
    public static string StaffOnBreak => Table.Get("StaffOnBreak");
    public static string StaffBlocked => Table.Get("StaffBlocked");
    public static string StaffNoLogin => Table.Get("StaffNoLogin");
    public static string StaffSince => Table.Get("StaffSince");
    /// <summary>
    /// StaffRole is a separate key from Role near AccountTitle, so the two role captions can
    /// differ; the five StaffRole keys after it are one per role, and a role without its own key
    /// has nothing here to read.
    /// </summary>
    public static string StaffRole => Table.Get("StaffRole");
    public static string StaffRoleManager => Table.Get("StaffRoleManager");
    public static string StaffRoleWaiter => Table.Get("StaffRoleWaiter");
    public static string StaffRoleCook => Table.Get("StaffRoleCook");
    public static string StaffRoleCourier => Table.Get("StaffRoleCourier");
    public static string StaffRoleMaster => Table.Get("StaffRoleMaster");
    public static string StaffCardTitle => Table.Get("StaffCardTitle");
    /// <summary>
    /// StaffCopyEmail and StaffCopyPassword are actions, StaffEmailCopied and StaffPasswordCopied
    /// the messages after them; none of the four carries the email or password itself.
    /// </summary>
    public static string StaffWrite => Table.Get("StaffWrite");
    public static string StaffCopyEmail => Table.Get("StaffCopyEmail");
    public static string StaffEmailCopied => Table.Get("StaffEmailCopied");
    public static string StaffPasswordCopied => Table.Get("StaffPasswordCopied");
    public static string StaffTodayShift => Table.Get("StaffTodayShift");
    public static string StaffNoShiftToday => Table.Get("StaffNoShiftToday");
    public static string StaffMonthTotals => Table.Get("StaffMonthTotals");
    public static string StaffPlannedHours => Table.Get("StaffPlannedHours");
    public static string StaffActualHours => Table.Get("StaffActualHours");
    public static string StaffLateCount => Table.Get("StaffLateCount");
    public static string StaffMissedCount => Table.Get("StaffMissedCount");
    public static string StaffOpenCount => Table.Get("StaffOpenCount");
    /// <summary>
    /// StaffHoursUnit, StaffMinutesUnit and StaffShiftsUnit are unit words with no number; a total
    /// of 160 hours is shown by the caller as its own 160 beside this text, and no singular or
    /// plural choice is made here.
    /// </summary>
    public static string StaffHoursUnit => Table.Get("StaffHoursUnit");
    public static string StaffMinutesUnit => Table.Get("StaffMinutesUnit");
    public static string StaffShiftsUnit => Table.Get("StaffShiftsUnit");
    public static string StaffNoTimesheet => Table.Get("StaffNoTimesheet");
    /// <summary>
    /// The invite captions run from StaffInvite to StaffCopyPassword; StaffCreate with StaffCreated
    /// and StaffSendInvite with StaffInviteSent are action-and-result pairs, each side its own key.
    /// </summary>
    public static string StaffInvite => Table.Get("StaffInvite");
    public static string StaffInviteTitle => Table.Get("StaffInviteTitle");
    public static string StaffInviteName => Table.Get("StaffInviteName");
    public static string StaffInviteEmail => Table.Get("StaffInviteEmail");
    public static string StaffInviteHasLogin => Table.Get("StaffInviteHasLogin");
    public static string StaffInviteHasLoginHint => Table.Get("StaffInviteHasLoginHint");
    public static string StaffInvitePassword => Table.Get("StaffInvitePassword");
    /// <summary>
    /// StaffGeneratePassword is a caption only; no password is generated or checked in this class.
    /// </summary>
    public static string StaffGeneratePassword => Table.Get("StaffGeneratePassword");
    public static string StaffCreate => Table.Get("StaffCreate");
    public static string StaffCreated => Table.Get("StaffCreated");
    public static string StaffSendInvite => Table.Get("StaffSendInvite");
    public static string StaffInviteSent => Table.Get("StaffInviteSent");
    public static string StaffCopyPassword => Table.Get("StaffCopyPassword");
    /// <summary>
    /// StaffBlock, StaffUnblock and their two confirm keys are four separate keys; the caller picks
    /// the pair by the member's current state, which is never passed here.
    /// </summary>
    public static string StaffBlock => Table.Get("StaffBlock");
    public static string StaffUnblock => Table.Get("StaffUnblock");
    public static string StaffBlockConfirm => Table.Get("StaffBlockConfirm");
    public static string StaffUnblockConfirm => Table.Get("StaffUnblockConfirm");
    public static string StaffRemove => Table.Get("StaffRemove");
    public static string StaffRemoveConfirm => Table.Get("StaffRemoveConfirm");
    public static string StaffUnreturnedProperty => Table.Get("StaffUnreturnedProperty");
    /// <summary>
    /// The StaffErr keys are one message per failure kind, from StaffErrWeakPassword to
    /// StaffErrGeneric, with StaffAttachExisting and StaffAttachHint between them; mapping a
    /// failure to a key happens in the caller, with StaffErrGeneric as the text for a failure that
    /// has no specific key.
    /// </summary>
    public static string StaffErrWeakPassword => Table.Get("StaffErrWeakPassword");
    public static string StaffErrInvalidEmail => Table.Get("StaffErrInvalidEmail");
    public static string StaffErrEmailAlreadyEmployee => Table.Get("StaffErrEmailAlreadyEmployee");
    public static string StaffErrEmailRegistered => Table.Get("StaffErrEmailRegistered");
    public static string StaffAttachExisting => Table.Get("StaffAttachExisting");
    public static string StaffAttachHint => Table.Get("StaffAttachHint");
    public static string StaffErrLimit => Table.Get("StaffErrLimit");
    public static string StaffErrCannotAddSelf => Table.Get("StaffErrCannotAddSelf");
    public static string StaffErrOwnerOnly => Table.Get("StaffErrOwnerOnly");
    public static string StaffErrNoLogin => Table.Get("StaffErrNoLogin");
    public static string StaffErrMailFailed => Table.Get("StaffErrMailFailed");
    public static string StaffErrGeneric => Table.Get("StaffErrGeneric");
    public static string StaffManagerNote => Table.Get("StaffManagerNote");
    public static string StaffWebOnlyNote => Table.Get("StaffWebOnlyNote");
    public static string StaffExternalRecord => Table.Get("StaffExternalRecord");
    /// <summary>
    /// The three Sip keys are plain texts like the rest; SipGrantPermission is separate from
    /// QrGrantPermission, so the two permission buttons can carry different wording.
    /// </summary>
    public static string SipTitle => Table.Get("SipTitle");
    public static string SipMicPermission => Table.Get("SipMicPermission");
    public static string SipGrantPermission => Table.Get("SipGrantPermission");
    /// <summary>
    /// Each of the three mode kinds has a Title key and a Desc key, so a picker showing all three
    /// reads six properties plus ModePickerTitle.
    /// </summary>
    public static string ModePickerTitle => Table.Get("ModePickerTitle");
    public static string ModeRestaurantTitle => Table.Get("ModeRestaurantTitle");
    public static string ModeRestaurantDesc => Table.Get("ModeRestaurantDesc");
    public static string ModeSalonTitle => Table.Get("ModeSalonTitle");
    public static string ModeSalonDesc => Table.Get("ModeSalonDesc");
    public static string ModeShopTitle => Table.Get("ModeShopTitle");
    public static string ModeShopDesc => Table.Get("ModeShopDesc");
    /// <summary>
    /// ModeSwitchMode is the last declared key and also the last entry of AllKeys and the last
    /// constant in Keys; a new key added after it goes at the end of all three.
    /// </summary>
    public static string ModeSwitchMode => Table.Get("ModeSwitchMode");

    /// <summary>
    /// AllKeys lists every key once, in the same order as the members above, including the four
    /// keys read through Table.Format. Its entries are literals rather than references to Keys, so
    /// each key's spelling appears here on its own. As a static field it is built by the same type
    /// initializer as Table, after Table because it is declared later. The trailing comma after the
    /// last entry is legal in a C# array initializer and lets a new key be appended on its own
    /// line.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        "AppTitle", "NavMenu", "NavLabels", "NavCodes", "NavLocations", "NavOrders", "NavAccount",
        "Save", "Cancel", "Delete", "Add", "Edit", "Close", "Done", "Retry", "Loading", "Saving",
        "Search", "Confirm", "ConfirmDelete", "NoNetwork", "SavedToast", "Email", "Password",
        "SignIn", "SignOut", "SignInWithQr", "SignInFailed", "QrSignInTitle", "QrCameraPermNeeded",
        "QrGrantPermission", "QrEnterManually", "QrUseScanner", "QrEnterCodeTitle", "QrCodeLabel",
        "QrPinLabel", "QrAlignHint", "QrPinRequired", "QrInvalidPin", "QrExpired", "QrNotFound",
        "QrNotConnected", "ChooseLocation", "NoLocations", "MenuTitle", "AddDish", "AddCategory",
        "EmptyMenu", "Uncategorized", "Active", "Paused", "Archived", "Price", "SoldOut86",
        "Sold86Now", "Sold86Eod", "Sold86Tomorrow", "Sold86Clear", "StoplistTitle", "MoveUp",
        "MoveDown", "DeleteDish", "MoveToCategory", "AllDishes", "CustomMenu", "NewCustomMenu",
        "EditCustomMenuTitle", "CustomMenuName", "PickDishes", "PickingPrefix", "SelectedCount",
        "DishesInMenu", "DeleteCustomMenu", "IncludeInMarket", "CategoryName", "NewCategory",
        "EditCategory", "DeleteCategory", "TabBasics", "TabPhoto", "TabAvailability", "TabOptions",
        "TabRecipe", "TabMedia", "TabPricing", "TabStock", "DishName", "DishDescription",
        "DishStatus", "DishCategory", "Translations", "AutoTranslateNote", "Flags", "CookingTime",
        "Nutrition", "Calories", "Proteins", "Fats", "Carbs", "NewDish", "AddPhoto", "TakePhoto",
        "PickPhoto", "ReplacePhoto", "UploadingPhoto", "AiImprove", "AiGenerate", "AiEnhancing",
        "AiPromptHint", "AiPresets", "ApplyResult", "AiFailed", "ScheduleTitle", "ScheduleAlways",
        "HappyHour", "AddRule", "RuleDiscountPercent", "RuleAbsolutePrice", "Open", "From", "To",
        "VariantGroups", "AddVariantGroup", "AddVariant", "GroupName", "VariantName", "PriceDelta",
        "IsDefault", "Addons", "AddAddon", "TechCard", "AddComponent", "Product", "Quantity",
        "ComboSet", "AddComboItem", "TrackStock", "NoProducts", "StockUnit", "ReorderPoint",
        "ParLevelField", "BarcodeField", "ShelfLifeField", "StorageField", "StorageNone",
        "StorageFrozen", "StorageChilled", "StorageCool", "StorageAmbient", "MediaGallery",
        "AddImage", "AddVideoLink", "VideoUrl", "SetCover", "CoverBadge", "MultiLocationPrice",
        "BasePrice", "PerLocationHint", "LabelsTitle", "AddLabel", "LabelName", "LabelCategory",
        "LabelAllergen", "LabelDietary", "LabelSpecial", "GenerateIcon", "RegenerateIcon",
        "LabelDescription", "NoLabels", "LocationsTitle", "AddLocation", "NewLocation",
        "EditLocation", "LocationName", "Address", "Phone", "Currency", "Timezone", "Country",
        "ServiceCharge", "DineIn", "Delivery", "Pickup", "Reviews", "MenuLanguage", "Tips",
        "AllowCustomTip", "SuggestedTips", "CallWaiter", "OrderingDisabled", "ChargeType",
        "ChargePercentage", "ChargeFixed", "ServiceMode", "ModeTable", "ModeBar",
        "ShowCategoryMenu", "ShowPausedItems", "ShowStoplistItems", "WorkingHours", "SpecifyHours",
        "ClosedDay", "EtaMinutes", "AllowScheduled", "WhatsappOrdering", "WhatsappNumber",
        "LocationActive", "ArchiveLocation", "RestoreLocation", "OpenWebMenu", "AccountTitle",
        "Role", "CurrentPlan", "Balance", "TopUp", "Subscribe", "ChangePlan", "PerMonth", "PerYear",
        "PlanFree", "OpenInBrowser", "Language", "CodesEmpty", "CodesAdd", "CodesEdit", "CodesName",
        "CodesServiceFee", "CodesServiceFeeValue", "CodesFeeFixed", "CodesFeePercent",
        "CodesMenuLanguages", "CodesMenuLanguagesHint", "CodesBadgeCustomMenu",
        "CodesBadgeDelivery", "CodesInactive", "CodesCopyLink", "CodesShare", "CodesLinkCopied",
        "CodesWebOnlyNote", "LocTabGeneral", "LocTabContacts", "LocTabOrdering", "LocTabWeb", "LocFloorPlanHall", "LocFloorPlanHotel",
        "LocTabHours", "LocTabMarketing", "LocTabIntegrations", "LocDisplayName", "LocRegional",
        "LocLatitude", "LocLongitude", "LocSocialLinks", "LocAddLink", "LocTrackingCodes",
        "LocAddCode", "LocDomainName", "LocDomainHint", "LocPageTitle", "LocVisibility",
        "LocCookiesEnabled", "LocCardLayout", "LocAppearance", "LocAccentColor",
        "LocPageBackground", "LocFontFamily", "LocCornerStyle", "LocCornerSharp",
        "LocCornerRounded", "LocCornerPill", "LocWelcomeText", "LocImages", "LocHeroImage",
        "LocLogoImage", "LocBackgroundImage", "LocBackgroundDisplayMode", "LocBgCover",
        "LocBgRepeat", "LocScheduleExceptions", "LocScheduleExceptionsHint", "LocExceptionDate",
        "LocExceptionClosed", "LocAddException", "LocSharePlatforms", "LocPayments",
        "LocOnlinePayments", "LocConnected", "LocNotConnected", "LocNotTested", "LocConnect",
        "LocDisconnect", "LocModeTest", "LocModeLive", "LocOptional", "LocTelegramShop",
        "LocTelegramBotToken", "LocTelegramBotUsername", "LocEnabled", "LocKiosk",
        "LocKioskRequirePayment", "LocKioskPayAtCounter", "LocKioskAskName", "LocKioskTipPrompt",
        "LocKioskIdleTimeout", "LocKioskExitPin", "LocMarketplace", "LocMpSupplierShop",
        "LocMpEmbedding", "LocMoreIntegrations", "LocMoreIntegrationsHint", "LocGoogleBusiness",
        "LocAdMonitor", "TasksTitle", "TasksQuickAddHint", "TasksEmpty", "TasksSectionOpen",
        "TasksSectionDoing", "TasksSectionDone", "TasksViewList", "TasksViewKanban",
        "TasksHideDone", "TasksRefresh", "TasksEditorTitle", "TasksFieldTitle", "TasksFieldNote",
        "TasksFieldTags", "TasksManageTags", "TasksPriority", "TasksPriorityNormal",
        "TasksPriorityHigh", "TasksDueDate", "TasksClearDate", "TasksMoveToDoing",
        "TasksMoveToDone", "TasksReopen", "TasksTagManagerTitle", "TasksTagName", "TasksAddTag",
        "TasksColor", "TasksNoTags", "TasksFilterByTag", "AnalyticsTitle", "AnalyticsPeriod7d",
        "AnalyticsPeriod30d", "AnalyticsPeriod90d", "AnalyticsPeriod12m", "AnalyticsAllLocations",
        "AnalyticsEmpty", "AnalyticsRevenue", "AnalyticsOrders", "AnalyticsAvgCheck",
        "AnalyticsCancelled", "AnalyticsRefunds", "AnalyticsTips", "AnalyticsDelivery",
        "AnalyticsPurchases", "AnalyticsGrossProfit", "AnalyticsFoodCost", "AnalyticsRevenueByDay",
        "AnalyticsChannels", "AnalyticsPayments", "AnalyticsTopDishes", "AnalyticsChannelDineIn",
        "AnalyticsChannelDelivery", "AnalyticsChannelPickup", "AnalyticsChannelGlovo",
        "AnalyticsChannelWolt", "AnalyticsChannelOther", "AnalyticsPayCash", "AnalyticsPayCard",
        "AnalyticsPayOnline", "AnalyticsPayUnknown", "AnalyticsWebOnlyNote",
        "AnalyticsPeriodToday", "AnalyticsTodayByHour", "AnalyticsCompareTitle",
        "AnalyticsCompareToday", "AnalyticsCompareWeekAgo", "AnalyticsCompareYearAgo",
        "AnalyticsCompareHint", "AnalyticsCompareEarly", "AnalyticsFullDay", "AnalyticsForecast",
        "AnalyticsForecastHint", "AnalyticsDiscounts", "AnalyticsDiscountsLine",
        "AnalyticsServiceCharge", "AnalyticsServiceLine", "AnalyticsStaffSales",
        "AnalyticsStaffNone", "AnalyticsStaffLine", "CustomersTitle", "CustomersSearch",
        "CustomersEmpty", "CustomersNothingFound", "CustomersNoName", "CustomersOrders",
        "CustomersSpent", "CustomersLastOrder", "CustomersCancelled", "CustomersAddedManually",
        "CustomersCall", "StaffTitle", "StaffSearch", "StaffEmpty", "StaffNothingFound",
        "StaffTabList", "StaffTabTimesheet", "StaffFilterAll", "StaffFilterOnShift",
        "StaffFilterBlocked", "StaffOnShift", "StaffOffShift", "StaffOnBreak", "StaffBlocked",
        "StaffNoLogin", "StaffSince", "StaffRole", "StaffRoleManager", "StaffRoleWaiter",
        "StaffRoleCook", "StaffRoleCourier", "StaffRoleMaster", "StaffCardTitle", "StaffWrite",
        "StaffCopyEmail", "StaffEmailCopied", "StaffPasswordCopied", "StaffTodayShift",
        "StaffNoShiftToday", "StaffMonthTotals", "StaffPlannedHours", "StaffActualHours",
        "StaffLateCount", "StaffMissedCount", "StaffOpenCount", "StaffHoursUnit",
        "StaffMinutesUnit", "StaffShiftsUnit", "StaffNoTimesheet", "StaffInvite",
        "StaffInviteTitle", "StaffInviteName", "StaffInviteEmail", "StaffInviteHasLogin",
        "StaffInviteHasLoginHint", "StaffInvitePassword", "StaffGeneratePassword", "StaffCreate",
        "StaffCreated", "StaffSendInvite", "StaffInviteSent", "StaffCopyPassword", "StaffBlock",
        "StaffUnblock", "StaffBlockConfirm", "StaffUnblockConfirm", "StaffRemove",
        "StaffRemoveConfirm", "StaffUnreturnedProperty", "StaffErrWeakPassword",
        "StaffErrInvalidEmail", "StaffErrEmailAlreadyEmployee", "StaffErrEmailRegistered",
        "StaffAttachExisting", "StaffAttachHint", "StaffErrLimit", "StaffErrCannotAddSelf",
        "StaffErrOwnerOnly", "StaffErrNoLogin", "StaffErrMailFailed", "StaffErrGeneric",
        "StaffManagerNote", "StaffWebOnlyNote", "StaffExternalRecord", "SipTitle",
        "SipMicPermission", "SipGrantPermission", "ModePickerTitle", "ModeRestaurantTitle",
        "ModeRestaurantDesc", "ModeSalonTitle", "ModeSalonDesc", "ModeShopTitle", "ModeShopDesc",
        "ModeSwitchMode",
    };

    /// <summary>
    /// Keys repeats every key as a const string, 484 constants, one per property or method above.
    /// Constants are copied by the compiler into the code that uses them, so reading Keys.Save
    /// never runs BusinessStrings' type initializer, and a changed value reaches other assemblies
    /// only after they are rebuilt. Constants also work in switch case labels and attribute
    /// arguments, where the properties cannot. Keys.QrExpired, nameof(BusinessStrings.QrExpired)
    /// and the literal passed to Table.Get are all "QrExpired".
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// Inside Keys a simple name such as AppTitle refers to this constant, not to the outer
        /// property of the same name, because the nested scope is searched first; code here that
        /// needs the text must write BusinessStrings.AppTitle.
        /// </summary>
        public const string AppTitle = "AppTitle";
        public const string NavMenu = "NavMenu";
        public const string NavLabels = "NavLabels";
        public const string NavCodes = "NavCodes";
        public const string NavLocations = "NavLocations";
        public const string NavOrders = "NavOrders";
        public const string NavAccount = "NavAccount";
        /// <summary>
        /// The constants keep the same grouping and order as the properties, common actions after
        /// the navigation keys; a constant's position has no effect on its value.
        /// </summary>
        public const string Save = "Save";
        public const string Cancel = "Cancel";
        public const string Delete = "Delete";
        public const string Add = "Add";
        public const string Edit = "Edit";
        public const string Close = "Close";
        public const string Done = "Done";
        public const string Retry = "Retry";
        public const string Loading = "Loading";
        public const string Saving = "Saving";
        public const string Search = "Search";
        public const string Confirm = "Confirm";
        public const string ConfirmDelete = "ConfirmDelete";
        public const string NoNetwork = "NoNetwork";
        public const string SavedToast = "SavedToast";
        public const string Email = "Email";
        public const string Password = "Password";
        public const string SignIn = "SignIn";
        public const string SignOut = "SignOut";
        public const string SignInWithQr = "SignInWithQr";
        public const string SignInFailed = "SignInFailed";
        public const string QrSignInTitle = "QrSignInTitle";
        public const string QrCameraPermNeeded = "QrCameraPermNeeded";
        public const string QrGrantPermission = "QrGrantPermission";
        public const string QrEnterManually = "QrEnterManually";
        public const string QrUseScanner = "QrUseScanner";
        public const string QrEnterCodeTitle = "QrEnterCodeTitle";
        public const string QrCodeLabel = "QrCodeLabel";
        public const string QrPinLabel = "QrPinLabel";
        public const string QrAlignHint = "QrAlignHint";
        public const string QrPinRequired = "QrPinRequired";
        public const string QrInvalidPin = "QrInvalidPin";
        public const string QrExpired = "QrExpired";
        public const string QrNotFound = "QrNotFound";
        public const string QrNotConnected = "QrNotConnected";
        public const string ChooseLocation = "ChooseLocation";
        public const string NoLocations = "NoLocations";
        public const string MenuTitle = "MenuTitle";
        public const string AddDish = "AddDish";
        public const string AddCategory = "AddCategory";
        public const string EmptyMenu = "EmptyMenu";
        public const string Uncategorized = "Uncategorized";
        public const string Active = "Active";
        public const string Paused = "Paused";
        public const string Archived = "Archived";
        public const string Price = "Price";
        public const string SoldOut86 = "SoldOut86";
        public const string Sold86Now = "Sold86Now";
        public const string Sold86Eod = "Sold86Eod";
        public const string Sold86Tomorrow = "Sold86Tomorrow";
        public const string Sold86Clear = "Sold86Clear";
        public const string StoplistTitle = "StoplistTitle";
        public const string MoveUp = "MoveUp";
        public const string MoveDown = "MoveDown";
        public const string DeleteDish = "DeleteDish";
        public const string MoveToCategory = "MoveToCategory";
        public const string AllDishes = "AllDishes";
        public const string CustomMenu = "CustomMenu";
        public const string NewCustomMenu = "NewCustomMenu";
        public const string EditCustomMenuTitle = "EditCustomMenuTitle";
        public const string CustomMenuName = "CustomMenuName";
        public const string PickDishes = "PickDishes";
        public const string PickingPrefix = "PickingPrefix";
        public const string SelectedCount = "SelectedCount";
        public const string DishesInMenu = "DishesInMenu";
        public const string DeleteCustomMenu = "DeleteCustomMenu";
        public const string IncludeInMarket = "IncludeInMarket";
        public const string CategoryName = "CategoryName";
        public const string NewCategory = "NewCategory";
        public const string EditCategory = "EditCategory";
        public const string DeleteCategory = "DeleteCategory";
        public const string TabBasics = "TabBasics";
        public const string TabPhoto = "TabPhoto";
        public const string TabAvailability = "TabAvailability";
        public const string TabOptions = "TabOptions";
        public const string TabRecipe = "TabRecipe";
        public const string TabMedia = "TabMedia";
        public const string TabPricing = "TabPricing";
        public const string TabStock = "TabStock";
        public const string DishName = "DishName";
        public const string DishDescription = "DishDescription";
        public const string DishStatus = "DishStatus";
        public const string DishCategory = "DishCategory";
        public const string Translations = "Translations";
        public const string AutoTranslateNote = "AutoTranslateNote";
        public const string Flags = "Flags";
        public const string CookingTime = "CookingTime";
        public const string Nutrition = "Nutrition";
        public const string Calories = "Calories";
        public const string Proteins = "Proteins";
        public const string Fats = "Fats";
        public const string Carbs = "Carbs";
        public const string NewDish = "NewDish";
        public const string AddPhoto = "AddPhoto";
        public const string TakePhoto = "TakePhoto";
        public const string PickPhoto = "PickPhoto";
        public const string ReplacePhoto = "ReplacePhoto";
        public const string UploadingPhoto = "UploadingPhoto";
        public const string AiImprove = "AiImprove";
        public const string AiGenerate = "AiGenerate";
        public const string AiEnhancing = "AiEnhancing";
        public const string AiPromptHint = "AiPromptHint";
        public const string AiPresets = "AiPresets";
        public const string ApplyResult = "ApplyResult";
        public const string AiFailed = "AiFailed";
        public const string ScheduleTitle = "ScheduleTitle";
        public const string ScheduleAlways = "ScheduleAlways";
        public const string HappyHour = "HappyHour";
        public const string AddRule = "AddRule";
        public const string RuleDiscountPercent = "RuleDiscountPercent";
        public const string RuleAbsolutePrice = "RuleAbsolutePrice";
        public const string Open = "Open";
        public const string From = "From";
        public const string To = "To";
        public const string VariantGroups = "VariantGroups";
        public const string AddVariantGroup = "AddVariantGroup";
        public const string AddVariant = "AddVariant";
        public const string GroupName = "GroupName";
        public const string VariantName = "VariantName";
        public const string PriceDelta = "PriceDelta";
        public const string IsDefault = "IsDefault";
        public const string Addons = "Addons";
        public const string AddAddon = "AddAddon";
        public const string TechCard = "TechCard";
        public const string AddComponent = "AddComponent";
        public const string Product = "Product";
        public const string Quantity = "Quantity";
        public const string ComboSet = "ComboSet";
        public const string AddComboItem = "AddComboItem";
        public const string TrackStock = "TrackStock";
        public const string NoProducts = "NoProducts";
        public const string StockUnit = "StockUnit";
        public const string ReorderPoint = "ReorderPoint";
        public const string ParLevelField = "ParLevelField";
        public const string BarcodeField = "BarcodeField";
        public const string ShelfLifeField = "ShelfLifeField";
        public const string StorageField = "StorageField";
        public const string StorageNone = "StorageNone";
        public const string StorageFrozen = "StorageFrozen";
        public const string StorageChilled = "StorageChilled";
        public const string StorageCool = "StorageCool";
        public const string StorageAmbient = "StorageAmbient";
        public const string MediaGallery = "MediaGallery";
        public const string AddImage = "AddImage";
        public const string AddVideoLink = "AddVideoLink";
        public const string VideoUrl = "VideoUrl";
        public const string SetCover = "SetCover";
        public const string CoverBadge = "CoverBadge";
        public const string MultiLocationPrice = "MultiLocationPrice";
        public const string BasePrice = "BasePrice";
        public const string PerLocationHint = "PerLocationHint";
        public const string LabelsTitle = "LabelsTitle";
        public const string AddLabel = "AddLabel";
        public const string LabelName = "LabelName";
        public const string LabelCategory = "LabelCategory";
        public const string LabelAllergen = "LabelAllergen";
        public const string LabelDietary = "LabelDietary";
        public const string LabelSpecial = "LabelSpecial";
        public const string GenerateIcon = "GenerateIcon";
        public const string RegenerateIcon = "RegenerateIcon";
        public const string LabelDescription = "LabelDescription";
        public const string NoLabels = "NoLabels";
        public const string LocationsTitle = "LocationsTitle";
        public const string AddLocation = "AddLocation";
        public const string NewLocation = "NewLocation";
        public const string EditLocation = "EditLocation";
        public const string LocationName = "LocationName";
        public const string Address = "Address";
        public const string Phone = "Phone";
        public const string Currency = "Currency";
        public const string Timezone = "Timezone";
        public const string Country = "Country";
        public const string ServiceCharge = "ServiceCharge";
        public const string DineIn = "DineIn";
        public const string Delivery = "Delivery";
        public const string Pickup = "Pickup";
        public const string Reviews = "Reviews";
        public const string MenuLanguage = "MenuLanguage";
        public const string Tips = "Tips";
        public const string AllowCustomTip = "AllowCustomTip";
        public const string SuggestedTips = "SuggestedTips";
        public const string CallWaiter = "CallWaiter";
        public const string OrderingDisabled = "OrderingDisabled";
        public const string ChargeType = "ChargeType";
        public const string ChargePercentage = "ChargePercentage";
        public const string ChargeFixed = "ChargeFixed";
        public const string ServiceMode = "ServiceMode";
        public const string ModeTable = "ModeTable";
        public const string ModeBar = "ModeBar";
        public const string ShowCategoryMenu = "ShowCategoryMenu";
        public const string ShowPausedItems = "ShowPausedItems";
        public const string ShowStoplistItems = "ShowStoplistItems";
        public const string WorkingHours = "WorkingHours";
        public const string SpecifyHours = "SpecifyHours";
        public const string ClosedDay = "ClosedDay";
        public const string EtaMinutes = "EtaMinutes";
        public const string AllowScheduled = "AllowScheduled";
        public const string WhatsappOrdering = "WhatsappOrdering";
        public const string WhatsappNumber = "WhatsappNumber";
        public const string LocationActive = "LocationActive";
        public const string ArchiveLocation = "ArchiveLocation";
        public const string RestoreLocation = "RestoreLocation";
        public const string OpenWebMenu = "OpenWebMenu";
        public const string AccountTitle = "AccountTitle";
        public const string Role = "Role";
        public const string CurrentPlan = "CurrentPlan";
        public const string Balance = "Balance";
        public const string TopUp = "TopUp";
        public const string Subscribe = "Subscribe";
        public const string ChangePlan = "ChangePlan";
        public const string PerMonth = "PerMonth";
        public const string PerYear = "PerYear";
        public const string PlanFree = "PlanFree";
        public const string OpenInBrowser = "OpenInBrowser";
        public const string Language = "Language";
        public const string CodesEmpty = "CodesEmpty";
        public const string CodesAdd = "CodesAdd";
        public const string CodesEdit = "CodesEdit";
        public const string CodesName = "CodesName";
        public const string CodesServiceFee = "CodesServiceFee";
        public const string CodesServiceFeeValue = "CodesServiceFeeValue";
        public const string CodesFeeFixed = "CodesFeeFixed";
        public const string CodesFeePercent = "CodesFeePercent";
        public const string CodesMenuLanguages = "CodesMenuLanguages";
        public const string CodesMenuLanguagesHint = "CodesMenuLanguagesHint";
        public const string CodesBadgeCustomMenu = "CodesBadgeCustomMenu";
        public const string CodesBadgeDelivery = "CodesBadgeDelivery";
        public const string CodesInactive = "CodesInactive";
        public const string CodesCopyLink = "CodesCopyLink";
        public const string CodesShare = "CodesShare";
        public const string CodesLinkCopied = "CodesLinkCopied";
        public const string CodesWebOnlyNote = "CodesWebOnlyNote";
        /// <summary>
        /// From here to LocAdMonitor every constant begins with Loc, but LocationsTitle,
        /// LocationName and LocationActive above begin with the same three letters, so a search on
        /// the prefix Loc also finds them.
        /// </summary>
        public const string LocTabGeneral = "LocTabGeneral";
        public const string LocTabContacts = "LocTabContacts";
        public const string LocTabOrdering = "LocTabOrdering";
        public const string LocTabWeb = "LocTabWeb";
        public const string LocFloorPlanHall = "LocFloorPlanHall";
        public const string LocFloorPlanHotel = "LocFloorPlanHotel";
        public const string LocTabHours = "LocTabHours";
        public const string LocTabMarketing = "LocTabMarketing";
        public const string LocTabIntegrations = "LocTabIntegrations";
        public const string LocDisplayName = "LocDisplayName";
        public const string LocRegional = "LocRegional";
        public const string LocLatitude = "LocLatitude";
        public const string LocLongitude = "LocLongitude";
        public const string LocSocialLinks = "LocSocialLinks";
        public const string LocAddLink = "LocAddLink";
        public const string LocTrackingCodes = "LocTrackingCodes";
        public const string LocAddCode = "LocAddCode";
        public const string LocDomainName = "LocDomainName";
        public const string LocDomainHint = "LocDomainHint";
        public const string LocPageTitle = "LocPageTitle";
        public const string LocVisibility = "LocVisibility";
        public const string LocCookiesEnabled = "LocCookiesEnabled";
        public const string LocCardLayout = "LocCardLayout";
        public const string LocAppearance = "LocAppearance";
        public const string LocAccentColor = "LocAccentColor";
        public const string LocPageBackground = "LocPageBackground";
        public const string LocFontFamily = "LocFontFamily";
        public const string LocCornerStyle = "LocCornerStyle";
        public const string LocCornerSharp = "LocCornerSharp";
        public const string LocCornerRounded = "LocCornerRounded";
        public const string LocCornerPill = "LocCornerPill";
        public const string LocWelcomeText = "LocWelcomeText";
        public const string LocImages = "LocImages";
        public const string LocHeroImage = "LocHeroImage";
        public const string LocLogoImage = "LocLogoImage";
        public const string LocBackgroundImage = "LocBackgroundImage";
        public const string LocBackgroundDisplayMode = "LocBackgroundDisplayMode";
        public const string LocBgCover = "LocBgCover";
        public const string LocBgRepeat = "LocBgRepeat";
        public const string LocScheduleExceptions = "LocScheduleExceptions";
        public const string LocScheduleExceptionsHint = "LocScheduleExceptionsHint";
        public const string LocExceptionDate = "LocExceptionDate";
        public const string LocExceptionClosed = "LocExceptionClosed";
        public const string LocAddException = "LocAddException";
        public const string LocSharePlatforms = "LocSharePlatforms";
        public const string LocPayments = "LocPayments";
        public const string LocOnlinePayments = "LocOnlinePayments";
        public const string LocConnected = "LocConnected";
        public const string LocNotConnected = "LocNotConnected";
        public const string LocNotTested = "LocNotTested";
        public const string LocConnect = "LocConnect";
        public const string LocDisconnect = "LocDisconnect";
        public const string LocModeTest = "LocModeTest";
        public const string LocModeLive = "LocModeLive";
        public const string LocOptional = "LocOptional";
        public const string LocTelegramShop = "LocTelegramShop";
        public const string LocTelegramBotToken = "LocTelegramBotToken";
        public const string LocTelegramBotUsername = "LocTelegramBotUsername";
        public const string LocEnabled = "LocEnabled";
        public const string LocKiosk = "LocKiosk";
        public const string LocKioskRequirePayment = "LocKioskRequirePayment";
        public const string LocKioskPayAtCounter = "LocKioskPayAtCounter";
        public const string LocKioskAskName = "LocKioskAskName";
        public const string LocKioskTipPrompt = "LocKioskTipPrompt";
        public const string LocKioskIdleTimeout = "LocKioskIdleTimeout";
        public const string LocKioskExitPin = "LocKioskExitPin";
        public const string LocMarketplace = "LocMarketplace";
        public const string LocMpSupplierShop = "LocMpSupplierShop";
        public const string LocMpEmbedding = "LocMpEmbedding";
        public const string LocMoreIntegrations = "LocMoreIntegrations";
        public const string LocMoreIntegrationsHint = "LocMoreIntegrationsHint";
        public const string LocGoogleBusiness = "LocGoogleBusiness";
        public const string LocAdMonitor = "LocAdMonitor";
        public const string TasksTitle = "TasksTitle";
        public const string TasksQuickAddHint = "TasksQuickAddHint";
        public const string TasksEmpty = "TasksEmpty";
        public const string TasksSectionOpen = "TasksSectionOpen";
        public const string TasksSectionDoing = "TasksSectionDoing";
        public const string TasksSectionDone = "TasksSectionDone";
        public const string TasksViewList = "TasksViewList";
        public const string TasksViewKanban = "TasksViewKanban";
        public const string TasksHideDone = "TasksHideDone";
        public const string TasksRefresh = "TasksRefresh";
        public const string TasksEditorTitle = "TasksEditorTitle";
        public const string TasksFieldTitle = "TasksFieldTitle";
        public const string TasksFieldNote = "TasksFieldNote";
        public const string TasksFieldTags = "TasksFieldTags";
        public const string TasksManageTags = "TasksManageTags";
        public const string TasksPriority = "TasksPriority";
        public const string TasksPriorityNormal = "TasksPriorityNormal";
        public const string TasksPriorityHigh = "TasksPriorityHigh";
        public const string TasksDueDate = "TasksDueDate";
        public const string TasksClearDate = "TasksClearDate";
        public const string TasksMoveToDoing = "TasksMoveToDoing";
        public const string TasksMoveToDone = "TasksMoveToDone";
        public const string TasksReopen = "TasksReopen";
        public const string TasksTagManagerTitle = "TasksTagManagerTitle";
        public const string TasksTagName = "TasksTagName";
        public const string TasksAddTag = "TasksAddTag";
        public const string TasksColor = "TasksColor";
        public const string TasksNoTags = "TasksNoTags";
        public const string TasksFilterByTag = "TasksFilterByTag";
        public const string AnalyticsTitle = "AnalyticsTitle";
        public const string AnalyticsPeriod7d = "AnalyticsPeriod7d";
        public const string AnalyticsPeriod30d = "AnalyticsPeriod30d";
        public const string AnalyticsPeriod90d = "AnalyticsPeriod90d";
        public const string AnalyticsPeriod12m = "AnalyticsPeriod12m";
        public const string AnalyticsAllLocations = "AnalyticsAllLocations";
        public const string AnalyticsEmpty = "AnalyticsEmpty";
        public const string AnalyticsRevenue = "AnalyticsRevenue";
        public const string AnalyticsOrders = "AnalyticsOrders";
        public const string AnalyticsAvgCheck = "AnalyticsAvgCheck";
        public const string AnalyticsCancelled = "AnalyticsCancelled";
        public const string AnalyticsRefunds = "AnalyticsRefunds";
        public const string AnalyticsTips = "AnalyticsTips";
        public const string AnalyticsDelivery = "AnalyticsDelivery";
        public const string AnalyticsPurchases = "AnalyticsPurchases";
        public const string AnalyticsGrossProfit = "AnalyticsGrossProfit";
        public const string AnalyticsFoodCost = "AnalyticsFoodCost";
        public const string AnalyticsRevenueByDay = "AnalyticsRevenueByDay";
        public const string AnalyticsChannels = "AnalyticsChannels";
        public const string AnalyticsPayments = "AnalyticsPayments";
        public const string AnalyticsTopDishes = "AnalyticsTopDishes";
        public const string AnalyticsChannelDineIn = "AnalyticsChannelDineIn";
        public const string AnalyticsChannelDelivery = "AnalyticsChannelDelivery";
        public const string AnalyticsChannelPickup = "AnalyticsChannelPickup";
        public const string AnalyticsChannelGlovo = "AnalyticsChannelGlovo";
        public const string AnalyticsChannelWolt = "AnalyticsChannelWolt";
        public const string AnalyticsChannelOther = "AnalyticsChannelOther";
        public const string AnalyticsPayCash = "AnalyticsPayCash";
        public const string AnalyticsPayCard = "AnalyticsPayCard";
        public const string AnalyticsPayOnline = "AnalyticsPayOnline";
        public const string AnalyticsPayUnknown = "AnalyticsPayUnknown";
        public const string AnalyticsWebOnlyNote = "AnalyticsWebOnlyNote";
        public const string AnalyticsPeriodToday = "AnalyticsPeriodToday";
        public const string AnalyticsTodayByHour = "AnalyticsTodayByHour";
        /// <summary>
        /// This constant and AnalyticsDiscountsLine, AnalyticsServiceLine and AnalyticsStaffLine
        /// below name the keys read through Table.Format; passing one of them to Table.Get instead
        /// hands over the same key without its named values.
        /// </summary>
        public const string AnalyticsCompareTitle = "AnalyticsCompareTitle";
        public const string AnalyticsCompareToday = "AnalyticsCompareToday";
        public const string AnalyticsCompareWeekAgo = "AnalyticsCompareWeekAgo";
        public const string AnalyticsCompareYearAgo = "AnalyticsCompareYearAgo";
        public const string AnalyticsCompareHint = "AnalyticsCompareHint";
        public const string AnalyticsCompareEarly = "AnalyticsCompareEarly";
        public const string AnalyticsFullDay = "AnalyticsFullDay";
        public const string AnalyticsForecast = "AnalyticsForecast";
        public const string AnalyticsForecastHint = "AnalyticsForecastHint";
        public const string AnalyticsDiscounts = "AnalyticsDiscounts";
        public const string AnalyticsDiscountsLine = "AnalyticsDiscountsLine";
        public const string AnalyticsServiceCharge = "AnalyticsServiceCharge";
        public const string AnalyticsServiceLine = "AnalyticsServiceLine";
        public const string AnalyticsStaffSales = "AnalyticsStaffSales";
        public const string AnalyticsStaffNone = "AnalyticsStaffNone";
        public const string AnalyticsStaffLine = "AnalyticsStaffLine";
        public const string CustomersTitle = "CustomersTitle";
        public const string CustomersSearch = "CustomersSearch";
        public const string CustomersEmpty = "CustomersEmpty";
        public const string CustomersNothingFound = "CustomersNothingFound";
        public const string CustomersNoName = "CustomersNoName";
        public const string CustomersOrders = "CustomersOrders";
        public const string CustomersSpent = "CustomersSpent";
        public const string CustomersLastOrder = "CustomersLastOrder";
        public const string CustomersCancelled = "CustomersCancelled";
        public const string CustomersAddedManually = "CustomersAddedManually";
        public const string CustomersCall = "CustomersCall";
        public const string StaffTitle = "StaffTitle";
        public const string StaffSearch = "StaffSearch";
        public const string StaffEmpty = "StaffEmpty";
        public const string StaffNothingFound = "StaffNothingFound";
        public const string StaffTabList = "StaffTabList";
        public const string StaffTabTimesheet = "StaffTabTimesheet";
        public const string StaffFilterAll = "StaffFilterAll";
        public const string StaffFilterOnShift = "StaffFilterOnShift";
        public const string StaffFilterBlocked = "StaffFilterBlocked";
        public const string StaffOnShift = "StaffOnShift";
        public const string StaffOffShift = "StaffOffShift";
        public const string StaffOnBreak = "StaffOnBreak";
        public const string StaffBlocked = "StaffBlocked";
        public const string StaffNoLogin = "StaffNoLogin";
        public const string StaffSince = "StaffSince";
        public const string StaffRole = "StaffRole";
        public const string StaffRoleManager = "StaffRoleManager";
        public const string StaffRoleWaiter = "StaffRoleWaiter";
        public const string StaffRoleCook = "StaffRoleCook";
        public const string StaffRoleCourier = "StaffRoleCourier";
        public const string StaffRoleMaster = "StaffRoleMaster";
        public const string StaffCardTitle = "StaffCardTitle";
        public const string StaffWrite = "StaffWrite";
        public const string StaffCopyEmail = "StaffCopyEmail";
        public const string StaffEmailCopied = "StaffEmailCopied";
        public const string StaffPasswordCopied = "StaffPasswordCopied";
        public const string StaffTodayShift = "StaffTodayShift";
        public const string StaffNoShiftToday = "StaffNoShiftToday";
        public const string StaffMonthTotals = "StaffMonthTotals";
        public const string StaffPlannedHours = "StaffPlannedHours";
        public const string StaffActualHours = "StaffActualHours";
        public const string StaffLateCount = "StaffLateCount";
        public const string StaffMissedCount = "StaffMissedCount";
        public const string StaffOpenCount = "StaffOpenCount";
        public const string StaffHoursUnit = "StaffHoursUnit";
        public const string StaffMinutesUnit = "StaffMinutesUnit";
        public const string StaffShiftsUnit = "StaffShiftsUnit";
        public const string StaffNoTimesheet = "StaffNoTimesheet";
        public const string StaffInvite = "StaffInvite";
        public const string StaffInviteTitle = "StaffInviteTitle";
        public const string StaffInviteName = "StaffInviteName";
        public const string StaffInviteEmail = "StaffInviteEmail";
        public const string StaffInviteHasLogin = "StaffInviteHasLogin";
        public const string StaffInviteHasLoginHint = "StaffInviteHasLoginHint";
        public const string StaffInvitePassword = "StaffInvitePassword";
        public const string StaffGeneratePassword = "StaffGeneratePassword";
        public const string StaffCreate = "StaffCreate";
        public const string StaffCreated = "StaffCreated";
        public const string StaffSendInvite = "StaffSendInvite";
        public const string StaffInviteSent = "StaffInviteSent";
        public const string StaffCopyPassword = "StaffCopyPassword";
        public const string StaffBlock = "StaffBlock";
        public const string StaffUnblock = "StaffUnblock";
        public const string StaffBlockConfirm = "StaffBlockConfirm";
        public const string StaffUnblockConfirm = "StaffUnblockConfirm";
        public const string StaffRemove = "StaffRemove";
        public const string StaffRemoveConfirm = "StaffRemoveConfirm";
        public const string StaffUnreturnedProperty = "StaffUnreturnedProperty";
        public const string StaffErrWeakPassword = "StaffErrWeakPassword";
        public const string StaffErrInvalidEmail = "StaffErrInvalidEmail";
        public const string StaffErrEmailAlreadyEmployee = "StaffErrEmailAlreadyEmployee";
        public const string StaffErrEmailRegistered = "StaffErrEmailRegistered";
        public const string StaffAttachExisting = "StaffAttachExisting";
        public const string StaffAttachHint = "StaffAttachHint";
        public const string StaffErrLimit = "StaffErrLimit";
        public const string StaffErrCannotAddSelf = "StaffErrCannotAddSelf";
        public const string StaffErrOwnerOnly = "StaffErrOwnerOnly";
        public const string StaffErrNoLogin = "StaffErrNoLogin";
        public const string StaffErrMailFailed = "StaffErrMailFailed";
        public const string StaffErrGeneric = "StaffErrGeneric";
        public const string StaffManagerNote = "StaffManagerNote";
        public const string StaffWebOnlyNote = "StaffWebOnlyNote";
        public const string StaffExternalRecord = "StaffExternalRecord";
        public const string SipTitle = "SipTitle";
        public const string SipMicPermission = "SipMicPermission";
        public const string SipGrantPermission = "SipGrantPermission";
        public const string ModePickerTitle = "ModePickerTitle";
        public const string ModeRestaurantTitle = "ModeRestaurantTitle";
        public const string ModeRestaurantDesc = "ModeRestaurantDesc";
        public const string ModeSalonTitle = "ModeSalonTitle";
        public const string ModeSalonDesc = "ModeSalonDesc";
        public const string ModeShopTitle = "ModeShopTitle";
        public const string ModeShopDesc = "ModeShopDesc";
        /// <summary>
        /// ModeSwitchMode closes Keys as it closes AllKeys; a key present in one list but not the
        /// other still compiles, so the two stay matched only by being edited together.
        /// </summary>
        public const string ModeSwitchMode = "ModeSwitchMode";
    }
}
