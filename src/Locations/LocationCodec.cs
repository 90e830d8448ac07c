using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrareTec.Locations;

/// <summary>Location profile JSON ⇄ <see cref="LocationDraft"/>; the editor's save is the merge patch
/// between two drafts.</summary>
public static class LocationCodec
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>The draft of a stored profile; missing or unreadable fields keep their defaults.</summary>
    public static LocationDraft FromProfile(JsonObject? profile)
    {
        var draft = new LocationDraft();
        if (profile is null) return draft;
        var known = ToJson(draft);
        var fit = new JsonObject();
        foreach (var (name, value) in profile)
        {
            if (value is null || !known.TryGetPropertyValue(name, out var slot)) continue;
            // A number where the draft holds text (coordinates, charges) is kept as its text.
            fit[name] = slot?.GetValueKind() == JsonValueKind.String && value.GetValueKind() == JsonValueKind.Number
                ? value.ToJsonString() : value.DeepClone();
        }
        try { return fit.Deserialize<LocationDraft>(Web) ?? draft; }
        catch (JsonException) { }
        // A field of another shape: keep the fields that read, so one does not lose the profile.
        var good = new JsonObject();
        foreach (var (name, value) in fit)
        {
            good[name] = value!.DeepClone();
            try { good.Deserialize<LocationDraft>(Web); }
            catch (JsonException) { good.Remove(name); }
        }
        return good.Deserialize<LocationDraft>(Web) ?? draft;
    }

    public static JsonObject ToJson(LocationDraft d) => JsonSerializer.SerializeToNode(d, Web)!.AsObject();

    /// <summary>A merge patch taking <paramref name="original"/> to <paramref name="edited"/>: changed
    /// fields, and null for a map entry removed.</summary>
    public static JsonObject Diff(LocationDraft original, LocationDraft edited) => Diff(ToJson(original), ToJson(edited));

    private static JsonObject Diff(JsonObject a, JsonObject b)
    {
        var patch = new JsonObject();
        foreach (var (name, value) in b)
        {
            var old = a[name];
            if (JsonNode.DeepEquals(old, value)) continue;
            patch[name] = old is JsonObject oa && value is JsonObject ob ? Diff(oa, ob) : value?.DeepClone();
        }
        foreach (var (name, _) in a)
            if (!b.ContainsKey(name)) patch[name] = null;
        return patch;
    }
}
