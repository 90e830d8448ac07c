namespace Garvora.Orders.Logic;

public static class OrderRules
{
    /// <summary>Roles that manage orders like the owner does.</summary>
    public static bool IsManagerRole(string? role) =>
        role?.Trim().ToLowerInvariant() is "owner" or "admin" or "manager";
}

/// <summary>Waiter calls from a table.</summary>
public static class WaiterCalls
{
    /// <summary>The text for a call's reason ("bill", "water", "menu_help"; anything else is "other").</summary>
    public static string ReasonLabel(string? reason, OrdersText strings) => reason?.Trim().ToLowerInvariant() switch
    {
        "bill" => strings.CallReasonBill,
        "water" => strings.CallReasonWater,
        "menu_help" or "menu" or "help" => strings.CallReasonMenuHelp,
        _ => strings.CallReasonOther,
    };
}
