using System.Text.Json.Serialization;

namespace BrareTec.ShiftTasks;

/// <summary>One task of a location's shift board. Status is "open", "doing" or "done";
/// DueDate is "yyyy-MM-dd" or empty.</summary>
public sealed record ShiftTask
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Status { get; init; } = "open";
    public string Note { get; init; } = "";
    public string NoteFormat { get; init; } = "plain";
    public List<string> Tags { get; init; } = [];
    public string Priority { get; init; } = "normal";
    public string DueDate { get; init; } = "";
    public ShiftAuthor? CreatedBy { get; init; }
    /// <summary>The machine translation of title and note, when the board has one.</summary>
    public ShiftTr? Tr { get; init; }

    [JsonIgnore] public bool IsDone => Status == "done";
    [JsonIgnore] public bool IsHigh => Priority == "high";
    [JsonIgnore] public bool IsTranslated => Tr?.Title is { Length: > 0 };
    [JsonIgnore] public string ShownTitle => IsTranslated ? Tr!.Title! : Title;
    [JsonIgnore] public string? TranslatedNote => Tr?.Note;
}

public sealed record ShiftAuthor(string? Sub, string? Name);

public sealed record ShiftTr(string? Src, string? Title, string? Note);

/// <summary>A board tag: colour is "#RRGGBB".</summary>
public sealed record ShiftTag(string Id, string Name, string Color, bool IsTranslated = false);

/// <summary>Translation state of the board: on, and into which language.</summary>
public sealed record ShiftTrInfo(bool Enabled, string? Lang);

public sealed record ShiftBoard(IReadOnlyList<ShiftTask> Tasks, IReadOnlyList<ShiftTag> Tags, ShiftTrInfo? TrInfo);

public enum ShiftFailure { Offline, AuthRequired, Server }

/// <summary>A task action that did not go through.</summary>
public sealed record ShiftNotice(ShiftFailure Failure, string? Error, int Status);

/// <summary>Texts of the task translation panel.</summary>
public sealed class ShiftTrText
{
    public string ShowTranslation => "Translation";
    public string ShowOriginal => "Original";
    public string TranslatedBy => "Machine translation";
    public string EditOriginal => "Edits change the original text.";
    public string OriginalLanguage(string src) => "Original (" + src + ")";
    public string Wait(string lang) => "Translating into " + lang + "…";
}
