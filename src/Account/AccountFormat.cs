using System.Globalization;
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace BrareTec.Account;

/// <summary>A plan the account can subscribe to, as the account function lists it.</summary>
public sealed record Tariff(string Id, string Name, decimal Price, string Currency, IReadOnlyList<string> Features);

/// <summary>The plans offered, as last read with the account.</summary>
public static class Tariffs
{
    public static IReadOnlyList<Tariff> Plans { get; internal set; } = [];
}

public enum PlanAction
{
    /// <summary>The account is on this plan.</summary>
    Current,
    Subscribe,
    /// <summary>Nothing to do (the free plan while on a paid one).</summary>
    None,
}

public static class AccountFormat
{
    /// <summary>One line per currency of the balance ("12.50 EUR"); none when nothing is known.</summary>
    public static IReadOnlyList<string> BalanceLines(AccountInfo? account) =>
        account?.Balance is { Count: > 0 } b
            ? b.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => $"{x.Value.ToString("0.00", CultureInfo.CurrentCulture)} {x.Key}").ToList()
            : [];

    public static string PlanName(string? plan, string free) =>
        string.IsNullOrWhiteSpace(plan) || plan == "free" ? free
        : Tariffs.Plans.FirstOrDefault(t => t.Id == plan)?.Name ?? plan;

    public static PlanAction ActionFor(Tariff plan, string? current) =>
        plan.Id == (string.IsNullOrWhiteSpace(current) ? "free" : current) ? PlanAction.Current
        : plan.Price > 0 ? PlanAction.Subscribe
        : PlanAction.None;

    public static string PlanPrice(Tariff plan, string free, string perMonth) =>
        plan.Price <= 0 ? free : $"{plan.Price.ToString("0.##", CultureInfo.CurrentCulture)} {plan.Currency} {perMonth}";
}

/// <summary>Texts of the account screens: the free plan's limits.</summary>
public static class AccountTexts
{
    /// <summary>"Up to 50 dishes" for a limit key; null for a key with no text.</summary>
    public static string? Limit(string key, int limit) =>
        AllKeys.Contains("Limit_" + key) ? Table.Format("Limit_" + key, ("n", limit)) : null;

    public static readonly GarvoraStringTable Table = new(typeof(AccountTexts).Assembly, "BrareTec.Account.AccountTexts", "business-account");

    public static readonly string[] AllKeys = ["Limit_locations", "Limit_dishes", "Limit_staff", "Limit_devices"];

    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
