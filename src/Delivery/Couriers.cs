/*
 * Reads a location's couriers from the couriers function and derives what the radar screen and map
 * show from that reading. CouriersRepository.ReadAsync calls the API and turns a network error, a
 * refusal or an unreadable body into a CouriersFailure. Otherwise it parses the reply into
 * CourierRow records, and the snapshot is stamped with the fetch time. CouriersCodec then works on
 * that snapshot: it finds orders whose destinations still need a lookup, ages positions and the
 * snapshot against the clock, labels states and orders through CouriersText, and lays out venue,
 * courier and order points.
 */
using System.Text.Json.Nodes;
using BrareTec.Data;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Orders.Courier;

namespace BrareTec.Delivery;

/// <summary>Why the couriers could not be read.</summary>
public enum CouriersFailure { Unknown, Request, Denied }

/// <summary>An order a courier carries: on the way, or waiting for pickup; <see cref="Domain"/> is
/// its orders-bucket folder.</summary>
public sealed record CourierOrder(string OrderId, bool InTransit, string Domain);

/// <summary>A courier of the location as the radar shows them.</summary>
public sealed record CourierRow(string Sub, string? Name, bool Online, bool Available, string State, bool SosActive,
    double? Lat, double? Lng, long? PositionAgeSec, IReadOnlyList<CourierOrder> Orders, int ActiveOrders)
{
    /// <summary>
    /// Both coordinates must be present; a courier with only one counts as having no position and
    /// is left off the map.
    /// </summary>
    public bool HasPosition => Lat is not null && Lng is not null;
    /// <summary>
    /// These two split Orders by the InTransit flag, so each order lands in exactly one list; every
    /// read builds a new list.
    /// </summary>
    public IReadOnlyList<CourierOrder> InTransit => Orders.Where(o => o.InTransit).ToList();
    public IReadOnlyList<CourierOrder> WaitingPickup => Orders.Where(o => !o.InTransit).ToList();
}

/// <summary>
/// FetchedAtMs is the local clock when the reply was parsed, the base for every age later computed
/// from this snapshot.
/// </summary>
public sealed record CouriersSnapshot(IReadOnlyList<CourierRow> Couriers, long FetchedAtMs)
{
    public int OnLine => Couriers.Count(c => c.Online);
    /// <summary>
    /// Free and WithoutPosition count only online couriers, so an offline courier without a
    /// position adds to neither.
    /// </summary>
    public int Free => Couriers.Count(c => c.Online && c.Available);
    public int WithoutPosition => Couriers.Count(c => c.Online && !c.HasPosition);
}

public sealed record CouriersRead(CouriersSnapshot? Snapshot, CouriersFailure? Failure);

/// <summary>Where an order goes.</summary>
public sealed record OrderDestination(string? Address, double? Lat, double? Lng);

/// <summary>A point of the couriers map.</summary>
public sealed record CourierMapPoint(string Id, double Lat, double Lng, CourierMapPoint.Kinds Kind, string? Label)
{
    public enum Kinds { Courier, Order, Venue }
}

/// <summary>Reads a location's couriers from the couriers function (<c>GET /couriers</c>).</summary>
public sealed class CouriersRepository(BusinessEnv env)
{
    public static CouriersRepository Of(BusinessEnv env) => new(env);

