namespace Garvora.Scan;

/// <summary>One read code, as the scanner or camera gave it.</summary>
public sealed record ScanEvent(string Raw);

/// <summary>
/// Where scans meet their reader: every source (a keyboard-wedge scanner on a window, a camera
/// view) publishes here, and the newest claim gets them; disposing a claim hands scans back to the
/// one before it.
/// </summary>
public sealed class ScanHub
{
    private readonly Lock _gate = new();
    private readonly List<Claimed> _claims = [];

    /// <summary>Scans go to <paramref name="handler"/> until the returned claim is disposed.</summary>
    public IDisposable Claim(Action<ScanEvent> handler)
    {
        var claim = new Claimed(this, handler);
        lock (_gate) _claims.Add(claim);
        return claim;
    }

    /// <summary>Hands a scan to the newest claim; false when nobody holds one.</summary>
    public bool Publish(ScanEvent e)
    {
        Action<ScanEvent>? handler;
        lock (_gate) handler = _claims.Count > 0 ? _claims[^1].Handler : null;
        handler?.Invoke(e);
        return handler is not null;
    }

    private sealed class Claimed(ScanHub hub, Action<ScanEvent> handler) : IDisposable
    {
        public Action<ScanEvent> Handler { get; } = handler;

        public void Dispose()
        {
            lock (hub._gate) hub._claims.Remove(this);
        }
    }
}

/// <summary>
/// Barcode rules: GTIN check digits (EAN-8, UPC-A, EAN-13, GTIN-14) and the in-store weighted-item
/// numbers (EAN-13 in the restricted-circulation range 20–29, where the last digits carry the weight
/// or price, so the full code never matches a catalogue entry).
/// </summary>
public static class Gtin
{
    /// <summary>The code without surrounding blanks and control characters a scanner may add.</summary>
    public static string Clean(string raw) => new string(raw.Where(c => !char.IsControl(c)).ToArray()).Trim();

    /// <summary>Whether an 8/12/13/14-digit code's last digit is its GS1 check digit.</summary>
    public static bool ValidCheckDigit(string code)
    {
        if (code.Length is not (8 or 12 or 13 or 14) || !code.All(char.IsAsciiDigit)) return false;
        int sum = 0, weight = 3;
        for (var i = code.Length - 2; i >= 0; i--, weight = 4 - weight) sum += (code[i] - '0') * weight;
        return (10 - sum % 10) % 10 == code[^1] - '0';
    }

    /// <summary>An in-store weighted (variable-measure) item number.</summary>
    public static bool IsWeighted(string code) => code.Length == 13 && code[0] == '2' && ValidCheckDigit(code);

    /// <summary>The form a code is looked up by: one GTIN written as UPC-A, EAN-13 or GTIN-14 is one
    /// key (leading zeros dropped); any other code as it is.</summary>
    public static string Key(string code) =>
        code.Length is 12 or 13 or 14 && code.All(char.IsAsciiDigit) ? code.TrimStart('0') : code;
}
