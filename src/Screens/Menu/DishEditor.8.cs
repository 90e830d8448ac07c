/*
 * Builds and runs a modal dish editor: the static entry creates an instance, which shows a dialog
 * hosting a tab control and, once the dialog closes successfully, writes the draft through the
 * menu controller. Every edit goes through Set or SetAttrs, which replace the immutable draft
 * record or the stock attributes with a modified copy, mark the editor dirty and refresh the Save
 * button and title. Tab bodies are rebuilt from the draft by RenderTab, which merges repeated
 * requests into one dispatcher pass. For an existing dish the draft arrives asynchronously from
 * LoadAsync and is no longer applied once the operator has edited anything. A failed save starts a
 * fresh editor seeded with the same draft, attributes and local photo, and the photo and AI
 * actions keep their busy and error state in fields that survive re-renders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BrareTec.Common;
using BrareTec.Images;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Menu;

/// <summary>
/// Full dish editor: a dialog hosting the tab control. Availability carries the stoplist, the
/// weekly schedule and the happy-hour rules; Pricing carries the base price and the per-location
/// prices (the currency comes from the location, not a picker); Stock reads stock keeping
/// attributes off the product and writes once on save; the header shows the chosen item name.
/// </summary>
internal sealed class DishEditor
{
    /// <summary>
    /// Supplies the session, the dispatcher and toasts, and is handed on when a failed save reopens
    /// the editor.
    /// </summary>
    private readonly HomeScreen _home;
    /// <summary>
    /// Source of products, categories, stoplist helpers and both save calls; its Changed event is
    /// subscribed only while the dialog is open.
    /// </summary>
    private readonly MenuController _menu;
    /// <summary>
    /// Element the dialog is shown against; reused by a reopened editor.
    /// </summary>
    private readonly FrameworkElement _anchor;
    /// <summary>
    /// Section the dish is saved into, and the category given to a blank draft.
    /// </summary>
    private readonly string _categoryId;
    /// <summary>
    /// Null means a new dish: a blank draft is built instead of loading, and UpdateChrome never
    /// replaces the dialog title.
    /// </summary>
    private readonly string? _itemId;

    /// <summary>
    /// Save starts disabled and backdrop clicks do not close the dialog; UpdateChrome enables Save
    /// only once the draft has a non-blank name.
    /// </summary>
    private readonly GarvoraDialog _dialog;
    /// <summary>
    /// Holds, in turn, the loading box, an error box or the tab control.
    /// </summary>
    private readonly ContentControl _host;
    /// <summary>
    /// Tab identity for each tab index, in the order the TabItems were added; Current maps
    /// SelectedIndex through this list.
    /// </summary>
    private readonly List<Tab> _tabKeys = [];
    /// <summary>
    /// Null until ShowTabs runs, and several handlers treat null as "form not shown yet".
    /// </summary>
    private TabControl? _tabs;

    /// <summary>
    /// Dish as last loaded, passed to SaveDishAsync next to the draft; it stays null for a new
    /// dish.
    /// </summary>
    private EditableDish? _original;
    /// <summary>
    /// Working copy. Edits replace it with a new record and never mutate it, so _original keeps the
    /// loaded values.
    /// </summary>
    private EditableDish? _draft;
    /// <summary>
    /// Defaults, with unit "pcs", stay in place until product attributes are loaded or the operator
    /// edits them.
    /// </summary>
    private DishProductAttrs _attrs = new("pcs", null, null, null, null, null);
    /// <summary>
    /// Set by any edit and by a resume. Once it is set, late load results no longer overwrite the
    /// draft or the attributes.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Set when the dialog returns; it stops queued renders, load callbacks and menu events from
    /// touching the dismissed UI.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True while a render is queued on the dispatcher, so repeated RenderTab calls collapse into
    /// one pass.
    /// </summary>
    private bool _renderQueued;
    /// <summary>
    /// Bitmap of a photo uploaded in this session. It takes precedence over the server image in the
    /// preview, is carried into a reopened editor, and is cleared when an AI image is applied.
    /// </summary>
    private BitmapSource? _localPhoto;
    /// <summary>
    /// Editor-only toggle for the nutrition fields; it is not stored in the draft.
    /// </summary>
    private bool _showNut;

    // Image tab state.
    private readonly HashSet<string> _presetSel = [];
    /// <summary>
    /// Free text appended after the selected presets' prompt texts when an enhancement starts.
    /// </summary>
    private string _aiPrompt = "";
    /// <summary>
    /// True from the start to the end of an enhancement; it disables the improve button and swaps
    /// its label.
    /// </summary>
    private bool _aiWorking;
    /// <summary>
    /// URL of the last enhanced image, shown with an apply button until it is applied or a new
    /// enhancement starts.
    /// </summary>
    private string? _aiResultUrl;
    /// <summary>
    /// Error from the last enhance, generate or apply step; only the start of an enhancement clears
    /// it.
    /// </summary>
    private string? _aiError;
    /// <summary>
    /// Prompt for generating an image from text; typing into it updates this field without a
    /// re-render.
    /// </summary>
    private string _genPrompt = "";
    /// <summary>
    /// True while a generation runs; it disables the generate button and swaps its label.
    /// </summary>
    private bool _genWorking;
    /// <summary>
    /// Blocks a second upload while one is running and disables the pick button.
    /// </summary>
    private bool _photoBusy;
    /// <summary>
    /// Upload or picker error shown in red under the preview; cleared when an upload starts.
    /// </summary>
    private string? _photoError;

    /// <summary>
    /// Only stores its inputs and builds the dialog shell; nothing is shown or loaded until
    /// RunAsync.
    /// </summary>
    private DishEditor(HomeScreen home, MenuController menu, FrameworkElement anchor,
                       string categoryId, string? itemId)
    {
        _home = home;
        _menu = menu;
        _anchor = anchor;
        _categoryId = categoryId;
        _itemId = itemId;
        // With a fixed size, tab content taller than the host scrolls inside the ScrollViewer that
        // each render wraps it in.
        _host = new ContentControl { Width = 720, Height = 620 };
        // For an existing dish this generic title is later replaced by UpdateChrome with the
        // localized dish name.
        _dialog = new GarvoraDialog
        {
            Title = itemId == null ? BusinessStrings.NewDish : BusinessStrings.DishName,
            Content = _host,
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "dish-save",
            IsPrimaryEnabled = false,
            CloseOnBackdrop = false
        };
    }

    /// <summary>
    /// Session accessor read on every use, so it reflects the home screen's current session.
    /// </summary>
    private BusinessSession S => _home.Session;

    private string Locale => S.Locale;

    /// <summary>
    /// Empty when no business is selected or it has no prefix; PhotoTab then shows no server image.
    /// </summary>
    private string Domain => S.Selected?.S3Prefix ?? "";

    /// <summary>
    /// The returned task completes only after the dialog closes and any save has finished,
    /// including every editor reopened after a failed save.
    /// </summary>
    public static Task OpenAsync(HomeScreen home, MenuController menu, FrameworkElement anchor,
                                 string categoryId, string? itemId)
        => new DishEditor(home, menu, anchor, categoryId, itemId).RunAsync(null);

    /// <summary>Shows the editor; a resume reopens it after a failed save, with everything typed intact.</summary>
    private async Task RunAsync((EditableDish? Original, EditableDish Draft, DishProductAttrs Attrs)? resume)
    {
        // Subscribed before the dialog shows so the Recipe tab can refresh when products arrive;
        // it is unsubscribed right after the dialog returns.
        _menu.Changed += OnMenuChanged;
        // Not awaited, so the dialog opens at once; the Recipe tab reads _menu.Products each time
        // it renders.
        _menu.LoadProductsAsync();

        // A resume skips loading entirely and marks the editor dirty, so no late load result can
        // overwrite what was typed.
        if (resume is (var original, var draft, var attrs))
        {
            _original = original;
            _draft = draft;
            _attrs = attrs;
            _dirty = true;
            ShowTabs();
        }
        else if (_itemId == null)
        {
            // Id built from the "item" prefix and the current time; the draft exists at once, so
            // the tabs show immediately.
            _draft = Blank(MenuFormat.NewId("item", S.Env.NowMs()), _categoryId);
            ShowTabs();
        }
        else
        {
            // Placeholder until LoadAsync delivers a dish or fails; the load is not awaited so the
            // dialog can open.
            _host.Content = new LoadingBox();
            _ = LoadAsync(_itemId);
        }

        // Waits until the dialog closes. A false result, a missing draft or a blank name all end
        // here without saving.
        bool ok = await GarvoraDialogs.ShowAsync(_anchor, _dialog);
        // Marks the editor closed before saving, so queued renders and load callbacks stop
        // touching the UI.
        _closed = true;
        _menu.Changed -= OnMenuChanged;
        if (!ok || _draft == null || string.IsNullOrWhiteSpace(_draft.Name))
            return;

        // Product side first, then the menu side. A rejected save reopens the editor
        // prefilled, so the operator's work survives.
        if (_menu.DishesAreProducts)
            await _menu.SaveDishProductAsync(_draft, _attrs);
        // The original is null for a new dish; the menu save runs after the product save when
        // dishes are products.
        var result = await _menu.SaveDishAsync(_original, _draft, _categoryId);
        // On failure a new instance reopens with the same inputs and is awaited, so this call
        // returns only when the retried editor has closed.
        if (!result.Success)
            await new DishEditor(_home, _menu, _anchor, _categoryId, _itemId)
            {
                _localPhoto = _localPhoto
            }.RunAsync((_original, _draft, _attrs));
    }

    /// <summary>
    /// Fills the draft for an existing dish; the dish comes through a callback that is marshalled
    /// onto the UI thread before it touches fields or controls.
    /// </summary>
    private async Task LoadAsync(string itemId)
    {
        // Declared outside the condition so the assignment inside the if can test the loaded value
        // for null.
        DishProductAttrs? attrs = null;
        try
        {
            await S.Menu.LoadDishAsync(itemId, _menu.FindDish(itemId), d =>
            {
                _home.Dispatcher.Invoke(() =>
                {
                    if (_closed || _dirty) return; // the operator is already in the form typing
                    // Original and draft start as the same record; later edits replace only
                    // _draft, leaving _original as loaded.
                    _original = d;
                    _draft = d;
                    // The first delivery builds the tabs; a later delivery keeps the selected tab
                    // and only refreshes the title and the current tab.
                    if (_tabs == null) ShowTabs(); else { UpdateChrome(); RenderTab(); }
                });
            }, S.Life);
            // The stock attributes come from the product; read them once when dishes are products.
            if (_menu.DishesAreProducts && (attrs = await _menu.LoadDishProductAttrsAsync(itemId)) != null
                && !_dirty)
            {
                // Adopted only while the editor is still clean, so stock edits already made are
                // kept.
                _attrs = attrs;
                // Re-renders only when the Stock tab is showing, because no other tab reads
                // _attrs.
                if (_tabs != null && Current == Tab.Stock) RenderTab();
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The error replaces the loading box only when no draft has arrived. Once the form is
            // up, a failed attribute read is dropped and the defaults stay; cancellation is not
            // caught here.
            if (_draft == null) _host.Content = new ErrorBox { Message = ReadFailures.Text(e) };
        }
    }

    /// <summary>
    /// Only the Recipe tab lists menu products and dishes, so menu changes are ignored while any
    /// other tab is showing.
    /// </summary>
    private void OnMenuChanged()
    {
        if (_closed || _tabs == null || Current != Tab.Recipe) return;
        RenderTab();
    }

    /// <summary>
    /// Falls back to Basics when the tabs are not built yet or nothing is selected (index -1).
    /// </summary>
    private Tab Current
        => _tabs is { SelectedIndex: var i } && i >= 0 && i < _tabKeys.Count ? _tabKeys[i] : Tab.Basics;

    private void ShowTabs()
    {
        // Cleared first so a rebuild never duplicates tab keys.
        _tabKeys.Clear();
        _tabKeys.AddRange([Tab.Basics, Tab.Photo, Tab.Availability, Tab.Options, Tab.Recipe,
                           Tab.Media, Tab.Pricing]);
        // Stock is always the last tab, so TabTitle's default arm and RenderTabNow's default case
        // both mean Stock.
        if (_menu.DishesAreProducts) _tabKeys.Add(Tab.Stock);
        _tabs = new TabControl();
        foreach (Tab key in _tabKeys)
            _tabs.Items.Add(new TabItem { Header = TabTitle(key), MinHeight = 40 });
        // The OriginalSource check ignores SelectionChanged events bubbling up from ComboBoxes
        // inside tab content, which would otherwise rebuild the tab on every picker change.
        _tabs.SelectionChanged += (_, e) => { if (e.OriginalSource == _tabs) RenderTabNow(); };
        _tabs.SelectedIndex = 0;
        _host.Content = _tabs;
        UpdateChrome();
        // Explicit first render, so the first tab has content whether or not the selection handler
        // already ran before the host showed the tabs.
        RenderTabNow();
    }

    /// <summary>
    /// Keep in step with the Tab enum; any value not listed falls to the Stock title.
    /// </summary>
    private static string TabTitle(Tab t) => t switch
    {
        Tab.Basics => BusinessStrings.TabBasics,
        Tab.Photo => BusinessStrings.TabPhoto,
        Tab.Availability => BusinessStrings.TabAvailability,
        Tab.Options => BusinessStrings.TabOptions,
        Tab.Recipe => BusinessStrings.TabRecipe,
        Tab.Media => BusinessStrings.TabMedia,
        Tab.Pricing => BusinessStrings.TabPricing,
        _ => BusinessStrings.TabStock
    };

    /// <summary>The action bar and the header title track the data without a full re-render.</summary>
    private void UpdateChrome()
    {
        EditableDish? d = _draft;
        // Save is enabled exactly when the draft has a non-blank name, the same condition RunAsync
        // checks before saving.
        _dialog.IsPrimaryEnabled = d != null && !string.IsNullOrWhiteSpace(d.Name);
        // A new dish keeps its fixed "new dish" title while the name is typed.
        if (_itemId == null) return;
        // Picks the name for the session locale from the base name and its translations; a blank
        // result falls back to the generic label.
        string position = d == null ? "" : Localize.Localized(d.Name, d.NameTranslations, Locale);
        _dialog.Title = string.IsNullOrWhiteSpace(position) ? BusinessStrings.DishName : position;
    }

    /// <summary>Apply a data change; re-render only when the visible content must change.</summary>
    private void Set(Func<EditableDish, EditableDish> edit, bool rerender = false)
    {
        // A no-op before the draft exists, so controls built from a missing draft cannot create
        // one.
        if (_draft == null) return;
        // The edit receives the current draft and returns a replacement record; nested lists are
        // rebuilt with SetAt and RemoveAt rather than changed in place.
        _draft = edit(_draft);
        _dirty = true;
        UpdateChrome();
        // Text fields pass false so the box being typed in is not rebuilt under the caret.
        // Structural changes such as add, delete, chips and toggles pass true because the visible
        // layout must change.
        if (rerender) RenderTab();
    }

    /// <summary>
    /// Same pattern as Set for the stock attributes; it skips UpdateChrome because the attributes
    /// never affect the name or the Save button.
    /// </summary>
    private void SetAttrs(DishProductAttrs attrs, bool rerender = false)
    {
        _attrs = attrs;
        _dirty = true;
        if (rerender) RenderTab();
    }

    /// <summary>One coalesced tab re-render, run after the current input pass, so the value a
    /// toggle or choice just produced is what the tab renders.</summary>
    private void RenderTab()
    {
        // A render already queued will read the latest state, so further requests in the same pass
        // are dropped; for example, three chip clicks before the dispatcher runs cause one
        // rebuild.
        if (_renderQueued) return;
        _renderQueued = true;
        // BeginInvoke queues the render behind the current input processing, so it sees every
        // change that pass made; the flag is reset first so a render can request another.
        _host.Dispatcher.BeginInvoke(() => { _renderQueued = false; RenderTabNow(); });
    }

    private void RenderTabNow()
    {
        // Nothing to draw after close, before the tabs exist, or without a draft.
        if (_closed || _tabs?.SelectedItem is not TabItem ti || _draft == null) return;
        // Scroll position of this tab item's previous content; it is restored below so a re-render
        // does not jump back to the top.
        double keep = (ti.Content as ScrollViewer)?.VerticalOffset ?? 0;
        var panel = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };
        var p = panel;
        switch (Current)
        {
            case Tab.Basics: BasicsTab(p, _draft); break;
            case Tab.Photo: PhotoTab(p, _draft); break;
            case Tab.Availability: AvailabilityTab(p, _draft); break;
            case Tab.Options: OptionsTab(p, _draft); break;
            case Tab.Recipe: RecipeTab(p, _draft); break;
            case Tab.Media: MediaTab(p, _draft); break;
            case Tab.Pricing: PricingTab(p, _draft); break;
            // Only Stock reaches the default case, as ShowTabs adds no other tab.
            default: StockTab(p, _draft); break;
        }
        // Bottom spacer so the last control is not flush with the dialog's action bar.
        p.Children.Add(new Border { Height = 48 });
        var sv = new ScrollViewer
        {
            Content = p,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Deferred to Loaded because the new viewer has no laid-out extent to scroll within before
        // then.
        if (keep > 0) sv.Loaded += (_, _) => sv.ScrollToVerticalOffset(keep);
        ti.Content = sv;
    }

    /// <summary>A new, empty dish in the given section, active by default.</summary>
    private static EditableDish Blank(string id, string categoryId)
        => new EditableDish { Id = id, CategoryId = categoryId, Status = "active" };

    // -- shared controls -----------------------------------------------------

    private static CheckBox Switch(string label, bool on, string? testId, Action<bool> onChange)
    {
        // IsChecked is set before the handlers are attached, so building the box reports no
        // change.
        var box = new CheckBox { Content = label, IsChecked = on, MinHeight = 36,
                                 VerticalContentAlignment = VerticalAlignment.Center,
                                 Margin = new Thickness(0, 2, 0, 2) };
        if (testId != null) box.TestId(testId);
        box.A11yName(label);
        // Both events map to the same callback with the new state; an indeterminate state is never
        // reported.
        box.Checked += (_, _) => onChange(true);
        box.Unchecked += (_, _) => onChange(false);
        return box;
    }

    private static TextBlock Heading(string text)
    {
        TextBlock t = Ux.Text(text, "Garvora.Text.Body", null, true, true);
        // Tighter bottom than top margin, so a heading sits close to its own section.
        t.Margin = new Thickness(0, 4, 0, 6);
        return t;
    }

    private static Button Link(string label, Action onClick, string? testId = null, bool enabled = true)
    {
        Button b = Ux.Button(label, testId, onClick, ButtonKind.Normal, enabled);
        // Left-aligned so the button keeps its natural width instead of stretching across the
        // panel.
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Margin = new Thickness(0, 4, 0, 4);
        return b;
    }

    /// <summary>Row builder: fill element plus controls pinned to the right, in order.</summary>
    private static DockPanel Line(UIElement fill, params UIElement[] right)
    {
        // LastChildFill lets the last child, the fill element, take whatever width the
        // right-docked controls leave.
        var dock = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 2, 0, 2) };
        // Reversed because each Dock.Right child takes the rightmost free space; for arguments
        // (box, currency) the currency is docked first at the far right, so the row reads box then
        // currency.
        foreach (UIElement e in Enumerable.Reverse(right))
        {
            DockPanel.SetDock(e, Dock.Right);
            // A 6-unit gap to the left of each right-side control; top and bottom margins are kept
            // and the right margin is zeroed.
            if (e is FrameworkElement f) f.Margin = new Thickness(6, f.Margin.Top, 0, f.Margin.Bottom);
            dock.Children.Add(e);
        }
        // Added last so it is the child that LastChildFill stretches.
        dock.Children.Add(fill);
        return dock;
    }

    private static Button DeleteButton(Action onClick)
        => Ux.IconButton("\uE74D", BusinessStrings.Delete, null, onClick);

    /// <summary>
    /// Returns a new list and leaves the input unchanged; an out-of-range index copies every
    /// element unchanged.
    /// </summary>
    private static IReadOnlyList<T> SetAt<T>(IReadOnlyList<T> list, int index, T value)
        => list.Select((v, i) => i == index ? value : v).ToList();

    /// <summary>
    /// Returns a new list without the element at index; an out-of-range index returns a full copy.
    /// </summary>
    private static IReadOnlyList<T> RemoveAt<T>(IReadOnlyList<T> list, int index)
        => list.Where((_, i) => i != index).ToList();

    // -- tabs ----------------------------------------------------------------

    private void OptionsTab(StackPanel p, EditableDish d)
    {
        // Variant groups come first, one card per group, then add-ons below a divider.
        p.Children.Add(Heading(BusinessStrings.VariantGroups));
        for (int g = 0; g < d.VariantGroups.Count; g++)
        {
            // Loop indexes are copied into locals so each closure captures its own group index
            // rather than the shared loop variable.
            int gi = g;
            VariantGroup group = d.VariantGroups[g];
            var box = new StackPanel();
            // Name edits do not re-render; deleting the group does, because the card must
            // disappear.
            box.Children.Add(Line(
                MenuFields.Labeled(BusinessStrings.GroupName, group.Name,
                    v => Set(x => x with
                    {
                        VariantGroups = SetAt(x.VariantGroups, gi, x.VariantGroups[gi] with { Name = v })
                    })),
                DeleteButton(() => Set(x => x with { VariantGroups = RemoveAt(x.VariantGroups, gi) }, true))));
            // Each variant row has a name, a price delta and a delete button.
            for (int v = 0; v < group.Variants.Count; v++)
            {
                int vi = v;
                Variant vr = group.Variants[v];
                // A zero price delta shows as an empty box, and text that ParseNum returns null
                // for is stored as 0, so an empty delta and zero are the same.
                box.Children.Add(Line(
                    MenuFields.Labeled(BusinessStrings.VariantName, vr.Name,
                        s => Set(x => UpdVariant(x, gi, vi, y => y with { Name = s }), false)),
                    MenuFields.Labeled(BusinessStrings.PriceDelta,
                        vr.Price == 0 ? "" : MenuFormat.TrimNum(vr.Price),
                        s => Set(x => UpdVariant(x, gi, vi,
                            y => y with { Price = MenuFormat.ParseNum(s) ?? 0 }), false), width: 110),
                    DeleteButton(() => Set(x => x with
                    {
                        VariantGroups = SetAt(x.VariantGroups, gi,
                            x.VariantGroups[gi] with { Variants = RemoveAt(x.VariantGroups[gi].Variants, vi) })
                    }, true))));
            }
            // A new variant gets an id from the "v" prefix and the current time, an empty name and
            // a zero delta, and the tab re-renders to show its row.
            box.Children.Add(Link(BusinessStrings.AddVariant, () =>
                Set(x => x with
                {
                    VariantGroups = SetAt(x.VariantGroups, gi,
                        x.VariantGroups[gi] with
                        {
                            Variants = [..x.VariantGroups[gi].Variants, new Variant(
                                MenuFormat.NewId("v", S.Env.NowMs()),
                                "", null, 0, null, null, null, null, null)]
                        })
                }, true)));
            // Each group's rows sit in one card, so a group's variants stay visually together.
            p.Children.Add(Card(box));
        }
        // A new group starts with an empty name and no variants; the test id makes this button
        // addressable in tests.
        p.Children.Add(Link(BusinessStrings.AddVariantGroup, () =>
            Set(x => x with
            {
                VariantGroups = [..x.VariantGroups, new VariantGroup(
                    MenuFormat.NewId("g", S.Env.NowMs()), "", null, [])]
            }, true), "add-variant-group"));

        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.Addons));
        // Add-ons reuse the VariantName label for their name field, and a zero or unparsed price
        // becomes 0 as with variant deltas.
        for (int i = 0; i < d.Addons.Count; i++)
        {
            int idx = i;
            AddOn a = d.Addons[i];
            p.Children.Add(Line(
                MenuFields.Labeled(BusinessStrings.VariantName, a.Name,
                    s => Set(x => x with
                    {
                        Addons = SetAt(x.Addons, idx, x.Addons[idx] with { Name = s })
                    })),
                MenuFields.Labeled(BusinessStrings.Price, a.Price == 0 ? "" : MenuFormat.TrimNum(a.Price),
                    s => Set(x => x with
                    {
                        Addons = SetAt(x.Addons, idx, x.Addons[idx] with
                        { Price = MenuFormat.ParseNum(s) ?? 0 })
                    }), width: 110),
                DeleteButton(() => Set(x => x with { Addons = RemoveAt(x.Addons, idx) }, true))));
        }
        // A new add-on starts with an empty name and a zero price, with an id from the "a" prefix
        // and the current time.
        p.Children.Add(Link(BusinessStrings.AddAddon, () =>
            Set(x => x with
            {
                Addons = [..x.Addons, new AddOn(MenuFormat.NewId("a", S.Env.NowMs()), "", null, 0,
                                                null, null, null, null)]
            }, true)));
    }

    // A change to one variant inside one group.
    private static EditableDish UpdVariant(EditableDish d, int gi, int vi, Func<Variant, Variant> f)
        => d with
        {
            VariantGroups = SetAt(d.VariantGroups, gi, d.VariantGroups[gi] with
            {
                Variants = SetAt(d.VariantGroups[gi].Variants, vi, f(d.VariantGroups[gi].Variants[vi]))
            })
        };

    /// <summary>
    /// Recipe components and combo items are picked from lists read at render time, which is why
    /// OnMenuChanged re-renders this tab when the menu changes.
    /// </summary>
    private void RecipeTab(StackPanel p, EditableDish d)
    {
        // May be empty while products are still loading; the add button below is disabled in that
        // case.
        IReadOnlyList<(string Id, string Name)> products = _menu.Products;
        // Toggling here does not re-render, unlike the Stock tab's switch, because nothing on this
        // tab depends on the flag.
        p.Children.Add(Switch(BusinessStrings.TrackStock, d.TrackStock, "track-stock",
                              on => Set(x => x with { TrackStock = on })));

        p.Children.Add(new Border { Height = 12 });
        p.Children.Add(Heading(BusinessStrings.TechCard));
        // Without products the existing rows still render, each with a placeholder entry in its
        // picker.
        if (products.Count == 0)
            p.Children.Add(Ux.Muted(BusinessStrings.NoProducts));
        // Each component row holds a product picker, a quantity and a delete button.
        for (int i = 0; i < d.Components.Count; i++)
        {
            int ci = i;
            DishComponent c = d.Components[i];
            p.Children.Add(Line(
                Picker(products, c.ProductId, id => Set(x => x with
                {
                    Components = SetAt(x.Components, ci, x.Components[ci] with { ProductId = id })
                })),
                Qty(c.Quantity, q => Set(x => x with
                {
                    Components = SetAt(x.Components, ci, x.Components[ci] with { Quantity = q })
                })),
                DeleteButton(() => Set(x => x with { Components = RemoveAt(x.Components, ci) }, true))));
        }
        // A new component starts on the first product with quantity 0; the button is disabled for
        // an empty list, so products[0] is only read when it exists.
        p.Children.Add(Link(BusinessStrings.AddComponent, () =>
            Set(x => x with
            {
                Components = [..x.Components, new DishComponent(products[0].Id, 0)]
            }, true), enabled: products.Count > 0));

        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.ComboSet));
        // Candidate dishes come from every category of the menu, as (id, name) pairs.
        IReadOnlyList<(string Id, string Name)> dishes = _menu.Categories
            .SelectMany(cat => cat.Items).Select(i => (i.Id, i.Name)).ToList();
        // Each combo row holds a dish picker, a quantity and a delete button.
        for (int i = 0; i < d.ComboItems.Count; i++)
        {
            int ci = i;
            DishComboItem c = d.ComboItems[i];
            p.Children.Add(Line(
                Picker(dishes, c.ItemId, id => Set(x => x with
                {
                    ComboItems = SetAt(x.ComboItems, ci, x.ComboItems[ci] with { ItemId = id })
                })),
                Qty(c.Quantity, q => Set(x => x with
                {
                    ComboItems = SetAt(x.ComboItems, ci, x.ComboItems[ci] with { Quantity = q })
                })),
                DeleteButton(() => Set(x => x with { ComboItems = RemoveAt(x.ComboItems, ci) }, true))));
        }
        // FirstOrDefault on an empty tuple list yields a default tuple whose Id is null, hence the
        // empty-string fallback; new combo items start at quantity 1.
        p.Children.Add(Link(BusinessStrings.AddComboItem, () =>
            Set(x => x with
            {
                ComboItems = [..x.ComboItems, new DishComboItem((dishes.FirstOrDefault().Id) ?? "", 1)]
            }, true), enabled: dishes.Count > 0));
    }

    /// <summary>
    /// Options are (id, name) pairs; onSelect receives only ids of enabled options that the user
    /// actually picks.
    /// </summary>
    private static ComboBox Picker(IReadOnlyList<(string Id, string Name)> options,
                                   string? selectedId, Action<string> onSelect)
    {
        var box = new ComboBox { MinHeight = 36, VerticalAlignment = VerticalAlignment.Bottom };
        box.A11yName(BusinessStrings.Product);
        // When the current id is not among the options (for example, null or a product no longer
        // listed), a disabled placeholder carrying that id is added so the box still shows a
        // selection.
        if (options.All(o => o.Id != selectedId))
            box.Items.Add(new ComboBoxItem
                { Content = BusinessStrings.Product, Tag = selectedId, IsEnabled = false });
        foreach ((string Id, string Name) in options)
            box.Items.Add(new ComboBoxItem { Content = Name, Tag = Id });
        // Assigned before the handler below is attached, so setting the initial selection reports
        // nothing.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
                              .FirstOrDefault(i => (string?)i.Tag == selectedId);
        box.SelectionChanged += (_, e) =>
        {
            // Marking the event handled keeps it from reaching the TabControl's SelectionChanged
            // handler.
            e.Handled = true;
            // The disabled placeholder is never reported, so picking it cannot write its stale id
            // back.
            if (box.SelectedItem is ComboBoxItem sel && sel.Tag is string id && sel.IsEnabled)
                onSelect(id);
        };
        return box;
    }

    /// <summary>
    /// Zero shows as an empty box, and text ParseNum returns null for becomes 0.
    /// </summary>
    private static StackPanel Qty(double value, Action<double> onChange)
        => MenuFields.Labeled(BusinessStrings.Quantity,
            value == 0 ? "" : MenuFormat.TrimNum(value), s => onChange(MenuFormat.ParseNum(s) ?? 0),
            width: 96);

    /// <summary>
    /// The gallery's first item is the cover; each card shows the kind, the URL if any, and
    /// set-cover and delete actions.
    /// </summary>
    private void MediaTab(StackPanel p, EditableDish d)
    {
        p.Children.Add(Heading(BusinessStrings.MediaGallery));
        for (int i = 0; i < d.Media.Count; i++)
        {
            int mi = i;
            DishMedia m = d.Media[i];
            var box = new StackPanel();
            // The first entry is labelled as the cover and drawn with the emphasised style.
            box.Children.Add(Ux.Text(i == 0 ? $"{m.Kind} · {BusinessStrings.CoverBadge}" : m.Kind,
                                     "Garvora.Text.Body", null, i == 0, true));
            if (m.Url is { } url)
                box.Children.Add(Ux.Text(url, "Garvora.Text.Muted", null, false, false));
            var actions = new List<UIElement>();
            // Only non-cover items can be promoted, so the action is absent on the first card.
            if (i != 0)
                actions.Add(Link(BusinessStrings.SetCover, () => Set(x =>
                {
                    // Moves the chosen item to the front and keeps the rest in order; for example,
                    // [A, B, C] with C picked becomes [C, A, B].
                    List<DishMedia> copy = [..x.Media];
                    DishMedia picked = copy[mi];
                    copy.RemoveAt(mi);
                    copy.Insert(0, picked);
                    return x with { Media = copy };
                }, true)));
            actions.Add(DeleteButton(() => Set(x => x with { Media = RemoveAt(x.Media, mi) }, true)));
            // The text block fills the row and the actions sit on the right, in the order they
            // were collected.
            p.Children.Add(Card(Line(box, [..actions])));
        }
        // Opens a prompt; the task is discarded, so the dialog is not blocked while it is open.
        var add = Ux.Button(BusinessStrings.AddVideoLink, null, () => _ = AddVideoLinkAsync());
        add.HorizontalAlignment = HorizontalAlignment.Right;
        add.Margin = new Thickness(0, 8, 0, 0);
        p.Children.Add(add);
    }

    private async Task AddVideoLinkAsync()
    {
        string? url = await MenuDialogs.PromptAsync(_host, BusinessStrings.AddVideoLink,
                                                    BusinessStrings.VideoUrl, "");
        // A null (cancelled) or empty answer adds nothing; any other text is stored as given.
        if (url is not { Length: > 0 }) return;
        // Appended after the existing media, so a new link only becomes the cover when the gallery
        // was empty.
        Set(x => x with { Media = [..x.Media, new DishMedia(MenuFormat.NewId("m", S.Env.NowMs()),
                                                            "video-link", url, null, null)] }, true);
    }

    private void PricingTab(StackPanel p, EditableDish d)
    {
        // Base price, then one price per location, the currency beside each field from the
        // location record, never a picker. Each field binds to its location id; blank means
        // the dish has no price there.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.BasePrice,
                                          d.Price is { } price ? MenuFormat.TrimNum(price) : "",
                                          v => Set(x => x with { Price = MenuFormat.ParseNum(v) }),
                                          testId: "base-price"));
        p.Children.Add(new Border { Height = 12 });
        p.Children.Add(Heading(BusinessStrings.MultiLocationPrice));
        p.Children.Add(Ux.Muted(BusinessStrings.PerLocationHint));
        p.Children.Add(new Border { Height = 8 });
        // One row for each session location, in the session's order; locations missing from the
        // map show an empty box.
        foreach (LocationInfo loc in S.Locations)
        {
            string id = loc.Id;
            TextBox box = MenuFields.Box(
                d.LocationPrices.TryGetValue(id, out double v) ? MenuFormat.TrimNum(v) : "",
                s => Set(x =>
                {
                    // A new dictionary, so the previous draft's map is never mutated.
                    var next = new Dictionary<string, double>(x.LocationPrices);
                    // A parsed number sets that location's price; anything ParseNum returns null
                    // for removes the entry, so clearing a box that way drops the location's
                    // price.
                    if (MenuFormat.ParseNum(s) is { } n) next[id] = n; else next.Remove(id);
                    return x with { LocationPrices = next };
                }),
                accessibleName: loc.DisplayName + " " + loc.Currency);
            box.Width = 130;
            TextBlock currency = Ux.Muted(loc.Currency);
            currency.VerticalAlignment = VerticalAlignment.Center;
            TextBlock label = Ux.Text(loc.DisplayName, "Garvora.Text.Body", null, false, false);
            label.VerticalAlignment = VerticalAlignment.Center;
            // The location name fills the row; the price box and then the currency sit on the
            // right.
            p.Children.Add(Line(label, box, currency));
        }
    }

    private void BasicsTab(StackPanel p, EditableDish d)
    {
        // The two texts, each with its per-language view; the field contents feed the dish's
        // name, description and translation maps.
        var name = new TranslatableField(BusinessStrings.DishName, d.Name, d.NameTranslations,
            S.ContentLanguages, Locale, "dish-name", 1, d.NameLanguage);
        // Each change stores the field's base text and a fresh dictionary copy of its
        // translations; there is no re-render, so typing keeps focus.
        name.Changed += () => Set(x => x with
        {
            Name = name.Base,
            NameTranslations = new Dictionary<string, string>(name.Translations)
        });
        // The description works like the name field, with its own base text and translation map.
        var desc = new TranslatableField(BusinessStrings.DishDescription, d.Description, d.DescriptionTranslations,
            S.ContentLanguages, Locale, "dish-description", 2, d.NameLanguage);
        desc.Changed += () => Set(x => x with
        {
            Description = desc.Base,
            DescriptionTranslations = new Dictionary<string, string>(desc.Translations)
        });
        p.Children.Add(name);
        p.Children.Add(desc);
        p.Children.Add(Ux.Muted(BusinessStrings.AutoTranslateNote));

        p.Children.Add(new Border { Height = 16 });
        p.Children.Add(Heading(BusinessStrings.DishStatus));
        var statuses = Ux.Wrap();
        // Three fixed status keys. Picking one re-renders so the highlighted chip moves.
        foreach ((string key, string label) in new[] { ("active", BusinessStrings.Active), ("paused", BusinessStrings.Paused), ("archived", BusinessStrings.Archived) })
            statuses.Children.Add(Ux.Chip(label, d.Status == key, null,
                () => Set(x => x with { Status = key }, true)));
        p.Children.Add(statuses);

        p.Children.Add(new Border { Height = 12 });
        p.Children.Add(Heading(BusinessStrings.Flags));
        var flags = Ux.Wrap();
        foreach (DishFlag flag in DishFlags.All)
        {
            // Membership is read from the rendered draft; the click handler re-checks the latest
            // draft before toggling.
            bool on = d.Tags.Contains(flag.Code);
            flags.Children.Add(Ux.Chip($"{flag.Icon} {flag.Label(Locale)}", on, null, () => Set(x => x with
            {
                Tags = x.Tags.Contains(flag.Code) ? x.Tags.Where(t => t != flag.Code).ToList() : [..x.Tags, flag.Code]
            }, true)));
        }
        p.Children.Add(flags);

        p.Children.Add(new Border { Height = 12 });
        // Flips a view flag only: the draft is not touched and the editor is not marked dirty.
        p.Children.Add(Link(BusinessStrings.Nutrition, () => { _showNut = !_showNut; RenderTab(); }));
        // When the nutrition section is collapsed, the tab ends here.
        if (!_showNut) return;
        // Cooking time is an integer written with the invariant culture; text ParseInt returns
        // null for clears it.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.CookingTime,
            d.CookingTime?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            v => Set(x => x with { CookingTime = MenuFormat.ParseInt(v) })));
        p.Children.Add(Num(BusinessStrings.Calories, d.Calories, v => Set(x => x with { Calories = v })));
        p.Children.Add(Num(BusinessStrings.Proteins, d.Proteins, v => Set(x => x with { Proteins = v })));
        p.Children.Add(Num(BusinessStrings.Fats, d.Fats, v => Set(x => x with { Fats = v })));
        p.Children.Add(Num(BusinessStrings.Carbs, d.Carbs, v => Set(x => x with { Carbs = v })));
    }

    /// <summary>
    /// Nullable number field: the value is shown trimmed, and whatever ParseNum returns, including
    /// null, is passed on.
    /// </summary>
    private static StackPanel Num(string label, double? value, Action<double?> onChange)
        => MenuFields.Labeled(label, value is { } n ? MenuFormat.TrimNum(n) : "",
            v => onChange(MenuFormat.ParseNum(v)));

    private void PhotoTab(StackPanel p, EditableDish d)
    {
        // The preview reflects the resulting image: a picked photo or an AI-built original
        // (bumped version), so the operator never has to close and reopen to see it.
        FrameworkElement preview;
        // Preview order: a photo uploaded in this session, then the server image when the dish has
        // one and a prefix is known, then an empty frame.
        if (_localPhoto is { } local)
            preview = MenuPictures.Frame(local, height: 220, margin: 12);
        else if (d.ImageCount > 0 && Domain.Length > 0)
            preview = MenuPictures.Frame(
                S.Menu.ImageUrl(Domain, d.Id, d.ImageVersion, "large"), height: 220, margin: 12);
        else
            preview = MenuPictures.Frame(null, height: 220, margin: 12);
        // The frame accepts a dropped photo.
        PhotoPicker.AcceptDrop(preview, picked => _ = UploadAsync(picked), m => PhotoError(m));
        p.Children.Add(preview);
        // Shown while an upload runs; the pick button below is disabled at the same time.
        if (_photoBusy)
            p.Children.Add(Ux.Muted(BusinessStrings.Saving));
        // Upload and picker errors are shown in red under the preview.
        if (_photoError is { } pe)
            p.Children.Add(Ux.Text(pe, "Garvora.Text.Body", Ux.Rgb(0xDC2626), false, true));
        var pick = Ux.Button(BusinessStrings.PickPhoto, "pick-photo", () =>
        {
            // A null result starts no upload; picker errors are reported through PhotoError.
            PhotoPicker.Picked? picked = PhotoPicker.Pick(PhotoError);
            if (picked != null) _ = UploadAsync(picked);
        }, ButtonKind.Normal, !_photoBusy);
        pick.HorizontalAlignment = HorizontalAlignment.Right;
        pick.Margin = new Thickness(0, 12, 0, 0);
        p.Children.Add(pick);

        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.AiImprove));
        p.Children.Add(Ux.Caption(BusinessStrings.AiPresets));
        var chips = Ux.Wrap();
        foreach (EnhancePreset preset in EnhancePresets.All)
            chips.Children.Add(Ux.Chip($"{preset.Icon} {preset.Label(Locale)}", _presetSel.Contains(preset.Id), null,
                () => { if (!_presetSel.Remove(preset.Id)) _presetSel.Add(preset.Id); RenderTab(); }));
        p.Children.Add(chips);
        // Stored without a re-render, so the box keeps focus while typing.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.AiPromptHint, _aiPrompt, v => _aiPrompt = v));
        // Enabled only when no enhancement is running and the draft has an uploaded image path;
        // the label shows progress while working.
        var improve = Ux.Button(_aiWorking ? BusinessStrings.AiEnhancing : BusinessStrings.AiImprove,
                                "ai-improve", () => _ = EnhanceAsync(), ButtonKind.Primary,
                                !_aiWorking && d.ImageCount > 0 && d.ImagePath != null);
        improve.HorizontalAlignment = HorizontalAlignment.Right;
        p.Children.Add(improve);
        // The enhanced image is previewed with an apply action that also clears this preview once
        // it succeeds.
        if (_aiResultUrl is { } result)
        {
            FrameworkElement resultFrame = MenuPictures.Frame(result, height: 200, margin: 12);
            resultFrame.Margin = new Thickness(0, 10, 0, 6);
            p.Children.Add(resultFrame);
            var apply = Ux.Button(BusinessStrings.ApplyResult, null, () => _ = ApplyUrlAsync(result, true));
            apply.HorizontalAlignment = HorizontalAlignment.Right;
            p.Children.Add(apply);
        }
        if (_aiError is { } err)
            p.Children.Add(Ux.Text(err, "Garvora.Text.Body", Ux.Rgb(0xDC2626), false, true));

        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.AiGenerate));
        // Named first: the generate button below reaches the prompt box through it when the
        // text changes, and C# rejects reading a definitely-unassigned local in the lambda.
        System.Windows.Controls.Button? generate = null;
        // Updates the button's enabled state directly instead of re-rendering, so typing stays in
        // the same box.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.AiPromptHint, _genPrompt, v =>
        {
            _genPrompt = v;
            if (generate != null) generate.IsEnabled = !_genWorking && !string.IsNullOrWhiteSpace(v);
        }));
        // Disabled while generating or while the prompt is blank.
        generate = Ux.Button(_genWorking ? BusinessStrings.AiEnhancing : BusinessStrings.AiGenerate,
                             "ai-generate", () => _ = GenerateAsync(), ButtonKind.Primary,
                             !_genWorking && !string.IsNullOrWhiteSpace(_genPrompt));
        generate.HorizontalAlignment = HorizontalAlignment.Right;
        p.Children.Add(generate);
    }

    /// <summary>
    /// Shared error sink for the picker and drag-and-drop; the re-render shows the message.
    /// </summary>
    private void PhotoError(string message)
    {
        _photoError = message;
        RenderTab();
    }

    private async Task UploadAsync(PhotoPicker.Picked picked)
    {
        // Ignored without a draft or while another upload is running.
        if (_draft == null || _photoBusy) return;
        _photoBusy = true;
        // The previous error is cleared and the busy state rendered before the upload starts.
        _photoError = null;
        RenderTab();
        try
        {
            (string path, long version) = await S.Images.UploadDishOriginalAsync(
                _draft.Id, picked.Bytes, picked.Ext, S.Life);
            // The preview bitmap is built from the same bytes, so the picked photo appears without
            // fetching it back.
            _localPhoto = MenuPictures.FromBytes(picked.Bytes);
            // Records the stored path and version and sets the image count to 1; the RenderTab
            // after the try redraws the tab.
            Set(x => x with { ImagePath = path, ImageVersion = version, ImageCount = 1 });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Prefixed with the file name and also shown as a toast, since the operator may be on
            // another tab by the time the upload fails.
            _photoError = picked.FileName + ": " + ReadFailures.Text(e);
            _home.Toast(_photoError);
        }
        // Reached after both success and a handled failure, so the pick button is enabled again
        // either way.
        _photoBusy = false;
        RenderTab();
    }

    private async Task EnhanceAsync()
    {
        // Needs an uploaded original; it captures the draft and path once, so later edits do not
        // change this request.
        if (_draft is not { ImagePath: { } path } d) return;
        _aiWorking = true;
        _aiError = null;
        // The previous result and error are cleared so the tab shows only this run's outcome.
        _aiResultUrl = null;
        RenderTab();
        try
        {
            // The selected presets' texts come in EnhancePresets.All order, followed by the free
            // text.
            var parts = EnhancePresets.All.Where(x => _presetSel.Contains(x.Id)).Select(x => x.PromptText)
                                      .Concat([_aiPrompt]);
            // Joined with spaces and trimmed; two presets with texts "A" and "B" and an empty
            // prompt give "A B " before trimming and "A B" after.
            string prompt = string.Join(" ", parts).Trim();
            string taskId = await S.Images.StartEnhanceAsync(d.Id, d.CategoryId, path, prompt, S.Life);
            // Waits for the started task to finish and returns its outcome.
            EnhanceResult outcome = await S.Images.AwaitEnhanceAsync(taskId, null, null, S.Life);
            // Done keeps the result URL, Error shows its message, and any other outcome shows the
            // generic failure text.
            switch (outcome)
            {
                case EnhanceResult.Done done: _aiResultUrl = done.ImageUrl; break;
                case EnhanceResult.Error err: _aiError = err.Message; break;
                default: _aiError = BusinessStrings.AiFailed; break;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Thrown failures show the generic text plus the read failure message; cancellation
            // passes through uncaught.
            _aiError = BusinessStrings.AiFailed + ": " + ReadFailures.Text(e);
        }
        _aiWorking = false;
        RenderTab();
    }

    private async Task GenerateAsync()
    {
        // A blank prompt does nothing, matching the button's disabled state.
        if (string.IsNullOrWhiteSpace(_genPrompt)) return;
        _genWorking = true;
        RenderTab();
        string? url = null;
        try
        {
            url = await S.Images.GenerateFromPromptAsync(_genPrompt, S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _aiError = BusinessStrings.AiFailed + ": " + ReadFailures.Text(e);
        }
        // A generated image is applied straight away as the original; clearResult is false, so a
        // pending enhancement result stays visible.
        if (url != null)
            await ApplyUrlAsync(url, false);
        else if (_aiError == null) _aiError = BusinessStrings.AiFailed;
        _genWorking = false;
        RenderTab();
    }

    private async Task ApplyUrlAsync(string url, bool clearResult)
    {
        // Nothing to attach the image to without a draft.
        if (_draft == null) return;
        try
        {
            (string path, long version) = await S.Images.ApplyImageUrlAsOriginalAsync(_draft.Id, url, S.Life);
            _localPhoto = null; // the version-keyed server image shows next render
            if (clearResult) _aiResultUrl = null;
            // Re-renders so the preview switches to the server image for the new version.
            Set(x => x with { ImagePath = path, ImageVersion = version, ImageCount = 1 }, true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Failures are shown in the AI error line, whichever action started the apply.
            _aiError = BusinessStrings.AiFailed + ": " + ReadFailures.Text(e);
            RenderTab();
        }
    }

    /// <summary>
    /// Three sections: stoplist, weekly schedule and happy-hour pricing rules.
    /// </summary>
    private void AvailabilityTab(StackPanel p, EditableDish d)
    {
        // Stoplist: on with no time means off until switched back; the lift actions set the
        // deadline to the end of the day or to tomorrow.
        p.Children.Add(Heading(BusinessStrings.StoplistTitle));
        // Decided by the menu controller from both the flag and the deadline, so the switch can
        // show the dish as active while the flag is still set.
        bool out86 = _menu.IsStoplisted(d.Stoplist, d.StoplistUntil);
        // Both switching on and switching off clear the deadline; on with no deadline means
        // stopped until switched back.
        p.Children.Add(Switch(out86 ? BusinessStrings.Sold86Now : BusinessStrings.Active,
            out86, "dish-86", on => Set(x => x with
            { Stoplist = on, StoplistUntil = null }, true)));
        // The deadline links follow the stored flag, not the computed state, so they stay visible
        // while the flag is set.
        if (d.Stoplist)
        {
            var lifts = Ux.Wrap(
                Link(BusinessStrings.Sold86Now, () => Set(x => x with { StoplistUntil = null }, true)),
                Link(BusinessStrings.Sold86Eod, () => Set(x => x with { StoplistUntil = _menu.StoplistEod() }, true)),
                Link(BusinessStrings.Sold86Tomorrow,
                     () => Set(x => x with { StoplistUntil = _menu.StoplistTomorrow() }, true)));
            foreach (FrameworkElement b in lifts.Children.OfType<FrameworkElement>())
                b.Margin = new Thickness(0, 4, 6, 4);
            p.Children.Add(lifts);
        }

        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.ScheduleTitle));
        // A missing availability or an empty schedule means the dish is always available.
        IReadOnlyList<DaySchedule> schedule = d.Availability?.Schedule ?? [];
        bool open = schedule.Count == 0;
        // Turning "always" on drops the schedule; turning it off creates a default week with every
        // day open from 09:00 to 22:00.
        p.Children.Add(Switch(BusinessStrings.ScheduleAlways, open, null, on => Set(x => x with
        {
            Availability = on ? null : new DishAvailability(DefaultWeek())
        }, true)));
        if (!open)
            foreach (Weekday wd in Weekdays.Order)
            {
                // A weekday missing from the schedule is shown as closed.
                DaySchedule day = schedule.FirstOrDefault(s => Weekdays.FromWire(s.Weekday) == wd)
                                  ?? new DaySchedule(Weekdays.Wire(wd), false, []);
                // Only the day's first period is shown; without one the row uses 09:00 to 22:00.
                DayPeriod period = day.Periods.FirstOrDefault() ?? new DayPeriod("p", "09:00", "22:00", false);
                string wire = Weekdays.Wire(wd);
                var row = Ux.Row();
                row.Margin = new Thickness(0, 2, 0, 2);
                // The label is the wire name's first character upper-cased plus its next two
                // characters.
                var toggle = Switch(char.ToUpperInvariant(wire[0]) + wire[1..3], day.IsOpen, null, on => Set(x =>
                {
                    // Opening a day stores the period shown in this row, and closing it clears the
                    // periods.
                    var days = UpsertDay(x.Availability?.Schedule ?? [], wd,
                        DayOf(x, wd) with { IsOpen = on, Periods = on ? [period] : [] });
                    return x with { Availability = new DishAvailability(days) };
                }, true));
                toggle.Width = 80;
                row.Children.Add(toggle);
                if (day.IsOpen)
                {
                    // Each edit rewrites the day with one period built from its current first
                    // period, changing only the start.
                    var start = MenuFields.Box(period.Start,
                        v => Set(x => x with
                        {
                            Availability = new DishAvailability(UpsertDay(x.Availability?.Schedule ?? [], wd,
                                DayOf(x, wd) with
                                {
                                    Periods = [PeriodOf(x, wd) with { Start = v }]
                                })),
                        }), accessibleName: wire + " start");
                    // Same as the start box, changing only the end time.
                    var end = MenuFields.Box(period.End,
                        v => Set(x => x with
                        {
                            Availability = new DishAvailability(UpsertDay(x.Availability?.Schedule ?? [], wd,
                                DayOf(x, wd) with
                                {
                                    Periods = [PeriodOf(x, wd) with { End = v }]
                                })),
                        }), accessibleName: wire + " end");
                    // The start gets a left gap from the toggle; an en dash separates start and
                    // end.
                    start.Width = end.Width = 96;
                    start.Margin = new Thickness(8, 0, 0, 0);
                    row.Children.Add(start);
                    row.Children.Add(new TextBlock { Text = " – ", VerticalAlignment = VerticalAlignment.Center });
                    row.Children.Add(end);
                }
                p.Children.Add(row);
            }
        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.HappyHour));
        // Each rule card has mode chips, a delete link and one value field that depends on the
        // mode.
        for (int i = 0; i < d.Pricing.Count; i++)
        {
            int idx = i;
            PricingRule r = d.Pricing[i];
            // Switching mode re-renders so the value field swaps between a percentage and an
            // absolute price.
            var head = Line(Ux.Row(
                Ux.Chip("%", r.Mode == "percent", null, () =>
                    Set(x => x with { Pricing = SetAt(x.Pricing, idx, x.Pricing[idx] with { Mode = "percent" }) }, true)),
                Ux.Chip(BusinessStrings.RuleAbsolutePrice, r.Mode == "absolute", null, () =>
                    Set(x => x with { Pricing = SetAt(x.Pricing, idx, x.Pricing[idx] with { Mode = "absolute" }) }, true))),
                Link(BusinessStrings.Delete, () =>
                    Set(x => x with { Pricing = RemoveAt(x.Pricing, idx) }, true)));
            // Percent mode edits DiscountPercent and any other mode edits Price; the unused value
            // stays stored in the rule.
            FrameworkElement value = r.Mode == "percent"
                ? Num(BusinessStrings.RuleDiscountPercent, r.DiscountPercent,
                      v => Set(x => x with
                      {
                          Pricing = SetAt(x.Pricing, idx, x.Pricing[idx] with { DiscountPercent = v })
                      }))
                : Num(BusinessStrings.RuleAbsolutePrice, r.Price,
                      v => Set(x => x with { Pricing = SetAt(x.Pricing, idx, x.Pricing[idx] with { Price = v }) }));
            p.Children.Add(Card(Ux.Column(4, head, value)));
        }
        // A new rule starts in percent mode with every other field null.
        p.Children.Add(Link(BusinessStrings.AddRule, () =>
            Set(x => x with
            {
                Pricing = [..x.Pricing, new PricingRule(MenuFormat.NewId("rule", S.Env.NowMs()),
                    null, null, null, "percent", null, null)]
            }, true)));
    }

    // The dish's entry for a weekday; open with no periods when it has none.
    private static DaySchedule DayOf(EditableDish x, Weekday wd)
        => x.Availability?.Schedule?.FirstOrDefault(s => Weekdays.FromWire(s.Weekday) == wd)
           ?? new DaySchedule(Weekdays.Wire(wd), true, []);

    /// <summary>
    /// The day's first period, or 09:00 to 22:00 when it has none.
    /// </summary>
    private static DayPeriod PeriodOf(EditableDish x, Weekday wd)
        => DayOf(x, wd).Periods.FirstOrDefault() ?? new DayPeriod("p", "09:00", "22:00", false);

    /// <summary>
    /// Every weekday open with one 09:00 to 22:00 period, in Weekdays.Order.
    /// </summary>
    private static List<DaySchedule> DefaultWeek()
        => Weekdays.Order.Select(w => new DaySchedule(Weekdays.Wire(w), true,
            [new DayPeriod("p", "09:00", "22:00", false)])).ToList();

    /// <summary>
    /// Replaces the entry whose wire weekday maps to wd. An empty schedule is first expanded to
    /// every weekday closed, so opening one day on an empty schedule leaves all the others closed.
    /// </summary>
    private static List<DaySchedule> UpsertDay(IReadOnlyList<DaySchedule> schedule, Weekday wd, DaySchedule day)
        => (schedule.Count == 0 ? Weekdays.Order.Select(w => new DaySchedule(Weekdays.Wire(w),
                false, [])).ToList() : [..schedule])
           .Select(x => Weekdays.FromWire(x.Weekday) == wd ? day : x).ToList();

    // A row-shaped section: rounded surface card (radius 10, 1dp border, padding 10).
    private static Border Card(UIElement content)
    {
        // Rounded card with a 1-unit border, 10-unit padding and corner radius, and small vertical
        // margins between cards.
        var b = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 4)
        };
        // Resource references, so the card's brushes follow changes to the named brand brushes.
        b.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        b.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return b;
    }

    // -- stock page ----------------------------------------------------------

    // Every control only flags the draft dirty; the attribute write to the product happens
    // once at save.
    private void StockTab(StackPanel p, EditableDish d)
    {
        // Re-renders because the rest of this tab appears only while stock is tracked.
        p.Children.Add(Switch(BusinessStrings.TrackStock, d.TrackStock, "dish-trackstock",
                              on => Set(x => x with { TrackStock = on }, true)));
        // Without tracking, the attribute controls are hidden; their values stay in _attrs.
        if (!d.TrackStock) return;
        // The snapshot is used only for display; every handler starts from the current _attrs, so
        // edits since this render are kept.
        DishProductAttrs a = _attrs;
        p.Children.Add(new Border { Height = 12 });
        p.Children.Add(Heading(BusinessStrings.StockUnit));
        var u = Ux.Wrap();
        // One chip per inventory unit; the selected one is highlighted and a click re-renders to
        // move the highlight.
        foreach (string unit in DishProductAttrs.InventoryUnits)
            u.Children.Add(Ux.Chip(unit, a.Unit == unit, null, () => SetAttrs(_attrs with { Unit = unit }, true)));
        p.Children.Add(u);
        p.Children.Add(new Border { Height = 12 });
        // Reorder point and par level store whatever ParseNum returns, so they can be null.
        p.Children.Add(Num(BusinessStrings.ReorderPoint, a.MinQty, v => SetAttrs(_attrs with { MinQty = v })));
        p.Children.Add(Num(BusinessStrings.ParLevelField, a.ParLevel, v => SetAttrs(_attrs with { ParLevel = v })));
        // A blank barcode is stored as null rather than an empty string.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.BarcodeField, a.Barcode ?? "",
            v => SetAttrs(_attrs with { Barcode = string.IsNullOrWhiteSpace(v) ? null : v }),
            testId: "dish-barcode"));
        // Shelf life is an integer number of days written with the invariant culture; text
        // ParseInt returns null for clears it.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.ShelfLifeField,
            a.ShelfLifeDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            v => SetAttrs(_attrs with { ShelfLifeDays = MenuFormat.ParseInt(v) })));
        p.Children.Add(Heading(BusinessStrings.StorageField));
        // The "none" chip sets the condition to null and is highlighted when no condition is set.
        var s = Ux.Wrap(Ux.Chip(BusinessStrings.StorageNone, a.StorageCondition == null, null,
            () => SetAttrs(_attrs with { StorageCondition = null }, true)));
        // Known condition codes get localized labels; any other code is shown as its raw value.
        foreach (string c in DishProductAttrs.StorageConditions)
            s.Children.Add(Ux.Chip(c switch
        {
            "frozen" => BusinessStrings.StorageFrozen, "chilled" => BusinessStrings.StorageChilled,
            "cool" => BusinessStrings.StorageCool, "ambient" => BusinessStrings.StorageAmbient, _ => c
        }, a.StorageCondition == c, null, () => SetAttrs(_attrs with { StorageCondition = c }, true)));
        p.Children.Add(s);
    }

    /// <summary>
    /// The Tab enum's values give tab identity; the on-screen order comes from the list ShowTabs
    /// builds, where Stock is added last and only when dishes are products.
    /// </summary>
    private enum Tab { Basics, Photo, Availability, Options, Recipe, Media, Pricing, Stock }
}
