/*
 * Holds the reservations screen's state as an immutable ReservationsUi, which Set replaces and
 * announces through Changed. Selecting or opening a location reloads its tables and bookings
 * through the backend, and a load result is dropped if the location changed while it was awaited.
 * Status actions, table assignment and moves all go through WriteAsync. WriteAsync marks the
 * booking busy, passes a change function that the backend applies to the stored booking, swaps the
 * saved booking into Canon and ends with a notice. The day lists and counts are computed from
 * Canon in the location's zone.
 */
using Garvora.Orders.Hall;

namespace BrareTec.Reservations;

/// <summary>The reservations screen's state and actions: one location and one day of its hall
/// bookings; each action is written through the hall backend and ends in a notice.</summary>
public sealed class ReservationsController(HallReservationsBackend backend, Func<string, TimeZoneInfo> zoneOf, TimeProvider? clock = null)
{
    /// <summary>
    /// A TimeProvider can be injected to fix "now"; without one, the system clock is used.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public ReservationsUi Ui { get; private set; } = new();
    public event Action<ReservationsUi>? Changed;

    /// <summary>
    /// With no location selected, days and times use the machine's local zone.
    /// </summary>
    public TimeZoneInfo Zone => Ui.LocationId is { } id ? zoneOf(id) : TimeZoneInfo.Local;
    /// <summary>
    /// Today is taken in the location's zone. For example, 23:30 UTC is already the next day at a
    /// UTC+3 location.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), Zone).DateTime);
    /// <summary>
    /// A default Day means no day was chosen, so the list follows Today.
    /// </summary>
    private DateOnly Day => Ui.Day == default ? Today : Ui.Day;

    /// <summary>The day's bookings by start; finished ones (completed, cancelled, no-show) only when
    /// asked, or the one in focus.</summary>
    public IReadOnlyList<Reservation> DayList => (Ui.Canon ?? [])
        .Where(r => ReservationsBook.LocalDay(r, Zone) == Day && (Ui.ShowFinished || ReservationsBook.IsLive(r) || r.Id == Ui.FocusId))
        .OrderBy(r => ReservationsBook.StartOf(r)).ToList();

    /// <summary>
    /// Counts pending bookings on the shown day whatever ShowFinished or the focus is.
    /// </summary>
    public int PendingOnDay => (Ui.Canon ?? []).Count(r => r.Status == "pending" && ReservationsBook.LocalDay(r, Zone) == Day);

    /// <summary>
    /// Every change goes through here, so subscribers see each new snapshot in order.
    /// </summary>
    private void Set(ReservationsUi ui) { Ui = ui; Changed?.Invoke(ui); }

    public void DismissNotice() => Set(Ui with { Notice = null, NoticeReason = "" });
    public void SetShowFinished(bool on) => Set(Ui with { ShowFinished = on });
    /// <summary>
    /// Shifts from the effective Day, so from an unset day it moves relative to today.
    /// </summary>
    public void ShiftDay(int days) => Set(Ui with { Day = Day.AddDays(days) });
    public void GoToday() => Set(Ui with { Day = Today });
    public void SetDay(DateOnly day) => Set(Ui with { Day = day });

    /// <summary>Switches to a location (today, its bookings read afresh).</summary>
    public Task SelectAsync(string locationId)
    {
        // A new location resets everything (day, list, focus, notice) except ShowFinished. The
        // same location only reloads.
        if (locationId != Ui.LocationId) Set(new ReservationsUi { LocationId = locationId, ShowFinished = Ui.ShowFinished });
        return RefreshAsync();
    }

    /// <summary>Opens a booking a link names: its location, its day, the card in focus.</summary>
    public async Task OpenTargetAsync(string id, string? locationId)
    {
        // A null locationId keeps the current location. A different one starts from a fresh state
        // without carrying over ShowFinished.
        if (locationId is not null && locationId != Ui.LocationId) Set(new ReservationsUi { LocationId = locationId });
        await RefreshAsync().ConfigureAwait(false);
        // The focused booking is shown on its local day, or on the current Day if its start is
        // unreadable. If Canon is null, for example because nothing is selected, no notice is
        // shown.
        if (Ui.Canon?.FirstOrDefault(r => r.Id == id) is { } r)
            Set(Ui with { FocusId = id, Day = ReservationsBook.LocalDay(r, Zone) ?? Day });
        else if (Ui.Canon is not null)
            Set(Ui with { Notice = RsvNotice.NotFound });
    }

