// Part of the backend stand-in: the guest ordering function, the owner's orders aggregate and the
// live websocket channel.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend;

/// <summary>Customer orders and the live channel: a placed order is stored in the orders bucket
/// ({owner}/{location}/{id}.json), its row is added to the owner's aggregate
/// (users/{owner}/orders.user.json in the data bucket), and every websocket of that owner (/ws,
/// bearer token) is told "orders.changed" (and "salon.changed" when a salon booking changes); a
/// guest's order is also queued as a push.</summary>
public static class OrdersRoutes
{
    public static void Map(WebApplication app, Store store)
    {
        var live = new ConcurrentDictionary<string, ConcurrentDictionary<WebSocket, SemaphoreSlim>>();

        app.MapPost("/public/orders", async (JsonObject body) =>
        {
            var owner = (string?)body["owner"];
            var location = (string?)body["locationId"];
            if (owner is not { Length: > 0 } || location is not { Length: > 0 } || owner.Contains('/') || location.Contains('/')
                || body["items"] is not JsonArray { Count: > 0 } items)
                return Results.BadRequest(new { error = "invalid_input" });
            var data = StorageRoutes.DataBucket(store);
            if (store.Get(data, $"users/{owner}/locations/{location}.json") is not { } profile) return Results.NotFound(new { error = "no_location" });
            // A location closed by its owner (for this channel, until its time) takes no orders.
            var channel = (string?)body["channel"] ?? "qr";
            if (JsonNode.Parse(profile.Bytes)?["pause"] is JsonObject pause && (string?)pause["mode"] == "closed"
                && (!DateTimeOffset.TryParse((string?)pause["untilAt"], out var until) || until > DateTimeOffset.UtcNow)
                && (pause["channels"] is not JsonArray { Count: > 0 } paused || paused.Any(c => (string?)c == channel)))
                return Results.Conflict(new { error = "store_paused" });
            // A location that accepts automatically takes the order at once.
            var status = (bool?)JsonNode.Parse(profile.Bytes)?["acceptance"]?["autoAccept"] == true ? "accepted" : "new";
            var id = Guid.NewGuid().ToString("N")[..12];
            var order = new JsonObject
            {
                ["orderId"] = id, ["status"] = status,
                ["orderType"] = (string?)body["orderType"] ?? "dine_in", ["source"] = "guest",
                ["locationId"] = location, ["qrCode"] = (string?)body["qrCode"], ["qrCodeName"] = (string?)body["qrCodeName"],
                ["items"] = items.DeepClone(), ["customer"] = body["customer"]?.DeepClone(),
                ["channel"] = channel, ["guests"] = (int?)body["guests"], ["notes"] = (string?)body["notes"],
                ["delivery"] = body["delivery"]?["address"] is JsonObject address ? new JsonObject { ["address"] = address.DeepClone() } : null,
            };
            var number = Place(store, owner, order);
            // The owner's people are told by push, in the shape the app's order notices read.
            PushRoutes.Queue(store, owner, null, new JsonObject
            {
                ["type"] = "order:new", ["orderId"] = id, ["orderNumber"] = number, ["locationId"] = location,
            }, null, null, "order:" + id, true);
            await NotifyAsync(live, owner);
            return Results.Ok(new JsonObject { ["orderId"] = id, ["orderNumber"] = number });
        });

        // A guest at the table calls the waiter: the order's row shows the call and its reason.
        app.MapPost("/public/orders/{owner}/{orderId}/waiter-call", async (string owner, string orderId, JsonObject body) =>
        {
            if (owner.Contains('/') || owner.Contains("..")) return Results.BadRequest();
            var found = UpdateAggregate(store, owner, rows =>
            {
                if (rows.OfType<JsonObject>().FirstOrDefault(r => (string?)r["orderId"] == orderId) is not { } row) return false;
                row["waiterCallActive"] = true;
                row["waiterCallReason"] = (string?)body["reason"] ?? "other";
                row["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
                return true;
            });
            if (!found) return Results.NotFound();
            await NotifyAsync(live, owner);
            return Results.NoContent();
        });

        OrderActionsRoutes.Map(app, store, owner => NotifyAsync(live, owner));
        SalonRoutes.Map(app, store, owner => NotifyAsync(live, owner, "salon.changed"));

        app.Map("/ws", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            if (Tokens.Caller(store, c.Request) is not { } caller) return Results.StatusCode(401);
            var owner = (string)caller["owner"]!;
            using var socket = await c.WebSockets.AcceptWebSocketAsync();
            var set = live.GetOrAdd(owner, _ => new());
            set[socket] = new SemaphoreSlim(1, 1);
            try
            {
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open)
                {
                    var r = await socket.ReceiveAsync(buffer, c.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { set.TryRemove(socket, out _); }
            return Results.Empty;
        });
    }

    /// <summary>Stores a new order (orderId and locationId set): numbered, its lines given ids, the
    /// file in the orders bucket and its row added to the owner's aggregate; returns its number.</summary>
    public static string Place(Store store, string owner, JsonObject order)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        var (id, location) = ((string)order["orderId"]!, (string)order["locationId"]!);
        var lines = (order["items"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        for (int n = 0; n < lines.Count; n++) lines[n]["lineId"] ??= $"L{n + 1}";
        int count = lines.Sum(i => (int?)i["qty"] ?? 1);
        decimal total = lines.Sum(i => ((int?)i["qty"] ?? 1) * ((decimal?)i["price"] ?? 0));
        var number = store.Update("order-numbers", d => (int)(d[owner] = ((int?)d[owner] ?? 0) + 1)!).ToString();
        order["orderNumber"] = number;
        order["createdAt"] ??= now;
        order["updatedAt"] = now;
        store.Put(StorageRoutes.OrdersBucket(store), $"{owner}/{location}/{id}.json",
            Encoding.UTF8.GetBytes(order.ToJsonString()), "application/json", null, null);
        var row = new JsonObject
        {
            ["orderId"] = id, ["orderNumber"] = number, ["status"] = (string?)order["status"], ["orderType"] = order["orderType"]?.DeepClone(),
            ["source"] = (string?)order["source"], ["locationId"] = location, ["qrCode"] = (string?)order["qrCode"],
            ["qrCodeName"] = (string?)order["qrCodeName"], ["sessionStart"] = (string?)order["createdAt"], ["updatedAt"] = now,
            ["itemsCount"] = count, ["totalAmount"] = total, ["itemIds"] = OrderActionsRoutes.ItemIds(order),
        };
        UpdateAggregate(store, owner, rows => { rows.Add(row.DeepClone()); return true; });
        return number;
    }

    /// <summary>Changes the owner's aggregate; it is rewritten only over the version read, so two
    /// changes never lose each other.</summary>
    public static bool UpdateAggregate(Store store, string owner, Func<JsonArray, bool> change)
    {
        var data = StorageRoutes.DataBucket(store);
        var key = $"users/{owner}/orders.user.json";
        while (true)
        {
            var current = store.Get(data, key);
            var aggregate = current is null ? new JsonObject() : JsonNode.Parse(current.Bytes) as JsonObject ?? [];
            if (aggregate["orders"] is not JsonArray rows) aggregate["orders"] = rows = [];
            if (!change(rows)) return false;
            aggregate["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (store.Put(data, key, System.Text.Encoding.UTF8.GetBytes(aggregate.ToJsonString()), "application/json",
                    current?.ETag, current is null ? "*" : null) is not null) return true;
        }
    }

    private static async Task NotifyAsync(ConcurrentDictionary<string, ConcurrentDictionary<WebSocket, SemaphoreSlim>> live, string owner,
        string type = "orders.changed")
    {
        if (!live.TryGetValue(owner, out var set)) return;
        var message = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type }.ToJsonString());
        // One message at a time per socket: two orders placed together must not send at once.
        foreach (var (socket, gate) in set)
        {
            await gate.WaitAsync();
            try { await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { set.TryRemove(socket, out _); }
            finally { gate.Release(); }
        }
    }
}
