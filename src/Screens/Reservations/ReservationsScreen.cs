/*
 * Renders a restaurant's bookings for one location and day as a list of cards, rebuilding the
 * whole view from the controller's Ui snapshot each time it changes. Change notifications go
 * through OnChanged, which queues a single Render per dispatcher turn. Render builds the location
 * chips, day bar, banners and one card per row of the controller's DayList into _body. Card
 * buttons either call the controller directly or first open a dialog or menu (reason, move, table
 * picker) and pass its result on. Phone numbers go to PhoneHandoff, with a clipboard copy and
 * toast as fallback.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BrareTec.Locations;
using BrareTec.Reservations;
using BrareTec.Session;
using BrareTec.Ui;
using BrareTec.Screens.Phone;
using BrareTec.Screens.Sections;
using BrareTec.Strings;
using Garvora.UI.Controls;
using Garvora.Orders.Hall;

namespace BrareTec.Screens.Reservations;

// The venue's bookings as a daily operator list. The flow is location switch →
// day (prev/next/today + jump + pending count) → the day's rows (time · party ·
// guest · table · source). Each row has its own actions, and the focused booking
// is highlighted.
public sealed class ReservationsScreen : SectionScreen
{
  private readonly ReservationsController _c;
  /// <summary>
  /// Host for the screen's content. Render replaces its Content with a freshly built panel on every
  /// pass, so no element from an earlier render is reused.
  /// </summary>
  private readonly ContentControl _body = new()
  {
    Background = Brushes.Transparent,
    VerticalContentAlignment = VerticalAlignment.Stretch,
  };
  private readonly Button _refresh = Ux.Button(ReservationsStrings.Refresh, "reservations-refresh", null, ButtonKind.Normal);
  private readonly System.Windows.Threading.DispatcherTimer _noticeTimer = new()
  {
    Interval = TimeSpan.FromSeconds(5),
  };
  /// <summary>
  /// True while a Render is already queued on the dispatcher. OnChanged uses it to collapse a burst
  /// of change events into one rebuild.
  /// </summary>
  private bool _queued;
  /// <summary>The list's scroll viewer from the last Render, read so a rebuild keeps the user's place.</summary>
  private ScrollViewer? _scroll;

  /// <summary>
  /// Wires the controller the hub keeps for the session: the refresh and web actions, the notice
  /// timer, and the Changed subscription from Loaded to Unloaded. A first load picks the
  /// session's selected location, or the first one.
  /// </summary>
  public ReservationsScreen(BusinessWindow window, BusinessSession session, ReservationsController controller)
    : base(window, session, ReservationsStrings.Title)
  {
    _c = controller;
    Body = _body;
    AutomationProperties.SetAutomationId(this, "reservations-screen");
    _refresh.Click += (_, _) => _ = _c.RefreshAsync();
    Actions.Children.Add(_refresh);
    Actions.Children.Add(Ux.Button(ReservationsStrings.OpenWeb, "reservations-open-web", OpenWeb));
    _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); _c.DismissNotice(); };
    Loaded += (_, _) =>
    {
      _c.Changed -= OnChanged;
      _c.Changed += OnChanged;
      TagBackButton();
      Render();
      if (_c.Ui.LocationId == null)
      {
        if ((Session.Selected ?? Session.Locations.FirstOrDefault()) is { } loc) _ = _c.SelectAsync(loc.Id);
      }
      else _ = _c.RefreshAsync();
    };
    Unloaded += (_, _) => { _c.Changed -= OnChanged; _noticeTimer.Stop(); };
  }

  private void TagBackButton()
  {
    Scaffold.ApplyTemplate();
    if (FindById(Scaffold, "screen-back") is Button back)
      AutomationProperties.SetAutomationId(back, "reservations-close");
  }

  private static DependencyObject? FindById(DependencyObject root, string id)
  {
    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
    {
      var child = VisualTreeHelper.GetChild(root, i);
      if (AutomationProperties.GetAutomationId(child) == id) return child;
      if (FindById(child, id) is { } found) return found;
    }
    return null;
  }

  /// <summary>
  /// The Ui argument is ignored because Render reads _c.Ui itself. If three changes arrive before
  /// the dispatcher runs, the first queues Render and the other two return early, so one rebuild
  /// shows the final state. The flag is cleared inside the queued callback before Render runs, so a
  /// change raised during Render queues another pass.
  /// </summary>
  private void OnChanged(ReservationsUi _)
  {
    if (_queued) return;
    _queued = true;
    Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
  }

  /// <summary>
  /// The top area is built in order: location chips only when there is more than one location, then
  /// the day bar and finished toggle once a location is chosen, then the notice and offline
  /// banners. The centre is the first matching state: no location, failed with no data, still
  /// loading, empty day, or the list.
  /// </summary>
  private void Render()
  {
    var ui = _c.Ui;
    var offset = _scroll?.VerticalOffset ?? 0;
    _scroll = null;
    _refresh.IsEnabled = !ui.Loading;
    if (ui.Notice is not null) { _noticeTimer.Stop(); _noticeTimer.Start(); }
    var top = new StackPanel { Margin = new Thickness(16, 8, 16, 0) };
    var locations = Session.Locations;
    if (locations.Count > 1)
    {
      var chips = new WrapPanel();
      foreach (var loc in locations)
        chips.Children.Add(Ux.Chip(loc.DisplayName, ui.LocationId == loc.Id,
          "reservations-location-" + loc.Id, () => _c.SelectAsync(loc.Id)));
      top.Children.Add(chips);
    }
    if (ui.LocationId != null)
    {
      top.Children.Add(DayBar(ui));
      // The checkbox mirrors ui.ShowFinished. A click passes the new checked state to the
      // controller, and the next render rebuilds the box from the Ui.
      var showFinished = new CheckBox
      {
        Content = ReservationsStrings.ShowFinished,
        IsChecked = ui.ShowFinished,
        MinHeight = Ux.Touch,
        VerticalContentAlignment = VerticalAlignment.Center,
      }.TestId("reservations-show-finished");
      showFinished.Click += (_, _) => _c.SetShowFinished(showFinished.IsChecked == true);
      top.Children.Add(showFinished);
    }

    if (ui.Notice is { } notice)
      top.Children.Add(Banner(NoticeText(notice, ui.NoticeReason), "reservations-notice"));
    // The offline banner needs all three of a failed load, earlier data still held in Canon, and a
    // LoadedAt time. That time is shown in local time as 24-hour HH:mm, independent of culture.
    if (ui.LoadFailed && ui.Canon != null && ui.LoadedAt is { } at)
      top.Children.Add(Banner(ReservationsStrings.Offline(TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local)
        .ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)), "reservations-offline"));

    UIElement center;
    // With no location selected, the centre says there is none when Session has zero locations,
    // and otherwise treats the selection as still loading.
    if (ui.LocationId == null)
      center = Banner(locations.Count == 0 ? ReservationsStrings.NoLocation : ReservationsStrings.Loading,
        locations.Count == 0 ? "reservations-empty" : "reservations-loading");
    else if (ui.Canon == null && ui.LoadFailed)
      center = Banner(ReservationsStrings.LoadFailed, "reservations-failed");
    else if (ui.Canon == null)
      center = Ux.Group("reservations-loading", new LoadingBox(), ReservationsStrings.Loading);
    else
    {
      var rows = _c.DayList;
      if (rows.Count == 0)
      {
        center = Banner(ReservationsStrings.Empty, "reservations-empty");
      }
      else
      {
        var list = new StackPanel();
        // Remembers the card whose booking Id equals FocusId, so it can be scrolled to after
        // layout.
        FrameworkElement? focus = null;
        foreach (var r in rows)
        {
          var row = BookingRow(ui, r);
          if (r.Id == ui.FocusId) focus = row;
          list.Children.Add(row);
        }
        var scroller = new ScrollViewer
        {
          Content = list,
          VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
          Padding = new Thickness(16, 4, 16, 16),
        };
        _scroll = scroller;
        center = Ux.Group("reservations-list", scroller);
        // BringIntoView is deferred to Loaded priority because the new list has not been measured
        // when Render returns, so an immediate call would have no position to scroll to.
        if (focus != null)
          Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => focus.BringIntoView());
        else if (offset > 0)
          Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => scroller.ScrollToVerticalOffset(offset));
      }
    }

    var panel = new DockPanel();
    DockPanel.SetDock(top, Dock.Top);
    panel.Children.Add(top);
    panel.Children.Add(center);
    _body.Content = panel;
  }

  /// <summary>
  /// Formats the day with the current UI culture. When the day is within one day of the
  /// controller's Today, Today, Tomorrow or Yesterday is prefixed and joined by a middle dot; two
  /// or more days away, only the date is shown.
  /// </summary>
  private string DayLabel(System.DateOnly day)
  {
    var today = _c.Today;
    var date = day.ToDateTime(TimeOnly.MinValue).ToString("ddd, d MMM", System.Globalization.CultureInfo.CurrentUICulture);
    var rel = day == today ? ReservationsStrings.Today
             : day == today.AddDays(1) ? ReservationsStrings.Tomorrow
             : day == today.AddDays(-1) ? ReservationsStrings.Yesterday
             : null;
    return rel == null ? date : $"{rel} · {date}";
  }

  private UIElement DayBar(ReservationsUi ui)
  {
    // A default Day in the Ui means none was set, so the bar shows the controller's Today.
    var day = ui.Day == default ? _c.Today : ui.Day;
    var strip = Ux.Row(
      Ux.IconButton("\uE76B", ReservationsStrings.PrevDay, "reservations-day-prev",
        () => _c.ShiftDay(-1)),
      Ux.Button(DayLabel(day), "reservations-day", () => PickDayAsync(day),
        kind: ButtonKind.Normal, enabled: true),
      Ux.IconButton("\uE76C", ReservationsStrings.NextDay, "reservations-day-next",
        () => _c.ShiftDay(1)));
    // The jump-to-today chip appears only when another day is shown. The pending pill appears only
    // when the controller reports at least one pending booking on that day.
    if (day != _c.Today)
      strip.Children.Add(Ux.Chip(ReservationsStrings.Today, false,
        "reservations-day-today", () => _c.GoToday()));
    var pending = _c.PendingOnDay;
    if (pending > 0)
      strip.Children.Add(Ux.Pill(ReservationsStrings.Pending(pending),
        0xFFF97316, "reservations-pending"));
    // Spacing is applied after the optional chips are added, so every item in the strip, including
    // those chips, gets the same gap and vertical centring.
    foreach (FrameworkElement child in strip.Children)
    {
      child.Margin = new Thickness(0, 0, 6, 0);
      child.VerticalAlignment = VerticalAlignment.Center;
    }
    strip.Margin = new Thickness(0, 4, 0, 4);
    return strip;
  }

  /// <summary>
  /// Opens a calendar seeded with the current day. The day changes only when the dialog returns
  /// true and a date is still selected, so dismissing or clearing the selection leaves it as it
  /// was.
  /// </summary>
  private async Task PickDayAsync(System.DateOnly day)
  {
    var cal = new Calendar
    {
      SelectedDate = day.ToDateTime(TimeOnly.MinValue),
      DisplayDate = day.ToDateTime(TimeOnly.MinValue),
    };
    var dialog = new GarvoraDialog
    {
      Title = ReservationsStrings.Date,
      Content = Ux.Group("reservations-date-picker", cal, ReservationsStrings.Date),
      PrimaryText = ReservationsStrings.Ok,
      SecondaryText = ReservationsStrings.Keep,
      PrimaryTestId = "reservations-date-ok",
    };
    if (await GarvoraDialogs.ShowAsync(this, dialog))
      if (cal.SelectedDate is { } picked) _c.SetDay(System.DateOnly.FromDateTime(picked));
  }

  /// <summary>
  /// Maps the status string to a label and accent. An unrecognised status is shown as its raw text,
  /// with the same neutral accent as cancelled and no-show.
  /// </summary>
  private static (string Label, uint Accent) StatusOf(string status) => status switch
  {
    "pending" => (ReservationsStrings.StatusPending, 0xFFF97316),
    "confirmed" => (ReservationsStrings.StatusConfirmed, 0xFF2563EB),
    "seated" => (ReservationsStrings.StatusSeated, 0xFFD97706),
    "completed" => (ReservationsStrings.StatusCompleted, 0xFF059669),
    "cancelled" => (ReservationsStrings.StatusCancelled, 0xFF6B7280),
    "no-show" => (ReservationsStrings.StatusNoShow, 0xFF6B7280),
    _ => (status, 0xFF6B7280),
  };

  /// <summary>
  /// Every action not listed, including AssignTable, falls through to the any-table label, though
  /// BookingRow builds its own label for AssignTable.
  /// </summary>
  private static string LabelOf(RsvAction a) => a switch
  {
    RsvAction.Confirm => ReservationsStrings.Confirm,
    RsvAction.Decline => ReservationsStrings.Decline,
    RsvAction.Seat => ReservationsStrings.Seat,
    RsvAction.Complete => ReservationsStrings.Complete,
    RsvAction.NoShow => ReservationsStrings.NoShow,
    RsvAction.Cancel => ReservationsStrings.CancelBooking,
    RsvAction.Move => ReservationsStrings.Move,
    _ => ReservationsStrings.AnyTable,
  };

  // Stable automation ids per action ("reservations-confirm-<id>" etc).
  private static Button WithActionId(Button b, RsvAction a, string id) => a switch
  {
    RsvAction.Confirm => b.TestId("reservations-confirm-" + id),
    RsvAction.Decline => b.TestId("reservations-decline-" + id),
    RsvAction.Seat => b.TestId("reservations-seat-" + id),
    RsvAction.Complete => b.TestId("reservations-complete-" + id),
    RsvAction.NoShow => b.TestId("reservations-noshow-" + id),
    RsvAction.Cancel => b.TestId("reservations-cancel-" + id),
    RsvAction.Move => b.TestId("reservations-move-" + id),
    _ => b.TestId("reservations-table-" + id),
  };

  /// <summary>
  /// Builds one booking card: a line with time, name and party size plus a status pill, a caption
  /// with table and source, an optional comment, then the action buttons and a phone button. While
  /// the booking's Id is in Busy, every button is disabled and a loading indicator is appended.
  /// </summary>
  private FrameworkElement BookingRow(ReservationsUi ui, Garvora.Orders.Hall.Reservation r)
  {
    var busy = ui.Busy.Contains(r.Id);

    // One card: body lines first, row-local actions below the body.
    var card = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };

    // Body line: body text, then the status pill trailing it.
    var (statusLabel, accent) = StatusOf(r.Status);
    // The time range is computed in the controller's zone and reused, with the guest name, as the
    // card's accessible name.
    var time = ReservationsBook.TimeRange(r, _c.Zone);
    card.Children.Add(Ux.Split(
      Ux.Text($"{time}  {r.Name} · {ReservationsStrings.Guests(r.PartySize)}", "Garvora.Text.Body", null, true, true),
      Ux.Pill(statusLabel, accent).TestId("reservations-row-status-" + r.Id)));

    // Caption line: table and who placed the booking.
    var source = r.Source == "admin" ? ReservationsStrings.SourceAdmin : ReservationsStrings.SourceGuest;
    // Any source other than admin is shown as guest. The table is left out when TableName returns
    // null, so the caption may hold only the source.
    var caption = new List<string>();
    if (ui.TableName(r) is { } tableName) caption.Add(tableName);
    caption.Add(source);
    card.Children.Add(Ux.Caption(string.Join(" · ", caption)));
    if (!string.IsNullOrWhiteSpace(r.Comment))
      card.Children.Add(Ux.Caption("💬 " + r.Comment));

    // Row-local actions: the next step(s); colour only for primary/destructive.
    var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
    void Add(FrameworkElement e) { e.Margin = new Thickness(0, 0, 6, 6); actions.Children.Add(e); }
    var first = true;
    // Actions gives the allowed next steps for the status, in order. The first one is Primary
    // unless it is Move or AssignTable; later Decline or Cancel entries are Destructive and the
    // rest are Normal. For Confirm followed by Decline, Confirm is Primary and Decline is
    // Destructive. A Decline in first place would still be Primary, because the first check wins.
    foreach (var a in ReservationsBook.Actions(r.Status))
    {
      var label = LabelOf(a);
      var kind = first && a is not (RsvAction.Move or RsvAction.AssignTable)
        ? ButtonKind.Primary
        : (a is RsvAction.Decline or RsvAction.Cancel ? ButtonKind.Danger : ButtonKind.Normal);
      first = false;
      // Declared before the handlers so the AssignTable closure can anchor its menu on this
      // button. It is assigned below, before the button can be clicked.
      Button? b = null;
      // The table button shows the current table name, or the any-table text when there is none,
      // followed by a dropdown mark. All other actions use their own label.
      var tableLabel = a == RsvAction.AssignTable ? (ui.TableName(r) ?? ReservationsStrings.AnyTable) + " ▾" : label;
      Action onClick;
      // Move and table assignment open their own pickers, and actions for which NeedsReason is
      // true ask for a reason first. Every other action goes straight to the controller.
      if (a == RsvAction.Move) onClick = () => MoveAsync(r);
      else if (a == RsvAction.AssignTable) onClick = () => PickTable(b!, ui, r);
      else if (ReservationsBook.NeedsReason(a)) onClick = () => ReasonAsync(r, a);
      else onClick = () => _c.ActAsync(r, a);
      b = Ux.Button(tableLabel, onClick: onClick, kind: kind, enabled: !busy);
      Add(WithActionId(b, a, r.Id));
    }
    if (!string.IsNullOrWhiteSpace(r.Phone))
      Add(Ux.Button("📞 " + r.Phone, "reservations-call-" + r.Id, () => Call(r),
        ButtonKind.Normal, enabled: !busy));
    // The actions row is added only when it holds at least one button, which avoids an empty gap
    // under the body.
    if (actions.Children.Count > 0) card.Children.Add(actions);
    if (busy) card.Children.Add(new LoadingBox { Height = 24, HorizontalAlignment = HorizontalAlignment.Left });

    // The focused booking gets an accent border of thickness 2 instead of the normal 1; Render
    // also scrolls this card into view.
    var focused = r.Id == ui.FocusId;
    var border = new Border
    {
      Child = card,
      CornerRadius = new CornerRadius(10),
      Padding = new Thickness(12, 4, 12, 4),
      BorderThickness = new Thickness(focused ? 2 : 1),
      Margin = new Thickness(0, 0, 0, 8),
    };
    border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
    border.SetResourceReference(Border.BorderBrushProperty, focused ? "Garvora.Brand.Accent.Brush" : "Garvora.Brand.Border.Brush");
    return Ux.Group("reservations-row-" + r.Id, border, $"{time} {r.Name}");
  }

  /// Table picker: "any table" plus the venue's tables
  /// (``reservations-table-option-<code-id>``); picking one assigns it.
  private void PickTable(Button anchor, ReservationsUi ui, Garvora.Orders.Hall.Reservation r)
  {
    // IsCheckable is false, so a click runs pick without toggling the item's check mark; IsChecked
    // only marks the current assignment.
    MenuItem Item(string text, string id, bool current, Action pick)
    {
      var item = new MenuItem { Header = text, IsCheckable = false, IsChecked = current }.TestId(id);
      item.Click += (_, _) => pick();
      return item;
    }
    var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
    // The any-table entry is checked when the booking's CodeId is null or empty, and it assigns
    // null. Each venue table is checked when its Id equals CodeId.
    menu.Items.Add(Item(ReservationsStrings.AnyTable, "reservations-table-option-none",
      string.IsNullOrEmpty(r.CodeId), () => _c.AssignTableAsync(r, null)));
    foreach (var t in ui.Tables)
      menu.Items.Add(Item(t.Name, "reservations-table-option-" + t.Id, t.Id == r.CodeId,
        () => _c.AssignTableAsync(r, t)));
    // The menu opens below the anchor button. Each pick starts AssignTableAsync without awaiting
    // it.
    menu.IsOpen = true;
  }

  /// Optional short reason for decline/cancel; a blank reason stays allowed.
  private async Task ReasonAsync(Garvora.Orders.Hall.Reservation r, RsvAction a)
  {
    // Input is capped at 200 characters on a single line.
    var reason = new TextBox { MaxLength = 200, MinWidth = 320 /* dialog body width floor */, Padding = new Thickness(6) }.TestId("reservations-reason");
    reason.AcceptsReturn = false;
    AutomationProperties.SetName(reason, ReservationsStrings.ReasonLabel);
    var body = Ux.Column(4,
      Ux.Text(r.Name + " · " + ReservationsBook.TimeRange(r, _c.Zone)),
      Ux.Caption(ReservationsStrings.ReasonLabel),
      reason,
      Ux.Muted(ReservationsStrings.ReasonHint));
    var dialog = new GarvoraDialog
    {
      Title = a == RsvAction.Decline ? ReservationsStrings.DeclineTitle : ReservationsStrings.CancelTitle,
      Content = Ux.Group("reservations-reason-dialog", body),
      PrimaryText = a == RsvAction.Decline ? ReservationsStrings.Decline : ReservationsStrings.CancelBooking,
      SecondaryText = ReservationsStrings.Keep,
      IsDestructive = true,
      CloseOnBackdrop = false,
      PrimaryTestId = "reservations-reason-ok",
      SecondaryTestId = "reservations-reason-keep",
    };
    // Dismissing the dialog leaves the booking untouched. On confirm, the text is passed exactly
    // as entered, possibly empty.
    if (!await GarvoraDialogs.ShowAsync(this, dialog)) return;
    await _c.ActAsync(r, a, reason.Text);
  }

  /// <summary>
  /// Tries PhoneHandoff first, with a booking reference and the booking's location, or the screen's
  /// location when the booking has none; an empty OwnerSub is passed as null. When Dial returns
  /// false, the number is copied to the clipboard, any clipboard exception is swallowed, and the
  /// number is shown in a toast either way.
  /// </summary>
  private void Call(Garvora.Orders.Hall.Reservation r)
  {
    var sub = Session.OwnerSub.Length > 0 ? Session.OwnerSub : null;
    if (PhoneHandoff.Dial(r.Phone, r.Name, sourceRef: "booking:" + r.Id,
          locationId: r.LocationId ?? _c.Ui.LocationId, ownerId: sub))
      return;
    try { System.Windows.Clipboard.SetText(r.Phone); } catch (Exception) { }
    Toast(r.Phone);
  }

  // Date + time + duration in one dialog, not repeated rows.
  private async Task MoveAsync(Garvora.Orders.Hall.Reservation r)
  {
    var zone = _c.Zone;
    // Falls back to the screen's day and to 19:00 when the booking's local day or time cannot be
    // derived.
    var startDay = ReservationsBook.LocalDay(r, zone) ?? _c.Ui.Day;
    var startTime = ReservationsBook.LocalTime(r, zone) ?? new TimeOnly(19, 0);
    var date = new DatePicker
    {
      SelectedDate = startDay.ToDateTime(TimeOnly.MinValue),
      Margin = new Thickness(0, 0, 0, 6),
      MinWidth = 200 /* compact date field */,
    }.TestId("reservations-move-date");
    AutomationProperties.SetName(date, ReservationsStrings.Date);
    var time = new ComboBox { MinWidth = 200 /* compact time field */, Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left }
      .TestId("reservations-move-time");
    AutomationProperties.SetName(time, ReservationsStrings.Time);
    // Builds the 96 quarter-hour slots of a day: index i becomes hour i/4 and minute (i%4)*15, so
    // i=77 gives 19:15.
    var times = Enumerable.Range(0, 24 * 4).Select(i => new TimeOnly(i / 4, (i % 4) * 15)).ToList();
    // A start that is off the grid is appended so it can still be selected, and after sorting
    // 19:07 sits between 19:00 and 19:15. The selected index comes from a second sort of the same
    // list, which matches the order the items were added in.
    if (!times.Contains(startTime)) times.Add(startTime);
    foreach (var t in times.OrderBy(t => t))
      time.Items.Add(new ComboBoxItem { Content = t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), Tag = t });
    time.SelectedIndex = times.OrderBy(t => t).ToList().IndexOf(startTime);
    // The booking's own duration is added to the preset list if absent, then the list is sorted so
    // the chips run shortest first.
    var durations = ReservationsBook.Durations.ToList();
    var currentDur = ReservationsBook.Duration(r);
    if (!durations.Contains(currentDur)) durations.Add(currentDur);
    durations.Sort();
    var selectedDur = currentDur;
    var durRow = new WrapPanel();
    var overlap = Ux.Group("reservations-move-overlap", Ux.Caption("⚠ " + ReservationsStrings.Overlap), ReservationsStrings.Overlap);
    var noChange = Ux.Muted(ReservationsStrings.NoChange);
    var dialog = new GarvoraDialog
    {
      Title = ReservationsStrings.MoveTitle,
      PrimaryText = ReservationsStrings.MoveOk,
      SecondaryText = ReservationsStrings.Keep,
      CloseOnBackdrop = false,
      PrimaryTestId = "reservations-move-ok",
      SecondaryTestId = "reservations-move-cancel",
    };
    // Recomputes the dialog's gates from the current picks, using the start values when a field is
    // empty. The overlap warning shows when the controller reports a clash. The primary button is
    // enabled only when MovePatch returns a patch; otherwise the no-change note is shown.
    void refreshGates()
    {
      var day = date.SelectedDate is { } d ? System.DateOnly.FromDateTime(d) : startDay;
      var tod = (time.SelectedItem as ComboBoxItem)?.Tag is TimeOnly t ? t : startTime;
      var candidate = ReservationsBook.IsoAt(day, tod, zone);
      overlap.Visibility = _c.Overlaps(r, candidate, selectedDur) ? Visibility.Visible : Visibility.Collapsed;
      var noop = ReservationsBook.MovePatch(r, day, tod, selectedDur, zone) is not null;
      noChange.Visibility = noop ? Visibility.Collapsed : Visibility.Visible;
      dialog.IsPrimaryEnabled = noop;
    }
    // Rebuilds the duration chips on each pick so the selected flag moves to the new chip. Each
    // chip writes selectedDur, which refreshGates and the final move both read.
    void renderDurations()
    {
      durRow.Children.Clear();
      foreach (var m in durations)
      {
        var segment = Ux.Chip(ReservationsStrings.Minutes(m), m == selectedDur,
          $"reservations-move-duration-{m}", () => { selectedDur = m; renderDurations(); refreshGates(); });
        segment.Margin = new Thickness(0, 0, 6, 6);
        durRow.Children.Add(segment);
      }
    }

    renderDurations();
    date.SelectedDateChanged += (_, _) => refreshGates();
    time.SelectionChanged += (_, _) => refreshGates();
    dialog.Content = Ux.Group("reservations-move-dialog", Ux.Column(4,
      Ux.Text(r.Name + " · " + ReservationsStrings.Guests(r.PartySize), "Garvora.Text.Body", null, true, true),
      Ux.Caption(ReservationsStrings.Date), date,
      Ux.Caption(ReservationsStrings.Time), time,
      Ux.Caption(ReservationsStrings.Duration), durRow,
      overlap,
      noChange));
    // Runs once before showing so the gates match the initial values, because the change handlers
    // fire only on later edits.
    refreshGates();
    if (!await GarvoraDialogs.ShowAsync(this, dialog)) return;
    // The values are read again after the dialog closes, with the same fallbacks as refreshGates.
    var day = date.SelectedDate is { } d2 ? System.DateOnly.FromDateTime(d2) : startDay;
    var tod = (time.SelectedItem as ComboBoxItem)?.Tag is TimeOnly t2 ? t2 : startTime;
    await _c.MoveAsync(r, day, tod, selectedDur);
  }

  private void OpenWeb()
  {
    var locale = string.IsNullOrWhiteSpace(Session.Locale) ? "en" : Session.Locale;
    var location = _c.Ui.LocationId is { } id ? $"location={Uri.EscapeDataString(id)}&" : "";
    External.Open($"{Session.Brand.AdminWebBase.TrimEnd('/')}/{locale}/tables?{location}modal=reservations");
  }

  /// <summary>
  /// A rejection whose reason is blank or table_conflict shows the generic rejected text; any other
  /// reason is shown in the message. Notices not listed map to the failed text.
  /// </summary>
  private static string NoticeText(RsvNotice n, string reason) => n switch
  {
    RsvNotice.SavedConfirmed => ReservationsStrings.SavedConfirmed,
    RsvNotice.SavedDeclined => ReservationsStrings.SavedDeclined,
    RsvNotice.SavedSeated => ReservationsStrings.SavedSeated,
    RsvNotice.SavedCompleted => ReservationsStrings.SavedCompleted,
    RsvNotice.SavedNoShow => ReservationsStrings.SavedNoShow,
    RsvNotice.SavedCancelled => ReservationsStrings.SavedCancelled,
    RsvNotice.SavedMoved => ReservationsStrings.SavedMoved,
    RsvNotice.SavedTable => ReservationsStrings.SavedTable,
    RsvNotice.Rejected => string.IsNullOrWhiteSpace(reason) || reason == "table_conflict"
                          ? ReservationsStrings.Rejected : ReservationsStrings.RejectedReason(reason),
    RsvNotice.Unknown => ReservationsStrings.Unknown,
    RsvNotice.NotFound => ReservationsStrings.NotFound,
    _ => ReservationsStrings.Failed,
  };

  /// <summary>
  /// Shared message box for notices, states and errors. Its text also serves as the group's
  /// accessible name.
  /// </summary>
  private static UIElement Banner(string text, string testId)
  {
    var border = new Border { Child = Ux.Text(text), Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 4, 0, 4) };
    border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
    return Ux.Group(testId, border, text);
  }
}
