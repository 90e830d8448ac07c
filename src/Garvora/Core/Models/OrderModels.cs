namespace Garvora.Core.Models;

/// <summary>One order as the live list shows it (a row of the owner's orders aggregate).</summary>
public sealed record OrderSummary
{
    public string OrderId { get; init; } = "";
    public string? OrderNumber { get; init; }
    public string Status { get; init; } = "new";
    public string? OrderType { get; init; }
    public string? Source { get; init; }
    public string LocationId { get; init; } = "";
    public string? QrCode { get; init; }
    public string? QrCodeName { get; init; }
    public bool WaiterCallActive { get; init; }
    public string? WaiterCallReason { get; init; }
    public string? WaiterSub { get; init; }
    public string? WaiterName { get; init; }
    public int? Guests { get; init; }
    public string? SessionStart { get; init; }
    public string? UpdatedAt { get; init; }
    public int ItemsCount { get; init; }
    public decimal TotalAmount { get; init; }
    public decimal UnconfirmedAmount { get; init; }
}

/// <summary>A location as the orders feed knows it.</summary>
public sealed record LocationInfo(string Id, string DisplayName, string Currency);

/// <summary>Who cancels an order (the acting staff member).</summary>
public sealed record CancelledBy(string Sub, string Name);
