using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Core.Orders;

/// <summary>How the order is handed to the guest: at the curb (and whether they arrived), whether
/// cutlery was asked for, and the pickup shelf it waits on.</summary>
public sealed record OrderHandoff(OrderHandoff.CurbsideInfo? Curbside, bool? Cutlery, string? PickupShelf)
{
    public sealed record CurbsideInfo(bool Arrived, string? Car);

    /// <summary>Read from the order file's <c>handoff</c> block.</summary>
    public static OrderHandoff Of(OrderFile f)
    {
        var h = f.Raw["handoff"] as JsonObject;
        var curb = h?["curbside"] as JsonObject;
        return new OrderHandoff(curb is null ? null : new CurbsideInfo((bool?)curb["arrived"] ?? false, (string?)curb["car"]),
            (bool?)h?["cutlery"], (string?)h?["pickupShelf"] is { Length: > 0 } shelf ? shelf : null);
    }

    /// <summary>The handoff notes in print order: curbside first, cutlery, the shelf last.</summary>
    public static IReadOnlyList<string> PrintLines(OrderHandoff h, HandoffLabels labels)
    {
        var lines = new List<string>();
        if (h.Curbside is { } c)
            lines.Add((c.Arrived ? labels.CurbsideArrived : labels.Curbside) + (string.IsNullOrWhiteSpace(c.Car) ? "" : $": {c.Car}"));
        if (h.Cutlery is { } cutlery) lines.Add(cutlery ? labels.Cutlery : labels.NoCutlery);
        if (h.PickupShelf is { } shelf) lines.Add($"{labels.Shelf}: {shelf}");
        return lines;
    }
}

public sealed record HandoffLabels(string Curbside, string CurbsideArrived, string Cutlery, string NoCutlery, string Shelf)
{
    public static HandoffLabels ForLanguage(string language) => language.StartsWith("ru", StringComparison.OrdinalIgnoreCase)
        ? new("Выдача у машины", "Гость подъехал", "Нужны приборы", "Без приборов", "Полка выдачи")
        : new("Curbside pickup", "Guest has arrived", "Cutlery wanted", "No cutlery", "Pickup shelf");
}
