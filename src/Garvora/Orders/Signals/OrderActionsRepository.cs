using Garvora.Core.Storage;
using Garvora.Sync;

namespace Garvora.Orders.Signals;

/// <summary>Order actions (accept, reject, item steps…), sent as sync signals against the orders
/// bucket.</summary>
public sealed class OrderActionsRepository(IS3Storing storage, Func<string> ordersBucket, SyncSignals signals)
{
    public IS3Storing Storage { get; } = storage;
    public string OrdersBucket => ordersBucket();
    public SyncSignals Signals { get; } = signals;
}
