namespace Garvora.Orders.State;

/// <summary>A live channel that says "something changed" (the websocket feed).</summary>
public interface IOrdersLiveFeed
{
    event Action? Changed;
    Task RunAsync(CancellationToken ct);
}
