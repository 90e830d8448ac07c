/*
 * Drives locations, delivery settings and staff through the same repositories, codecs and
 * controller the screens call, each test on a fresh owner session. Location edits run a load,
 * decode, edit, diff and save loop: the raw profile JSON becomes a draft, two drafts are diffed
 * into a patch, and the reread profile must diff empty against the edit. The staff test writes a
 * shift file straight into storage and then checks the controller's timesheet arithmetic.
 */
using System.Text;
using System.Text.Json.Nodes;
using BrareTec.Delivery;
using BrareTec.Locations;
using BrareTec.Session;
using BrareTec.Staff;
using Garvora.Auth;
using Garvora.Orders.Abstractions;

namespace Business.Tests;

/// <summary>Locations (create, edit, archive, payment connect), delivery settings and staff, through
/// the code the screens call, against the stand-in.</summary>
[Collection("backend")]
public sealed class LocationsStaffTests(BackendFixture backend)
{
    /// <summary>
    /// Builds a new layout and auth, signs up a fresh owner and starts a BusinessSession on them.
    /// The auth is returned too, so a test can write to storage directly. The caller owns the
    /// session and disposes it.
    /// </summary>
    private async Task<(BusinessSession S, AuthServices Auth)> OwnerSessionAsync()
    {
        var layout = backend.NewLayout();
        var auth = backend.NewAuth(layout);
        await auth.Gateway.SignUpAsync(BackendFixture.NewEmail(), "secret-1", "Ann Owner");
        var s = new BusinessSession(auth, layout, new BusinessPrefs(Path.Combine(layout.Root, BusinessPrefs.FileName)), NullLog.Instance);
        await s.StartAsync();
        return (s, auth);
    }

    private static async Task<JsonObject?> ProfileAsync(BusinessSession s, string id)
    {
        // The raw profile arrives through a callback, and the last value seen wins. The result is
        // null if no snapshot came.
        JsonObject? last = null;
        await s.LocationsRepo.LoadProfileRawAsync(id, snap => last = snap.Value, s.Life);
        return last;
    }

    [Fact]
    public async Task ALocationIsCreatedEditedArchivedAndRestored()
    {
        var (s, _) = await OwnerSessionAsync();
        await using var _s = s;

        // CreateLocationAsync returns the new id beside its result. The session's location list
        // only shows the location after RefreshLocationsAsync.
        var (id, created) = await s.LocationsRepo.CreateLocationAsync("Harbour", "EUR", "DE", s.Life);
        Assert.True(created.Success, created.Reason);
        await s.RefreshLocationsAsync();
        var loc = Assert.Single(s.Locations);
        Assert.Equal((id, "Harbour", "EUR", true), (loc.Id, loc.DisplayName, loc.Currency, loc.Active));

        // The editor's round: profile → draft → edit → patch (a removed link is removed).
        var original = LocationCodec.FromProfile(await ProfileAsync(s, id));
        // A social link is seeded by diffing against an empty draft, so that its removal can be
        // checked later.
        original = original with { SocialLinks = new Dictionary<string, string> { ["instagramUrl"] = "https://i.example/h" } };
        await s.LocationsRepo.SaveLocationAsync(id, LocationCodec.Diff(LocationCodec.FromProfile(null), original), s.Life);
        var edited = LocationCodec.FromProfile(await ProfileAsync(s, id)) with
        {
            Name = "Harbour Bar", SocialLinks = new Dictionary<string, string>(), TipsEnabled = true, HoursEnabled = true,
            WorkingHours = new Dictionary<string, WorkingDay> { ["monday"] = new([new WorkingPeriod("09:00", "18:00")], false) },
            ScheduleExceptions = [new ScheduleException("2026-12-31", "", "", "", true)],
        };
        // Diffing original against edited yields a patch of just the changes, including the
        // emptied SocialLinks. The reread shows that link removed.
        var saved = await s.LocationsRepo.SaveLocationAsync(id, LocationCodec.Diff(original, edited), s.Life);
        Assert.True(saved.Success, saved.Reason);
        var reread = LocationCodec.FromProfile(await ProfileAsync(s, id));
        Assert.Equal(("Harbour Bar", "DE", true), (reread.Name, reread.Country, reread.TipsEnabled));
        Assert.Empty(reread.SocialLinks);
        // An empty diff between the edit and the reread means every edited field survived the
        // round trip.
        Assert.Empty(LocationCodec.Diff(edited, reread));
        // The list shows the name as the editor wrote it.
        await s.RefreshLocationsAsync();
        Assert.Equal("Harbour Bar", s.Locations.Single().DisplayName);

        // Archive and restore only show in Active after a refresh.
        Assert.True((await s.LocationsRepo.ArchiveLocationAsync(id, s.Life)).Success);
        await s.RefreshLocationsAsync();
        Assert.False(s.Locations.Single().Active);
        Assert.True((await s.LocationsRepo.RestoreLocationAsync(id, s.Life)).Success);
        await s.RefreshLocationsAsync();
        Assert.True(s.Locations.Single().Active);
    }
    [Fact]
    public async Task DeliverySettingsAreSavedAndReadBack()
    {
        var (s, _) = await OwnerSessionAsync();
        await using var _s = s;
        var (id, _) = await s.LocationsRepo.CreateLocationAsync("Harbour", "GEL", "GE", s.Life);

        // Behavior is the decoded delivery behaviour of a new location. The draft changes auto
        // dispatch, retries, the offer mode and its seconds, and the proof-of-delivery pin.
        var saved = DeliveryConfigCodec.FromProfile(await ProfileAsync(s, id)).Behavior;
        var draft = saved with { AutoDispatch = true, Dispatch = saved.D with { MaxRetries = 5 }, OfferMode = true, OfferSec = 30, PodPin = "required" };
        // Patch returns null when nothing differs, as checked after the reread. A non-null patch
        // here therefore means the draft changed something.
        var patch = DeliveryConfigCodec.Patch(saved, draft);
        Assert.NotNull(patch);
        Assert.True((await s.LocationsRepo.SaveLocationAsync(id, patch, s.Life)).Success);
        var back = DeliveryConfigCodec.FromProfile(await ProfileAsync(s, id)).Behavior;
        Assert.Equal(draft, back);
        Assert.Null(DeliveryConfigCodec.Patch(back, draft));

        // Clearing a number goes back to its default.
        var cleared = back with { Dispatch = back.D with { MaxRetries = null } };
        await s.LocationsRepo.SaveLocationAsync(id, DeliveryConfigCodec.Patch(back, cleared)!, s.Life);
        var again = DeliveryConfigCodec.FromProfile(await ProfileAsync(s, id)).Behavior;
        // Effective resolves the cleared MaxRetries to 3.
        Assert.Equal(3, DispatchSettingsCodec.Effective(again.D).MaxRetries);
    }

