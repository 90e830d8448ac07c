/*
 * Draws the strip above the order feed that shows pause state per location. For each location in
 * view it reads the controller's Entries and draws an active pause bar, a "resumed" notice with
 * undo, and a failure bar if the last action failed. Start subscribes to the controller and starts
 * a one-second clock. Each tick re-renders, and every sixtieth tick reloads from the server. Stop
 * must be called to undo both. OnOrders is called when the order list changes and reloads only
 * when the set of location ids differs.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrareTec.Orders;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.Core.Support;
using static BrareTec.Ui.Ux;

namespace BrareTec.Screens;

// Кнопка приостановки приёма над лентой и полосы приостановки по точкам.
// Работой занимается StorePauseController, а этот файл лишь отрисовывает его состояние.
internal sealed class StorePauseHost : ContentControl
{
    private readonly BusinessSession _s;
    private readonly OrdersPane _owner;
    private readonly StorePauseController _ctl;
    private readonly StorePauseText _t;
    /// <summary>
    /// Re-rendering every second makes time-based states expire on screen without any other event,
    /// such as an undo window closing or a pause reaching its end.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Newline-joined location ids from the last reload. It is compared in OnOrders to detect a
    /// change.
    /// </summary>
    private string _ids = "";
    /// <summary>
    /// Counts ticks since the last reload. Refresh resets it to 0, so the next automatic reload
    /// comes 60 ticks later, about one minute.
    /// </summary>
    private int _sinceRefresh;
    /// <summary>
    /// Set while a render is posted to the dispatcher, so repeated Changed events produce one
    /// render.
    /// </summary>
    private bool _queued;

    public StorePauseHost(BusinessSession s, OrdersPane owner)
    {
        _s = s;
        _owner = owner;
        // GetValue builds the controller only the first time for this session. Later hosts for the
        // same session get the same instance and share its Entries.
        _ctl = Hub.GetValue(s, x => new StorePauseController(new StorePauseRepository(x.Env)));
        _t = StorePauseText.ForLocale(s.Locale);
        IsTabStop = false;
        Focusable = false;
        _clock.Tick += (_, _) =>
        {
            if (++_sinceRefresh >= 60)
                Refresh();
            Render();
        };
    }

    private Garvora.Orders.State.OrdersUi Ui => _s.Monitor.Orders;
    private bool CanPause => StorePauseRights.CanPause(_s.IsAccountOwner, null);

    public void Start()
    {
        _ctl.Changed += OnChanged;
        _clock.Start();
        // Clearing the stored ids makes OnOrders see a change and reload. With no locations both
        // strings are empty, so nothing is requested.
        _ids = "";
        OnOrders();
        Render();
    }

    public void Stop()
    {
        // The controller lives as long as the session, so without this unsubscribe it would keep
        // rendering into a removed host.
        _ctl.Changed -= OnChanged;
        _clock.Stop();
    }

    public void OnOrders()
    {
        // Order matters: the same ids in a different order count as a change and cause a reload.
        var ids = string.Join('\n', Ui.Locations.Select(l => l.Id));
        if (ids != _ids)
        {
            _ids = ids;
            Refresh();
        }

        Render();
    }

    private void Refresh()
    {
        _sinceRefresh = 0;
        var ids = Ui.Locations.Select(l => l.Id).ToList();
        // An empty id list makes no request.
        if (ids.Count > 0)
            _ = Guard(_ctl.RefreshAsync(ids, _s.Life));
    }

    private async Task Guard(Task t)
    {
        try
        {
            await t;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _s.Log.Warn("orders", "пауза приёма", ex);
        }
    }

    private void OnChanged()
    {
        if (_queued)
            return;
        _queued = true;
        // Posts one render to this control's dispatcher. The flag is cleared before rendering, so
        // changes raised during Render queue a fresh pass.
        _ = Dispatcher.BeginInvoke(() =>
        {
            _queued = false;
            Render();
        });
    }

    public FrameworkElement? OpenButton()
    {
        // Returning null means the caller shows no button when the user lacks pause rights or
        // there are no locations.
        if (!CanPause || Ui.Locations.Count <= 0)
            return null;
        return Button($"⏸ {_t.Open}", "orders-pause-open", () => _ = OpenSheetAsync(), ButtonKind.Normal);
    }

    private async Task OpenSheetAsync(string? tapped = null)
    {
        // The tapped bar's location is passed in, and it is null when the sheet is opened from the
        // top button.
        var first = StorePauseDefaults.InitialLocation(Ui.Locations.Select(l => l.Id).ToList(), Ui.LocationFilter, tapped);
        var req = await StorePauseSheet.AskAsync(_owner, _t, Ui.Locations, first);
        // A null request means the sheet was closed without applying anything.
        if (req != null)
            await Guard(_ctl.ApplyAsync(req, _s.Life));
    }

    private void Render()
    {
        var locations = Ui.Locations;
        if (locations.Count == 0)
        {
            Content = null;
            return;
        }
        var now = DateTimeOffset.UtcNow;
        var nowMs = now.ToUnixTimeMilliseconds();
        var shown = Ui.LocationFilter is not { } f
            ? locations.ToList()
            : locations.Where(l => l.Id == f).ToList();
        // Names are prefixed whenever the account has several locations, even if the filter shows
        // only one.
        var multi = locations.Count > 1;
        var can = CanPause;

        var col = new StackPanel { Margin = new Thickness(12, 6, 12, 0) };
        foreach (var loc in shown)
        {
            // Locations with no entry yet, for example before the first reload finishes, draw
            // nothing.
            if (_ctl.Entries.GetValueOrDefault(loc.Id) is not { } e)
                continue;
            var nm = multi ? loc.DisplayName : null;
            var id = loc.Id;
            // An active pause wins over the undo notice. The notice shows only while nowMs <=
            // UndoUntilMs and the user may pause. The failure bar is checked separately, so one
            // location can show two bars.
            if (StorePauseCodec.Active(e.State, now))
            {
                col.Children.Add(Paused(id, nm, e, can));
            }
            else if (e.Undo != null && nowMs <= e.UndoUntilMs && can)
            {
                col.Children.Add(Notice($"{Join(nm, "✓ " + _t.Resumed)}", _t.Undo,
                    "orders-pause-undo", "orders-pause-resumed", Rgb(0x10B981, 0.14),
                    () => Guard(_ctl.UndoAsync(id, _s.Life))));
            }

            if (e.Failure is { } why)
            {
                col.Children.Add(Failure(
                    $"{Join(nm, StorePauseText.Fill(_t.Failed, ("what", _t.Action(e.FailedAction))) + " — " + _t.Failure(why))}",
                    can && e.Retry != null ? () => Guard(_ctl.RetryAsync(id, _s.Life)) : null,
                    () => _ctl.DismissFailure(id)));
            }
        }
        // An empty strip sets no content, so it takes no space.
        Content = col.Children.Count == 0 ? null : col;
    }

    /// <summary>
    /// For example, "Main" with "✓ Resumed" gives "Main · ✓ Resumed", while a null name gives just
    /// the text.
    /// </summary>
    private static string? Join(string? name, string text) => name == null ? text : name + " · " + text;

    // Полоса одной точки: текст приостановки, справа кнопка возобновления; щелчок по полосе открывает настройку.
    private FrameworkElement Paused(string locationId, string? name, PauseEntry e, bool can)
    {
        var st = e.State;
        // Busy is drawn amber with an hourglass and the extra prep minutes, and any other
        // mode is drawn red as closed. The "NoTime" texts are used when UntilAt is null.
        var busy = st.Mode == PauseMode.Busy;
        var time = st.UntilAt is { } until ? StorePauseCodec.LocalTime(until) : null;
        var what = busy
            ? StorePauseText.Fill(time == null ? _t.BarBusyNoTime : _t.BarBusy, ("time", time ?? ""), ("min", st.ExtraPrepMinutes))
            : time == null ? _t.BarClosedNoTime : StorePauseText.Fill(_t.BarClosed, ("time", time));
        var extra = new List<string>();
        if (st.Channels.Count > 0)
            extra.Add(StorePauseText.Fill(_t.BarChannels, ("channels", string.Join(", ", PauseWire.Channels.Where(st.Channels.Contains).Select(_t.Channel)))));
        if (!string.IsNullOrWhiteSpace(st.Reason))
            extra.Add(st.Reason!);
        if (e.Pending)
            extra.Add(_t.Sending);

        var text = Column(2, Text($"{Join(name, (busy ? "⏳ " : "⏸ ") + what)}", "Garvora.Text.Body",
            Rgb(busy ? 0xB45309u : 0xDC2626u), true));
        if (extra.Count > 0)
            text.Children.Add(Caption(string.Join(" · ", extra)));

        // Кнопка справа у самого края, по центру по высоте.
        var bar = new DockPanel();
        if (can)
        {
            var btn = Button(_t.Resume, "orders-pause-resume", () => Guard(_ctl.ResumeAsync(locationId, _s.Life)),
                ButtonKind.Primary, !e.Pending);
            btn.Margin = new Thickness(8, 0, 0, 0);
            btn.VerticalAlignment = VerticalAlignment.Center;
            // The button is added before the text because DockPanel lets its last child fill the
            // remaining space.
            DockPanel.SetDock(btn, Dock.Right);
            bar.Children.Add(btn);
        }
        bar.Children.Add(text);
        var panel = new Border
        {
            Background = Rgb(busy ? 0xB45309u : 0xDC2626u, 0.12),
            Padding = new Thickness(12, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 4),
            Child = bar,
            Cursor = can ? Cursors.Hand : null,
        };
        if (can)
            panel.MouseLeftButtonUp += (_, ev) =>
            {
                if (ev.OriginalSource is not System.Windows.Controls.Button)
                    _ = OpenSheetAsync(locationId);
            };
        return Group("orders-pause-bar", panel, Join(name, what));
    }

    private static FrameworkElement Notice(string text, string action, string actionTestId, string testId,
        Brush background, Action onAction)
    {
        var bar = new DockPanel();
        var btn = Button(action, actionTestId, onAction);
        DockPanel.SetDock(btn, Dock.Right);
        bar.Children.Add(btn);
        var label = Text(text, "Garvora.Text.Body", null, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(label);
        var panel = new Border
        {
            Background = background,
            Padding = new Thickness(12, 4, 8, 4),
            Margin = new Thickness(0, 0, 0, 4),
            Child = bar,
        };
        return Group(testId, panel);
    }

    private FrameworkElement Failure(string text, Action? onRetry, Action onDismiss)
    {
        var bar = new DockPanel();
        // Dismiss is docked first so it sits at the far right, and retry docks to its left.
        var dismiss = IconButton("✕", _t.Dismiss, null, onDismiss);
        DockPanel.SetDock(dismiss, Dock.Right);
        bar.Children.Add(dismiss);
        if (onRetry != null)
        {
            var retry = Button(_t.Retry, "orders-pause-retry", onRetry);
            DockPanel.SetDock(retry, Dock.Right);
            bar.Children.Add(retry);
        }
        var t = Text(text, "Garvora.Text.Caption", Rgb(0xDC2626), false);
        t.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(t);
        var panel = new Border { Background = Rgb(0xDC2626, 0.10), Padding = new Thickness(12, 4, 8, 4), Margin = new Thickness(0, 0, 0, 4), Child = bar };
        return Group("orders-pause-error", panel);
    }

    /// <summary>
    /// Keyed weakly by session, so a session's controller is dropped with it and never keeps the
    /// session alive.
    /// </summary>
    private static readonly ConditionalWeakTable<BusinessSession, StorePauseController> Hub = new();
}
