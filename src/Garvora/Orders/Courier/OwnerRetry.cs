namespace Garvora.Orders.Courier;

/// <summary>The owner-side view of a delivery's automatic courier re-dispatch.</summary>
public static partial class OwnerRetry
{
    /// <summary>What the owner is shown: nothing, a retry waiting (assigning or a pending attempt),
    /// retries used up, or a retry that needs attention.</summary>
    public enum View
    {
        None,
        Awaiting,
        Exhausted,
        Attention,
    }

    /// <summary>The retry block of an order: its state, the attempt in hand, the attempt limit and
    /// when the next attempt is due.</summary>
    public sealed record Block(string? State, int Attempt, int MaxRetries, string? DueAt);
}
