namespace Garvora.Scan.Hid;

/// <summary>
/// Tells a keyboard-wedge scanner from a person typing by keystroke timing: a scanner types the
/// whole code in one burst, each key within <see cref="MaxGap"/> of the one before, and ends it
/// with Enter. A slower key starts the count again, so typed text never reads as a scan.
/// </summary>
public sealed class HidBurstDetector(int maxGapMs = HidBurstDetector.MaxGap, int minLength = HidBurstDetector.MinLength)
{
    public const int MaxGap = 50;
    public const int MinLength = 4;

    private readonly System.Text.StringBuilder _burst = new();
    private long _last;

    /// <summary>A typed character at <paramref name="ms"/> (any millisecond clock).</summary>
    public void Char(char c, long ms)
    {
        if (_burst.Length > 0 && ms - _last > maxGapMs) _burst.Clear();
        _burst.Append(c);
        _last = ms;
    }

    /// <summary>Enter at <paramref name="ms"/>: the scanned code when a burst just ended, else null.</summary>
    public string? Enter(long ms)
    {
        var code = _burst.Length >= minLength && ms - _last <= maxGapMs ? _burst.ToString() : null;
        _burst.Clear();
        return code;
    }

    /// <summary>Forgets what was typed so far (focus moved).</summary>
    public void Reset() => _burst.Clear();
}
