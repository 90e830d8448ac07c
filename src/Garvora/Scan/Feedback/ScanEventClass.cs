namespace Garvora.Scan.Feedback;

/// <summary>How a scan turned out, for the sound it gets.</summary>
public enum ScanEventClass
{
    Success,
    Error,
}
