namespace Garvora.Core.Models;

/// <summary>How a change sent as a sync signal ended: <see cref="Success"/> when it was applied
/// or kept for sending; <see cref="DeliveryStatus"/> says which ("success", "queued", "failed").</summary>
public sealed record SignalResult(bool Success, string DeliveryStatus, string? SignalId = null,
    string? Reason = null, string? Error = null);
