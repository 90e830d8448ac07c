using System.Text.Json.Nodes;

namespace BrareTec.PhotoEnhance;

/// <summary>Which photo a session works on: its owner kind ("catalog_item"), id and slot.</summary>
public sealed record PhotoEnhancePhotoRef(string Kind, string Id, string Slot, string? VersionId);

/// <summary>An amount in millionths of its currency, with its worth in US dollars when known.</summary>
public sealed record PhotoEnhanceMoney(long AmountMicros, string Currency, long? UsdMicros);

/// <summary><see cref="FreeBackground"/>: the background comes from the free allowance.</summary>
public sealed record PhotoEnhancePrice(PhotoEnhanceMoney Shown, PhotoEnhanceMoney? Charged, bool FreeBackground = false);

public sealed record PhotoEnhanceQuote(PhotoEnhancePrice Price);

public sealed record PhotoEnhanceGeo(int RotationDeg, string Ratio);

/// <summary>What the next job is to do: the photo kind, turn and frame, operations, a background,
/// consent for people in the photo, and a wish in words.</summary>
public sealed record PhotoEnhanceDraft(string? PhotoKind, PhotoEnhanceGeo Geo, IReadOnlyList<string> Ops,
    bool PeopleConsent, string Wish)
{
    public static PhotoEnhanceDraft Default { get; } = new(null, new PhotoEnhanceGeo(0, "original"), ["light", "color"], false, "");
}

public sealed record PhotoEnhanceFreeQuota(int Left, int Total);

/// <summary>What the service offers this account now.</summary>
public sealed record PhotoEnhanceCaps(string? PhotoKind, PhotoEnhanceMoney? Balance, bool PeopleConsentRequired,
    PhotoEnhanceFreeQuota FreeBackground);

public sealed record PhotoEnhanceOperation(string Id);

/// <summary>One version of the photo: the original or a job's result.</summary>
public sealed record PhotoEnhanceVersion(string VersionId, string? Url, string? PreviewUrl, string CreatedAt, string? Mark,
    IReadOnlyList<string> Operations, PhotoEnhancePrice? Price, int? Width, int? Height, string? Model, bool FreeRedoAvailable);

/// <summary>A job: "running", "needs_review" (result ready), "applied", "dismissed", "failed" or
/// "canceled".</summary>
public sealed record PhotoEnhanceJob(string JobId, string State, string CreatedAt, IReadOnlyList<PhotoEnhanceOperation> Operations,
    PhotoEnhancePrice Price, PhotoEnhanceVersion? Result, string? ErrorCode);

/// <summary>The photo's versions; <see cref="NextCursor"/> is set while older ones remain.</summary>
public sealed record PhotoEnhanceHistory(PhotoEnhanceVersion? Original, IReadOnlyList<PhotoEnhanceVersion> Versions, string? NextCursor);

public sealed record PhotoEnhanceProblem(string Code);

/// <summary>A version made the dish's photo: its URL and the dish's new image path and version.</summary>
public sealed record PhotoEnhanceApplyResult(string VersionId, string Url, string ImagePath, long ImageVersion);

/// <summary>What the window shows as a whole: a state and, for errors, the code.</summary>
public sealed record PhotoEnhanceWindowView(string State, string? Code);

/// <summary>One snapshot of a session, as the tile and the window draw it.</summary>
public sealed record PhotoEnhanceUi
{
    public PhotoEnhanceDraft Draft { get; init; } = PhotoEnhanceDraft.Default;
    public PhotoEnhanceCaps? Caps { get; init; }
    public PhotoEnhanceQuote? Quote { get; init; }
    public PhotoEnhanceJob? Job { get; init; }
    public PhotoEnhanceHistory? History { get; init; }
    public bool Loading { get; init; }
    public bool Quoting { get; init; }
    public bool Starting { get; init; }
    public bool Running { get; init; }
    public bool Applying { get; init; }
    public PhotoEnhanceApplyResult? LastApply { get; init; }
    public string? AppliedVersionId { get; init; }
    public string? CanceledJobId { get; init; }
    /// <summary>Why the last load or run failed ("offline", "insufficient_balance", …).</summary>
    public PhotoEnhanceProblem? Problem { get; init; }
    public PhotoEnhanceProblem? ApplyProblem { get; init; }

