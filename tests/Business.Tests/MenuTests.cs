/*
 * Tests the menu through MenuRepository on an owner session with two seeded locations. It also
 * tests the pure MenuQuick, MenuOutbox and MenuBulk helpers, which build quick edits, undo them,
 * queue them offline and plan bulk price changes. A quick edit is built from a dish summary,
 * turned into a JSON delta by UpdatesOf, written with UpdateDishDeltaAsync and then reloaded. In
 * one case the backend is down: the edit is queued to a file outbox and judged against the stored
 * dish before it is written.
 */
using System.Text;
using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Menu;
using BrareTec.Session;
using Garvora.Auth;
using Garvora.Core.Platform;

namespace Business.Tests;

/// <summary>The menu jobs through the menu repository and the quick-edit arithmetic the menu
/// controller runs, against the stand-in.</summary>
[Collection("backend")]
public sealed class MenuTests(BackendFixture backend)
{
    /// <summary>A started session of a new owner with the locations hall and terrace.</summary>
    internal static async Task<BusinessSession> OwnerSessionAsync(BackendFixture backend)
    {
        var layout = backend.NewLayout();
        var auth = backend.NewAuth(layout);
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", "Ann Owner");
        var owner = await auth.Sessions.CurrentOwnerIdAsync();
        // The location files are written straight into storage under the owner id before the
        // session starts, so StartAsync already sees both.
        foreach (var id in new[] { "hall", "terrace" })
            await auth.Storage.PutBytesAsync(auth.Sessions.Brand.DataBucket, $"users/{owner}/locations/{id}.json",
                Encoding.UTF8.GetBytes(new JsonObject { ["displayName"] = id, ["currency"] = "EUR", ["timezone"] = "UTC" }.ToJsonString()),
                "application/json");
        var s = new BusinessSession(auth, layout, new BusinessPrefs(Path.Combine(layout.Root, BusinessPrefs.FileName)), NullLog.Instance);
        await s.StartAsync();
        return s;
    }

    private static async Task<IReadOnlyList<CategorySummary>> LoadAsync(MenuRepository menu)
    {
        // The callback's last snapshot is kept. A Failure fails the test before its value is used.
        Snapshot<IReadOnlyList<CategorySummary>>? last = null;
        await menu.LoadCategoriesAsync(snap => last = snap, default);
        Assert.Null(last!.Failure);
        return last.Value;
    }

    /// <summary>
    /// Reloads every category and picks the dish by id across all of them. Single throws if the
    /// dish is missing or appears twice.
    /// </summary>
    private static async Task<DishSummary> DishAsync(MenuRepository menu, string id) =>
        (await LoadAsync(menu)).SelectMany(c => c.Items).Single(d => d.Id == id);

    private static async Task<DishSummary> SoupAsync(BusinessSession s)
    {
        Assert.True((await s.Menu.CreateCategoryAsync("soups", "Soups", new Dictionary<string, string>(), 1, default)).Success);
        // The dish gets a base price of 12 and its own price in each location: 12 in hall and 14
        // on terrace.
        Assert.True((await s.Menu.UpdateDishDeltaAsync("soups", "borscht", new JsonObject
        {
            ["name"] = "Borscht", ["price"] = 12.0, ["locationPrices"] = new JsonObject { ["hall"] = 12.0, ["terrace"] = 14.0 },
        }, default)).Success);
        return await DishAsync(s.Menu, "borscht");
    }

