/*
 * Builds the staff screen: a list tab and a timesheet tab drawn from one StaffController that is
 * shared by every screen opened for the same session. The controller is created once per
 * BusinessSession and keeps its data between visits. Its Changed notifications are merged into one
 * Render posted to the dispatcher, and Render redraws progress, actions, banners, chips, list and
 * timesheet from the controller's current state. Search text and filter chips only redraw the list
 * and timesheet locally. Refresh, month buttons and the first load call the controller. Static
 * helpers turn employee data, tiers and error codes into pills, avatars, brushes and localized
 * text.
 */
using BrareTec.Screens.Sections;
using BrareTec.Session;
using BrareTec.Staff;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.UI.Theme;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace BrareTec.Screens.Staff;

/// <summary>
/// Сотрудники: список и табель — две вкладки одного экрана. Пригласить
/// может только владелец, Обновить видно на обеих вкладках.
/// </summary>
public sealed class StaffScreen : SectionScreen
{
    /// <summary>
    /// Keyed weakly by session, so each session gets exactly one controller, and the table does not
    /// by itself keep a session or its controller alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        BrareTec.Session.BusinessSession,
        StaffController
    > Controllers = new();

    private readonly StaffController _c;

    public StaffScreen(HomeScreen home) : base(home, BusinessStrings.StaffTitle)
    {
        // The factory runs only for a session that has no controller yet. The zone and clock
        // lambdas are evaluated on each call, so they read the session's Selected business and Env
        // at that moment, not at creation.
        _c = Controllers.GetValue(
            Session,
            (s) =>
                new StaffController(
                    new StaffRepository(s.Env),
                    () => StaffLogic.ZoneOf(s.Selected?.Timezone),
                    () => s.Env.NowMs()
                )
        );
        // Layout: the manager note and progress over two tabs, the list (search, filter chips) and
        // the timesheet (month switcher).
        _managerNote = Ux.Caption(BusinessStrings.StaffManagerNote);
        _managerNote.Margin = new Thickness(16, 4, 16, 4);
        _progress = new ProgressBar { IsIndeterminate = true, Height = 2 };
        _search = new SearchBox(BusinessStrings.StaffSearch) { Margin = new Thickness(16, 8, 16, 4) }.TestId("staff-search");
        // Text changes are observed through the property descriptor. The handler is added on
        // Loaded and removed on Unloaded, because the descriptor's handler list would otherwise
        // keep referencing this screen.
        var searchText = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(SearchBox.TextProperty, typeof(SearchBox));
        _chips = Ux.Wrap();
        _chips.Margin = new Thickness(16, 0, 16, 4);
        _listHost = new ContentControl();
        var listPanel = new DockPanel();
        // DockPanel fills the remaining space with its last child, so _listHost must be added
        // after the docked search box and chips.
        DockPanel.SetDock(_search, Dock.Top);
        DockPanel.SetDock(_chips, Dock.Top);
        listPanel.Children.Add(_search);
        listPanel.Children.Add(_chips);
        listPanel.Children.Add(_listHost);
        _month = Ux.Text("", "Garvora.Text.Body", null, true);
        _month.VerticalAlignment = VerticalAlignment.Center;
        _month.Margin = new Thickness(8, 0, 8, 0);
        // The arrows only ask the controller to shift the month. _month.Text is set from _c.Month
        // in Render, not here.
        var monthRow = Ux.Row(Ux.IconButton("\uE76B", "←", "staff-month-prev", OnPrevMonth), _month,
            Ux.IconButton("\uE76C", "→", "staff-month-next", OnNextMonth));
        monthRow.Margin = new Thickness(16, 8, 16, 4);
        _sheetHost = new ContentControl();
        var sheetPanel = new DockPanel();
        DockPanel.SetDock(monthRow, Dock.Top);
        sheetPanel.Children.Add(monthRow);
        sheetPanel.Children.Add(_sheetHost);
        _tabList = new TabItem { Header = BusinessStrings.StaffTabList, Content = listPanel }.TestId("staff-tab-list");
        _tabSheet = new TabItem { Header = BusinessStrings.StaffTabTimesheet, Content = sheetPanel }.TestId("staff-tab-sheet");
        // Tab order matters only for display. Tab decides the tab by reference to _tabSheet, not
        // by index.
        _tabs = new TabControl { Items = { _tabList, _tabSheet } };
        _tabs.SelectionChanged += OnTabChanged;
        var body = new DockPanel();
        DockPanel.SetDock(_progress, Dock.Top);
        DockPanel.SetDock(_managerNote, Dock.Top);
        body.Children.Add(_progress);
        body.Children.Add(_managerNote);
        body.Children.Add(_tabs);
        Body = body;
        // Loaded and Unloaded can fire more than once as the screen enters and leaves the visual
        // tree, so each handler must tolerate repeats.
        Loaded += OnLoaded;
        Loaded += (_, _) => searchText.AddValueChanged(_search, OnSearchChanged);
        Unloaded += OnUnloaded;
        Unloaded += (_, _) => searchText.RemoveValueChanged(_search, OnSearchChanged);
    }

