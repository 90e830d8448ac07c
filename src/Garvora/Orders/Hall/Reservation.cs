namespace Garvora.Orders.Hall;

/// <summary>A table booking of a location's hall. Start is an ISO instant; Status is "pending",
/// "confirmed", "seated", "completed", "no-show" or "cancelled"; CodeId is the table (its QR code),
/// null for any table; Source is "admin" or "guest".</summary>
public sealed record Reservation
{
    public string Id { get; init; } = "";
    public string Status { get; init; } = "pending";
    public string Name { get; init; } = "";
    public int PartySize { get; init; } = 2;
    public string Source { get; init; } = "guest";
    public string? Comment { get; init; }
    public string Phone { get; init; } = "";
    public string? CodeId { get; init; }
    public string? LocationId { get; init; }
    public string Start { get; init; } = "";
    public int DurationMinutes { get; init; }
    public string? Reason { get; init; }
}

/// <summary>A table of the hall.</summary>
public sealed record HallTable(string Id, string Name);
