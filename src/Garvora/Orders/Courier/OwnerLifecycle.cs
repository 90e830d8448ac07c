using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Courier;

/// <summary>
/// A delivery's custody as the venue sees it, read from the order file's <c>delivery</c> block:
/// an open attempt the courier could not complete (customer unavailable, waiting until a time),
/// and an open return (the courier bringing the order back). The dispatcher may retry the delivery
/// or call the order back; the venue receives a return.
/// </summary>
public static class OwnerLifecycle
{
    public enum VenueMode { None, Unavailable, Returning }

    public enum ActionPhase { Pending, Sending, Submitting, Committed, Failed }

    /// <summary>A custody action of this app: what it is, how far it got, and the refusal.</summary>
    public sealed record ActionState(string Kind, ActionPhase Phase, string? Error = null);

    public sealed record Attempt(string Id, string? Reason, string? WaitUntil);

    public sealed record Return(string Id, string? Reason, string? HolderSub, string? HolderName);

    /// <summary>What the custody rules read of an order.</summary>
    public sealed record Canon(string Status, string? CourierSub, string? CourierName, Attempt? OpenAttempt, Return? OpenReturn);

    public sealed record Dispatch(bool Auto, bool Aggregator);

    public sealed record VenueView(VenueMode Mode, string? HolderName, string? HolderSub, string? WaitUntil, bool Overdue,
        bool Cancelled, string? ReturnReason, string? ReturnId)
    {
        /// <summary>The person receiving is the one bringing it back.</summary>
        public bool SelfReceive(string? me) => Mode == VenueMode.Returning && me is { Length: > 0 } && me == HolderSub;
        public bool CanRetry(string? me) => Mode == VenueMode.Unavailable && !Cancelled;
        public bool CanReturnToVenue(string? me) => Mode == VenueMode.Unavailable;
        public bool CanReceive(string? me) => Mode == VenueMode.Returning;
    }

    public static readonly IReadOnlySet<string> CustodyCancelled = new HashSet<string> { "cancelled", "canceled", "rejected" };

    /// <summary>The reasons a dispatcher may give for calling an order back.</summary>
    public static readonly IReadOnlyList<string> DispatcherReturnReasons =
        ["customer_unavailable", "wrong_address", "refused", "access_denied", "courier_issue", "other"];

    public static string NormStatus(string? status) => (status ?? "").Trim().ToLowerInvariant();

    public static long? ParseMs(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToUnixTimeMilliseconds() : null;

    private static JsonObject? Delivery(OrderFile f) => f.Raw["delivery"] as JsonObject;

    public static Dispatch? DeliveryDispatch(OrderFile f) => Delivery(f)?["dispatch"] is JsonObject d
        ? new Dispatch((bool?)d["auto"] ?? false, (bool?)d["aggregator"] ?? false) : null;

    public static JsonObject? AutoDispatchRetryRaw(OrderFile f) => Delivery(f)?["autoDispatchRetry"] as JsonObject;

    public static Canon CanonOf(OrderFile f)
    {
        var d = Delivery(f);
        var attempt = (d?["attempts"] as JsonArray ?? []).OfType<JsonObject>()
            .LastOrDefault(a => (string?)a["state"] == "unavailable");
        var ret = (d?["returns"] as JsonArray ?? []).OfType<JsonObject>().LastOrDefault(r => (string?)r["state"] == "open");
        return new Canon(NormStatus(f.Status), f.Courier?.Sub, f.Courier?.Name,
            attempt is null ? null : new Attempt((string?)attempt["id"] ?? "", (string?)attempt["reason"], (string?)attempt["waitUntil"]),
            ret is null ? null : new Return((string?)ret["id"] ?? "", (string?)ret["reason"],
                (string?)ret["holder"]?["sub"] ?? f.Courier?.Sub, (string?)ret["holder"]?["name"] ?? f.Courier?.Name));
    }

    public static Attempt? OpenAttempt(Canon c) => c.OpenAttempt;

    public static VenueView ToVenueView(Canon c, long nowMs)
    {
        var cancelled = CustodyCancelled.Contains(c.Status);
        if (c.OpenReturn is { } r)
            return new VenueView(VenueMode.Returning, r.HolderName, r.HolderSub, null, false, cancelled, r.Reason, r.Id);
        if (c.OpenAttempt is { } a && !cancelled)
            return new VenueView(VenueMode.Unavailable, c.CourierName, c.CourierSub, a.WaitUntil,
                ParseMs(a.WaitUntil) is { } until && nowMs > until, false, null, null);
        return new VenueView(VenueMode.None, c.CourierName, c.CourierSub, null, false, cancelled, null, null);
    }

    /// <summary>Orders a courier is bringing back to the venue (the live rows' custody).</summary>
    public static IReadOnlyList<OrderSummary> ReturnsToReceive(IReadOnlyList<OrderSummary> orders) =>
        orders.Where(o => o.Custody is { State: "returning" }).ToList();
}

public static class OwnerLifecycleText
{
    public static string Reason(OrdersText strings, string? reason) => reason?.Trim().ToLowerInvariant() switch
    {
        "no_answer" => strings["LifecycleReasonNoAnswer"],
        "wrong_address" => strings["LifecycleReasonWrongAddress"],
        "refused" => strings["LifecycleReasonRefused"],
        "access_denied" => strings["LifecycleReasonAccessDenied"],
        "customer_unavailable" => strings["LifecycleReasonCustomerUnavailable"],
        "courier_issue" => strings["LifecycleReasonCourierIssue"],
        "dispatcher" => strings["LifecycleReasonDispatcher"],
        "order_cancelled" => strings["LifecycleReasonOrderCancelled"],
        _ => strings["LifecycleReasonOther"],
    };

