/*
 * Turns push payload dictionaries into notification texts. PushPresenter.Present picks a branch by
 * the "type" prefix (reservation, order or lead), requires a non-empty id in each, and fills the
 * title and body from the NotifyLabels texts. BusinessPush writes a local order alert as a
 * dictionary in the same shape Present reads. It also derives two keys from a notice: a per-event
 * dedup key (type plus id) and a per-entity collapse key (kind plus id). The safe-path check for
 * lead links is the one LineAlertPush uses.
 */
using System.Globalization;

namespace BrareTec.Notify;

public enum PushKind
{
    Reservation,
    Order,
    Lead,
}

/// <summary>The texts of a reservation, order or lead notification, and the entity it is about.</summary>
public sealed record PushNotice(PushKind Kind, string Id, string Title, string Body);

/// <summary>The texts notifications are written with (the channel names describe each kind).</summary>
public sealed class NotifyLabels
{
    public required string ChannelReservationsName { get; init; }
    public required string ChannelReservationsDesc { get; init; }
    public required string NewReservation { get; init; }
    public required string CancelledReservation { get; init; }
    public required string MovedReservation { get; init; }
    public required string OpenToView { get; init; }
    public required string ChannelOrdersName { get; init; }
    public required string ChannelOrdersDesc { get; init; }
    public required string NewOrder { get; init; }
    public required string OrderReady { get; init; }
    public required string OrderFallback { get; init; }
    public required string SummaryItems { get; init; }
    public required string SummaryTotal { get; init; }
    public required string OpenOrder { get; init; }
    public required string ChannelLeadsName { get; init; }
    public required string ChannelLeadsDesc { get; init; }
    public required string NewLead { get; init; }
    public required string LeadCallback { get; init; }
    public required string LeadWebsite { get; init; }
}

/// <summary>
/// Reads a push payload of a reservation ("reservation:new|cancelled|moved", "reservationId"),
/// an order ("order:new|ready|…", "orderId", "orderNumber", "itemsCount", "total") or a lead
/// ("lead:new|callback|website", "leadId", "link") and writes its notification texts.
/// </summary>
public static class PushPresenter
{
    public static PushNotice? Present(IReadOnlyDictionary<string, string> data, NotifyLabels labels)
    {
        // A missing type becomes "", so none of the prefix checks below match and the method
        // returns null.
        var type = data.GetValueOrDefault("type") ?? "";
        var body = data.GetValueOrDefault("body");
        if (type.StartsWith("reservation:", StringComparison.Ordinal))
        {
            var title = type switch
            {
                "reservation:new" => labels.NewReservation,
                "reservation:cancelled" => labels.CancelledReservation,
                "reservation:moved" => labels.MovedReservation,
                _ => null,
            };
            // An unknown reservation subtype gives no notice at all, unlike orders, which fall
            // back to a generic title.
            return title is null || Id(data, "reservationId") is not { } id ? null
                : new PushNotice(PushKind.Reservation, id, title, body ?? labels.OpenToView);
        }
        if (type.StartsWith("order:", StringComparison.Ordinal))
        {
            // The id check comes before the title, so an order payload without a non-empty
            // "orderId" gets no notice whatever its subtype.
            if (Id(data, "orderId") is not { } id) return null;
            var title = type switch
            {
                "order:new" => labels.NewOrder,
                "order:ready" => labels.OrderReady,
                _ => labels.OrderFallback,
            };
            // For example, "order:ready" with orderNumber "42" gives the OrderReady label followed
            // by " #42".
            if (data.GetValueOrDefault("orderNumber") is { Length: > 0 } number) title += " #" + number;
            var summary = new List<string>();
            if (data.GetValueOrDefault("itemsCount") is { Length: > 0 } items) summary.Add($"{labels.SummaryItems}: {items}");
            if (data.GetValueOrDefault("total") is { Length: > 0 } total) summary.Add($"{labels.SummaryTotal}: {total}");
            // A payload body wins. Otherwise the summary is used: itemsCount "3" and total "12.50"
            // give "SummaryItems: 3 · SummaryTotal: 12.50" with those labels. With neither field,
            // the OpenOrder label is used.
            return new PushNotice(PushKind.Order, id, title, body ?? (summary.Count > 0 ? string.Join(" · ", summary) : labels.OpenOrder));
        }
        if (IsLead(data))
        {
            var title = type switch
            {
                "lead:callback" => labels.LeadCallback,
                "lead:website" => labels.LeadWebsite,
                _ => labels.NewLead,
            };
            // Without a leadId, the safe admin link is used as the id, so a lead notice's Id may
            // be a path such as "/leads/7". A link that fails the check leaves null, and then no
            // notice.
            var id = Id(data, "leadId") ?? LeadAdminPath(data);
            return id is null ? null : new PushNotice(PushKind.Lead, id, title, body ?? labels.OpenToView);
        }
        return null;
    }

    /// <summary>
    /// The "== true" turns a missing type into false instead of null.
    /// </summary>
    public static bool IsLead(IReadOnlyDictionary<string, string> data) =>
        data.GetValueOrDefault("type")?.StartsWith("lead:", StringComparison.Ordinal) == true;

    /// <summary>The admin path a lead payload links to; null without a safe one.</summary>
    public static string? LeadAdminPath(IReadOnlyDictionary<string, string> data) =>
        LineAlertPush.IsAdminPath(data.GetValueOrDefault("link")) ? data["link"] : null;

    /// <summary>
    /// Empty strings count as missing, the same as absent keys.
    /// </summary>
    private static string? Id(IReadOnlyDictionary<string, string> data, string key) =>
        data.GetValueOrDefault(key) is { Length: > 0 } id ? id : null;
}

/// <summary>Local order alerts in the push payload form, and the keys that keep notifications single.</summary>
public static class BusinessPush
{
    public static IReadOnlyDictionary<string, string> FromOrderAlert(string orderId, string? orderNumber,
        string? locationId, int? itemsCount, decimal? total)
    {
        var data = new Dictionary<string, string>(StringComparer.Ordinal) { ["type"] = "order:new", ["orderId"] = orderId };
        if (!string.IsNullOrEmpty(orderNumber)) data["orderNumber"] = orderNumber;
        if (!string.IsNullOrEmpty(locationId)) data["locationId"] = locationId;
        // Invariant culture writes numbers with a dot, such as 12.5, whatever the device culture,
        // so the body shows them in one form.
        if (itemsCount is { } n) data["itemsCount"] = n.ToString(CultureInfo.InvariantCulture);
        if (total is { } t) data["total"] = t.ToString(CultureInfo.InvariantCulture);
        return data;
    }

    /// <summary>One event: the payload type and the entity ("order:new|42").</summary>
    public static string DedupKey(string? type, PushNotice notice) => $"{type}|{notice.Id}";

    /// <summary>Notifications of one entity replace each other ("order:42").</summary>
    public static string? CollapseKey(PushNotice notice) =>
        notice.Id.Length == 0 ? null : $"{notice.Kind.ToString().ToLowerInvariant()}:{notice.Id}";
}
