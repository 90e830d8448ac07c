/*
 * Converts between the editor's dish and the stored JSON menu item, in both directions. Fields is
 * the one list of stored keys and values, and both writing paths use it. ToMenuItemJson lays those
 * fields over a copy of the stored item, while Delta runs both dishes through Fields and diffs
 * them with MergePatch. FromJson reads each key back with defaults and keeps the object it read as
 * Raw, so a later ToMenuItemJson starts from it and keeps keys this codec doesn't know. A key
 * added to Fields must also be read in FromJson, or it is written but never loaded.
 */
using System.Text.Json.Nodes;

namespace BrareTec.Menu;

/// <summary>The stored menu item (JSON) of a dish and back: <see cref="ToMenuItemJson"/> builds the
/// whole item, <see cref="Delta"/> only the fields an edit changed (a merge patch: a removed field
/// is null), <see cref="FromJson"/> reads a stored item.</summary>
public static class DishCodec
{
    /// <summary>The whole item; fields of the original's stored item that the editor doesn't know
    /// are kept.</summary>
    public static JsonObject ToMenuItemJson(EditableDish d, string nowIso, EditableDish? original = null)
    {
        // The deep clone leaves the original dish's Raw object untouched. createdAt is set only
        // when there is no stored item; on an edit, the value Raw already holds is kept.
        var o = original?.Raw?.DeepClone().AsObject() ?? new JsonObject { ["createdAt"] = nowIso };
        // Every field is overwritten, nulls included, so a value the editor cleared is stored as
        // JSON null rather than keeping the old value from Raw.
        foreach (var (k, v) in Fields(d)) o[k] = v;
        o["updatedAt"] = nowIso;
        return o;
    }

    /// <summary>The fields that differ between the two; empty when nothing changed.</summary>
    public static JsonObject Delta(EditableDish original, EditableDish edited) =>
        MergePatch(new JsonObject(Fields(original)), new JsonObject(Fields(edited)));

    /// <summary>The merge patch that turns <paramref name="from"/> into <paramref name="to"/>: changed
    /// fields, nested objects as their own patch, and null for what <paramref name="to"/> lacks.</summary>
    public static JsonObject MergePatch(JsonObject? from, JsonObject to)
    {
        // Example: from {a:1, b:{x:1, y:2}, c:3} and to {a:1, b:{x:1, y:5}, d:4} give {b:{y:5},
        // d:4, c:null}.
        var patch = new JsonObject();
        foreach (var (k, v) in to)
        {
            var before = from?[k];
            // Only two objects are diffed key by key. An object replaced by a value of another
            // kind, or any array, goes into the patch whole.
            if (before is JsonObject b && v is JsonObject a)
            {
                // A nested object with no changes adds no key, so an edit that touches nothing
                // returns an empty patch.
                if (MergePatch(b, a) is { Count: > 0 } inner) patch[k] = inner;
            }
            else if (!JsonNode.DeepEquals(before, v)) patch[k] = v?.DeepClone();
        }
        // A key missing from to is sent as null, the merge-patch delete. Within Delta, this
        // matters for nested maps: locationPrices {a:10, b:12} changed to {a:10} yields
        // {locationPrices:{b:null}}.
        foreach (var (k, _) in from ?? [])
            if (!to.ContainsKey(k)) patch[k] = null;
        return patch;
    }

