/*
 * Loads the stored orders of the chosen locations. LoadAsync reads the owner's orders list, keeps
 * the rows of the wanted locations, takes each order from its local copy when there is one and
 * otherwise from the orders bucket, and parses it with Parse and Number. An order with a finished
 * status is written to disk the first time it is read. Parse fills in defaults for missing fields,
 * and Number accepts either JSON numbers or numeric strings.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using BrareTec.Data;

namespace BrareTec.Analytics;

/// <summary>The stored orders of the chosen locations: the owner's orders list (the data bucket's
/// users/{owner}/orders.user.json) names them, each is read from the orders bucket
/// ({owner}/{location}/{id}.json). A finished order does not change any more, so it is kept on
/// disk under {root}/analytics and not read again.</summary>
public sealed class FinanceRepository(BusinessEnv env, DbObjectReader reader, string root)
{
    /// <summary>
    /// "rejected" is not in this list, so rejected orders are read from the bucket on every load
    /// even though they count as cancelled.
    /// </summary>
    private static readonly string[] Finished = ["closed", "completed", "delivered", "cancelled", "canceled"];

    public async Task<IReadOnlyList<FinanceOrder>> LoadAsync(List<string> locationIds, CancellationToken ct)
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        var brand = await env.Sessions.BrandAsync(ct).ConfigureAwait(false);
        // A missing list gives no rows and so an empty result.
        var list = BusinessEnv.ParseObject(await env.ReadOrNullAsync($"users/{owner}/orders.user.json", ct).ConfigureAwait(false));
        var wanted = locationIds.ToHashSet();
        var dir = Path.Combine(root, "analytics", owner);
        var orders = new List<FinanceOrder>();
        foreach (var row in (list?["orders"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // Skips rows with no id, rows for a location not asked for, and ids containing "/" or
            // "..", so the file name stays inside dir.
            if ((string?)row["orderId"] is not { Length: > 0 } id || (string?)row["locationId"] is not { } loc || !wanted.Contains(loc)
                || id.Contains('/') || id.Contains("..")) continue;
            var file = Path.Combine(dir, id + ".json");
            var text = File.Exists(file) ? await File.ReadAllTextAsync(file, ct).ConfigureAwait(false)
                : System.Text.Encoding.UTF8.GetString(await reader.ReadAsync(brand.OrdersBucket, $"{owner}/{loc}/{id}.json", ct).ConfigureAwait(false));
            // An order that cannot be parsed, or that has no readable createdAt, is skipped and is
            // not written to disk.
            if (BusinessEnv.ParseObject(text) is not { } o || Parse(o, loc) is not { } order) continue;
            // Only orders read from the bucket and already finished are saved, so any later load
            // reads them from disk.
            if (!File.Exists(file) && Finished.Contains(order.Status))
            {
                Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(file, text, ct).ConfigureAwait(false);
            }
            orders.Add(order);
        }
        return orders;
    }

    private static FinanceOrder? Parse(JsonObject o, string loc)
    {
        // Parsed with the invariant culture; the order is dropped if this fails.
        if (!DateTimeOffset.TryParse((string?)o["createdAt"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) return null;
        // Lines whose status is cancelled or rejected do not count.
        var items = (o["items"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(i => (string?)i["status"] is not ("cancelled" or "rejected")).Select(i =>
        {
            // Quantity defaults to 1 and price to 0; quantity 2 with price "4.5" gives an amount
            // of 9.
            var qty = Number(i["qty"]) ?? 1;
            return new FinanceItem((string?)i["name"] ?? "", qty, qty * (Number(i["price"]) ?? 0));
        }).ToList();
        // Missing status becomes "new" and missing order type becomes "other".
        return new FinanceOrder((string?)o["orderId"] ?? "", loc, (string?)o["status"] ?? "new", (string?)o["orderType"] ?? "other", at, items,
            (string?)o["paymentMethod"], Number(o["discount"]) ?? 0, Number(o["serviceCharge"]) ?? 0, (string?)o["waiterSub"], (string?)o["waiterName"]);
    }

    /// <summary>
    /// Strings are parsed with the invariant culture; any other kind of node gives null.
    /// </summary>
    private static double? Number(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<double>(out var d) ? d
            : v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null
        : null;
}
