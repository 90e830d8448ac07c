using System.Globalization;
using System.Text.Json.Nodes;
using BrareTec.Yc;

namespace BrareTec.Delivery;

/// <summary>Courier dispatch retries; null = the default.</summary>
public sealed record DispatchSettingsDraft(int? MaxRetries, int? RetrySec, int? WaitMin);

/// <summary>The location's delivery behaviour as the settings dialog edits it. PodPin/PodPhoto are
/// "off" | "optional" | "required".</summary>
public sealed record DeliveryBehaviorDraft(bool AutoDispatch, DispatchSettingsDraft? Dispatch, bool OfferMode, int? OfferSec,
    string PodPin, string PodPhoto)
{
    public DispatchSettingsDraft D => Dispatch ?? new(null, null, null);
}

public sealed record DeliveryZoneView(string Id, string Name, bool Legacy, bool Disabled,
    IReadOnlyList<(double Lat, double Lng)> Polygon, double? DeliveryFee, double? MinOrder, int? EtaMinutes)
{
    /// <summary>A zone with an area to deliver in (three points or more).</summary>
    public bool Complete => Polygon.Count >= 3;
}

public sealed record DeliveryTariffView(double? BaseFee, double? FreeFrom, double? MinOrder, double? RadiusKm, double? PerKm,
    bool DistancePricing);

public sealed record DeliveryConfigView(bool DeliveryEnabled, DeliveryBehaviorDraft Behavior, IReadOnlyList<DeliveryZoneView> Zones,
    DeliveryTariffView Tariff, (double Lat, double Lng)? Venue);

public static class DispatchSettingsCodec
{
    public static readonly (int Min, int Max) MaxRetriesRange = (0, 10);
    public static readonly (int Min, int Max) RetrySecRange = (10, 600);
    public static readonly (int Min, int Max) WaitRange = (1, 120);

    /// <summary>The values in force: the set ones, else the defaults (3 retries, 60 s apart, 10 min wait).</summary>
    public static (int MaxRetries, int RetrySec, int WaitMin) Effective(DispatchSettingsDraft d) =>
        (d.MaxRetries ?? 3, d.RetrySec ?? 60, d.WaitMin ?? 10);
}

/// <summary>The delivery part of a location profile: "delivery" (on/off), "deliverySettings",
/// "deliveryZones" (the legacy single area is "deliveryPolygon"), "deliveryTariff", and the venue
/// from "latitude"/"longitude".</summary>
public static class DeliveryConfigCodec
{
    public static readonly (int Min, int Max) OfferSecRange = (10, 300);

    public static DeliveryConfigView FromProfile(JsonObject? profile)
    {
        var s = profile?["deliverySettings"] as JsonObject;
        var d = s?["dispatch"] as JsonObject;
        var behavior = new DeliveryBehaviorDraft(Bool(s?["autoDispatch"]),
            new DispatchSettingsDraft(Int(d?["maxRetries"]), Int(d?["retrySec"]), Int(d?["waitMin"])),
            Bool(s?["offerMode"]), Int(s?["offerSec"]), Pod(s?["podPin"], "off"), Pod(s?["podPhoto"], "optional"));
        var zones = new List<DeliveryZoneView>();
        if (Points(profile?["deliveryPolygon"]) is { Count: > 0 } legacy)
            zones.Add(new("legacy", "", true, false, legacy, null, null, null));
        foreach (var z in (profile?["deliveryZones"] as JsonArray ?? []).OfType<JsonObject>())
            zones.Add(new((string?)z["id"] ?? "", (string?)z["name"] ?? "", false, Bool(z["disabled"]), Points(z["polygon"]),
                Num(z["deliveryFee"]), Num(z["minOrder"]), Int(z["etaMinutes"])));
        var t = profile?["deliveryTariff"] as JsonObject;
        var tariff = new DeliveryTariffView(Num(t?["baseFee"]), Num(t?["freeFrom"]), Num(t?["minOrder"]), Num(t?["radiusKm"]),
            Num(t?["perKm"]), Bool(t?["distancePricing"]));
        var venue = Num(profile?["latitude"]) is { } lat && Num(profile?["longitude"]) is { } lng ? (lat, lng) : ((double, double)?)null;
        return new(Bool(profile?["delivery"]), behavior, zones, tariff, venue);
    }

    /// <summary>The merge patch from <paramref name="saved"/> to <paramref name="draft"/>; null when
    /// nothing differs. A cleared number goes back to its default (removed).</summary>
    public static JsonObject? Patch(DeliveryBehaviorDraft saved, DeliveryBehaviorDraft draft)
    {
        var p = new JsonObject();
        if (saved.AutoDispatch != draft.AutoDispatch) p["autoDispatch"] = draft.AutoDispatch;
        if (saved.OfferMode != draft.OfferMode) p["offerMode"] = draft.OfferMode;
        if (saved.OfferSec != draft.OfferSec) p["offerSec"] = draft.OfferSec;
        if (saved.PodPin != draft.PodPin) p["podPin"] = draft.PodPin;
        if (saved.PodPhoto != draft.PodPhoto) p["podPhoto"] = draft.PodPhoto;
        var dispatch = new JsonObject();
        if (saved.D.MaxRetries != draft.D.MaxRetries) dispatch["maxRetries"] = draft.D.MaxRetries;
        if (saved.D.RetrySec != draft.D.RetrySec) dispatch["retrySec"] = draft.D.RetrySec;
        if (saved.D.WaitMin != draft.D.WaitMin) dispatch["waitMin"] = draft.D.WaitMin;
        if (dispatch.Count > 0) p["dispatch"] = dispatch;
        return p.Count == 0 ? null : new JsonObject { ["deliverySettings"] = p };
    }

