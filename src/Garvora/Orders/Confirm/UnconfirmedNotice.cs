namespace Garvora.Orders.Confirm;

/// <summary>A customer-order event that could not be confirmed; it stays until dismissed.
/// <see cref="Retry"/>, when set, tries the confirmation again.</summary>
public sealed record UnconfirmedNotice(string Id, string OrderId, string? OrderNumber, string Message)
{
    public Func<Task>? Retry { get; init; }
    public string Shown => Message;
}