    [Fact]
    public async Task ADishStoppedHereUntilEndOfDayIsStoppedOnlyHereAndUndoBringsItBack()
    {
        await using var s = await OwnerSessionAsync(backend);
        var dish = await SoupAsync(s);
        var now = s.Env.NowMs();
        // With EndOfDay in UTC, UntilFor gives the next UTC midnight after now, as the ISO string
        // parsed below.
        var until = MenuQuick.UntilFor(StopTerm.EndOfDay, "UTC", now);
        // With scope Here, the stop applies to hall only. UpdatesOf builds the delta from the edit
        // and the dish's location prices.
        var edit = MenuQuick.StopEdit(dish, "hall", StopScope.Here, until, now);
        Assert.True((await s.Menu.UpdateDishDeltaAsync("soups", dish.Id, MenuQuick.UpdatesOf(edit, dish.LocationPrices), default)).Success);

        var stopped = await DishAsync(s.Menu, dish.Id);
        // StopStateOf reads the per-location stop and its term as of now. Terrace has none.
        Assert.Equal(new StopState(StopScope.Here, until), MenuQuick.StopStateOf(stopped, "hall", now));
        Assert.Null(MenuQuick.StopStateOf(stopped, "terrace", now));
        // TermOf maps the stored end time back to the EndOfDay term.
        Assert.Equal(StopTerm.EndOfDay, MenuQuick.TermOf(until, "UTC", now));
        Assert.Equal(new DateTimeOffset(DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime.Date.AddDays(1), TimeSpan.Zero),
            DateTimeOffset.Parse(until!));

        // The inverse is built from the dish as it was before the stop. Writing it removes the
        // hall entry entirely and leaves StoplistByLocation empty.
        var inverse = MenuQuick.Inverse(dish, edit, now);
        Assert.True((await s.Menu.UpdateDishDeltaAsync("soups", dish.Id, MenuQuick.UpdatesOf(inverse, dish.LocationPrices), default)).Success);
        var back = await DishAsync(s.Menu, dish.Id);
        Assert.Null(MenuQuick.StopStateOf(back, "hall", now));
        Assert.Empty(back.StoplistByLocation);
    }

    [Fact]
    public async Task AQuickPriceOfALocationWithItsOwnPricePersistsThereAndLeavesTheBasePrice()
    {
        await using var s = await OwnerSessionAsync(backend);
        var dish = await SoupAsync(s);
        var now = s.Env.NowMs();
        // PriceEdit sets the terrace price to 15.5. The base price of 12 and hall's own 12 stay as
        // they were.
        var edit = MenuQuick.PriceEdit(dish, "terrace", 15.5, now);
        Assert.True((await s.Menu.UpdateDishDeltaAsync("soups", dish.Id, MenuQuick.UpdatesOf(edit, dish.LocationPrices), default)).Success);

        var saved = await DishAsync(s.Menu, dish.Id);
        Assert.Equal(15.5, MenuQuick.EffectivePrice(saved, "terrace"));
        Assert.Equal(12.0, saved.Price);
        Assert.Equal(12.0, MenuQuick.EffectivePrice(saved, "hall"));
        // The loaded data shows the edit, so the overlay lets it go.
        var (_, kept) = MenuQuick.Overlay(await LoadAsync(s.Menu), new() { [dish.Id] = edit }, now);
        Assert.Empty(kept);
    }

    [Fact]
    public async Task AQuickPriceMadeWhileTheStandInIsDownIsQueuedAndLandsOnTheWholeDishWhenItIsBack()
    {
        await using var s = await OwnerSessionAsync(backend);
        var dish = await SoupAsync(s);
        // A description and a variant group are stored, so the queued write can be checked later
        // for not dropping them.
        Assert.True((await s.Menu.UpdateDishDeltaAsync("soups", dish.Id, new JsonObject
        {
            ["description"] = "Beetroot soup",
            ["variantGroups"] = new JsonArray(new JsonObject
            {
                ["id"] = "size", ["name"] = "Size",
                ["variants"] = new JsonArray(new JsonObject { ["id"] = "big", ["name"] = "Big", ["price"] = 3.0 }),
            }),
        }, default)).Success);
        await s.Menu.LoadDishAsync(dish.Id, dish, default);
        var now = s.Env.NowMs();
        var edit = MenuQuick.PriceEdit(dish, "hall", 13, now);
        // The outbox is a JSON file under the session's layout root. Enqueue returns the new
        // queue, and Save writes it.
        var outbox = new MenuOutboxStore(Path.Combine(s.Layout.Root, "menu-outbox.json"));

        // WhileDownAsync runs its body while the backend cannot be reached; afterwards the backend
        // answers again.
        await backend.WhileDownAsync(async () =>
        {
            // The quick write reads the stored dish first (with the list row as hint): offline that
            // read fails as offline, so the edit is queued instead of written over the row.
            var failed = await Assert.ThrowsAnyAsync<Exception>(() => s.Menu.LoadDishAsync(dish.Id, dish, default));
            // IsOfflineError classifies the failure as offline, which is the case that sends the
            // edit to the outbox.
            Assert.True(MenuOutbox.IsOfflineError(failed));
            // The queued entry holds the edit, its inverse, the owner sub, the dish name and the
            // time it was made.
            outbox.Save(MenuOutbox.Enqueue(outbox.Load(), MenuOutbox.Of(dish, edit, MenuQuick.Inverse(dish, edit, now), s.OwnerSub, dish.Name, now)));
        });

        // Back: the flush reads the stored dish, judges the queued edit against it and writes it.
        var q = Assert.Single(outbox.Load());
        // Reading with a null hint returns the stored dish, including the description and variants
        // written above.
        var canon = await s.Menu.LoadDishAsync(q.ItemId, null, default);
        // VerdictOf weighs the queued entry against the stored price, location prices, stoplist
        // flag and term, and the per-location stops taken from the raw dish. Write means the edit
        // still has to be written.
        Assert.Equal(MenuOutbox.Verdict.Write, MenuOutbox.VerdictOf(q, canon.Price, canon.LocationPrices, canon.Stoplist, canon.StoplistUntil,
            MenuOutbox.StopByLocationOf(canon.Raw), now));
        // ToPending turns the entry into a pending edit for now, with a window of 5 * 60,000 ms,
        // or 5 minutes. Its delta is built over the stored location prices, not the old list row.
        var updates = MenuQuick.UpdatesOf(MenuOutbox.ToPending(q, now, 5 * 60_000), canon.LocationPrices);
        // The category comes from the queued entry, else from the stored dish, else it is left
        // empty.
        Assert.True((await s.Menu.UpdateDishDeltaAsync(q.CategoryId ?? canon.CategoryId ?? "", q.ItemId, updates, default)).Success);

        var stored = await s.Menu.LoadDishAsync(dish.Id, null, default);
        // Only hall changed, to 13. Terrace keeps 14 and the base price keeps 12, and the
        // description and variant group survive.
        Assert.Equal((13.0, 14.0, 12.0), (stored.LocationPrices["hall"], stored.LocationPrices["terrace"], stored.Price));
        Assert.Equal("Beetroot soup", stored.Description);
        Assert.Equal(["Big"], Assert.Single(stored.VariantGroups).Variants.Select(v => v.Name));
    }

