namespace BrareTec.Enrollments;

public enum SeatState { Confirmed, Hold, Waitlisted, Seated, Completed, NoShow, Cancelled }
public enum SeatAction { Confirm, Seated, Completed, NoShow, Cancel }
public enum EnrollNotice { Done, Rejected, NotFound, Unknown, Failed }

/// <summary>A class session of a location. Reserved counts the places its seats hold.</summary>
public sealed record ClassSession
{
    public string Id { get; init; } = "";
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset End { get; init; }
    public string Name { get; init; } = "";
    public int Capacity { get; init; }
    public int Reserved { get; init; }
    public bool School { get; init; }
    public bool Cancelled { get; init; }
}

/// <summary>A seat of a class session: who holds it, for how many, in what state. Offer marks a
/// hold offered to someone from the waitlist; Wait is the place on the waitlist; Over marks a seat
/// taken past the capacity.</summary>
public sealed record ClassSeat
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public SeatState State { get; init; }
    public int PartySize { get; init; } = 1;
    public bool Offer { get; init; }
    public int Wait { get; init; }
    public bool Trial { get; init; }
    public bool Over { get; init; }
    public string? Phone { get; init; }
    public string? Comment { get; init; }
    public string? Reason { get; init; }
}

/// <summary>A session with its roster; SeatsFailed when the roster could not be read.</summary>
public sealed record SessionSeats(ClassSession Session, IReadOnlyList<ClassSeat> Seats, bool SeatsFailed = false);

/// <summary>What the enrollments screen shows.</summary>
public sealed record EnrollmentsUi
{
    public string? LocationId { get; init; }
    public bool Loading { get; init; }
    public bool Failed { get; init; }
    public IReadOnlyList<SessionSeats> Sessions { get; init; } = [];
    public bool OnlyAttention { get; init; }
    public string? FocusSession { get; init; }
    public string? FocusSeat { get; init; }
    public EnrollNotice? Notice { get; init; }
    public string? NoticeReason { get; init; }
    public IReadOnlySet<string> Busy { get; init; } = new HashSet<string>();

    public int AttentionCount => Sessions.Sum(s => s.Seats.Count(ClassEnrollments.NeedsAttention));

    /// <summary>The sessions shown: with "only attention", those with a seat that needs a look.</summary>
    public IReadOnlyList<SessionSeats> Visible =>
        OnlyAttention ? Sessions.Where(s => s.Seats.Any(ClassEnrollments.NeedsAttention)).ToList() : Sessions;

    /// <summary>The seats listed on a card (only those needing a look, when so narrowed).</summary>
    public IReadOnlyList<ClassSeat> SeatsOf(SessionSeats s) =>
        OnlyAttention ? s.Seats.Where(ClassEnrollments.NeedsAttention).ToList() : s.Seats;
}

public static partial class ClassEnrollments
{
    /// <summary>How long before the start a confirmed seat can be marked seated or no-show.</summary>
    public static readonly TimeSpan CheckInWindow = TimeSpan.FromMinutes(30);

    /// <summary>A hold waits for an answer, and a seat past the capacity needs a decision.</summary>
    public static bool NeedsAttention(ClassSeat seat) => seat.State == SeatState.Hold || seat.Over && seat.State != SeatState.Cancelled;

    /// <summary>Whether a seat in this state holds a place of the session.</summary>
    public static bool HoldsPlace(SeatState s) => s is SeatState.Confirmed or SeatState.Hold or SeatState.Seated or SeatState.Completed;

    /// <summary>The steps open to a seat now, the main one first; none on a cancelled session.</summary>
    public static IReadOnlyList<SeatAction> Actions(ClassSeat seat, ClassSession sess, DateTimeOffset now)
    {
        if (sess.Cancelled) return [];
        return seat.State switch
        {
            SeatState.Hold or SeatState.Waitlisted => [SeatAction.Confirm, SeatAction.Cancel],
            SeatState.Confirmed when now >= sess.Start - CheckInWindow => [SeatAction.Seated, SeatAction.NoShow, SeatAction.Cancel],
            SeatState.Confirmed => [SeatAction.Cancel],
            SeatState.Seated => [SeatAction.Completed],
            _ => [],
        };
    }

    public static SeatState After(SeatAction a) => a switch
    {
        SeatAction.Confirm => SeatState.Confirmed,
        SeatAction.Seated => SeatState.Seated,
        SeatAction.Completed => SeatState.Completed,
        SeatAction.NoShow => SeatState.NoShow,
        _ => SeatState.Cancelled,
    };

    /// <summary>The session's page in the admin web (after "/{locale}").</summary>
    public static string WebPath(ClassSession sess, string locationId) =>
        $"/classes/{Uri.EscapeDataString(sess.Id)}?location={Uri.EscapeDataString(locationId)}";
}
