/*
 * Tests the dish editor's save path. A dish is created from an EditableDish draft and loaded back.
 * It is then edited into a copy with a new price, a weekly schedule, a pricing rule and one
 * location price removed, and only the delta between the two is sent. Reloading the dish and the
 * category list shows the changes applied and untouched fields, such as tags, kept. A second test,
 * which needs no backend, checks how MenuTransitions.PriceChange maps a typed own price to a scope
 * mode.
 */
using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Menu;

namespace Business.Tests;

/// <summary>The dish editor's save path (what MenuController.SaveDishAsync sends) against the stand-in.</summary>
[Collection("backend")]
public sealed class DishEditorTests(BackendFixture backend)
{
    [Fact]
    public async Task ADishCreatedAndThenEditedKeepsItsPriceScheduleAndLocationPrices()
    {
        // Reuses MenuTests' helper to get a signed-in owner session.
        await using var s = await MenuTests.OwnerSessionAsync(backend);
        var draft = new EditableDish
        {
            Id = "item_soup", CategoryId = "soups", Name = "Soup", Price = 10,
            LocationPrices = new Dictionary<string, double> { ["hall"] = 11, ["terrace"] = 12 },
            Tags = ["spicy"],
        };
        Assert.True((await s.Menu.CreateDishAsync("soups", "Soups", DishCodec.ToMenuItemJson(draft, s.Env.NowIso()), default)).Success);
        var original = await s.Menu.LoadDishAsync("item_soup", null, default);
        Assert.Equal(("Soup", 10.0, "soups"), (original.Name, original.Price!.Value, original.CategoryId!));
        Assert.NotNull(original.Raw);

        // Edited as the editor does: a new price, a Monday-only schedule, a happy-hour rule, the
        // hall's own price dropped.
        var week = Weekdays.Order.Select(d => new DaySchedule(Weekdays.Wire(d), d == Weekday.Monday,
            d == Weekday.Monday ? [new DayPeriod("p", "10:00", "14:00", false)] : [])).ToList();
        var edited = original with
        {
            Price = 15,
            Availability = new DishAvailability(week),
            Pricing = [new PricingRule("percent", 20, null)],
            LocationPrices = new Dictionary<string, double> { ["terrace"] = 12 },
        };
        // The delta of a dish against itself is empty, so only changed fields are sent.
        Assert.Empty(DishCodec.Delta(original, original));
        var delta = DishCodec.Delta(original, edited);
        Assert.True((await s.Menu.UpdateDishDeltaAsync("soups", "item_soup", delta, default)).Success);

        var saved = await s.Menu.LoadDishAsync("item_soup", null, default);
        Assert.Equal(15, saved.Price);
        // The hall price is missing from the edited map, so the delta must carry its removal,
        // leaving only terrace.
        Assert.Equal(["terrace"], saved.LocationPrices.Keys);
        var monday = Assert.Single(saved.Availability!.Schedule, d => d.IsOpen);
        Assert.Equal(Weekday.Monday, Weekdays.FromWire(monday.Weekday));
        Assert.Equal(("10:00", "14:00"), (monday.Periods[0].Start, monday.Periods[0].End));
        Assert.Equal(7, saved.Availability.Schedule.Count);
        Assert.Equal(20, Assert.Single(saved.Pricing).DiscountPercent);
        // Tags were not edited yet are still present, showing the delta update does not replace
        // the whole dish.
        Assert.Equal(["spicy"], saved.Tags);

        // The menu list shows the saved dish in its category.
        Snapshot<IReadOnlyList<CategorySummary>>? menu = null;
        // LoadCategoriesAsync reports through a callback, and the last snapshot it passes is the
        // one kept.
        await s.Menu.LoadCategoriesAsync(snap => menu = snap, default);
        var row = menu!.Value.SelectMany(c => c.Items).Single(d => d.Id == "item_soup");
        Assert.Equal((15.0, "soups"), (row.Price!.Value, row.CategoryId!));
    }

    [Fact]
    public void AnOwnPriceThatIsNoNumberChangesNothing()
    {
        // A valid number switches Auto to Own, and null switches Own back to Auto. NaN and
        // negative prices return null, meaning no change.
        Assert.Equal(ScopeMode.Own, MenuTransitions.PriceChange(ScopeMode.Auto, 9)!.Mode);
        Assert.Equal(ScopeMode.Auto, MenuTransitions.PriceChange(ScopeMode.Own, null)!.Mode);
        Assert.Null(MenuTransitions.PriceChange(ScopeMode.Auto, double.NaN));
        Assert.Null(MenuTransitions.PriceChange(ScopeMode.Auto, -1));
    }
}
