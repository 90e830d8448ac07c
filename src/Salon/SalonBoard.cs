using System.Globalization;
using System.Text.Json.Nodes;
using BrareTec.Menu;

namespace BrareTec.Salon;

/// <summary>The board's rules: columns by specialist, local day and time, status moves, booking input.</summary>
public static class SalonBoard
{
    private static readonly uint[] Palette = [0xFF3B82F6, 0xFF22C55E, 0xFFF97316, 0xFF8B5CF6, 0xFFEC4899, 0xFF06B6D4, 0xFFEAB308];

    /// <summary>The statuses a booking can move to from <paramref name="status"/>.</summary>
    public static IReadOnlyList<string> Next(string status) => status switch
    {
        "pending" => ["confirmed", "cancelled"],
        "confirmed" => ["seated", "no-show", "cancelled"],
        "seated" => ["completed"],
        _ => [],
    };

    /// <summary>One column per active specialist (and any other with a booking that day), then one
    /// for bookings with no or an unknown specialist; each sorted by time.</summary>
    public static IReadOnlyList<SalonColumn> Columns(SalonUi ui, TimeZoneInfo zone)
    {
        var day = ui.Reservations.Values.Where(r => LocalDate(r.Start, zone) == ui.Day)
            .OrderBy(r => DateTimeOffset.TryParse(r.Start, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTimeOffset.MaxValue).ToList();
        var columns = new List<SalonColumn>();
        for (var i = 0; i < ui.Specialists.Count; i++)
        {
            var s = ui.Specialists[i];
            var own = day.Where(r => r.ResourceId == s.Id).ToList();
            if (s.Active || own.Count > 0) columns.Add(new SalonColumn(s, Palette[i % Palette.Length], own));
        }
        var known = ui.Specialists.Select(s => s.Id).ToHashSet();
        var rest = day.Where(r => r.ResourceId is null || !known.Contains(r.ResourceId)).ToList();
        if (rest.Count > 0 || columns.Count == 0) columns.Add(new SalonColumn(null, 0xFF94A3B8, rest));
        return columns;
    }

    public static DateOnly? LocalDate(string start, TimeZoneInfo zone) =>
        DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(t, zone).DateTime) : null;

    public static string LocalTime(string start, TimeZoneInfo zone) =>
        DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? TimeZoneInfo.ConvertTime(t, zone).ToString("HH:mm", CultureInfo.InvariantCulture) : "--:--";

    public static uint StatusColor(string status) => status switch
    {
        "pending" => 0xFFD97706,
        "confirmed" => 0xFF2563EB,
        "seated" => 0xFF7C3AED,
        "completed" => 0xFF16A34A,
        "no-show" => 0xFFDC2626,
        _ => 0xFF6B7280,
    };

    /// <summary>The booking the dialog's fields describe; null when the time ("H:mm") or the
    /// duration (minutes, 5..720) does not read.</summary>
    public static NewReservationInput? BookInput(DateOnly day, string time, string duration, string name, string phone, string comment,
        string? specialistId, string? serviceId, TimeZoneInfo zone)
    {
        if (!TimeOnly.TryParseExact(time.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            || !int.TryParse(duration.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) || minutes is < 5 or > 720)
            return null;
        var local = day.ToDateTime(at);
        var start = new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
        static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        return new NewReservationInput(start.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), minutes, name.Trim(),
            Blank(phone), Blank(comment), specialistId, serviceId);
    }

    /// <summary>The moves the reservation dialog offers.</summary>
    public static IEnumerable<string> CardActions(Reservation r, Func<string, bool> allows) => Next(r.Status).Where(allows);
}

/// <summary>The salon's services: the active items of the menu.</summary>
public static class SalonCatalog
{
    public static async Task LoadServicesAsync(MenuRepository menu, Action<IReadOnlyList<SalonService>> emit, CancellationToken ct)
    {
        var body = await menu.Env.ApiOkAsync(HttpMethod.Get, "/menu", null, ct).ConfigureAwait(false);
        emit([.. (Data.BusinessEnv.ParseObject(body)?["items"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(o => (string?)o["id"] is { Length: > 0 } && ((string?)o["status"] ?? "active") == "active")
            .Select(o => new SalonService((string)o["id"]!, (string?)o["name"] ?? ""))]);
    }
}