    [Fact]
    public async Task TurningOffTheLastZoneAsksFirstAndWritesOnlyThatZone()
    {
        var (s, _) = await OwnerSessionAsync();
        await using var _s = s;
        var (id, _) = await s.LocationsRepo.CreateLocationAsync("Harbour", "GEL", "GE", s.Life);
        // Square builds a four-corner ring from d to d + 1 on both axes. For example, Square(41)
        // has the corners (41,41), (41,42), (42,42) and (42,41).
        JsonArray Square(double d) => new(new JsonArray(d, d), new JsonArray(d, d + 1), new JsonArray(d + 1, d + 1), new JsonArray(d + 1, d));
        // Zone b is stored already disabled, so zone a is the only zone still on.
        await s.LocationsRepo.SaveLocationAsync(id, new JsonObject
        {
            ["deliveryZones"] = new JsonArray(
                new JsonObject { ["id"] = "a", ["name"] = "Centre", ["polygon"] = Square(41) },
                new JsonObject { ["id"] = "b", ["name"] = "Port", ["polygon"] = Square(42), ["disabled"] = true }),
        }, s.Life);

        var fresh = (await ProfileAsync(s, id))!;
        var view = DeliveryConfigCodec.FromProfile(fresh);
        // PlanFor reads the fresh raw profile and the chosen zone. It returns a Write holding a
        // patch, or AlreadySet when the zone already has the asked state.
        var plan = DeliveryZoneToggle.PlanFor(fresh, view.Zones[0], enabled: false);
        // Turning zone a off would leave no zone on, so the plan calls for a confirmation first.
        Assert.True(DeliveryZoneToggle.NeedsLastZoneConfirm(plan, enabled: false));
        var write = Assert.IsType<DeliveryZoneToggle.Plan.Write>(plan);
        Assert.True((await s.LocationsRepo.SaveLocationAsync(id, write.Patch, s.Life)).Success);
        var after = DeliveryConfigCodec.FromProfile(await ProfileAsync(s, id));
        Assert.True(DeliveryZoneToggle.AllOff(after));
        // Both zones are still there with their names and order, so the patch changed only zone
        // a's state.
        Assert.Equal(["Centre", "Port"], after.Zones.Select(z => z.Name));
        // Zone b was already off, so asking to turn it off plans no write.
        Assert.IsType<DeliveryZoneToggle.Plan.AlreadySet>(DeliveryZoneToggle.PlanFor((await ProfileAsync(s, id))!, after.Zones[1], false));
    }

