using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BrareTec.Enrollments;
using BrareTec.Leads;
using BrareTec.Reservations;
using BrareTec.Session;
using Garvora.Orders.Hall;

namespace Business.Tests;

/// <summary>Hall reservations, class enrollments and leads, through the controllers their screens
/// call, against the stand-in.</summary>
[Collection("backend")]
public sealed class BookingsTests(BackendFixture backend)
{
    /// <summary>The hall bridge as the hubs build it.</summary>
    private static HallReservationsBackend Bridge(BusinessSession s) => new(
        new HallRepository(s.Auth.Storage, s.Auth.Sessions, s.Sync.Signals),
        loc => s.Locations.FirstOrDefault(l => l.Id == loc)?.S3Prefix is { Length: > 0 } p ? p : s.Monitor.OrderFolder(loc),
        s.Auth.Storage, s.Brand.OrdersPublicBase);

    /// <summary>A guest's request on the booking pages (no sign-in); the id of what it made.</summary>
    private async Task<string> GuestAsync(string path, object body)
    {
        using var http = new HttpClient();
        using var r = await http.PostAsJsonAsync(backend.Address + path, body);
        r.EnsureSuccessStatusCode();
        // A 204 reply has no body, so it yields an empty id. Any other success must carry an "id"
        // string in its JSON, or the null-forgiving casts throw.
        return r.StatusCode == System.Net.HttpStatusCode.NoContent ? "" : (string)(await r.Content.ReadFromJsonAsync<JsonObject>())!["id"]!;
    }

    /// <summary>
    /// Start time on the given day at whole hour h in UTC, matching the UTC zone each controller
    /// here is given; At(day, 19) is 19:00 UTC of that day.
    /// </summary>
    private static string At(DateOnly day, int h) => ReservationsBook.IsoAt(day, new TimeOnly(h, 0), TimeZoneInfo.Utc);

    [Fact]
    public async Task GuestsHallBookingsAreConfirmedATableClashRefusedSeatedAndACancelledOneOpensFromItsLink()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        await using var _s = s;
        var bridge = Bridge(s);
        // The floor plan, as the admin web publishes it in the location's public folder.
        var store = new Backend.Store(backend.DataDir);
        store.Put(Backend.StorageRoutes.OrdersBucket(store), bridge.FolderOf(loc) + "/tables.json", System.Text.Encoding.UTF8.GetBytes(new JsonObject
        {
            ["tables"] = new JsonArray(new JsonObject { ["id"] = "t1", ["name"] = "Window" }, new JsonObject { ["id"] = "t2", ["name"] = "Bar" }),
        }.ToJsonString()), "application/json", null, null);
        // Tomorrow's date in UTC.
        var day = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(1);
        var path = $"/public/hall/{s.OwnerSub}/{loc}/reservations";
        var ann = await GuestAsync(path, new { name = "Ann", partySize = 2, start = At(day, 19), durationMinutes = 120, codeId = "t1" });
        var bob = await GuestAsync(path, new { name = "Bob", partySize = 4, start = At(day, 20), durationMinutes = 90, codeId = "t2" });
        // Cy asks for t1 at 20:00 while Ann holds it from 19:00 to 21:00, so the expected reply is
        // 409 and no id is made.
        using (var http = new HttpClient())
        using (var clash = await http.PostAsJsonAsync(backend.Address + path, new { name = "Cy", start = At(day, 20), codeId = "t1" }))
            Assert.Equal(System.Net.HttpStatusCode.Conflict, clash.StatusCode);

        var c = new ReservationsController(bridge, _ => TimeZoneInfo.Utc);
        await c.SelectAsync(loc);
        c.SetDay(day);
        // Only Ann and Bob are expected on the day, in start order 19:00 then 20:00; Cy's refused
        // request left nothing behind.
        Assert.Equal([ann, bob], c.DayList.Select(r => r.Id));
        Assert.Equal(2, c.PendingOnDay);
        Assert.Equal("Window", c.Ui.TableName(c.DayList[0]));

        await c.ActAsync(c.DayList[0], RsvAction.Confirm);
        Assert.Equal(RsvNotice.SavedConfirmed, c.Ui.Notice);

