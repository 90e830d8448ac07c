/*
 * Tests the shop controller against the test backend. The first test writes dish documents and
 * separate product documents carrying barcodes into the data bucket. It starts a session and a
 * controller whose barcode index and items come from the catalog loaders, then checks how raw
 * scans turn into cart lines. The second test skips catalog loading, adds tiles by hand, checks
 * out for cash and finds the sale in the order history.
 */
using System.Text;
using System.Text.Json.Nodes;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Shop;
using Garvora.Orders.Signals;

namespace Business.Tests;

[Collection("backend")]
public sealed class ShopControllerTests(BackendFixture backend)
{
    [Fact]
    public async Task ScansGoIntoTheCartByBarcode()
    {
        var layout = backend.NewLayout();
        var auth = backend.NewAuth(layout);
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", "Ann Owner");
        var owner = (await auth.Sessions.CurrentOwnerIdAsync())!;
        // Writes a JSON document as UTF-8 bytes under the given key in the brand's data bucket.
        async Task PutAsync(string key, JsonObject doc) => await auth.Storage.PutBytesAsync(auth.Sessions.Brand.DataBucket, key,
            Encoding.UTF8.GetBytes(doc.ToJsonString()), "application/json");
        await PutAsync(MenuRepository.DishKey(owner, "pen"), new() { ["name"] = "Pen", ["price"] = 2.5, ["status"] = "active" });
        await PutAsync(MenuRepository.DishKey(owner, "ink"), new() { ["name"] = "Ink", ["price"] = 4, ["status"] = "active" });
        // Barcodes live in product documents whose ids (pen, ink) match the dish ids, which is how
        // a scan reaches a cart item.
        await PutAsync($"users/{owner}/products/pen.json", new() { ["name"] = "Pen", ["barcode"] = "4006381333931" });
        await PutAsync($"users/{owner}/products/ink.json", new() { ["name"] = "Ink", ["barcode"] = "012345678905" });

        await using var s = new BusinessSession(auth, layout, new BusinessPrefs(Path.Combine(layout.Root, BusinessPrefs.FileName)), NullLog.Instance);
        var controller = new ShopController(
            new OrderActionsRepository(s.Auth.Storage, () => s.Auth.Sessions.Brand.OrdersBucket, s.Sync.Signals),
            (emit, ct) => ShopCatalog.LoadBarcodeIndexAsync(s.Env, emit, ct),
            (emit, ct) => ShopCatalog.LoadItemsAsync(s.Menu, emit, ct),
            () => "en");
        await controller.StartAsync("hall", "HALL");

        // The trailing carriage return from the scanner is dropped, so this and the next scan both
        // add Pen.
        Assert.Equal(new ScanOutcome.Added("Pen"), controller.OnScan("4006381333931\r"));
        Assert.Equal(new ScanOutcome.Added("Pen"), controller.OnScan("4006381333931"));
        Assert.Equal(new ScanOutcome.Added("Ink"), controller.OnScan("0012345678905")); // the same GTIN as EAN-13
        // A code with no matching product is reported back unchanged as NotFound, and no line is
        // added.
        Assert.Equal(new ScanOutcome.NotFound("4600000000015"), controller.OnScan("4600000000015"));
        // This code comes back as Weighted and adds no cart line.
        Assert.Equal(new ScanOutcome.Weighted("2112345012346"), controller.OnScan("2112345012346"));

        // Worked through: pen 2 × 2.5 = 5 plus ink 1 × 4 = 4 gives a total of 9.
        Assert.Equal([("pen", 2), ("ink", 1)], controller.Ui.Lines.Select(l => (l.ItemId, l.Qty)));
        Assert.Equal(9, controller.Ui.Total);
    }

    [Fact]
    public async Task ASaleGoesThroughAndIsInTheOrderHistory()
    {
        var (s, location) = await backend.OwnerWithLocationAsync();
        await using var _ = s;
        var controller = new ShopController(
            new OrderActionsRepository(s.Auth.Storage, () => s.Auth.Sessions.Brand.OrdersBucket, s.Sync.Signals),
            (emit, ct) => Task.CompletedTask, (emit, ct) => Task.CompletedTask, () => "en");
        await controller.StartAsync(location, location.ToUpperInvariant());
        controller.AddTile(new ShopItem("pen", "Pen", 2.5));
        // Adding the same item twice merges into one line with quantity 2, worth 2 × 2.5 = 5.
        controller.AddTile(new ShopItem("pen", "Pen", 2.5));

        var result = await controller.CheckoutAsync("cash");

        Assert.True(result.Success, result.Reason);
        // A successful checkout empties the cart.
        Assert.Empty(controller.Ui.Lines);
        var repo = new BrareTec.Orders.OrdersHistoryRepository(new Garvora.Auth.Orders.SessionOrdersListAuth(s.Auth.Sessions),
            new Garvora.Orders.Data.SwrOrdersStore(s.Auth.Cache), s.Auth.Http);
        // Completed orders from the last 24 hours at this location, read through a separate
        // history repository.
        var q = new BrareTec.Orders.HistoryQuery(BrareTec.Orders.HistoryRange.Last24Hours, location, BrareTec.Orders.HistoryStatusGroup.Completed);
        var sale = Assert.Single((await repo.LoadAsync(q, repo.WindowFor(q), null, s.Life)).Page.Rows);
        // The sale is recorded with source "shop", a total of 5 and 2 items.
        Assert.Equal(("shop", 5m, 2), (sale.Source, sale.Total, sale.ItemsCount));
    }
}
