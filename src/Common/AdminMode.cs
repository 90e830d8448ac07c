namespace BrareTec.Common;

/// <summary>The console the admin works in.</summary>
public enum AdminMode
{
    Restaurant,
    Salon,
    Shop,
}
