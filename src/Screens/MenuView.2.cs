/*
 * Shows a location's menu as category headers, each followed by its dish rows, and lets the user
 * edit dishes, mark them 86, and fill custom menus with dishes. A MenuController holds the data
 * and raises Changed. Render then rebuilds the header strip (picker bar or search row, custom-menu
 * chips, menu actions, error banner) and calls RenderList, which rebuilds the whole list from
 * Display's filtered categories. Typing in search reruns only RenderList. Dialog helpers collect
 * input and pass it to the controller's async methods. Search and location subscriptions live only
 * between Loaded and Unloaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrareTec.Common;
using BrareTec.Menu;
using BrareTec.Screens.Menu;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace BrareTec.Screens;

/// <summary>Вкладка «Меню» — категории с блюдами, «86» и выбор блюд для кастомного меню.</summary>
public sealed class MenuView : UserControl, IRefreshable
{
    private readonly HomeScreen _home;
    private readonly DockPanel _root = new();
    private readonly MenuController _menu;
    /// <summary>
    /// Text changes reach RenderList through the property descriptor hooked in Loaded, not through
    /// an event on the box.
    /// </summary>
    private readonly SearchBox _search = new SearchBox { Placeholder = BusinessStrings.Search }.TestId("menu-search");
    /// <summary>
    /// Visible only in pick mode, where it replaces the search row, chips and menu actions.
    /// </summary>
    private readonly Border _pickHeader = new() { Padding = new(16, 10, 16, 10) };   // переключатель пикера
    private readonly ContentControl _chips = new();                                  // чипы кастомных меню
    private readonly ContentControl _menuActions = new();                            // edit/add dishes
    private readonly ContentControl _banner = new();                                 // ошибка
    /// <summary>
    /// Holds one of three things: a LoadingBox, an EmptyState, or the reused _list scroll viewer.
    /// </summary>
    private readonly ContentControl _listHost = new();                               // loading/empty/list
    private readonly ScrollViewer _list = new ScrollViewer
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    }.TestId("menu-list");
    /// <summary>
    /// Kept as a field so Render can collapse the search row in pick mode.
    /// </summary>
    private readonly UIElement _searchRow;
    /// <summary>
    /// Id of the location the menu was last loaded for. OnLocations compares against it so that a
    /// LocationsChanged event with the same selection only re-renders and does not reload.
    /// </summary>
    private string? _locationId;

    public MenuView(HomeScreen home)
    {
        _home = home;
        _menu = new MenuController(home);
        _pickHeader.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");

        // Ряд поиска: поле поиска и кнопка «Добавить категорию» справа.
        var addCategory = Ux.Button("＋ " + BusinessStrings.AddCategory, "add-category",
            () => _ = AddCategoryAsync(), ButtonKind.Normal, true);
        addCategory.Margin = new(8, 0, 0, 0);
        _search.MinWidth = 240;
        _searchRow = new Border
        {
            Padding = new(12, 8, 12, 8),
            Child = Ux.Split(_search, addCategory),
        };
        // AddValueChanged on a descriptor holds a strong reference to the handler, so the same
        // handler must be removed in Unloaded or the control stays referenced.
        var searchText = DependencyPropertyDescriptor.FromProperty(SearchBox.TextProperty, typeof(SearchBox));
        // Stored in one variable so that Loaded and Unloaded add and remove the same delegate
        // instance.
        EventHandler onSearch = (_, _) => RenderList();

        // Шапка сверху, ниже — список.
        var top = new StackPanel { Children =
        {
            _pickHeader, _searchRow, _chips, _menuActions, _banner,
        } };
        // The top stack docks to the top. _listHost is added last, so the DockPanel's default
        // last-child fill gives it the remaining height.
        DockPanel.SetDock(top, Dock.Top);
        _root.Children.Add(top);
        _root.Children.Add(_listHost);
        Content = _root;

        // Attached once for the control's lifetime, unlike the search and location handlers, which
        // follow Loaded and Unloaded.
        _menu.Changed += Render;
        // Calling OnLocations right after subscribing catches a location switch made while the tab
        // was unloaded.
        Loaded += (_, _) => { searchText.AddValueChanged(_search, onSearch); S.LocationsChanged += OnLocations; OnLocations(); };
        Unloaded += (_, _) => { searchText.RemoveValueChanged(_search, onSearch); S.LocationsChanged -= OnLocations; };

        // The id is recorded before the first refresh, so the OnLocations call on Loaded reloads
        // only if the selection has changed since then.
        _locationId = S.Selected?.Id;
        Render();
        _ = _menu.RefreshAsync();
    }

    /// <summary>
    /// Every session-dependent value (locale, selected location, owner, menu URLs) is read through
    /// _home, so it always reflects the current session object.
    /// </summary>
    private Business.Session.BusinessSession S => _home.Session;
    private string Locale => S.Locale;
    /// <summary>
    /// A null Text counts as an empty query, so Display can call Trim without a null check.
    /// </summary>
    private string Query => _search.Text ?? "";

    // ── реактив ────────────────────────────────────────────────────────────────

    /// <summary>Живое обновление при каждом входе во вкладку: меню догружается,
    /// только если оно ещё пусто.</summary>
    public void Refresh()
    {
        // An already loaded menu is not refetched on tab entry; only an empty one triggers
        // RefreshAsync.
        if (_menu.Categories.Count == 0) _ = _menu.RefreshAsync();
    }

    private void OnLocations()
    {
        // The check and the render are queued on the UI dispatcher, so they run on the UI thread
        // after the event returns.
        Dispatcher.BeginInvoke(() =>
        {
            // Comparison by id: going from no selection to no selection (null to null) counts as
            // unchanged.
            if (S.Selected?.Id != _locationId)
            {
                _locationId = S.Selected?.Id;
                _ = _menu.RefreshAsync();
            }
            // Re-renders even without a reload, because prices use the selected location's
            // currency and thumbnails use its S3 prefix.
            Render();
        });
    }

    // ── отрисовка ──────────────────────────────────────────────────────────────

    private void Render()
    {
        var pick = _menu.PickMode;
        var sel = _menu.SelectedMenu;

        // In pick mode only the picker bar shows; the banner and list stay visible in both modes.
        _pickHeader.Visibility = pick ? Visibility.Visible : Visibility.Collapsed;
        _searchRow.Visibility = pick ? Visibility.Collapsed : Visibility.Visible;
        _chips.Visibility = _menuActions.Visibility = pick ? Visibility.Collapsed : Visibility.Visible;

        if (pick)
        {
            // With no selected custom menu the header shows an empty name, followed by the
            // selection count.
            var name = sel is null ? "" : Localize.Localized(sel.Name, sel.NameTranslations, Locale);
            var done = Ux.Button(BusinessStrings.Done, "pick-done",
                () => _ = _menu.DonePickAsync(), ButtonKind.Primary, true);
            _pickHeader.Child = Ux.Split(
                Ux.Column(2,
                    Ux.Text(BusinessStrings.PickDishes, "Garvora.Text.Body", null, true, true),
                    Ux.Muted($"{name} · {_menu.PickSelection.Count} {BusinessStrings.SelectedCount}")),
                done);
        }
        else
        {
            // The chips are rebuilt on every render, so the active chip follows SelectedMenuId.
            _chips.Content = CustomMenuChips();
            // The Pick dishes and Edit actions exist only while a custom menu is selected.
            if (sel != null)
            {
                var pickDishes = Ux.Button("＋ " + BusinessStrings.PickDishes, "pick-dishes",
                    _menu.EnterPickMode, ButtonKind.Normal, true);
                var editMenu = Ux.Button("✎ " + BusinessStrings.Edit, "edit-custom-menu",
                    () => _ = EditCustomMenuAsync(sel), ButtonKind.Normal, true);
                editMenu.Margin = new(8, 0, 0, 0);
                _menuActions.Content = new Border
                {
                    Padding = new(12, 4, 12, 4),
                    Child = Ux.Row(pickDishes, editMenu),
                };
            }
            else
            {
                _menuActions.Content = null;
            }
        }

        // The banner appears whenever Error is non-null. Its command retries by calling
        // RefreshAsync again.
        _banner.Content = _menu.Error is { } err
            ? new StateBanner
            {
                Kind = StateBannerKind.Error,
                Text = err,
                Command = new RelayCommand(() => _ = _menu.RefreshAsync()),
            }
            : null;

        RenderList();
    }

    private UIElement CustomMenuChips()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        // The "All dishes" chip is active exactly when no custom menu is selected. Clicking it
        // selects null.
        strip.Children.Add(Ux.Chip(BusinessStrings.AllDishes,
            _menu.SelectedMenuId is null, "chip-all",
            () => _menu.SelectCustomMenu(null)));
        foreach (var cm in _menu.CustomMenus)
        {
            // The id is copied to a local, so the chip's click lambda selects this menu's id.
            var id = cm.Id;
            var n = Localize.Localized(cm.Name, cm.NameTranslations, Locale);
            // A menu whose localized name is blank is labelled with an em dash so the chip still
            // has visible text.
            strip.Children.Add(Ux.Chip(string.IsNullOrWhiteSpace(n) ? "—" : n,
                _menu.SelectedMenuId == id, "chip-" + cm.Id,
                () => _menu.SelectCustomMenu(id)));
        }
        // «＋ Меню» — в конце ряда чипов, минимум 40 в высоту, справа и снизу зазор 6.
        var newBtn = Ux.Button("＋ " + BusinessStrings.CustomMenu, "chip-new-custom-menu",
            () => _ = CreateCustomMenuAsync(), ButtonKind.Normal, true);
        newBtn.MinHeight = 40;
        newBtn.Margin = new(0, 0, 6, 6);
        strip.Children.Add(newBtn);
        return new ScrollViewer
        {
            Content = strip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new(12, 2, 12, 2),
        };
    }

    /// <summary>Список отрисовки = категории, отфильтрованные поиском; вне пикера при
    /// выбранном кастомном меню остаются только его блюда, а категории без них
    /// пропадают.</summary>
    private IReadOnlyList<CategorySummary> Display()
    {
        // Two filters are applied in order: the search query first, then the selected custom menu.
        // A category survives only if both leave it something to show.
        var cats = _menu.Categories;
        var q = Query.Trim();
        if (q.Length > 0)
        {
            cats = [.. cats.Select(c =>
            {
                var items = c.Items.Where(d =>
                        Has(d.Name, q) || Has(Localize.Localized(d.Name, d.NameTranslations, Locale), q))
                    .ToList();
                var cn = Localize.Localized(c.Name, c.NameTranslations, Locale);
                // A category whose localized name matches is kept whole. Otherwise it keeps only
                // the dishes whose raw or localized name matches, or it is dropped. Example: query
                // "sou" keeps all dishes of "Soups", and reduces "Starters" with Soup and Salad to
                // just Soup.
                return Has(cn, q) ? c : items.Count > 0 ? c with { Items = items } : null;
            }).OfType<CategorySummary>()];
        }

        var sel = _menu.SelectedMenu;
        // In pick mode the custom-menu filter is skipped, so every dish can be ticked, including
        // ones not yet in the menu.
        if (_menu.PickMode || sel == null) return cats;
        // The menu's item ids go into a set so each dish lookup is constant time.
        var ids = sel.ItemIds.ToHashSet();
        return [.. cats.Select(c =>
        {
            var items = c.Items.Where(d => ids.Contains(d.Id)).ToList();
            // Categories that contain none of the menu's dishes disappear instead of showing as
            // empty headers.
            return items.Count > 0 ? c with { Items = items } : null;
        }).OfType<CategorySummary>()];
    }

    private static bool Has(string text, string q)
        => text.Contains(q, StringComparison.CurrentCultureIgnoreCase);

    private void RenderList()
    {
        // The spinner shows only for a first load. During a reload with data already present, the
        // old list stays on screen.
        if (_menu.Loading && _menu.Categories.Count == 0)
        {
            _listHost.Content = new LoadingBox();
            return;
        }
        var cats = Display();
        // One empty state covers both a menu with no categories and a search or custom-menu filter
        // that matches nothing.
        if (cats.Count == 0)
        {
            _listHost.Content = new EmptyState { Concept = "menu", Title = BusinessStrings.EmptyMenu };
            return;
        }
        // The 80-unit bottom margin leaves room below the last row.
        var panel = new StackPanel { Margin = new(0, 0, 0, 80) };
        for (var i = 0; i < cats.Count; i++)
        {
            var c = cats[i];
            // The "__uncategorized__" sentinel category gets a fixed localized label instead of
            // its own name.
            var name = c.Id == "__uncategorized__" ? BusinessStrings.Uncategorized
                : Localize.Localized(c.Name, c.NameTranslations, Locale);
            // The move-up and move-down flags come from the position in the displayed list. When
            // filtered, the first visible category has no up arrow even if hidden categories sit
            // above it.
            panel.Children.Add(_menu.PickMode ? PickCategoryHeader(name) : CategoryHeader(c, name, i > 0, i < cats.Count - 1));
            for (var d = 0; d < c.Items.Count; d++)
                panel.Children.Add(DishRow(c, c.Items[d], d > 0, d < c.Items.Count - 1));
        }
        _list.Content = panel;
        _listHost.Content = _list;
    }

    /// <summary>Заголовок категории в пикере: только имя, без действий.</summary>
    private static UIElement PickCategoryHeader(string name)
    {
        var header = new Border
        {
            Padding = new(16, 8, 16, 8),
            Child = Ux.Text(name, "Garvora.Text.Body", null, true, true),
        };
        // Uses the same surface brush as the picker bar, as a dynamic resource, so it follows
        // theme changes.
        header.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return header;
    }

    /// <summary>Заголовок категории: ＋ добавляет блюдо, меню действий — переименование,
    /// фото, удаление и перемещение. Фото можно бросить на всю строку.</summary>
    private UIElement CategoryHeader(CategorySummary cat, string name, bool canMoveUp, bool canMoveDown)
    {
        // The sentinel category gets no rename, photo, delete or move actions, and it does not
        // accept photo drops.
        var isReal = cat.Id != "__uncategorized__";

        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        // The thumbnail shows only if the category has images or an image version, and the session
        // has a non-empty OwnerSub to build the URL from.
        if (cat.ImageCount > 0 || cat.ImageVersion.HasValue)
            if (S.OwnerSub.Length > 0)
            {
                var box = MenuPictures.Box(
                    S.Menu.CategoryImageUrl(S.OwnerSub, cat.Id, cat.ImageVersion, "medium"),
                    32, "📁", 6);
                box.Margin = new(0, 0, 10, 0);
                inner.Children.Add(box);
            }
        var title = Ux.Text(name, "Garvora.Text.Body", null, true, false);
        title.VerticalAlignment = VerticalAlignment.Center;
        inner.Children.Add(title);

        var addBtn = Ux.Button("＋ " + BusinessStrings.AddDish, "add-dish-" + cat.Id,
            () => _ = DishEditor.OpenAsync(_home, _menu, this, cat.Id), ButtonKind.Normal, true);

        // The click handler is a no-op here; Attach adds the handler that opens the menu.
        var catMenu = Ux.IconButton("\uE712", BusinessStrings.EditCategory, "cat-menu-" + cat.Id, () => { });
        var catItems = new ContextMenu();
        if (isReal)
        {
            catItems.Items.Add(Item(BusinessStrings.EditCategory,
                () => _ = RenameCategoryAsync(cat)));
            catItems.Items.Add(Item("📁 " + BusinessStrings.AddPhoto,
                () => PickCategoryPhoto(cat.Id)).TestId("cat-photo-" + cat.Id));
            catItems.Items.Add(Item(BusinessStrings.DeleteCategory,
                () => _ = DeleteCategoryAsync(cat)));
            // The new sort order is offset by 15 from the current one, e.g. SortOrder 100 becomes
            // 85 for up or 115 for down. The controller does the actual reorder.
            if (canMoveUp) catItems.Items.Add(Item("↑",
                () => _ = _menu.MoveCategoryAsync(cat.Id, cat.SortOrder - 15)));
            if (canMoveDown) catItems.Items.Add(Item("↓",
                () => _ = _menu.MoveCategoryAsync(cat.Id, cat.SortOrder + 15)));
        }
        // For the sentinel category the menu is empty, so Attach skips it and the button does
        // nothing.
        Attach(catMenu, catItems);

        var actions = Ux.Row(addBtn, catMenu);
        actions.VerticalAlignment = VerticalAlignment.Center;
        var bar = new Border
        {
            Padding = new(16, 6, 4, 6),
            Child = Ux.Split(inner, actions),
        };
        bar.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        if (isReal)
            PhotoPicker.AcceptDrop(bar,
                p => _ = _menu.SetCategoryImageAsync(cat.Id, p.Bytes, p.Ext),
                m => _home.Toast(m));
        return bar;
    }

    private UIElement DishRow(CategorySummary cat, DishSummary dish, bool canMoveUp, bool canMoveDown)
    {
        var pick = _menu.PickMode;
        // The dish's own CategoryId wins over the category it is displayed under. Edit, move and
        // delete all use this id.
        var catId = dish.CategoryId ?? cat.Id;
        // Without a selected location the prefix is empty, and then no thumbnail URL is built.
        var prefix = S.Selected?.S3Prefix ?? "";
        var currency = S.Selected?.Currency ?? "";

        var displayName = Localize.Localized(dish.Name, dish.NameTranslations, Locale);
        string? thumb = dish.ImageCount > 0 && prefix.Length > 0
            ? S.Menu.ImageUrl(prefix, dish.Id, dish.ImageVersion, "medium") : null;

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 0, 0) };
        // Any status other than "active" gets the muted style. Only "paused" and "archived" also
        // get a pill.
        var nameStyle = dish.Status != "active" ? "Garvora.Text.Muted" : "Garvora.Text.Body";
        var nameText = Ux.Text(string.IsNullOrWhiteSpace(displayName) ? "—" : displayName,
            nameStyle, null, false, false);
        nameText.FontWeight = FontWeights.Medium;
        text.Children.Add(nameText);
        if (dish.Status == "paused") text.Children.Add(StatusPill(BusinessStrings.Paused, 0xFFD97706));
        else if (dish.Status == "archived") text.Children.Add(StatusPill(BusinessStrings.Archived, 0xFF6B7280));

        // Миниатюра слева фиксированного размера 48, текст справа от неё.
        var nameRow = new DockPanel();
        var thumbBox = MenuPictures.Box(thumb, 48, "🍽", 8);
        DockPanel.SetDock(thumbBox, Dock.Left);
        nameRow.Children.Add(thumbBox);
        nameRow.Children.Add(text);
        // Clicking anywhere on the name row toggles the dish in pick mode, or otherwise opens the
        // dish editor.
        var row = Flat(nameRow, displayName, () =>
        {
            if (pick) _menu.TogglePick(dish.Id);
            else _ = DishEditor.OpenAsync(_home, _menu, this, catId, dish.Id);
        }).TestId("dish-" + dish.Id);

        var panel = new DockPanel { LastChildFill = true };

        if (pick)
        {
            // IsChecked is set before the handlers are attached, so the initial state does not
            // fire Checked.
            var cb = new CheckBox { IsChecked = _menu.PickSelection.Contains(dish.Id), VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0) };
            cb.TestId("pick-" + dish.Id).A11yName(displayName);
            // Both handlers compare with the current selection before toggling, so an event that
            // matches the selection changes nothing and cannot flip it back.
            cb.Checked += (_, _) => { if (!_menu.PickSelection.Contains(dish.Id)) _menu.TogglePick(dish.Id); };
            cb.Unchecked += (_, _) => { if (_menu.PickSelection.Contains(dish.Id)) _menu.TogglePick(dish.Id); };
            DockPanel.SetDock(cb, Dock.Left);
            panel.Children.Add(cb);
        }
        else
        {
            // Цена — кнопка, открывающая ввод цены.
            var priceBtn = Ux.Button(dish.Price is { } p
                    ? (MenuFormat.TrimNum(p) + " " + currency).Trim() : "—",
                "price-" + dish.Id,
                () => _ = EditPriceAsync(dish), ButtonKind.Normal, true);

            var st = _menu.IsStoplisted(dish.Stoplist, dish.StoplistUntil);
            var eightySix = Ux.Button(BusinessStrings.SoldOut86, "eightysix-" + dish.Id,
                () => _ = Choose86Async(dish), ButtonKind.Normal, true);
            eightySix.FontWeight = FontWeights.Bold;
            eightySix.Margin = new(6, 0, 0, 0);
            // A stoplisted dish shows a solid red 86 button; otherwise the button is dimmed to 70%
            // opacity.
            if (st) { eightySix.Background = Ux.Rgb(0xDC2626); eightySix.Foreground = Brushes.White; }   // #dc2626
            else eightySix.Opacity = 0.7;

            // ⋯ — меню перемещения и удаления блюда.
            var dishMenu = Ux.IconButton("\uE712", BusinessStrings.DeleteDish, "dish-menu-" + dish.Id, () => { });
            var dishItems = new ContextMenu();
            if (canMoveUp) dishItems.Items.Add(Item("↑ " + BusinessStrings.MoveUp,
                () => _ = _menu.MoveDishAsync(cat.Id, dish.Id, true))
                .TestId("dish-up-" + dish.Id));
            if (canMoveDown) dishItems.Items.Add(Item("↓ " + BusinessStrings.MoveDown,
                () => _ = _menu.MoveDishAsync(cat.Id, dish.Id, false))
                .TestId("dish-down-" + dish.Id));
            // Move to category and delete both receive the resolved catId, not the display
            // category's id.
            dishItems.Items.Add(Item("📁 " + BusinessStrings.MoveToCategory,
                () => _ = MoveDishAsync(dish, catId)).TestId("dish-move-" + dish.Id));
            dishItems.Items.Add(Item("🗑 " + BusinessStrings.DeleteDish,
                () => _ = DeleteDishAsync(dish, catId)));
            Attach(dishMenu, dishItems);

            var edits = Ux.Row(priceBtn, eightySix, dishMenu);
            edits.VerticalAlignment = VerticalAlignment.Center;
            // The edit buttons dock right. The row is added last, so it fills the width between
            // them and the optional checkbox.
            DockPanel.SetDock(edits, Dock.Right);
            panel.Children.Add(edits);
        }

        panel.Children.Add(row);

        var bar = new Border
        {
            Padding = new(12, 8, 4, 8),
            Child = panel,
            BorderThickness = new(0, 0, 0, 1),
        };
        // A one-pixel bottom border, using the theme border brush, separates the dish rows.
        bar.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return bar;
    }

    // ── мелочи раскладки ───────────────────────────────────────────────────────

    private static Border StatusPill(string text, uint argb)
    {
        var pill = Ux.Pill(text, argb);
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        pill.Margin = new(0, 2, 0, 0);
        return pill;
    }

    /// <summary>Кнопка без фона: клик по всей строке.</summary>
    private static Button Flat(UIElement content, string name, Action onClick)
    {
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        // A transparent Border instead of the button chrome: a non-null transparent background
        // still makes the whole row area clickable.
        borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        borderFactory.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = borderFactory;
        var btn = new Button
        {
            Content = content,
            Template = template,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand,
            MinHeight = 48,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // A blank name falls back to an em dash so screen readers still get a non-empty name.
        btn.A11yName(string.IsNullOrWhiteSpace(name) ? "—" : name);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>Пункт контекстного меню высотой не меньше 48.</summary>
    private static MenuItem Item(string header, Action onClick)
    {
        var item = new MenuItem { Header = header, MinHeight = 48 };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>Открывает меню по клику на кнопку; пустое меню не цепляется.</summary>
    private static void Attach(Button button, ContextMenu menu)
    {
        // An empty menu leaves the button without a context menu or click handler.
        if (menu.Items.Count == 0) return;
        // Setting ContextMenu also lets a right-click open it, alongside the left-click handler
        // below.
        button.ContextMenu = menu;
        button.Click += (_, _) =>
        {
            // The menu is placed relative to the button, then opened on a left click.
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        };
    }

    // ── диалоги ────────────────────────────────────────────────────────────────

    private async Task AddCategoryAsync()
    {
        // Starts from an empty name and no translations. A null result means the dialog was
        // cancelled.
        var r = await MenuDialogs.CategoryAsync(this, BusinessStrings.NewCategory,
            "", new Dictionary<string, string>(), S.ContentLanguages, Locale);
        if (r is { } n) await _menu.CreateCategoryAsync(n.Item1, n.Item2);
    }

    private async Task RenameCategoryAsync(CategorySummary cat)
    {
        var r = await MenuDialogs.CategoryAsync(this, BusinessStrings.EditCategory,
            cat.Name, cat.NameTranslations, S.ContentLanguages, Locale);
        if (r is { } n) await _menu.RenameCategoryAsync(cat.Id, n.Item1, n.Item2);
    }

    private async Task DeleteCategoryAsync(CategorySummary cat)
    {
        // Nothing is deleted unless the irreversible-action confirmation returns true.
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this,
            BusinessStrings.DeleteCategory, BusinessStrings.ConfirmDelete, BusinessStrings.Delete))
            return;
        await _menu.DeleteCategoryAsync(cat.Id);
    }

    /// <summary>Фото категории через выбор файла.</summary>
    private void PickCategoryPhoto(string categoryId)
    {
        // Pick problems are reported through a toast. A null result means nothing is uploaded.
        var picked = PhotoPicker.Pick(m => _home.Toast(m));
        if (picked != null) _ = _menu.SetCategoryImageAsync(categoryId, picked.Bytes, picked.Ext);
    }

    private async Task EditPriceAsync(DishSummary dish)
    {
        // Pre-fills the prompt with the current price in the same trimmed format as the price
        // button, or an empty string if there is no price.
        var cur = dish.Price is { } p ? MenuFormat.TrimNum(p) : "";
        var text = await MenuDialogs.PromptAsync(this, BusinessStrings.Price, BusinessStrings.Price, cur);
        // Cancel returns null and leaves the price unchanged.
        if (text is null) return;
        if (MenuFormat.ParseNum(text) is not { } v) return;   // мусор — тихо выходим
        await _menu.SetPriceAsync(dish, v);
    }

    private async Task Choose86Async(DishSummary dish)
    {
        var isStoplisted = _menu.IsStoplisted(dish.Stoplist, dish.StoplistUntil);
        // The end-of-day and tomorrow times are passed as callbacks, so they are computed only
        // when the dialog calls them.
        var result = await MenuDialogs.StoplistAsync(this, isStoplisted,
            () => _menu.StoplistEod(), () => _menu.StoplistTomorrow());
        if (result is not { } r) return;
        // The dialog's two result values are passed to Set86Async in the order it returns them.
        await _menu.Set86Async(dish, r.Item1, r.Item2);
    }

    private async Task MoveDishAsync(DishSummary dish, string sourceCategoryId)
    {
        // The target list excludes the dish's current category and the uncategorized sentinel.
        var targets = _menu.Categories.Where(c => c.Id != sourceCategoryId && c.Id != "__uncategorized__").ToList();
        var target = await MenuDialogs.MoveToCategoryAsync(this, targets, Locale);
        if (target is not null) await _menu.MoveDishToCategoryAsync(dish.Id, sourceCategoryId, target);
    }

    private async Task DeleteDishAsync(DishSummary dish, string categoryId)
    {
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this,
            BusinessStrings.DeleteDish, BusinessStrings.ConfirmDelete, BusinessStrings.Delete))
            return;
        await _menu.DeleteDishAsync(categoryId, dish.Id);
    }

    private async Task CreateCustomMenuAsync()
    {
        var n = await MenuDialogs.PromptAsync(this, BusinessStrings.NewCustomMenu, BusinessStrings.CustomMenuName, "");
        // A cancelled prompt (null) or an empty name creates nothing. A whitespace-only name is
        // still passed on.
        if (n is { Length: > 0 }) await _menu.CreateCustomMenuAsync(n);
    }

    private async Task EditCustomMenuAsync(CustomMenu menu)
    {
        // The dialog returns the chosen action and an edited copy. Only Save and Delete act; any
        // other action leaves the menu unchanged.
        var (action, edited) = await MenuDialogs.CustomMenuAsync(this, menu,
            S.ContentLanguages, Locale);
        if (action is MenuDialogs.CustomMenuAction.Save)
            await _menu.SaveCustomMenuAsync(edited);
        else if (action is MenuDialogs.CustomMenuAction.Delete)
            await _menu.DeleteCustomMenuAsync(menu.Id);
    }
}
