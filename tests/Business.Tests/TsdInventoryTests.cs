/*
 * Tests the handheld shell's stock count: scans published on the hub are routed into the count and
 * the count is stored. A new shell over the same runtime reads it back, and finishing writes a
 * semicolon-separated CSV file and empties the count.
 */
using Garvora.Scan;
using Garvora.Tsd;
using Garvora.Tsd.Shell;

namespace Business.Tests;

/// <summary>The handheld shell's stock count, as the inventory operation drives it.</summary>
[Collection("backend")]
public sealed class TsdInventoryTests(BackendFixture backend)
{
    [Fact]
    public void ScansAreCountedKeptAcrossARestartAndFinishedAsCsv()
    {
        var layout = backend.NewLayout();
        var runtime = new TsdRuntime("business", layout, backend.NewAuth(layout).Sessions, () => "en", "1.0.0");
        var shell = new TsdShellController(runtime, new TsdHost("business", "restaurant"), "en", new OperationRegistry());
        // Routes every scan from the hub into Count with its default step.
        shell.ScanTarget = code => shell.Count(code);
        // The trailing carriage return is dropped, so this and the next scan add up to 2 for the
        // same code.
        shell.Hub.Publish(new ScanEvent("4006381333931\r"));
        shell.Hub.Publish(new ScanEvent("4006381333931"));
        shell.Hub.Publish(new ScanEvent("5901234123457"));
        // A step of -1 takes the second code from 1 back to 0, and it leaves the list.
        shell.Count("5901234123457", -1);
        // Disposing the first shell before the second is built on the same runtime; the second
        // must find the count in storage.
        shell.Dispose();

        var again = new TsdShellController(runtime, new TsdHost("business", "restaurant"), "en", new OperationRegistry());
        Assert.Equal([("4006381333931", 2)], again.Inventory.Lines);

        var csv = File.ReadAllLines(again.FinishCount());
        // A header, then one row per code, with an empty name column and quantity 2.
        Assert.Equal(["code;name;quantity", "4006381333931;;2"], csv);
        // Finishing the count also clears it.
        Assert.Empty(again.Inventory.Lines);
    }
}
