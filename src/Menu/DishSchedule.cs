namespace BrareTec.Menu;

public enum Weekday { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

/// <summary>Weekdays in the order the week is shown, and their wire names ("monday", …).</summary>
public static class Weekdays
{
    public static IReadOnlyList<Weekday> Order { get; } = Enum.GetValues<Weekday>();

    public static string Wire(Weekday d) => d.ToString().ToLowerInvariant();

    public static Weekday? FromWire(string? s) =>
        Enum.TryParse<Weekday>(s, true, out var d) && Enum.IsDefined(d) && !int.TryParse(s, out _) ? d : null;
}

/// <summary>One period of a day, "HH:mm" to "HH:mm"; <see cref="NextDay"/>: it ends after midnight.</summary>
public sealed record DayPeriod(string Id, string Start, string End, bool NextDay);

/// <summary>A day of the dish's week: open or not, and when.</summary>
public sealed record DaySchedule(string Weekday, bool IsOpen, IReadOnlyList<DayPeriod> Periods);

/// <summary>When the dish can be ordered: one entry per weekday.</summary>
public sealed record DishAvailability(IReadOnlyList<DaySchedule> Schedule);
