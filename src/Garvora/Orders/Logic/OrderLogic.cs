using System.Globalization;
using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>How orders are shown: status labels and colours, prices, ages, table sessions.</summary>
public static class OrderDisplay
{
    private const long BrowsingMs = 30 * 60_000;
    private const long WaiterCallMs = 60 * 60_000;

    public static string StatusLabel(OrdersText strings, string status, string? orderType) => OrderStatuses.Normalize(status) switch
    {
        "new" => strings["StatusNew"],
        "in_progress" => strings["StatusInProgress"],
        "ready" => strings["StatusReady"],
        "awaiting_pickup" => orderType == "delivery" ? strings["StatusAwaitingCourier"] : strings["StatusAwaitingPickup"],
        "delivering" => strings["StatusDelivering"],
        "delivered" => strings["StatusDelivered"],
        "completed" => strings["StatusCompleted"],
        "paid" => strings["StatusPaid"],
        "cancelled" => strings["StatusCancelled"],
        "pending" => strings["StatusPending"],
        "merged" => strings["StatusMerged"],
        "awaiting_guest" => strings["StatusAwaitingGuest"],
        var other => other,
    };

    public static uint StatusColor(string status) => OrderStatuses.Normalize(status) switch
    {
        "new" or "pending" => 0xFF3B82F6,
        "in_progress" => 0xFFF59E0B,
        "ready" or "awaiting_pickup" => 0xFFEAB308,
        "delivering" => 0xFF8B5CF6,
        "completed" or "paid" or "delivered" => 0xFF22C55E,
        "cancelled" => 0xFFEF4444,
        _ => 0xFF6B7280,
    };

    public static string FormatPrice(double amount, string currency) => FormatPrice((decimal)amount, currency);

    public static string FormatPrice(decimal amount, string currency) =>
        amount.ToString("0.00", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(currency) ? "" : " " + currency);

    /// <summary>"5m", "1h 20m" since the instant; empty when unknown.</summary>
    public static string FormatElapsed(long nowMs, string? iso)
    {
        if (Ms(iso) is not { } at) return "";
        var min = Math.Max(0, (nowMs - at) / 60_000);
        return min < 60 ? $"{min}m" : $"{min / 60}h {min % 60}m";
    }

    /// <summary>A table session with nothing ordered yet, opened lately: guests reading the menu.</summary>
    public static bool IsBrowsingSession(long nowMs, OrderSummary o) =>
        o.ItemsCount == 0 && o.ItemIds.Count == 0 && Age(nowMs, o) is < BrowsingMs;

    /// <summary>An empty session left for longer: not shown.</summary>
    public static bool IsStaleEmpty(long nowMs, OrderSummary o) =>
        o.ItemsCount == 0 && o.ItemIds.Count == 0 && Age(nowMs, o) is null or >= BrowsingMs;

    /// <summary>An active waiter call that is not older than an hour.</summary>
    public static bool IsWaiterCallValid(long nowMs, OrderSummary o) =>
        o.WaiterCallActive && (Ms(o.UpdatedAt) is not { } at || nowMs - at < WaiterCallMs);

    private static long? Age(long nowMs, OrderSummary o) => Ms(o.SessionStart ?? o.UpdatedAt) is { } at ? nowMs - at : null;

    internal static long? Ms(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToUnixTimeMilliseconds() : null;
}

public static class OrderStatuses
{
    /// <summary>The status chips, in the order shown.</summary>
    public static readonly IReadOnlyList<string> FilterOrder =
        ["new", "pending", "in_progress", "ready", "awaiting_pickup", "delivering", "delivered", "completed", "paid", "cancelled"];

    /// <summary>One name per status: kitchen steps are "in progress", a rejected order is cancelled.</summary>
    public static string Normalize(string status) => status.Trim().ToLowerInvariant() switch
    {
        "accepted" or "preparing" or "cooking" or "in_progress" => "in_progress",
        "canceled" or "cancelled" or "rejected" => "cancelled",
        "done" or "closed" or "completed" => "completed",
        var s => s,
    };
}

public static class OrderAcceptance
{
    /// <summary>A line's own status, lower-case; "new" when not set.</summary>
    public static string EffectiveWorkflowStatus(OrderItem item) =>
        string.IsNullOrWhiteSpace(item.Status) ? "new" : item.Status.Trim().ToLowerInvariant();

    public static bool IsPendingAcceptance(string status) => status.Trim().ToLowerInvariant() is "new" or "pending";

    public static bool CanCancelOrder(string status) =>
        status.Trim().ToLowerInvariant() is not ("cancelled" or "rejected" or "completed" or "paid" or "delivered");
}

/// <summary>How a waiter may cancel a line: at once (not cooking yet), by asking the kitchen, or not.</summary>
public enum ItemCancelMode { None, Immediate, RequestDeletion }

/// <summary>The waiter's serving steps of a line: accepted (1), preparing (2), served (3).</summary>
public static class ServeFlow
{
    private static readonly string[] Steps = ["new", "accepted", "preparing", "served"];

    /// <summary>The signed-in person may take the order: nobody serves it, or a manager takes it over.</summary>
    public static bool CanTakeOrder(string? mySub, string? waiterSub, bool isManager) =>
        mySub is { Length: > 0 } && waiterSub != mySub && (string.IsNullOrEmpty(waiterSub) || isManager);

    public static IReadOnlyList<OrderItem> ReadyToServe(IReadOnlyList<OrderItem> items) =>
        items.Where(i => OrderAcceptance.EffectiveWorkflowStatus(i) == "ready").ToList();

