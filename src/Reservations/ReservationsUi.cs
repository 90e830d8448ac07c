using Garvora.Orders.Hall;

namespace BrareTec.Reservations;

/// <summary>What the reservations screen shows: the location's bookings (Canon, null until the
/// first read), the day, the tables, and the last action's notice.</summary>
public sealed record ReservationsUi
{
    public string? LocationId { get; init; }
    public bool Loading { get; init; }
    public bool LoadFailed { get; init; }
    public IReadOnlyList<Reservation>? Canon { get; init; }
    public DateTimeOffset? LoadedAt { get; init; }
    public IReadOnlyList<HallTable> Tables { get; init; } = [];
    public DateOnly Day { get; init; }
    public bool ShowFinished { get; init; }
    public string? FocusId { get; init; }
    public IReadOnlySet<string> Busy { get; init; } = new HashSet<string>();
    public RsvNotice? Notice { get; init; }
    public string NoticeReason { get; init; } = "";

    public string? TableName(Reservation r) =>
        r.CodeId is { Length: > 0 } id ? Tables.FirstOrDefault(t => t.Id == id)?.Name ?? id : null;
}

/// <summary>The hall bookings' sync as the enrollments screen is handed it (it keeps no state yet).</summary>
public sealed class ReservationsSync;
