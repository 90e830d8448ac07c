using Garvora.Core.Models;

namespace Garvora.Core.Signal;

public static class SignalResults
{
    public const string Confirmed = "success";
    public const string Queued = "queued";
    public const string Failed = "failed";

    /// <summary>The change reached the stored document (not only the offline queue).</summary>
    public static bool IsConfirmed(SignalResult r) => r.Success && r.DeliveryStatus == Confirmed;

    /// <summary>The least good of several results: a failure, else a queued one, else the first.</summary>
    public static SignalResult Worst(IReadOnlyList<SignalResult> results) =>
        results.FirstOrDefault(r => !r.Success)
        ?? results.FirstOrDefault(r => !IsConfirmed(r))
        ?? results[0];
}
