using Garvora.Auth.Account;

namespace Garvora.Auth.UI.Account;

/// <summary>The free plan's card: whether a plan is the free one, and its limit lines.</summary>
public static class FreePlanCard
{
    /// <summary>No plan yet counts as the free plan.</summary>
    public static bool IsFree(string? plan) =>
        string.IsNullOrEmpty(plan) || plan.Equals("free", StringComparison.OrdinalIgnoreCase);

    /// <summary>The limits by key, in a stable order; none without plan info.</summary>
    public static IReadOnlyList<(string Key, int Limit)> Limits(FreePlanInfo? info) =>
        info is null ? [] : info.Limits.OrderBy(l => l.Key, StringComparer.Ordinal).Select(l => (l.Key, l.Value)).ToList();
}
