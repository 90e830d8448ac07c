using System.Net.Http.Json;
using System.Text;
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

    private static Task SeedAsync(BusinessSession s, HallReservationsBackend bridge, string loc, string name, JsonObject doc) =>
        bridge.Hall.WriteAsync(bridge.FolderOf(loc), name, doc);

    [Fact]
    public async Task AHallBookingIsConfirmedATableClashRefusedAndSeated()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        var bridge = Bridge(s);
        var day = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(1);
        string At(int h) => ReservationsBook.IsoAt(day, new TimeOnly(h, 0), TimeZoneInfo.Utc);
        await SeedAsync(s, bridge, loc, "reservations.json", new JsonObject
        {
            ["tables"] = new JsonArray(new JsonObject { ["id"] = "t1", ["name"] = "Window" }, new JsonObject { ["id"] = "t2", ["name"] = "Bar" }),
            ["reservations"] = new JsonArray(
                new JsonObject { ["id"] = "a", ["status"] = "pending", ["name"] = "Ann", ["partySize"] = 2, ["start"] = At(19), ["durationMinutes"] = 120, ["codeId"] = "t1" },
                new JsonObject { ["id"] = "b", ["status"] = "pending", ["name"] = "Bob", ["partySize"] = 4, ["start"] = At(20), ["durationMinutes"] = 90, ["codeId"] = "t2" }),
        });
        var c = new ReservationsController(bridge, _ => TimeZoneInfo.Utc);
        await c.SelectAsync(loc);
        c.SetDay(day);
        Assert.Equal(["a", "b"], c.DayList.Select(r => r.Id));
        Assert.Equal(2, c.PendingOnDay);
        Assert.Equal("Window", c.Ui.TableName(c.DayList[0]));

        await c.ActAsync(c.DayList[0], RsvAction.Confirm);
        Assert.Equal(RsvNotice.SavedConfirmed, c.Ui.Notice);

        // Bob at the window table while Ann holds it (19:00–21:00) is a double booking.
        var bob = c.DayList.Single(r => r.Id == "b");
        Assert.True(c.Overlaps(bob with { CodeId = "t1" }, bob.Start, 90));
        await c.AssignTableAsync(bob, c.Ui.Tables.Single(t => t.Id == "t1"));
        Assert.Equal(RsvNotice.Rejected, c.Ui.Notice);
        Assert.Equal("table_conflict", c.Ui.NoticeReason);

        await c.ActAsync(c.DayList.Single(r => r.Id == "a"), RsvAction.Seat);
        var again = new ReservationsController(Bridge(s), _ => TimeZoneInfo.Utc);
        await again.SelectAsync(loc);
        Assert.Equal("seated", again.Ui.Canon!.Single(r => r.Id == "a").Status);
        Assert.Equal("t2", again.Ui.Canon!.Single(r => r.Id == "b").CodeId);
    }

    [Fact]
    public async Task AConfirmedSeatTakesAPlaceAndAFullClassRefusesTheNext()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        var bridge = Bridge(s);
        var start = DateTimeOffset.UtcNow.AddDays(2);
        await SeedAsync(s, bridge, loc, "classes.json", new JsonObject
        {
            ["sessions"] = new JsonArray(new JsonObject
            {
                ["id"] = "yoga", ["name"] = "Yoga", ["start"] = start, ["end"] = start.AddHours(1), ["capacity"] = 3,
                ["seats"] = new JsonArray(
                    new JsonObject { ["id"] = "s1", ["name"] = "Ann", ["state"] = "Confirmed", ["partySize"] = 1 },
                    new JsonObject { ["id"] = "s2", ["name"] = "Bob", ["state"] = "Waitlisted", ["partySize"] = 2, ["wait"] = 1 },
                    new JsonObject { ["id"] = "s3", ["name"] = "Cy", ["state"] = "Waitlisted", ["partySize"] = 1, ["wait"] = 2 }),
            }),
        });
        var c = new ClassEnrollmentsController(new StorageEnrollmentsBackend(s.Env, bridge), _ => TimeZoneInfo.Utc);
        await c.OpenTargetAsync(new EnrollmentTarget("yoga", "s2", null), [loc]);
        Assert.Equal("yoga", c.Ui.FocusSession);
        var yoga = c.Ui.Sessions.Single();
        Assert.Equal(1, yoga.Session.Reserved);

        await c.ActAsync(yoga.Session, yoga.Seats.Single(x => x.Id == "s2"), SeatAction.Confirm);
        Assert.Equal(EnrollNotice.Done, c.Ui.Notice);
        yoga = c.Ui.Sessions.Single();
        Assert.Equal(3, yoga.Session.Reserved);

        await c.ActAsync(yoga.Session, yoga.Seats.Single(x => x.Id == "s3"), SeatAction.Confirm);
        Assert.Equal(EnrollNotice.Rejected, c.Ui.Notice);
        Assert.Equal("session_full", c.Ui.NoticeReason);

        var again = new ClassEnrollmentsController(new StorageEnrollmentsBackend(s.Env, Bridge(s)), _ => TimeZoneInfo.Utc);
        await again.SelectAsync(loc);
        Assert.Equal([SeatState.Confirmed, SeatState.Confirmed, SeatState.Waitlisted], again.Ui.Sessions.Single().Seats.Select(x => x.State));
    }

    [Fact]
    public async Task ALeadIsTakenClosedOnlyByItsHolderAndReleased()
    {
        var (s, loc) = await backend.OwnerWithLocationAsync();
        using var http = new HttpClient();
        foreach (var (channel, name) in new[] { ("callback", "Ann"), ("form", "Bob") })
            (await http.PostAsJsonAsync($"{backend.Address}/public/leads/{s.OwnerSub}/{loc}",
                new { channel, name, phone = "+1 555" })).EnsureSuccessStatusCode();
        var c = new LeadsController(new LeadsRepository(s.Env));
        await c.SelectAsync(loc);
        c.SetChannel("callback");
        var ann = Assert.Single(c.Ui.Visible);

        Assert.Null(await c.ClaimAsync(ann));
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
        Assert.Equal(LeadNotice.WriteDeniedMark, c.Ui.Notice);
        await c.ClaimAsync(ann);
        await c.MarkAsync(c.Ui.Leads!.Single(l => l.Id == ann.Id), "done");
        Assert.Equal(LeadNotice.SavedDone, c.Ui.Notice);
        Assert.Empty(c.Ui.Visible);
        await c.RefreshAsync();
        Assert.Equal("done", c.Ui.Leads!.Single(l => l.Id == ann.Id).State);
    }
}
