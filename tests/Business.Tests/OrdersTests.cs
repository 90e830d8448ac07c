/*
 * Order tests against the backend fixture. Each backend test signs up an owner, stores two
 * locations (hall in EUR, bar in GEL) and a soup dish with a size variant, starts a
 * BusinessSession, and places guest orders through the public endpoint. Monitor tests act on
 * orders and then check both the live rows and the stored order details read back from storage.
 * Further tests cover paging and totals in order history, phone search, courier claims, the
 * customers directory, store pauses, the arrival bell and the retry banner text. Row looks an
 * order up in the monitor's loaded list, so it only works after a refresh or an action has loaded
 * that order.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using BrareTec.Session;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Core.Platform;

namespace Business.Tests;

/// <summary>Signed-in owners with stored locations and orders placed at the stand-in.</summary>
public abstract class OrdersTestBase(BackendFixture backend)
{
    /// <summary>
    /// The fixture is kept so that subclasses and the helpers below reach the same backend address
    /// and auth factory.
    /// </summary>
    protected readonly BackendFixture Backend = backend;

    protected async Task<BusinessSession> StartedSessionAsync()
    {
        var layout = Backend.NewLayout();
        var auth = Backend.NewAuth(layout);
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", "Ann Owner");
        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        // Each location is stored as users/{owner}/locations/{id}.json with a display name and a
        // currency; history totals later group by these currencies.
        foreach (var (id, currency) in new[] { ("hall", "EUR"), ("bar", "GEL") })
            await auth.Storage.PutBytesAsync(auth.Sessions.Brand.DataBucket, $"users/{owner}/locations/{id}.json",
                Encoding.UTF8.GetBytes(new JsonObject { ["displayName"] = id, ["currency"] = currency }.ToJsonString()), "application/json");
        // The dish has a variant group so that the monitor's menu names can resolve both the item
        // id "soup" and the option id "big".
        var soup = new JsonObject
        {
            ["name"] = "Soup", ["price"] = 5,
            ["variantGroups"] = new JsonArray(new JsonObject
            {
                ["id"] = "size", ["name"] = "Size", ["variants"] = new JsonArray(new JsonObject { ["id"] = "big", ["name"] = "Big" }),
            }),
        };
        await auth.Storage.PutBytesAsync(auth.Sessions.Brand.DataBucket, BrareTec.Menu.MenuRepository.DishKey(owner!, "soup"),
            Encoding.UTF8.GetBytes(soup.ToJsonString()), "application/json");
        // The session is started before it is returned, so callers get a live Monitor and Life
        // token.
        var s = new BusinessSession(auth, layout, new BusinessPrefs(Path.Combine(layout.Root, BusinessPrefs.FileName)), NullLog.Instance);
        await s.StartAsync();
        return s;
    }

    /// <summary>
    /// Places a delivery order with one "soup" line at price × qty and returns its orderId. A null
    /// phone sends a null customer. A non-success status throws HttpRequestException, which the
    /// pause test relies on.
    /// </summary>
    protected async Task<string> PlaceAsync(BusinessSession s, string location, decimal price, int qty = 1, string? phone = null, string? name = null)
    {
        using var http = new HttpClient();
        using var r = await http.PostAsJsonAsync(Backend.Address + "/public/orders", new JsonObject
        {
            ["owner"] = s.OwnerSub, ["locationId"] = location, ["orderType"] = "delivery",
            ["items"] = new JsonArray(new JsonObject { ["itemId"] = "soup", ["name"] = "Soup", ["qty"] = qty, ["price"] = price }),
            ["customer"] = phone is null ? null : new JsonObject { ["phone"] = phone, ["name"] = name },
            ["notes"] = "Ring twice", ["delivery"] = new JsonObject { ["address"] = new JsonObject { ["text"] = "Rustaveli 1", ["lat"] = 41.7, ["lng"] = 44.8 } },
        });
        r.EnsureSuccessStatusCode();
        return (string)(await r.Content.ReadFromJsonAsync<JsonObject>())!["orderId"]!;
    }

    /// <summary>
    /// Single throws when the id is not in the loaded list or appears more than once.
    /// </summary>
    protected static OrderSummary Row(BusinessSession s, string id) => s.Monitor.Orders.Orders.Single(o => o.OrderId == id);
}

[Collection("backend")]
public sealed class OrdersMonitorActionsTests(BackendFixture backend) : OrdersTestBase(backend)
{
    [Fact]
    public async Task AcceptRejectAndCancelWithAReasonChangeTheStoredOrders()
    {
        await using var s = await StartedSessionAsync();
        var m = s.Monitor;
        // The first order totals 2 × 5 = 10 and the second 6, both at hall.
        var first = await PlaceAsync(s, "hall", 5, qty: 2);
        var second = await PlaceAsync(s, "hall", 6);
        await m.RefreshAsync();
        // Item names are keyed by item id and option names by variant id, both taken from the
        // stored dish.
        Assert.Equal(("Soup", "Big"), (m.Orders.MenuNames.Items["soup"], m.Orders.MenuNames.Options["big"]));   // the lines' names

        // The order is opened first so that accepting it updates the open detail card as well as
        // the row.
        m.OpenOrder(Row(s, first));
        await m.AcceptOrderAsync(Row(s, first));
        Assert.Equal("accepted", Row(s, first).Status);
        Assert.Equal(("accepted", "accepted"), (m.Detail.Order?.Status, m.Detail.Order?.Items[0].Status));
        Assert.False(m.Detail.PendingOrderAction);
        // The guest's notes and address reach the card and the couriers map.
        Assert.Equal(("Ring twice", 41.7), (m.Detail.Order?.Notes, BrareTec.Delivery.CouriersCodec.DestinationOf(first, m.Detail.Order)?.Lat));
        // Two soups at 5 give a total of 10 and an item count of 2.
        Assert.Equal((10m, 2), (Row(s, first).TotalAmount, Row(s, first).ItemsCount));
        // Cancelling "L1", the only line, brings the row's total and count to 0 and 0.
        await m.ChangeItemStatusAsync(Row(s, first), "L1", "cancelled");
        Assert.Equal((0m, 0), (Row(s, first).TotalAmount, Row(s, first).ItemsCount));   // the row follows its lines

        // The order is sent back to the venue before it is cancelled, which is why it shows up in
        // ReturnsToReceive below.
        await m.ReturnToVenueAsync(Row(s, first), m.Detail.Order!, "refused", "");

        // The reasons are stored as rejectReason and cancelReason, and the acting staff member is
        // stored as cancelledBy.sub, here the signed-in user's sub.
        await m.RejectOrderAsync(Row(s, second), "Out of soup");
        await m.CancelOrderAsync(Row(s, first), "Guest left", m.ActingStaff);
        // Closed orders stay in the live list with their status; a cancelled one on its way back
        // stays in the returns strip.
        Assert.Equal(("cancelled", "rejected"), (Row(s, first).Status, Row(s, second).Status));
        Assert.Equal(first, Assert.Single(Garvora.Orders.Courier.OwnerLifecycle.ReturnsToReceive(m.Orders.Orders)).OrderId);

        // Details are read from storage to show that the actions were saved, not only applied to
        // the local rows.
        var rejected = await m.OrdersRepository.FetchOrderDetailsAsync(m.OrderFolder("hall"), second, s.Life);
        var cancelled = await m.OrdersRepository.FetchOrderDetailsAsync(m.OrderFolder("hall"), first, s.Life);
        Assert.Equal(("rejected", "Out of soup"), (rejected!.Status, (string?)rejected.Raw["rejectReason"]));
        Assert.Equal(("cancelled", "Guest left", s.MySub), (cancelled!.Status, (string?)cancelled.Raw["cancelReason"],
            (string?)cancelled.Raw["cancelledBy"]?["sub"]));
        // An empty sync queue means every action above finished and none is waiting to be retried.
        Assert.Empty(s.Sync.Items);
    }
}

[Collection("backend")]
public sealed class OrdersHistoryTests(BackendFixture backend) : OrdersTestBase(backend)
{
    [Fact]
    public async Task HistoryPagesThroughThePeriodAndTotalsOnlyWhenComplete()
    {
        await using var s = await StartedSessionAsync();
        // There are 51 hall orders at 2 EUR and one bar order of 2 × 5 = 10 GEL, 52 orders in all.
        for (int i = 0; i < 51; i++) await PlaceAsync(s, "hall", 2);
        await PlaceAsync(s, "bar", 5, qty: 2);
        await s.Monitor.RefreshAsync();
        // One hall order is cancelled, so the totals below count 51 orders.
        await s.Monitor.CancelOrderAsync(s.Monitor.Orders.Orders.First(o => o.LocationId == "hall"), "test", null);
        var repo = new BrareTec.Orders.OrdersHistoryRepository(new Garvora.Auth.Orders.SessionOrdersListAuth(s.Auth.Sessions),
            new Garvora.Orders.Data.SwrOrdersStore(s.Auth.Cache), s.Auth.Http);
        string Currency(string id) => s.Monitor.Orders.Locations.First(l => l.Id == id).Currency;
        var q = new BrareTec.Orders.HistoryQuery(BrareTec.Orders.HistoryRange.Last24Hours, null, BrareTec.Orders.HistoryStatusGroup.All);
        // The window is computed once and passed to each page, so every page covers the same
        // period.
        var window = repo.WindowFor(q);

        var first = await repo.LoadAsync(q, window, null, s.Life);
        // The first page holds 50 rows and a cursor. Total returns null while the list is not
        // complete.
        Assert.Equal(50, first.Page.Rows.Count);
        Assert.NotNull(first.Page.NextCursor);
        Assert.Null(BrareTec.Orders.OrdersHistoryCodec.Total(first.Page.Rows, complete: false, Currency));

        var next = await repo.LoadAsync(q, window, first.Page.NextCursor, s.Life);
        // Merge joins the pages; all 52 order ids are distinct and the second page has no further
        // cursor.
        var rows = BrareTec.Orders.OrdersHistoryCodec.Merge(first.Page.Rows, next.Page.Rows);
        Assert.Null(next.Page.NextCursor);
        Assert.Equal(52, rows.Select(r => r.OrderId).Distinct().Count());
        var total = BrareTec.Orders.OrdersHistoryCodec.Total(rows, complete: true, Currency)!;
        // The 50 remaining hall orders give 50 × 2 = 100 EUR and the bar order gives 10 GEL.
        Assert.Equal(51, total.Count);   // the cancelled order brings nothing
        Assert.Equal(new Dictionary<string, decimal> { ["EUR"] = 100m, ["GEL"] = 10m }, total.ByCurrency);

        // The Cancelled status group leaves only the one cancelled order.
        var cancelled = await repo.LoadAsync(q with { Status = BrareTec.Orders.HistoryStatusGroup.Cancelled }, window, null, s.Life);
        Assert.Equal("cancelled", Assert.Single(cancelled.Page.Rows).Status);
    }

    [Fact]
    public async Task APhoneSearchFindsTheGuestsOrdersOfThePeriod()
    {
        await using var s = await StartedSessionAsync();
        var mine = await PlaceAsync(s, "hall", 3, phone: "+995 555 12 34 56");
        await PlaceAsync(s, "hall", 4, phone: "+995 599 00 01 11");
        var repo = new BrareTec.Orders.OrdersHistoryRepository(new Garvora.Auth.Orders.SessionOrdersListAuth(s.Auth.Sessions),
            new Garvora.Orders.Data.SwrOrdersStore(s.Auth.Cache), s.Auth.Http);
        var q = new BrareTec.Orders.HistoryQuery(BrareTec.Orders.HistoryRange.Today, "hall", BrareTec.Orders.HistoryStatusGroup.All);
        // The asked number is normalized from the digits the user typed; it matches "+995 555 12
        // 34 56" but not the "599" number.
        var asked = BrareTec.Orders.OrdersPhoneSearch.Normalize("555-123456")!;

        var outcome = await BrareTec.Orders.OrdersPhoneSearch.RunAsync(repo, q, asked, repo.WindowFor(q), null, s.Life);

        var found = Assert.IsType<BrareTec.Orders.PhoneSearchOutcome.Found>(outcome);
        Assert.Equal(mine, Assert.Single(found.Rows).OrderId);
        // Complete is true because the search covered the whole window and found the one matching
        // order.
        Assert.True(BrareTec.Orders.OrdersPhoneSearch.Complete(found));
    }
}

[Collection("backend")]
public sealed class CourierClaimTests(BackendFixture backend) : OrdersTestBase(backend)
{
    [Fact]
    public async Task AnAssignmentThatTookHoldLeavesNoNoticeAndOneThatLostNamesTheHolder()
    {
        await using var s = await StartedSessionAsync();
        var id = await PlaceAsync(s, "hall", 9);
        await s.Monitor.RefreshAsync();

        // The first assignment without override takes hold, so no notice is raised and the stored
        // order names courier c-1.
        await BrareTec.Screens.Couriers.CourierClaimWatch.AssignAsync(s, Row(s, id), "c-1", "Nino", false);
        Assert.Empty(s.Monitor.Notices);
        var held = await s.Monitor.OrdersRepository.FetchOrderDetailsAsync(s.Monitor.OrderFolder("hall"), id, s.Life);
        Assert.Equal("c-1", held?.Courier?.Sub);

        // Another dispatcher's assignment without override does not take the order from Nino.
        await BrareTec.Screens.Couriers.CourierClaimWatch.AssignAsync(s, Row(s, id), "c-2", "Giorgi", false);
        // The notice id is derived from the order id, and its message names the courier who still
        // holds the order.
        var notice = Assert.Single(s.Monitor.Notices);
        Assert.Equal((BrareTec.Delivery.CourierClaimConfirm.NoticeId(id), id), (notice.Id, notice.OrderId));
        Assert.Contains("Nino", notice.Message);

        // With override it does, and the old notice goes.
        await BrareTec.Screens.Couriers.CourierClaimWatch.AssignAsync(s, Row(s, id), "c-2", "Giorgi", true);
        // The override assignment succeeds and clears the earlier notice.
        Assert.Empty(s.Monitor.Notices);
    }
}

[Collection("backend")]
public sealed class CustomersDirectoryTests(BackendFixture backend) : OrdersTestBase(backend)
{
    [Fact]
    public async Task TheDirectoryComesFromTheOrdersAndIsSearchedByNameOrPhone()
    {
        await using var s = await StartedSessionAsync();
        // The two orders with phones "+995 555 123 456" and "+995555123456" differ only in spacing
        // and form one customer: 10 + 4 = 14 spent over 2 orders. Together with Giorgi that makes
        // 2 entries.
        await PlaceAsync(s, "hall", 10, phone: "+995 555 123 456", name: "Nino");
        await PlaceAsync(s, "bar", 4, phone: "+995555123456");
        await PlaceAsync(s, "hall", 7, phone: "+995 599 000 111", name: "Giorgi");
        var repo = new BrareTec.Customers.CustomersRepository(s.Env,
            new BrareTec.Analytics.DbObjectReader((b, k, ct) => Garvora.Core.Storage.SessionStorageExtensions.Storage(s.Auth.Sessions).GetBytesAsync(b, k, ct)),
            s.Layout.Root);
        // The error handler rethrows, so a failed load fails the test instead of being shown.
        var c = new BrareTec.Customers.CustomersController(repo.LoadAsync, e => throw e);

        await c.RefreshAsync(false, s.Life);
        Assert.Equal(2, c.Shown?.Count);
        var nino = c.Shown!.Single(e => e.DisplayName == "Nino");
        Assert.Equal((2, 14m), (nino.OrdersCount, nino.TotalSpent));

        c.SetQuery("giorgi");
        Assert.Equal("Giorgi", Assert.Single(c.Shown!).DisplayName);
        // "555-123" matches Nino's digits but not Giorgi's "599 000 111".
        c.SetQuery("555-123");
        Assert.Equal("Nino", Assert.Single(c.Shown!).DisplayName);
        // NothingFound is true when the query hides every entry, while Empty stays false because
        // the directory itself has entries.
        c.SetQuery("Lasha");
        Assert.True(c.NothingFound);
        Assert.False(c.Empty);
    }
}

[Collection("backend")]
public sealed class StorePauseTests(BackendFixture backend) : OrdersTestBase(backend)
{
    [Fact]
    public async Task AClosedLocationTakesNoGuestOrdersUntilResumedAndTheResumeCanBeUndone()
    {
        await using var s = await StartedSessionAsync();
        var pause = new BrareTec.Orders.StorePauseController(new BrareTec.Orders.StorePauseRepository(s.Env));
        // The hall is closed for 30 minutes with no channels listed and a reason that the undo
        // entry must keep.
        var request = BrareTec.Orders.StorePauseCodec.RequestFor("hall", BrareTec.Orders.PauseMode.Closed,
            new BrareTec.Orders.PauseTermForMinutes(30), new HashSet<BrareTec.Orders.PauseChannel>(), 15, "Kitchen fire drill", DateTimeOffset.UtcNow);

        await pause.ApplyAsync(request, s.Life);
        // While the hall is closed its guest orders are refused, and PlaceAsync throws on the
        // error status.
        await Assert.ThrowsAsync<HttpRequestException>(() => PlaceAsync(s, "hall", 5));
        await PlaceAsync(s, "bar", 5);   // the other location still takes orders

        // After resuming, the hall takes orders again; the refreshed entry is inactive but keeps
        // an Undo holding the old reason.
        await pause.ResumeAsync("hall", s.Life);
        await PlaceAsync(s, "hall", 5);
        await pause.RefreshAsync(["hall"], s.Life);
        var entry = pause.Entries["hall"];
        Assert.False(BrareTec.Orders.StorePauseCodec.Active(entry.State, DateTimeOffset.UtcNow));
        Assert.Equal("Kitchen fire drill", entry.Undo?.Reason);

        // Undo brings back the earlier pause, which is active again after a refresh.
        await pause.UndoAsync("hall", s.Life);
        await pause.RefreshAsync(["hall"], s.Life);
        Assert.True(BrareTec.Orders.StorePauseCodec.Active(pause.Entries["hall"].State, DateTimeOffset.UtcNow));
    }
}

public sealed class OrderArrivalTrackerTests
{
    [Fact]
    public void TheBellRingsOnceForANewOrderWaitsWhileHiddenAndRepeatsUntilOpened()
    {
        // The trace below shows repeats 10_000 ms apart: a ring at 3_000, none at 5_000, and
        // another at 13_000.
        var t = new BrareTec.Orders.OrderArrivalTracker(10_000);
        var repeat = BrareTec.Orders.ArrivalSoundMode.Repeat;
        // New builds an entry with status "new"; its item count decides whether it counts as an
        // order.
        BrareTec.Orders.ArrivalEntry New(string id, int items = 1) => new(id, "new", items, 5);

        // The first feed only records what is already there, so it never rings.
        Assert.False(t.OnFeed([New("a")], repeat, 0, true).Ring);              // the first feed only primes
        Assert.False(t.OnFeed([New("a"), New("b", 0)], repeat, 1_000, true).Ring);   // an empty session is no order
        Assert.False(t.OnFeed([New("a"), New("b")], repeat, 2_000, false).Ring);     // hidden: the ring waits
        // The ring held back while hidden sounds on the first visible tick.
        Assert.True(t.OnTick(repeat, 3_000, true));
        Assert.False(t.OnTick(repeat, 5_000, true));
        Assert.True(t.OnTick(repeat, 13_000, true));
        // Acknowledging "b", the only unopened order, stops the repeats.
        t.Acknowledge("b");
        Assert.False(t.OnTick(repeat, 30_000, true));
    }
}

public sealed class OwnerRetryBannerTests
{
    [Fact]
    public void ARetryThatNeedsAttentionIsToldApartFromAFailedOne()
    {
        // The language is fixed to English so that the banner compares against the English
        // strings.
        Garvora.UI.Localization.GarvoraLanguage.SetOverride("en");
        // Each banner is built from a retry with the given state and attempt 2; the formatter
        // returns an empty string.
        string? Banner(string state) => BrareTec.Strings.OrdersStrings.RetryBanner(Garvora.Orders.Courier.OwnerRetry.View.Attention,
            Garvora.Orders.Courier.OwnerRetry.Parse(new JsonObject { ["state"] = state, ["attempt"] = 2 }), _ => "");
        Assert.Equal(BrareTec.Strings.OrdersStrings.LifecycleRetryAttention, Banner("attention"));
        Assert.Equal(BrareTec.Strings.OrdersStrings.LifecycleRetryFailed, Banner("failed"));
        Assert.NotEqual(Banner("attention"), Banner("failed"));
    }
}
