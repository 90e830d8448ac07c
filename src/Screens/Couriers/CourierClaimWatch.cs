/*
 * Assigns a courier to an order and then waits in the background to see whether the assignment
 * took hold. At most one confirmation loop runs per order ID, tracked in Loops. A new assignment
 * of the same order cancels the earlier loop, and ending the session cancels all of them. If the
 * confirmation reports Stolen, staff get a notice naming the courier who holds the order, and the
 * monitor refreshes.
 */
using BrareTec.Delivery;
using BrareTec.Session;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.State;

namespace BrareTec.Screens.Couriers;

/// <summary>
/// Назначение курьера с контролем кражи: запись и цикл подтверждения. Цикл отменяется
/// повторным назначением того же заказа и остановкой сессии. Логика — CourierClaimConfirm.
/// </summary>
public static class CourierClaimWatch
{
    /// <summary>Назначение заказу исполнителя: запись + цикл подтверждения.</summary>
    public static async Task AssignAsync(
        BusinessSession s, OrderSummary order, string sub, string name, bool @override)
    {
        OrdersMonitorController monitor = s.Monitor;
        // A notice left from an earlier attempt on this order is cleared before the new
        // assignment.
        monitor.DismissNotice(CourierClaimConfirm.NoticeId(order.OrderId));
        // The write happens before any loop is registered, so a failed write throws without
        // touching Loops.
        await monitor.AssignCourierAsync(order, sub, name, @override);

        CancellationTokenSource cts;
        lock(Loops)  // прошлый цикл этого заказа больше не нужен
        {
            // For example, assigning order A twice makes the second call cancel the first call's
            // source and store its own.
            if(Loops.Remove(order.OrderId, out CancellationTokenSource? old)) old.Cancel();
            // The linked source is cancelled by a reassignment or by the session's Life ending.
            cts = CancellationTokenSource.CreateLinkedTokenSource(s.Life);
            Loops[order.OrderId] = cts;
        }
        string folder = monitor.OrderFolder(order.LocationId);
        try
        {
            CourierClaimConfirm.Outcome outcome = await CourierClaimConfirm.AwaitAsync(
                sub,
                async ct =>
                {
                    // Своё ограничение на чтение: зависший запрос не держит цикл подтверждения.
                    using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each read stops after 15 seconds, independent of the loop's own token.
                    read.CancelAfter(TimeSpan.FromSeconds(15));
                    return await monitor.OrdersRepository.FetchOrderDetailsAsync(
                        folder, order.OrderId, read.Token);
                },
                null,
                null,
                cts.Token);
            // Only a Stolen outcome leads to a notice. Any other outcome just ends the wait.
            if(outcome.Kind != CourierClaimConfirm.Kind.Stolen) return;
            // Назначение не применилось — только предупреждение о занятом заказе.
            string number = "#" + order.OrderNumber;
            monitor.PushNotice(new UnconfirmedNotice(
                CourierClaimConfirm.NoticeId(order.OrderId), order.OrderId,
                order.OrderNumber,
                CourierClaimConfirm.LostMessage(
                    CourierClaimConfirm.LostTemplate(s.Locale), number,
                    outcome.Lost?.HolderName ?? outcome.Lost?.HolderSub)));
            s.Log.Info("orders",
                $"courier-claim {order.OrderId}: заказ уже везёт другой курьер — назначение не применено");
            monitor.RefreshAsync();
        }
        catch(OperationCanceledException)
        {
        }
        finally
        {
            lock(Loops)
            {
                // The entry is removed only if it is still this call's source. That way, a newer
                // loop for the same order stays registered when this older one ends.
                if(Loops.TryGetValue(order.OrderId, out CancellationTokenSource? mine)
                   && ReferenceEquals(mine, cts))
                    Loops.Remove(order.OrderId);
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Keys ignore case, so order IDs that differ only in letter case share one loop.
    /// </summary>
    private static readonly Dictionary<string, CancellationTokenSource> Loops
        = new(StringComparer.OrdinalIgnoreCase);
}
