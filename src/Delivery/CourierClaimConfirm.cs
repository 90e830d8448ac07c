using Garvora.Core.Models;

namespace BrareTec.Delivery;

/// <summary>
/// Whether a courier assignment took hold: the order is read again after growing pauses until it
/// names the assigned courier (confirmed), another courier (stolen: someone else holds it), or
/// closes; after the last pause it stays unconfirmed.
/// </summary>
public static class CourierClaimConfirm
{
    public enum Kind
    {
        Confirmed,
        /// <summary>Another courier holds the order; the assignment did not apply.</summary>
        Stolen,
        /// <summary>The order closed or is gone.</summary>
        Closed,
        /// <summary>No answer either way within the pauses.</summary>
        Unconfirmed,
    }

    /// <summary>Who holds the order instead.</summary>
    public sealed record Holder(string HolderSub, string? HolderName);

    public sealed record Outcome(Kind Kind, Holder? Lost = null);

    /// <summary>The pauses before each read.</summary>
    public static readonly IReadOnlyList<TimeSpan> Delays =
        [TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20)];

    /// <summary>The card's courier roster is read again after this long.</summary>
    public const long RosterMaxAgeMs = 5 * 60_000;

    /// <summary>The roster was never read or is older than <see cref="RosterMaxAgeMs"/>.</summary>
    public static bool RosterStale(long? loadedAtMs, long nowMs) => loadedAtMs is not { } at || nowMs - at >= RosterMaxAgeMs;

    public static string NoticeId(string orderId) => "courier-claim:" + orderId.ToLowerInvariant();

    /// <summary>Reads the order after each pause (<paramref name="delays"/>, default <see cref="Delays"/>;
    /// <paramref name="clock"/>, default system) until it tells whether <paramref name="sub"/> holds it.
    /// A failed read is tried again at the next pause.</summary>
    public static async Task<Outcome> AwaitAsync(string sub, Func<CancellationToken, Task<OrderFile?>> read,
        IReadOnlyList<TimeSpan>? delays, TimeProvider? clock, CancellationToken ct)
    {
        foreach (var delay in delays ?? Delays)
        {
            await Task.Delay(delay, clock ?? TimeProvider.System, ct).ConfigureAwait(false);
            OrderFile? order;
            try { order = await read(ct).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested) { continue; }
            if (order is null || order.Status is "cancelled" or "rejected" or "completed" or "delivered")
                return new Outcome(Kind.Closed);
            if (order.Courier is { } c)
                return c.Sub == sub ? new Outcome(Kind.Confirmed) : new Outcome(Kind.Stolen, new Holder(c.Sub, c.Name));
        }
        return new Outcome(Kind.Unconfirmed);
    }

    /// <summary>The notice text with {number} and {holder} places.</summary>
    public static string LostTemplate(string locale) => locale.StartsWith("ru", StringComparison.OrdinalIgnoreCase)
        ? "Заказ {number} уже везёт {holder}: назначение не применено."
        : "Order {number} is already taken by {holder}: the assignment did not apply.";

    public static string LostMessage(string template, string number, string? holder) =>
        template.Replace("{number}", number).Replace("{holder}", string.IsNullOrWhiteSpace(holder) ? "—" : holder);
}
