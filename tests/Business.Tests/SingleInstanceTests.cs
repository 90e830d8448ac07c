/*
 * Checks the single-instance guard: the first Acquire under a name becomes primary and listens,
 * while a second Acquire under the same name is not primary and forwards its arguments to the
 * first, where they arrive unchanged and in order.
 */
using Garvora.Platform;

namespace Business.Tests;

public sealed class SingleInstanceTests
{
    [Fact]
    public async Task ASecondCopyIsNotPrimaryAndForwardsItsArgumentsToTheFirst()
    {
        // A random suffix keeps this name from clashing with other runs or a real copy of the
        // program.
        var app = "BusinessTest" + Guid.NewGuid().ToString("N")[..8];
        using var first = SingleInstance.Acquire(app);
        Assert.True(first.IsPrimary);
        var received = new TaskCompletionSource<string[]>();
        first.Listen(args => received.TrySetResult(args));

        using var second = SingleInstance.Acquire(app);
        Assert.False(second.IsPrimary);
        Assert.True(second.Forward(["--tab", "orders", "braretec://order/42"], 5000));

        // Bounded at 10 s, so arguments that never arrive fail the test instead of hanging it.
        var got = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["--tab", "orders", "braretec://order/42"], got);
    }
}
