/*
 * Reads the owner's orders and the data shown beside them. OrdersLiveList fetches the orders
 * aggregate text through a supplied delegate and saves each result in SwrOrdersStore, which can
 * later report the kept text with its age. OrdersRepository takes a fetch delegate and a peek
 * delegate, parses fresh text, and falls back to the kept text only when a read fails as a network
 * error. Single order files are downloaded from the brand's orders bucket and parsed into
 * OrderFile, accepting two shapes of order line. Locations and menu names are read from the
 * brand's API with the session's current id token sent as a bearer credential.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Orders;
using Garvora.Auth.Session;
using Garvora.Core.Cache;
using Garvora.Core.Models;
using Garvora.Core.Staff;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Orders.Data;

/// <summary>The orders aggregate text as last read, kept on disk per person.</summary>
public sealed class SwrOrdersStore(CacheStore cache)
{
    /// <summary>
    /// Every Save and Peek made without a key uses this one cache entry, so each newly saved
    /// aggregate replaces the one before it.
    /// </summary>
    private const string Key = "orders.user.json";

    public void Save(string text) => Save(Key, text);

    /// <summary>The last text and how old it is.</summary>
    public (string Text, long AgeMs)? Peek() => Peek(Key);

    /// <summary>Another orders text kept under its own key (a history page).</summary>
    public void Save(string key, string text) => cache.Write(key, text);

    /// <summary>
    /// The age runs from the entry's SavedAt to the current UTC time; an entry saved 90 seconds ago
    /// gives 90000. The result is null when nothing is cached under the key.
    /// </summary>
    public (string Text, long AgeMs)? Peek(string key) =>
        cache.Read(key) is { } c ? (c.Text, (long)(DateTimeOffset.UtcNow - c.SavedAt).TotalMilliseconds) : null;
}

/// <summary>The live orders list: the owner's aggregate read now (and kept), or the kept one.</summary>
public sealed class OrdersLiveList
{
    private readonly SwrOrdersStore _store;
    private readonly Func<CancellationToken, Task<string>> _read;

    public OrdersLiveList(SessionOrdersListAuth auth, SwrOrdersStore store, Func<CancellationToken, Task<string>> readAggregate,
        HttpClient http, ICoreLog? log = null)
    {
        Auth = auth;
        _store = store;
        _read = readAggregate;
    }

    public SessionOrdersListAuth Auth { get; }

    public async Task<string> FetchAggregateTextAsync(CancellationToken ct)
    {
        // The text is saved only after the read returns, so a read that throws leaves the previous
        // kept copy as it was.
        var text = await _read(ct).ConfigureAwait(false);
        _store.Save(text);
        return text;
    }

    /// <summary>
    /// The synchronous peek is wrapped in a completed task so it fits a Task-returning peek
    /// delegate such as the one OrdersRepository takes.
    /// </summary>
    public Task<(string Text, long AgeMs)?> PeekAggregateTextAgedAsync(CancellationToken ct) => Task.FromResult(_store.Peek());
}

/// <summary>The orders as the monitor reads them; <see cref="SyncedAtMs"/> is set when they come
/// from the kept copy.</summary>
public sealed record OrdersFeed(IReadOnlyList<OrderSummary> Orders, long? SyncedAtMs);

/// <summary>Reads the owner's orders aggregate: <c>{"orders":[…]}</c>.</summary>
public sealed class OrdersRepository(IS3Storing storage, SessionManager sessions,
    Func<CancellationToken, Task<string>> fetch, Func<CancellationToken, Task<(string Text, long AgeMs)?>> peek)
{
    /// <summary>
    /// The web defaults match camelCase JSON property names case-insensitively when OrderSummary
    /// entries are deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public IS3Storing Storage { get; } = storage;
    public SessionManager Sessions { get; } = sessions;

    /// <summary>Reads the aggregate; offline, the kept one with its time (no network and nothing
    /// kept throws).</summary>
    public async Task<OrdersFeed> LoadAsync(CancellationToken ct)
    {
        // A 404 means there is no aggregate yet and gives an empty list instead of an error. A
        // fresh read leaves SyncedAtMs null, which marks the list as not coming from the kept
        // copy.
        try { return new OrdersFeed(Parse(await fetch(ct).ConfigureAwait(false)), null); }
        catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound) { return new OrdersFeed([], null); }
        catch (Exception e) when (StorageReadFailures.Classify(e) == StorageReadFailure.Network)
        {
            // When nothing is kept, the original network exception is rethrown unchanged.
            if (await peek(ct).ConfigureAwait(false) is not { } kept) throw;
            // The save time is rebuilt from the age. With a current time of 1,000,000 ms and an
            // age of 90,000 ms, SyncedAtMs is 910,000.
            return new OrdersFeed(Parse(kept.Text), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - kept.AgeMs);
        }
    }

    /// <summary>An order's stored file ({folder}/{id}.json in the orders bucket); null when there is none.</summary>
    public async Task<OrderFile?> FetchOrderDetailsAsync(string folder, string orderId, CancellationToken ct)
    {
        var bucket = (await Sessions.BrandAsync(ct).ConfigureAwait(false)).OrdersBucket;
        // Only a missing file turns into null. Any other download failure reaches the caller.
        try { return ParseFile(await Storage.DownloadTextAsync(bucket, $"{folder}/{orderId}.json", ct).ConfigureAwait(false)); }
        catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound) { return null; }
    }

    /// <summary>Reads an order file; lines may carry qty/price (as placed) or quantity/totalPrice.</summary>
    public static OrderFile? ParseFile(string text)
    {
        // JSON that is not an object gives null. Text that is not valid JSON throws from
        // JsonNode.Parse.
        if (JsonNode.Parse(text) is not JsonObject o) return null;
        // A person is kept only when it has a non-empty sub. Otherwise the result is null.
        static OrderPerson? Person(JsonNode? n) => (string?)n?["sub"] is { Length: > 0 } sub ? new OrderPerson(sub, (string?)n["name"]) : null;
        // A line without a lineId gets "L" plus its 1-based position, so the third line becomes
        // "L3".
        var items = (o["items"] as JsonArray ?? []).OfType<JsonObject>().Select((i, n) =>
        {
            // "quantity" takes precedence over "qty", and 1 is used when neither is present. A
            // missing totalPrice is computed as quantity times price: qty 2 at price 3.5 gives 7,
            // and no price gives 0.
            var qty = (decimal?)i["quantity"] ?? (decimal?)i["qty"] ?? 1;
            return new OrderItem
            {
                LineId = (string?)i["lineId"] ?? $"L{n + 1}", ItemId = (string?)i["itemId"] ?? "",
                ItemName = (string?)i["itemName"] ?? (string?)i["name"], Quantity = qty,
                SoldByWeight = (bool?)i["soldByWeight"], TotalPrice = (decimal?)i["totalPrice"] ?? qty * ((decimal?)i["price"] ?? 0),
                Note = (string?)i["note"], GuestNo = (int?)i["guestNo"], Status = (string?)i["status"],
                Variants = (i["variants"] as JsonObject)?.ToDictionary(p => p.Key, p => (string?)p.Value ?? ""),
                Addons = (i["addons"] as JsonArray)?.Select(a => (string?)a ?? "").ToList(),
                Modifiers = (i["modifiers"] as JsonObject)?.ToDictionary(p => p.Key,
                    p => (IReadOnlyList<string>)(p.Value as JsonArray ?? []).Select(v => (string?)v ?? "").ToList()),
                InputValues = (i["inputValues"] as JsonArray)?.OfType<JsonObject>().Select(v => new OrderInputValue(
                    (string?)v["fieldId"] ?? "", (string?)v["label"], (string?)v["value"], (string?)v["fileKey"])).ToList(),
                Course = (int?)i["course"], Held = (bool?)i["held"] ?? false, HeldAt = (string?)i["heldAt"],
                PrepAhead = (bool?)i["prepAhead"] ?? false,
            };
        }).ToList();
        // The status defaults to "new". The whole parsed object is kept as Raw so fields not
        // mapped here can still be read.
        return new OrderFile
        {
            OrderId = (string?)o["orderId"], OrderNumber = (string?)o["orderNumber"], Status = (string?)o["status"] ?? "new",
            Items = items, Guests = (int?)o["guests"], Waiter = Person(o["waiter"]),
            WaiterCall = o["waiterCall"] is JsonObject c ? new OrderWaiterCall((bool?)c["active"] ?? false, (string?)c["reason"]) : null,
            Customer = o["customer"] is JsonObject g ? new OrderCustomer((string?)g["name"], (string?)g["phone"]) : null,
            Notes = (string?)o["notes"], UnconfirmedAmount = (decimal?)o["unconfirmedAmount"] ?? 0,
            Courier = Person(o["courier"]), Raw = o,
        };
    }

    /// <summary>
    /// A missing or non-array "orders" gives an empty list. Entries that deserialize to null are
    /// dropped.
    /// </summary>
    public static IReadOnlyList<OrderSummary> Parse(string text) =>
        (JsonNode.Parse(text) as JsonObject)?["orders"] is JsonArray a
            ? a.OfType<JsonObject>().Select(o => o.Deserialize<OrderSummary>(Web)).OfType<OrderSummary>().ToList()
            : [];
}

/// <summary>The locations the orders feed shows (the ones the signed-in person may see).</summary>
public sealed class LocationsRepository(IS3Storing storage, SessionManager sessions, StaffScope scope)
{
    public async Task<IReadOnlyList<LocationInfo>> LoadAsync(CancellationToken ct)
    {
        var brand = await sessions.BrandAsync(ct).ConfigureAwait(false);
        // Trimming the trailing slash joins the base and the path with exactly one slash.
        using var req = new HttpRequestMessage(HttpMethod.Get, brand.ApiBase.TrimEnd('/') + "/locations");
        req.Headers.Authorization = new("Bearer", await sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false));
        using var r = await sessions.Http.SendAsync(req, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, and nothing is returned.
        r.EnsureSuccessStatusCode();
        var o = await r.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false);
        // Entries without a non-empty id are skipped. The name falls back from displayName to name
        // to the id, and the currency defaults to "GEL".
        return (o?["locations"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(l => (string?)l["id"] is { Length: > 0 })
            .Select(l => new LocationInfo((string)l["id"]!, (string?)l["displayName"] ?? (string?)l["name"] ?? (string)l["id"]!,
                (string?)l["currency"] ?? "GEL"))
            .ToList();
    }
}

/// <summary>Names of menu items and options for order lines, read from the owner's menu (the menu
/// function): dishes by id; variant groups, variants and add-ons by id.</summary>
public sealed class MenuNamesRepository(IS3Storing storage, SessionManager sessions)
{
    public IS3Storing Storage { get; } = storage;
    public SessionManager Sessions { get; } = sessions;

    public async Task<State.MenuNames> LoadAsync(string locale, CancellationToken ct)
    {
        var brand = await Sessions.BrandAsync(ct).ConfigureAwait(false);
        // The locale is escaped because it is placed directly into the query string.
        using var req = new HttpRequestMessage(HttpMethod.Get, brand.ApiBase.TrimEnd('/') + "/menu?locale=" + Uri.EscapeDataString(locale));
        req.Headers.Authorization = new("Bearer", await Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false));
        using var r = await Sessions.Http.SendAsync(req, ct).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        var dishes = ((await r.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false))?["items"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        // The name translated for the locale wins, and the plain name is the fallback.
        static string? Name(JsonNode? n, string locale) => (string?)n?["nameTranslations"]?[locale] ?? (string?)n?["name"];
        var items = new Dictionary<string, string>();
        var options = new Dictionary<string, string>();
        // An entry is added only when it has both a non-empty id and a non-empty name. A later
        // entry with the same id overwrites an earlier one.
        void Add(Dictionary<string, string> to, JsonNode? n) { if ((string?)n?["id"] is { Length: > 0 } id && Name(n, locale) is { Length: > 0 } name) to[id] = name; }
        // Dishes fill the items map. Variant groups, their variants and add-ons all share the
        // options map, so an option id can be looked up without knowing which kind of option it
        // is.
        foreach (var d in dishes)
        {
            Add(items, d);
            foreach (var g in (d["variantGroups"] as JsonArray ?? []).OfType<JsonObject>())
            {
                Add(options, g);
                foreach (var v in g["variants"] as JsonArray ?? []) Add(options, v);
            }
            foreach (var a in d["addons"] as JsonArray ?? []) Add(options, a);
        }
        return new State.MenuNames(items, options);
    }
}
