/*
 * Runs a modal dish editor. OpenAsync builds the editor and RunAsync shows it in one of three
 * ways: over a blank draft for a new dish, over a draft resumed after a failed save, or behind a
 * loading box while LoadAsync fetches the dish. Edits go through Set and SetAttrs, which replace
 * the immutable draft and mark it dirty, and UpdateChrome then refreshes the Save button, the note
 * and the title. RenderTabNow rebuilds only the selected tab from the draft, and RenderTab merges
 * many requests into one dispatcher pass. Menu.Changed is subscribed only while the modal is open.
 * After a Save close the draft goes to MenuController, and if that fails a new editor reopens with
 * the same draft and the error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrareTec.Common;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using BrareTec.VoiceUi;
using Garvora.Core.Models;
using Garvora.UI.Controls;
using Garvora.UI.Foundation;
using Garvora.UI.Theme;
using WpfControls = System.Windows.Controls;
using WpfMedia = System.Windows.Media;
using WpfMedia3D = System.Windows.Media.Media3D;

namespace BrareTec.Screens.Menu;

// Dish editor: a modal over the menu screen with one tab per part of the
// dish, a save note and an inline save error under the tabs.
internal sealed partial class DishEditor
{
    /// <summary>
    /// Holds the loading box, the error box or the tab control; 720 by 620 is only the upper bound,
    /// and the Loaded handler shrinks it to fit the window.
    /// </summary>
    private readonly WpfControls.ContentControl _host = new() { Width = 720, Height = 620 };
    /// <summary>
    /// Explains why Save is disabled and stays collapsed when its text is empty; UpdateChrome sets
    /// both.
    /// </summary>
    private readonly WpfControls.TextBlock _saveNote = Ux.Muted("");
    // The modal's inline save error.
    private readonly WpfControls.TextBlock _saveError = new WpfControls.TextBlock
    {
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Foreground = Ux.Rgb(0xDC2626),
        Visibility = System.Windows.Visibility.Collapsed,
        Margin = new System.Windows.Thickness(4, 6, 4, 0),
    }.TestId("dish-save-error");

    /// <summary>
    /// Copied into the retry editor when a save fails, so a picked photo survives the reopen.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? _localPhoto;

    private readonly HomeScreen _home;
    private readonly MenuController _menu;
    private readonly System.Windows.FrameworkElement _anchor;
    private readonly string _categoryId;
    private readonly string? _itemId;
    private readonly GarvoraDialog _dialog;
    /// <summary>
    /// Maps each TabItem index to its Tab, since Stock is appended only when dishes are products.
    /// </summary>
    private readonly List<Tab> _tabKeys = [];
    private WpfControls.TabControl? _tabs;
    /// <summary>The save failure shown in _saveError when the editor reopens
    /// after a failed save.</summary>
    private string? _saveErrorText;

    /// <summary>
    /// The dish as loaded, passed to SaveDishAsync next to the draft; it stays null for a new dish.
    /// </summary>
    private EditableDish? _original;
    /// <summary>
    /// The edited copy, replaced wholesale on every edit rather than mutated.
    /// </summary>
    private EditableDish? _draft;
    /// <summary>
    /// Placeholder product attributes until LoadAsync or SetAttrs replaces them; they are saved
    /// only when dishes are products.
    /// </summary>
    private DishProductAttrs _attrs = new("pcs", null, null, null, null, null);
    /// <summary>
    /// Set while a stored dish's attributes have not loaded and the user has not edited them; a
    /// save then leaves the stored product as it is.
    /// </summary>
    private bool _attrsPending;
    /// <summary>
    /// Gates both the Save button and the discard prompt, and once set it stops later load results
    /// from overwriting the user's edits.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Set when the dialog ends so that late load callbacks, menu changes and queued renders do
    /// nothing.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Set only after the user confirms discarding, so that the next dismissal is let through
    /// without asking again.
    /// </summary>
    private bool _discarding;
    private bool _renderQueued;

    // The loaded dish's card, sampled at render time.
    private StopScope? _cardScope;
    private StopTerm? _cardTerm;
    private long _cardActedAt;
    // Menu state the current availability tab was rendered from. Menu.Changed
    // must not rebuild the availability tab unless that state changed.
    private string? _liveSignature;
    private bool? _memberOptimistic;
    private bool _memberBusy;
    private string? _memberError;
    private (long At, bool Added)? _memberDone;
    private readonly Dictionary<string, double> _memberRestore = [];
    private System.Windows.Threading.DispatcherTimer? _memberDoneTimer;
    // The state the recipe tab last queued.
    private (string SellableId, string Line, bool? Queued)? _memberLastQueued;
    // Canonical option snapshots and the last queued draft signature for the
    // Options live stops; pending field edits are held outside the host
    // editor so Menu.Changed does not rebuild the TextBox while typing.
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? _optCanon;
    private string? _optCanonFor;
    private readonly Dictionary<string, OptionStopEdit> _optPending = [];
    private (long Token, string Message, OptionRef Ref, OptionStopEdit Inverse)? _optUndo;
    private string? _optError;
    private System.Windows.Threading.DispatcherTimer? _optUndoTimer;
    private string? _optFlushedFor;
    /// <summary>
    /// Stays null until the Options tab records a signature, and while it is null menu changes
    /// never rebuild that tab.
    /// </summary>
    private string? _optQueueSignature;
    private bool _showNut;
    private BrareTec.Screens.PhotoEnhance.PhotoEnhanceTile? _peTile;
    private string? _peTileKey;
    private string? _peAppliedUrl;
    private bool _peEditorOpen;
    private string _genPrompt = "";
    private bool _genWorking;
    private string? _genError;
    private bool _photoBusy;
    private string? _photoError;

    /// <summary>
    /// Save starts disabled and backdrop clicks are ignored, so the dialog closes only through its
    /// buttons or the discard prompt.
    /// </summary>
    private DishEditor(HomeScreen home, MenuController menu, System.Windows.FrameworkElement anchor,
        string categoryId, string? itemId)
    {
        _home = home;
        _menu = menu;
        _anchor = anchor;
        _categoryId = categoryId;
        _itemId = itemId;
        _dialog = new GarvoraDialog
        {
            Title = itemId == null ? BusinessStrings.NewDish : BusinessStrings.DishName,
            Content = _host,
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "dish-save",
            CloseTestId = "dish-close",
            IsPrimaryEnabled = false,
            CloseOnBackdrop = false,
        };

        _saveNote.Margin = new System.Windows.Thickness(4, 6, 4, 0);
        WpfControls.DockPanel.SetDock(_saveNote, WpfControls.Dock.Bottom);
        // DockPanel places children in the order they are added: the error docks bottom first and
        // so sits lowest, the note docks above it, and _host, added last, fills what remains.
        WpfControls.DockPanel body = new();
        WpfControls.DockPanel.SetDock(_saveError, WpfControls.Dock.Bottom);
        body.Children.Add(_saveError);
        body.Children.Add(_saveNote);
        body.Children.Add(_host);
        _dialog.Content = body;

        // Returning false cancels this dismissal; with unsaved edits the prompt runs on its own
        // and closes the dialog itself if the user confirms.
        _dialog.BeforeDismiss = () =>
        {
            if (!_dirty || _discarding) return true;
            _ = AskDiscardAsync();
            return false;
        };

        // Fit the editor into the window it opens over.
        _host.Loaded += (_, _) =>
        {
            if (System.Windows.Window.GetWindow(_anchor) is not { } window) return;
            // Example: a 700 by 600 window gives width min(720, max(300, 636)) = 636 and height
            // min(620, max(320, 380)) = 380.
            _host.Width = Math.Min(720, Math.Max(300, window.ActualWidth - 64));
            _host.Height = Math.Min(620, Math.Max(320, window.ActualHeight - 220));
        };
    }

    /// <summary>
    /// On confirm, _discarding is set before RequestClose(false) so that BeforeDismiss returns true
    /// instead of prompting again.
    /// </summary>
    private async Task AskDiscardAsync()
    {
        MenuLabels labels = _menu.Labels;
        GarvoraDialog ask = new()
        {
            Title = labels.UnsavedTitle,
            Content = GarvoraDialogs.Message(labels.UnsavedBody),
            PrimaryText = labels.UnsavedDiscard,
            PrimaryTestId = "unsaved-discard",
            SecondaryText = labels.UnsavedStay,
            SecondaryTestId = "unsaved-stay",
            IsDestructive = true,
        };
        if (!await GarvoraDialogs.ShowAsync(_anchor, ask)) return;
        _discarding = true;
        _dialog.RequestClose(false);
    }

    private BusinessSession S => _home.Session;
    private string Locale => S.Locale;
    /// <summary>
    /// Falls back to an empty string when no business is selected.
    /// </summary>
    private string Domain => S.Selected?.S3Prefix ?? "";

    /// <summary>
    /// The returned task completes only after the dialog closes and the save, including any retry
    /// editors, has finished.
    /// </summary>
    public static Task OpenAsync(HomeScreen home, MenuController menu, System.Windows.FrameworkElement anchor,
        string categoryId, string? itemId) =>
        new DishEditor(home, menu, anchor, categoryId, itemId).RunAsync(null);

    /// <summary>
    /// resume is null on the first open; on a retry it carries the original, the unsaved draft and
    /// the attributes.
    /// </summary>
    private async Task RunAsync((EditableDish Original, EditableDish Draft, DishProductAttrs Attrs)? resume)
    {
        _menu.Changed += OnMenuChanged;
        _ = _menu.LoadProductsAsync();

        // Only the retry path below sets this text, so a first open never shows the error line.
        if (_saveErrorText is { Length: > 0 } error)
        {
            _saveError.Text = error;
            _saveError.Visibility = System.Windows.Visibility.Visible;
        }

        if (resume is { } r)
        {
            _original = r.Original;
            _draft = r.Draft;
            _attrs = r.Attrs;
            // A resumed draft starts dirty so Save is enabled at once.
            _dirty = true;
            ShowTabs();
        }
        else if (_itemId == null)
        {
            // A new dish gets a fresh id from the session clock, and it starts clean so Save stays
            // disabled until the user enters a name.
            _draft = Blank(MenuFormat.NewId("item", S.Env.NowMs()), _categoryId);
            ShowTabs();
        }
        else
        {
            // The tabs are built later, when LoadAsync's callback delivers the dish.
            _host.Content = new LoadingBox();
            _ = LoadAsync(_itemId);
        }

        BusinessVoice voice = BusinessVoice.For(S);
        // The finally block ends the voice modal and unsubscribes even when showing the dialog
        // throws, so no menu event reaches a closed editor.
        string modalToken = voice.BeginModal("dish", _itemId, "menu", "dish");
        bool saved;
        try
        {
            saved = await GarvoraDialogs.ShowAsync(_anchor, _dialog);
        }
        finally
        {
            voice.EndModal(modalToken);
            _closed = true;
            _menu.Changed -= OnMenuChanged;
        }

        EditableDish? dish = _draft;
        // A cancelled close or an unnamed draft saves nothing.
        if (!saved || dish == null || string.IsNullOrWhiteSpace(dish.Name)) return;

        // When dishes are products, known attributes are saved first; only the result of
        // SaveDishAsync decides whether the editor reopens.
        if (_menu.DishesAreProducts && !_attrsPending)
            await _menu.SaveDishProductAsync(dish, _attrs);
        SignalResult result = await _menu.SaveDishAsync(_original, dish, _categoryId);
        if (result.Success) return;

        // Reopen over the unsaved draft with the failure shown.
        CatalogPatchText text = CatalogPatchText.ForLocale(S.Locale);
        // A blank error is shown as the offline text.
        string reason = string.IsNullOrWhiteSpace(result.Error) ? text.Offline : result.Error;
        // The retry is a fresh editor for the same category and item; because it resumes from this
        // draft, a new dish keeps its generated id.
        DishEditor retry = new(_home, _menu, _anchor, _categoryId, _itemId)
        {
            _localPhoto = _localPhoto,
            _attrsPending = _attrsPending,
            _saveErrorText = CatalogPatchText.Fill(text.NotSaved,
                ("name", Localize.Localized(dish.Name, dish.NameTranslations, Locale)),
                ("reason", reason)),
        };
        // Awaiting the retry holds the first OpenAsync until a save succeeds or the user gives up;
        // each failed save nests one more editor.
        await retry.RunAsync((_original!, dish, _attrs));
    }

    /// <summary>
    /// The callback runs on the UI dispatcher. It builds the tabs the first time it runs and on any
    /// later call refreshes the title and the current tab.
    /// </summary>
    private async Task LoadAsync(string itemId)
    {
        _attrsPending = true;
        try
        {
            await S.Menu.LoadDishAsync(itemId, _menu.FindDish(itemId), d => _home.Dispatcher.Invoke(() =>
            {
                // Once the user has edited, load results are ignored so they cannot replace the
                // draft.
                if (_closed || _dirty) return;
                _original = d;
                _draft = d;
                if (_tabs == null)
                {
                    ShowTabs();
                    return;
                }
                UpdateChrome();
                RenderTab();
            }), S.Life);

            // Attributes load after the dish and are dropped if the stock fields were edited
            // meanwhile; a failed load keeps them pending. Only the Stock tab shows them, so only
            // that tab is rerendered.
            if (_menu.DishesAreProducts
                && await _menu.LoadDishProductAttrsAsync(itemId) is var attrs
                && _attrsPending)
            {
                _attrsPending = false;
                if (attrs is null) return;
                _attrs = attrs;
                if (_tabs != null && Current == Tab.Stock) RenderTab();
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (_draft == null)
                _host.Content = new ErrorBox { Message = ReadFailures.Text(e) };
        }
    }

    /// <summary>
    /// Rebuilding a tab throws away its controls, so a menu change rerenders only where it is
    /// needed: always on Recipe, on Availability only when LiveSignature differs, and on Options
    /// only when the queued option signature differs.
    /// </summary>
    private void OnMenuChanged()
    {
        if (_closed || _tabs == null || _draft is not { } d) return;
        if (Current == Tab.Recipe)
        {
            RenderTab();
            return;
        }
        if (Current == Tab.Availability && LiveSignature(d) != _liveSignature)
        {
            RenderTab();
            return;
        }
        if (Current == Tab.Options && _optQueueSignature != null && OptionQueueSignature() != _optQueueSignature)
            RenderTab();
    }

    private Tab Current
    {
        get
        {
            // Falls back to Basics when nothing is selected or the index is outside _tabKeys.
            int i = _tabs?.SelectedIndex ?? -1;
            return i >= 0 && i < _tabKeys.Count ? _tabKeys[i] : Tab.Basics;
        }
    }

    /// <summary>
    /// Only the selected tab holds built content, and every tab switch rebuilds the newly selected
    /// one.
    /// </summary>
    private void ShowTabs()
    {
        _tabKeys.Clear();
        _tabKeys.AddRange([Tab.Basics, Tab.Photo, Tab.Availability, Tab.Options, Tab.Recipe, Tab.Media, Tab.Pricing]);
        if (_menu.DishesAreProducts) _tabKeys.Add(Tab.Stock);

        _tabs = new WpfControls.TabControl();
        for (int i = 0; i < _tabKeys.Count; i++)
            _tabs.Items.Add(new WpfControls.TabItem { Header = TabTitle(_tabKeys[i]), MinHeight = 40 }.TestId($"dish-tab-{i}"));
        _tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors such as combo boxes; the
            // OriginalSource check lets only real tab switches rerender.
            if (e.OriginalSource == _tabs) RenderTabNow();
        };
        _tabs.SelectedIndex = 0;
        _host.Content = _tabs;
        UpdateChrome();
        RenderTabNow();
    }

    /// <summary>
    /// The discard arm covers Stock.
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
        _ => BusinessStrings.TabStock,
    };

    /// <summary>
    /// Save is enabled only for a non-blank name with unsaved changes, and the note shows the first
    /// reason that blocks it, with a missing name checked before no changes. The title follows the
    /// localized name only for existing dishes.
    /// </summary>
    private void UpdateChrome()
    {
        EditableDish? d = _draft;
        bool named = d != null && !string.IsNullOrWhiteSpace(d.Name);
        _dialog.IsPrimaryEnabled = named && _dirty;
        _saveNote.Text = d == null ? ""
            : !named ? _menu.Labels.NameRequired
            : !_dirty ? _menu.Labels.NoChanges
            : "";
        _saveNote.Visibility = _saveNote.Text.Length == 0
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        if (_itemId == null) return;
        string title = d == null ? "" : Localize.Localized(d.Name, d.NameTranslations, Locale);
        _dialog.Title = string.IsNullOrWhiteSpace(title) ? BusinessStrings.DishName : title;
    }

    /// <summary>
    /// The edit function receives the current draft, so closures built at render time apply to the
    /// latest draft rather than the one drawn. Structural edits pass rerender; typing does not, so
    /// text boxes are not rebuilt under the cursor.
    /// </summary>
    private void Set(Func<EditableDish, EditableDish> edit, bool rerender = false)
    {
        if (_draft == null) return;
        _draft = edit(_draft);
        _dirty = true;
        UpdateChrome();
        if (rerender) RenderTab();
    }

    private void SetAttrs(DishProductAttrs attrs, bool rerender = false)
    {
        _attrs = attrs;
        _attrsPending = false;
        _dirty = true;
        UpdateChrome();
        if (rerender) RenderTab();
    }

    // Coalesces rerenders requested during one dispatcher frame.
    private void RenderTab()
    {
        // Several Set calls in one handler cause one rebuild; the flag is cleared before rendering
        // so a render that asks for another is queued rather than dropped.
        if (_renderQueued) return;
        _renderQueued = true;
        _host.Dispatcher.BeginInvoke(new Action(() =>
        {
            _renderQueued = false;
            RenderTabNow();
        }));
    }

    private void RenderTabNow()
    {
        // Nothing renders after close, before the tabs exist or before a draft is present.
        if (_closed || _tabs?.SelectedItem is not WpfControls.TabItem item || _draft is not { } d) return;

        // The old scroll offset is reapplied once the new viewer loads, so rerendering does not
        // jump to the top.
        double keep = (item.Content as WpfControls.ScrollViewer)?.VerticalOffset ?? 0;
        WpfControls.StackPanel p = new() { Margin = new System.Windows.Thickness(16, 12, 16, 12) };
        switch (Current)
        {
            case Tab.Basics: BasicsTab(p, d); break;
            case Tab.Photo: PhotoTab(p, d); break;
            case Tab.Availability: AvailabilityTab(p, d); break;
            case Tab.Options: OptionsTab(p, d); break;
            case Tab.Recipe: RecipeTab(p, d); break;
            case Tab.Media: MediaTab(p, d); break;
            case Tab.Pricing: PricingTab(p, d); break;
            default: StockTab(p, d); break;
        }
        p.Children.Add(new WpfControls.Border { Height = 48 });

        WpfControls.ScrollViewer sv = new()
        {
            Content = p,
            VerticalScrollBarVisibility = WpfControls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = WpfControls.ScrollBarVisibility.Disabled,
        };
        if (keep > 0) sv.Loaded += (_, _) => sv.ScrollToVerticalOffset(keep);
        item.Content = sv;
    }

    private static EditableDish Blank(string id, string categoryId) =>
        new() { Id = id, CategoryId = categoryId, Status = "active" };

    /// <summary>
    /// IsChecked is set before the handlers are attached, so building does not call onChange; any
    /// later change, by the user or by code, calls it.
    /// </summary>
    private static WpfControls.CheckBox Switch(string label, bool on, string? testId, Action<bool> onChange)
    {
        WpfControls.CheckBox c = new()
        {
            Content = label,
            IsChecked = on,
            MinHeight = 36,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 2, 0, 2),
        };
        if (testId != null) c.TestId(testId);
        c.A11yName(label);
        c.Checked += (_, _) => onChange(true);
        c.Unchecked += (_, _) => onChange(false);
        return c;
    }

    private static WpfControls.TextBlock Heading(string text)
    {
        WpfControls.TextBlock t = Ux.Text(text, "Garvora.Text.Body", null, true, true);
        t.Margin = new System.Windows.Thickness(0, 4, 0, 6);
        return t;
    }

    private static WpfControls.Button Link(string label, Action onClick, string? testId = null, bool enabled = true)
    {
        WpfControls.Button b = Ux.Button(label, testId, onClick, ButtonKind.Normal, enabled);
        b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        b.Margin = new System.Windows.Thickness(0, 4, 0, 4);
        return b;
    }

    // One row: `fill` takes the remaining width, `right` docks to the right in order.
    private static WpfControls.DockPanel Line(System.Windows.UIElement fill, params System.Windows.UIElement[] right)
    {
        WpfControls.DockPanel row = new() { LastChildFill = true, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        // Each right-docked child takes the rightmost free space, so adding them in reverse keeps
        // reading order: for [a, b], b docks at the far edge and a lands to its left. Each gets a
        // left gap of 6 and keeps its vertical margins.
        foreach (System.Windows.UIElement e in Enumerable.Reverse(right))
        {
            WpfControls.DockPanel.SetDock(e, WpfControls.Dock.Right);
            if (e is System.Windows.FrameworkElement fe)
                fe.Margin = new System.Windows.Thickness(6, fe.Margin.Top, 0, fe.Margin.Bottom);
            row.Children.Add(e);
        }
        row.Children.Add(fill);
        return row;
    }

    private static WpfControls.Button DeleteButton(Action onClick) =>
        Ux.IconButton("\uE74D", BusinessStrings.Delete, null, onClick);

    /// <summary>
    /// Both return a new list and leave the input as it was; an index outside the list yields an
    /// unchanged copy.
    /// </summary>
    private static IReadOnlyList<T> SetAt<T>(IReadOnlyList<T> list, int index, T value) =>
        list.Select((v, i) => i == index ? value : v).ToList();

    private static IReadOnlyList<T> RemoveAt<T>(IReadOnlyList<T> list, int index) =>
        list.Where((_, i) => i != index).ToList();
}
