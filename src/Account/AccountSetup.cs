using BrareTec.Common;
using Garvora.Auth.Account;

namespace BrareTec.Account;

public static class AccountSetup
{
    /// <summary>The admin mode a newly created company starts in, from its business type.</summary>
    public static AdminMode? ModeAfterSignup(BootstrapReply.Completed company) =>
        BusinessTypes.SuggestedMode(company.BusinessType);
}

/// <summary>What the session already tells about the company before asking the server.</summary>
public enum CompanyGate
{
    /// <summary>Locations are shown (or the person is staff): the company exists.</summary>
    Proven,
    /// <summary>Locations are still loading.</summary>
    Loading,
    /// <summary>Locations could not be read.</summary>
    LocationsUnavailable,
    /// <summary>An owner with no locations: ask the server.</summary>
    Unproven,
}

public enum CompanyCheckKind
{
    /// <summary>No answer after every attempt.</summary>
    Unknown,
    Completed,
    Pending,
}

public sealed record CompanyCheckResult(CompanyCheckKind Kind, int Attempts, string Reason);

/// <summary>The company check after sign-in.</summary>
public static class CompanyCheck
{
    public static readonly TimeSpan LocationsWait = TimeSpan.FromSeconds(10);
    private const int Attempts = 3;

    public static CompanyGate Gate(bool owner, bool loading, bool error, int count) =>
        count > 0 || !owner ? CompanyGate.Proven
        : loading ? CompanyGate.Loading
        : error ? CompanyGate.LocationsUnavailable
        : CompanyGate.Unproven;

    /// <summary>Asks the server, up to three times with a growing pause when it fails.</summary>
    public static async Task<CompanyCheckResult> RunAsync(Func<CancellationToken, Task<BootstrapReply>> check, CancellationToken life)
    {
        string reason = "";
        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            try
            {
                return await check(life).ConfigureAwait(false) switch
                {
                    BootstrapReply.Completed => new(CompanyCheckKind.Completed, attempt, "completed"),
                    BootstrapReply.Pending p => new(CompanyCheckKind.Pending, attempt, p.Step.ToString()),
                    _ => new(CompanyCheckKind.Unknown, attempt, "unknown reply"),
                };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                reason = e.Message;
            }
            if (attempt < Attempts) await Task.Delay(TimeSpan.FromSeconds(attempt), life).ConfigureAwait(false);
        }
        return new(CompanyCheckKind.Unknown, Attempts, reason);
    }
}
