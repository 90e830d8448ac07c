using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Menu;

namespace BrareTec.Shop;

/// <summary>The shop's catalogue, read through the data layer: the barcode index from the stock
/// products (a product is a dish, so its id is the dish's), and the sellable items from the menu.
/// Each loader reports the last value first (when there is one), then the one read now.</summary>
public static class ShopCatalog
{
    /// <summary>Barcode → item id, for every stock product that has a barcode.</summary>
    public static async Task LoadBarcodeIndexAsync(BusinessEnv env, Action<IReadOnlyDictionary<string, string>> emit, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        await env.Cache.LoadAsync<IReadOnlyDictionary<string, string>>("shop-barcodes/" + owner, async c =>
        {
            var body = await env.ApiOkAsync(HttpMethod.Get, "/products", null, c).ConfigureAwait(false);
            var index = new Dictionary<string, string>();
            foreach (var p in (BusinessEnv.ParseObject(body)?["products"] as JsonArray ?? []).OfType<JsonObject>())
                if ((string?)p["id"] is { Length: > 0 } id && (string?)p["barcode"] is { Length: > 0 } code)
                    index[code.Trim()] = id;
            return index;
        }, new Dictionary<string, string>(), snap => emit(snap.Value), ct).ConfigureAwait(false);
    }

    /// <summary>The active dishes that have a price.</summary>
    public static Task LoadItemsAsync(MenuRepository menu, Action<IReadOnlyList<ShopItem>> emit, CancellationToken ct) =>
        menu.LoadCategoriesAsync(snap => emit(snap.Value.SelectMany(c => c.Items)
            .Where(d => d.Status == "active" && d.Price is not null)
            .Select(d => new ShopItem(d.Id, d.Name, d.Price!.Value)).ToList()), ct);
}
