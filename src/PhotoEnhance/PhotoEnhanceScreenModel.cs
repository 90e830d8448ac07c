namespace BrareTec.PhotoEnhance;

/// <summary>The window's main button: the action, the version it concerns, whether it waits.</summary>
public sealed record PhotoEnhancePrimary(string Action, string? VersionId, bool Disabled);

/// <summary>What the window shows: its state, whether a job runs, whether before/after are compared,
/// and the main button.</summary>
public sealed record PhotoEnhanceScreenView(string State, bool Running, bool Compare, PhotoEnhancePrimary? Primary);

/// <summary>How the operations are laid out: the main one, the chips, those behind "more", backgrounds.</summary>
public sealed record PhotoEnhanceOpsLayout(string? Primary, IReadOnlyList<string> Chips, IReadOnlyList<string> More,
    IReadOnlyList<string> Backgrounds);

public static class PhotoEnhanceScreenModel
{
    /// <summary>The window's state from the session's view, the draft and what the user picked.</summary>
    public static PhotoEnhanceScreenView Model(PhotoEnhanceWindowView view, PhotoEnhanceDraft draft, PhotoEnhanceJob? job,
        PhotoEnhanceHistory? history, bool quoteReady, string? selectedId, bool reviewed)
    {
        // An earlier version picked in the strip: making it the photo again costs nothing.
        if (view.State is "ready" or "applied" or "needs_review" && selectedId is { } id && id != "original"
            && FindVersion(history, job, id) is { } picked && picked.VersionId != InCardVersionId(history))
            return new("version", false, true, new("apply", picked.VersionId, false));
        return view.State switch
        {
            "loading" => new("loading", false, false, null),
            "starting" => new("starting", true, false, null),
            "running" => new("running", true, false, null),
            "needs_review" => new("needs_review", false, true,
                reviewed ? new("apply", job?.Result?.VersionId, false) : new("check_differences", null, false)),
            "applied" => new("result", false, true, new("continue", null, false)),
            "unavailable" when view.Code == "insufficient_balance" => new("insufficient_funds", false, false, new("topup", null, false)),
            "unavailable" => new("unavailable", false, false, new("retry_quote", null, false)),
            "error" when view.Code == "offline" => new("error", false, false, new("check_connection", null, false)),
            "error" when job?.State == "failed" => new("error", false, false, new("retry_paid", null, !quoteReady)),
            "error" => new("error", false, false, new("retry_quote", null, false)),
            _ when draft.Ops.Count == 0 && PhotoEnhanceDrafts.HasUnsavedGeometry(draft) => new("frame_only", false, false, new("run", null, !quoteReady)),
            _ => new("ready", false, false, new("run", null, !quoteReady || draft.Ops.Count == 0)),
        };
    }

    /// <summary>The version with <paramref name="id"/>: the original, one of the history, or the job's result.</summary>
    public static PhotoEnhanceVersion? FindVersion(PhotoEnhanceHistory? history, PhotoEnhanceJob? job, string? id) =>
        id is null ? null
        : id == "original" ? history?.Original
        : history?.Versions.FirstOrDefault(v => v.VersionId == id) ?? (job?.Result?.VersionId == id ? job.Result : null);

    /// <summary>The version the menu card shows now (null: the original).</summary>
    public static string? InCardVersionId(PhotoEnhanceHistory? history) =>
        history?.Versions.FirstOrDefault(v => v.Mark == "in_card")?.VersionId;

    public static PhotoEnhanceOpsLayout OpsLayout(PhotoEnhanceCaps? caps, string? kind, bool hideTransparent) =>
        kind == "interior"
            ? new("light", ["color", "sharpen"], [], [])
            : new("light", ["color", "sharpen"], [], ["background_white"]);

    /// <summary>A new background or a wish may change how the dish looks.</summary>
    public static bool HasAppealWarning(PhotoEnhanceDraft draft) =>
        draft.Ops.Any(PhotoEnhanceContract.IsBackground) || !string.IsNullOrWhiteSpace(draft.Wish);

    public static string? SelectedBackground(PhotoEnhanceDraft draft) => draft.Ops.FirstOrDefault(PhotoEnhanceContract.IsBackground);
}

public static class PhotoEnhanceDrafts
{
    /// <summary>The frame was turned or cropped and no job has taken it yet.</summary>
    public static bool HasUnsavedGeometry(PhotoEnhanceDraft draft) => draft.Geo != PhotoEnhanceDraft.Default.Geo;
}

/// <summary>A parameter of an operation and the values it takes.</summary>
public sealed record PhotoEnhanceParamSpec(IReadOnlyList<object> Values);

/// <summary>An operation: its parameters and how it is billed ("free", "paid", "free_quota").</summary>
public sealed record PhotoEnhanceOperationSpec(IReadOnlyDictionary<string, PhotoEnhanceParamSpec> Params, string Billing);

public sealed record PhotoEnhanceDownReason(string Id, bool FreeRedo);

/// <summary>The operations and rating reasons the service knows.</summary>
public static class PhotoEnhanceContractData
{
    private static readonly IReadOnlyDictionary<string, PhotoEnhanceParamSpec> None = new Dictionary<string, PhotoEnhanceParamSpec>();

    private static readonly Dictionary<string, PhotoEnhanceOperationSpec> Ops = new()
    {
        ["frame"] = new(new Dictionary<string, PhotoEnhanceParamSpec>
        {
            ["ratio"] = new(["original", "1:1", "4:3", "3:4", "16:9"]),
        }, "free"),
        ["light"] = new(None, "paid"),
        ["color"] = new(None, "paid"),
        ["sharpen"] = new(None, "paid"),
        ["background_white"] = new(None, "free_quota"),
    };

    public static PhotoEnhanceOperationSpec? Operation(string id) => Ops.GetValueOrDefault(id);

    public static IReadOnlyList<PhotoEnhanceDownReason> DownReasons { get; } =
        [new("looks_fake", false), new("wrong_colors", false), new("cropped_badly", true), new("other", false)];
}
