using System.Text.Json.Nodes;
using BrareTec.Data;
using Garvora.Core.Models;
using Garvora.Sync;

namespace BrareTec.Labels;

/// <summary>A dish label (allergen, dietary or special) with its icon.</summary>
public sealed record Label
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyDictionary<string, string>? NameTranslations { get; init; }
    public string? Description { get; init; }
    public IReadOnlyDictionary<string, string>? DescriptionTranslations { get; init; }
    /// <summary>"allergen", "dietary" or "special".</summary>
    public string Category { get; init; } = "special";
    /// <summary>The icon's URL, when it has one of its own.</summary>
    public string? Image { get; init; }

    /// <summary>The name in <paramref name="locale"/> (or its language), else the base name.</summary>
    public string LocalizedName(string locale)
    {
        if (NameTranslations is { } tr)
            foreach (var key in new[] { locale, locale.Split('-')[0] })
                if (tr.TryGetValue(key, out var t) && !string.IsNullOrWhiteSpace(t)) return t;
        return Name;
    }

    internal static Label? Parse(JsonObject o) => (string?)o["id"] is { Length: > 0 } id
        ? new Label
        {
            Id = id,
            Name = (string?)o["name"] ?? "",
            NameTranslations = Texts(o["nameTranslations"]),
            Description = (string?)o["description"],
            DescriptionTranslations = Texts(o["descriptionTranslations"]),
            Category = (string?)o["category"] ?? "special",
            Image = (string?)o["image"],
        }
        : null;

    internal JsonObject ToJson() => new()
    {
        ["id"] = Id, ["name"] = Name, ["nameTranslations"] = Json(NameTranslations), ["description"] = Description,
        ["descriptionTranslations"] = Json(DescriptionTranslations), ["category"] = Category, ["image"] = Image,
    };

    private static IReadOnlyDictionary<string, string>? Texts(JsonNode? n) =>
        n is JsonObject o ? o.Where(kv => kv.Value is JsonValue).ToDictionary(kv => kv.Key, kv => kv.Value!.ToString()) : null;

    private static JsonObject? Json(IReadOnlyDictionary<string, string>? tr) =>
        tr is null ? null : new JsonObject(tr.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));
}

/// <summary>The labels every account starts with; they are shown but not edited.</summary>
public static class DefaultLabels
{
    public static readonly IReadOnlyList<Label> All =
    [
        .. new[] { ("gluten", "Gluten"), ("crustaceans", "Crustaceans"), ("eggs", "Eggs"), ("fish", "Fish"), ("peanuts", "Peanuts"),
            ("soy", "Soy"), ("milk", "Milk"), ("nuts", "Tree nuts"), ("celery", "Celery"), ("mustard", "Mustard"),
            ("sesame", "Sesame"), ("sulphites", "Sulphites"), ("lupin", "Lupin"), ("molluscs", "Molluscs") }
            .Select(x => new Label { Id = x.Item1, Name = x.Item2, Category = "allergen" }),
        .. new[] { ("vegan", "Vegan"), ("vegetarian", "Vegetarian"), ("gluten_free", "Gluten free"), ("lactose_free", "Lactose free"),
            ("halal", "Halal"), ("kosher", "Kosher") }
            .Select(x => new Label { Id = x.Item1, Name = x.Item2, Category = "dietary" }),
        .. new[] { ("spicy", "Spicy"), ("new", "New"), ("hit", "Bestseller"), ("chef", "Chef's choice") }
            .Select(x => new Label { Id = x.Item1, Name = x.Item2, Category = "special" }),
    ];

    private static readonly HashSet<string> Ids = All.Select(l => l.Id).ToHashSet();

    public static bool IsStandard(string id) => Ids.Contains(id);
}

/// <summary>The labels catalogue, read and changed through the data layer: one document
/// <see cref="LabelsKey"/> with the whole list (the standard labels until it is first saved).</summary>
public sealed class LabelsRepository(BusinessEnv env)
{
    public BusinessEnv Env { get; } = env;

    public static string LabelsKey(string owner) => $"users/{owner}/labels.json";

    /// <summary>Calls back with the last list (if any), then with the list read now.</summary>
    public async Task LoadAsync(Action<Snapshot<IReadOnlyList<Label>>> onSnap, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        await Env.Cache.LoadAsync<IReadOnlyList<Label>>("labels/" + owner, async c =>
            BusinessEnv.ParseObject(await Env.ReadOrNullAsync(LabelsKey(owner), c).ConfigureAwait(false))?["labels"] is JsonArray a
                ? a.OfType<JsonObject>().Select(Label.Parse).OfType<Label>().ToList()
                : DefaultLabels.All,
            [], onSnap, ct).ConfigureAwait(false);
    }

    /// <summary>Writes the whole list.</summary>
    public async Task<SignalResult> SaveAsync(IReadOnlyList<Label> labels, CancellationToken ct) =>
        await Env.Signals.SendAsync(SyncQueueKind.Labels, LabelsKey(await Env.OwnerIdAsync(ct).ConfigureAwait(false)),
            new JsonObject { ["labels"] = new JsonArray(labels.Select(l => (JsonNode?)l.ToJson()).ToArray()) }, ct).ConfigureAwait(false);

    /// <summary>Stores a label's icon among the account's public images and returns its URL.</summary>
    public async Task<string> UploadLabelImageAsync(string id, byte[] bytes, string ext, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        var bucket = await Env.DataBucketAsync(ct).ConfigureAwait(false);
        var key = $"users/{owner}/images/label-icons/{id}.{ext}";
        await Env.Storage.PutBytesAsync(bucket, key, bytes, "image/" + ext, ct).ConfigureAwait(false);
        return $"{Env.Sessions.Brand.StorageBase.TrimEnd('/')}/{bucket}/{key}?v={Env.NowMs()}";
    }
}
