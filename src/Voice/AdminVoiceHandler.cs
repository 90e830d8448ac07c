/*
 * Turns a voice intent into calls on IAdminVoiceHost and answers with a VoiceReply: Done, Failed,
 * NotFound (carrying the unmatched name) or NotUnderstood. HandleAsync picks the case by intent
 * name and required slots. Dish commands go through OnDish, which resolves the dish by its spoken
 * name or takes the dish open in the editor, runs the write and asks editors to reload on success.
 * Categories and locations are matched with Best, the same exact-then-unique-partial rule used for
 * dishes.
 */
using System.Text.Json.Nodes;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Screens.Menu;
using Garvora.Voice;

namespace BrareTec.Voice;

/// <summary>
/// Acts on the commands the voice backend reads: each intent becomes the host's call. Dishes,
/// categories and locations are found by their spoken name (any language; exact before partial);
/// "this" (no dish named) is the dish open in an editor. After a dish write the editors are asked
/// to reload it.
/// </summary>
public sealed class AdminVoiceHandler(IAdminVoiceHost host) : IVoiceHandler
{
    public async Task<VoiceReply> HandleAsync(VoiceIntent intent, CancellationToken ct)
    {
        switch (intent.Name)
        {
            // A case whose slot guard fails, such as "price" without a number, matches no other
            // case and ends in NotUnderstood.
            case "price" when intent.Number("price") is { } price:
                return await OnDish(intent, (c, d) => host.SetPriceAsync(c.Id, d.Id, price));
            case "stop":
                // Without an on flag the command puts the dish on the stop list. An until time is
                // passed only when turning it on.
                var on = intent.Flag("on") ?? true;
                return await OnDish(intent, (c, d) => host.Set86Async(c.Id, d.Id, on, on ? intent.Text("until") : null));
            case "status" when intent.Text("status") is { } status:
                return await OnDish(intent, (c, d) => host.SetStatusAsync(c.Id, d.Id, status));
            case "delete":
                return await OnDish(intent, (c, d) => host.DeleteDishAsync(c.Id, d.Id));
            case "rename_dish" when intent.Text("name") is { } newName:
                return await OnDish(intent, (c, d) => host.UpdateDishDeltaAsync(c.Id, d.Id, new JsonObject { ["name"] = newName }));
            case "move" when intent.Text("category") is { } to:
                // The target category is resolved before the dish, so an unknown category answers
                // NotFound with the category name even when the dish is also unknown.
                if (FindCategory(to) is not { } target) return new(VoiceOutcome.NotFound, to);
                return await OnDish(intent, (c, d) => host.MoveDishToCategoryAsync(d.Id, c.Id, target));
            case "create_dish" when intent.Text("name") is { } dishName && intent.Text("category") is { } catName:
                if (FindCategory(catName) is not { } cat) return new(VoiceOutcome.NotFound, catName);
                // The new dish is created directly rather than through OnDish, so no editor
                // refresh follows. Its id is built from the current UTC time.
                var item = new JsonObject
                {
                    ["id"] = MenuFormat.NewId("dish", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                    ["name"] = dishName,
                    ["status"] = "active",
                };
                if (intent.Number("price") is { } p) item["price"] = p;
                return Done(await host.CreateDishAsync(cat.Id, cat.Name, item), dishName);
            case "create_category" when intent.Text("name") is { } name:
                return Done(await host.CreateCategoryAsync(name), name);
            case "rename_category" when intent.Text("category") is { } from && intent.Text("name") is { } renamed:
                if (FindCategory(from) is not { } category) return new(VoiceOutcome.NotFound, from);
                // The existing translations are copied and only the current locale's entry is
                // replaced with the new name.
                var names = new Dictionary<string, string>(category.NameTranslations) { [host.Locale] = renamed };
                return Done(await host.RenameCategoryAsync(category.Id, renamed, names), renamed);
            case "rename_location" when intent.Text("location") is { } locName && intent.Text("name") is { } locNew:
                // Locations are matched by display name only; translations are not searched.
                if (Best(host.Locations, locName, l => [l.DisplayName]) is not { } loc) return new(VoiceOutcome.NotFound, locName);
                return Done(await host.SaveLocationAsync(loc.Id, new JsonObject { ["displayName"] = locNew }), locNew);
            // The tab is parsed ignoring case, so "orders" opens VoiceTab.Orders; a missing tab
            // text fails the guard.
            case "open_tab" when Enum.TryParse<VoiceTab>(intent.Text("tab"), true, out var tab):
                host.Navigate(tab);
                return new(VoiceOutcome.Done);
            case "open_section" when intent.Text("section") is { } section:
                return host.OpenSection(section) ? new(VoiceOutcome.Done) : new(VoiceOutcome.Failed, section);
            case "refresh":
                switch (intent.Text("target"))
                {
                    case "locations": host.RefreshLocations(); break;
                    case "account": host.RefreshAccount(); break;
                    case "products": host.LoadProducts(); break;
                    // Any other target, or none, refreshes the menu.
                    default: host.RefreshMenu(); break;
                }
                return new(VoiceOutcome.Done);
            default:
                return new(VoiceOutcome.NotUnderstood);
        }
    }

    /// <summary>Finds the dish the command names (or the open one) and runs the write on it.</summary>
    private async Task<VoiceReply> OnDish(VoiceIntent intent, Func<CategorySummary, DishSummary, Task<bool>> write)
    {
        var spoken = intent.Text("dish");
        var found = spoken is null ? OpenDish() : FindDish(spoken);
        // When no dish was spoken and none is open, NotFound carries a null subject.
        if (found is not var (category, dish)) return new(VoiceOutcome.NotFound, spoken);
        var ok = await write(category, dish);
        // Editors reload only after a successful write.
        if (ok) host.RefreshEditors(new VoiceMutationReceipt("dish", dish.Id, category.Id));
        return Done(ok, dish.Name);
    }

    /// <summary>
    /// Only an open entity of kind dish counts, and the first category holding that id wins.
    /// FirstOrDefault on the tuple gives (null, null) when nothing matches, which the pattern turns
    /// into null.
    /// </summary>
    private (CategorySummary, DishSummary)? OpenDish() =>
        host.OpenEntity is { Kind: "dish" } e
            ? host.Categories.SelectMany(c => c.Items.Where(d => d.Id == e.Id).Select(d => (c, d))).FirstOrDefault() is ({ } c, { } d) ? (c, d) : null
            : null;

    /// <summary>
    /// For the value tuple, Best returns default, which is (null, null) rather than null. Both
    /// parts are therefore checked before a pair is returned.
    /// </summary>
    private (CategorySummary, DishSummary)? FindDish(string spoken) =>
        Best(host.Categories.SelectMany(c => c.Items.Select(d => (c, d))).ToList(), spoken,
            x => [x.d.Name, .. x.d.NameTranslations.Values]) is ({ } c, { } d) ? (c, d) : null;

    private CategorySummary? FindCategory(string spoken) =>
        Best(host.Categories, spoken, c => [c.Name, .. c.NameTranslations.Values]);

    /// <summary>An exact name (ignoring case) wins, else the only name that contains the spoken words.</summary>
    private static T? Best<T>(IEnumerable<T> all, string spoken, Func<T, IEnumerable<string>> names)
    {
        var list = all.ToList();
        var exact = list.Where(x => names(x).Any(n => n.Equals(spoken, StringComparison.OrdinalIgnoreCase))).ToList();
        // Several exact matches are not treated as ambiguous: the first in host order wins.
        if (exact.Count > 0) return exact[0];
        var partial = list.Where(x => names(x).Any(n => n.Contains(spoken, StringComparison.OrdinalIgnoreCase))).ToList();
        // A partial match must be unique. With "Green tea" and "Black tea", spoken "tea" matches
        // both and yields default, so the command answers NotFound.
        return partial.Count == 1 ? partial[0] : default;
    }

    private static VoiceReply Done(bool ok, string? subject) => new(ok ? VoiceOutcome.Done : VoiceOutcome.Failed, subject);
}