    [Fact]
    public async Task ACategoryIsAddedRenamedGivenAPhotoReorderedAndDeletedAndItsDishesBecomeUncategorized()
    {
        await using var s = await OwnerSessionAsync(backend);
        await SoupAsync(s);
        Assert.True((await s.Menu.CreateCategoryAsync("drinks", "Drinks", new Dictionary<string, string> { ["ru"] = "Напитки" }, 2, default)).Success);
        Assert.Equal(["soups", "drinks"], (await LoadAsync(s.Menu)).Select(c => c.Id));

        Assert.True((await s.Menu.RenameCategoryAsync("soups", "Hot soups", new Dictionary<string, string> { ["ka"] = "სუპები" }, default)).Success);
        var renamed = (await LoadAsync(s.Menu)).Single(c => c.Id == "soups");
        Assert.Equal("Hot soups", renamed.Name);
        Assert.Equal(["ka"], renamed.NameTranslations.Keys);

        // A photo: the original uploaded, the category pointed at it, its medium size readable by anyone.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // Only the hash of the uploaded original is used; the category is then pointed at it.
        var (hash, _) = await s.Images.UploadCategoryOriginalAsync("drinks", png, "png", default);
        Assert.True((await s.Menu.SetCategoryImageAsync("drinks", hash, default)).Success);
        var drinks = (await LoadAsync(s.Menu)).Single(c => c.Id == "drinks");
        Assert.Equal(1, drinks.ImageCount);
        // The medium size is fetched by plain URL with a client that carries no session
        // credentials.
        using (var http = new HttpClient())
            Assert.NotEmpty(await http.GetByteArrayAsync(s.Menu.CategoryImageUrl(s.OwnerSub, "drinks", drinks.ImageVersion, "medium")));

        // Order: drinks moved before soups.
        Assert.True((await s.Menu.SetCategorySortOrderAsync("drinks", 0, default)).Success);
        // Sort order 0 puts drinks ahead of soups, which was created with order 1.
        Assert.Equal(["drinks", "soups"], (await LoadAsync(s.Menu)).Select(c => c.Id));

        // Deleting a category keeps its dishes: they reappear under the uncategorized id, listed
        // last.
        Assert.True((await s.Menu.DeleteCategoryAsync("soups", default)).Success);
        var after = await LoadAsync(s.Menu);
        Assert.Equal(["drinks", CategorySummary.UncategorizedId], after.Select(c => c.Id));
        Assert.Equal(["borscht"], after.Last().Items.Select(d => d.Id));
    }