    [Fact]
    public async Task AnInvitedEmployeeIsListedAndTheTimesheetSumsTheirShifts()
    {
        var (s, auth) = await OwnerSessionAsync();
        await using var _s = s;
        // The controller works in UTC and takes now from the session clock, so month boundaries
        // and shift flags are computed in UTC.
        var c = new StaffController(new StaffRepository(s.Env), () => TimeZoneInfo.Utc, () => s.Env.NowMs());
        await c.RefreshAsync(false, s.Life);
        Assert.Empty(c.Employees!);

        var email = BackendFixture.NewEmail();
        // ValidateInvite returns null when an invite with login, email and password is acceptable.
        Assert.Null(StaffController.ValidateInvite(true, email, "longpass1", false));
        var r = await c.CreateAsync("Bob Waiter", email, "waiter", "longpass1", hasLogin: true, attachExisting: false, s.Life);
        var bob = Assert.IsType<StaffResult<StaffEmployee>.Ok>(r).Value;
        // A second invite with the same email comes back as an Err. StaffErrors.Kind classifies
        // its code as EmailAlreadyEmployee.
        var again = await c.CreateAsync("Bob", email, "waiter", "longpass1", true, false, s.Life);
        Assert.Equal(StaffErrorKind.EmailAlreadyEmployee, StaffErrors.Kind(Assert.IsType<StaffResult<StaffEmployee>.Err>(again).Code));
        // The free plan takes two employees: the third is refused.
        Assert.IsType<StaffResult<StaffEmployee>.Ok>(await c.CreateAsync("Carl", "", "cook", "", false, false, s.Life));
        // Employees without a login are created with an empty email and password, and they still
        // count toward the limit.
        var third = await c.CreateAsync("Dan", "", "cook", "", false, false, s.Life);
        Assert.Equal(StaffErrorKind.Limit, StaffErrors.Kind(Assert.IsType<StaffResult<StaffEmployee>.Err>(third).Code));

        // Bob, with no locations of his own listed, works in the owner's; once blocked he cannot sign in.
        var (hall, _) = await s.LocationsRepo.CreateLocationAsync("Hall", "EUR", "DE", s.Life);
        // The employee signs in on a layout and auth of their own, apart from the owner's session.
        var bobLayout = backend.NewLayout();
        var bobAuth = backend.NewAuth(bobLayout);
        await bobAuth.Gateway.SignInAsync(email, "longpass1");
        await using (var bs = new BusinessSession(bobAuth, bobLayout, new BusinessPrefs(Path.Combine(bobLayout.Root, BusinessPrefs.FileName)), NullLog.Instance))
        {
            await bs.StartAsync();
            // The employee's session lists exactly the owner's one location.
            Assert.Equal([hall], bs.Locations.Select(l => l.Id));
        }
        // SetActiveAsync with false blocks the employee. A new sign-in is then refused with the
        // code not_authorized.
        Assert.IsType<StaffResult<StaffUpdate>.Ok>(await c.SetActiveAsync(bob.Sub, false, s.Life));
        var refused = await Assert.ThrowsAsync<AuthRefusedException>(() => backend.NewAuth().Gateway.SignInAsync(email, "longpass1"));
        Assert.Equal("not_authorized", refused.Code);

        // Two shifts this month: one worked 8:00–16:30 (planned 8:00–16:00, clocked in 10 min late),
        // one planned 4 h and never started.
        var now = DateTimeOffset.FromUnixTimeMilliseconds(s.Env.NowMs());
        // Shifts are placed from midnight UTC on the first of the current month, so they fall in
        // the month the controller loads.
        var month = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        long Ms(DateTimeOffset t) => t.ToUnixTimeMilliseconds();
        var shifts = new JsonArray(
            new JsonObject { ["id"] = "1", ["sub"] = bob.Sub, ["start"] = Ms(month.AddHours(8)), ["end"] = Ms(month.AddHours(16)),
                ["clockIn"] = Ms(month.AddHours(8).AddMinutes(10)), ["clockOut"] = Ms(month.AddHours(16.5)) },
            new JsonObject { ["id"] = "2", ["sub"] = bob.Sub, ["start"] = Ms(month.AddHours(1)), ["end"] = Ms(month.AddHours(5)) });
        // The shift file goes straight into the data bucket under the owner's path, named by year
        // and month, and bypasses the controller.
        await auth.Storage.PutBytesAsync(s.Brand.DataBucket, $"users/{s.OwnerSub}/staff/shifts-{month:yyyy-MM}.json",
            Encoding.UTF8.GetBytes(new JsonObject { ["shifts"] = shifts }.ToJsonString()), "application/json");

        await c.RefreshAsync(true, s.Life);
        Assert.Equal(month.ToString("yyyy-MM"), c.Month);
        // Only one employee is listed for the search text, although three exist.
        var listed = Assert.Single(c.Shown(StaffFilter.All, "bob", new HashSet<string>(), e => e.Role));
        Assert.Equal(("Bob Waiter", true), (listed.DisplayName, listed.LoginEnabled));
        // Traced at month start plus 20 h: planned time is 8 h + 4 h = 720 min. Actual time runs
        // from 8:10 to 16:30, which is 500 min, or 8 * 60 + 20. The first shift started late. The
        // second never started and its end has passed, so it counts as missed. No shift is clocked
        // in without a clock-out, so Open is 0.
        var pf = c.PlanFact(Ms(month.AddHours(20)))[bob.Sub];
        Assert.Equal(new StaffPlanFact(PlannedMin: 12 * 60, ActualMin: 8 * 60 + 20, PlannedShifts: 2, WorkedShifts: 1, Late: 1, Missed: 1, Open: 0), pf);
        // TimesheetFlags joins only the non-zero counts with their labels and a middle dot, so the
        // zero Open count is left out.
        Assert.Equal("Late 1 · Missed 1", StaffController.TimesheetFlags(pf, "Late", "Missed", "Not closed"));
    }
}
