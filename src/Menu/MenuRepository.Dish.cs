using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace BrareTec.Menu;

/// <summary>The dish editor's part: one stored dish (<see cref="DishKey"/>) read as an
/// <see cref="EditableDish"/>, a new dish written, and the dish's stock attributes.</summary>
public sealed partial class MenuRepository
{
    private static string ProductKey(string ownerId, string itemId) => $"users/{ownerId}/products/{itemId}.json";

    /// <summary>Calls back with the dish read last (if any), then with the one read now. A dish
    /// not stored yet comes from <paramref name="hint"/>. When the read fails, the last dish read or
    /// the hint stands in, marked <see cref="EditableDish.CanonUnknown"/>; with neither it throws.</summary>
    public async Task LoadDishAsync(string itemId, DishSummary? hint, Action<EditableDish> onDish, CancellationToken ct)
    {
        var delivered = false;
        var failed = await ReadDishAsync(itemId, hint, d => { delivered = true; onDish(d); }, ct).ConfigureAwait(false);
        if (delivered) return;
        if (failed is not null && hint is not null) onDish(FromSummary(hint) with { CanonUnknown = true });
        else throw failed ?? new KeyNotFoundException("dish " + itemId + " not found");
    }

    /// <summary>The dish as stored now; a failed read throws (nothing stands in for it).</summary>
    public async Task<EditableDish> LoadDishAsync(string itemId, DishSummary? hint, CancellationToken ct)
    {
        EditableDish? last = null;
        var failed = await ReadDishAsync(itemId, hint, d => last = d, ct).ConfigureAwait(false);
        return failed is null && last is not null ? last : throw failed ?? new KeyNotFoundException("dish " + itemId + " not found");
    }

    /// <summary>Reads the dish through the cache, calling back with each dish seen (a failed read's
    /// marked <see cref="EditableDish.CanonUnknown"/>); returns the read's failure, if any.</summary>
    private async Task<Exception?> ReadDishAsync(string itemId, DishSummary? hint, Action<EditableDish> onDish, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        Exception? failed = null;
        await Env.Cache.LoadAsync<EditableDish?>($"dish/{owner}/{itemId}", async c =>
        {
            try { return Read(itemId, await Env.ReadOrNullAsync(DishKey(owner, itemId), c).ConfigureAwait(false), hint); }
            catch (Exception e) when (!c.IsCancellationRequested) { failed = e; throw; }
        }, null, snap =>
        {
            if (snap.Value is not { } d) return;
            // The last dish read stands in when this read failed: what is stored now is unknown.
            onDish(snap.Failure is null ? d : d with { CanonUnknown = true });
        }, ct).ConfigureAwait(false);
        return failed;
    }

    private static EditableDish? Read(string itemId, string? text, DishSummary? hint) =>
        BrareTec.Data.BusinessEnv.ParseObject(text) is { } o ? DishCodec.FromJson(itemId, o)
        : hint is null ? null : FromSummary(hint);

    private static EditableDish FromSummary(DishSummary s) => new()
    {
        Id = s.Id, Name = s.Name, NameTranslations = s.NameTranslations, Price = s.Price, Status = s.Status,
        SortOrder = s.SortOrder, CategoryId = s.CategoryId, ImageCount = s.ImageCount, ImageVersion = s.ImageVersion,
        Stoplist = s.Stoplist, StoplistUntil = s.StoplistUntil, LocationPrices = s.LocationPrices,
    };

    /// <summary>Stores a new dish in a category.</summary>
    public async Task<SignalResult> CreateDishAsync(string categoryId, string? categoryName, JsonObject item, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        var id = (string?)item["id"] ?? throw new ArgumentException("item without id");
        var full = item.DeepClone().AsObject();
        full["categoryId"] = categoryId;
        full["categoryName"] = categoryName;
        full["updatedAt"] = Env.NowIso();
        return await SendAsync(DishKey(owner, id), full, ct).ConfigureAwait(false);
    }

    /// <summary>Stores the dish as a stock product with its attributes.</summary>
    public async Task SaveDishProductAsync(string itemId, string name, IReadOnlyDictionary<string, string> translations,
        DishProductAttrs attrs, bool trackStock, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        var r = await SendAsync(ProductKey(owner, itemId), new JsonObject
        {
            ["name"] = name,
            ["nameTranslations"] = new JsonObject(translations.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, p.Value))),
            ["trackStock"] = trackStock,
            ["unit"] = attrs.Unit,
            ["minQty"] = attrs.MinQty,
            ["parLevel"] = attrs.ParLevel,
            ["barcode"] = attrs.Barcode,
            ["shelfLifeDays"] = attrs.ShelfLifeDays,
            ["storageCondition"] = attrs.StorageCondition,
        }, ct).ConfigureAwait(false);
        if (!r.Success) throw new HttpRequestException(r.Error ?? r.Reason ?? "product not saved");
    }

    /// <summary>The dish's stock attributes; null when it is no product yet.</summary>
    public async Task<DishProductAttrs?> LoadDishProductAttrsAsync(string itemId, CancellationToken ct)
    {
        var owner = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        if (BrareTec.Data.BusinessEnv.ParseObject(await Env.ReadOrNullAsync(ProductKey(owner, itemId), ct).ConfigureAwait(false)) is not { } o)
            return null;
        return new DishProductAttrs((string?)o["unit"] ?? "pcs", (double?)o["minQty"], (double?)o["parLevel"],
            (string?)o["barcode"], (int?)o["shelfLifeDays"], (string?)o["storageCondition"]);
    }
}
