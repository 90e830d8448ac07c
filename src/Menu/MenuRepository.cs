/*
 * Reads and writes the menu's categories, dishes, own menus and stock product names through
 * BusinessEnv. Each list read resolves the owner id, then loads through Env.Cache under an
 * owner-scoped key, with an empty list as the default and every snapshot passed to the caller.
 * ParseMenu and its helpers turn JSON into summaries, filling defaults for missing fields. Every
 * write goes through SendAsync as a Menu-queue signal keyed by the document path. A null patch is
 * what the delete methods send, and the full-replace and rename methods send such a clearing patch
 * before their real write.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using BrareTec.Data;
using Garvora.Core.Models;
using Garvora.Sync;

namespace BrareTec.Menu;

/// <summary>
/// The menu (categories and dishes per language), read and changed through the data layer: each
/// dish is a document <see cref="DishKey"/>, each category one under <c>menu/categories/</c>, the
/// own menus one list document; the menu function lists them all. Changes go as sync signals.
/// </summary>
public sealed partial class MenuRepository(BusinessEnv env)
{
    /// <summary>
    /// The data layer every member goes through for the owner id, cache, API calls, document reads,
    /// clock and signal queue.
    /// </summary>
    public BusinessEnv Env { get; } = env;

    /// <summary>The session language the catalogue names are read in.</summary>
    public Func<string> Locale { get; set; } = () => "en";

    /// <summary>
    /// Document path of one dish, e.g. owner "u1" and item "d7" give users/u1/menu/items/d7.json.
    /// Dish reads and all dish writes use it, so both meet at the same document.
    /// </summary>
    public static string DishKey(string ownerId, string itemId) => $"users/{ownerId}/menu/items/{itemId}.json";
    /// <summary>
    /// Path of one category document, used by every category write.
    /// </summary>
    public static string CategoryKey(string ownerId, string categoryId) => $"users/{ownerId}/menu/categories/{categoryId}.json";
    /// <summary>
    /// One document holds all own menus, so SaveCustomMenusAsync always writes the whole list.
    /// </summary>
    public static string CustomMenusKey(string ownerId) => $"users/{ownerId}/menu/custom-menus.json";

    /// <summary>A dish photo of one size (small, medium, large) in the location's image folder.</summary>
    public string ImageUrl(string s3Prefix, string dishId, long? version, string size) =>
        $"{Env.Sessions.Brand.StorageBase.TrimEnd('/')}/{Env.Sessions.Brand.DataBucket}/images/{s3Prefix}/dishes/{dishId}/{size}.jpg"
        + (version is { } v ? "?v=" + v.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// Builds the URL the same way as ImageUrl, but by owner and category under images/categories.
    /// The "?v=" query is added only when a version exists, e.g. version 42 gives
    /// ".../large.jpg?v=42". Because SetCategoryImageAsync stamps a fresh imageVersion, a new photo
    /// gets a new URL.
    /// </summary>
    public string CategoryImageUrl(string ownerSub, string categoryId, long? version, string size) =>
        $"{Env.Sessions.Brand.StorageBase.TrimEnd('/')}/{Env.Sessions.Brand.DataBucket}/images/categories/{ownerSub}/{categoryId}/{size}.jpg"
        + (version is { } v ? "?v=" + v.ToString(CultureInfo.InvariantCulture) : "");

    // ——— reads ———

    /// <summary>Calls back with the last categories (if any), then with the ones read now. Dishes
    /// whose category is gone are gathered in the "__uncategorized__" pseudo-category, last.</summary>
    public async Task LoadCategoriesAsync(Action<Snapshot<IReadOnlyList<CategorySummary>>> onSnap, CancellationToken ct)
    {
        // The owner id goes into the cache key, so cached lists of different accounts stay apart.
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The fetch runs inside the cache loader. The empty list is the default value, and onSnap
        // receives each snapshot the cache produces.
        await Env.Cache.LoadAsync<IReadOnlyList<CategorySummary>>("menu/" + owner, async c =>
        {
            // Locale() is called at fetch time, so the current session language is the one sent.
            // It is escaped because it goes into the query string.
            var body = await Env.ApiOkAsync(HttpMethod.Get, "/menu?locale=" + Uri.EscapeDataString(Locale()), null, c).ConfigureAwait(false);
            // An empty or non-object body parses to null, which becomes an empty object and so an
            // empty category list.
            return ParseMenu(BusinessEnv.ParseObject(body) ?? []);
        }, [], onSnap, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Own menus are read straight from their list document rather than through the menu function.
    /// </summary>
    public async Task LoadCustomMenusAsync(Action<Snapshot<IReadOnlyList<CustomMenu>>> onSnap, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Cached under "custom-menus/" plus the owner, with an empty list until a read succeeds.
        await Env.Cache.LoadAsync<IReadOnlyList<CustomMenu>>("custom-menus/" + owner, async c =>
        {
            // A missing document reads as null, so the menus array falls back to empty.
            var doc = BusinessEnv.ParseObject(await Env.ReadOrNullAsync(CustomMenusKey(owner), c).ConfigureAwait(false));
            // Entries without an id are dropped. A missing sortOrder counts as 0, and OrderBy is
            // stable, so ties keep their document order.
            return (doc?["menus"] as JsonArray ?? []).OfType<JsonObject>().Select(ParseCustomMenu).OfType<CustomMenu>()
                .OrderBy(m => m.SortOrder ?? 0).ToList();
        }, [], onSnap, ct).ConfigureAwait(false);
    }

    /// <summary>The account's stock products (id and name), for a dish's tech card.</summary>
    public async Task LoadProductsAsync(Action<Snapshot<IReadOnlyList<(string Id, string Name)>>> onSnap, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Cached under "products/" plus the owner, with an empty list as the default.
        await Env.Cache.LoadAsync<IReadOnlyList<(string Id, string Name)>>("products/" + owner, async c =>
        {
            var body = await Env.ApiOkAsync(HttpMethod.Get, "/products", null, c).ConfigureAwait(false);
            // Products without a non-empty id are skipped. Each name goes through Localized with
            // its translations and the current locale, and the list is sorted by that name in the
            // current culture.
            return (BusinessEnv.ParseObject(body)?["products"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(o => (string?)o["id"] is { Length: > 0 })
                .Select(o => ((string)o["id"]!, Common.Localize.Localized((string?)o["name"] ?? "", Strings(o["nameTranslations"]), Locale())))
                .OrderBy(p => p.Item2, StringComparer.CurrentCulture).ToList();
        }, [], onSnap, ct).ConfigureAwait(false);
    }

    /// <summary>The menu function's reply <c>{categories:[…], items:[…]}</c> as the list shows it.</summary>
    public static IReadOnlyList<CategorySummary> ParseMenu(JsonObject menu)
    {
        // Dishes are parsed once up front; entries without an id become null and are filtered out.
        var dishes = (menu["items"] as JsonArray ?? []).OfType<JsonObject>().Select(ParseDish).OfType<DishSummary>().ToList();
        // Categories are ordered by SortOrder, and equal orders fall back to the name in the
        // current culture.
        var cats = (menu["categories"] as JsonArray ?? []).OfType<JsonObject>().Select(ParseCategory).OfType<CategorySummary>()
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCulture).ToList();
        // Category ids that exist, used to find dishes whose category is missing.
        var known = cats.Select(c => c.Id).ToHashSet();
        // One ordering for dishes, used inside categories and for the orphans alike.
        static IReadOnlyList<DishSummary> Sorted(IEnumerable<DishSummary> ds) =>
            ds.OrderBy(d => d.SortOrder).ThenBy(d => d.Name, StringComparer.CurrentCulture).ToList();
        // Each category gets only the dishes whose CategoryId equals its id.
        var list = cats.Select(c => c with { Items = Sorted(dishes.Where(d => d.CategoryId == c.Id)) }).ToList();
        // A dish with no category, or one pointing at an absent id (e.g. "c9" when only "c1" and
        // "c2" exist), is an orphan.
        var orphans = dishes.Where(d => d.CategoryId is null || !known.Contains(d.CategoryId)).ToList();
        // The pseudo-category is added only when orphans exist. A sort order of int.MaxValue marks
        // it as the last entry.
        if (orphans.Count > 0)
            list.Add(new CategorySummary(CategorySummary.UncategorizedId, "", new Dictionary<string, string>(), int.MaxValue) { Items = Sorted(orphans) });
        return list;
    }

    /// <summary>
    /// Missing fields fall back to an empty name, "active" status and zeros. The int casts
    /// truncate, so a sortOrder of 2.9 becomes 2. Stoplist is true only for a JSON boolean true.
    /// From locationPrices, only numeric entries are kept: {"a":"12.5","b":"x"} gives {a: 12.5}.
    /// </summary>
    private static DishSummary? ParseDish(JsonObject o) => (string?)o["id"] is { Length: > 0 } id
        ? new DishSummary(id, (string?)o["name"] ?? "", Strings(o["nameTranslations"]), Number(o["price"]),
            (string?)o["status"] ?? "active", (int?)Number(o["sortOrder"]) ?? 0, (string?)o["categoryId"],
            (int?)Number(o["imageCount"]) ?? 0, (long?)Number(o["imageVersion"]),
            o["stoplist"] is JsonValue s && s.TryGetValue<bool>(out var b) && b, (string?)o["stoplistUntil"],
            (o["locationPrices"] as JsonObject ?? []).Where(kv => Number(kv.Value) is not null).ToDictionary(kv => kv.Key, kv => Number(kv.Value)!.Value),
            Strings(o["stoplistByLocation"]), (string?)o["imagePath"])
        : null;

    /// <summary>
    /// Same defaults as ParseDish. An entry without an id yields null and is dropped by ParseMenu.
    /// </summary>
    private static CategorySummary? ParseCategory(JsonObject o) => (string?)o["id"] is { Length: > 0 } id
        ? new CategorySummary(id, (string?)o["name"] ?? "", Strings(o["nameTranslations"]), (int?)Number(o["sortOrder"]) ?? 0,
            (string?)o["status"] ?? "active", (string?)o["nameLanguage"], (string?)o["imagePath"],
            (int?)Number(o["imageCount"]) ?? 0, (long?)Number(o["imageVersion"]))
        : null;

    /// <summary>
    /// NameTranslations and IncludeInMarket stay null when the field is absent or of another type,
    /// so absence is told apart from an empty or false value. Raw keeps a copy of the whole entry.
    /// </summary>
    private static CustomMenu? ParseCustomMenu(JsonObject o) => (string?)o["id"] is { Length: > 0 } id
        ? new CustomMenu
        {
            Id = id,
            Name = (string?)o["name"] ?? "",
            NameLanguage = (string?)o["nameLanguage"],
            NameTranslations = o["nameTranslations"] is JsonObject ? Strings(o["nameTranslations"]) : null,
            IncludeInMarket = o["includeInMarket"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null,
            ItemIds = (o["itemIds"] as JsonArray ?? []).Select(n => (string?)n).OfType<string>().ToList(),
            SortOrder = (int?)Number(o["sortOrder"]),
            Raw = (JsonObject)o.DeepClone(),
        }
        : null;

    /// <summary>
    /// Starts from the copy of Raw, so fields this class does not model are written back unchanged;
    /// the known fields then overwrite it.
    /// </summary>
    private static JsonObject CustomMenuJson(CustomMenu m)
    {
        var o = (JsonObject)m.Raw.DeepClone();
        o["id"] = m.Id;
        o["name"] = m.Name;
        o["nameLanguage"] = m.NameLanguage;
        // Null properties are written as JSON null, not removed. Blank translations are dropped by
        // Translations.
        o["nameTranslations"] = m.NameTranslations is null ? null : Translations(m.NameTranslations);
        o["includeInMarket"] = m.IncludeInMarket;
        // The item list is rebuilt from ItemIds, so removals made in the model take effect.
        o["itemIds"] = new JsonArray(m.ItemIds.Select(i => (JsonNode?)i).ToArray());
        o["sortOrder"] = m.SortOrder;
        return o;
    }

    // ——— dish writes ———

    /// <summary>Writes the changed fields of a dish.</summary>
    public async Task<SignalResult> UpdateDishDeltaAsync(string categoryId, string itemId, JsonObject delta, CancellationToken ct)
    {
        // The delta is cloned, so the id, category and timestamp added here never change the
        // caller's object.
        var patch = (JsonObject)delta.DeepClone();
        patch["id"] = itemId;
        // An empty categoryId leaves the stored category as it is.
        if (categoryId.Length > 0) patch["categoryId"] = categoryId;
        patch["updatedAt"] = Env.NowIso();
        return await SendAsync(DishKey(await OwnerAsync(ct), itemId), patch, ct).ConfigureAwait(false);
    }

    /// <summary>Writes the whole dish in place of the stored one.</summary>
    public async Task<SignalResult> UpdateDishFullAsync(string categoryId, string itemId, JsonObject item, CancellationToken ct)
    {
        // The dish is cleared first, so fields absent from the new item do not survive a merge
        // with the old document.
        var key = DishKey(await OwnerAsync(ct), itemId);
        var cleared = await SendAsync(key, null, ct).ConfigureAwait(false);
        // If clearing fails, its result is returned and the full write is not sent.
        if (!cleared.Success) return cleared;
        var full = (JsonObject)item.DeepClone();
        full["id"] = itemId;
        if (categoryId.Length > 0) full["categoryId"] = categoryId;
        full["updatedAt"] = Env.NowIso();
        return await SendAsync(key, full, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Goes through the delta path, so the id and updatedAt are sent with the price.
    /// </summary>
    public Task<SignalResult> SetPriceAsync(string categoryId, string itemId, double price, CancellationToken ct) =>
        UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["price"] = price }, ct);

    /// <summary>Puts a dish on the stop list (until the given instant, or with no end) or takes it off.</summary>
    public Task<SignalResult> Set86Async(string categoryId, string itemId, bool stoplist, string? until, CancellationToken ct) =>
        UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["stoplist"] = stoplist, ["stoplistUntil"] = stoplist ? until : null }, ct);

    public Task<SignalResult> SetStatusAsync(string categoryId, string itemId, string status, CancellationToken ct) =>
        UpdateDishDeltaAsync(categoryId, itemId, new JsonObject { ["status"] = status }, ct);

    /// <summary>
    /// A null patch to the dish document. The category id is not used.
    /// </summary>
    public async Task<SignalResult> DeleteDishAsync(string categoryId, string itemId, CancellationToken ct) =>
        await SendAsync(DishKey(await OwnerAsync(ct), itemId), null, ct).ConfigureAwait(false);

    /// <summary>
    /// Sends only sortOrder, with no updatedAt stamp, unlike the delta writes.
    /// </summary>
    public async Task<SignalResult> SetSortOrderAsync(string categoryId, string itemId, int sortOrder, CancellationToken ct) =>
        await SendAsync(DishKey(await OwnerAsync(ct), itemId), new JsonObject { ["sortOrder"] = sortOrder }, ct).ConfigureAwait(false);

    /// <summary>
    /// Rewrites the dish's category id, name and translations. Null translations are sent as JSON
    /// null.
    /// </summary>
    public async Task<SignalResult> MoveDishToCategoryAsync(string itemId, string fromCategoryId, string toCategoryId, string toName,
        IReadOnlyDictionary<string, string>? toTranslations, CancellationToken ct) =>
        await SendAsync(DishKey(await OwnerAsync(ct), itemId), new JsonObject
        {
            ["categoryId"] = toCategoryId,
            ["categoryName"] = toName,
            ["categoryNameTranslations"] = toTranslations is null ? null : Translations(toTranslations),
            ["updatedAt"] = Env.NowIso(),
        }, ct).ConfigureAwait(false);

    // ——— category writes ———

    public async Task<SignalResult> CreateCategoryAsync(string id, string name, IReadOnlyDictionary<string, string> translations,
        int sortOrder, CancellationToken ct) =>
        await SendAsync(CategoryKey(await OwnerAsync(ct), id), new JsonObject
        {
            ["id"] = id, ["name"] = name, ["nameTranslations"] = Translations(translations),
            ["sortOrder"] = sortOrder, ["status"] = "active", ["createdAt"] = Env.NowIso(),
        }, ct).ConfigureAwait(false);

    /// <summary>
    /// Two sends: the first sets nameTranslations to null, and the second writes the new name and
    /// translations. If the first fails, its result is returned and the second is skipped.
    /// </summary>
    public async Task<SignalResult> RenameCategoryAsync(string id, string name, IReadOnlyDictionary<string, string> translations,
        CancellationToken ct) =>
        // The translations are replaced whole: one dropped in the dialog must go.
        await SendAsync(CategoryKey(await OwnerAsync(ct), id), new JsonObject { ["nameTranslations"] = null }, ct).ConfigureAwait(false)
            is { Success: false } r ? r
            : await SendAsync(CategoryKey(await OwnerAsync(ct), id),
                new JsonObject { ["name"] = name, ["nameTranslations"] = Translations(translations) }, ct).ConfigureAwait(false);

    /// <summary>Deletes the category; its dishes stay and show as uncategorized.</summary>
    public async Task<SignalResult> DeleteCategoryAsync(string id, CancellationToken ct) =>
        await SendAsync(CategoryKey(await OwnerAsync(ct), id), null, ct).ConfigureAwait(false);

    /// <summary>
    /// Patches only sortOrder, leaving the other category fields as stored.
    /// </summary>
    public async Task<SignalResult> SetCategorySortOrderAsync(string id, int sortOrder, CancellationToken ct) =>
        await SendAsync(CategoryKey(await OwnerAsync(ct), id), new JsonObject { ["sortOrder"] = sortOrder }, ct).ConfigureAwait(false);

    /// <summary>Points the category at its uploaded photo.</summary>
    public async Task<SignalResult> SetCategoryImageAsync(string categoryId, string hash, CancellationToken ct) =>
        await SendAsync(CategoryKey(await OwnerAsync(ct), categoryId), new JsonObject
        {
            ["imagePath"] = hash, ["imageCount"] = 1, ["imageVersion"] = Env.NowMs(),
        }, ct).ConfigureAwait(false);

    // ——— own menus ———

    /// <summary>Writes the whole list of own menus.</summary>
    public async Task<SignalResult> SaveCustomMenusAsync(IReadOnlyList<CustomMenu> menus, CancellationToken ct) =>
        await SendAsync(CustomMenusKey(await OwnerAsync(ct)),
            new JsonObject { ["menus"] = new JsonArray(menus.Select(m => (JsonNode?)CustomMenuJson(m)).ToArray()) }, ct).ConfigureAwait(false);

    // ——— helpers ———

    private Task<string> OwnerAsync(CancellationToken ct) => Env.OwnerIdAsync(ct);

    /// <summary>
    /// Every write of this class goes through here on the Menu queue; a null patch is what the
    /// deletes send.
    /// </summary>
    private Task<SignalResult> SendAsync(string key, JsonObject? patch, CancellationToken ct) =>
        Env.Signals.SendAsync(SyncQueueKind.Menu, key, patch, ct);

    /// <summary>
    /// Drops blank values, e.g. {"en":"Soup","fr":" "} becomes {"en":"Soup"}.
    /// </summary>
    internal static JsonObject Translations(IReadOnlyDictionary<string, string> tr) =>
        new(tr.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));

    /// <summary>
    /// Keeps only scalar entries, as their text; nested objects and arrays are skipped. A
    /// non-object node gives an empty map.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Strings(JsonNode? n) =>
        (n as JsonObject ?? []).Where(kv => kv.Value is JsonValue).ToDictionary(kv => kv.Key, kv => kv.Value!.ToString());

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture: "12.5" gives
    /// 12.5, while "12,5", booleans and objects give null.
    /// </summary>
    internal static double? Number(JsonNode? n) =>
        n is JsonValue v && (v.TryGetValue<double>(out var d) || (v.TryGetValue<string>(out var s)
            && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))) ? d : null;
}
