using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace BrareTec.ShiftTasks;

/// <summary>The board's rules: columns, moves, tags, due dates.</summary>
public static class ShiftTasksLogic
{
    public static readonly string[] Statuses = ["open", "doing", "done"];

    public static readonly string[] TagPalette = ["#EF4444", "#F97316", "#EAB308", "#22C55E", "#06B6D4", "#3B82F6", "#8B5CF6", "#EC4899", "#64748B"];

    /// <summary>The tasks of one status, high priority first, then by due date (none last).</summary>
    public static IReadOnlyList<ShiftTask> Column(IReadOnlyList<ShiftTask> tasks, string status) =>
        [.. tasks.Where(t => t.Status == status).OrderByDescending(t => t.IsHigh)
            .ThenBy(t => ParseDueDate(t.DueDate) ?? DateOnly.MaxValue)];

    /// <summary>Where a task can move from its status.</summary>
    public static IReadOnlyList<string> RowMoves(ShiftTask task) => task.Status switch
    {
        "open" => ["doing", "done"],
        "doing" => ["done", "open"],
        _ => ["open"],
    };

    public static IReadOnlyList<string> CardMoves(ShiftTask task) => task.Status switch
    {
        "open" => ["doing", "done"],
        "doing" => ["open", "done"],
        _ => ["open"],
    };

    public static IReadOnlyList<ShiftTag> TagsOf(ShiftTask task, IReadOnlyList<ShiftTag> tags) =>
        [.. task.Tags.Select(id => tags.FirstOrDefault(t => t.Id == id)).OfType<ShiftTag>()];

    public static bool IsOverdue(string due, bool done, DateOnly today) =>
        !done && ParseDueDate(due) is { } d && d < today;

    /// <summary>"#RRGGBB" as opaque ARGB; null when it is not a colour.</summary>
    public static uint? TagColor(string hex) =>
        hex is ['#', .. var rgb] && rgb.Length == 6 && uint.TryParse(rgb, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? 0xFF000000u | v : null;

    public static string TagName(ShiftTag tag, bool trOn) => tag.Name;

    public static DateOnly? ParseDueDate(string due) =>
        DateOnly.TryParseExact(due, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    public static string FormatDueDate(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The language a translation is awaited in; null when none is awaited.</summary>
    public static string? PendingState(ShiftTask task, ShiftTrInfo? info) =>
        info is { Enabled: true, Lang: { Length: > 0 } lang } && !task.IsTranslated ? lang : null;

    public static ShiftTag NewTag() => new("tag-" + Guid.NewGuid().ToString("N")[..8], "", TagPalette[0]);
}

public static class ShiftTasksCodec
{
    /// <summary>A note as plain text (an html note loses its markup).</summary>
    public static string NotePlain(string note, string format) =>
        format == "html" ? WebUtility.HtmlDecode(Regex.Replace(note, "<[^>]+>", "")).Trim() : note;
}
