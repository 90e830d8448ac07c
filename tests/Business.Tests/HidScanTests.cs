using Garvora.Scan.Hid;

namespace Business.Tests;

public sealed class HidScanTests
{
    private static string? Type(HidBurstDetector d, string text, long start, int gapMs)
    {
        var t = start;
        foreach (var c in text) d.Char(c, t += gapMs);
        return d.Enter(t + gapMs);
    }

    [Fact]
    public void AScannerBurstIsACodeAndTypingIsNot()
    {
        var d = new HidBurstDetector();
        Assert.Equal("4006381333931", Type(d, "4006381333931", 1_000, 8));
        Assert.Null(Type(d, "4006381333931", 5_000, 140));
        // A slow start followed by a burst: only the burst counts.
        d.Char('x', 9_000);
        Assert.Equal("12345678", Type(d, "12345678", 9_400, 10));
        // A burst whose Enter comes late was somebody typing fast and pressing Enter.
        foreach (var c in "1234") d.Char(c, 12_000 + c);
        Assert.Null(d.Enter(12_400));
    }
}