    /// <summary>
    /// Null members become JSON null values, not absent keys, so the top level always carries the
    /// same keys.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, JsonNode?>> Fields(EditableDish d)
    {
        KeyValuePair<string, JsonNode?> F(string k, JsonNode? v) => new(k, v);
        yield return F("id", d.Id);
        yield return F("name", d.Name);
        yield return F("nameTranslations", Map(d.NameTranslations));
        yield return F("nameLanguage", d.NameLanguage);
        yield return F("description", d.Description);
        yield return F("descriptionTranslations", Map(d.DescriptionTranslations));
        yield return F("price", d.Price);
        yield return F("status", d.Status);
        yield return F("sortOrder", d.SortOrder);
        yield return F("categoryId", d.CategoryId);
        yield return F("imageCount", d.ImageCount);
        yield return F("imageVersion", d.ImageVersion);
        yield return F("imagePath", d.ImagePath);
        yield return F("stoplist", d.Stoplist);
        yield return F("stoplistUntil", d.StoplistUntil);
        // Written as a nested object keyed by location id, so MergePatch sends only the locations
        // whose price changed or was removed.
        yield return F("locationPrices", new JsonObject(d.LocationPrices.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, p.Value))));
        // FromJson reads any mode other than "own" as Auto.
        yield return F("priceScope", new JsonObject
        {
            ["mode"] = d.ScopeMode == ScopeMode.Own ? "own" : "auto",
            ["ownExplicit"] = d.OwnExplicit,
            ["autoKnown"] = d.AutoScopeKnown,
        });
        // Arrays are compared whole by MergePatch, so any tag change sends the full list.
        yield return F("tags", new JsonArray([.. d.Tags.Select(t => (JsonNode?)t)]));
        yield return F("cookingTime", d.CookingTime);
        yield return F("calories", d.Calories);
        yield return F("proteins", d.Proteins);
        yield return F("fats", d.Fats);
        yield return F("carbs", d.Carbs);
        // Null when the dish has no schedule.
        yield return F("availability", d.Availability is { } a ? new JsonObject
        {
            ["schedule"] = Arr(a.Schedule, s => new JsonObject
            {
                ["weekday"] = s.Weekday,
                ["isOpen"] = s.IsOpen,
                ["periods"] = Arr(s.Periods, p => new JsonObject
                {
                    ["id"] = p.Id, ["start"] = p.Start, ["end"] = p.End, ["nextDay"] = p.NextDay,
                }),
            }),
        } : null);
        // Each rule keeps all three keys, with null for the unused one.
        yield return F("pricingRules", Arr(d.Pricing, r => new JsonObject
        {
            ["mode"] = r.Mode, ["discountPercent"] = r.DiscountPercent, ["price"] = r.Price,
        }));
        yield return F("variantGroups", Arr(d.VariantGroups, g => new JsonObject
        {
            ["id"] = g.Id, ["name"] = g.Name, ["required"] = g.Required,
            ["variants"] = Arr(g.Variants, v => new JsonObject { ["id"] = v.Id, ["name"] = v.Name, ["price"] = v.Price }),
        }));
        yield return F("addons", Arr(d.Addons, a => new JsonObject { ["id"] = a.Id, ["name"] = a.Name, ["price"] = a.Price }));
        yield return F("trackStock", d.TrackStock);
        // FromJson drops components without a productId.
        yield return F("components", Arr(d.Components, c => new JsonObject { ["productId"] = c.ProductId, ["quantity"] = c.Quantity }));
        yield return F("comboItems", Arr(d.ComboItems, c => new JsonObject { ["itemId"] = c.ItemId, ["quantity"] = c.Quantity }));
        yield return F("media", Arr(d.Media, m => new JsonObject { ["url"] = m.Url, ["kind"] = m.Kind }));
    }

    /// <summary>A stored item as the editor's dish.</summary>
    public static EditableDish FromJson(string id, JsonObject o)
    {
        // With no priceScope object, the dish reads as Auto with both flags false.
        var scope = o["priceScope"] as JsonObject;
        // Missing keys take defaults: Id falls back to the id argument, Status to "active", a
        // variant or add-on price to 0, a combo quantity to 1 and a component quantity to 0.
        // Non-numeric location prices and array entries that aren't objects are dropped. Raw holds
        // the very object passed in.
        return new EditableDish
        {
            Id = (string?)o["id"] ?? id,
            Name = (string?)o["name"] ?? "",
            NameTranslations = Dict(o["nameTranslations"]),
            NameLanguage = (string?)o["nameLanguage"],
            Description = (string?)o["description"] ?? "",
            DescriptionTranslations = Dict(o["descriptionTranslations"]),
            Price = Num(o["price"]),
            Status = (string?)o["status"] ?? "active",
            SortOrder = (int?)Num(o["sortOrder"]) ?? 0,
            CategoryId = (string?)o["categoryId"],
            ImageCount = (int?)Num(o["imageCount"]) ?? 0,
            ImageVersion = (long?)Num(o["imageVersion"]),
            ImagePath = (string?)o["imagePath"],
            Stoplist = (bool?)o["stoplist"] ?? false,
            StoplistUntil = (string?)o["stoplistUntil"],
            LocationPrices = (o["locationPrices"] as JsonObject ?? [])
                .Where(p => Num(p.Value) is not null).ToDictionary(p => p.Key, p => Num(p.Value)!.Value),
            ScopeMode = (string?)scope?["mode"] == "own" ? ScopeMode.Own : ScopeMode.Auto,
            OwnExplicit = (bool?)scope?["ownExplicit"] ?? false,
            AutoScopeKnown = (bool?)scope?["autoKnown"] ?? false,
            Tags = List(o["tags"], n => (string?)n),
            CookingTime = (int?)Num(o["cookingTime"]),
            Calories = Num(o["calories"]),
            Proteins = Num(o["proteins"]),
            Fats = Num(o["fats"]),
            Carbs = Num(o["carbs"]),
            Availability = o["availability"]?["schedule"] is JsonArray days
                ? new DishAvailability(List(days, s => s is JsonObject day
                    ? new DaySchedule((string?)day["weekday"] ?? "", (bool?)day["isOpen"] ?? false,
                        List(day["periods"], p => p is JsonObject per
                            ? new DayPeriod((string?)per["id"] ?? "p", (string?)per["start"] ?? "", (string?)per["end"] ?? "", (bool?)per["nextDay"] ?? false)
                            : null))
                    : null))
                : null,
            Pricing = List(o["pricingRules"], r => r is JsonObject x
                ? new PricingRule((string?)x["mode"] ?? "percent", Num(x["discountPercent"]), Num(x["price"])) : null),
            VariantGroups = List(o["variantGroups"], g => g is JsonObject x
                ? new VariantGroup((string?)x["id"] ?? "", (string?)x["name"] ?? "", (bool?)x["required"] ?? false,
                    List(x["variants"], v => v is JsonObject y ? new Variant((string?)y["id"] ?? "", (string?)y["name"] ?? "", Num(y["price"]) ?? 0) : null))
                : null),
            Addons = List(o["addons"], a => a is JsonObject x ? new AddOn((string?)x["id"] ?? "", (string?)x["name"] ?? "", Num(x["price"]) ?? 0) : null),
            TrackStock = (bool?)o["trackStock"] ?? false,
            Components = List(o["components"], c => c is JsonObject x && (string?)x["productId"] is { } pid
                ? new DishComponent(pid, Num(x["quantity"]) ?? 0) : null),
            ComboItems = List(o["comboItems"], c => c is JsonObject x && (string?)x["itemId"] is { } iid
                ? new DishComboItem(iid, Num(x["quantity"]) ?? 1) : null),
            Media = List(o["media"], m => m is JsonObject x ? new DishMedia((string?)x["url"], (string?)x["kind"] ?? "image") : null),
            Raw = o,
        };
    }

    private static JsonObject Map(IReadOnlyDictionary<string, string> m) =>
        new(m.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, p.Value)));

    private static JsonArray Arr<T>(IEnumerable<T> items, Func<T, JsonNode> f) => new([.. items.Select(f)]);

    /// <summary>
    /// Entries that are JSON null, objects or arrays are skipped.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Dict(JsonNode? n) =>
        (n as JsonObject ?? []).Where(p => p.Value is JsonValue).ToDictionary(p => p.Key, p => (string?)p.Value ?? "");

    /// <summary>
    /// Input that is not an array gives an empty list, and entries that f maps to null are removed.
    /// </summary>
    private static IReadOnlyList<T> List<T>(JsonNode? n, Func<JsonNode?, T?> f) where T : class =>
        (n as JsonArray ?? []).Select(f).OfType<T>().ToList();

    /// <summary>
    /// Objects, arrays and missing keys give null. A value that isn't a double is retried by
    /// parsing its JSON text in the invariant culture. The callers' int casts truncate, so a stored
    /// sortOrder of 2.7 reads as 2.
    /// </summary>
    private static double? Num(JsonNode? n) =>
        n is not JsonValue v ? null
        : v.TryGetValue<double>(out var d) ? d
        : double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : null;
}
