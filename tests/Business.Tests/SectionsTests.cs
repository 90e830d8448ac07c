/*
 * Exercises three business sections against the test backend, building each controller the way its
 * screen does. Every test first gets a fresh owner session and location from the shared fixture
 * and disposes the session when it ends. The analytics test places guest orders over HTTP and
 * cancels one through the order monitor. It then checks the period summaries worked out from the
 * stored orders. The shift-tasks test takes one task through create, done, reopen and tagging, and
 * reads it back on a fresh board. The salon test books, has an overlap refused, applies statuses
 * and then watches a second controller hear a guest booking over the live feed.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BrareTec.Analytics;
using BrareTec.Salon;
using BrareTec.Screens.Salon;
using BrareTec.Session;
using BrareTec.ShiftTasks;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Storage;
using Garvora.Orders.State;

namespace Business.Tests;

/// <summary>Analytics, the shift-tasks board and the salon board, through the code their screens
/// call, against the stand-in.</summary>
[Collection("backend")]
public sealed class SectionsTests(BackendFixture backend)
{
    [Fact]
    public async Task AnalyticsPeriodsAreWorkedOutFromTheStoredOrders()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        await using var _s = s;
        using var http = new HttpClient();
        // Three guest orders with totals 2×5=10, 3+5=8 and 4, so the one to cancel can be found by
        // its total alone.
        foreach (var items in new[]
        {
            new JsonArray(new JsonObject { ["name"] = "Soup", ["qty"] = 2, ["price"] = 5 }),
            new JsonArray(new JsonObject { ["name"] = "Tea", ["qty"] = 1, ["price"] = 3 }, new JsonObject { ["name"] = "Soup", ["qty"] = 1, ["price"] = 5 }),
            new JsonArray(new JsonObject { ["name"] = "Tea", ["qty"] = 1, ["price"] = 4 }),
        })
        {
            using var r = await http.PostAsJsonAsync(backend.Address + "/public/orders",
                new JsonObject { ["owner"] = s.OwnerSub, ["locationId"] = loc, ["items"] = items });
            r.EnsureSuccessStatusCode();
        }
        // The last one is cancelled on the Orders tab: counted as cancelled, not as revenue.
        await s.Monitor.RefreshAsync();
        // Cancelling the order worth 4 leaves 10+8=18 of revenue over 2 orders, with 1 cancelled.
        await s.Monitor.CancelOrderAsync(s.Monitor.Orders.Orders.Single(o => o.TotalAmount == 4), "Guest left", null);

        // As the analytics screen builds its controller.
        FinanceRepository repo = new(s.Env, new DbObjectReader((bucket, key, ct) => s.Auth.Sessions.Storage().GetBytesAsync(bucket, key, ct)), s.Layout.Root);
        // Load errors are rethrown so a failed load fails the test. The zone is UTC so that day
        // boundaries agree with DateTime.UtcNow below.
        var c = new AnalyticsController((ids, ct) => repo.LoadAsync(ids, ct), e => throw e) { Zone = TimeZoneInfo.Utc };
        await c.RefreshAsync([loc], true, s.Life);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        var week = c.Summary(today, _ => "EUR")!;
        // Worked through: revenue 10+8=18, 2 orders, average check 18/2=9, 1 cancelled. Soup
        // quantity is 2+1=3, and the last series point is today, holding all 18.
        Assert.Equal((18.0, 2, 9.0, 1), (week.RevenueByCurrency["EUR"], week.Orders, week.AvgCheck, week.Cancelled));
        Assert.Equal(3.0, week.TopDishes["Soup"]);
        Assert.Equal(18.0, week.Series[^1].Value);

        // A week on, the same orders are the previous period: the period itself is empty.
        var later = c.Summary(today.AddDays(7), _ => "EUR")!;
        // Seven days later the current period has 0 orders, while the previous period holds the 2
        // orders and 18 of revenue.
        Assert.Equal((0, 2, 18.0), (later.Orders, later.PrevOrders, later.PrevRevenue));

        c.SetPeriod(FinanceMath.Period.Today);
        // A cutoff of 24 takes in the whole day, so both orders count up to the cutoff and the
        // hourly values add up to 18.
        var compare = c.TodayCompare(today, 24, _ => "EUR")!;
        Assert.Equal((18.0, 2, 18.0), (compare.Today.FullDayByCurrency["EUR"], compare.Today.OrdersToCutoff, compare.Hours.Sum(h => h.Today)));
        Assert.Null(compare.VsWeekPct);   // nothing a week ago to compare with
    }

    [Fact]
    public async Task AShiftTaskIsCreatedCompletedReopenedAndTagged()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        await using var _s = s;
        var notices = new List<ShiftNotice>();
        var c = new ShiftTasksController(s.Env);
        c.Notice += notices.Add;
        // With one location the board selects it by itself; LoadAsync must come after this so it
        // loads that location's tasks.
        c.SetLocations(s.Locations);
        Assert.Equal(loc, c.LocationId);
        await c.LoadAsync(s.Life);

        await c.AddAsync("Clean the fridge", cancellationToken: s.Life);
        var task = Assert.Single(c.AllTasks);
        // A new task starts as "open", and its author is the name given at signup.
        Assert.Equal(("open", "Ann Owner"), (task.Status, task.CreatedBy?.Name));
        await c.ToggleDoneAsync(task, s.Life);
        Assert.True(Assert.Single(c.AllTasks).IsDone);
        // With done tasks hidden, the only (done) task drops out of Filtered. Reopening it brings
        // it back while hiding stays on.
        c.ToggleHideDone();
        Assert.Empty(c.Filtered);
        await c.ToggleDoneAsync(c.AllTasks[0], s.Life);
        Assert.Equal("open", Assert.Single(c.Filtered).Status);

        await c.SaveTagsAsync([new ShiftTag("kitchen", "Kitchen", "#EF4444")], s.Life);
        // The save sets a note, the "kitchen" tag id, high priority and a due date. The empty
        // notice list shows that none of these steps raised a notice.
        await c.SaveEditorAsync(c.AllTasks[0], false, "Clean the fridge", "top shelf", ["kitchen"], "high", "2026-01-02", s.Life);
        Assert.Empty(notices);

        // Stored per location: a fresh board reads it back.
        var again = new ShiftTasksController(s.Env);
        again.SetLocations(s.Locations);
        // A fresh controller has nothing in memory, so what it finds here comes from storage for
        // the selected location.
        await again.RefreshAsync(s.Life);
        var stored = Assert.Single(again.AllTasks);
        Assert.Equal(("Kitchen", "top shelf", true), (Assert.Single(ShiftTasksLogic.TagsOf(stored, again.Tags)).Name, stored.Note, stored.IsHigh));
        // Due 2026-01-02, not done, checked on 2026-01-03: one day past, so it counts as overdue.
        Assert.True(ShiftTasksLogic.IsOverdue(stored.DueDate, stored.IsDone, new DateOnly(2026, 1, 3)));

        // Deleting the tag takes it off the task too.
        await again.SaveTagsAsync([], s.Life);
        Assert.Empty(again.AllTasks[0].Tags);
    }

    [Fact]
    public async Task ASalonBookingIsStoredAnOverlapRefusedAndAStatusApplied()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        await using var _s = s;
        // The second argument is a callback that does nothing here.
        var c = new SalonController(new AppointmentsRepository(s.Env, new SwrSalonCache(s.Auth.Cache)), (_, _) => Task.CompletedTask);
        var settled = new List<SignalResult>();
        c.Settled += settled.Add;
        await c.StartAsync(loc, s.Locations[0].S3Prefix);
        await c.AddSpecialistAsync("Maria");
        var maria = Assert.Single(c.Ui.Specialists).Id;
        // Tomorrow, so every booking falls in the future.
        var day = c.Today().AddDays(1);
        NewReservationInput At(string time, string minutes, string name) =>
            SalonBoard.BookInput(day, time, minutes, name, "+1 555", "", maria, null, TimeZoneInfo.Utc)!;

        await c.BookAsync(At("10:00", "60", "Eve"));
        await c.BookAsync(At("10:30", "30", "Zoe"));     // overlaps Eve with the same specialist
        await c.BookAsync(At("11:00", "30", "Ida"));     // starts as Eve ends
        // Four results in order; the last three are the bookings. Zoe (10:30 to 11:00) overlaps
        // Eve (10:00 to 11:00) with the same specialist and is refused. Ida starts at 11:00,
        // exactly as Eve's 60 minutes end, and is accepted.
        Assert.Equal([true, true, false, true], settled.Select(r => r.Success));
        Assert.Equal("slot_taken", settled[2].Reason);

        c.SetDay(day);
        // One column per specialist; Maria's lists only the accepted bookings, in start order.
        var column = SalonBoard.Columns(c.Ui, TimeZoneInfo.Utc).Single(col => col.Specialist?.Id == maria);
        Assert.Equal(["Eve", "Ida"], column.Reservations.Select(r => r.Name));

        var eve = column.Reservations[0];
        await c.SetStatusAsync(eve.Id, "seated");
        await c.SetStatusAsync(eve.Id, "confirmed");    // no way back from seated
        // After "seated", a move to "confirmed" is refused as invalid_transition, and the stored
        // status stays "seated".
        Assert.Equal(("seated", false, "invalid_transition"), (c.Ui.Reservations[eve.Id].Status, settled[^1].Success, settled[^1].Reason));

        // Stored: a board on another device (its own cache) reads the journal back, and hears of a
        // guest's booking as it is made.
        var sessions = s.Auth.Sessions;
        // A cache store under a new layout root, so the second controller shares no cached data
        // with the first and must read the journal from the backend.
        var otherDevice = new SwrSalonCache(new Garvora.Core.Cache.CacheStore(backend.NewLayout().Root, () => sessions.CachePersonKey));
        var feed = new WebSocketLiveFeed(new GarvoraWebSocketClient(sessions, () => sessions.WsUrl), "salon.changed");
        var again = new SalonController(new AppointmentsRepository(s.Env, otherDevice), (_, _) => Task.CompletedTask, feed);
        await again.StartAsync(loc, "");
        Assert.Equal("seated", again.Ui.Reservations[eve.Id].Status);
        // Only Eve and Ida are stored; Zoe's refused booking left nothing.
        Assert.Equal(2, again.Ui.Reservations.Count);
        var heard = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The completion fires only once a pending reservation named Gus shows up in the
        // controller's state.
        again.Changed += ui => { if (ui.Reservations.Values.Any(r => r is { Name: "Gus", Status: "pending" })) heard.TrySetResult(); };
        // Waits up to 100 × 50 ms = 5 s for the feed to connect, then briefly more before the
        // guest books.
        for (var i = 0; i < 100 && !feed.Connected; i++) await Task.Delay(50);
        await Task.Delay(100);
        using var http = new HttpClient();
        // A guest booking through the public endpoint at 12:00 UTC on the same day, 30 minutes
        // with Maria, with the start written as an ISO time ending in Z.
        using (var r = await http.PostAsJsonAsync($"{backend.Address}/public/salon/{s.OwnerSub}/{loc}/reservations",
                   new { name = "Gus", start = day.ToDateTime(new TimeOnly(12, 0)).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), durationMinutes = 30, resourceId = maria }))
            r.EnsureSuccessStatusCode();
        // Bounded at 10 s, so a change that never arrives fails the test rather than hanging it.
        await heard.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Eve, Ida and Gus.
        Assert.Equal(3, again.Ui.Reservations.Count);
        await again.StopAsync();
    }
}
