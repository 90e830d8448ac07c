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
    /// <summary>The lines in short: item id, quantity and line status.</summary>
    public IReadOnlyList<ItemIdRef> ItemIds { get; init; } = [];
    /// <summary>The first held course of the order and since when it waits (ISO).</summary>
    public int? HeldCourse { get; init; }
    public string? HeldSince { get; init; }
    /// <summary>Who holds a delivery on its way back to the venue.</summary>
    public OrderCustody? Custody { get; init; }
}

/// <summary>A line of the list row: item id, quantity and status ("s").</summary>
public sealed record ItemIdRef(string Id, decimal Qty, string? S);

/// <summary>The courier holding a delivery (while it is returned).</summary>
public sealed record OrderCustody(string HolderSub, string? HolderName, string? State);

/// <summary>A location as the orders feed knows it.</summary>
public sealed record LocationInfo(string Id, string DisplayName, string Currency);

/// <summary>Who cancels an order (the acting staff member).</summary>
public sealed record CancelledBy(string Sub, string Name);

/// <summary>A person on an order (waiter, courier): sub and name.</summary>
public sealed record OrderPerson(string Sub, string? Name);

/// <summary>A waiter call on an order and its reason.</summary>
public sealed record OrderWaiterCall(bool Active, string? Reason);

/// <summary>The guest who placed the order.</summary>
public sealed record OrderCustomer(string? Name, string? Phone);

/// <summary>One line of an order as its stored file holds it.</summary>
public sealed record OrderItem
{
    public string LineId { get; init; } = "";
    public string ItemId { get; init; } = "";
    public string? ItemName { get; init; }
    public decimal Quantity { get; init; } = 1;
    public bool? SoldByWeight { get; init; }
    public decimal TotalPrice { get; init; }
    public string? Note { get; init; }
    public int? GuestNo { get; init; }
    /// <summary>The line's own workflow status (new, accepted, preparing, served, cancelled).</summary>
    public string? Status { get; init; }
    public IReadOnlyDictionary<string, string>? Variants { get; init; }
    public IReadOnlyList<string>? Addons { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>>? Modifiers { get; init; }
    public IReadOnlyList<OrderInputValue>? InputValues { get; init; }
    /// <summary>The course the line is served with (1 when not set).</summary>
    public int? Course { get; init; }
    /// <summary>The line waits for its course to be fired; <see cref="HeldAt"/> since when.</summary>
    public bool Held { get; init; }
    public string? HeldAt { get; init; }
    /// <summary>A held line the kitchen may start ahead of its course.</summary>
    public bool PrepAhead { get; init; }
}

/// <summary>A guest's answer to an item's input field: typed text or an uploaded file.</summary>
public sealed record OrderInputValue(string FieldId, string? Label, string? Value, string? FileKey);

/// <summary>An order's stored file ({owner}/{location}/{id}.json in the orders bucket), as the
/// order card shows it; <see cref="Raw"/> keeps the whole document for the custody logic.</summary>
public sealed record OrderFile
{
    public string? OrderId { get; init; }
    public string? OrderNumber { get; init; }
    public string Status { get; init; } = "new";
    public IReadOnlyList<OrderItem> Items { get; init; } = [];
    public int? Guests { get; init; }
    public OrderPerson? Waiter { get; init; }
    public OrderWaiterCall? WaiterCall { get; init; }
    public OrderCustomer? Customer { get; init; }
    public string? Notes { get; init; }
    public decimal UnconfirmedAmount { get; init; }
    public OrderPerson? Courier { get; init; }
    public System.Text.Json.Nodes.JsonObject Raw { get; init; } = [];
}