    /// <summary>-1 cancelled, 0 new, 1 accepted, 2 preparing, 3 ready or served.</summary>
    public static int WorkflowStep(string status) => status.Trim().ToLowerInvariant() switch
    {
        "cancelled" or "rejected" => -1,
        "accepted" => 1,
        "preparing" => 2,
        "ready" or "served" or "paid" => 3,
        _ => 0,
    };

    public static ItemCancelMode WaiterItemCancelMode(string status) => WorkflowStep(status) switch
    {
        0 or 1 => ItemCancelMode.Immediate,
        2 => ItemCancelMode.RequestDeletion,
        _ => ItemCancelMode.None,
    };

    /// <summary>The step before (one step back); null at the start or for a cancelled line.</summary>
    public static string? PreviousWorkflowStatus(string status) =>
        WorkflowStep(status) is var step and >= 1 ? Steps[step - 1] : null;

    /// <summary>The status a tap on step <paramref name="icon"/> leads to: only the next step
    /// (or, with <paramref name="allowBack"/>, the one before).</summary>
    public static string? WorkflowTapTarget(int step, int icon, bool allowBack)
    {
        if (step < 0 || icon is < 1 or > 3) return null;
        if (icon == step + 1) return Steps[icon];
        return allowBack && icon == step && step >= 1 ? Steps[step - 1] : null;
    }
}

/// <summary>Lines of one course, and which of them are held.</summary>
public sealed record CourseGroup(int Course, IReadOnlyList<OrderItem> Items, IReadOnlyList<string> HeldLineIds);

public static class Coursing
{
    public static int EffectiveCourse(OrderItem item) => Math.Max(1, item.Course ?? 1);

    /// <summary>Held and not yet sent to the kitchen.</summary>
    public static bool IsHeldLine(OrderItem item) =>
        item.Held && OrderAcceptance.EffectiveWorkflowStatus(item) is "new" or "accepted";

    /// <summary>The lines by course; empty when the order has only one course.</summary>
    public static IReadOnlyList<CourseGroup> CourseGroups(IReadOnlyList<OrderItem> items)
    {
        var groups = items.GroupBy(EffectiveCourse).OrderBy(g => g.Key).ToList();
        if (groups.Count < 2 && !items.Any(IsHeldLine)) return [];
        return groups.Select(g => new CourseGroup(g.Key, g.ToList(), g.Where(IsHeldLine).Select(i => i.LineId).ToList())).ToList();
    }

    /// <summary>The order's waiter or a manager fires a held course.</summary>
    public static bool CanFireCourse(string? waiterSub, string? mySub, bool isManager) =>
        isManager || (mySub is { Length: > 0 } && waiterSub == mySub);

    /// <summary>Ready lines by guest number (0: the whole table); one group with guest -1 when no
    /// line names a guest.</summary>
    public static IEnumerable<(int Guest, IReadOnlyList<OrderItem> Items)> GroupReadyByGuest(IReadOnlyList<OrderItem> items)
    {
        if (!items.Any(i => i.GuestNo is > 0)) return [(-1, items)];
        return items.GroupBy(i => i.GuestNo ?? 0).OrderBy(g => g.Key).Select(g => (g.Key, (IReadOnlyList<OrderItem>)g.ToList()));
    }
}

/// <summary>A held course waiting: which, for how many minutes, and whether past the limit.</summary>
public sealed record CourseWait(int Course, int Minutes, bool Overdue);

public static class CourseHold
{
    /// <summary>Minutes the course's held lines have waited (from the earliest); null when none waits.</summary>
    public static int? HeldCourseWaitMin(IReadOnlyList<OrderItem> items, int course, long nowMs)
    {
        var since = items.Where(i => Coursing.EffectiveCourse(i) == course && Coursing.IsHeldLine(i))
            .Select(i => OrderDisplay.Ms(i.HeldAt)).Where(m => m is not null).Min();
        return since is { } at ? (int)Math.Max(0, (nowMs - at) / 60_000) : null;
    }

    public static bool IsPrepAheadLine(OrderItem item) => item.PrepAhead && Coursing.IsHeldLine(item);

    /// <summary>The list row's held course and its wait; overdue from <paramref name="limitMin"/> minutes.</summary>
    public static CourseWait? Wait(OrderSummary o, long nowMs, int limitMin)
    {
        if (o.HeldCourse is not { } course || OrderDisplay.Ms(o.HeldSince) is not { } at) return null;
        var min = (int)Math.Max(0, (nowMs - at) / 60_000);
        return new CourseWait(course, min, min >= limitMin);
    }
}

public static class QtyFormat
{
    /// <summary>"2×" for pieces, "0.35 kg" for a line sold by weight.</summary>
    public static string FormatLineQtySuffixed(decimal qty, bool byWeight) => byWeight
        ? qty.ToString("0.###", CultureInfo.InvariantCulture) + " kg"
        : qty.ToString("0.##", CultureInfo.InvariantCulture) + "×";
}

public static class LivePolling
{
    /// <summary>"Updated N s/min ago" for a kept list; null when its time is unknown.</summary>
    public static string? SyncAgeLabel(long nowMs, long? syncedAtMs, OrdersText strings)
    {
        if (syncedAtMs is not { } at) return null;
        var sec = Math.Max(0, (nowMs - at) / 1000);
        return sec < 60 ? strings["SyncedSecondsAgo"].Replace("{n}", sec.ToString(CultureInfo.InvariantCulture))
            : strings["SyncedMinutesAgo"].Replace("{n}", (sec / 60).ToString(CultureInfo.InvariantCulture));
    }
}