    /// <summary>An integer field's text: blank → (null, false); a whole number → (n, false); else malformed.</summary>
    public static (int? Value, bool Malformed) ParseIntField(string text) =>
        string.IsNullOrWhiteSpace(text) ? (null, false)
        : int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? (v, false)
        : (null, true);

    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    private static string Pod(JsonNode? n, string def) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && s is "off" or "optional" or "required" ? s! : def;

    internal static double? Num(JsonNode? n) => n is not JsonValue v ? null
        : v.TryGetValue<double>(out var d) ? d
        : v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d
        : null;

    private static int? Int(JsonNode? n) => Num(n) is { } d ? (int)Math.Round(d) : null;

    private static IReadOnlyList<(double Lat, double Lng)> Points(JsonNode? n) =>
        (n as JsonArray ?? []).OfType<JsonArray>()
            .Select(p => p.Count >= 2 && Num(p[0]) is { } lat && Num(p[1]) is { } lng ? (lat, lng) : ((double, double)?)null)
            .OfType<(double, double)>().ToList();
}

/// <summary>Switching one delivery zone on or off, written against the freshly read profile.</summary>
public static class DeliveryZoneToggle
{
    public abstract record Plan
    {
        public sealed record Write(JsonObject Patch, JsonObject ProfileAfter) : Plan;
        public sealed record AlreadySet : Plan;
        public sealed record NotFound : Plan;
        public sealed record Ambiguous : Plan;
    }

    /// <summary>There are zones and every one is off.</summary>
    public static bool AllOff(DeliveryConfigView view) =>
        view.Zones.Any(z => !z.Legacy) && view.Zones.Where(z => !z.Legacy).All(z => z.Disabled);

    public static DeliveryConfigView Optimistic(DeliveryConfigView view, string zoneId, bool enabled) =>
        view with { Zones = view.Zones.Select(z => z.Id == zoneId && !z.Legacy ? z with { Disabled = !enabled } : z).ToList() };

    public static Plan PlanFor(JsonObject fresh, DeliveryZoneView zone, bool enabled)
    {
        var zones = fresh["deliveryZones"] as JsonArray ?? [];
        var hits = zones.OfType<JsonObject>().Where(z => (string?)z["id"] == zone.Id).ToList();
        if (zone.Legacy || hits.Count == 0) return new Plan.NotFound();
        if (hits.Count > 1) return new Plan.Ambiguous();
        if (DeliveryConfigCodec.FromProfile(new JsonObject { ["deliveryZones"] = new JsonArray(hits[0].DeepClone()) })
                .Zones[0].Disabled == !enabled)
            return new Plan.AlreadySet();
        // Zones are an array: the patch carries the whole list with the one zone changed.
        var after = new JsonArray(zones.Select(z => z is JsonObject o && ReferenceEquals(o, hits[0])
            ? Set(o, enabled) : z?.DeepClone()).ToArray());
        var patch = new JsonObject { ["deliveryZones"] = after };
        return new Plan.Write(patch, YcSignalApplier.Merge(fresh, patch));
    }

    private static JsonNode Set(JsonObject zone, bool enabled)
    {
        var z = zone.DeepClone().AsObject();
        if (enabled) z.Remove("disabled");
        else z["disabled"] = true;
        return z;
    }

    /// <summary>Turning off the last zone that is on: delivery then falls back to the tariff alone.</summary>
    public static bool NeedsLastZoneConfirm(Plan plan, bool enabled) =>
        !enabled && plan is Plan.Write w && AllOff(DeliveryConfigCodec.FromProfile(w.ProfileAfter));

    /// <summary>The tariff that serves orders when no zone is on: the radius tariff, if it has a radius.</summary>
    public static DeliveryTariffView? FallbackTariffOf(DeliveryTariffView tariff) => tariff.RadiusKm is > 0 ? tariff : null;

    public static string LastZoneOffMessage(ZoneToggleText t, DeliveryTariffView? fallback, Func<double, string> money) =>
        fallback is { RadiusKm: { } km }
            ? DeliverySettingsText.Fill(t.LastOffRadius, ("km", km.ToString("0.#", CultureInfo.InvariantCulture)),
                ("fee", fallback.BaseFee is { } fee ? money(fee) : "—"))
            : t.LastOffNone;
}

/// <summary>The web admin's zone editor for a location, signed in through the owner's support code.</summary>
public static class DeliveryWebLink
{
    public static string? ParseSupportCode(string body)
    {
        try { return (string?)(JsonNode.Parse(body) as JsonObject)?["code"] is { Length: > 0 } c ? c : null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public static string ZonesUrl(string adminWebBase, string locale, string ownerSub, string locationId, string? code) =>
        $"{adminWebBase.TrimEnd('/')}/{locale}/locations/{Uri.EscapeDataString(locationId)}/delivery-zones?owner={Uri.EscapeDataString(ownerSub)}"
        + (code is null ? "" : "&support=" + Uri.EscapeDataString(code));
}