    /// <summary>The line under the custody block for this app's action, and whether it failed.</summary>
    public static (string Text, bool Failed) StateLine(OrdersText strings, OwnerLifecycle.ActionState a) => a.Phase switch
    {
        OwnerLifecycle.ActionPhase.Pending or OwnerLifecycle.ActionPhase.Sending => (strings["LifecycleStatePending"], false),
        OwnerLifecycle.ActionPhase.Submitting => (strings["LifecycleStateUnconfirmed"], false),
        OwnerLifecycle.ActionPhase.Committed => (strings["FlashPending"], false),
        _ => (a.Error ?? strings["LifecycleRejGeneric"], true),
    };
}

public static class CourierAssignment
{
    /// <summary>A courier may be given an open delivery the venue dispatches itself.</summary>
    public static bool CanAssignCourier(string status, string? source, string? orderType, OwnerLifecycle.Dispatch? dispatch) =>
        orderType == "delivery" && dispatch?.Aggregator != true
        && NormClosed(status) is false && source?.StartsWith("aggregator", StringComparison.OrdinalIgnoreCase) != true;

    /// <summary>The courier shown as assigned: none once the order is closed.</summary>
    public static string? AssignedCourierSub(string status, string? courierSub) => NormClosed(status) ? null : courierSub;

    private static bool NormClosed(string status) =>
        OwnerLifecycle.NormStatus(status) is "cancelled" or "rejected" or "completed" or "delivered" or "paid";
}

public static class CourierClaim
{
    /// <summary>The delivery may still change hands: the courier has not picked it up.</summary>
    public static bool HandoffAllowed(OrderFile? f) =>
        f is null || OwnerLifecycle.NormStatus(f.Status) is not ("delivering" or "delivered" or "completed" or "cancelled" or "rejected");
}

/// <summary>This app's custody actions per order while they are under way (the card's state line).</summary>
public sealed class VenueLifecycleCommands
{
    public sealed record Entry(string OrderId, OwnerLifecycle.ActionState State);

    private readonly Lock _gate = new();
    private Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public event Action<IReadOnlyDictionary<string, Entry>>? Changed;

    public Entry? EntryFor(string orderId)
    {
        lock (_gate) return _entries.GetValueOrDefault(orderId);
    }

    public void Set(string orderId, OwnerLifecycle.ActionState state) => Change(d => d[orderId] = new Entry(orderId, state));

    public void Remove(string orderId) => Change(d => d.Remove(orderId));

    private void Change(Action<Dictionary<string, Entry>> change)
    {
        Dictionary<string, Entry> now;
        lock (_gate)
        {
            now = new Dictionary<string, Entry>(_entries, StringComparer.OrdinalIgnoreCase);
            change(now);
            _entries = now;
        }
        Changed?.Invoke(now);
    }
}