    public async Task<CouriersRead> ReadAsync(string locationId, CancellationToken ct)
    {
        ApiResponse r;
        // The location id is escaped so it cannot break the query string; a 401 has already been
        // reported to the session by ApiAsync before it returns here.
        try { r = await env.ApiAsync(HttpMethod.Get, "/couriers?locationId=" + Uri.EscapeDataString(locationId), null, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException && StorageReadFailures.Classify(e) == StorageReadFailure.Network)
        {
            // Only failures classified as network become a Request failure; cancellation and every
            // other exception reach the caller.
            return new CouriersRead(null, CouriersFailure.Request);
        }
        // Checked before Ok so that a refusal is told apart from a failed request.
        if (r.Status is 401 or 403) return new CouriersRead(null, CouriersFailure.Denied);
        // Any other non-success status, or a body that is not a JSON object, reads as a Request
        // failure.
        if (!r.Ok || BusinessEnv.ParseObject(r.Body) is not { } o) return new CouriersRead(null, CouriersFailure.Request);
        return new CouriersRead(Parse(o, env.NowMs()), null);
    }

    /// <summary>
    /// Entries without a non-empty sub are dropped; missing fields fall back to offline, not
    /// available, state "offline", no SOS, no position and no orders, and an order lacking an id or
    /// domain gets an empty string.
    /// </summary>
    public static CouriersSnapshot Parse(JsonObject o, long nowMs) => new(
        (o["couriers"] as JsonArray ?? []).OfType<JsonObject>().Where(c => (string?)c["sub"] is { Length: > 0 }).Select(c => new CourierRow(
            (string)c["sub"]!, (string?)c["name"], (bool?)c["online"] ?? false, (bool?)c["available"] ?? false,
            (string?)c["state"] ?? "offline", (bool?)c["sos"] ?? false, (double?)c["lat"], (double?)c["lng"], (long?)c["positionAgeSec"],
            (c["orders"] as JsonArray ?? []).OfType<JsonObject>().Select(x => new CourierOrder(
                (string?)x["orderId"] ?? "", (bool?)x["inTransit"] ?? false, (string?)x["domain"] ?? "")).ToList(),
            (int?)c["activeOrders"] ?? 0)).ToList(),
        nowMs);
}

/// <summary>
/// In MissingDestinations a destination stored as null still counts as known, so an order without
/// an address is not asked for again; repeats of one order across couriers are merged ignoring
/// case.
/// </summary>
public static class CouriersCodec
{
    /// <summary>Orders of the snapshot whose destination is not looked up yet.</summary>
    public static IReadOnlyList<CourierOrder> MissingDestinations(CouriersSnapshot snap, IReadOnlyDictionary<string, OrderDestination?> known) =>
        snap.Couriers.SelectMany(c => c.Orders).Where(o => !known.ContainsKey(o.OrderId))
            .DistinctBy(o => o.OrderId, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The order's delivery address (<c>delivery.address</c>); null without one.</summary>
    public static OrderDestination? DestinationOf(string orderId, OrderFile? order) =>
        order?.Raw["delivery"]?["address"] is JsonObject a
            ? new OrderDestination((string?)a["text"], (double?)a["lat"], (double?)a["lng"]) : null;

    public static string FailureLabel(CouriersText t, CouriersFailure f) => t.Failure(f);

    /// <summary>
    /// Picks the unit by size and drops the remainder: 45 s stays 45 seconds, 150 s gives 2
    /// minutes, 7300 s gives 2 hours.
    /// </summary>
    public static string Age(CouriersText t, long sec) =>
        sec < 60 ? t.Age("Seconds", sec) : sec < 3600 ? t.Age("Minutes", sec / 60) : t.Age("Hours", sec / 3600);

    /// <summary>
    /// Clamped at zero so a clock that moved back since the fetch never gives a negative age.
    /// </summary>
    public static long SnapshotAgeSec(CouriersSnapshot snap, long nowMs) => Math.Max(0, (nowMs - snap.FetchedAtMs) / 1000);

    /// <summary>How old the courier's position is now; null without a position time.</summary>
    public static long? AgeNowSec(CourierRow c, long fetchedAtMs, long nowMs) =>
        c.HasPosition && c.PositionAgeSec is { } age ? age + Math.Max(0, (nowMs - fetchedAtMs) / 1000) : null;

    /// <summary>
    /// Both "on_shift" and "online" share the OnShift label; any state other than these three falls
    /// to Other.
    /// </summary>
    public static string StateLabel(CouriersText t, string state) => state switch
    {
        "offline" => t.State("Offline"),
        "on_shift" or "online" => t.State("OnShift"),
        _ => t.State("Other"),
    };

    /// <summary>"#12" from the live list, else the id's start.</summary>
    public static string OrderLabel(string orderId, IReadOnlyList<OrderSummary> feed, OrderDestination? dest) =>
        feed.FirstOrDefault(o => string.Equals(o.OrderId, orderId, StringComparison.OrdinalIgnoreCase))?.OrderNumber is { } n
            ? "#" + n : "#" + orderId[..Math.Min(6, orderId.Length)];

    /// <summary>
    /// The venue comes first, then couriers with a full position, then each order once; the
    /// "courier:" and "order:" prefixes keep ids of the three kinds from colliding.
    /// </summary>
    public static IReadOnlyList<CourierMapPoint> MapPoints(CouriersSnapshot snap, (double Lat, double Lng)? venue, string venueLabel,
        IReadOnlyDictionary<string, OrderDestination?> destinations, IReadOnlyList<OrderSummary> feed)
    {
        var points = new List<CourierMapPoint>();
        if (venue is { } v) points.Add(new("venue", v.Lat, v.Lng, CourierMapPoint.Kinds.Venue, venueLabel));
        foreach (var c in snap.Couriers.Where(c => c.HasPosition))
            points.Add(new("courier:" + c.Sub, c.Lat!.Value, c.Lng!.Value, CourierMapPoint.Kinds.Courier, c.Name));
        // An order is placed only when its looked-up destination has both coordinates; an order
        // with no entry, or a null one, is skipped.
        foreach (var o in snap.Couriers.SelectMany(c => c.Orders).DistinctBy(o => o.OrderId))
            if (destinations.GetValueOrDefault(o.OrderId) is { Lat: { } lat, Lng: { } lng })
                points.Add(new("order:" + o.OrderId, lat, lng, CourierMapPoint.Kinds.Order, OrderLabel(o.OrderId, feed, null)));
        return points;
    }

    /// <summary>Live delivery orders of the location a courier may be given.</summary>
    public static IReadOnlyList<OrderSummary> Assignable(IReadOnlyList<OrderSummary> orders, string locationId) =>
        orders.Where(o => o.LocationId == locationId && CourierAssignment.CanAssignCourier(o.Status, o.Source, o.OrderType, null)).ToList();
}
