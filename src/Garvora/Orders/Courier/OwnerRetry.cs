using System.Text.Json.Nodes;
using Garvora.Core.Models;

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

    /// <summary>The order's retry block (<c>delivery.autoDispatchRetry</c>); null when there is none.</summary>
    public static Block? Parse(JsonObject? raw) => raw is null ? null
        : new Block(((string?)raw["state"])?.Trim().ToLowerInvariant(), (int?)raw["attempt"] ?? 0,
            (int?)raw["maxRetries"] ?? 3, (string?)raw["dueAt"]);

    /// <summary>The banner an order's re-dispatch calls for; orders an aggregator delivers have none.</summary>
    public static View ViewOf(OrderFile order, string? source)
    {
        if (source?.StartsWith("aggregator", StringComparison.OrdinalIgnoreCase) == true) return View.None;
        if (OwnerLifecycle.CustodyCancelled.Contains(OwnerLifecycle.NormStatus(order.Status))) return View.None;
        return Parse(OwnerLifecycle.AutoDispatchRetryRaw(order))?.State switch
        {
            "assigning" or "pending" => View.Awaiting,
            "exhausted" => View.Exhausted,
            "failed" or "attention" => View.Attention,
            _ => View.None,
        };
    }
}