    [Fact]
    public async Task ADishMovedToAnotherCategoryIsPickedIntoAnOwnMenuThenDeleted()
    {
        await using var s = await OwnerSessionAsync(backend);
        await SoupAsync(s);
        Assert.True((await s.Menu.CreateCategoryAsync("lunch", "Lunch", new Dictionary<string, string>(), 2, default)).Success);
        // The move takes the dish id, the old and new category ids and the new category's name.
        // The fifth argument is passed as null.
        Assert.True((await s.Menu.MoveDishToCategoryAsync("borscht", "soups", "lunch", "Lunch", null, default)).Success);
        // The sort order is set within the new category, 20 here.
        Assert.True((await s.Menu.SetSortOrderAsync("lunch", "borscht", 20, default)).Success);
        var moved = await DishAsync(s.Menu, "borscht");
        Assert.Equal(("lunch", 20), (moved.CategoryId, moved.SortOrder));

        var own = new CustomMenu { Id = "cm1", Name = "Business lunch", ItemIds = ["borscht"], SortOrder = 1 };
        // IncludeInMarket is set after the initializer and reads back as true.
        own.IncludeInMarket = true;
        // SaveCustomMenusAsync is given the full list of custom menus.
        Assert.True((await s.Menu.SaveCustomMenusAsync([own], default)).Success);
        Snapshot<IReadOnlyList<CustomMenu>>? menus = null;
        await s.Menu.LoadCustomMenusAsync(x => menus = x, default);
        var read = Assert.Single(menus!.Value);
        Assert.Equal(("Business lunch", true), (read.Name, read.IncludeInMarket == true));
        Assert.Equal(["borscht"], read.ItemIds);

        // DeleteDishAsync is given the dish's current category, which is lunch after the move.
        Assert.True((await s.Menu.DeleteDishAsync("lunch", "borscht", default)).Success);
        Assert.Empty((await LoadAsync(s.Menu)).SelectMany(c => c.Items));
    }

    [Fact]
    public void AStopWhoseTermHasPassedNoLongerCounts()
    {
        var now = DateTimeOffset.Parse("2026-03-10T12:00:00Z").ToUnixTimeMilliseconds();
        // The dish-wide stop ends at the start of now's day, and the hall stop ends a day earlier.
        // Both have passed at now, so hall shows no stop and terrace counts no other local stop.
        var dish = new DishSummary("d", "D", new Dictionary<string, string>(), 5, "active", 0, "c", 0, null,
            true, "2026-03-10T00:00:00.000Z", null, new Dictionary<string, string> { ["hall"] = "2026-03-09T00:00:00.000Z" }, null);
        Assert.Null(MenuQuick.StopStateOf(dish, "hall", now));
        Assert.Equal(0, MenuQuick.OtherLocalStops(dish, "terrace", now));
    }

