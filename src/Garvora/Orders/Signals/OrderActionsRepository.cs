using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Sync;

namespace Garvora.Orders.Signals;

/// <summary>Order actions (accept, reject, item steps…), sent as sync signals against the orders
/// bucket: each action is merged into the order's action document
/// (users/{owner}/order-actions/{orderId}.json), which the backend applies to the stored order.</summary>
public sealed class OrderActionsRepository(IS3Storing storage, Func<string> ordersBucket, SyncSignals signals)
{
    public IS3Storing Storage { get; } = storage;
    public string OrdersBucket => ordersBucket();
    public SyncSignals Signals { get; } = signals;

    public static string ActionsKey(string owner, string orderId) => $"users/{owner}/order-actions/{orderId}.json";

    public Task<SignalResult> SendAsync(string owner, OrderSummary order, string action, JsonObject fields, CancellationToken ct)
    {
        var entry = (JsonObject)fields.DeepClone();
        entry["action"] = action;
        entry["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var patch = new JsonObject
        {
            ["orderId"] = order.OrderId, ["locationId"] = order.LocationId,
            ["actions"] = new JsonObject { [Guid.NewGuid().ToString("N")] = entry },
        };
        return Signals.SendAsync(SyncQueueKind.Orders, ActionsKey(owner, order.OrderId), patch, ct);
    }
}