    private readonly TabControl _tabs;
    private readonly TabItem _tabList;
    private readonly TabItem _tabSheet;
    private readonly TextBlock _managerNote;
    private readonly ProgressBar _progress;
    private readonly SearchBox _search;
    private readonly WrapPanel _chips;
    private readonly ContentControl _listHost;
    private readonly TextBlock _month;
    private readonly ContentControl _sheetHost;
    /// <summary>
    /// The filter is held by the screen, not the controller, so a newly constructed screen starts
    /// from the enum's default value even though the data is cached.
    /// </summary>
    private StaffFilter _filter;
    /// <summary>
    /// Set while a Render is already posted, so a burst of Changed events produces a single redraw.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// Guards the one-time work in OnLoaded (back-button tagging and the initial refresh) for this
    /// screen instance.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Any selection other than _tabSheet counts as the list tab.
    /// </summary>
    private StaffTab Tab =>
        ReferenceEquals(_tabs.SelectedItem, _tabSheet) ? StaffTab.Sheet : StaffTab.List;

    private bool IsOwner => Session.IsAccountOwner;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Перевешивание на каждой входной в экран — синглтон переживает выход
        _c.Changed -= QueueRender;
        _c.Changed += QueueRender;
        // Draws the cached controller state right away, so returning to the screen shows the
        // previous data before any refresh finishes.
        Render();
        if (_started)
            return;
        _started = true;
        TagBackButton();
        try
        {
            // Passes false, unlike the refresh button and error banner, which pass true.
            // Cancellation through Session.Life is swallowed, but other exceptions still escape
            // this async void handler.
            await _c.RefreshAsync(false, Session.Life);
        }
        catch (OperationCanceledException) { }
    }

    private void TagBackButton()
    {
        // Forces the scaffold template to build its visual tree, so the back button can be found
        // on the first load.
        Scaffold.ApplyTemplate();
        if (FindById(Scaffold, "screen-back") is Button back)
        {
            back.TestId("staff-back");
        }
    }

    /// <summary>
    /// Depth-first search that returns the first descendant whose AutomationId equals id, checking
    /// each child before its subtree. It returns null when nothing matches.
    /// </summary>
    private static DependencyObject? FindById(DependencyObject root, string id)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (AutomationProperties.GetAutomationId(child) == id)
                return child;
            var found = FindById(child, id);
            if (found is not null)
                return found;
        }
        return null;
    }

    private void QueueRender()
    {
        if (_queued)
            return;
        _queued = true;
        // Resetting the flag before Render means a Changed raised during or after this render
        // queues a fresh pass instead of being lost.
        Dispatcher.BeginInvoke(() =>
        {
            _queued = false;
            Render();
        });
    }

    /// <summary>
    /// Only the list and timesheet depend on the search text. Chips, banners and actions stay as
    /// they are, and nothing is reloaded.
    /// </summary>
    private void OnSearchChanged(object sender, System.EventArgs e)
    {
        RenderList();
        RenderTimesheet();
    }

    /// <summary>
    /// The returned task is discarded. The label and timesheet change only when a later Render
    /// runs.
    /// </summary>
    private void OnPrevMonth() => _c.ShiftMonthAsync(-1, Session.Life);

    private void OnNextMonth() => _c.ShiftMonthAsync(1, Session.Life);

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged всплывает и от дочерних селекторов — реагировать только на вкладки
        if (!ReferenceEquals(e.OriginalSource, _tabs))
            return;
        // Кнопка действия (Пригласить vs кнопок табеля нет) — от вкладки
        RenderActions();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => _c.Changed -= QueueRender;

    /// <summary>
    /// Full redraw of every part from controller state. Each Render* method clears or replaces its
    /// own container, so repeated calls do not stack content.
    /// </summary>
    private void Render()
    {
        _progress.Visibility = _c.Loading ? Visibility.Visible : Visibility.Collapsed;
        // The manager note is shown only to users who are not the account owner.
        _managerNote.Visibility = IsOwner ? Visibility.Collapsed : Visibility.Visible;
        _month.Text = _c.Month;
        RenderActions();
        RenderBanners();
        RenderChips();
        RenderList();
        RenderTimesheet();
    }

    private void RenderActions()
    {
        // Actions is rebuilt from scratch on each call, which is why tab changes can call this
        // alone.
        Actions.Children.Clear();
        // Invite appears only for the owner and only on the list tab. Refresh is added in every
        // case.
        if (IsOwner && Tab == StaffTab.List)
        {
            var invite = Ux.Button(
                "＋ " + BusinessStrings.StaffInvite,
                "staff-invite",
                () => StaffInviteDialog.ShowAsync(this, _c),
                ButtonKind.Primary
            );
            invite.Margin = new Thickness(0, 0, 8, 0);
            Actions.Children.Add(invite);
        }
        var refresh = Ux.IconButton(
            "\uE72C",
            UiStrings.Refresh,
            "staff-refresh",
            () => _ = _c.RefreshAsync(true, Session.Life)
        );
        // Disabled while loading, so a second forced refresh cannot be started from the toolbar
        // during a load.
        refresh.IsEnabled = !_c.Loading;
        Actions.Children.Add(refresh);
    }

    private void RenderBanners()
    {
        Banners.Children.Clear();
        // The banner appears only when data already exists and an error is set. With no data,
        // NotLoaded shows the error inline instead, so one error is never shown twice.
        if (_c.Employees is null || _c.Error is null)
            return;
        Banners.Children.Add(
            new StateBanner
            {
                Kind = StateBannerKind.Error,
                Text = ErrorText(_c.Error),
                Command = new BrareTec.Ui.RelayCommand(
                    () => _ = _c.RefreshAsync(true, Session.Life)
                ),
            }
        );
    }

    /// <summary>
    /// Rebuilds the three filter chips and marks the one equal to _filter. A click stores the new
    /// filter and redraws the chips, list and timesheet, all without reloading.
    /// </summary>
    private void RenderChips()
    {
        _chips.Children.Clear();
        foreach (
            var (f, label) in new[]
            {
                (StaffFilter.All, BusinessStrings.StaffFilterAll),
                (StaffFilter.OnShift, BusinessStrings.StaffFilterOnShift),
                (StaffFilter.Blocked, BusinessStrings.StaffFilterBlocked),
            }
        )
        {
            var ff = f;
            _chips.Children.Add(
                Ux.Chip(
                    label,
                    _filter == f,
                    null,
                    () =>
                    {
                        _filter = ff;
                        RenderChips();
                        RenderList();
                        RenderTimesheet();
                    }
                )
            );
        }
    }

    /// <summary>
    /// TierLabel is passed as the localizer, so unknown tiers fall through as raw text.
    /// </summary>
    private string RoleLabelOf(StaffEmployee e) =>
        StaffLogic.RoleLabel(e, _c.Roles, Session.Locale, TierLabel);

    /// <summary>
    /// Returns null once employees are loaded. Before that it returns a spinner while loading or
    /// when no error is set (for example, before the first refresh), and otherwise the error text.
    /// Example: Employees null, Loading false, Error set gives the muted error.
    /// </summary>
    private UIElement? NotLoaded()
    {
        if (_c.Employees is not null)
            return null;
        if (_c.Loading || _c.Error is null)
            return new LoadingBox();
        var error = Ux.Muted(ErrorText(_c.Error))!;
        error.Margin = new Thickness(16);
        return error;
    }

    private void RenderList()
    {
        if (NotLoaded() is UIElement loading)
        {
            _listHost.Content = loading;
            return;
        }
        // Captures the time once, so the on-shift set used for filtering and for every row's pills
        // comes from the same instant.
        long now = _c.Now;
        IReadOnlySet<string> onShift = _c.OnShift(now);
        string search = _search.Text ?? "";
        var shown = _c.Shown(_filter, search, onShift, RoleLabelOf);
        // An empty result gets one of two texts. IsTrulyEmpty, judged from the search and filter,
        // picks "no staff" or "nothing found".
        if (shown.Count == 0)
        {
            var empty = Ux.Muted(
                StaffController.IsTrulyEmpty(search, _filter)
                    ? BusinessStrings.StaffEmpty
                    : BusinessStrings.StaffNothingFound
            )!;
            empty.Margin = new Thickness(16);
            _listHost.Content = empty;
            return;
        }
        var list = new StackPanel { Margin = new Thickness(0, 8, 0, 24) };
        foreach (var e in shown)
        {
            // Membership in onShift is tested by e.Sub, the same key the controller's shift set
            // uses.
            list.Children.Add(Row(e, RoleLabelOf(e), onShift.Contains(e.Sub)));
        }
        var note = Ux.Text(BusinessStrings.StaffWebOnlyNote, "Garvora.Text.Caption", null, false, true)!;
        note.Margin = new Thickness(16);
        list.Children.Add(note);
        _listHost.Content = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    private UIElement Row(StaffEmployee e, string roleLabel, bool onShift)
    {
        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
            Children =
            {
                Ux.Text(e.DisplayName, "Garvora.Text.Body", null, true)!,
                Ux.Muted(roleLabel)!,
            },
        };
        if (!string.IsNullOrWhiteSpace(e.Email))
        {
            info.Children.Add(Ux.Text(e.Email, "Garvora.Text.Caption")!);
        }
        // В строке списка «Не на смене» не показывается — только «На смене» и статусы
        var pills = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var pill in Pills(e, onShift, showOffShift: false))
        {
            pills.Children.Add(pill);
        }

        var content = new DockPanel();
        var avatar = Avatar(e, 40);
        DockPanel.SetDock(avatar, Dock.Left);
        DockPanel.SetDock(pills, Dock.Right);
        content.Children.Add(avatar);
        content.Children.Add(pills);
        content.Children.Add(info);

        var card = new Border
        {
            Padding = new Thickness(16, 10, 16, 10),
            Child = content,
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = Ux.Touch,
        };
        card.SetResourceReference(
            Border.BorderBrushProperty,
            "Garvora.Brand.Border.Brush"
        );
        // The accessible name joins name and role, for example "Anna, Cook".
        var row = Ux.CardButton(
            card,
            null,
            $"{e.DisplayName}, {roleLabel}",
            () => OpenAsync(e)
        );
        // Карточка — селектор по всей ширине, не стеклянная плитка: срезать
        // оболочку, которую собирает CardButton
        var shell = (Border)row.Content!;
        shell.Padding = new Thickness(0);
        shell.BorderThickness = new Thickness(0, 0, 0, 0);
        shell.CornerRadius = new CornerRadius(0);
        return row;
    }

    /// <summary>
    /// Snapshots the time and zone, then passes the detail dialog today's shifts for this employee,
    /// the plan/fact entry (default when the employee has none) and owner rights.
    /// </summary>
    private async Task OpenAsync(StaffEmployee e)
    {
        long now = _c.Now;
        var zone = _c.Zone;
        await StaffDetailDialog.ShowAsync(
            this,
            _c,
            e,
            RoleLabelOf(e),
            onShift: _c.OnShift(now).Contains(e.Sub),
            todayShifts: StaffLogic.ShiftsOf(_c.Shifts, e.Sub, StaffLogic.TodayInZone(zone, now)),
            planFact: _c.PlanFact(now).GetValueOrDefault(e.Sub),
            canManage: IsOwner
        );
    }

    private void RenderTimesheet()
    {
        if (NotLoaded() is UIElement loading)
        {
            _sheetHost.Content = loading;
            return;
        }
        long now = _c.Now;
        var map = _c.PlanFact(now);
        // Uses the same filter, search and role labels as the list, then keeps only employees that
        // have a plan/fact entry for the shown month.
        var rows = _c.Shown(_filter, _search.Text ?? "", _c.OnShift(now), RoleLabelOf)
            .Where(e => map.ContainsKey(e.Sub))
            .ToList();
        if (rows.Count == 0)
        {
            var empty = Ux.Muted(BusinessStrings.StaffNoTimesheet)!;
            empty.Margin = new Thickness(16);
            _sheetHost.Content = empty;
            return;
        }
        var list = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        foreach (var e in rows)
        {
            // The lookup cannot miss, because rows were filtered to keys present in map.
            var pf = map[e.Sub];
            var stack = new StackPanel
            {
                Children =
                {
                    Ux.Text(e.DisplayName, "Garvora.Text.Body", null, true, true)!,
                    Ux.Text(RoleLabelOf(e), "Garvora.Text.Caption", null, false, true)!,
                },
            };
            // Счётчики — три ячейки метрик: tabular-шрифт выравнивает цифровую колонку
            var metrics = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            metrics.Children.Add(
                Metric(BusinessStrings.StaffPlannedHours, Minutes(pf.PlannedMin))
            );
            metrics.Children.Add(Metric(BusinessStrings.StaffActualHours, Minutes(pf.ActualMin)));
            metrics.Children.Add(
                Metric(BusinessStrings.StaffShiftsUnit, $"{pf.WorkedShifts}/{pf.PlannedShifts}")
            );
            stack.Children.Add(metrics);
            // Пустые флаги не выводятся — без пустой подписи
            string flags = StaffController.TimesheetFlags(
                pf,
                BusinessStrings.StaffLateCount,
                BusinessStrings.StaffMissedCount,
                BusinessStrings.StaffOpenCount
            );
            // A caption line is added only when at least one flag produced text.
            if (flags.Length > 0)
                stack.Children.Add(
                    Ux.Text(flags, "Garvora.Text.Caption", Ux.Rgb(0xD97706), false, true)!
                );

            var row = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                Child = stack,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            row.SetResourceReference(
                Border.BorderBrushProperty,
                "Garvora.Brand.Border.Brush"
            );
            list.Children.Add(row);
        }
        _sheetHost.Content = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    /// <summary>
    /// Label over value. The right margin separates neighbouring cells when the WrapPanel lays them
    /// out in a row.
    /// </summary>
    private static UIElement Metric(string label, string value)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        stack.Children.Add(Ux.Text(label, "Garvora.Text.Caption", null, false, true)!);
        stack.Children.Add(Ux.Text(value, "Garvora.Text.Body", null, true, true)!);
        return stack;
    }

    /// <summary>
    /// Formats a minute count with the localized hour and minute units through
    /// StaffLogic.FormatMinutes.
    /// </summary>
    internal static string Minutes(int min) =>
        StaffLogic.FormatMinutes(min, BusinessStrings.StaffHoursUnit, BusinessStrings.StaffMinutesUnit);

    /// <summary>
    /// Пиллы строки: «На смене», иначе «Не на смене» (только при showOffShift);
    /// плюс «Заблокирован» и «Без входа».
    /// </summary>
    internal static IEnumerable<UIElement> Pills(
        StaffEmployee e,
        bool onShift,
        bool showOffShift
    )
    {
        // Pills come in a fixed order: shift state, then blocked, then no login. They are built
        // lazily as the caller enumerates. Example: onShift false, showOffShift false, inactive,
        // login enabled yields only the blocked pill.
        if (onShift)
            yield return Spaced(Ux.Pill(BusinessStrings.StaffOnShift, 0xFF059669)!);
        else if (showOffShift)
            yield return Spaced(Ux.Pill(BusinessStrings.StaffOffShift, 0xFF64748B)!);
        if (!e.IsActive)
            yield return Spaced(Ux.Pill(BusinessStrings.StaffBlocked, 0xFFDC2626)!);
        if (!e.LoginEnabled)
            yield return Spaced(Ux.Pill(BusinessStrings.StaffNoLogin, 0xFF64748B)!);
    }

    /// <summary>
    /// Mutates and returns the same element, giving every pill identical spacing and right
    /// alignment.
    /// </summary>
    private static UIElement Spaced(FrameworkElement e)
    {
        e.Margin = new Thickness(0, 2, 6, 2);
        e.HorizontalAlignment = HorizontalAlignment.Right;
        return e;
    }

    /// <summary>
    /// Кружок с инициалом; без цвета или с битым цветом — светлый фолбэк.
    /// </summary>
    internal static UIElement Avatar(StaffEmployee e, double size)
    {
        // Falls back to a fixed light brush when Color is missing or fails ParseHex. The initial's
        // font is 0.42 of the diameter, so a size of 40 gives 16.8.
        Brush bg = ParseHex(e.Color) ?? Ux.Rgb(0xE0F2FE);
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = bg,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = e.Initial,
                FontWeight = FontWeights.SemiBold,
                FontSize = size * 0.42,
                Foreground = Ux.Rgb(0x0F172A),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>RGB/ARGB-hex → кисть; мусор/не-hex — null (фолбэк).</summary>
    internal static Brush? ParseHex(string? hex)
    {
        // Trims whitespace, then strips every leading '#'. Null input becomes an empty string,
        // which fails the length check.
        string s = hex?.Trim().TrimStart('#') ?? "";
        // Только 6 или 8 знаков: краткая 3-значная запись не поддерживается
        if (s.Length != 6 && s.Length != 8)
            return null;
        if (!uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint v))
            return null;
        // Six digits go to Ux.Rgb and eight to Ux.Argb. For example, "#FF8800" becomes "FF8800",
        // six digits, so Rgb; "#ABC" returns null; non-hex characters fail TryParse and return
        // null.
        return s.Length == 6 ? Ux.Rgb(v) : Ux.Argb(v);
    }

    /// <summary>
    /// Локализованная роль по тиру; неизвестный тир — как есть.
    /// </summary>
    internal static string TierLabel(string tier) =>
        tier switch
        {
            "manager" => BusinessStrings.StaffRoleManager,
            "waiter" => BusinessStrings.StaffRoleWaiter,
            "cook" => BusinessStrings.StaffRoleCook,
            "courier" => BusinessStrings.StaffRoleCourier,
            "master" => BusinessStrings.StaffRoleMaster,
            _ => tier,
        };

    /// <summary>
    /// Код ошибки → текст.
    /// </summary>
    internal static string ErrorText(string code) => ErrorText(StaffErrors.Kind(code));

    /// <summary>
    /// Категория ошибки → текст: неизвестная категория — общий «Не удалось».
    /// </summary>
    internal static string ErrorText(StaffErrorKind kind) =>
        kind switch
        {
            StaffErrorKind.NoNetwork => BusinessStrings.NoNetwork,
            StaffErrorKind.OwnerOnly => BusinessStrings.StaffErrOwnerOnly,
            StaffErrorKind.WeakPassword => BusinessStrings.StaffErrWeakPassword,
            StaffErrorKind.InvalidEmail => BusinessStrings.StaffErrInvalidEmail,
            StaffErrorKind.EmailAlreadyEmployee => BusinessStrings.StaffErrEmailAlreadyEmployee,
            StaffErrorKind.EmailRegistered => BusinessStrings.StaffErrEmailRegistered,
            StaffErrorKind.Limit => BusinessStrings.StaffErrLimit,
            StaffErrorKind.CannotAddSelf => BusinessStrings.StaffErrCannotAddSelf,
            StaffErrorKind.NoLogin => BusinessStrings.StaffErrNoLogin,
            StaffErrorKind.MailFailed => BusinessStrings.StaffErrMailFailed,
            _ => BusinessStrings.StaffErrGeneric,
        };

    /// <summary>Текст состояния смены.</summary>
    internal static string ShiftStateLabel(ShiftState state) =>
        state switch
        {
            ShiftState.On => BusinessStrings.StaffOnShift,
            ShiftState.Off => BusinessStrings.StaffOffShift,
            ShiftState.Open => BusinessStrings.StaffOpenCount,
            ShiftState.Missed => BusinessStrings.StaffMissedCount,
            _ => BusinessStrings.StaffTodayShift,
        };
}
