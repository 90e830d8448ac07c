using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Signals;
using Garvora.Scan;
using Garvora.Sync;

namespace BrareTec.Shop;

/// <summary>
/// The shop till: the catalogue of the chosen location (barcode index and products, each loaded
/// through its loader, which may report a cached copy first and the fresh one after), the cart,
/// and the sale sent as an order action at checkout. Scans arrive as raw codes: a known barcode adds
/// its product, an in-store weighted code is refused (its price is inside the code), anything else
/// is not found. Screens draw <see cref="Ui"/> and follow <see cref="Changed"/>.
/// </summary>
public sealed class ShopController(
    OrderActionsRepository orders,
    Func<Action<IReadOnlyDictionary<string, string>>, CancellationToken, Task> barcodeLoader,
    Func<Action<IReadOnlyList<ShopItem>>, CancellationToken, Task> itemsLoader,
    Func<string> locale)
{
    private readonly Lock _gate = new();
    private IReadOnlyDictionary<string, string> _barcodes = new Dictionary<string, string>();
    private Dictionary<string, ShopItem> _items = [];
    private List<CartLine> _lines = [];
    private IReadOnlyList<ShopItem> _tiles = [];
    private bool _submitting;
    private CancellationTokenSource? _loading;
    private string? _locationId;

    public ShopUi Ui { get; private set; } = ShopUi.Empty;

    public event Action<ShopUi>? Changed;

    /// <summary>Loads the catalogue of a location (a new location starts with an empty cart); its
    /// storage prefix is not needed: a sale goes to the orders platform under the owner.</summary>
    public async Task StartAsync(string locationId, string prefix)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            _loading?.Cancel();
            _loading = cts = new CancellationTokenSource();
            _locationId = locationId;
            _barcodes = new Dictionary<string, string>();
            _items = [];
            _tiles = [];
            _lines = [];
        }
        Publish();
        await Task.WhenAll(
            barcodeLoader(index => { if (!cts.IsCancellationRequested) SetBarcodes(index); }, cts.Token),
            itemsLoader(items => { if (!cts.IsCancellationRequested) SetItems(items); }, cts.Token));
    }

    public ScanOutcome OnScan(string raw)
    {
        var code = Gtin.Clean(raw);
        ShopItem? item;
        lock (_gate)
            item = _barcodes.TryGetValue(Gtin.Key(code), out var id) && _items.TryGetValue(id, out var known) ? known : null;
        if (item is null) return Gtin.IsWeighted(code) ? new ScanOutcome.Weighted(code) : new ScanOutcome.NotFound(code);
        AddTile(item);
        return new ScanOutcome.Added(item.Name);
    }

    /// <summary>Adds one of a product (a scan or a tile).</summary>
    public void AddTile(ShopItem item)
    {
        lock (_gate)
        {
            var i = _lines.FindIndex(l => l.ItemId == item.Id);
            if (i >= 0) _lines[i] = _lines[i] with { Qty = _lines[i].Qty + 1 };
            else _lines.Add(new CartLine(item.Id, item.Name, item.Price, 1));
        }
        Publish();
    }

    /// <summary>Changes a line's quantity; at zero the line goes.</summary>
    public void ChangeQty(string itemId, int delta)
    {
        lock (_gate)
        {
            var i = _lines.FindIndex(l => l.ItemId == itemId);
            if (i < 0) return;
            var qty = _lines[i].Qty + delta;
            if (qty > 0) _lines[i] = _lines[i] with { Qty = qty };
            else _lines.RemoveAt(i);
        }
        Publish();
    }

    public void RemoveLine(string itemId)
    {
        lock (_gate) _lines.RemoveAll(l => l.ItemId == itemId);
        Publish();
    }

    public void Clear()
    {
        lock (_gate) _lines = [];
        Publish();
    }

    /// <summary>Sends the cart as a paid sale ("cash" or "card") of the location; the cart empties
    /// once the sale is applied or queued for sending.</summary>
    public async Task<SignalResult> CheckoutAsync(string method)
    {
        List<CartLine> lines;
        string? location;
        lock (_gate)
        {
            if (_submitting || _lines.Count == 0 || _locationId is null) return new SignalResult(false, "failed", null, "nothing_to_sell");
            _submitting = true;
            lines = [.. _lines];
            location = _locationId;
        }
        Publish();
        try
        {
            var id = Guid.NewGuid().ToString("N");
            var order = new JsonObject
            {
                ["orderId"] = id, ["locationId"] = location, ["source"] = "shop", ["status"] = "completed",
                ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"), ["language"] = locale(),
                ["payment"] = new JsonObject { ["method"] = method, ["paid"] = true }, ["paymentMethod"] = method,
                ["items"] = new JsonArray(lines.Select(l => (JsonNode)new JsonObject
                {
                    ["itemId"] = l.ItemId, ["name"] = l.Name, ["qty"] = l.Qty, ["price"] = l.UnitPrice,
                }).ToArray()),
                ["total"] = lines.Sum(l => l.LineTotal),
            };
            // The sale goes to the orders platform as an order action; the backend makes the order.
            var owner = await orders.Signals.OwnerIdAsync();
            if (owner is null) return new SignalResult(false, "failed", null, "signed_out");
            var result = await orders.SendAsync(owner, new OrderSummary { OrderId = id, LocationId = location! }, "sale",
                new JsonObject { ["order"] = order }, CancellationToken.None);
            if (result.Success)
                lock (_gate) _lines.RemoveAll(lines.Contains);
            return result;
        }
        finally
        {
            lock (_gate) _submitting = false;
            Publish();
        }
    }

    private void SetBarcodes(IReadOnlyDictionary<string, string> index)
    {
        var byKey = new Dictionary<string, string>();
        foreach (var (code, itemId) in index) byKey[Gtin.Key(Gtin.Clean(code))] = itemId;
        lock (_gate) _barcodes = byKey;
        Publish();
    }

    private void SetItems(IReadOnlyList<ShopItem> items)
    {
        var culture = CultureInfo.GetCultureInfo(locale());
        lock (_gate)
        {
            _items = items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
            _tiles = [.. items.OrderBy(i => i.Name, StringComparer.Create(culture, true))];
            // A line whose product is gone from the catalogue stays, at the price it was added for.
        }
        Publish();
    }

    private void Publish()
    {
        ShopUi ui;
        lock (_gate) ui = Ui = new ShopUi([.. _lines], _tiles, _submitting);
        Changed?.Invoke(ui);
    }
}
