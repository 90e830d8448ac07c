using System.Globalization;
using Garvora.Orders.Hall;

namespace BrareTec.Reservations;

public enum RsvAction { Confirm, Decline, Seat, Complete, NoShow, Cancel, Move, AssignTable }

public enum RsvNotice { SavedConfirmed, SavedDeclined, SavedSeated, SavedCompleted, SavedNoShow, SavedCancelled, SavedMoved, SavedTable, Rejected, Unknown, NotFound, Failed }

/// <summary>The rules of a hall booking: its local day and time, the next steps per status, and
/// the slot rule (two live bookings never hold one table at the same time).</summary>
public static class ReservationsBook
{
    public const int DefaultDuration = 120;
    public static readonly IReadOnlyList<int> Durations = [60, 90, 120, 150, 180];
    private static readonly string[] Live = ["pending", "confirmed", "seated"];

    /// <summary>The location's zone; the machine's when it has none or the id is unknown.</summary>
    public static TimeZoneInfo ZoneOf(string? timezone)
    {
        if (string.IsNullOrWhiteSpace(timezone)) return TimeZoneInfo.Local;
        try { return TimeZoneInfo.FindSystemTimeZoneById(timezone); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    public static DateTimeOffset? StartOf(Reservation r) =>
        DateTimeOffset.TryParse(r.Start, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var s) ? s : null;

    public static int Duration(Reservation r) => r.DurationMinutes > 0 ? r.DurationMinutes : DefaultDuration;

    public static DateOnly? LocalDay(Reservation r, TimeZoneInfo zone) =>
        StartOf(r) is { } s ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(s, zone).DateTime) : null;

    public static TimeOnly? LocalTime(Reservation r, TimeZoneInfo zone) =>
        StartOf(r) is { } s ? TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(s, zone).DateTime) : null;

    /// <summary>"19:00–21:00" in the zone; "—" when the start is unreadable.</summary>
    public static string TimeRange(Reservation r, TimeZoneInfo zone)
    {
        if (StartOf(r) is not { } s) return "—";
        var from = TimeZoneInfo.ConvertTime(s, zone);
        return $"{from:HH:mm}–{from.AddMinutes(Duration(r)):HH:mm}";
    }

    /// <summary>The next steps of a booking in this status, the main one first.</summary>
    public static IEnumerable<RsvAction> Actions(string status) => status switch
    {
        "pending" => [RsvAction.Confirm, RsvAction.Decline, RsvAction.AssignTable, RsvAction.Move],
        "confirmed" => [RsvAction.Seat, RsvAction.NoShow, RsvAction.Cancel, RsvAction.AssignTable, RsvAction.Move],
        "seated" => [RsvAction.Complete, RsvAction.AssignTable],
        _ => [],
    };

    public static bool NeedsReason(RsvAction a) => a is RsvAction.Decline or RsvAction.Cancel;

    /// <summary>The status an action leads to (a declined booking is cancelled with its reason).</summary>
    public static string? StatusAfter(RsvAction a) => a switch
    {
        RsvAction.Confirm => "confirmed",
        RsvAction.Decline or RsvAction.Cancel => "cancelled",
        RsvAction.Seat => "seated",
        RsvAction.Complete => "completed",
        RsvAction.NoShow => "no-show",
        _ => null,
    };

    public static bool IsLive(Reservation r) => Live.Contains(r.Status);

    /// <summary>The ISO instant of a local day and time in the zone.</summary>
    public static string IsoAt(DateOnly day, TimeOnly tod, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(tod, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>The new start and duration, or null when they are what the booking has.</summary>
    public static object? MovePatch(Reservation r, DateOnly day, TimeOnly tod, int duration, TimeZoneInfo zone)
    {
        var start = IsoAt(day, tod, zone);
        var same = StartOf(r) is { } s && DateTimeOffset.Parse(start, CultureInfo.InvariantCulture) == s && Duration(r) == duration;
        return same ? null : new { start, durationMinutes = duration };
    }

    /// <summary>Whether another live booking holds the same table during [start, start+minutes).</summary>
    public static bool Clashes(Reservation r, string? table, string start, int minutes, IEnumerable<Reservation> all)
    {
        if (string.IsNullOrEmpty(table) || !DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var from)) return false;
        var to = from.AddMinutes(minutes);
        return all.Any(o => o.Id != r.Id && o.CodeId == table && IsLive(o)
                            && StartOf(o) is { } os && os < to && from < os.AddMinutes(Duration(o)));
    }
}
