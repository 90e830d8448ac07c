using System.Globalization;
using System.Net.Mail;

namespace BrareTec.Staff;

/// <summary>The staff screen's state, one per session: employees, roles and the shown month's
/// shifts; the owner's actions on employees. Free of UI types; <see cref="Changed"/> is raised on
/// whatever thread the work finished.</summary>
public sealed class StaffController(StaffRepository repo, Func<TimeZoneInfo> zone, Func<long> nowMs)
{
    public event Action? Changed;
    public bool Loading { get; private set; }
    /// <summary>The timesheet's month, "yyyy-MM" in the location's zone.</summary>
    public string Month { get; private set; } = "";
    /// <summary>Null until the first read succeeds.</summary>
    public IReadOnlyList<StaffEmployee>? Employees { get; private set; }
    /// <summary>The last read's error code, null when it went well.</summary>
    public string? Error { get; private set; }
    public IReadOnlyList<StaffRole> Roles { get; private set; } = [];
    public IReadOnlyList<StaffShift> Shifts { get; private set; } = [];
    public long Now => nowMs();
    public TimeZoneInfo Zone => zone();

    /// <summary>Reads employees, roles and the month's shifts; without <paramref name="force"/> only
    /// when nothing is loaded yet.</summary>
    public async Task RefreshAsync(bool force, CancellationToken ct)
    {
        if (Loading || (!force && Employees is not null)) return;
        if (Month.Length == 0) Month = MonthOf(Now);
        Loading = true;
        Changed?.Invoke();
        try
        {
            var (employees, roles) = await repo.LoadAsync(ct).ConfigureAwait(false);
            Shifts = await repo.ShiftsAsync(Month, ct).ConfigureAwait(false);
            (Employees, Roles, Error) = (employees, roles, null);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { Error = CodeOf(e); }
        finally
        {
            Loading = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Moves the timesheet by <paramref name="delta"/> months and reads its shifts.</summary>
    public async Task ShiftMonthAsync(int delta, CancellationToken ct)
    {
        var m = DateTime.ParseExact(Month.Length > 0 ? Month : MonthOf(Now), "yyyy-MM", CultureInfo.InvariantCulture).AddMonths(delta);
        Month = m.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        Shifts = [];
        Changed?.Invoke();
        try { Shifts = await repo.ShiftsAsync(Month, ct).ConfigureAwait(false); Error = null; }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { Error = CodeOf(e); }
        Changed?.Invoke();
    }

    /// <summary>A failed read as an error code: "network" when the function was not reached.</summary>
    private static string CodeOf(Exception e) => e switch
    {
        HttpRequestException { StatusCode: null } or OperationCanceledException => "network",
        HttpRequestException h => $"http_{(int)h.StatusCode!}",
        _ => "generic",
    };

    private string MonthOf(long ms) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), Zone).ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>The subs clocked in on a shift that is still running.</summary>
    public IReadOnlySet<string> OnShift(long now) =>
        Shifts.Where(s => StaffLogic.StateOf(s, now) == ShiftState.On).Select(s => s.Sub).ToHashSet();

    public IReadOnlyList<StaffEmployee> Shown(StaffFilter filter, string search, IReadOnlySet<string> onShift,
        Func<StaffEmployee, string> roleLabel)
    {
        var q = search.Trim();
        return (Employees ?? []).Where(e => filter switch
            {
                StaffFilter.OnShift => onShift.Contains(e.Sub),
                StaffFilter.Blocked => !e.IsActive,
                _ => true,
            })
            .Where(e => q.Length == 0 || e.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || (e.Email ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || roleLabel(e).Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
    }

    /// <summary>The month's totals per employee who has shifts in it.</summary>
    public IReadOnlyDictionary<string, StaffPlanFact> PlanFact(long now) =>
        Shifts.GroupBy(s => s.Sub).ToDictionary(g => g.Key, g =>
        {
            var states = g.Select(s => StaffLogic.StateOf(s, now)).ToList();
            return new StaffPlanFact(
                PlannedMin: (int)(g.Sum(s => s.EndMs - s.StartMs) / 60000),
                ActualMin: (int)(g.Where(s => s.ClockInMs is not null && s.ClockOutMs is not null)
                    .Sum(s => s.ClockOutMs!.Value - s.ClockInMs!.Value) / 60000),
                PlannedShifts: g.Count(),
                WorkedShifts: g.Count(s => s.ClockInMs is not null),
                Late: g.Count(s => s.ClockInMs - s.StartMs > (long)StaffLogic.LateAfter.TotalMilliseconds),
                Missed: states.Count(x => x == ShiftState.Missed),
                Open: states.Count(x => x == ShiftState.Open));
        });

    public async Task<StaffResult<StaffEmployee>> CreateAsync(string name, string email, string role, string password,
        bool hasLogin, bool attachExisting, CancellationToken ct)
    {
        var r = await repo.CreateAsync(name, email, role, password, hasLogin, attachExisting, ct).ConfigureAwait(false);
        if (r is StaffResult<StaffEmployee>.Ok ok) Replace(ok.Value.Sub, ok.Value);
        return r;
    }

    public Task<StaffResult<StaffInvite>> InviteAsync(string sub, CancellationToken ct) => repo.InviteAsync(sub, ct);

    public async Task<StaffResult<StaffUpdate>> SetActiveAsync(string sub, bool active, CancellationToken ct)
    {
        var r = await repo.SetActiveAsync(sub, active, ct).ConfigureAwait(false);
        if (r is StaffResult<StaffUpdate>.Ok && Employees?.FirstOrDefault(e => e.Sub == sub) is { } e)
            Replace(sub, e with { IsActive = active });
        return r;
    }

    public async Task<StaffResult<bool>> DeleteAsync(string sub, CancellationToken ct)
    {
        var r = await repo.DeleteAsync(sub, ct).ConfigureAwait(false);
        if (r is StaffResult<bool>.Ok) Replace(sub, null);
        return r;
    }

    private void Replace(string sub, StaffEmployee? with)
    {
        var list = (Employees ?? []).Where(e => e.Sub != sub).ToList();
        if (with is not null) list.Add(with);
        Employees = list;
        Changed?.Invoke();
    }

    /// <summary>No employees at all (rather than none matching the search or filter).</summary>
    public static bool IsTrulyEmpty(string search, StaffFilter filter) => string.IsNullOrWhiteSpace(search) && filter == StaffFilter.All;

    /// <summary>"Late 2 · Missed 1": the month's flags that are not zero.</summary>
    public static string TimesheetFlags(StaffPlanFact pf, string lateLabel, string missedLabel, string openLabel) =>
        string.Join(" · ", new[] { (lateLabel, pf.Late), (missedLabel, pf.Missed), (openLabel, pf.Open) }
            .Where(f => f.Item2 > 0).Select(f => $"{f.Item1} {f.Item2}"));

    /// <summary>"09:00–17:00 · On shift" in the zone.</summary>
    public static string TodayLine(StaffShift s, TimeZoneInfo zone, long now, Func<ShiftState, string> label)
    {
        string T(long ms) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).ToString("HH:mm", CultureInfo.InvariantCulture);
        return $"{T(s.StartMs)}–{T(s.EndMs)} · {label(StaffLogic.StateOf(s, now))}";
    }

    /// <summary>The invite form's own checks: an e-mail for a login (or one given), and a password of
    /// 8 characters unless an existing account is attached.</summary>
    public static StaffErrorKind? ValidateInvite(bool hasLogin, string email, string pwd, bool attach)
    {
        var e = email.Trim();
        if ((hasLogin || e.Length > 0) && !(MailAddress.TryCreate(e, out var a) && a.Address == e && a.Host.Contains('.')))
            return StaffErrorKind.InvalidEmail;
        if (hasLogin && !attach && pwd.Length < 8) return StaffErrorKind.WeakPassword;
        return null;
    }
}
