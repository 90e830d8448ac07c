namespace BrareTec.Menu;

/// <summary>What a dish carries as a stock product (when dishes are products): the unit it is
/// counted in, reorder point, par level, barcode, shelf life and storage condition.</summary>
public sealed record DishProductAttrs(string Unit, double? MinQty, double? ParLevel, string? Barcode,
    int? ShelfLifeDays, string? StorageCondition)
{
    public static IReadOnlyList<string> InventoryUnits { get; } = ["pcs", "kg", "g", "l", "ml", "portion"];
    public static IReadOnlyList<string> StorageConditions { get; } = ["ambient", "cool", "chilled", "frozen"];
}
