using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using Garvora.Core.Data;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace BrareTec.Screens.Menu;

/// <summary>Вкладка меню: категории с блюдами, ценой и стоп-листом, а также свои подменю.
/// Правки сначала ложатся в кэш и откатываются, если запись не удалась.</summary>
public sealed class MenuController(HomeScreen home)
{
    private HomeScreen _home = home;

    private IReadOnlyList<CategorySummary> _categories = [];
    public IReadOnlyList<CategorySummary> Categories => _categories;

    // номенклатура склада для привязки блюда к продукту
    public IReadOnlyList<(string Id, string Name)> Products { get; private set; } = [];

    // свои подменю. SelectedMenuId - выбранное подменю на экране блюд; PickMode - тап блюда
    // отмечает его для выбранного подменю (галочки)
    private IReadOnlyList<CustomMenu> _customMenus = [];
    public IReadOnlyList<CustomMenu> CustomMenus => _customMenus;
    public string? SelectedMenuId { get; private set; }
    public bool PickMode { get; private set; }
    public HashSet<string> PickSelection { get; private set; } = [];

    /// <summary>Явные загрузка/ошибка списка: плитка читает их при Changed и перерисовывает
    /// список.</summary>
    public bool Loading { get; private set; }

    public string? Error { get; private set; }

    public event Action? Changed;

    private BusinessSession S => _home.Session;

    public CustomMenu? SelectedMenu =>
        _customMenus.FirstOrDefault(m => m.Id == SelectedMenuId);

    /// <summary>Режим перечня блюд за продукты - из настроек аккаунта.</summary>
    public bool DishesAreProducts => S.AccountInfo?.DishesAreProducts ?? false;

    private void Raise() => Changed?.Invoke();

    private void OnUi(Action a) => _home.Dispatcher.Invoke(a);

    public async Task RefreshAsync()
    {
        Loading = true;
        Raise();
        await Task.WhenAll(LoadCategoriesAsync(), LoadCustomMenusAsync());
    }

