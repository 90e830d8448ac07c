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
        await using var s = new BusinessSession(auth, layout, new BusinessPrefs(Path.Combine(layout.Root, BusinessPrefs.FileName)), NullLog.Instance);
        var repository = new OrderActionsRepository(s.Auth.Storage, () => s.Auth.Sessions.Brand.OrdersBucket, s.Sync.Signals);
        var controller = new ShopController(repository,
            (emit, _) => { emit(new Dictionary<string, string> { ["4006381333931"] = "pen", ["012345678905"] = "ink" }); return Task.CompletedTask; },
            (emit, _) => { emit([new ShopItem("pen", "Pen", 2.5), new ShopItem("ink", "Ink", 4)]); return Task.CompletedTask; },
            () => "en");
        await controller.StartAsync("hall", "HALL");

        Assert.Equal(new ScanOutcome.Added("Pen"), controller.OnScan("4006381333931\r"));
        Assert.Equal(new ScanOutcome.Added("Pen"), controller.OnScan("4006381333931"));
        Assert.Equal(new ScanOutcome.Added("Ink"), controller.OnScan("0012345678905")); // the same GTIN as EAN-13
        Assert.Equal(new ScanOutcome.NotFound("4600000000015"), controller.OnScan("4600000000015"));
        Assert.Equal(new ScanOutcome.Weighted("2112345012346"), controller.OnScan("2112345012346"));

        Assert.Equal([("pen", 2), ("ink", 1)], controller.Ui.Lines.Select(l => (l.ItemId, l.Qty)));
        Assert.Equal(9, controller.Ui.Total);
    }
}
