/*
 * Supplies the photo-enhance texts and formatting: a record of English defaults, a Russian set
 * built from it with `with`, id-to-label tables, and formatters for money and elapsed time.
 * ForLocale picks a set by locale prefix. Callers then fill its {name} placeholders with Fill, or
 * strip the price with DropPrice. The label lookups fall back to the id when it is missing from a
 * table, except Error, which yields null. Money comes in as micro-units and is shown with two
 * decimals: in the locale's culture for the main amount, and in the invariant culture for the
 * dollar form.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrareTec.PhotoEnhance;

/// <summary>The texts of the photo-enhance tile and window; placeholders are {name}.</summary>
public sealed record PhotoEnhanceStrings
{
    /// <summary>
    /// Every default here is the English text, and every property is init-only, so a locale set is
    /// made by copying this record with `with` and overriding some values.
    /// </summary>
    public string Title { get; init; } = "Photo enhancement";
    public string Before { get; init; } = "Before";
    public string After { get; init; } = "After";
    public string Original { get; init; } = "Original";
    public string ShowOriginal { get; init; } = "Show original";
    public string HoldHint { get; init; } = "Hold Space to see the original";
    public string OnPhoto { get; init; } = "On the photo";
    public string WhatToDo { get; init; } = "What to do";
    public string More { get; init; } = "More";
    public string Less { get; init; } = "Less";
    public string Background { get; init; } = "Background";
    public string BackgroundOwn { get; init; } = "Keep its own background";
    public string AppealWarning { get; init; } = "Changes may make the dish look different from what guests get.";
    public string PeopleConsent { get; init; } = "The people in the photo agreed to its editing";
    public string WishToggle { get; init; } = "Add a wish";
    public string WishLabel { get; init; } = "Wish";
    public string WishHint { get; init; } = "What should change (up to 300 characters)";
    public string RatioOriginal { get; init; } = "As is";
    public string ResetFrame { get; init; } = "Reset frame";
    public string Rotate { get; init; } = "Rotate";
    public string FrameOnly { get; init; } = "Only the frame changes: free.";
    public string Free { get; init; } = "free";
    public string PriceCounting { get; init; } = "Counting the price…";
    /// <summary>
    /// The {price} placeholder is filled with Fill, usually with a formatted money text.
    /// </summary>
    public string PriceBefore { get; init; } = "Price: {price}";
    public string PriceFreeBackground { get; init; } = "Background free: {left} of {total} left";
    public string Balance { get; init; } = "Balance: {amount}";
    public string TopupWeb { get; init; } = "Top up";
    public string Charged { get; init; } = "Charged: {price}";
    /// <summary>
    /// The whole text is the placeholder, so it shows the Elapsed output ("m:ss") unchanged.
    /// </summary>
    public string Elapsed { get; init; } = "{time}";
    public string Starting { get; init; } = "Starting…";
    public string Loading { get; init; } = "Loading…";
    public string Applied { get; init; } = "The new photo is on the dish.";
    public string Undo { get; init; } = "Undo";
    public string InCard { get; init; } = "In the menu";
    public string NewMark { get; init; } = "new";
    public string LegacyMark { get; init; } = "earlier";
    public string ErrorMark { get; init; } = "failed";
    public string VersionN { get; init; } = "Version {n}";
    public string VersionFree { get; init; } = "This version is yours: applying it is free.";
    public string History { get; init; } = "History";
    public string HistoryMore { get; init; } = "Load more";
    public string Details { get; init; } = "Details";
    public string DetailsModel { get; init; } = "Model: {model}";
    public string DoneOps { get; init; } = "Done: {ops}";
    public string HowResult { get; init; } = "How is the result?";
    public string RateUp { get; init; } = "Good";
    public string RateDown { get; init; } = "Not good";
    public string WhyDown { get; init; } = "What is wrong?";
    public string Thanks { get; init; } = "Thank you!";
    public string CloseConfirm { get; init; } = "The frame changes are not applied. Close anyway?";
    public string CloseConfirmOk { get; init; } = "Close";
    public string Stay { get; init; } = "Stay";
    public string TileSaveFirst { get; init; } = "Save the dish first to enhance its photo.";
    /// <summary>
    /// DropPrice turns this into "Enhance" when no price is known yet.
    /// </summary>
    public string TileEnhance { get; init; } = "Enhance · {price}";
    public string TileRunning { get; init; } = "Enhancing…";
    public string TileReady { get; init; } = "Enhanced photo is ready";
    public string TileFailed { get; init; } = "Enhancement failed";
    public string TileCanceled { get; init; } = "Enhancement canceled";
}

public static class PhotoEnhanceTexts
{
    /// <summary>
    /// One shared instance is returned to every caller that does not ask for Russian.
    /// </summary>
    private static readonly PhotoEnhanceStrings En = new();

    /// <summary>
    /// Starts as a copy of every English value and overrides only the listed ones, so texts such as
    /// HoldHint or Applied stay English in the Russian set.
    /// </summary>
    private static readonly PhotoEnhanceStrings Ru = En with
    {
        Title = "Улучшение фото", Before = "До", After = "После", Original = "Оригинал",
        Free = "бесплатно", PriceBefore = "Цена: {price}", Balance = "Баланс: {amount}", TopupWeb = "Пополнить",
        Starting = "Запуск…", Loading = "Загрузка…", Undo = "Отменить",
        TileSaveFirst = "Сначала сохраните блюдо, чтобы улучшить фото.", TileEnhance = "Улучшить · {price}",
        TileRunning = "Улучшаем…", TileReady = "Улучшенное фото готово", TileFailed = "Не удалось улучшить",
        TileCanceled = "Улучшение отменено",
    };

    /// <summary>
    /// Any locale that begins with "ru" in any case ("ru", "ru-RU", "RU") gets the Russian set.
    /// Every other locale, including an empty one, gets English.
    /// </summary>
    public static PhotoEnhanceStrings ForLocale(string locale) =>
        locale.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Replaces placeholders one value at a time, in the order given. For example, Fill("Background
    /// free: {left} of {total} left", ("left", "2"), ("total", "5")) gives "Background free: 2 of 5
    /// left". A placeholder with no value stays as literal text, and a value with no placeholder
    /// changes nothing.
    /// </summary>
    public static string Fill(string template, params (string Name, string Value)[] values) =>
        values.Aggregate(template, (t, v) => t.Replace("{" + v.Name + "}", v.Value));

    /// <summary>The label without its price: "Enhance · {price}" → "Enhance".</summary>
    public static string DropPrice(string label) =>
        Regex.Replace(label, @"\s*[·:\-–—]?\s*\{price\}\s*", " ").Trim();
}

/// <summary>Names of actions, operations, kinds, states, reasons and errors.</summary>
public static class PhotoEnhanceLabels
{
    /// <summary>
    /// Action labels by id. The paid ones carry {price}, which the caller fills with Fill or
    /// removes with DropPrice.
    /// </summary>
    private static readonly Dictionary<string, string> Actions = new()
    {
        ["tune"] = "Tune", ["cancel"] = "Cancel", ["close"] = "Close", ["run"] = "Enhance · {price}",
        ["redo_paid"] = "Redo · {price}", ["retry_paid"] = "Try again · {price}", ["redo_free"] = "Redo for free",
        ["apply"] = "Use this photo", ["keep_enhanced"] = "Keep enhanced", ["keep_original"] = "Keep the original",
        ["retry_apply"] = "Try again", ["retry_quote"] = "Try again", ["check_connection"] = "Check connection",
        ["check_differences"] = "Compare", ["compare_current"] = "Compare with the menu photo", ["continue"] = "Done",
        ["frame"] = "Frame", ["topup"] = "Top up", ["update_app"] = "Update the app", ["pick_photo"] = "Pick another photo",
        ["confirm_consent"] = "Confirm",
    };

    /// <summary>
    /// Operation ids as sent to the service. IsBackground treats every id that starts with
    /// "background_" as a background operation.
    /// </summary>
    private static readonly Dictionary<string, string> Ops = new()
    {
        ["frame"] = "Frame", ["rotate"] = "Rotate", ["light"] = "Light", ["color"] = "Colour",
        ["sharpen"] = "Sharpness", ["background_white"] = "White background",
    };

    private static readonly Dictionary<string, string> Kinds = new()
    {
        ["dish"] = "Dish", ["drink"] = "Drink", ["product"] = "Product", ["interior"] = "Interior",
    };

    /// <summary>
    /// The "ready" state maps to an empty text, so State("ready") returns "" rather than the id.
    /// </summary>
    private static readonly Dictionary<string, string> States = new()
    {
        ["no_photo"] = "Add a photo first to enhance it.", ["loading"] = "Loading…", ["starting"] = "Starting…",
        ["running"] = "Enhancing…", ["needs_review"] = "The result is ready: have a look.", ["result"] = "Done. Charged: {price}",
        ["applied"] = "The new photo is on the dish.", ["error"] = "Something went wrong.",
        ["unavailable"] = "Enhancement is not available now.", ["insufficient_funds"] = "Not enough money: {need} needed, balance {balance}.",
        ["apply_failed"] = "The photo could not be applied.", ["ready"] = "",
    };

    private static readonly Dictionary<string, string> Reasons = new()
    {
        ["looks_fake"] = "Looks fake", ["wrong_colors"] = "Wrong colours", ["cropped_badly"] = "Badly cropped", ["other"] = "Other",
    };

    /// <summary>
    /// Error codes with a text. Codes not listed here make Error return null.
    /// </summary>
    private static readonly Dictionary<string, string> Errors = new()
    {
        ["offline"] = "No connection.", ["insufficient_balance"] = "Not enough money on the balance.",
        ["no_photo"] = "The dish has no uploaded photo.", ["processing_failed"] = "The photo could not be processed.",
        ["version_not_found"] = "That version is gone.", ["nothing_to_undo"] = "There is nothing to undo.",
    };

    /// <summary>
    /// A missing id yields the id itself, so Op("crop") returns "crop". An entry that exists but is
    /// empty, such as "ready", yields "".
    /// </summary>
    private static string Of(Dictionary<string, string> table, string id) => table.GetValueOrDefault(id) ?? id;

    public static string Action(string id, string locale) => Of(Actions, id);
    public static string Op(string id, string locale) => Of(Ops, id);
    public static string Kind(string id, string locale) => Of(Kinds, id);
    public static string State(string id, string locale) => Of(States, id);
    public static string Reason(string id, string locale) => Of(Reasons, id);
    /// <summary>
    /// Unlike the other lookups, an unknown code returns null rather than the code.
    /// </summary>
    public static string? Error(string code, string locale) => Errors.GetValueOrDefault(code);

    /// <summary>
    /// Takes the stage names that PhotoEnhanceJobFacts.Stage produces. "queued" and "processing"
    /// show the running text and "failed" shows the failure. Any other stage, "done" included,
    /// shows the ready text.
    /// </summary>
    public static string JobStage(string stage, PhotoEnhanceStrings s) => stage switch
    {
        "queued" or "processing" => s.TileRunning,
        "failed" => s.TileFailed,
        _ => s.TileReady,
    };
}

/// <summary>An amount as shown: the short form, the full one, and the US-dollar form when known.</summary>
public sealed record PhotoEnhanceMoneyText(string Main, string Full, string? Usd);

public static class PhotoEnhanceMoneyFormat
{
    /// <summary>
    /// No money gives no text at all, not an empty one.
    /// </summary>
    public static PhotoEnhanceMoneyText? Format(PhotoEnhanceMoney? money, string locale)
    {
        if (money is null) return null;
        // An empty or null locale falls back to "en". CultureInfo.GetCultureInfo throws
        // CultureNotFoundException for a name it does not know.
        var culture = CultureInfo.GetCultureInfo(string.IsNullOrEmpty(locale) ? "en" : locale);
        // Divides in decimal and rounds to two places. For example, 2_500_000 micros gives "2.50"
        // in English and "2,50" in Russian.
        static string Amount(long micros, CultureInfo c) => (micros / 1_000_000m).ToString("0.00", c);
        // Trim drops the trailing space left when Currency is empty.
        var main = $"{Amount(money.AmountMicros, culture)} {money.Currency}".Trim();
        // The dollar form always uses the invariant culture, so 1_990_000 micros becomes "$1.99"
        // in every locale.
        var usd = money.UsdMicros is { } u ? "$" + Amount(u, CultureInfo.InvariantCulture) : null;
        // Full appends the dollar form in parentheses only when it is known and the currency is
        // not USD, for example "250,00 RUB ($2.75)". For a USD amount Full equals Main, so the
        // dollar figure does not repeat.
        return new(main, usd is not null && money.Currency != "USD" ? $"{main} ({usd})" : main, usd);
    }

    /// <summary>Time since an ISO instant, as "m:ss".</summary>
    public static string Elapsed(string createdAt, long nowMs)
    {
        // An instant without an offset is read as UTC. An unreadable one gives "" rather than a
        // time.
        if (!DateTimeOffset.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)) return "";
        // A creation time later than nowMs is clamped to zero, giving "0:00" instead of a negative
        // time.
        var span = TimeSpan.FromMilliseconds(Math.Max(0, nowMs - at.ToUnixTimeMilliseconds()));
        // Minutes are total minutes and do not wrap at an hour, so 3_725_000 ms shows as "62:05".
        return $"{(int)span.TotalMinutes}:{span.Seconds:00}";
    }
}