    public async Task RefreshAsync()
    {
        if (Ui.LocationId is not { } loc) return;
        Set(Ui with { Loading = true });
        try
        {
            var (tables, bookings) = await backend.LoadAsync(loc).ConfigureAwait(false);
            // The location may have changed during the await, and then this result is not applied.
            if (loc == Ui.LocationId)
                Set(Ui with { Loading = false, LoadFailed = false, Canon = bookings, Tables = tables, LoadedAt = _clock.GetUtcNow() });
        }
        catch (Exception e) when (e is HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            if (loc == Ui.LocationId) Set(Ui with { Loading = false, LoadFailed = true });
        }
    }

    /// <summary>
    /// The rule is checked against the booking the backend has just read, not against r. For
    /// example, Seat on a "pending" booking is refused with "invalid_transition". Move and
    /// AssignTable have no StatusAfter and are always refused here. A blank reason keeps the old
    /// one, and a given one is trimmed.
    /// </summary>
    public Task ActAsync(Reservation r, RsvAction a, string? reason = null) =>
        WriteAsync(r, ActionNotice(a), current =>
            ReservationsBook.StatusAfter(a) is { } status && ReservationsBook.Actions(current.Status).Contains(a)
                ? (current with { Status = status, Reason = string.IsNullOrWhiteSpace(reason) ? current.Reason : reason.Trim() }, null)
                : (null, "invalid_transition"));

    /// <summary>
    /// A null table clears the booking's table. Finished bookings are refused.
    /// </summary>
    public Task AssignTableAsync(Reservation r, HallTable? table) =>
        WriteAsync(r, RsvNotice.SavedTable, current => ReservationsBook.IsLive(current)
            ? (current with { CodeId = table?.Id }, null) : (null, "invalid_transition"));

    /// <summary>
    /// The new start is computed in the screen's current Zone at the moment of the call.
    /// </summary>
    public Task MoveAsync(Reservation r, DateOnly day, TimeOnly tod, int duration) =>
        WriteAsync(r, RsvNotice.SavedMoved, current => ReservationsBook.IsLive(current)
            ? (current with { Start = ReservationsBook.IsoAt(day, tod, Zone), DurationMinutes = duration }, null) : (null, "invalid_transition"));

    /// <summary>Whether the booking, moved to this start and length, would share its table with another.</summary>
    public bool Overlaps(Reservation r, string iso, int duration) =>
        ReservationsBook.Clashes(r, r.CodeId, iso, duration, Ui.Canon ?? []);

    private async Task WriteAsync(Reservation r, RsvNotice done, Func<Reservation, (Reservation?, string?)> change)
    {
        // A second write on a booking that is still busy is ignored. Nothing happens without a
        // location.
        if (Ui.LocationId is not { } loc || Ui.Busy.Contains(r.Id)) return;
        // A new set is built so that earlier Ui snapshots keep their own Busy.
        Set(Ui with { Busy = new HashSet<string>(Ui.Busy) { r.Id } });
        RsvNotice notice; var reason = "";
        try
        {
            // The booking's own LocationId wins over the selected one.
            var w = await backend.ChangeAsync(r.LocationId ?? loc, r.Id, change).ConfigureAwait(false);
            (notice, reason) = w.NotFound ? (RsvNotice.NotFound, "") : w.Saved is null ? (RsvNotice.Rejected, w.Refusal ?? "") : (done, "");
            // Only the saved booking is replaced in Canon. Nothing is inserted when Canon was
            // never loaded.
            if (w.Saved is { } saved && Ui.Canon is { } canon)
                Set(Ui with { Canon = canon.Select(x => x.Id == saved.Id ? saved : x).ToList() });
        }
        catch (Exception e) when (e is HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            // A transport or JSON failure keeps the reason "".
            notice = RsvNotice.Failed;
        }
        var busy = new HashSet<string>(Ui.Busy); busy.Remove(r.Id);
        Set(Ui with { Busy = busy, Notice = notice, NoticeReason = reason });
    }

    /// <summary>
    /// AssignTable, the only action not listed, yields SavedTable.
    /// </summary>
    private static RsvNotice ActionNotice(RsvAction a) => a switch
    {
        RsvAction.Confirm => RsvNotice.SavedConfirmed,
        RsvAction.Decline => RsvNotice.SavedDeclined,
        RsvAction.Seat => RsvNotice.SavedSeated,
        RsvAction.Complete => RsvNotice.SavedCompleted,
        RsvAction.NoShow => RsvNotice.SavedNoShow,
        RsvAction.Cancel => RsvNotice.SavedCancelled,
        RsvAction.Move => RsvNotice.SavedMoved,
        _ => RsvNotice.SavedTable,
    };
}