    /// <summary>Снимки могут прийти не из UI-потока: обработчик целиком заворачиваем в OnUi,
    /// чтобы присваивание _categories и Raise() шли через Dispatcher.</summary>
    private async Task LoadCategoriesAsync()
    {
        try
        {
            await S.Menu.LoadCategoriesAsync(snap => OnUi(() =>
            {
                // снимок с ошибкой и без категорий не затирает показанный список
                if (snap.Failure is not { } || snap.Value.Count > 0)
                    _categories = snap.Value;
                Error = snap.Failure is { } failure ? ReadFailures.Text(failure) : null;
                Raise();
            }), S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Error = ReadFailures.Text(e);
        }
        Loading = false;
        Raise();
    }

    private async Task LoadCustomMenusAsync()
    {
        try
        {
            await S.Menu.LoadCustomMenusAsync(snap => OnUi(() =>
            {
                if (snap.Failure is not { } || snap.Value.Count > 0)
                    _customMenus = snap.Value;
                Raise();
            }), S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            S.Log.Warn("menu", "не удалось прочитать свои меню", e);
        }
    }

    public async Task LoadProductsAsync()
    {
        try
        {
            await S.Menu.LoadProductsAsync(snap => OnUi(() =>
            {
                if (snap.Failure is not { } || snap.Value.Count > 0)
                    Products = snap.Value;
                Raise();
            }), S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            S.Log.Warn("menu", "не удалось прочитать продукты склада", e);
        }
    }

    /// <summary>Блюдо по id из кэша категорий - без копии модели на каждый экран.</summary>
    public DishSummary? FindDish(string itemId) =>
        _categories.SelectMany(c => c.Items).FirstOrDefault(d => d.Id == itemId);

    /// <summary>Действует ли сейчас стоп-лист блюда.</summary>
    public bool IsStoplisted(bool stoplist, string until) =>
        MenuAvailability.IsStoplisted(stoplist, until, S.Env.Clock.GetUtcNow());

    /// <summary>Пресеты окончания стоп-листа (до конца дня / завтра) - по поясу выбранного
    /// заведения.</summary>
    public string StoplistEod() =>
        MenuFormat.StoplistEod(S.Selected?.Timezone, S.Env.Clock.GetUtcNow());

    public string StoplistTomorrow() =>
        MenuFormat.StoplistTomorrow(S.Selected?.Timezone, S.Env.Clock.GetUtcNow());

    /// <summary>Сохранение формы блюда: оптимистично в кэш до ответа (новое блюдо встаёт в
    /// конец категории), при ошибке - откат и плашка.</summary>
    public async Task<SignalResult> SaveDishAsync(EditableDish? original, EditableDish edited, string categoryId)
    {
        // блюдо без достоверной серверной копии не пишем
        if (original is not null && original.CanonUnknown)
        {
            var noCode = Failed(BusinessStrings.NoNetwork);
            _home.ToastResult(noCode);
            return noCode;
        }
        var before = _categories;
        _categories = WithDish(_categories, edited, categoryId, original is null);
        Raise();
        var result = await Guard(async () =>
        {
            if (original is null)
            {
                var catName = before.FirstOrDefault(c => c.Id == categoryId)?.Name;
                return await S.Menu.CreateDishAsync(
                    categoryId, catName, DishCodec.ToMenuItemJson(edited, S.Env.NowIso()), S.Life);
            }
            return await WriteDishAsync(original, edited, categoryId);
        });
        Settle(result, before);
        return result;
    }

    /// <summary>Запись блюда: при наличии сырого серверного документа - только дельта
    /// (пустая - no-op); <paramref name="original"/> без Raw пишется полной заменой.</summary>
    private async Task<SignalResult> WriteDishAsync(
        EditableDish original, EditableDish edited, string categoryId)
    {
        if (original.Raw is null)
            return await S.Menu.UpdateDishFullAsync(categoryId, edited.Id,
                DishCodec.ToMenuItemJson(edited, S.Env.NowIso(), original), S.Life);

        var delta = DishCodec.Delta(original, edited);
        return delta.Count == 0
            ? new SignalResult(true, "success")
            : await S.Menu.UpdateDishDeltaAsync(categoryId, edited.Id, delta, S.Life);
    }

    /// <summary>Вкладка склада блюда: сохранение привязки к продукту; ошибка показывается
    /// плашкой.</summary>
    public async Task SaveDishProductAsync(EditableDish dish, DishProductAttrs attrs)
    {
        try
        {
            await S.Menu.SaveDishProductAsync(dish.Id, dish.Name, dish.NameTranslations, attrs, dish.TrackStock, S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _home.Toast(BusinessStrings.TabStock + ": " + ReadFailures.Text(e));
        }
    }

    /// <summary>Складские атрибуты блюда; null - не прочиталось.</summary>
    public async Task<DishProductAttrs?> LoadDishProductAttrsAsync(string itemId)
    {
        try { return await S.Menu.LoadDishProductAttrsAsync(itemId, S.Life); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>Свежая загрузка блюда для записи: годится только достоверная копия,
    /// иначе null.</summary>
    private async Task<EditableDish?> LoadForWriteAsync(string itemId)
    {
        EditableDish? full = null;
        await S.Menu.LoadDishAsync(itemId, FindDish(itemId), d => full = d, S.Life);
        return full is { CanonUnknown: false } ? full : null;
    }

    // быстрый 86 со списка: запись на полном блюде, в UI - только строка кэша.
    public Task<SignalResult> Set86Async(DishSummary dish, bool stoplist, string until) =>
        QuickEditAsync(dish,
            d => d with { Stoplist = stoplist, StoplistUntil = until },
            s => s with { Stoplist = stoplist, StoplistUntil = until });

    public Task<SignalResult> SetPriceAsync(DishSummary dish, double price) =>
        QuickEditAsync(dish,
            d => d with { Price = price },
            s => s with { Price = price });

    private async Task<SignalResult> QuickEditAsync(DishSummary dish,
        Func<EditableDish, EditableDish> edit, Func<DishSummary, DishSummary> patch)
    {
        var before = _categories;
        _categories = MapDish(_categories, dish.Id, patch);
        Raise();
        var result = await Guard(async () =>
        {
            var full = await LoadForWriteAsync(dish.Id);
            if (full is null)
                return Failed(BusinessStrings.NoNetwork);
            return await WriteDishAsync(full, edit(full), dish.CategoryId ?? full.CategoryId ?? "");
        });
        Settle(result, before);
        return result;
    }

    /// <summary>Удаление блюда: сразу из кэша, при ошибке записи - откат.</summary>
    public async Task DeleteDishAsync(string categoryId, string itemId)
    {
        var before = _categories;
        _categories = _categories.Select(c => c with
        {
            Items = c.Items.Where(d => d.Id != itemId).ToList()
        }).ToList();
        Raise();
        var result = await Guard(() => S.Menu.DeleteDishAsync(categoryId, itemId, S.Life));
        Settle(result, before);
    }

    /// <summary>Порядок блюда стрелками: смена с соседом, затем перенумерация категории шагом 10;
    /// пишутся только блюда, у которых sort_order изменился. Худший результат записи
    /// откатывает категорию целиком.</summary>
    public async Task MoveDishAsync(string categoryId, string itemId, bool up)
    {
        var cat = _categories.FirstOrDefault(c => c.Id == categoryId);
        if (cat is null) return;
        var items = cat.Items.ToList();
        var idx = items.FindIndex(d => d.Id == itemId);
        if (idx < 0) return;
        var to = up ? idx - 1 : idx + 1;
        if (to < 0 || to >= cat.Items.Count) return;
        (items[idx], items[to]) = (items[to], items[idx]);
        var renumbered = items.Select((d, i) => (d, sort: i * 10)).ToList();
        var before = _categories;
        _categories = _categories.Select(c => c.Id != categoryId ? c : c with
        {
            Items = renumbered.Select(x => x.d with { SortOrder = x.sort }).ToList()
        }).ToList();
        Raise();
        var results = new List<SignalResult>();
        foreach (var (d, sort) in renumbered)
            if (d.SortOrder != sort)
                results.Add(await Guard(() => S.Menu.SetSortOrderAsync(categoryId, d.Id, sort, S.Life)));
        if (results.Count > 0)
            Settle(SignalResults.Worst(results), before);
    }

    /// <summary>Перенос блюда в другую категорию: кэш оптимистично, блюдо встаёт в конец
    /// целевой категории.</summary>
    public async Task MoveDishToCategoryAsync(string itemId, string sourceCategoryId,
        CategorySummary target)
    {
        var cats = _categories;
        var moved = cats.FirstOrDefault(c => c.Id == sourceCategoryId)?.Items
            .FirstOrDefault(d => d.Id == itemId);
        if (moved is not null)
        {
            _categories = cats.Select(c =>
            {
                if (c.Id == sourceCategoryId)
                    return c with { Items = c.Items.Where(d => d.Id != itemId).ToList() };
                if (c.Id == target.Id)
                    return c with
                    {
                        Items = c.Items.Concat(new[]
                            { moved with { CategoryId = target.Id } }).ToList()
                    };
                return c;
            }).ToList();
            Raise();
        }
        var result = await Guard(() => S.Menu.MoveDishToCategoryAsync(
            itemId, sourceCategoryId, target.Id, target.Name, target.NameTranslations, S.Life));
        Settle(result, cats);
    }

    /// <summary>Создание новой категории: имя (+переводы) и sort_order.
    /// Сортировка: макс sort_order категорий (кроме "без категории") + 1.</summary>
    public async Task CreateCategoryAsync(string name,
        IReadOnlyDictionary<string, string>? translations)
    {
        var id = MenuFormat.NewId("cat", S.Env.NowMs());
        var max = _categories
            .Where(c => c.Id != "__uncategorized__" && c.SortOrder != int.MaxValue)
            .Max(c => (int?)c.SortOrder) ?? 0;
        var sort = max + 1;

        var before = _categories;
        _categories = [.. _categories, new CategorySummary(id, name, translations, sort)];
        _categories = _categories.OrderBy(c => c.SortOrder).ToList();
        Raise();

        var result = await Guard(() =>
            S.Menu.CreateCategoryAsync(id, name, translations, sort, S.Life));
        Settle(result, before);
    }

    /// <summary>Переименование категории (имя и переводы).</summary>
    public async Task RenameCategoryAsync(string id, string name,
        IReadOnlyDictionary<string, string>? translations)
    {
        var before = _categories;
        _categories = _categories.Select(c => c.Id == id
            ? c with { Name = name, NameTranslations = translations } : c).ToList();
        Raise();

        var result = await Guard(() =>
            S.Menu.RenameCategoryAsync(id, name, translations, S.Life));
        Settle(result, before);
    }

    /// <summary>Удаление категории: вместе с её блюдами уходит из списка.</summary>
    public async Task DeleteCategoryAsync(string id)
    {
        var before = _categories;
        _categories = _categories.Where(c => c.Id != id).ToList();
        Raise();

        var result = await Guard(() => S.Menu.DeleteCategoryAsync(id, S.Life));
        Settle(result, before);
    }

    /// <summary>Порядок категории: новое значение sort_order, в кэше оптимистично.</summary>
    public async Task MoveCategoryAsync(string id, int newSortOrder)
    {
        var before = _categories;
        _categories = _categories.Select(c => c.Id == id ? c with { SortOrder = newSortOrder } : c)
            .OrderBy(c => c.SortOrder).ToList();
        Raise();

        var result = await Guard(() =>
            S.Menu.SetCategorySortOrderAsync(id, newSortOrder, S.Life));
        Settle(result, before);
    }

    /// <summary>Фото категории: загрузка файла, затем привязка его к категории.</summary>
    public async Task SetCategoryImageAsync(string categoryId, byte[] bytes, string ext)
    {
        (string HashCode, long Version) up;
        try
        {
            up = await S.Images.UploadCategoryOriginalAsync(categoryId, bytes, ext, S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _home.ToastResult(Failed(ReadFailures.Text(e)));
            return;
        }
        var before = _categories;
        // ImageVersion нового файла - для пути кэша картинки плитки
        _categories = _categories.Select(c => c.Id == categoryId
            ? c with { ImageCount = 1, ImageVersion = up.Version } : c).ToList();
        Raise();
        var result = await Guard(() =>
            S.Menu.SetCategoryImageAsync(categoryId, up.HashCode, S.Life));
        Settle(result, before);
    }

    /// <summary>Выбор подменю: повторный тап снимает его (ресет в "Все").</summary>
    public void SelectCustomMenu(string? id)
    {
        SelectedMenuId = id == SelectedMenuId ? null : id;
        PickMode = false;
        Raise();
    }

    /// <summary>Создать подменю: пустой список блюд + createdAt; новое подменю сразу
    /// выбрано.</summary>
    public async Task CreateCustomMenuAsync(string name)
    {
        var id = MenuFormat.NewId("cm", S.Env.NowMs());
        int? max = _customMenus.Max(m => (int?)m.SortOrder.GetValueOrDefault());
        var sort = (max ?? 0) + 1;
        var menu = new CustomMenu
        {
            Id = id,
            Name = name.Trim(),
            SortOrder = sort,
            Raw = new JsonObject { ["createdAt"] = S.Env.NowIso() }
        };
        SelectedMenuId = id;
        await SaveMenusAsync([.. _customMenus, menu]);
    }

    /// <summary>Переименование / порядок подменю - по карточке.</summary>
    public Task SaveCustomMenuAsync(CustomMenu menu)
    {
        return SaveMenusAsync(_customMenus.Select(m => m.Id == menu.Id ? menu : m).ToList());
    }

    /// <summary>Удалить подменю; если оно было выбрано - выбор снимается.</summary>
    public Task DeleteCustomMenuAsync(string id)
    {
        if (SelectedMenuId == id) { SelectedMenuId = null; PickMode = false; }
        return SaveMenusAsync(_customMenus.Where(m => m.Id != id).ToList());
    }

    /// <summary>Режим перечня: галочки изначально у блюд подменю.</summary>
    public void EnterPickMode()
    {
        var sel = SelectedMenu;
        if (sel is null) return;
        PickMode = true;
        PickSelection = [.. sel.ItemIds];
        Raise();
    }

    public void TogglePick(string itemId)
    {
        if (!PickSelection.Remove(itemId)) PickSelection.Add(itemId);
        Raise();
    }

    /// <summary>Сохранить перечень выбранного подменю.</summary>
    public async Task DonePickAsync()
    {
        PickMode = false;
        var id = SelectedMenuId;
        if (id is null) { Raise(); return; }
        // порядок сохраняется: уже входящие - на местах, новые - в хвост
        var current = SelectedMenu?.ItemIds ?? [];
        var sel = current.Where(PickSelection.Contains)
            .Concat(PickSelection.Where(x => !current.Contains(x))).ToList();
        await SaveMenusAsync(_customMenus.Select(m => m.Id == id ? m with { ItemIds = sel } : m)
            .ToList());
    }

    /// <summary>Записать список подменю целиком; при ошибке - откат кэша.</summary>
    private async Task SaveMenusAsync(IReadOnlyList<CustomMenu> next)
    {
        var before = _customMenus;
        _customMenus = next;
        Raise();
        var r = await Guard(() => S.Menu.SaveCustomMenusAsync(next, S.Life));
        if (!r.Success)
        {
            _customMenus = before;
            // выбранного подменю в откатанном списке нет - снимаем выбор
            var sel = SelectedMenuId;
            if (sel is not null && before.All(m => m.Id != sel)) SelectedMenuId = null;
            Raise();
        }
        _home.ToastResult(r);
    }

    private void Settle(SignalResult r, IReadOnlyList<CategorySummary> before)
    {
        if (!r.Success)
        {
            _categories = before;
            Raise();
        }
        _home.ToastResult(r);
    }

    private static SignalResult Failed(string reason) => new(false, "failed", Reason: reason);

    private static async Task<SignalResult> Guard(Func<Task<SignalResult>> write)
    {
        try
        {
            return await write();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return Failed(ReadFailures.Text(e));
        }
    }

    private static IReadOnlyList<CategorySummary> MapDish(
        IReadOnlyList<CategorySummary> cats, string itemId, Func<DishSummary, DishSummary> patch)
    {
        return cats.Select(c => c.Items.Any(d => d.Id == itemId) ? c with
        {
            Items = c.Items.Select(d => d.Id == itemId ? patch(d) : d).ToList()
        } : c).ToList();
    }

    private static IReadOnlyList<CategorySummary> WithDish(
        IReadOnlyList<CategorySummary> cats, EditableDish d, string categoryId, bool isNew)
    {
        if (!isNew)
            return MapDish(cats, d.Id, s => s with
            {
                Name = d.Name, NameTranslations = d.NameTranslations, Price = d.Price,
                Status = d.Status, ImageCount = d.ImageCount,
                ImageVersion = d.ImageVersion,
                Stoplist = d.Stoplist, StoplistUntil = d.StoplistUntil
            });

        var row = new DishSummary(d.Id, d.Name, d.NameTranslations, d.Price,
            d.Status, d.SortOrder, categoryId, d.ImageCount, d.ImageVersion,
            d.Stoplist, d.StoplistUntil);
        return cats.Select(c => c.Id != categoryId ? c : c with
        {
            Items = [.. c.Items, row]
        }).ToList();
    }

}
