using Garvora.Core.Models;

namespace BrareTec.Screens;

/// <summary>
/// A courier selectable for delivery: its <c>UserSub</c> and display name.
/// </summary>
/// <param name="Sub">Backend <c>UserSub</c>.</param>
/// <param name="Name">Display name.</param>
public sealed record CourierOption(string Sub, string Name);

/// <summary>
/// Mode-specific callbacks wiring the shared order-detail surface into a
/// mode's screen. Each action receives the order summary it acts on.
/// </summary>
/// <param name="OnClose">Back to the list.</param>
/// <param name="OnAddItems">Add items to the order.</param>
/// <param name="OnCancel">Cancel the order.</param>
/// <param name="OnAccept">Accept the order.</param>
/// <param name="OnReject">Reject the order.</param>
/// <param name="ServeFlow">Restaurant serve flow.</param>
/// <param name="Couriers">
/// Supplies the couriers selectable as the delivery target; null when there
/// are none.
/// </param>
/// <param name="Note">A line shown on top of the card (a past order opened from history).</param>
public sealed record OrderDetailHost(
    Action OnClose,
    Action<OrderSummary>? OnAddItems = null,
    Action<OrderSummary>? OnCancel = null,
    Action<OrderSummary>? OnAccept = null,
    Action<OrderSummary>? OnReject = null,
    bool ServeFlow = false,
    Func<IReadOnlyList<CourierOption>>? Couriers = null,
    string? Note = null);