    [Fact]
    public void AnOfflineStopKeptInTheOutboxIsWrittenOnlyOverTheValuesItReplacedAndGoesWhenUndone()
    {
        var now = DateTimeOffset.Parse("2026-03-10T12:00:00Z").ToUnixTimeMilliseconds();
        var dish = new DishSummary("d", "Soup", new Dictionary<string, string>(), 5, "active", 0, "c", 0, null, false, null, null, null, null);
        // The stop is for hall only and has no end time. Its inverse is built from the unstopped
        // dish.
        var stop = MenuQuick.StopEdit(dish, "hall", StopScope.Here, null, now);
        var undo = MenuQuick.Inverse(dish, stop, now);
        // A fresh temporary directory gives the store a file of its own, with no session involved.
        var store = new MenuOutboxStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "menu-outbox.json"));
        store.Save(MenuOutbox.Enqueue([], MenuOutbox.Of(dish, stop, undo, "owner-1", "Soup", now)));
        var q = Assert.Single(store.Load());

        var none = new Dictionary<string, double>();
        // With no hall stop stored, the edit still has to be written. A hall entry stored the way
        // this edit writes it counts as Landed, and a hall stop with a later end time counts as
        // Overtaken.
        Assert.Equal(MenuOutbox.Verdict.Write, MenuOutbox.VerdictOf(q, 5, none, false, null, new Dictionary<string, string>(), now));
        Assert.Equal(MenuOutbox.Verdict.Landed, MenuOutbox.VerdictOf(q, 5, none, false, null, new Dictionary<string, string> { ["hall"] = "" }, now));
        Assert.Equal(MenuOutbox.Verdict.Overtaken, MenuOutbox.VerdictOf(q, 5, none, false, null,
            new Dictionary<string, string> { ["hall"] = "2026-03-11T00:00:00.000Z" }, now));

        // Apply gives the dish as it looks after the stop. A restore edit made from there, with
        // its own inverse, forms an entry that undoes the queued stop.
        var stopped = MenuQuick.Apply(dish, stop);
        var back = MenuOutbox.Of(stopped, MenuQuick.RestoreEdit(stopped, "hall", MenuQuick.StopStateOf(stopped, "hall", now)!, now),
            MenuQuick.Inverse(stopped, MenuQuick.RestoreEdit(stopped, "hall", MenuQuick.StopStateOf(stopped, "hall", now)!, now), now), "owner-1", "Soup", now);
        // Enqueueing that undo against the unsent stop cancels both, and the queue ends empty.
        Assert.Empty(MenuOutbox.Enqueue(store.Load(), back));
    }

    [Fact]
    public async Task ADishHiddenFromWebDeliveryWithItsOwnOnlinePriceIsReadBackHiddenOnline()
    {
        await using var s = await OwnerSessionAsync(backend);
        // The channel controller sits on a channels repository that reads through the session's
        // locations repository.
        var channels = new ChannelController(new ChannelsRepository(s.Env, s.LocationsRepo));
        await channels.RefreshAsync("hall", true, default);
        // A new location starts with the Web channel only.
        Assert.Equal([SalesChannel.Web], channels.EntryOf("hall").Data.Channels);
        // The dish stays visible but is hidden from web delivery and given its own online price of
        // 13.5. Next, the whole drinks category is hidden, with no dish id.
        await channels.SetAsync("hall", SalesChannel.Web, "borscht", "soups",
            new ChannelState(false, new HashSet<WebHideMode> { WebHideMode.Delivery }, 13.5), default);
        await channels.SetAsync("hall", SalesChannel.Web, null, "drinks", ChannelState.Default with { Hidden = true }, default);
        // An empty WritesMap means no channel write is left pending after both calls.
        Assert.Empty(channels.EntryOf("hall").WritesMap);

        // A second controller reads the stored state instead of the first controller's data.
        var again = new ChannelController(new ChannelsRepository(s.Env, s.LocationsRepo));
        await again.RefreshAsync("hall", true, default);
        var data = again.EntryOf("hall").Data;
        Assert.Equal([WebHideMode.Delivery], data.Item(SalesChannel.Web, "borscht").Modes);
        Assert.Equal(13.5, data.Item(SalesChannel.Web, "borscht").Price);
        // Hiding only the delivery mode does not count as hidden in the summary. A dish in the
        // hidden category counts as hidden even though its own state was never set.
        Assert.False(data.Summary("borscht", "soups").AnyHidden);
        Assert.True(data.Summary("cola", "drinks").AnyHidden);
    }

    [Fact]
    public void ABulkPriceRiseIsRoundedToTheStepThePricesUseAndSkipsDishesWithoutAPrice()
    {
        // Dish builds a summary with a base price and optional per-location prices, and every
        // other field fixed.
        DishSummary Dish(string id, double? price, IReadOnlyDictionary<string, double>? here = null) =>
            new(id, id, new Dictionary<string, string>(), price, "active", 0, "c", 0, null, false, null, here, null, null);
        var dishes = new[] { Dish("a", 10), Dish("b", 25), Dish("c", null), Dish("d", 12, new Dictionary<string, double> { ["hall"] = 15 }), Dish("e", 1) };
        // DefaultRounding picks the step from the prices in use. Whole numbers such as these give
        // One.
        var rounding = MenuBulk.DefaultRounding([10, 25, 15, 1]);
        Assert.Equal(PriceRounding.One, rounding);

        // PricePlan raises prices by 12 percent for hall, using a dish's own hall price where it
        // has one. Dish c has no price and is counted as skipped.
        var plan = MenuBulk.PricePlan(dishes, "hall", 12, rounding);
        Assert.Equal(1, plan.SkippedNoPrice);
        // 11.2 → 11, 28 → 28, 16.8 → 17 (the location's own price), 1.12 → 1 (unchanged, left out).
        Assert.Equal([("a", 10.0, 11.0), ("b", 25.0, 28.0), ("d", 15.0, 17.0)], plan.Lines.Select(l => (l.Dish.Id, l.Old, l.New)));
        // ParsePercent returns null for zero. It reads a typographic minus with a percent sign as
        // -15.
        Assert.Null(MenuBulk.ParsePercent("0"));
        Assert.Equal(-15, MenuBulk.ParsePercent("−15%"));
    }
}
