/*
 * Shows one salon day as reservation cards grouped into specialist columns, with SalonController
 * owning loading, day selection, the optional live feed and status changes. The constructor wires
 * a cached appointments repository, a service-catalogue loader and, when cloud web sockets are
 * enabled, a live feed into the controller. Loaded subscribes to controller, push-link and
 * location events, and Unloaded detaches them and stops the controller. Each change posts at most
 * one pending Render, which rebuilds the action bar, banners, day navigator and board from the
 * controller's current Ui snapshot. Dialog results go back to the controller as status changes or
 * new bookings, and SwrSalonCache adapts the shared cache store to the controller's cache
 * contract.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Garvora.Auth.Session;
using BrareTec.Locations;
using BrareTec.Notify;
using BrareTec.Salon;
using BrareTec.Screens.Chat;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Cache;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.State;
using Garvora.Sync;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Salon;

/// <summary>
/// Salon at-a-glance: day navigator over one column per specialist, with the day's
/// reservations as colour-coded cards. Reservations created elsewhere are applied as
/// they sync. Guest chats stay reachable from the chats button.
/// </summary>
public sealed class SalonScreen : UserControl
{
    private readonly BusinessWindow _window;
    private readonly BusinessSession _session;
    private readonly SalonController _controller;
    private readonly ScreenScaffold _scaffold;
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _banners = new();
    private readonly TimeZoneInfo _zone = TimeZoneInfo.Local;
    private readonly System.Globalization.CultureInfo _culture;
    /// <summary>
    /// Id of the location the controller was last started or repointed for; null means not started,
    /// so the next location event calls StartAsync rather than SelectLocationAsync.
    /// </summary>
    private string? _startedFor;
    /// <summary>
    /// True while a Render is posted but has not yet run, so a burst of changes produces a single
    /// rebuild.
    /// </summary>
    private bool _renderQueued;

    public SalonScreen(BusinessWindow window, BusinessSession session)
    {
        _window = window;
        _session = session;
        _culture = ModeChrome.Culture(session);

        var cache = new SwrSalonCache(session.Auth.Cache);
        var repo = new AppointmentsRepository(session.Env, cache);
        var sessions = session.Auth.Sessions;
        // The feed is null when cloud web sockets are off, and the controller then runs without
        // live updates; the socket URL is passed as a delegate rather than as a fixed string.
        var feed = sessions.CloudWsEnabled
            ? (IOrdersLiveFeed)new WebSocketLiveFeed(new GarvoraWebSocketClient(sessions, () => sessions.WsUrl, log: session.Log), "salon.changed")
            : null;
        // The catalogue loader reports services through the emit callback and receives the
        // controller's cancellation token.
        _controller = new SalonController(
            repo,
            (emit, ct) => SalonCatalog.LoadServicesAsync(session.Menu, emit, ct),
            feed: feed);

        _scaffold = new ScreenScaffold { Title = VerticalStrings.SalonTitle, Actions = _actions, Banners = _banners };
        Content = _scaffold;

        // Ctrl+N: new appointment.
        InputBindings.Add(new KeyBinding(
            new RelayCommand(() => { if (!_controller.Ui.DoctorMode) _ = BookAsync(); }),
            Key.N, ModifierKeys.Control));

        // Subscribing on Loaded pairs with the detach on Unloaded; OnLocations is called directly
        // so a location already selected starts the controller without waiting for an event.
        Loaded += (_, _) =>
        {
            _controller.Changed += OnChanged;
            _controller.Settled += OnSettled;
            PushDeepLink.Shared.Changed += OnPushLink;
            _session.LocationsChanged += OnLocations;
            OnLocations();
        };
        // Clearing _startedFor means a later Loaded treats the next location as a first start and
        // calls StartAsync again.
        Unloaded += async (_, _) =>
        {
            _controller.Changed -= OnChanged;
            _controller.Settled -= OnSettled;
            PushDeepLink.Shared.Changed -= OnPushLink;
            _session.LocationsChanged -= OnLocations;
            _startedFor = null;
            await _controller.StopAsync();
        };
    }

    /// <summary>
    /// A change may be the sync that brings in a reservation a notification is waiting for, so
    /// every change retries the pending link.
    /// </summary>
    private void OnChanged(SalonUi _)
    {
        QueueRender();
        OnPushLink();
    }

    /// <summary>
    /// A notification tap for a reservation: switch to the day it belongs to and open it —
    /// only once it is in the synced journal; a miss leaves the link pending for the next
    /// change.
    /// </summary>
    private void OnPushLink() => Dispatcher.BeginInvoke(() =>
    {
        // Returning here leaves the link unconsumed, so it is tried again on the next controller
        // change.
        var link = PushDeepLink.Shared;
        if (link.ReservationId is not { } id
            || !_controller.Ui.Reservations.TryGetValue(id, out var reservation))
        {
            return;
        }
        // Consuming before SetDay means a change that SetDay may raise finds no pending
        // reservation and does not open the same one twice.
        link.ConsumeReservation();
        var day = SalonBoard.LocalDate(reservation.Start, TimeZoneInfo.Local);
        // When LocalDate yields no date, the current day stays selected, but the reservation can
        // still be opened below.
        if (day is { } d)
        {
            _controller.SetDay(d);
        }
        if (_controller.Ui.CanOpen(reservation))
        {
            _ = OpenAsync(reservation);
        }
    });

    /// <summary>
    /// Sync results are reported as a toast over the scaffold, using the session's sync status
    /// strings.
    /// </summary>
    private void OnSettled(SignalResult result) => Dispatcher.BeginInvoke(() =>
        GarvoraToasts.Show(_scaffold, SyncFeedback.Message(result, _session.SyncStatus.Strings), null, null));

    private void OnLocations() => Dispatcher.BeginInvoke(async () =>
    {
        // Start once; every later switch repoints the same controller instead of
        // tearing the view apart.
        if (_session.Selected is { } info && info.Id != _startedFor)
        {
            // Captured before _startedFor is overwritten; this is the only place that tells a
            // first start from a location switch.
            var first = _startedFor == null;
            _startedFor = info.Id;
            // Rendering before the await shows the switch at once instead of after loading
            // finishes.
            QueueRender();
            try
            {
                if (first)
                {
                    await _controller.StartAsync(info.Id, info.S3Prefix);
                }
                else
                {
                    await _controller.SelectLocationAsync(info.Id, info.S3Prefix);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _session.Log.Error("salon", "журнал записи не загрузился", e);
            }
        }
        // Runs even when the selection is null or unchanged, so the switcher and board still
        // reflect the session.
        QueueRender();
    });

    private void QueueRender()
    {
        // Coalescing: for example, three Changed events in one dispatcher pass post one Render,
        // not three.
        if (_renderQueued) return;
        _renderQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // Cleared before Render so that a change raised during rendering can queue another
            // pass.
            _renderQueued = false;
            Render();
        });
    }

    private void Render()
    {
        var ui = _controller.Ui;
        // The action bar is rebuilt from scratch on each render, so doctor-mode changes add or
        // remove buttons without tracking them.
        _actions.Children.Clear();
        if (ModeChrome.LocationSwitcher(_session) is { } switcher)
        {
            _actions.Children.Add(switcher);
        }
        // Doctor mode hides booking and the specialist directory, matching the guards in the
        // Ctrl+N binding and in BookAsync.
        if (!ui.DoctorMode)
        {
            var book = Ux.Button(VerticalStrings.SalonNewAppointment, null, () => _ = BookAsync(), ButtonKind.Primary);
            book.Margin = new Thickness(0, 0, 8, 0);
            _actions.Children.Add(book);
            // The specialist directory.
            _actions.Children.Add(Ux.IconButton("\uE716", VerticalStrings.SalonSpecialists, null,
                () => _ = RosterAsync()));
        }
        _actions.Children.Add(GuestInboxEntry.Create(_window, _session));
        // Doctors lose the specialist directory, so their overflow menu carries no extra entries.
        _actions.Children.Add(ui.DoctorMode
            ? ModeChrome.Overflow(_window, _session)
            : ModeChrome.Overflow(_window, _session,
                (VerticalStrings.SalonSpecialists, () => _ = RosterAsync())));

        _banners.Children.Clear();
        // Doctor mode: the view is the server-reported subset. If the subset failed to
        // load, say that — "only mine" over zero appointments would read as "no appointments".
        if (ui.DoctorMode)
        {
            var own = ui.Error != null
                ? Ux.Text(VerticalStrings.DoctorLoadFailed, "Garvora.Text.Caption",
                    Ux.Argb(0xFFDC2626), italic: true)
                : Ux.Caption(VerticalStrings.DoctorOwnOnly);
            own.Margin = new Thickness(16, 2, 16, 2);
            _banners.Children.Add(own);
        }

        var dock = new DockPanel();
        var nav = DayNav(ui.Day);
        DockPanel.SetDock(nav, Dock.Top);
        dock.Children.Add(nav);
        // The spinner replaces the board only when nothing is available to show; reservations
        // already held stay visible during a reload.
        if (ui.Loading && ui.Reservations.Count == 0)
        {
            dock.Children.Add(new Spinner
            {
                Width = 32,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else
        {
            dock.Children.Add(Board(ui));
        }
        _scaffold.Content = dock;
    }

    private UIElement DayNav(DateOnly day)
    {
        // The arrows step from the controller's current day, not the day captured at render, so
        // several clicks before a re-render keep advancing.
        var prev = Ux.IconButton("\uE76B", "‹", null, () => _controller.SetDay(_controller.Ui.Day.AddDays(-1)));
        var next = Ux.IconButton("\uE76C", "›", null, () => _controller.SetDay(_controller.Ui.Day.AddDays(1)));
        // The date is formatted in the session's culture from ModeChrome.
        var date = Ux.Text(day.ToString("ddd, d MMM", _culture), "Garvora.Text.Section", null, bold: true);
        date.VerticalAlignment = VerticalAlignment.Center;
        date.Margin = new Thickness(4, 0, 4, 0);
        var today = Ux.Button(VerticalStrings.SalonToday, null, () => _controller.SetDay(_controller.Today()));
        var nav = Ux.Split(Ux.Row(prev, date, next), today);
        nav.Margin = new Thickness(8, 4, 8, 4);
        return nav;
    }

    /// <summary>
    /// One column per specialist; a reservation with an unlisted or empty specialist id
    /// goes into an explicit unassigned column, see <see cref="SalonBoard.Columns"/>.
    /// </summary>
    private UIElement Board(SalonUi ui)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var col in SalonBoard.Columns(ui, _zone))
        {
            // A null specialist marks the unassigned column; a specialist with a blank name gets
            // the generic specialist label.
            var name = col.Specialist is { } s
                ? (string.IsNullOrWhiteSpace(s.Name) ? VerticalStrings.SalonSpecialist : s.Name)
                : VerticalStrings.SalonUnassigned;
            panel.Children.Add(Column(ui, name, col));
        }
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = panel,
        };
    }

    private UIElement Column(SalonUi ui, string title, SalonColumn col)
    {
        var swatch = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            Background = Ux.Argb(col.Color),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = Ux.Text(title, "Garvora.Text.Body", null, bold: true);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.Margin = new Thickness(6, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        var header = Ux.Row(swatch, label);
        header.Margin = new Thickness(0, 8, 0, 8);
        var stack = new StackPanel();
        stack.Children.Add(header);
        // Empty columns still render with a placeholder, so every specialist stays visible on a
        // free day.
        if (col.Reservations.Count == 0)
        {
            var empty = Ux.Muted(VerticalStrings.SalonEmptyColumn);
            empty.Margin = new Thickness(4);
            stack.Children.Add(empty);
        }
        foreach (var r in col.Reservations)
        {
            // Reservations whose ids are in BusyIds get the muted, non-clickable card until the
            // edit completes.
            stack.Children.Add(ui.BusyIds.Contains(r.Id) ? BusyCard(r) : ReservationCard(r));
        }
        return new ScrollViewer
        {
            Width = 220,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = stack,
        };
    }

    /// <summary>The card's text column; only the accent colours differ between states.</summary>
    private UIElement CardBody(Reservation r, Brush timeColor, string second, Brush? secondColor, string? third)
    {
        // Start times are shown in the screen's time zone through SalonBoard.LocalTime, followed
        // by the duration in minutes.
        var time = Ux.Text(SalonBoard.LocalTime(r.Start, _zone), "Garvora.Text.Body", timeColor, bold: true);
        var duration = Ux.Caption($"{r.DurationMinutes} {VerticalStrings.SalonMinutesSuffix}");
        duration.Margin = new Thickness(6, 0, 0, 0);
        duration.VerticalAlignment = VerticalAlignment.Center;
        var stack = new StackPanel();
        stack.Children.Add(Ux.Row(time, duration));
        var name = Ux.Text(second, "Garvora.Text.Body", secondColor);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(name);
        // The optional third line is the status label on normal cards; busy cards pass null and
        // show no status.
        if (third != null)
        {
            stack.Children.Add(Ux.Text(third, "Garvora.Text.Caption", timeColor, italic: true));
        }
        return stack;
    }

    /// <summary>A reservation as a colour-coded card; click opens the reservation dialog.</summary>
    private UIElement ReservationCard(Reservation r)
    {
        // One status colour drives the time text, the status line and both tinted brushes passed
        // to the card.
        var brushColor = SalonBoard.StatusColor(r.Status);
        var name = string.IsNullOrWhiteSpace(r.Name) ? VerticalStrings.SalonClient : r.Name;
        var card = Ux.CardButton(
            CardBody(r, Ux.Argb(brushColor), name, null, SalonDialogs.StatusLabel(r.Status)),
            null, name, () => _ = OpenAsync(r), Ux.Argb(brushColor, 0.4), Ux.Argb(brushColor, 0.12));
        card.Margin = new Thickness(0, 3, 0, 3);
        return card;
    }

    /// <summary>An edit in flight: same slot, muted, not actionable.</summary>
    private UIElement BusyCard(Reservation r)
    {
        // FindResource throws if this key cannot be resolved from the control or the application
        // resources.
        var muted = (Brush)FindResource("Garvora.Brand.TextMuted.Brush");
        return new Border
        {
            Margin = new Thickness(0, 3, 0, 3),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Background = Ux.Argb(0xFF808080, 0.1),
            Child = CardBody(r, muted, VerticalStrings.DoctorBusy, muted, null),
        };
    }

    private async Task OpenAsync(Reservation r)
    {
        // Checked again here because a click or notification may act on a card that the current
        // state no longer allows to be opened.
        if (!_controller.Ui.CanOpen(r))
        {
            return;
        }
        // The dialog re-reads the live reservation, falling back to the row as clicked.
        var choice = await SalonDialogs.ReservationAsync(
            _scaffold,
            () => _controller.Ui.Reservations.GetValueOrDefault(r.Id, r),
            _controller.Ui);
        // A null choice means the dialog was dismissed, and no status change is sent.
        if (choice != null)
        {
            await _controller.SetStatusAsync(r.Id, choice);
        }
    }

    private async Task BookAsync()
    {
        var ui = _controller.Ui;
        // Checked again because the shortcut or button may run after the mode has changed.
        if (ui.DoctorMode)
        {
            return;
        }
        // The booking dialog gets the time zone so the chosen slot matches the times shown on the
        // board.
        var input = await SalonDialogs.BookAsync(_scaffold, ui, _zone);
        if (input != null)
        {
            await _controller.BookAsync(input);
        }
    }

    /// <summary>
    /// The roster dialog receives the controller itself rather than a snapshot of its state.
    /// </summary>
    private Task RosterAsync() => SalonDialogs.RosterAsync(_scaffold, _controller);
}

/// <summary>
/// The machine's local cache seen as the controller's small cache contract.
/// </summary>
internal sealed class SwrSalonCache : ISalonLocalCache
{
    private readonly CacheStore _cache;

    public SwrSalonCache(CacheStore cache) => _cache = cache;
    /// <summary>
    /// Returns null when the store has no entry for the key; otherwise it returns the stored
    /// entry's text.
    /// </summary>
    public string? Peek(string key) => _cache.Read(key)?.Text;
    /// <summary>
    /// Values are written as raw strings; any encoding is left to the controller.
    /// </summary>
    public void Put(string key, string value) => _cache.Write(key, value);
}
