namespace BrareTec.PhotoEnhance;

public enum PhotoEnhanceTileState { SaveFirst, Strip, Denied, Running, Ready, Failed }

/// <summary>Which face the inline tile shows for a session snapshot.</summary>
public static class PhotoEnhanceTileModel
{
    /// <summary>A dish not saved yet has no photo to work on; a job starting or running shows its
    /// badge; a result to look at shows the pair; a failed job or load, the failure; an account
    /// that can't pay, the strip without the enhance button; else the strip.</summary>
    public static PhotoEnhanceTileState State(PhotoEnhanceUi ui, bool isNew) =>
        isNew ? PhotoEnhanceTileState.SaveFirst
        : ui.Starting || ui.Running || ui.Job?.State == "running" ? PhotoEnhanceTileState.Running
        : ui.Problem?.Code is "insufficient_balance" or "denied" ? PhotoEnhanceTileState.Denied
        : ui.Job is { State: "needs_review", Result: not null } ? PhotoEnhanceTileState.Ready
        : ui.Job?.State == "failed" || ui.Problem is not null ? PhotoEnhanceTileState.Failed
        : PhotoEnhanceTileState.Strip;
}

/// <summary>Facts read off a job.</summary>
public static class PhotoEnhanceJobFacts
{
    public static PhotoEnhanceVersion? LatestResult(PhotoEnhanceJob? job) => job?.Result;

    /// <summary>The stage a job's state belongs to: "queued", "processing", "done" or "failed".</summary>
    public static string Stage(string state) => state switch
    {
        "queued" => "queued",
        "running" => "processing",
        "failed" or "canceled" => "failed",
        _ => "done",
    };
}

/// <summary>The ids the service and the window agree on.</summary>
public static class PhotoEnhanceContract
{
    public static class Kind
    {
        public static IReadOnlyList<string> All { get; } = ["dish", "drink", "product", "interior"];
    }

    public static class DownReason
    {
        public static IReadOnlyList<string> All { get; } = ["looks_fake", "wrong_colors", "cropped_badly", "other"];
    }

    /// <summary>Automation ids of the window's elements.</summary>
    public static class Element
    {
        public static string Action(string id) => "photo-enhance-action-" + id;
        public static string Op(string id) => "photo-enhance-op-" + id;
        public static string Kind(string id) => "photo-enhance-kind-" + id;
        public static string Reason(string id) => "photo-enhance-reason-" + id;
        public static string Version(string id) => "photo-enhance-version-" + id;
    }

    public static bool IsBackground(string op) => op.StartsWith("background_", StringComparison.Ordinal);
}