    /// <summary>The window's state: loading, starting, running, needs_review (a result to look at),
    /// applied, unavailable (the account can't pay), error, or ready (a job can start).</summary>
    public PhotoEnhanceWindowView View(long nowMs) =>
        Loading && Job is null ? new("loading", null)
        : Starting ? new("starting", null)
        : Running || Job?.State == "running" ? new("running", null)
        : Problem?.Code is "insufficient_balance" or "denied" ? new("unavailable", Problem.Code)
        : Problem is { } p ? new("error", p.Code)
        : Job is { State: "failed" } failed ? new("error", failed.ErrorCode)
        : Job is { State: "needs_review", Result: not null } ? new("needs_review", null)
        : Job?.State == "applied" || LastApply is not null ? new("applied", null)
        : new("ready", null);
}

/// <summary>The service's JSON forms.</summary>
public static class PhotoEnhanceWire
{
    public static PhotoEnhancePhotoRef Photo(string kind, string id, string slot, string? versionId) => new(kind, id, slot, versionId);

    public static JsonObject Encode(PhotoEnhancePhotoRef p) =>
        new() { ["kind"] = p.Kind, ["id"] = p.Id, ["slot"] = p.Slot, ["versionId"] = p.VersionId };

    public static JsonObject Encode(PhotoEnhanceDraft d) => new()
    {
        ["photoKind"] = d.PhotoKind,
        ["geo"] = new JsonObject { ["rotationDeg"] = d.Geo.RotationDeg, ["ratio"] = d.Geo.Ratio },
        ["ops"] = new JsonArray([.. d.Ops.Select(o => (JsonNode?)o)]),
        ["peopleConsent"] = d.PeopleConsent,
        ["wish"] = d.Wish,
    };

    public static PhotoEnhanceMoney? Money(JsonNode? n) =>
        n is JsonObject o && (long?)o["amountMicros"] is { } a ? new(a, (string?)o["currency"] ?? "", (long?)o["usdMicros"]) : null;

    public static PhotoEnhancePrice Price(JsonNode? n) =>
        new(Money(n?["shown"]) ?? new(0, "", null), Money(n?["charged"]), (bool?)n?["freeBackground"] ?? false);

    public static PhotoEnhanceCaps Caps(JsonObject o) => new((string?)o["photoKind"], Money(o["balance"]),
        (bool?)o["peopleConsentRequired"] ?? false,
        new PhotoEnhanceFreeQuota((int?)o["freeBackground"]?["left"] ?? 0, (int?)o["freeBackground"]?["total"] ?? 0));

    public static PhotoEnhanceVersion? Version(JsonNode? n) => n is JsonObject o && (string?)o["versionId"] is { } id
        ? new(id, (string?)o["url"], (string?)o["previewUrl"], (string?)o["createdAt"] ?? "", (string?)o["mark"],
            (o["operations"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToList(),
            o["price"] is { } p ? Price(p) : null, (int?)o["width"], (int?)o["height"], (string?)o["model"],
            (bool?)o["freeRedoAvailable"] ?? false)
        : null;

    public static PhotoEnhanceJob Job(JsonObject o) => new((string?)o["jobId"] ?? "", (string?)o["state"] ?? "running",
        (string?)o["createdAt"] ?? "",
        (o["operations"] as JsonArray ?? []).Select(x => (string?)x?["id"]).OfType<string>().Select(id => new PhotoEnhanceOperation(id)).ToList(),
        Price(o["price"]), Version(o["result"]), (string?)o["errorCode"]);

    public static PhotoEnhanceHistory History(JsonObject o) => new(Version(o["original"]),
        (o["versions"] as JsonArray ?? []).Select(Version).OfType<PhotoEnhanceVersion>().ToList(), (string?)o["nextCursor"]);
}
