// Part of the backend stand-in: the order processing that applies order actions, and the order
// history, couriers and customers functions.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>What the backend does with stored orders: applies the order actions the app sends
/// (users/{owner}/order-actions/{orderId}.json, merged by sync signals) to the order file and the
/// live aggregate (a closed order stays in it with its status; a till's "sale" makes the order), and answers the order history, the couriers of a
/// location and the customers directory from the stored order files.</summary>
public static class OrderActionsRoutes
{
    private static readonly string[] ClosedStatuses = ["rejected", "cancelled", "completed", "paid", "delivered"];

    public static void Map(WebApplication app, Store store, Func<string, Task> notify)
    {
        store.Written += (bucket, key) =>
        {
            var parts = key.Split('/');
            if (bucket != StorageRoutes.DataBucket(store) || parts is not ["users", var owner, "order-actions", var file]
                || !file.EndsWith(".json")) return;
            if (Apply(store, owner, file[..^5])) _ = notify(owner);
        };

        app.MapGet("/orders/history", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var q = r.Query;
            var from = DateTimeOffset.TryParse(q["from"], out var f) ? f : DateTimeOffset.MinValue;
            var to = DateTimeOffset.TryParse(q["to"], out var t) ? t : DateTimeOffset.MaxValue;
            var statuses = q["status"].ToString() is { Length: > 0 } s ? s.Split(',').ToHashSet() : null;
            var location = q["locationId"].ToString();
            var phone = Digits(q["phone"].ToString());
            if (q.ContainsKey("phone") && phone.Length < 5) return Results.BadRequest(new { error = "invalid_phone" });
            int offset = int.TryParse(q["cursor"], out var c) ? c : 0;
            int limit = Math.Clamp(int.TryParse(q["limit"], out var l) ? l : 50, 1, 200);
            var rows = StoredOrders(store, (string)caller["owner"]!)
                .Where(o => DateTimeOffset.TryParse((string?)o["createdAt"], out var at) && at >= from && at < to)
                .Where(o => location.Length == 0 || (string?)o["locationId"] == location)
                .Where(o => statuses is null || statuses.Contains((string?)o["status"] ?? "new"))
                .Where(o => phone.Length == 0 || Digits((string?)o["customer"]?["phone"]).EndsWith(phone))
                .OrderByDescending(o => (string?)o["createdAt"]).ThenBy(o => (string?)o["orderId"])
                .ToList();
            var page = new JsonArray(rows.Skip(offset).Take(limit).Select(o => (JsonNode?)new JsonObject
            {
                ["orderId"] = (string?)o["orderId"], ["orderNumber"] = (string?)o["orderNumber"],
                ["status"] = (string?)o["status"], ["orderType"] = (string?)o["orderType"],
                ["createdAt"] = (string?)o["createdAt"], ["channel"] = (string?)o["channel"] ?? "qr",
                ["source"] = (string?)o["source"], ["locationId"] = (string?)o["locationId"],
                ["total"] = Total(o), ["itemsCount"] = Lines(o).Sum(i => (int?)i["qty"] ?? (int?)i["quantity"] ?? 1),
            }).ToArray());
            return Results.Ok(new JsonObject
            {
                ["rows"] = page, ["nextCursor"] = offset + limit < rows.Count ? (offset + limit).ToString() : null,
            });
        });

