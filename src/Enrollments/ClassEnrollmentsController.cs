/*
 * Keeps the screen's state as one immutable EnrollmentsUi record, replaced through Set, which
 * raises Changed with each new value. Selecting a location resets that state and reloads the
 * sessions from local midnight at that location. OpenTargetAsync tries locations in turn until one
 * lists the wanted session. ActAsync marks the seat busy, sends the action, swaps in the saved
 * session and posts a notice.
 */
namespace BrareTec.Enrollments;

/// <summary>The enrollments screen's state and actions: one location's coming class sessions and
/// their seats; each seat action is written through the backend and ends in a notice.</summary>
public sealed class ClassEnrollmentsController(StorageEnrollmentsBackend backend, Func<string, TimeZoneInfo> zoneOf)
{
    public EnrollmentsUi Ui { get; private set; } = new();
    public event Action<EnrollmentsUi>? Changed;

    /// <summary>
    /// Every state change goes through here, so listeners see each new record.
    /// </summary>
    private void Set(EnrollmentsUi ui) { Ui = ui; Changed?.Invoke(ui); }

    public void DismissNotice() => Set(Ui with { Notice = null, NoticeReason = null });
    public void SetOnlyAttention(bool on) => Set(Ui with { OnlyAttention = on });

    public Task SelectAsync(string? locationId)
    {
        // A different location starts from an empty state and keeps only the attention filter.
        // Selecting the same location only refreshes.
        if (locationId != Ui.LocationId) Set(new EnrollmentsUi { LocationId = locationId, OnlyAttention = Ui.OnlyAttention });
        return RefreshAsync();
    }

    /// <summary>Reads the sessions from the start of the location's today on.</summary>
    public async Task RefreshAsync()
    {
        if (Ui.LocationId is not { } loc) return;
        Set(Ui with { Loading = true });
        try
        {
            var zone = zoneOf(loc);
            var local = TimeZoneInfo.ConvertTime(backend.Now, zone);
            // Builds local midnight with the offset in effect at that moment. For example, 23:30
            // UTC in a zone at +02:00 is 01:30 local, so from is 00:00+02:00 on that day.
            var from = new DateTimeOffset(local.Date, local.Offset);
            var sessions = await backend.LoadAsync(loc, from).ConfigureAwait(false);
            // Drops the result if the location changed during the read, so an older read can't
            // overwrite the newer selection.
            if (loc == Ui.LocationId) Set(Ui with { Loading = false, Failed = false, Sessions = sessions });
        }
        catch (Exception e) when (e is HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            if (loc == Ui.LocationId) Set(Ui with { Loading = false, Failed = true });
        }
    }

    /// <summary>Opens a session a notification names: the first of the given locations that has it
    /// (the target's own location first), with the seat in focus.</summary>
    public async Task OpenTargetAsync(EnrollmentTarget target, List<string> locationIds)
    {
        // With own location "b" and the list [a, b, c], the order is [b, a, c].
        var order = target.LocationId is { } own ? [own, .. locationIds.Where(l => l != own)] : locationIds;
        foreach (var loc in order)
        {
            await SelectAsync(loc).ConfigureAwait(false);
            if (Ui.Sessions.Any(s => s.Session.Id == target.SessionId))
            {
                Set(Ui with { FocusSession = target.SessionId, FocusSeat = target.SeatId });
                return;
            }
        }
        // Reached when no location lists the session, including when the list is empty.
        Set(Ui with { Notice = EnrollNotice.NotFound });
    }

    public async Task ActAsync(ClassSession sess, ClassSeat seat, SeatAction action, string? reason = null)
    {
        // A seat already busy is ignored, so each seat has at most one request in flight from
        // here.
        if (Ui.LocationId is not { } loc || Ui.Busy.Contains(seat.Id)) return;
        Set(Ui with { Busy = new HashSet<string>(Ui.Busy) { seat.Id } });
        EnrollNotice notice; string? why = null;
        try
        {
            // NotFound takes precedence. If no session came back, the result is Rejected with the
            // backend's refusal code; otherwise it is Done.
            var w = await backend.ActAsync(loc, sess.Id, seat.Id, action, reason).ConfigureAwait(false);
            (notice, why) = w.NotFound ? (EnrollNotice.NotFound, null) : w.Saved is null ? (EnrollNotice.Rejected, w.Refusal) : (EnrollNotice.Done, null);
            // Only the acted-on session is replaced; the others keep their last read.
            if (w.Saved is { } saved)
                Set(Ui with { Sessions = Ui.Sessions.Select(s => s.Session.Id == saved.Session.Id ? saved : s).ToList() });
        }
        catch (Exception e) when (e is HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            notice = EnrollNotice.Failed;
        }
        // Busy is cleared and the notice shown in one Set, whatever the outcome.
        var busy = new HashSet<string>(Ui.Busy); busy.Remove(seat.Id);
        Set(Ui with { Busy = busy, Notice = notice, NoticeReason = why });
    }
}
