namespace Garvora.Orders.Abstractions;

/// <summary>One opening period of a day, "HH:mm" to "HH:mm".</summary>
public sealed record WorkingPeriod(string Open, string Close);

/// <summary>A weekday's opening periods; <see cref="Closed"/> keeps them but the place is shut.</summary>
public sealed record WorkingDay(IReadOnlyList<WorkingPeriod> Periods, bool Closed);

/// <summary>A dated exception to the weekly hours ("yyyy-MM-dd"): closed, or open TimeFrom–TimeTo.</summary>
public sealed record ScheduleException(string Date, string TimeFrom, string TimeTo, string Note, bool IsClosed);
