using System.Text.Json;
using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Reservations;

namespace BrareTec.Enrollments;

/// <summary>A location's class sessions and their seats ("classes.json" in the same hall folder
/// as the table bookings, through the same bridge; sessions and seats by id). A seat is confirmed
/// only while the session has room for its party ("session_full"); offline, on the roster last read.</summary>
public sealed class StorageEnrollmentsBackend(BusinessEnv env, HallReservationsBackend bridge)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    private const string Doc = "classes.json";

    public DateTimeOffset Now => env.Clock.GetUtcNow();

    /// <summary>The sessions that end at or after <paramref name="from"/>, by start, with their rosters.</summary>
    public async Task<IReadOnlyList<SessionSeats>> LoadAsync(string locationId, DateTimeOffset from, CancellationToken ct = default)
    {
        var doc = await bridge.Hall.ReadAsync(bridge.FolderOf(locationId), Doc, ct: ct).ConfigureAwait(false);
        return Sessions(doc).Where(s => s.Session.End >= from).OrderBy(s => s.Session.Start).ToList();
    }

    /// <summary>Applies a seat action and stores the roster; the session as it is after.</summary>
    public async Task<EnrollWrite> ActAsync(string locationId, string sessionId, string seatId, SeatAction action, string? reason, CancellationToken ct = default)
    {
        var folder = bridge.FolderOf(locationId);
        var all = Sessions(await bridge.Hall.ReadAsync(folder, Doc, orLast: true, ct).ConfigureAwait(false));
        var at = all.FindIndex(s => s.Session.Id == sessionId);
        if (at < 0 || all[at].Seats.FirstOrDefault(x => x.Id == seatId) is not { } seat) return new EnrollWrite(null, null, NotFound: true);
        var ss = all[at];
        if (!ClassEnrollments.Actions(seat, ss.Session, Now).Contains(action)) return new EnrollWrite(null, "invalid_transition");
        var next = ClassEnrollments.After(action);
        if (!ClassEnrollments.HoldsPlace(seat.State) && ClassEnrollments.HoldsPlace(next)
            && ss.Session.Capacity - ss.Session.Reserved < seat.PartySize)
            return new EnrollWrite(null, "session_full");
        var changed = seat with
        {
            State = next, Offer = false, Wait = 0,
            Reason = action == SeatAction.Cancel && !string.IsNullOrWhiteSpace(reason) ? reason.Trim()[..Math.Min(200, reason.Trim().Length)] : seat.Reason,
        };
        all[at] = Counted(ss.Session, ss.Seats.Select(x => x.Id == seatId ? changed : x).ToList());
        var sent = await bridge.Hall.SendAsync(folder, Doc, new JsonObject
        {
            ["sessions"] = new JsonObject { [sessionId] = new JsonObject { ["seats"] = new JsonObject { [seatId] = JsonSerializer.SerializeToNode(changed, Json) } } },
        }, ct).ConfigureAwait(false);
        return sent.Success ? new EnrollWrite(all[at], null) : new EnrollWrite(null, sent.Reason ?? "failed");
    }

    private static List<SessionSeats> Sessions(JsonObject? doc) =>
        (doc?["sessions"] as JsonObject ?? []).Where(p => p.Value is JsonObject).Select(p =>
            Counted(p.Value.Deserialize<ClassSession>(Json)! with { Id = p.Key },
                (p.Value!["seats"] as JsonObject ?? []).Select(x => x.Value.Deserialize<ClassSeat>(Json)! with { Id = x.Key }).ToList())).ToList();

    /// <summary>The session with Reserved counted from the places its seats hold.</summary>
    private static SessionSeats Counted(ClassSession s, IReadOnlyList<ClassSeat> seats) =>
        new(s with { Reserved = seats.Where(x => ClassEnrollments.HoldsPlace(x.State)).Sum(x => x.PartySize) }, seats);
}

/// <summary>The outcome of a seat action: the session after it, or the refusal code, or not found.</summary>
public sealed record EnrollWrite(SessionSeats? Saved, string? Refusal, bool NotFound = false);
