namespace BrareTec.Staff;

/// <summary>Time-zone, role and shift arithmetic of the staff screen.</summary>
public static class StaffLogic
{
    /// <summary>A clock-in later than this after the shift's start counts as late.</summary>
    public static readonly TimeSpan LateAfter = TimeSpan.FromMinutes(5);

    /// <summary>The location's zone; unknown or none → this computer's zone.</summary>
    public static TimeZoneInfo ZoneOf(string? tz)
    {
        if (string.IsNullOrWhiteSpace(tz)) return TimeZoneInfo.Local;
        try { return TimeZoneInfo.FindSystemTimeZoneById(tz); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    /// <summary>The role's own name in the language, else the label of its tier.</summary>
    public static string RoleLabel(StaffEmployee e, IReadOnlyList<StaffRole> roles, string locale, Func<string, string> tierLabel)
    {
        var role = roles.FirstOrDefault(r => r.Id == e.Role);
        if (role?.Names.GetValueOrDefault(locale) is { Length: > 0 } own) return own;
        return tierLabel(role?.Tier ?? e.Role);
    }

    /// <summary>The employee's shifts overlapping the day, in order.</summary>
    public static IReadOnlyList<StaffShift> ShiftsOf(IReadOnlyList<StaffShift> shifts, string sub, (long From, long To) day) =>
        shifts.Where(s => s.Sub == sub && s.StartMs < day.To && s.EndMs > day.From).OrderBy(s => s.StartMs).ToList();

    /// <summary>Today in the zone, as UTC ms [From, To).</summary>
    public static (long From, long To) TodayInZone(TimeZoneInfo zone, long now)
    {
        var date = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(now), zone).Date;
        long At(DateTime d) => new DateTimeOffset(d, zone.GetUtcOffset(d)).ToUnixTimeMilliseconds();
        return (At(date), At(date.AddDays(1)));
    }

    /// <summary>"7 h 30 min", "8 h", "45 min".</summary>
    /// <summary>The active employees with the courier role, by name.</summary>
    public static IReadOnlyList<StaffEmployee> Couriers(IReadOnlyList<StaffEmployee> employees) =>
        employees.Where(e => e.IsActive && e.Role == "courier").OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    public static string FormatMinutes(int minutes, string hUnit, string mUnit)
    {
        var (h, m) = (minutes / 60, minutes % 60);
        return h == 0 ? $"{m} {mUnit}" : m == 0 ? $"{h} {hUnit}" : $"{h} {hUnit} {m} {mUnit}";
    }

    public static ShiftState StateOf(StaffShift s, long now) =>
        s.ClockInMs is null ? (now >= s.EndMs ? ShiftState.Missed : ShiftState.Upcoming)
        : s.ClockOutMs is not null ? ShiftState.Off
        : now <= s.EndMs ? ShiftState.On : ShiftState.Open;
}
