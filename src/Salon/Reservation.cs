using System.Text.Json.Serialization;

namespace BrareTec.Salon;

/// <summary>A booking on the salon board. Start is an ISO instant; Status is "pending",
/// "confirmed", "seated", "completed", "no-show" or "cancelled"; ResourceId is the specialist.</summary>
public sealed record Reservation
{
    public string Id { get; init; } = "";
    public string Start { get; init; } = "";
    public int DurationMinutes { get; init; } = 60;
    public string Name { get; init; } = "";
    public string Status { get; init; } = "pending";
    public string? Phone { get; init; }
    public string? Comment { get; init; }
    public string? ResourceId { get; init; }
    public string? ServiceItemId { get; init; }
}

/// <summary>A specialist of the location (a column of the board).</summary>
public sealed record Specialist(string Id, string Name, bool Active = true)
{
    [JsonIgnore] public bool IsActive => Active;
}

public sealed record SalonService(string Id, string Name);

/// <summary>What a new booking sends.</summary>
public sealed record NewReservationInput(string Start, int DurationMinutes, string Name, string? Phone, string? Comment,
    string? ResourceId, string? ServiceItemId);

/// <summary>A location's journal as read: its bookings and specialists; DoctorMode when the
/// server gave only the caller's own bookings.</summary>
public sealed record SalonJournal(IReadOnlyList<Reservation> Reservations, IReadOnlyList<Specialist> Specialists, bool DoctorMode);

/// <summary>The board's state.</summary>
public sealed record SalonUi
{
    public bool DoctorMode { get; init; }
    public IReadOnlyDictionary<string, Reservation> Reservations { get; init; } = new Dictionary<string, Reservation>();
    public IReadOnlyList<Specialist> Specialists { get; init; } = [];
    public IReadOnlyList<SalonService> Services { get; init; } = [];
    public DateOnly Day { get; init; }
    public bool Loading { get; init; } = true;
    public string? Error { get; init; }
    /// <summary>Bookings with a change in flight.</summary>
    public IReadOnlySet<string> BusyIds { get; init; } = new HashSet<string>();

    public bool CanOpen(Reservation r) => !BusyIds.Contains(r.Id);
    public bool AllowsStatus(Reservation r, string status) => SalonBoard.Next(r.Status).Contains(status);
}

public sealed record SalonColumn(Specialist? Specialist, uint Color, IReadOnlyList<Reservation> Reservations);

/// <summary>The machine's small cache of the last journal read.</summary>
public interface ISalonLocalCache
{
    string? Peek(string key);
    void Put(string key, string value);
}