        // A courier's device reports its state and position.
        app.MapPost("/courier/state", (JsonObject body, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            if ((string?)caller["role"] != "courier") return Results.StatusCode(403);
            store.Update("courier-states", d => d[(string)caller["sub"]!] = new JsonObject
            {
                ["online"] = (bool?)body["online"] ?? false, ["available"] = (bool?)body["available"] ?? true,
                ["sos"] = (bool?)body["sos"] ?? false, ["lat"] = (double?)body["lat"], ["lng"] = (double?)body["lng"],
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            return Results.NoContent();
        });

        // The couriers of a location: the owner's courier staff with their last state, and the
        // open orders each carries (here: this location's; activeOrders: all).
        app.MapGet("/couriers", (string locationId, HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var states = store.Doc("courier-states");
            var staff = store.Doc("staff");
            var open = StoredOrders(store, owner).Where(o => !ClosedStatuses.Contains((string?)o["status"])).ToList();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var list = new JsonArray(store.Doc("users").Select(u => u.Value).OfType<JsonObject>()
                .Where(u => (string?)u["owner"] == owner && (string?)u["role"] == "courier" && u["deleted"] is null)
                .Where(u => staff[(string)u["sub"]!]?["locations"] is not JsonArray locs || locs.Any(l => (string?)l == locationId))
                .Select(u =>
                {
                    var sub = (string)u["sub"]!;
                    var st = states[sub] as JsonObject;
                    var mine = open.Where(o => (string?)o["courier"]?["sub"] == sub).ToList();
                    return (JsonNode?)new JsonObject
                    {
                        ["sub"] = sub, ["name"] = (string?)u["name"], ["online"] = (bool?)st?["online"] ?? false,
                        ["available"] = (bool?)st?["available"] ?? false, ["sos"] = (bool?)st?["sos"] ?? false,
                        ["state"] = (bool?)st?["online"] == true ? "on_shift" : "offline",
                        ["lat"] = (double?)st?["lat"], ["lng"] = (double?)st?["lng"],
                        ["positionAgeSec"] = st?["at"] is { } at ? (now - (long)at) / 1000 : null,
                        ["activeOrders"] = mine.Count,
                        ["orders"] = new JsonArray(mine.Where(o => (string?)o["locationId"] == locationId).Select(o => (JsonNode?)new JsonObject
                        {
                            ["orderId"] = (string?)o["orderId"], ["inTransit"] = (string?)o["status"] == "delivering",
                            ["domain"] = $"{owner}/{locationId}",
                        }).ToArray()),
                    };
                }).ToArray());
            return Results.Ok(new JsonObject { ["couriers"] = list });
        });

        // The directory is built from the orders' customers and kept as an object the app reads.
        app.MapPost("/customers/export", (HttpRequest r) =>
        {
            if (Tokens.Caller(store, r) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            var list = new JsonArray(StoredOrders(store, owner)
                .Where(o => Digits((string?)o["customer"]?["phone"]).Length > 0)
                .GroupBy(o => Digits((string?)o["customer"]?["phone"]))
                .Select(g =>
                {
                    var last = g.OrderByDescending(o => (string?)o["createdAt"]).First();
                    var done = g.Where(o => (string?)o["status"] is not ("cancelled" or "rejected")).ToList();
                    return (JsonNode?)new JsonObject
                    {
                        ["phone"] = (string?)last["customer"]!["phone"],
                        ["displayName"] = g.Select(o => (string?)o["customer"]?["name"]).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
                        ["ordersCount"] = done.Count, ["totalSpent"] = done.Sum(Total),
                        ["lastOrderAt"] = (string?)last["createdAt"], ["source"] = "orders",
                    };
                }).ToArray());
            var key = $"users/{owner}/exports/customers.json";
            store.Put(StorageRoutes.DataBucket(store), key, Encoding.UTF8.GetBytes(new JsonObject { ["customers"] = list }.ToJsonString()),
                "application/json", null, null);
            return Results.Ok(new JsonObject { ["bucket"] = StorageRoutes.DataBucket(store), ["key"] = key });
        });
    }

    /// <summary>The lines of an order as its aggregate row lists them.</summary>
    public static JsonArray ItemIds(JsonObject order) => new(Lines(order).Select(i => (JsonNode?)new JsonObject
    {
        ["id"] = (string?)i["itemId"] ?? (string?)i["name"], ["qty"] = (decimal?)i["qty"] ?? (decimal?)i["quantity"] ?? 1,
        ["s"] = (string?)i["status"],
    }).ToArray());

    /// <summary>The order's delivery attempts or returns (made when missing).</summary>
    private static List<JsonObject> Custody(JsonObject order, string name)
    {
        if (order["delivery"] is not JsonObject d) order["delivery"] = d = [];
        if (d[name] is not JsonArray list) d[name] = list = [];
        return list.OfType<JsonObject>().ToList();
    }

    private static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    private static IEnumerable<JsonObject> Lines(JsonObject o) => (o["items"] as JsonArray ?? []).OfType<JsonObject>();

    private static decimal Total(JsonObject o) => Lines(o)
        .Where(i => (string?)i["status"] is not ("cancelled" or "rejected"))
        .Sum(i => (decimal?)i["totalPrice"] ?? ((decimal?)i["qty"] ?? (decimal?)i["quantity"] ?? 1) * ((decimal?)i["price"] ?? 0));

    /// <summary>Every stored order file of an owner ({owner}/{location}/{id}.json).</summary>
    public static IEnumerable<JsonObject> StoredOrders(Store store, string owner)
    {
        var bucket = StorageRoutes.OrdersBucket(store);
        var dir = Path.Combine(store.Dir, "objects", bucket, owner);
        if (owner.Contains("..") || !Directory.Exists(dir)) yield break;
        foreach (var path in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
        {
            var key = owner + "/" + Path.GetRelativePath(dir, path).Replace(Path.DirectorySeparatorChar, '/');
            if (store.Get(bucket, key) is { } o && JsonNode.Parse(o.Bytes) is JsonObject order) yield return order;
        }
    }

    /// <summary>Applies the actions not applied yet, in the order they were made; true when the
    /// order changed.</summary>
    public static bool Apply(Store store, string owner, string orderId)
    {
        if (store.Get(StorageRoutes.DataBucket(store), $"users/{owner}/order-actions/{orderId}.json") is not { } doc
            || JsonNode.Parse(doc.Bytes) is not JsonObject actions || (string?)actions["locationId"] is not { } location
            || location.Contains('/') || orderId.Contains('/')) return false;
        var pending = store.Update("order-actions-applied", applied =>
        {
            var done = applied[$"{owner}/{orderId}"] as JsonObject ?? [];
            var list = (actions["actions"] as JsonObject ?? []).Where(a => a.Value is JsonObject && !done.ContainsKey(a.Key))
                .OrderBy(a => (long?)a.Value!["at"] ?? 0).Select(a => (JsonObject)a.Value!.DeepClone()).ToList();
            foreach (var a in (actions["actions"] as JsonObject ?? [])) done[a.Key] = true;
            applied[$"{owner}/{orderId}"] = done.DeepClone();
            return list;
        });
        var bucket = StorageRoutes.OrdersBucket(store);
        var key = $"{owner}/{location}/{orderId}.json";
        JsonObject order;
        while (true)   // written only over the version read, so a guest's change meanwhile is kept
        {
            var file = store.Get(bucket, key);
            // A sale made at the till is a new order: stored as a guest order is.
            if (pending.Count > 0 && file is null && pending.FirstOrDefault(a => (string?)a["action"] == "sale")?["order"] is JsonObject sale)
            {
                sale["orderId"] = orderId;
                sale["locationId"] = location;
                OrdersRoutes.Place(store, owner, sale);
                return true;
            }
            if (pending.Count == 0 || file is null || JsonNode.Parse(file.Bytes) is not JsonObject read) return false;
            order = read;
            foreach (var a in pending) ApplyOne(order, a);
            order["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            if (store.Put(bucket, key, Encoding.UTF8.GetBytes(order.ToJsonString()), "application/json", file.ETag, null) is not null) break;
        }
        var status = (string?)order["status"];
        OrdersRoutes.UpdateAggregate(store, owner, rows =>
        {
            if (rows.OfType<JsonObject>().FirstOrDefault(r => (string?)r["orderId"] == orderId) is not { } row) return false;
            row["status"] = status;
            row["waiterSub"] = (string?)order["waiter"]?["sub"];
            row["waiterName"] = (string?)order["waiter"]?["name"];
            row["waiterCallActive"] = (bool?)order["waiterCall"]?["active"] ?? (bool?)row["waiterCallActive"] ?? false;
            row["updatedAt"] = order["updatedAt"]!.DeepClone();
            row["itemIds"] = ItemIds(order);
            row["totalAmount"] = Total(order);
            row["itemsCount"] = Lines(order).Where(i => (string?)i["status"] is not ("cancelled" or "rejected"))
                .Sum(i => (int?)i["qty"] ?? (int?)i["quantity"] ?? 1);
            var back = (order["delivery"]?["returns"] as JsonArray ?? []).OfType<JsonObject>().LastOrDefault(t => (string?)t["state"] == "open");
            row["custody"] = back is null ? null : new JsonObject
            {
                ["holderSub"] = (string?)back["holder"]?["sub"] ?? "", ["holderName"] = (string?)back["holder"]?["name"], ["state"] = "returning",
            };
            return true;
        });
        return true;
    }

    private static void ApplyOne(JsonObject order, JsonObject a)
    {
        var status = (string?)order["status"] ?? "new";
        var open = !ClosedStatuses.Contains(status);
        var lineIds = (a["lineIds"] as JsonArray)?.Select(n => (string?)n).ToHashSet() ?? [];
        var lines = (order["items"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        switch ((string?)a["action"])
        {
            case "accept" when status == "new":
                order["status"] = "accepted";
                foreach (var i in lines.Where(i => (string?)i["status"] is null or "new")) i["status"] = "accepted";
                break;
            case "reject" when status == "new":
                order["status"] = "rejected";
                order["rejectReason"] = (string?)a["reason"];
                order["closedAt"] = DateTimeOffset.UtcNow.ToString("O");
                break;
            case "cancel" when open:
                order["status"] = "cancelled";
                order["cancelReason"] = (string?)a["reason"];
                order["cancelledBy"] = a["cancelledBy"]?.DeepClone();
                order["closedAt"] = DateTimeOffset.UtcNow.ToString("O");
                break;
            case "dismiss_waiter":
                order["waiterCall"] = new JsonObject { ["active"] = false };
                break;
            case "take" when open:
                order["waiter"] = a["waiter"]?.DeepClone();
                break;
            case "item_status" when open:
                foreach (var i in lines.Where(i => lineIds.Contains((string?)i["lineId"]))) i["status"] = (string?)a["status"];
                break;
            case "fire_course" when open:
                foreach (var i in lines.Where(i => lineIds.Contains((string?)i["lineId"]))) i["held"] = false;
                break;
            case "prep_ahead" when open:
                foreach (var i in lines.Where(i => lineIds.Contains((string?)i["lineId"]))) i["prepAhead"] = true;
                break;
            case "awaiting_pickup" when open:
                order["status"] = "awaiting_pickup";
                break;
            // A courier already holding the delivery keeps it unless the assignment overrides.
            case "courier_assign" when open:
                var holder = (string?)order["courier"]?["sub"];
                if (holder is null || (bool?)a["override"] == true) order["courier"] = a["courier"]?.DeepClone();
                break;
            // Delivery custody: a retry closes the failed attempt; a call-back opens a return that
            // the venue receives.
            case "delivery_retry" when open:
                foreach (var t in Custody(order, "attempts").Where(t => (string?)t["state"] == "unavailable")) t["state"] = "retried";
                break;
            case "return_to_venue":
                Custody(order, "attempts").ForEach(t => t["state"] = "returned");
                Custody(order, "returns");
                ((JsonArray)((JsonObject)order["delivery"]!)["returns"]!).Add(new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N")[..8], ["state"] = "open", ["reason"] = (string?)a["reason"],
                    ["note"] = (string?)a["note"], ["holder"] = order["courier"]?.DeepClone(),
                });
                break;
            case "receive_return":
                foreach (var t in Custody(order, "returns").Where(t => (string?)t["id"] == (string?)a["returnId"])) t["state"] = "received";
                break;
            case "courier_unassign":
                order.Remove("courier");
                break;
        }
    }
}
