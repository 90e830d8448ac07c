/*
 * Builds the panels of a dish card: recipe with stock tracking, components and combo lines; the
 * media gallery; base and per-location prices; and a live availability block. Every edit goes
 * through Set with a lambda that returns a new record via `with`, so a row never changes the
 * EditableDish it was drawn from. Row callbacks capture a per-iteration copy of their index. The
 * availability block reads current state from _menu for a saved dish only. Card-local stop scope
 * and term choices persist in _cardScope and _cardTerm, and the chips apply them by calling
 * RefreshAvailability to redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Menu;

/// <summary>
/// Карточка позиции: вкладки рецепта, медиа и цен, блок управления доступностью
/// (стоп-лист, каналы, порции).
/// </summary>
internal sealed partial class DishEditor
{
    /// <summary>
    /// Рецепт: учёт остатков, техкарта (продукты с количеством) и состав комбо.
    /// </summary>
    private void RecipeTab(StackPanel p, EditableDish d)
    {
        p.Children.Add(Switch(BusinessStrings.TrackStock, d.TrackStock, "track-stock", v => Set(x => x with { TrackStock = v })));
        p.Children.Add(new Border { Height = 12 });

        p.Children.Add(Heading(BusinessStrings.TechCard));
        // When the product list is empty, a muted note replaces the rows and the Add link is
        // disabled, because adding reads products[0].
        var products = _menu.Products;
        if (products.Count == 0) p.Children.Add(Ux.Muted(BusinessStrings.NoProducts));
        for (int i = 0; i < d.Components.Count; i++)
        {
            // C# shares one `i` across all iterations of a for loop, so a lambda capturing `i`
            // would see the final Count; copying it into `index` ties each row's callbacks to its
            // own position.
            int index = i;
            var c = d.Components[i];
            // Each row edit rebuilds Components and replaces only the element at `index`; for
            // example, a new quantity 2.5 typed on row 1 of three rows changes only the second
            // component.
            p.Children.Add(Line(Picker(products, c.ProductId, v => Set(x => x with
            {
                Components = [.. x.Components.Select((q, j) => j == index ? q with { ProductId = v } : q)],
            })), Qty(c.Quantity, v => Set(x => x with
            {
                Components = [.. x.Components.Select((q, j) => j == index ? q with { Quantity = v } : q)],
            })), DeleteButton(() => Set(x => x with { Components = RemoveAt(x.Components, index) }, true))));
        }
        // A new component starts with the first product and quantity 0, which Qty shows as an
        // empty field.
        p.Children.Add(Link(BusinessStrings.AddComponent, () => Set(x => x with
        {
            Components = [.. x.Components, new DishComponent(products[0].Id, 0)],
        }, true), enabled: products.Count > 0));

        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.ComboSet));
        // Combo options are every dish from every category as (Id, Name) pairs, in category order.
        var dishes = _menu.Categories.SelectMany(c => c.Items)
            .Select(x => (x.Id, x.Name)).ToList();
        for (int i = 0; i < d.ComboItems.Count; i++)
        {
            int index = i;
            var c = d.ComboItems[i];
            p.Children.Add(Line(Picker(dishes, c.ItemId, v => Set(x => x with
            {
                ComboItems = [.. x.ComboItems.Select((q, j) => j == index ? q with { ItemId = v } : q)],
            })), Qty(c.Quantity, v => Set(x => x with
            {
                ComboItems = [.. x.ComboItems.Select((q, j) => j == index ? q with { Quantity = v } : q)],
            })), DeleteButton(() => Set(x => x with { ComboItems = RemoveAt(x.ComboItems, index) }, true))));
        }
        // A new combo line starts with the first dish and quantity 1. A new recipe component
        // starts at 0 instead.
        p.Children.Add(Link(BusinessStrings.AddComboItem, () => Set(x => x with
        {
            ComboItems = [.. x.ComboItems, new DishComboItem(dishes[0].Id, 1)],
        }, true), enabled: dishes.Count > 0));
    }

    /// <summary>Выбор из заранее известных опций.</summary>
    private static ComboBox Picker(IReadOnlyList<(string Id, string Name)> options, string selectedId,
        Action<string> onSelect)
    {
        // The same picker serves both products and dishes; its accessible name is always the
        // Product string.
        var box = new ComboBox { MinHeight = 36, VerticalAlignment = VerticalAlignment.Bottom };
        box.A11yName(BusinessStrings.Product);
        // If the current id is not among the options, a disabled placeholder carrying that id is
        // put first, so the box still shows a selection instead of going blank.
        if (options.All(o => o.Id != selectedId))
            box.Items.Add(new ComboBoxItem { Content = BusinessStrings.Product, Tag = selectedId, IsEnabled = false });
        foreach (var (id, name) in options)
            box.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        // This matches the placeholder when the id was unknown. The handler is attached after this
        // line, so the initial selection never calls onSelect.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == selectedId);
        // Пункт для значения не из набора отключён — его выбор не передаётся дальше.
        box.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a bubbling routed event, so marking it handled keeps it from
            // reaching ancestor selectors such as a TabControl.
            e.Handled = true;
            if (box.SelectedItem is ComboBoxItem { Tag: string v, IsEnabled: true }) onSelect(v);
        };
        return box;
    }

    /// <summary>Поле количества строки состава.</summary>
    private static StackPanel Qty(double value, Action<double> onChange) =>
        MenuFields.Labeled(BusinessStrings.Quantity, value == 0 ? "" : MenuFormat.TrimNum(value), s =>
            onChange(MenuFormat.ParseNum(s) ?? 0), width: 96);

    /// <summary>
    /// Медиа: галерея, первый элемент — обложка; добавление видео-ссылки.
    /// </summary>
    private void MediaTab(StackPanel p, EditableDish d)
    {
        p.Children.Add(Heading(BusinessStrings.MediaGallery));
        for (int i = 0; i < d.Media.Count; i++)
        {
            int index = i;
            var m = d.Media[i];
            var text = new StackPanel();
            // Index 0 is the cover, so only that entry carries the cover badge next to its kind.
            text.Children.Add(Ux.Text(i == 0 ? $"{m.Kind} · {BusinessStrings.CoverBadge}" : m.Kind,
                "Garvora.Text.Body", null, i == 0, true));
            if (m.Url is not null)
                text.Children.Add(Ux.Text(m.Url, "Garvora.Text.Muted"));
            var actions = new List<UIElement>();
            // The Set cover action is offered only for non-first items. It moves the chosen item
            // to the front and keeps the order of the rest; for example, choosing C in [A, B, C]
            // gives [C, A, B].
            if (i > 0) actions.Add(Link(BusinessStrings.SetCover, () => Set(x =>
            {
                // The list is copied before RemoveAt and Insert, so the current record's Media is
                // not changed in place.
                var media = x.Media.ToList();
                var cover = media[index];
                media.RemoveAt(index);
                media.Insert(0, cover);
                return x with { Media = media };
            }, true)));
            actions.Add(DeleteButton(() => Set(x => x with { Media = RemoveAt(x.Media, index) }, true)));
            p.Children.Add(Card(Line(text, actions.ToArray())));
        }
        var add = Ux.Button(BusinessStrings.AddVideoLink, null, () => AddVideoLinkAsync());
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        add.Margin = new Thickness(0, 8, 0, 0);
        p.Children.Add(add);
    }

    /// <summary>
    /// Asks for a URL and appends it as a "video" item at the end, so it becomes the cover only if
    /// the gallery was empty; a null or empty answer adds nothing.
    /// </summary>
    private async Task AddVideoLinkAsync()
    {
        var url = await MenuDialogs.PromptAsync(_host, BusinessStrings.AddVideoLink, BusinessStrings.VideoUrl, "");
        if (url is { Length: > 0 }) Set(x => x with { Media = [.. x.Media, new DishMedia(url, "video")] }, true);
    }

    /// <summary>
    /// Цены: базовая цена и своя цена по каждой точке с подписью, откуда берётся цена.
    /// </summary>
    private void PricingTab(StackPanel p, EditableDish d)
    {
        // The parsed value is stored as is, so a null from ParseNum leaves the base price null.
        // Qty turns the same null into 0.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.BasePrice,
            d.Price is { } pr ? MenuFormat.TrimNum(pr) : "", v => Set(x => x with { Price = MenuFormat.ParseNum(v) }),
            testId: "base-price"));

        p.Children.Add(new Border { Height = 12 });
        p.Children.Add(Heading(BusinessStrings.MultiLocationPrice));
        p.Children.Add(Ux.Muted(BusinessStrings.PerLocationHint));
        p.Children.Add(new Border { Height = 8 });
        var labels = CardAvailabilityText.ForLocale(S.Locale);
        var activeIds = S.Locations.Where(l => l.Active).Select(l => l.Id).ToList();
        foreach (var location in S.Locations)
        {
            string id = location.Id;
            // `own` is this location's explicit price, if it has one. The location counts as in
            // the menu for every membership state except Off.
            double? own = MenuMembership.OwnPrice(d.LocationPrices, id);
            bool inMenu = MenuMembership.State(d.LocationPrices, id) is not Membership.Off;
            var box = MenuFields.Box(own is { } x ? MenuFormat.TrimNum(x) : "", t =>
            {
                double? price = MenuFormat.ParseNum(t);
                // The transition is computed from the ScopeMode of the dish as it was rendered.
                // When PriceChange returns null, the edit is dropped and nothing is set.
                if (MenuTransitions.PriceChange(d.ScopeMode, price) is { } t2)
                    Set(x => x with
                    {
                        LocationPrices = MenuMembership.WithOwnPrice(x.LocationPrices, id, price),
                        ScopeMode = t2.Mode,
                        OwnExplicit = t2.OwnExplicit,
                        AutoScopeKnown = t2.AutoScopeKnown,
                    });
            }, $"{location.DisplayName} {location.Currency}", $"dish-location-price-{id}");
            box.Width = 130;
            var cur = Ux.Muted(location.Currency);
            cur.VerticalAlignment = VerticalAlignment.Center;

            // Подпись под точкой: без своей цены — базовая, выключенная — «не входит в меню».
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Ux.Text(location.DisplayName));
            // The note depends on two facts. In the menu with no own price, it shows the base
            // price, or "—" when the base is empty; for a base of 450 it fills PriceBase with
            // "450". Outside the menu it shows NotInMenu. With an own price there is no note.
            string? note = inMenu && own is null
                ? CardAvailabilityText.Fill(labels.PriceBase, ("price", d.Price is { } pa ? MenuFormat.TrimNum(pa) : "—"))
                : !inMenu ? labels.NotInMenu : null;
            if (note is not null) text.Children.Add(Ux.Muted(note));
            p.Children.Add(Line(text, box, cur));
        }
    }

    /// <summary>
    /// Свежая запись позиции из меню; для новой позиции — нет.
    /// </summary>
    private DishSummary? LiveDish(EditableDish d) =>
        _itemId is null ? null : _menu.FindDish(d.Id);

    /// <summary>
    /// Всё, что меняет видимый блок управления доступностью.
    /// </summary>
    private string LiveSignature(EditableDish d)
    {
        DishSummary? live = LiveDish(d);
        // A dish that is not yet saved has no live record, so its signature is the empty string.
        if (live is null) return "";
        StopState? state = _menu.StopStateOf(live);
        long offer = _menu.Undo is { } u && u.ItemId == live.Id ? u.Id : 0;
        long last = _menu.LastNotSaved is (var item, _, var acted) && item == live.Id ? acted : 0;
        var portions = _menu.PortionsOf(live.Id);
        bool? queued = S.Selected is { } selected ? _menu.MembershipQueuedFor(live.Id, selected.Id) : null;
        // The parts are joined with '|', and nulls render as empty. A change to any of them (stop
        // scope or term, queue flags, undo offer, save error, portions, channel badge or channel
        // location) produces a different string.
        return $"{state?.Scope}|{state?.Until}|{_menu.IsQueued(live.Id)}"
            + $"|{queued}|{offer}|{last}"
            + $"|{portions?.Left}|{portions?.Set}|{_menu.SelectedPortions.Known}"
            + $"|{_menu.ChannelLabels.Badge(_menu.ChannelSummaryOf(live, live.CategoryId))}"
            + $"|{_menu.SelectedChannelsLocation}";
    }

    /// <summary>
    /// Блок управления доступностью: строка статуса показывается и тогда, когда
    /// позиции в стопе нет.
    /// </summary>
    private bool LiveAvailability(StackPanel p, EditableDish d)
    {
        DishSummary? live = LiveDish(d);
        // For a new dish nothing is added and false is returned.
        if (live is null) return false;
        // The signature is taken in the same pass that draws the block, so it describes exactly
        // what is shown.
        _liveSignature = LiveSignature(d);

        CardStopSection(p, live);
        // The membership section appears only with several locations. Channels and portions appear
        // only when a channel location is selected.
        if (_menu.MultiLocation)
        {
            p.Children.Add(Ux.Divider());
            CardMembershipSection(p, d, live);
        }

        if (_menu.SelectedChannelsLocation is not null)
        {
            p.Children.Add(Ux.Divider());
            CardChannelsSection(p, live);
            p.Children.Add(Ux.Divider());
            CardPortionsSection(p, live);
        }
        return true;
    }


    private void CardStopSection(StackPanel p, DishSummary dish)
    {
        MenuLabels labels = _menu.Labels;
        CardAvailabilityText locale = CardAvailabilityText.ForLocale(S.Locale);

        StopState? state = _menu.StopStateOf(dish);
        bool here = _menu.MultiLocation && S.Selected is not null;
        // While the dish is on stop, its actual scope wins. Otherwise the card's earlier choice is
        // used, then Location when a location is selected in multi-location mode, else All.
        StopScope scope = state is null
            ? _cardScope ?? (here ? StopScope.Here : StopScope.Everywhere)
            : state.Scope;
        // The scope is written back so that it survives redraws, including the one after the dish
        // leaves the stop.
        _cardScope = scope;
        StopTerm term = _cardTerm ?? _menu.DefaultTerm;
        // activeTerm is derived from the stop's end time. If TermOf gives null, no term chip is
        // marked.
        StopTerm? activeTerm = state is null ? null : _menu.TermOf(state.Until);

        p.Children.Add(Ux.Caption(locale.StopHint));
        p.Children.Add(Switch(labels.OnStop, state is not null, "dish-86", v => StopSwitchAsync(dish, v)));
        var stateLine = Ux.Text(state is not null
                ? $"{labels.OnStop} · {_menu.StopLine(state.Scope, state.Until)}" : labels.OnSale,
                bold: true, color: state is not null ? AvRed : null)
            .TestId("dish-stop-state");
        stateLine.Margin = new Thickness(0, 0, 0, 4);
        p.Children.Add(stateLine);

        if (_menu.MultiLocation)
        {
            p.Children.Add(Ux.Caption(labels.ScopeTitle));
            var scopes = new WrapPanel();
            // The "here" chip needs a selected location. Both chips only record the choice and
            // redraw; the stop itself is not changed.
            if (S.Selected is { } current)
                scopes.Children.Add(ChipAt(Ux.Chip(MenuLabels.Fill(labels.ScopeHereOption,
                    ("loc", current.DisplayName)), scope == StopScope.Here,
                    "dish-stop-scope-here", () => { _cardScope = StopScope.Here; RefreshAvailability?.Invoke(); })));
            scopes.Children.Add(ChipAt(Ux.Chip(MenuLabels.Fill(labels.ScopeEverywhereOption,
                ("n", _menu.ActiveLocationCount)), scope == StopScope.Everywhere,
                "dish-stop-scope-everywhere", () => { _cardScope = StopScope.Everywhere; RefreshAvailability?.Invoke(); })));
            p.Children.Add(scopes);
            if (scope == StopScope.Everywhere)
                p.Children.Add(Ux.Text(labels.ScopeEverywhereWarn, "Garvora.Text.Caption", AvAmber, bold: true));
        }
        p.Children.Add(Ux.Caption(labels.TermTitle));
        var terms = new WrapPanel();
        foreach (var t in StopTerms.All)
        {
            // Пока позиция в стопе, отмечен действующий срок, иначе — выбранный.
            string label = t switch
            {
                StopTerm.Tomorrow => labels.TermTomorrow,
                StopTerm.EndOfDay => labels.TermEndOfDay,
                _ => labels.TermUntilCancel,
            };
            // Clicking a term while on stop still sets _cardTerm, but the marked chip keeps
            // following the active term until the dish leaves the stop.
            bool on = state is null
                ? t == term
                : t == activeTerm;
            terms.Children.Add(ChipAt(Ux.Chip(label, on, $"dish-stop-term-{StopTerms.Wire(t)}",
                () => { _cardTerm = t; RefreshAvailability?.Invoke(); })));
        }
        p.Children.Add(terms);
        if (S.Selected is { } tz)
            p.Children.Add(Ux.Caption(CardAvailabilityText.Fill(locale.TzLine,
                ("loc", tz.DisplayName), ("tz", _menu.TimeZoneName))).TestId("dish-stop-tz"));
        // The queued notice depends only on _menu.IsQueued for this dish.
        if (_menu.IsQueued(dish.Id))
            p.Children.Add(Ux.Text(labels.QueuedToast, "Garvora.Text.Caption",
                AvAmber, bold: true).TestId("dish-stop-queued"));

        // Отмена последнего действия со стопом этой позиции.
        var offer = _menu.Undo;
        // Undo is offered only for the last action, and only when it belongs to this dish and is a
        // stop or unstop action.
        if (offer is not null && offer.ItemId == dish.Id
            && offer.Kind is UndoKind.Restore or UndoKind.Stop)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            row.Children.Add(Ux.Button(labels.Undo, "dish-stop-undo",
                () => UndoLastAsync()));
            // Blank parts are dropped, so an empty Detail leaves just the message with no
            // separator.
            var msg = Ux.Caption(string.Join(" · ", new[] { offer.Message, offer.Detail }
                .Where(x => !string.IsNullOrWhiteSpace(x))));
            // The button is docked right and the message is added last. A DockPanel fills its
            // remaining space with the last child, so this order makes the message take the rest
            // of the row.
            DockPanel.SetDock(row.Children[0], Dock.Right);
            msg.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(msg);
            p.Children.Add(row);
        }

        // Ошибка сохранения показывается, только если она пришла на последнее
        // действие из этой карточки и не позже минуты после него.
        if (_menu.LastNotSaved is (var errItem, var errorText, var errActedAt)
            && errItem == dish.Id && _cardActedAt > 0 && errActedAt >= _cardActedAt
            && errActedAt - _cardActedAt < 60_000)
            p.Children.Add(Ux.Text(errorText, "Garvora.Text.Caption", AvRed,
                bold: true).TestId("dish-stop-error"));
    }

    /// <summary>
    /// Каналы продаж: бейдж сводки и действие, открывающее лист каналов для
    /// свежей записи позиции.
    /// </summary>
    private void CardChannelsSection(StackPanel p, DishSummary dish)
    {
        ChannelText labels = _menu.ChannelLabels;

        p.Children.Add(Heading(labels.Title));
        // A null badge adds no summary line.
        if (labels.Badge(_menu.ChannelSummaryOf(dish, dish.CategoryId)) is { } badge)
            p.Children.Add(Ux.Text("🌐 " + badge, "Garvora.Text.Caption",
                AvBrand, bold: true).TestId("dish-channels-summary"));
        p.Children.Add(Link(labels.Action, () =>
            {
                // The dish is looked up again at click time so the sheet gets current data, and
                // the captured record is used if the lookup fails.
                DishSummary fresh = _menu.FindDish(dish.Id) ?? dish;
                // The returned task is discarded, so the click handler does not wait for the
                // sheet.
                _ = ChannelSheets.OpenAsync(_host, _menu, _menu.DishTitle(fresh),
                    fresh.Id, null, _menu.PriceOf(fresh));
            },
            "dish-channels"));
    }

    /// <summary>
    /// Блок «Остаток» в карточке: счётчик порций выбранной точки и действие,
    /// открывающее лист порций для свежей записи позиции.
    /// </summary>
    private void CardPortionsSection(StackPanel p, DishSummary dish)
    {
        PortionsText labels = _menu.PortionsLabels;
        p.Children.Add(Heading(labels.Title));
        // The counter line appears only once portions for the selected location are known. Without
        // a counter it shows None with no color; an exhausted counter is red, any other is amber.
        if (_menu.SelectedPortions.Known)
        {
            PortionCounter? counter = _menu.SelectedPortions.Of(dish.Id);
            string text = counter is null ? labels.None
                : (counter.Exhausted ? "⛔ " : "🔢 ") + labels.Row(counter);
            p.Children.Add(Ux.Text(text, "Garvora.Text.Caption",
                counter is null ? null : counter.Exhausted ? AvRed : AvAmber,
                bold: true).TestId("dish-portions-summary"));
        }
        p.Children.Add(Link(labels.Action, () =>
            {
                DishSummary fresh = _menu.FindDish(dish.Id) ?? dish;
                _ = PortionsSheets.OpenAsync(_host, _menu, fresh);
            },
            "dish-portions"));
    }

    /// <summary>
    /// Sets the spacing between chips in a WrapPanel and returns the same chip, so it can wrap the
    /// chip right where it is added.
    /// </summary>
    private static FrameworkElement ChipAt(FrameworkElement chip)
    {
        chip.Margin = new Thickness(0, 2, 6, 4);
        return chip;
    }
}
