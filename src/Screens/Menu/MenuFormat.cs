using System.Globalization;

namespace BrareTec.Screens.Menu;

/// <summary>Shared host helpers for the menu editing surface.</summary>
internal static class MenuFormat
{
    /// <summary>
    /// A number as the operator reads it — whole numbers without a fraction,
    /// others in their round-trip form.
    /// </summary>
    public static string TrimNum(double v) =>
        v % 1 == 0 && Math.Abs(v) < 1e15
            ? ((long)v).ToString(CultureInfo.InvariantCulture)
            : v.ToString("R", CultureInfo.InvariantCulture);

    public static double? ParseNum(string s)
    {
        var t = s.Trim().Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    public static int? ParseInt(string s)
    {
        return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Client ids in the same base-36 form the web's Date.now().toString(36)
    /// produces, so a row added here is the same shape as one added there.
    /// </summary>
    public static string NewId(string prefix, long ms)
    {
        if (ms <= 0) return prefix + "_0";
        var sb = new System.Text.StringBuilder();
        while (ms > 0) { sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(ms % 36)]); ms /= 36; }
        return prefix + "_" + sb;
    }

    private static TimeZoneInfo Zone(string? tz)
    {
        if (!string.IsNullOrWhiteSpace(tz))
            try { return TimeZoneInfo.FindSystemTimeZoneById(tz); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        return TimeZoneInfo.Local;
    }

    /// <summary>
    /// The hidden-until instant in ISO-UTC, computed from a local wall-clock
    /// time in the given zone.
    /// </summary>
    public static string StoplistEod(string? tz, DateTimeOffset now) => LocalInstant(tz, now, 0, 23, 59, 59);
    public static string StoplistTomorrow(string? tz, DateTimeOffset now) => LocalInstant(tz, now, 1, 6, 0, 0);

    private static string LocalInstant(string? tz, DateTimeOffset now, int addDays, int h, int m, int s)
    {
        var z = Zone(tz);
        var local = TimeZoneInfo.ConvertTime(now, z).Date.AddDays(addDays).Add(new TimeSpan(h, m, s));
        DateTime utc;
        try { utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), z); }
        catch (ArgumentException) { utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.AddHours(1), DateTimeKind.Unspecified), z); }
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }
}
