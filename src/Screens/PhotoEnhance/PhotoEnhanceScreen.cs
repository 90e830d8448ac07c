/*
 * Builds and shows a modal photo-editing window on top of a session object that holds all
 * server-backed state. The constructor wires up keyboard, slider, wish box, timer and session
 * events. ShowAsync sizes the window, draws it, starts the session load in the background, waits
 * for the dialog to close and then tears everything down. Every state change goes through Render,
 * which merges requests into one Build. Build throws away the visual tree and rebuilds the header,
 * photo column, side panel and footer from the session's current Ui snapshot plus a few view-only
 * flags kept in fields. The compare slider and the wish box are kept across rebuilds and moved
 * into each new tree, so their value, caret and focus survive.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrareTec.Images;
using BrareTec.PhotoEnhance;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.PhotoEnhance;

/// <summary>
/// Окно фоторедактирования (ТЗ 8.5 п.9). Пока задание идёт, окно перерисовывается раз в секунду.
/// Модель вида и сетка состояний: <see cref="PhotoEnhanceScreenModel"/> и BrareTec.PhotoEnhance.
/// </summary>
internal sealed partial class PhotoEnhanceScreen
{
    readonly PhotoEnhanceSession _session;
    readonly string _locale;
    readonly PhotoEnhanceStrings _s;
    readonly string _subtitle;
    readonly string _currentUrl;
    readonly bool _hideTransparent;
    readonly Action? _onTopup;
    readonly FrameworkElement _anchor;
    readonly GarvoraDialog _dialog;
    readonly Border _root;
    /// <summary>
    /// Build runs this timer only while a job is running, so the elapsed time and stage refresh
    /// once a second.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Kept across rebuilds so the compare position is not lost. Its value is the fraction of the
    /// photo width, from the left, that shows the original.
    /// </summary>
    readonly Slider _split = new() { Minimum = 0, Maximum = 1, Value = 0.5, SmallChange = 0.05, LargeChange = 0.1, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// One instance is reused across rebuilds so typed text and the caret survive. Every user edit
    /// is pushed to the session draft.
    /// </summary>
    readonly TextBox _wish = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 64,
        MaxLength = 300,
    };

    /// <summary>
    /// _renderQueued merges render requests into one pass. _closed turns every later render, resize
    /// and close check into a no-op. _syncingWish stops the echo when Build copies the draft text
    /// into the box.
    /// </summary>
    bool _renderQueued, _closed, _syncingWish;
    /// <summary>
    /// Null means no version is picked. The special id "original" picks the original photo and
    /// hides any after image.
    /// </summary>
    string? _selectedVersionId;
    /// <summary>
    /// Set by the check_differences action and passed into the screen model. Cleared by
    /// ResetSelection when a new job starts.
    /// </summary>
    bool _reviewed;
    bool _holdOriginal, _moreOpen, _wishOpen, _frameOpen, _historyOpen;
    /// <summary>
    /// Null until the current job is rated. After that it holds "up" or the id of the chosen down
    /// reason.
    /// </summary>
    string? _rated;
    bool _reasonsOpen;
    /// <summary>
    /// _ratedJob is the job the rating fields belong to. _seenJob is the last ready job already
    /// reported to the session as seen.
    /// </summary>
    string? _ratedJob, _seenJob;
    /// <summary>
    /// The original-photo image that the slider clips in compare mode, and the grid that hosts it.
    /// PhotoBox resets both on every build.
    /// </summary>
    Image? _before;
    FrameworkElement? _beforeHost;
    /// <summary>
    /// Detaches the host-window resize handler set up by Fit; null when there is no host window.
    /// </summary>
    Action? _unfit;

    /// <summary>Ширина правой колонки; всё остальное место отдано фото.</summary>
    const double RightColumn = 336;

    /// <summary>
    /// Only ShowAsync creates the screen. The constructor wires events but draws nothing.
    /// </summary>
    PhotoEnhanceScreen(
        PhotoEnhanceSession session,
        string locale,
        string subtitle,
        string currentUrl,
        bool hideTransparent,
        Action? onTopup,
        FrameworkElement anchor)
    {
        _session = session;
        _locale = locale;
        _s = PhotoEnhanceTexts.ForLocale(locale);
        _subtitle = subtitle;
        _currentUrl = currentUrl;
        _hideTransparent = hideTransparent;
        _onTopup = onTopup;
        _anchor = anchor;
        // Holds the whole window content. Build replaces its Child on every pass.
        _root = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), ClipToBounds = true };
        _root.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        _root.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        _dialog = new GarvoraDialog
        {
            Title = _s.Title,
            Content = _root,
            CloseOnBackdrop = false,
            // Свой заголовок: стандартная рамка диалога не нужна.
            Template = BareTemplate(),
            BeforeDismiss = () =>
            {
                // The window may close at once if closing was already confirmed, if the draft has
                // no unsaved geometry, or if a job is running. Otherwise this attempt is cancelled
                // and the confirmation dialog runs asynchronously.
                if (_closed || !PhotoEnhanceDrafts.HasUnsavedGeometry(_session.Ui.Draft) || _session.Ui.Running)
                    return true;
                _ = AskCloseAsync();
                return false;
            },
        };
        AutomationProperties.SetAutomationId(_dialog, "photo-enhance-window");
        _dialog.PreviewKeyDown += OnKey;
        // Releasing space ends the hold-to-see-original started in OnKey.
        _dialog.PreviewKeyUp += (_, e) =>
        {
            if (e.Key == Key.Space && _holdOriginal)
            {
                _holdOriginal = false;
                Render();
            }
        };
        AutomationProperties.SetAutomationId(_split, "photo-enhance-compare");
        AutomationProperties.SetName(_split, _s.Before + " / " + _s.After);
        // Moving the slider only recomputes the clip; it needs no rebuild.
        _split.ValueChanged += (_, _) => UpdateClip();
        AutomationProperties.SetAutomationId(_wish, "photo-enhance-wish");
        AutomationProperties.SetName(_wish, _s.WishLabel);
        // The guard skips text set by Build from the draft, so only user typing reaches SetWish.
        _wish.TextChanged += (_, _) =>
        {
            if (!_syncingWish)
                _session.SetWish(_wish.Text);
        };
        // Each tick just requests a render; the elapsed-time text is recomputed in Build.
        _tick.Tick += (_, _) => Render();
        // Changed may be raised off the UI thread, so OnChanged moves the work onto the
        // dispatcher.
        _session.Changed += OnChanged;
    }

    /// <summary>
    /// Показать окно и дождаться его закрытия. Состояние с сервера сессия подтягивает в фоне,
    /// после закрытия окно отписывается и сессия закрывается.
    /// </summary>
    public static async Task ShowAsync(
        PhotoEnhanceSession session,
        string locale,
        string subtitle,
        string currentUrl,
        bool hideTransparent,
        Action? onTopup,
        FrameworkElement anchor)
    {
        // Order matters. Fit sizes the root before the first render. OpenAsync is not awaited, so
        // the first frame shows whatever the session already holds, and later Changed events
        // redraw it.
        var screen = new PhotoEnhanceScreen(session, locale, subtitle, currentUrl, hideTransparent, onTopup, anchor);
        screen.Fit();
        screen.Render();
        _ = session.OpenAsync();
        try
        {
            await GarvoraDialogs.ShowAsync(anchor, screen._dialog);
        }
        finally
        {
            // This runs whether the dialog closes normally or throws. _closed is set first so
            // renders still queued and window resizes do nothing afterwards.
            screen._closed = true;
            screen._tick.Stop();
            session.Changed -= screen.OnChanged;
            screen._unfit?.Invoke();
            session.Close();
        }
    }

    /// <summary>
    /// The template holds only a ContentPresenter, so the dialog draws just _root with its own
    /// header and no standard frame. Sealing makes the template read-only before use.
    /// </summary>
    static ControlTemplate BareTemplate()
    {
        var t = new ControlTemplate(typeof(GarvoraDialog));
        t.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        t.Seal();
        return t;
    }

    void Fit()
    {
        // Without a host window a fixed 1100×760 size is used.
        var win = Window.GetWindow(_anchor);
        if (win == null)
        {
            _root.Width = 1100;
            _root.Height = 760;
            return;
        }
        void Size()
        {
            // The window size minus a 48 px margin is clamped to 640–1240 wide and 480–860 high.
            // For example, a 1400×900 window gives 1240×852, and a 600 px wide window gives 640
            // (600 − 48 = 552, raised to the minimum).
            _root.Width = Math.Max(640, Math.Min(1240, win.ActualWidth - 48));
            _root.Height = Math.Max(480, Math.Min(860, win.ActualHeight - 48));
        }
        Size();
        // The window keeps resizing the root while the screen is open; the _closed check makes
        // later resizes do nothing.
        SizeChangedEventHandler onSize = (_, _) => { if (!_closed) Size(); };
        win.SizeChanged += onSize;
        _unfit = () => win.SizeChanged -= onSize;
    }

    async Task AskCloseAsync()
    {
        var d = new GarvoraDialog
        {
            Title = _s.Title,
            Content = GarvoraDialogs.Message(_s.CloseConfirm),
            PrimaryText = _s.CloseConfirmOk,
            SecondaryText = _s.Stay,
            PrimaryTestId = "photo-enhance-close-confirm",
            SecondaryTestId = "photo-enhance-close-stay",
        };
        // On "Stay", or if the prompt is dismissed, nothing changes and the editor stays open.
        var ok = await GarvoraDialogs.ShowAsync(_anchor, d);
        if (!ok)
            return;
        // _closed must be set before RequestClose so BeforeDismiss lets this close through instead
        // of asking again.
        _closed = true;
        _dialog.RequestClose(false);
    }

    /// <summary>
    /// Goes through BeforeDismiss, so unsaved geometry still triggers the confirmation.
    /// </summary>
    void RequestClose() => _dialog.RequestClose(false);

    // ----------------------------------------------------------------------- key

    void OnKey(object sender, KeyEventArgs e)
    {
        // Удержание пробела — «показать оригинал»; автоповтор не должен дёргать перерисовку.
        if (e.Key == Key.Space && !(Keyboard.FocusedElement is TextBox or ButtonBase))
        {
            // Key-down repeats while space is held find the flag already set and cause no further
            // renders.
            if (!_holdOriginal)
            {
                _holdOriginal = true;
                Render();
            }
            // Space is consumed here only when focus is not in a text box or on a button, so
            // typing and button presses keep working.
            e.Handled = true;
        }
    }

    // ----------------------------------------------------------------------- render

    void OnChanged(PhotoEnhanceUi ui)
    {
        // Events that arrive after close are dropped.
        if (_closed)
            return;
        if (_root.Dispatcher.CheckAccess())
            Render();
        else
            _ = _root.Dispatcher.InvokeAsync(Render);
    }

    /// <summary>Перерисовка одним проходом: вызовы до очередной сборки склеиваются.</summary>
    void Render()
    {
        // For example, three Changed events in one dispatcher turn produce a single Build.
        if (_renderQueued || _closed)
            return;
        _renderQueued = true;
        // Queued at render priority, so every request made before the pass runs is merged into it.
        _root.Dispatcher.InvokeAsync(() =>
        {
            // The flag is cleared before Build, so a Render call made during Build queues a fresh
            // pass instead of being lost.
            _renderQueued = false;
            if (!_closed)
                Build();
        }, DispatcherPriority.Render);
    }

    void Build()
    {
        // Everything below reads this one snapshot, so all parts of the window agree.
        var u = _session.Ui;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var view = u.View(now);
        // A quote counts as ready only when one exists and no recalculation is in progress.
        var model = PhotoEnhanceScreenModel.Model(view, u.Draft, u.Job, u.History, u.Quote != null && !u.Quoting, _selectedVersionId, _reviewed);
        // Frame bundles the derived values for all builders. FreeQuote is true only when a quote
        // exists and its shown price is exactly zero micros; a missing quote gives null == 0,
        // which is false.
        var f = new Frame(u, view, model, PhotoEnhanceJobFacts.LatestResult(u.Job), PhotoEnhanceMoneyFormat.Format(u.Quote?.Price.Shown, _locale), PhotoEnhanceMoneyFormat.Format(u.Job?.Price.Shown, _locale), u.Quote?.Price.Shown.UsdMicros == 0, now);

        // Оценка сбрасывается при смене задания; готовое задание отмечается просмотренным один раз.
        var j = u.Job;
        if (j != null)
        {
            // A new job id clears the rating and closes the reasons list, so a previous rating
            // never carries over.
            if (j.JobId != _ratedJob)
            {
                _ratedJob = j.JobId;
                _rated = null;
                _reasonsOpen = false;
            }
            // MarkSeen is called once per ready job id while this window is open, not on every
            // rebuild.
            if (j.State == "ready" && _seenJob != j.JobId)
            {
                _seenJob = j.JobId;
                _session.MarkSeen();
            }
        }

        // The timer runs only while the model reports a running job.
        if (model.Running)
        {
            if (!_tick.IsEnabled)
                _tick.Start();
        }
        else
            _tick.Stop();

        // The photo column takes all free width; the right panel is fixed at RightColumn (336 px).
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RightColumn) });
        var left = LeftColumn(f);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);
        var right = RightPanel(f);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // Header and footer are added before the grid. With LastChildFill the grid, added last,
        // fills the space between them.
        var panel = new DockPanel { LastChildFill = true };
        var header = Header(u);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        var footer = Footer(f);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        panel.Children.Add(grid);
        // Replacing Child drops the old tree. Only _split and _wish carry over, because they are
        // fields.
        _root.Child = panel;
    }

    // ----------------------------------------------------------------------- header / photo

    UIElement Header(PhotoEnhanceUi u)
    {
        // Баланс, история и закрытие — в своей колонке и не наезжают на заголовок.
        var grid = new Grid { Margin = new Thickness(20, 14, 12, 10) };
        // A star column for the title block and an auto column for balance, history and close.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = Ux.Text(_s.Title, "Garvora.Text.Title", null, false, true);
        var typeRow = Ux.Row();
        // The separator dot is added only when there is a subtitle.
        if (_subtitle.Length > 0)
        {
            var sub = Ux.Muted(_subtitle + "  ·  ");
            sub.VerticalAlignment = VerticalAlignment.Center;
            typeRow.Children.Add(sub);
        }
        var kindBtn = KindPicker(u);
        if (kindBtn != null)
            typeRow.Children.Add(kindBtn);
        var titleBlock = Ux.Column(2, title, typeRow);
        grid.Children.Add(titleBlock);

        var right = Ux.Row();
        right.VerticalAlignment = VerticalAlignment.Top;
        // If the balance cannot be formatted (for example, caps are not loaded yet), the balance
        // text is left out.
        var bal = PhotoEnhanceMoneyFormat.Format(u.Caps?.Balance, _locale);
        if (bal != null)
        {
            var el = Ux.Muted(PhotoEnhanceTexts.Fill(_s.Balance, ("amount", bal.Main)));
            el.VerticalAlignment = VerticalAlignment.Center;
            el.Margin = new Thickness(0, 0, 12, 0);
            right.Children.Add(el);
        }
        // With versions the button reads, for example, "History 5"; with none it shows just the
        // label.
        var n = u.History?.Versions.Count ?? 0;
        var hist = Ux.Button(n > 0 ? $"{_s.History} {n}" : _s.History, "photo-enhance-history", () =>
        {
            // Toggles between the collapsed strip of eight tiles and the full list in
            // VersionsStrip.
            _historyOpen = !_historyOpen;
            Render();
        });
        hist.Margin = new Thickness(0, 0, 8, 0);
        right.Children.Add(hist);
        // The close icon uses RequestClose, so the unsaved-geometry check applies here too.
        right.Children.Add(Ux.IconButton("\uE711", PhotoEnhanceLabels.Action("close", _locale), PhotoEnhanceContract.Element.Action("close"), RequestClose));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>Вид фото — ручное решение, ставится ещё до первого превью (ТЗ 8.4.1).</summary>
    Button? KindPicker(PhotoEnhanceUi u)
    {
        // The kind chosen in the draft wins over the kind from caps. With neither, no picker is
        // shown.
        var kind = u.Draft.PhotoKind ?? u.Caps?.PhotoKind;
        if (string.IsNullOrEmpty(kind))
            return null;
        var label = _s.OnPhoto + ": " + PhotoEnhanceLabels.Kind(kind, _locale) + " ▾";
        // Declared before it is assigned so the click handler can use the button as the menu's
        // placement target. The button is disabled while a job runs.
        Button? button = null;
        button = Ux.Button(label, "photo-enhance-kind-picker", () =>
        {
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            foreach (var item in PhotoEnhanceContract.Kind.All)
            {
                // The current kind is shown checked. Picking an item only updates the session; the
                // Changed event redraws the window.
                var mi = new MenuItem { Header = PhotoEnhanceLabels.Kind(item, _locale), IsChecked = item == kind };
                AutomationProperties.SetAutomationId(mi, PhotoEnhanceContract.Element.Kind(item));
                var pick = item;
                mi.Click += (_, _) => _session.SetKind(pick);
                menu.Items.Add(mi);
            }
            menu.IsOpen = true;
        }, ButtonKind.Normal, !u.Running);
        // Шире плашки текста — чтобы у кнопки была своя область нажатия.
        button.MinHeight = 36;
        button.Padding = new Thickness(10, 2, 10, 2);
        return button;
    }

    /// <summary>Фото и переключатели «до/после» (ТЗ 8.5 п.4).</summary>
    UIElement LeftColumn(Frame f)
    {
        var u = f.U;
        var panel = new DockPanel();
        panel.Margin = new Thickness(20, 0, 16, 12);
        panel.LastChildFill = true;

        // The before image is the history original (full URL, else its preview). Without history
        // it falls back to the card's current URL.
        var shownUrl = u.History?.Original is { } original ? original.Url ?? original.PreviewUrl : _currentUrl;
        // The version tile chosen in the strip, resolved against history and job by the screen
        // model.
        var versionUrl = PhotoEnhanceScreenModel.FindVersion(u.History, u.Job, _selectedVersionId);
        // The after image is chosen in order: the selected version; else the latest job result, if
        // the model is in compare mode; else the URL of the last apply. If none applies it is null
        // and only one photo is shown.
        var after = versionUrl != null
            ? versionUrl.Url ?? versionUrl.PreviewUrl
            : f.Result != null && f.Model.Compare
                ? f.Result.Url ?? f.Result.PreviewUrl
                : u.LastApply?.Url;
        // Picking the original tile forces a single-image view of the original.
        if (_selectedVersionId == "original")
            after = null;

        var column = new StackPanel();
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Frame and rotate chips are hidden while a job runs.
        if (!f.Model.Running)
        {
            actions.Children.Add(Ux.Chip(PhotoEnhanceLabels.Op("frame", _locale), _frameOpen,
                PhotoEnhanceContract.Element.Op("frame"), () => { _frameOpen = !_frameOpen; Render(); }));
            // A non-zero rotation is appended to the label, for example "· 90°", and highlights
            // the chip. Each click rotates through the session.
            var rotation = u.Draft.Geo.RotationDeg;
            actions.Children.Add(Ux.Chip(_s.Rotate + (rotation != 0 ? $" · {rotation}°" : ""), rotation != 0,
                PhotoEnhanceContract.Element.Op("rotate"), _session.Rotate));
        }
        // The show-original button appears only when there is both a before and an after image to
        // switch between.
        if (shownUrl != null && after != null)
        {
            // The 10-second Delay keeps the repeat button from firing repeated clicks during a
            // normal hold. The hold itself is driven by the mouse down and up handlers.
            var hold = new RepeatButton { Content = _s.ShowOriginal, MinHeight = 40, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 6), Delay = 10000 };
            AutomationProperties.SetName(hold, _s.ShowOriginal);
            hold.PreviewMouseLeftButtonDown += (_, _) => { _holdOriginal = true; Render(); };
            hold.PreviewMouseLeftButtonUp += (_, _) => { _holdOriginal = false; Render(); };
            // Leaving the button also ends the hold, since the mouse may be released elsewhere.
            hold.MouseLeave += (_, _) => { if (_holdOriginal) { _holdOriginal = false; Render(); } };
            actions.Children.Add(hold);
        }
        column.Children.Add(actions);
        // The ratio row is shown only when the frame chip is open and no job is running.
        if (_frameOpen && !f.Model.Running)
            column.Children.Add(FrameRow(u));
        if (shownUrl != null && after != null)
        {
            var hint = Ux.Caption(_s.HoldHint);
            hint.Margin = new Thickness(0, 2, 0, 4);
            column.Children.Add(hint);
        }
        var versions = VersionsStrip(f);
        if (versions != null)
            column.Children.Add(versions);
        DockPanel.SetDock(column, Dock.Bottom);
        panel.Children.Add(column);

        // Split comparison needs compare mode, two images, and no active hold.
        var compare = f.Model.Compare && !_holdOriginal && shownUrl != null && after != null;
        // A hold, or a missing after image, shows the before image; otherwise the after image is
        // shown.
        var url = _holdOriginal || after == null ? shownUrl : after;
        // The draft rotation is previewed only on the unedited photo (after is null). Processed
        // results are shown as they are.
        panel.Children.Add(PhotoBox(url, shownUrl, after, compare, after == null ? u.Draft.Geo.RotationDeg : 0, u.Loading));
        return panel;
    }

    UIElement PhotoBox(string? shownUrl, string? originalUrl, string? afterUrl, bool compare, int rotation, bool loading)
    {
        var host = new Grid { MinHeight = 240, ClipToBounds = true };
        var radius = new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = host };
        radius.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");

        // Cleared on every build so UpdateClip does nothing unless this pass sets up compare mode.
        _before = null;
        _beforeHost = null;
        if (compare)
        {
            // The after image sits at the bottom and the before image is stacked on top and
            // clipped from the left. The left part therefore shows the original up to the slider
            // fraction, and the rest shows the result.
            host.Children.Add(Picture(afterUrl));
            var before = Picture(originalUrl);
            _before = before;
            _beforeHost = host;
            host.Children.Add(before);
            host.Children.Add(Badge(_s.Before, HorizontalAlignment.Left));
            host.Children.Add(Badge(_s.After, HorizontalAlignment.Right));
            // Срез — доля ширины по слайдеру; пересчитывается при изменении размера.
            host.SizeChanged += (_, _) => UpdateClip();
        }
        else if (shownUrl != null)
        {
            var pic = Picture(shownUrl);
            if (rotation != 0)
                pic.LayoutTransform = new RotateTransform(rotation);
            host.Children.Add(pic);
        }
        else if (loading)
            host.Children.Add(new LoadingBox());
        else
        {
            var stub = Ux.Muted(PhotoEnhanceLabels.State("no_photo", _locale));
            stub.HorizontalAlignment = HorizontalAlignment.Center;
            stub.VerticalAlignment = VerticalAlignment.Center;
            host.Children.Add(stub);
        }

        // Удержание на фото показывает оригинал и без режима сравнения.
        if (originalUrl != null && afterUrl != null)
        {
            // A transparent background makes the empty parts of the grid receive mouse input, so
            // pressing anywhere on the photo area works.
            host.Background = Brushes.Transparent;
            host.MouseLeftButtonDown += (_, _) => { _holdOriginal = true; Render(); };
            host.MouseLeftButtonUp += (_, _) => { _holdOriginal = false; Render(); };
            host.MouseLeave += (_, _) => { if (_holdOriginal) { _holdOriginal = false; Render(); } };
        }

        var grp = Ux.Group("photo-enhance-photo", radius, PhotoEnhanceTexts.ForLocale(_locale).Title);
        var stack = new DockPanel { LastChildFill = true };
        if (compare)
        {
            // The single slider instance is moved under the photo on every compare build.
            DockPanel.SetDock(_split, Dock.Bottom);
            // An element can have only one parent panel, so the slider is detached from the
            // previous tree before being added here.
            if (_split.Parent is Panel p)
                p.Children.Remove(_split);
            stack.Children.Add(_split);
        }
        stack.Children.Add(grp);
        // Right after construction the host may still have zero size. The SizeChanged handler then
        // reapplies the clip once the real size is known.
        UpdateClip();
        return stack;
    }

    /// <summary>Обрезает оригинал слева по положению слайдера.</summary>
    void UpdateClip()
    {
        if (_before == null || _beforeHost == null)
            return;
        var w = _beforeHost.ActualWidth;
        var h = _beforeHost.ActualHeight;
        // For example, an 800×500 host with the slider at 0.5 shows the original in a 400×500
        // strip on the left. Math.Max keeps the rectangle from going negative.
        _before.Clip = new RectangleGeometry(new Rect(0, 0, Math.Max(0, w * _split.Value), Math.Max(0, h)));
    }

    /// <summary>
    /// Keyed by URL and static, so it is shared by every window and rebuild.
    /// </summary>
    static readonly Dictionary<string, BitmapImage> Pictures = []; // общий кэш на весь процесс

    /// <summary>Картинки кэшируются, чтобы не декодировать их заново при каждой перерисовке.</summary>
    static Image Picture(string? url)
    {
        var img = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // A blank URL yields an image with no source.
        if (string.IsNullOrWhiteSpace(url))
            return img;
        if (!Pictures.TryGetValue(url, out var bmp))
        {
            try
            {
                bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(url, UriKind.Absolute);
                // OnLoad decodes the whole image up front, so the bitmap does not depend on the
                // stream staying open.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Неудачная загрузка не остаётся в кэше.
                bmp.DownloadFailed += (_, _) => Pictures.Remove(url);
                // When more than 64 entries exist, the whole cache is cleared before the new entry
                // is added, so it holds at most 65 bitmaps.
                if (Pictures.Count > 64)
                    Pictures.Clear(); // кэш ограничен: при переполнении сбрасывается целиком
                Pictures[url] = bmp;
            }
            catch (Exception e) when (e is UriFormatException or NotSupportedException or ArgumentException or System.IO.IOException)
            {
                return img;
            }
        }
        img.Source = bmp;
        return img;
    }

    static Border Badge(string text, HorizontalAlignment side)
    {
        var b = new Border
        {
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            Background = Ux.Argb(0x99000000, 1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2, 8, 2),
            Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.SemiBold },
        };
        // The badge lets clicks through, so pressing on it still triggers the photo's
        // hold-to-see-original.
        b.IsHitTestVisible = false;
        return b;
    }

    // ----------------------------------------------------------------------- frame

    UIElement FrameRow(PhotoEnhanceUi u)
    {
        var row = new WrapPanel();
        // The ratio choices come from the "ratio" parameter of the contract's frame operation. If
        // the operation or parameter is missing, only the reset link is shown.
        var spec = PhotoEnhanceContractData.Operation("frame");
        var param = spec?.Params.GetValueOrDefault("ratio");
        // Null values become empty strings and are then dropped.
        var ratios = param?.Values.Select(v => v.ToString() ?? "").Where(v => v.Length > 0).ToList() ?? [];
        foreach (var r in ratios)
            row.Children.Add(Ux.Chip(
                r == "original" ? _s.RatioOriginal : r,
                u.Draft.Geo.Ratio == r,
                "photo-enhance-ratio-" + r,
                () => _session.SetRatio(r)));
        // Resets the draft geometry in the session; the Changed event redraws the row.
        row.Children.Add(Link(_s.ResetFrame, null, _session.ResetGeometry));
        return row;
    }

    // ----------------------------------------------------------------------- versions

    /// <summary>
    /// Лента версий: оригинал слева, затем версии по времени создания.
    /// В свёрнутом виде видны последние восемь, полный список — через «История».
    /// </summary>
    UIElement? VersionsStrip(Frame f)
    {
        var u = f.U;
        var history = u.History;
        // The strip is hidden only when there are no versions and no original.
        if (history == null || history.Versions.Count == 0 && history.Original == null)
            return null;
        // Gets the id of the version currently in the product card, which is marked on its tile.
        var current = PhotoEnhanceScreenModel.InCardVersionId(history);
        var list = new List<(string Id, PhotoEnhanceVersion Value)>();
        var original = history.Original;
        if (original != null)
            list.Add(("original", original));
        // Versions follow the original and are ordered by ordinal comparison of their CreatedAt
        // strings.
        foreach (var v in history.Versions.OrderBy(v => v.CreatedAt, StringComparer.Ordinal))
            list.Add((v.VersionId, v));
        // When collapsed with more than eight items, the last eight are shown. If there is an
        // original it stays first, followed by the last seven versions. For example, an original
        // plus 12 versions shows the original and versions 6–12.
        var visible = _historyOpen || list.Count <= 8
            ? list
            : history.Original == null
                ? list.TakeLast(8).ToList()
                : [list[0], .. list.Skip(1).TakeLast(7)]; // закреплённый оригинал не вытесняется из видимого
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        // The latest job result is tagged "new" until it becomes the applied version.
        var justApplied = f.Result?.VersionId;
        foreach (var (id, v) in visible)
        {
            // Numbers come from the position in the full list, so they stay the same when the
            // strip is collapsed. With the original at index 0, the first version is 1. Without
            // it, 1 is added to the index. For example, [original, a, b] labels b as "2".
            var label = id == "original" ? _s.Original : PhotoEnhanceTexts.Fill(_s.VersionN, ("n", (list.FindIndex(x => x.Id == id) + (original == null ? 1 : 0)).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Only one mark is shown, in this order: in the card, legacy, error, new.
            var mark = id == current ? _s.InCard
                : v.Mark == "legacy" ? _s.LegacyMark
                : v.Mark == "error" ? _s.ErrorMark
                : id == justApplied && u.AppliedVersionId != id ? _s.NewMark
                : null;
            var selected = _selectedVersionId == id;
            var pic = Picture(v.PreviewUrl ?? v.Url);
            pic.Width = 84;
            pic.Height = 60;
            pic.Stretch = Stretch.UniformToFill;
            var tile = Ux.Column(2, pic, Ux.Caption(label));
            if (mark != null)
                tile.Children.Add(Ux.Text(mark, "Garvora.Text.Caption", Ux.Rgb(0x2563EB, 1), false, true));
            var versionId = id;
            var b = Ux.CardButton(tile, PhotoEnhanceContract.Element.Version(id), mark != null ? label + " · " + mark : label,
                () => { _selectedVersionId = versionId == _selectedVersionId ? null : versionId; Render(); },
                selected ? Ux.Rgb(0x2563EB, 1) : null, null, selected ? 2 : 1);
            b.Width = 108;
            b.Margin = new Thickness(0, 0, 8, 0);
            // Marked handled so the right-click does not go further; it opens the details dialog
            // instead.
            b.MouseRightButtonUp += (_, e) => { e.Handled = true; _ = ShowDetailsAsync(v); };
            panel.Children.Add(b);
        }
        // The load-more link appears only in the expanded list and only while the server reports a
        // next page.
        if (_historyOpen && history.NextCursor != null)
            panel.Children.Add(Link(_s.HistoryMore, null, () =>
            {
                // New versions arrive through the session's Changed event, which redraws the
                // strip.
                _ = _session.MoreHistoryAsync();
            }));
        var scroll = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 6, 0, 0) };
        return Ux.Group("photo-enhance-versions", scroll, _s.History);
    }

    async Task ShowDetailsAsync(PhotoEnhanceVersion v)
    {
        var lines = new StackPanel();
        // Each detail line is added only when its data is present, so a version with no data shows
        // an empty details dialog.
        if (v.Operations.Count > 0)
            lines.Children.Add(Ux.Text(string.Join(", ", v.Operations.Select(op => PhotoEnhanceLabels.Op(op, _locale))), "Garvora.Text.Body", null, false, true));
        // If the charged amount cannot be formatted, the price text is left empty.
        if (v.Price?.Charged is { } charged)
            lines.Children.Add(Ux.Text(PhotoEnhanceTexts.Fill(_s.Charged, ("price", PhotoEnhanceMoneyFormat.Format(charged, _locale)?.Full ?? "")), "Garvora.Text.Body", null, false, true));
        if (v.Width is { } w && v.Height is { } h)
            lines.Children.Add(Ux.Text($"{w} × {h}", "Garvora.Text.Body", null, false, true));
        if (v.Model is { Length: > 0 } model)
            lines.Children.Add(Ux.Caption(PhotoEnhanceTexts.Fill(_s.DetailsModel, ("model", model))));
        // A dialog with only one button, used for information.
        var d = new GarvoraDialog { Title = _s.Details, Content = Ux.Group("photo-enhance-details", lines, _s.Details), ShowSecondary = false };
        await GarvoraDialogs.ShowAsync(_anchor, d);
    }

    // ----------------------------------------------------------------------- side panel

    UIElement RightPanel(Frame f)
    {
        var panel = new StackPanel();
        panel.Margin = new Thickness(16, 0, 20, 12);
        var state = f.Model.State;
        // The panel shows one of three modes: the result and rating panel for a result or a
        // review, job status with cancel while running, or the edit options otherwise.
        if (state is "result" or "needs_review")
            ResultBlock(panel, f);
        else if (f.Model.Running)
        {
            panel.Children.Add(Ux.Text(PhotoEnhanceLabels.State(state, _locale), "Garvora.Text.Body", null, false, true));
            // Cancel is offered only when the session allows it at this stage.
            if (_session.CanCancel())
            {
                var cancel = Ux.Button(PhotoEnhanceLabels.Action("cancel", _locale), PhotoEnhanceContract.Element.Action("cancel"), () => { _ = _session.CancelAsync(); }, ButtonKind.Normal, true);
                cancel.Margin = new Thickness(0, 10, 0, 0);
                cancel.HorizontalAlignment = HorizontalAlignment.Left;
                panel.Children.Add(cancel);
            }
        }
        else
            OpsBlock(panel, f.U);
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var border = new Border { BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(0, 4, 0, 0) };
        border.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        border.Child = scroll;
        return border;
    }

    /// <summary>«Что сделать»: главная операция, остальные операции, фоны, согласие и пожелание.</summary>
    void OpsBlock(StackPanel panel, PhotoEnhanceUi u)
    {
        // The layout splits the available operations into the primary one, visible chips, the
        // "more" list and backgrounds, based on caps, photo kind and the hide-transparent flag.
        var layout = PhotoEnhanceScreenModel.OpsLayout(u.Caps, u.Draft.PhotoKind ?? u.Caps?.PhotoKind, _hideTransparent);
        var ops = u.Draft.Ops;
        panel.Children.Add(Ux.Section(_s.WhatToDo));
        if (layout.Primary != null)
        {
            // Большая — с маркером выбора.
            var primary = layout.Primary;
            var on = ops.Contains(primary);
            var big = Ux.Chip((on ? "◉  " : "○  ") + PhotoEnhanceLabels.Op(primary, _locale), on, PhotoEnhanceContract.Element.Op(primary), () => _session.ToggleOp(primary));
            big.HorizontalAlignment = HorizontalAlignment.Stretch;
            big.HorizontalContentAlignment = HorizontalAlignment.Left;
            big.FontWeight = FontWeights.SemiBold;
            big.MinHeight = Ux.Touch;
            big.Margin = new Thickness(0, 6, 0, 8);
            panel.Children.Add(big);
        }
        var wrap = new WrapPanel();
        // Operations from the "more" list are added after the regular chips only while the list is
        // open.
        foreach (var id in layout.Chips.Concat(_moreOpen ? layout.More : []))
            wrap.Children.Add(Ux.Chip(PhotoEnhanceLabels.Op(id, _locale), ops.Contains(id), PhotoEnhanceContract.Element.Op(id), () => _session.ToggleOp(id)));
        if (layout.More.Count > 0)
            wrap.Children.Add(Ux.Chip(_moreOpen ? _s.Less : _s.More + " ▾", _moreOpen, "photo-enhance-more", () => { _moreOpen = !_moreOpen; Render(); }));
        panel.Children.Add(wrap);
        // A warning is shown when the screen model finds the draft needs one.
        if (PhotoEnhanceScreenModel.HasAppealWarning(u.Draft))
            panel.Children.Add(Ux.Text(_s.AppealWarning, "Garvora.Text.Caption", Ux.Rgb(0xB45309, 1), false, true).TestId("photo-enhance-appeal-warning"));
        if (layout.Backgrounds.Count > 0)
        {
            var capBg = Ux.Caption(_s.Background);
            capBg.Margin = new Thickness(0, 10, 0, 4);
            panel.Children.Add(capBg);
            // A null selection means the photo keeps its own background, which is offered as the
            // first chip.
            var selected = PhotoEnhanceScreenModel.SelectedBackground(u.Draft);
            var backgrounds = new WrapPanel();
            backgrounds.Children.Add(Ux.Chip(_s.BackgroundOwn, selected == null, null, () => _session.SetBackground(null)));
            foreach (var bg in layout.Backgrounds)
                backgrounds.Children.Add(Ux.Chip(PhotoEnhanceLabels.Op(bg, _locale), selected == bg, PhotoEnhanceContract.Element.Op(bg), () => _session.SetBackground(bg)));
            panel.Children.Add(backgrounds);
        }
        if (u.Caps?.PeopleConsentRequired ?? false)
        {
            var consent = new CheckBox { Content = _s.PeopleConsent, IsChecked = u.Draft.PeopleConsent, Margin = new Thickness(0, 8, 0, 0) };
            AutomationProperties.SetAutomationId(consent, PhotoEnhanceContract.Element.Action("confirm_consent"));
            // Click, not Checked, is handled, so only user clicks reach the session. Setting
            // IsChecked from the draft on rebuild does not send anything back.
            consent.Click += (_, _) => _session.SetPeopleConsent(consent.IsChecked.GetValueOrDefault());
            panel.Children.Add(consent);
        }
        // The wish editor stays collapsed behind a link only while it was never opened and the
        // draft wish is empty. Any draft text keeps the editor open.
        if (!_wishOpen && u.Draft.Wish.Length == 0)
        {
            var wish = Link("▸ " + _s.WishToggle, "photo-enhance-wish-toggle", () =>
            {
                _wishOpen = true;
                Render();
                // Focus is requested at Input priority, which runs after the render-priority
                // rebuild, so it lands on the box in the new tree.
                _ = _wish.Dispatcher.InvokeAsync(() => _wish.Focus(), DispatcherPriority.Input);
            });
            wish.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(wish);
            // Stops here so the editor, its caption and its hint are not built.
            return;
        }
        var cap = Ux.Caption(_s.WishLabel);
        cap.Margin = new Thickness(0, 12, 0, 4);
        panel.Children.Add(cap);
        // The box is rewritten only when the draft really differs, so the caret is not reset while
        // typing. The flag stops the rewrite from being sent back to the session.
        if (_wish.Text != u.Draft.Wish)
        {
            _syncingWish = true;
            _wish.Text = u.Draft.Wish;
            _syncingWish = false;
        }
        // The reused box is detached from the previous tree before it is added to this panel.
        if (_wish.Parent is Panel wp)
            wp.Children.Remove(_wish);
        panel.Children.Add(_wish);
        panel.Children.Add(Ux.Caption(_s.WishHint));
    }

    void ResultBlock(StackPanel panel, Frame f)
    {
        var job = f.U.Job;
        // Nothing is shown without a job.
        if (job == null)
            return;
        var doneOps = string.Join(", ", job.Operations.Select(o => PhotoEnhanceLabels.Op(o.Id, _locale)));
        if (doneOps.Length > 0)
            panel.Children.Add(Ux.Text("✓ " + PhotoEnhanceTexts.Fill(_s.DoneOps, ("ops", doneOps)), "Garvora.Text.Body", null, true, true));

        // Бесплатная переделка — только для причин, помеченных так в контракте.
        var freeRedoReason = _rated != null && PhotoEnhanceContractData.DownReasons.FirstOrDefault(r => r.Id == _rated)?.FreeRedo == true;

        if (_rated == null)
        {
            var ratedCap = Ux.Caption(_s.HowResult);
            ratedCap.Margin = new Thickness(0, 12, 0, 4);
            panel.Children.Add(ratedCap);
            var up = Ux.Button("👍 " + _s.RateUp, "photo-enhance-rate-up", () =>
            {
                // The thanks text is shown at once; the rating request runs without being awaited.
                _rated = "up";
                Render();
                _ = _session.RateAsync(true, null);
            });
            var down = Ux.Button("👎 " + _s.RateDown, "photo-enhance-rate-down", () =>
            {
                // A thumbs-down only opens the reason list. The rating is sent when a reason is
                // chosen.
                _reasonsOpen = true;
                Render();
            });
            up.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(Ux.Row(up, down));
        }
        else
        {
            var thanks = Ux.Muted(_s.Thanks);
            thanks.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(thanks);
        }
        if (_reasonsOpen && _rated == null)
        {
            var cap = Ux.Caption(_s.WhyDown);
            cap.Margin = new Thickness(0, 8, 0, 4);
            panel.Children.Add(cap);
            var reasons = new WrapPanel();
            foreach (var reason in PhotoEnhanceContract.DownReason.All)
                reasons.Children.Add(Ux.Chip(PhotoEnhanceLabels.Reason(reason, _locale), false, PhotoEnhanceContract.Element.Reason(reason), () =>
                {
                    // The chosen reason becomes _rated, which may unlock the free redo below if
                    // the contract marks it so.
                    _rated = reason;
                    _reasonsOpen = false;
                    Render();
                    _ = _session.RateAsync(false, reason);
                }));
            panel.Children.Add(reasons);
        }

        // The free redo needs the latest result to allow it, and then either a qualifying down
        // reason or the review state.
        if (f.Result?.FreeRedoAvailable == true && (freeRedoReason || f.View.State == "needs_review"))
        {
            var redo = Ux.Button(PhotoEnhanceLabels.Action("redo_free", _locale), PhotoEnhanceContract.Element.Action("redo_free"), () =>
            {
                // The selection is cleared so the window follows the new job instead of an old
                // version.
                ResetSelection();
                _ = _session.RedoFreeAsync();
            }, ButtonKind.Normal, true);
            redo.Margin = new Thickness(0, 10, 0, 0);
            redo.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(redo);
        }

        // На проверке можно оставить оригинал.
        if (f.View.State == "needs_review")
        {
            // A link to keep the original is offered only while the result is under review.
            var keep = Link(PhotoEnhanceLabels.Action("keep_original", _locale), PhotoEnhanceContract.Element.Action("keep_original"), () => _ = _session.KeepOriginalAsync());
            keep.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(keep);
        }
    }

    /// <summary>
    /// An immutable bundle made once per Build. Every builder reads the same snapshot, view, prices
    /// and timestamp, so the parts of the window agree.
    /// </summary>
    sealed record Frame(
        PhotoEnhanceUi U,
        PhotoEnhanceWindowView View,
        PhotoEnhanceScreenView Model,
        PhotoEnhanceVersion? Result,
        PhotoEnhanceMoneyText? Price,
        PhotoEnhanceMoneyText? JobPrice,
        bool FreeQuote,
        long Now);
}
