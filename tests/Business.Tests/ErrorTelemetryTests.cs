/*
 * Checks that ErrorTelemetry keeps a captured error as a file in its pending directory while
 * sending fails, then sends and removes it once the brand points at the live backend. The brand is
 * read through a delegate, so reassigning the captured local changes the target without building a
 * new telemetry instance.
 */
using Garvora.Core.Config;
using Garvora.Core.Telemetry;

namespace Business.Tests;

[Collection("backend")]
public sealed class ErrorTelemetryTests(BackendFixture backend)
{
    [Fact]
    public async Task AReportWaitsWhileTheBackendIsAwayAndIsSentLater()
    {
        var pending = Path.Combine(backend.NewLayout().Root, "telemetry");
        var brand = BrandInfo.Unknown("http://127.0.0.1:9");
        var telemetry = new ErrorTelemetry(new ErrorTelemetryOptions("business", "1.0.0", () => brand) { PendingDirectory = pending },
            ErrorTelemetry.HttpSender(new HttpClient()));
        telemetry.AddBreadcrumb("navigation", "home");

        telemetry.Capture(new InvalidOperationException("boom"), "test");
        await telemetry.SendPendingAsync();
        // The first send goes to an address where the test expects no backend to answer, so the
        // report stays as exactly one file that contains the message.
        var waiting = Assert.Single(Directory.GetFiles(pending));
        Assert.Contains("boom", File.ReadAllText(waiting));

        brand = BrandInfo.Unknown(backend.Address);
        await telemetry.SendPendingAsync();
        Assert.Empty(Directory.GetFiles(pending));
    }
}
