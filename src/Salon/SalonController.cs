/*
 * Keeps one location's salon board in Ui and replaces it whole through Set, which raises Changed
 * each time. StartAsync creates the lifetime token, subscribes to the live feed, starts the
 * services load without awaiting it, then selects the location. SelectLocationAsync shows the
 * cached journal at once and then reads it fresh. Every edit goes through ChangeAsync, which runs
 * one repository call, applies the returned state only if the location has not changed meanwhile,
 * and reports the outcome through Settled. StopAsync unsubscribes from the feed and cancels the
 * token.
 */
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Orders.State;

namespace BrareTec.Salon;

/// <summary>The salon board: one location's journal by day, bookings, status changes and the
/// roster. Re-reads when the live feed says something changed. Each change ends in
/// <see cref="Settled"/> with its outcome.</summary>
public sealed class SalonController(AppointmentsRepository repo,
    Func<Action<IReadOnlyList<SalonService>>, CancellationToken, Task> servicesLoader, IOrdersLiveFeed? feed = null)
{
    private string? _location;
    private CancellationTokenSource? _life;

    /// <summary>
    /// Seeded from the machine clock so the record has a day before StartAsync; StartAsync resets
    /// it from Clock.
    /// </summary>
    public SalonUi Ui { get; private set; } = new() { Day = DateOnly.FromDateTime(DateTime.Now) };
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    public event Action<SalonUi>? Changed;
    public event Action<SignalResult>? Settled;

    /// <summary>
    /// Reads Clock rather than DateTime, so a replaced TimeProvider decides which day counts as
    /// today.
    /// </summary>
    public DateOnly Today() => DateOnly.FromDateTime(Clock.GetLocalNow().DateTime);

    public async Task StartAsync(string locationId, string prefix)
    {
        // The feed run, the services load, reloads and changes all take this token, so cancelling
        // it in StopAsync reaches each of them.
        _life = new CancellationTokenSource();
        Set(Ui with { Day = Today() });
        if (feed is not null)
        {
            feed.Changed += OnFeed;
            // The feed's task is not awaited; the continuation runs on the default scheduler
            // whatever the run's outcome.
            _ = feed.RunAsync(_life.Token).ContinueWith(_ => { }, TaskScheduler.Default);
        }
        // Services arrive through the emit callback, which Sets them into Ui whenever the loader
        // calls it.
        _ = LoadServicesAsync(_life.Token);
        await SelectLocationAsync(locationId, prefix);
    }

    public async Task SelectLocationAsync(string locationId, string prefix)
    {
        _location = locationId;
        // A cached journal is shown with Loading set so the board is not blank while the server
        // answers; with no cache the previous location's bookings and specialists are cleared.
        // Day, Services and BusyIds carry over either way.
        Set(repo.Cached(locationId) is { } kept ? With(kept) with { Loading = true } : Ui with { Loading = true, Reservations = new Dictionary<string, Reservation>(), Specialists = [] });
        await ReloadAsync();
    }

    public async Task StopAsync()
    {
        if (feed is not null) feed.Changed -= OnFeed;
        // After this, _life is null, so later loads and changes run with the default,
        // uncancellable token.
        if (_life is { } life) await life.CancelAsync();
        _life = null;
    }

    /// <summary>
    /// Changing the day only refilters the columns; nothing is read again.
    /// </summary>
    public void SetDay(DateOnly day) => Set(Ui with { Day = day });

    public Task SetStatusAsync(string id, string status) => ChangeAsync(id, async (loc, ct) =>
    {
        var r = await repo.SetStatusAsync(loc, id, status, ct);
        // Ui is read after the await, so the merge builds on any state set while the call was in
        // flight.
        return Ui with { Reservations = Put(Ui.Reservations, r) };
    });

    /// <summary>
    /// No id is marked busy for a new booking; a refusal such as an overlapping slot reaches
    /// Settled as the server's error code.
    /// </summary>
    public Task BookAsync(NewReservationInput input) => ChangeAsync(null, async (loc, ct) =>
    {
        var r = await repo.BookAsync(loc, input, ct);
        return Ui with { Reservations = Put(Ui.Reservations, r) };
    });

    public Task AddSpecialistAsync(string name) => ChangeAsync(null, async (loc, ct) =>
        Ui with { Specialists = [.. Ui.Specialists, await repo.AddSpecialistAsync(loc, name.Trim(), ct)] });

    public Task UpdateSpecialistAsync(Specialist specialist) => ChangeAsync(null, async (loc, ct) =>
    {
        var s = await repo.UpdateSpecialistAsync(loc, specialist, ct);
        // The server's reply replaces the specialist with the same Id; others keep their position.
        return Ui with { Specialists = [.. Ui.Specialists.Select(x => x.Id == s.Id ? s : x)] };
    });

    public Task RemoveSpecialistAsync(string id) => ChangeAsync(null, async (loc, ct) =>
    {
        await repo.RemoveSpecialistAsync(loc, id, ct);
        return Ui with { Specialists = [.. Ui.Specialists.Where(x => x.Id != id)] };
    });

    private async Task ReloadAsync()
    {
        if (_location is not { } loc) return;
        try
        {
            // loc is captured before the await so the check below can tell whether the location
            // changed during the read.
            var journal = await repo.LoadAsync(loc, _life?.Token ?? default);
            // A reply for a location that was switched away is dropped; a successful read clears
            // any earlier Error.
            if (loc == _location) Set(With(journal) with { Loading = false, Error = null });
        }
        catch (Exception e) when (e is HttpRequestException or SalonRefusedException or System.Text.Json.JsonException)
        {
            // Exceptions of other types, such as cancellation, are not caught here and leave
            // through the returned task.
            if (loc == _location) Set(Ui with { Loading = false, Error = e.Message });
        }
    }

    private async Task LoadServicesAsync(CancellationToken ct)
    {
        // A failed load leaves Services as it was, empty unless an earlier emit filled it.
        try { await servicesLoader(list => Set(Ui with { Services = list }), ct); }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException) { }
    }

    /// <summary>Runs one change on the current location, marks the booking busy meanwhile and
    /// reports the outcome.</summary>
    private async Task ChangeAsync(string? busyId, Func<string, CancellationToken, Task<SalonUi>> change)
    {
        // With no location selected, nothing runs and Settled is not raised.
        if (_location is not { } loc) return;
        // A new set is built so earlier Ui snapshots keep their own BusyIds.
        if (busyId is not null) Set(Ui with { BusyIds = new HashSet<string>(Ui.BusyIds) { busyId } });
        SignalResult result;
        try
        {
            var next = await change(loc, _life?.Token ?? default);
            if (loc == _location) Set(next);
            result = new SignalResult(true, SignalResults.Confirmed, busyId);
        }
        catch (SalonRefusedException e) { result = new SignalResult(false, SignalResults.Failed, busyId, e.Code); }
        catch (HttpRequestException e) { result = new SignalResult(false, SignalResults.Failed, busyId, e.Message); }
        finally
        {
            // Runs on success and failure alike, so the booking never stays marked busy;
            // exceptions other than the two caught still propagate after this, without Settled.
            if (busyId is not null) Set(Ui with { BusyIds = new HashSet<string>(Ui.BusyIds.Where(b => b != busyId)) });
        }
        // Raised after the busy mark is cleared, so handlers see the booking as free again.
        Settled?.Invoke(result);
    }

    /// <summary>
    /// Each feed notification starts its own reload without awaiting it.
    /// </summary>
    private void OnFeed() => _ = ReloadAsync();

    /// <summary>
    /// Reservations are keyed by Id; a journal holding the same Id twice makes ToDictionary throw
    /// ArgumentException.
    /// </summary>
    private SalonUi With(SalonJournal j) => Ui with
    {
        DoctorMode = j.DoctorMode,
        Reservations = j.Reservations.ToDictionary(r => r.Id),
        Specialists = j.Specialists,
    };

    /// <summary>
    /// Copies the map and adds or overwrites by Id, leaving the dictionary in earlier snapshots
    /// untouched.
    /// </summary>
    private static Dictionary<string, Reservation> Put(IReadOnlyDictionary<string, Reservation> all, Reservation r) =>
        new(all) { [r.Id] = r };

    private void Set(SalonUi ui)
    {
        Ui = ui;
        Changed?.Invoke(ui);
    }
}
