using System.Text.Json.Nodes;

namespace BrareTec.Shop;

/// <summary>A product that can be sold: its menu item id, name and unit price.</summary>
public sealed record ShopItem(string Id, string Name, double Price);

/// <summary>A cart line: one product and how many.</summary>
public sealed record CartLine(string ItemId, string Name, double UnitPrice, int Qty)
{
    public double LineTotal => UnitPrice * Qty;
}

/// <summary>What the shop screen shows: the cart, the products for manual adding, and whether a
/// sale is being sent.</summary>
public sealed record ShopUi(IReadOnlyList<CartLine> Lines, IReadOnlyList<ShopItem> Tiles, bool Submitting)
{
    public static readonly ShopUi Empty = new([], [], false);

    public double Total => Lines.Sum(l => l.LineTotal);
}

/// <summary>How a scan ended.</summary>
public abstract record ScanOutcome
{
    public sealed record Added(string Name) : ScanOutcome;
    public sealed record NotFound(string Code) : ScanOutcome;
    /// <summary>An in-store weighted-item code: its price is in the code, it is added by hand.</summary>
    public sealed record Weighted(string Code) : ScanOutcome;
}

/// <summary>The shop scanner's settings, kept in one small JSON file.</summary>
public sealed class ShopScannerPrefs(string path)
{
    /// <summary>Fixed-scanner mode: the camera gets most of the screen and the screen stays on.</summary>
    public bool FixedMode
    {
        get
        {
            try { return File.Exists(path) && (bool?)JsonNode.Parse(File.ReadAllText(path))?["fixedMode"] == true; }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException) { return false; }
        }
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, new JsonObject { ["fixedMode"] = value }.ToJsonString());
        }
    }
}