        // Bob at the window table while Ann holds it (19:00–21:00) is a double booking.
        var b = c.DayList.Single(r => r.Id == bob);
        // Overlaps is asked about a copy of Bob moved to t1, without writing anything: 20:00 plus
        // 90 minutes falls inside Ann's 19:00–21:00, so it must be true.
        Assert.True(c.Overlaps(b with { CodeId = "t1" }, b.Start, 90));
        // Making the same move for real is expected to be refused, with the reason table_conflict.
        await c.AssignTableAsync(b, c.Ui.Tables.Single(t => t.Id == "t1"));
        Assert.Equal(RsvNotice.Rejected, c.Ui.Notice);
        Assert.Equal("table_conflict", c.Ui.NoticeReason);
        // Ann is seated here so that the final read shows her as seated.
        await c.ActAsync(c.DayList.Single(r => r.Id == ann), RsvAction.Seat);

        // Bob cancels: the link of that push opens his day with his finished booking on it.
        await GuestAsync($"{path}/{bob}/cancel", new { });
        // A fresh controller over a new bridge, so the list comes from stored data;
        // OpenTargetAsync gets only Bob's id and the location and must find his day itself.
        var again = new ReservationsController(Bridge(s), _ => TimeZoneInfo.Utc);
        await again.OpenTargetAsync(bob, loc);
        // The cancelled booking stays on the day list with its table t2.
        Assert.Equal([(ann, "seated", "t1"), (bob, "cancelled", "t2")], again.DayList.Select(r => (r.Id, r.Status, r.CodeId)));
    }

    [Fact]
    public async Task AConfirmMadeOfflineWaitsInTheQueueAndIsSentLaterWithoutLosingAGuestsBooking()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        await using var _s = s;
        var day = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(1);
        var path = $"/public/hall/{s.OwnerSub}/{loc}/reservations";
        // A booking with no table or duration.
        var ann = await GuestAsync(path, new { name = "Ann", start = At(day, 19) });
        var c = new ReservationsController(Bridge(s), _ => TimeZoneInfo.Utc);
        await c.SelectAsync(loc);

        await backend.WhileDownAsync(async () =>
        {
            await c.ActAsync(c.Ui.Canon!.Single(), RsvAction.Confirm);
            Assert.Equal((RsvNotice.SavedConfirmed, "confirmed"), (c.Ui.Notice, c.Ui.Canon!.Single().Status));
            // The write waits in the sync queue under a key ending in /reservations.json and is
            // not marked failed.
            Assert.Contains(s.Sync.Items, i => i.Key.EndsWith("/reservations.json") && !i.Failed);
        });

        // Back: a guest books before the queued confirm goes out, and the confirm keeps that booking.
        var bob = await GuestAsync(path, new { name = "Bob", start = At(day, 20) });
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // Changed.
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The queue emptying means the queued write went out. The handler is attached before Kick,
        // so an emptying caused by Kick cannot be missed.
        s.Sync.Changed += () => { if (s.Sync.Items.Count == 0) sent.TrySetResult(); };
        s.Sync.Kick();
        // Fails the test if the queue has not emptied within ten seconds.
        await sent.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var again = new ReservationsController(Bridge(s), _ => TimeZoneInfo.Utc);
        await again.SelectAsync(loc);
        // Ann's offline confirm went out and Bob's booking, made in the meantime, is still
        // pending, so the queued write did not overwrite it.
        Assert.Equal([(ann, "confirmed"), (bob, "pending")], again.Ui.Canon!.Select(r => (r.Id, r.Status)));
    }

    [Fact]
    public async Task GuestsSeatsHoldPlacesUntilTheClassIsFullAndAConfirmPastItIsRefused()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        await using var _s = s;
        var bridge = Bridge(s);
        var start = DateTimeOffset.UtcNow.AddDays(2);
        // The class schedule is written through the hall bridge into the location's folder: one
        // session "yoga" with capacity 3.
        await bridge.Hall.SendAsync(bridge.FolderOf(loc), "classes.json", new JsonObject
        {
            ["sessions"] = new JsonObject { ["yoga"] = new JsonObject { ["name"] = "Yoga", ["start"] = start, ["end"] = start.AddHours(1), ["capacity"] = 3 } },
        });
        var path = $"/public/classes/{s.OwnerSub}/{loc}/yoga/seats";
        var ann = await GuestAsync(path, new { name = "Ann" });
        var bob = await GuestAsync(path, new { name = "Bob", partySize = 2 });
        // Ann's 1 place and Bob's 2 fill capacity 3, so Cy is expected on the waitlist.
        var cy = await GuestAsync(path, new { name = "Cy" });
        var c = new ClassEnrollmentsController(new StorageEnrollmentsBackend(s.Env, bridge), _ => TimeZoneInfo.Utc);
        await c.OpenTargetAsync(new EnrollmentTarget("yoga", bob, null), [loc]);
        Assert.Equal("yoga", c.Ui.FocusSession);
        var yoga = c.Ui.Sessions.Single();
        // Ann and Bob hold places and Cy is waitlisted; Reserved is 3 = 1 + 2 held places.
        Assert.Equal([SeatState.Hold, SeatState.Hold, SeatState.Waitlisted], yoga.Seats.Select(x => x.State));
        Assert.Equal(3, yoga.Session.Reserved);

        // Bob already holds his places, so confirming him fits.
        await c.ActAsync(yoga.Session, yoga.Seats.Single(x => x.Id == bob), SeatAction.Confirm);
        Assert.Equal(EnrollNotice.Done, c.Ui.Notice);
        yoga = c.Ui.Sessions.Single();
        // Confirming Cy would take a fourth place out of 3, so the confirm is refused as
        // session_full.
        await c.ActAsync(yoga.Session, yoga.Seats.Single(x => x.Id == cy), SeatAction.Confirm);
        Assert.Equal(EnrollNotice.Rejected, c.Ui.Notice);
        Assert.Equal("session_full", c.Ui.NoticeReason);

        // Ann lets her place go; Cy takes it.
        await c.ActAsync(yoga.Session, yoga.Seats.Single(x => x.Id == ann), SeatAction.Cancel, "ill");
        // Sessions is read again after each action, because the earlier snapshot is out of date.
        yoga = c.Ui.Sessions.Single();
        await c.ActAsync(yoga.Session, yoga.Seats.Single(x => x.Id == cy), SeatAction.Confirm);
        Assert.Equal(EnrollNotice.Done, c.Ui.Notice);

        var again = new ClassEnrollmentsController(new StorageEnrollmentsBackend(s.Env, Bridge(s)), _ => TimeZoneInfo.Utc);
        await again.SelectAsync(loc);
        // Seats are expected in the order Ann, Bob, Cy.
        Assert.Equal([SeatState.Cancelled, SeatState.Confirmed, SeatState.Confirmed], again.Ui.Sessions.Single().Seats.Select(x => x.State));
    }

    [Fact]
    public async Task ALeadIsTakenClosedOnlyByItsHolderAndReleased()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        using var http = new HttpClient();
        // Two leads on different channels; each post must succeed.
        foreach (var (channel, name) in new[] { ("callback", "Ann"), ("form", "Bob") })
            (await http.PostAsJsonAsync($"{backend.Address}/public/leads/{s.OwnerSub}/{loc}",
                new { channel, name, phone = "+1 555" })).EnsureSuccessStatusCode();
        var c = new LeadsController(new LeadsRepository(s.Env));
        await c.SelectAsync(loc);
        // Filtering to the callback channel leaves only Ann visible.
        c.SetChannel("callback");
        var ann = Assert.Single(c.Ui.Visible);

        // ClaimAsync is expected to return null when the claim succeeds.
        Assert.Null(await c.ClaimAsync(ann));
        // The lead is looked up again by id, because the list holds new records after each action.
        ann = c.Ui.Leads!.Single(l => l.Id == ann.Id);
        Assert.Equal(LeadNotice.SavedClaim, c.Ui.Notice);
        Assert.True(ann.Mine);
        Assert.Equal("in_work", ann.State);

        await c.ReleaseAsync(ann);
        Assert.Equal(LeadNotice.SavedRelease, c.Ui.Notice);
        ann = c.Ui.Leads!.Single(l => l.Id == ann.Id);
        Assert.Equal("new", ann.State);

        // Closing a request nobody holds is refused: only its holder closes it.
        await c.MarkAsync(ann, "done");
        // After the release nobody holds the lead, so marking it done is refused.
        Assert.Equal(LeadNotice.WriteDeniedMark, c.Ui.Notice);
        await c.ClaimAsync(ann);
        await c.MarkAsync(c.Ui.Leads!.Single(l => l.Id == ann.Id), "done");
        Assert.Equal(LeadNotice.SavedDone, c.Ui.Notice);
        // A lead marked done leaves the visible list, yet after a refresh it is still stored as
        // done.
        Assert.Empty(c.Ui.Visible);
        await c.RefreshAsync();
        Assert.Equal("done", c.Ui.Leads!.Single(l => l.Id == ann.Id).State);
    }
}
