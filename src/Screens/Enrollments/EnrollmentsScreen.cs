/*
 * Draws a WPF enrollments screen entirely from the controller's Ui state and sends every user
 * action back to that controller. When the controller raises Changed, the screen queues one Render
 * on the dispatcher, and Render replaces the whole body with new location chips, an attention
 * header, banners and session cards. Card buttons call ActAsync, SetOnlyAttention, SelectAsync or
 * RefreshAsync, and the results come back as a new state to draw. The Changed subscription lasts
 * only from Loaded to Unloaded. A timer dismisses each notice, and cancelling a seat first
 * collects a reason in a modal dialog.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BrareTec.Enrollments;
using BrareTec.Locations;
using BrareTec.Reservations;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Mail.UI;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrareTec.Screens.Enrollments;

/// <summary>
/// Enrollments for class sessions. Each session gets a card with its time, seats filled and
/// its roster, plus an action that opens the session's enrollment page in the admin web.
/// <para>
/// The attention switch narrows the list to rows that need a look. It uses the same rule
/// that the tile badge counts, so the badge and the screen cannot disagree.
/// </para>
/// </summary>
public sealed class EnrollmentsScreen : Sections.SectionScreen
{
	/// <summary>Warm "requires a look" ink: full-record attention marker, not a flat red.</summary>
	private const uint AttentionArgb = 0xFFF97316;

	/// <summary>
	/// The controller is read afresh on every Render, so the screen keeps no copy of sessions or
	/// seats between rebuilds.
	/// </summary>
	private readonly ClassEnrollmentsController _c;
	private readonly ContentControl _body;
	private readonly Button _refresh;
	private readonly DispatcherTimer _noticeTimer;
	/// <summary>
	/// True while a Render is waiting on the dispatcher; OnChanged checks it so a burst of Changed
	/// events queues only one rebuild.
	/// </summary>
	private bool _queued;
	/// <summary>The list's scroll viewer from the last Render, read so a rebuild keeps the user's place.</summary>
	private ScrollViewer? _scroll;

	public EnrollmentsScreen(ClassEnrollmentsController controller, BusinessSession session, ReservationsSync sync) : base(session)
	{
		Scaffold.Title = EnrollmentsStrings.Title;
		AutomationProperties.SetAutomationId(this, "enrollments-screen");
		Scaffold.Action.Content = CommonStrings.Refresh;
		AutomationProperties.SetName(Scaffold.Action, CommonStrings.Refresh);
		AutomationProperties.SetAutomationId(Scaffold.Action, "enrollments-refresh");
		_c = controller;
		_body = new ContentControl();
		Scaffold.Body = _body;
		_refresh = Scaffold.Action;
		// Starts disabled; the first Render sets it from ui.Loading.
		_refresh.IsEnabled = false;
		// The task is discarded, so the click returns at once and the refresh is not awaited here.
		_refresh.Click += (_, _) => _ = _c.RefreshAsync();

		// ApplyTemplate forces the scaffold's template so the back button can be found now; Loaded
		// tags it again after the template may have been rebuilt.
		TagBackButton();

		// A notice describes one event and would rot on screen.
		_noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
		// Stopping first makes each notice dismiss once rather than on every six-second tick.
		_noticeTimer.Tick += (_, _) =>
		{
			_noticeTimer.Stop();
			_c.DismissNotice();
		};

		Loaded += (_, _) =>
		{
			// Removing before adding keeps exactly one subscription when Loaded fires more than
			// once, for example after an Unloaded.
			_c.Changed -= OnChanged;
			_c.Changed += OnChanged;
			TagBackButton();
			// Draws the current controller state at once, before the selection or refresh below
			// finishes.
			Render();
			// A launch that pinned a session brought its own location; otherwise the context
			// defaults to the school so the window covers the whole planning week.
			if (_c.Ui.LocationId == null)
				_ = _c.SelectAsync(DefaultLocation(session));
			else
				_ = _c.RefreshAsync();
		};
		// Unsubscribing stops an off-screen instance from rebuilding, and stopping the timer keeps
		// it from dismissing a notice after the screen has gone.
		Unloaded += (_, _) =>
		{
			_c.Changed -= OnChanged;
			_noticeTimer.Stop();
		};
	}

	/// <summary>
	/// Falls back in order: the session's selected location, then the first "education" location,
	/// then any first location, and finally null when there are none.
	/// </summary>
	private static string? DefaultLocation(BusinessSession s) =>
		s.Selected?.Id ?? s.Locations.FirstOrDefault(l => l.BusinessType == "education")?.Id
		              ?? s.Locations.FirstOrDefault()?.Id;

	/// <summary>
	/// False when no location is chosen or its id is unknown, because a null BusinessType never
	/// equals "education".
	/// </summary>
	private bool School => Session.Locations.FirstOrDefault(l => l.Id == _c.Ui.LocationId)?.BusinessType == "education";

	/// <summary>
	/// Read on every access, so after a location switch the next render shows times in that
	/// location's zone.
	/// </summary>
	private TimeZoneInfo Zone => ReservationsBook.ZoneOf(Session.Locations.FirstOrDefault(l => l.Id == _c.Ui.LocationId)?.Timezone);

	private void TagBackButton()
	{
		Scaffold.ApplyTemplate();
		// The back button comes from the scaffold's template under the generic id "screen-back"
		// and is given this screen's own automation id.
		if (FindById(Scaffold, "screen-back") is Button back)
			AutomationProperties.SetAutomationId(back, "enrollments-close");
	}

	/// <summary>
	/// Depth-first, preorder search that returns the first match: a child is tested before its own
	/// descendants, and those descendants before its later siblings.
	/// </summary>
	private static DependencyObject? FindById(DependencyObject root, string id)
	{
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			var child = VisualTreeHelper.GetChild(root, i);
			if (AutomationProperties.GetAutomationId(child) == id)
				return child;
			if (FindById(child, id) is { } deep)
				return deep;
		}
		return null;
	}

	/// <summary>
	/// The argument is ignored because Render reads _c.Ui directly.
	/// </summary>
	private void OnChanged(EnrollmentsUi _)
	{
		// Coalesced: one frame rebuild is enough for a burst of changes.
		if (_queued) return;
		_queued = true;
		Dispatcher.BeginInvoke(() =>
		{
			// Cleared before Render, so a Changed raised during the rebuild queues another pass
			// instead of being dropped.
			_queued = false;
			Render();
		});
	}

	private void Render()
	{
		var ui = _c.Ui;
		var school = School;
		var offset = _scroll?.VerticalOffset ?? 0;
		_scroll = null;
		Scaffold.Title = school ? EnrollmentsStrings.TitleSchool : EnrollmentsStrings.Title;
		_refresh.IsEnabled = !ui.Loading;

		if (ui.Notice is not null)
		{
			// Stop then Start restarts the six-second countdown, so every render that still has a
			// notice extends how long it stays.
			_noticeTimer.Stop();
			_noticeTimer.Start();
		}

		var top = new StackPanel { Margin = new Thickness(16, 8, 16, 0) };

		var locations = Session.Locations;
		// With a single location there is nothing to pick, so chips appear only for two or more.
		if (locations.Count > 1)
		{
			var chips = new WrapPanel();
			foreach (var loc in locations)
			{
				// foreach gives each iteration its own loc, so every chip selects its own
				// location.
				var chip = Ux.Chip(loc.DisplayName, ui.LocationId == loc.Id, "enrollments-location-" + loc.Id,
					() => _c.SelectAsync(loc.Id));
				chip.Margin = new Thickness(0, 0, 6, 6);
				chips.Children.Add(chip);
			}
			top.Children.Add(chips);
		}

		// The attention switch narrows the rows to what the badge counts, and the count stays
		// beside it so opening the screen shows why the tile asked for a look. With nothing
		// outstanding only an empty placeholder carries the id.
		if (ui.LocationId != null)
		{
			var attention = ui.AttentionCount > 0
				? Ux.Pill(EnrollmentsStrings.Attention(ui.AttentionCount), AttentionArgb, "enrollments-attention")
				: (UIElement)Ux.Group("enrollments-attention", new Border());
			var only = new CheckBox { Content = EnrollmentsStrings.OnlyAttention, IsChecked = ui.OnlyAttention, MinHeight = Ux.Touch, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
			only.TestId("enrollments-only-attention");
			// Click fires after the toggle, so IsChecked already holds the new value.
			only.Click += (_, _) => _c.SetOnlyAttention(only.IsChecked == true);
			var header = Ux.Row(attention, only);
			header.Margin = new Thickness(0, 4, 0, 4);
			top.Children.Add(header);
		}

		if (ui.Notice is { } note)
			top.Children.Add(Banner(NoticeText(note, ui.NoticeReason), "enrollments-notice"));
		if (ui.Failed)
			top.Children.Add(Banner(EnrollmentsStrings.LoadFailed, "enrollments-failed"));

		var visible = ui.Visible;
		UIElement body;
		// The checks run in priority order. With no location, only the prompt shows. The spinner
		// appears only while nothing has loaded yet, so a refresh keeps the old cards visible. The
		// empty banner is skipped on failure because the failed banner above already explains the
		// gap.
		if (ui.LocationId == null)
			body = Banner(EnrollmentsStrings.NoLocation, "enrollments-empty");
		else if (ui.Loading && ui.Sessions.Count == 0)
			body = Ux.Group("enrollments-loading", new LoadingBox(), EnrollmentsStrings.Loading);
		else if (visible.Count == 0 && !ui.Failed)
			body = Banner(ui.OnlyAttention ? EnrollmentsStrings.EmptyAttention :
					school ? EnrollmentsStrings.EmptySchool : EnrollmentsStrings.Empty,
				"enrollments-empty");
		else
		{
			var stack = new StackPanel();
			FrameworkElement? focus = null;
			// One instant is shared by all cards, so every seat's available actions are judged
			// against the same time.
			var now = DateTimeOffset.UtcNow;
			foreach (var ss in visible)
			{
				var card = SessionCard(ui, ss, now);
				// If several cards matched, the last one would be kept.
				if (ss.Session.Id == ui.FocusSession) focus = card;
				stack.Children.Add(card);
			}
			var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 4, 16, 16) };
			_scroll = scroll;
			body = Ux.Group("enrollments-list", scroll);
			// Deferred to Loaded priority because the new cards have no layout until the dock is
			// attached and measured.
			if (focus != null)
				Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => focus.BringIntoView());
			else if (offset > 0)
				Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => scroll.ScrollToVerticalOffset(offset));
		}

		var dock = new DockPanel();
		// Top is docked first, and the body, added last, fills the remaining space.
		DockPanel.SetDock(top, Dock.Top);
		dock.Children.Add(top);
		dock.Children.Add(body);
		_body.Content = dock;
	}

	private FrameworkElement SessionCard(EnrollmentsUi ui, SessionSeats ss, DateTimeOffset now)
	{
		var sess = ss.Session;
		var zone = Zone;
		// Times are shown in the location's zone, not the machine's, so staff in another zone
		// still see local class times.
		var start = TimeZoneInfo.ConvertTime(sess.Start, zone);
		var end = TimeZoneInfo.ConvertTime(sess.End, zone);

		var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
		stack.Children.Add(Ux.Caption($"{start.ToString("ddd, d MMM", System.Globalization.CultureInfo.CurrentUICulture)} · {start:HH:mm}–{end:HH:mm}"));
		stack.Children.Add(Ux.Text(string.IsNullOrWhiteSpace(sess.Name) ? "—" : sess.Name,
			"Garvora.Text.Body", bold: true, wrap: true));

		// Sums party sizes of seats that hold a place. For example, Confirmed with 2, Hold with 1
		// and Waitlisted with 3 gives 3, because waitlisted, no-show and cancelled seats are left
		// out.
		var used = ss.Seats.Where(x => x.State is SeatState.Confirmed or SeatState.Hold or SeatState.Seated or SeatState.Completed)
			.Sum(x => x.PartySize);
		// Free seats come from the session's Capacity minus Reserved, not from used, and are
		// clamped at zero. For example, capacity 10 with 12 reserved gives 0, so no fill text
		// appears.
		var free = Math.Max(0, sess.Capacity - sess.Reserved);
		var spots = new System.Collections.Generic.List<string>();
		if (free > 0) spots.Add(EnrollmentsStrings.Fill(used, free));
		if (sess.School) spots.Add(EnrollmentsStrings.SchoolLesson);
		if (sess.Cancelled) spots.Add(EnrollmentsStrings.CancelledSession);
		// The same joined text is used as the group's accessible name.
		if (spots.Count > 0)
			stack.Children.Add(Ux.Group("enrollments-session-fill-" + sess.Id,
				Ux.Caption(string.Join(" · ", spots)), string.Join(" · ", spots)));

		// The rows come from ui.SeatsOf, not ss.Seats, so the list shown can differ from the seats
		// counted above.
		var seats = ui.SeatsOf(ss);
		// A failed roster is not an empty one.
		if (ss.SeatsFailed)
			stack.Children.Add(Ux.Caption("⚠ " + EnrollmentsStrings.SeatsFailed));
		else if (seats.Count == 0)
			stack.Children.Add(Ux.Muted(EnrollmentsStrings.NoSeats));
		foreach (var seat in seats)
			stack.Children.Add(SeatRow(ui, sess, seat, now));

		// Opens the session's page in the admin web; it needs the location, so the button
		// waits until one is chosen.
		if (_c.Ui.LocationId is { } loc)
		{
			// The location id is captured when the card is built, so the button opens the page for
			// the location chosen at that render.
			var web = Ux.Button(EnrollmentsStrings.OpenWeb, "enrollments-open-web-" + sess.Id, () => OpenWeb(sess, loc));
			web.Margin = new Thickness(0, 6, 0, 0);
			web.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			stack.Children.Add(web);
		}

		// The focused card gets a thicker border and the accent brush.
		var focused = sess.Id == ui.FocusSession;
		var card = new Border
		{
			Child = stack,
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(12, 4, 12, 4),
			BorderThickness = new Thickness(focused ? 2 : 1),
			Margin = new Thickness(0, 0, 0, 8)
		};
		card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
		card.SetResourceReference(Border.BorderBrushProperty, focused ? "Garvora.Brand.Accent.Brush" : "Garvora.Brand.Border.Brush");
		return Ux.Group("enrollments-session-" + sess.Id, card, $"{start:HH:mm} {sess.Name}");
	}

	/// <summary>
	/// The default arm covers Cancelled and any state not listed.
	/// </summary>
	private static string StateText(ClassSeat seat) => seat.State switch
	{
		SeatState.Confirmed => EnrollmentsStrings.StConfirmed,
		// A pending offer is said as one, so the "review, don't re-hold" line of the help means something.
		SeatState.Hold => seat.Offer ? EnrollmentsStrings.StOffer : EnrollmentsStrings.StHold,
		SeatState.Waitlisted => EnrollmentsStrings.StWait(seat.Wait),
		SeatState.Seated => EnrollmentsStrings.StSeated,
		SeatState.Completed => EnrollmentsStrings.StCompleted,
		SeatState.NoShow => EnrollmentsStrings.StNoShow,
		_ => EnrollmentsStrings.StCancelled,
	};

	private static string ActionText(SeatAction a) => a switch
	{
		SeatAction.Confirm => EnrollmentsStrings.AConfirm,
		SeatAction.Seated => EnrollmentsStrings.ASeated,
		SeatAction.Completed => EnrollmentsStrings.ACompleted,
		SeatAction.NoShow => EnrollmentsStrings.ANoShow,
		_ => EnrollmentsStrings.ACancel,
	};

	/// <summary>
	/// Fixed English ids keep automation ids stable whatever the UI language; every action not
	/// listed maps to "cancel".
	/// </summary>
	private static string ActionId(SeatAction a) => a switch
	{
		SeatAction.Confirm => "confirm",
		SeatAction.Seated => "seated",
		SeatAction.Completed => "completed",
		SeatAction.NoShow => "no-show",
		_ => "cancel",
	};

	private FrameworkElement SeatRow(EnrollmentsUi ui, ClassSession sess, ClassSeat seat, DateTimeOffset now)
	{
		var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 2) };
		var status = StateText(seat);
		// Status is never carried by colour alone: the words give it, and attention is drawn
		// in the full-record attention ink.
		var statusText = ClassEnrollments.NeedsAttention(seat) ? AttentionArgb : 0xFF6B7280;
		stack.Children.Add(Ux.Split(Ux.Text(string.IsNullOrWhiteSpace(seat.Name) ? "—" : seat.Name,
				"Garvora.Text.Body", bold: true, wrap: true),
			Ux.Pill(status, statusText).TestId("enrollments-seat-status-" + seat.Id)));

		var facts = new System.Collections.Generic.List<string>();
		if (seat.PartySize > 1) facts.Add(EnrollmentsStrings.Seats(seat.PartySize));
		if (seat.Trial) facts.Add(EnrollmentsStrings.Trial);
		if (seat.Over) facts.Add(EnrollmentsStrings.Over);
		// The null-forgiving operator is sound here because the whitespace check above rules out
		// null.
		if (!string.IsNullOrWhiteSpace(seat.Phone)) facts.Add(seat.Phone!);
		if (facts.Count > 0) stack.Children.Add(Ux.Caption(string.Join(" · ", facts)));
		if (!string.IsNullOrWhiteSpace(seat.Comment)) stack.Children.Add(Ux.Caption("💬 " + seat.Comment));

		// While a seat's action is in flight, its buttons are disabled and a spinner is shown.
		var busy = ui.Busy.Contains(seat.Id);
		var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
		var primary = true;
		foreach (var a in ClassEnrollments.Actions(seat, sess, now))
		{
			// Only the first action offered can be Primary, because the flag is cleared after it
			// even when it is Cancel. For example, Seated, NoShow, Cancel gives Primary, Normal,
			// Destructive, while Cancel alone is only Destructive.
			var kind = a == SeatAction.Cancel ? ButtonKind.Danger : primary ? ButtonKind.Primary : ButtonKind.Normal;
			primary = false;
			var label = ActionText(a);
			var automation = "enrollments-seat-" + ActionId(a) + "-" + seat.Id;
			var button = Ux.Button(label, automation,
				a == SeatAction.Cancel ? () => _ = CancelAsync(sess, seat) : () => _ = _c.ActAsync(sess, seat, a),
				kind, enabled: !busy);
			button.Margin = new Thickness(0, 0, 6, 6);
			row.Children.Add(button);
		}
		if (row.Children.Count > 0) stack.Children.Add(row);
		if (busy)
			stack.Children.Add(new LoadingBox { Height = 24, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });

		var focused = seat.Id == ui.FocusSeat;
		var card = new Border
		{
			Child = stack,
			Padding = new Thickness(8, 2, 8, 2),
			CornerRadius = new CornerRadius(6),
			BorderThickness = new Thickness(0, 1, 0, 0)
		};
		card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
		if (focused) card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
		return Ux.Group("enrollments-seat-" + seat.Id, card, seat.Name + " " + status);
	}

	private async Task CancelAsync(ClassSession sess, ClassSeat seat)
	{
		// MaxLength stops typing past 200 characters.
		var reason = new TextBox { MaxLength = 200, MinWidth = 320, Padding = new Thickness(6) };
		reason.TestId("enrollments-cancel-reason");
		AutomationProperties.SetName(reason, EnrollmentsStrings.CancelReason);
		var field = Ux.Column(4,
			Ux.Text(string.IsNullOrWhiteSpace(seat.Name) ? "—" : seat.Name, "Garvora.Text.Body", bold: true, wrap: true),
			Ux.Caption(sess.Name),
			Ux.Caption(EnrollmentsStrings.CancelReason), reason);
		var dialog = new GarvoraDialog
		{
			Title = EnrollmentsStrings.CancelTitle,
			Content = Ux.Group("enrollments-cancel-dialog", field),
			PrimaryText = EnrollmentsStrings.CancelOk,
			SecondaryText = EnrollmentsStrings.Back,
			IsDestructive = true,
			CloseOnBackdrop = false,
			PrimaryTestId = "enrollments-cancel-ok",
			SecondaryTestId = "enrollments-cancel-back"
		};
		// CloseOnBackdrop is false, so only the two buttons close the dialog; Back returns false
		// and nothing is sent.
		if (!await GarvoraDialogs.ShowAsync(this, dialog)) return;
		// The reason is passed as typed, including an empty string.
		await _c.ActAsync(sess, seat, SeatAction.Cancel, reason.Text);
	}

	private void OpenWeb(ClassSession sess, string locationId)
	{
		// Falls back to "en" when the session has no locale.
		var locale = string.IsNullOrWhiteSpace(Session.Locale) ? "en" : Session.Locale!;
		// TrimEnd stops a base URL that ends in a slash from producing a double slash before the
		// locale.
		External.Open(Session.Brand.AdminWebBase.TrimEnd('/') + "/" + locale
			+ ClassEnrollments.WebPath(sess, locationId));
	}

	/// <summary>
	/// The reason only changes the Rejected text. Full codes and "forbidden" get worded suffixes,
	/// any other non-empty code is shown raw, for example " (slot_taken)", and null or empty adds
	/// nothing. The default arm covers failure and any notice not listed.
	/// </summary>
	private static string NoticeText(EnrollNotice n, string? reason) => n switch
	{
		EnrollNotice.Done => EnrollmentsStrings.NDone,
		EnrollNotice.Rejected => EnrollmentsStrings.NRejected + (reason switch
		{
			"session_full" or "waitlist_full" => " — " + EnrollmentsStrings.RFull,
			"forbidden" => " — " + EnrollmentsStrings.RForbidden,
			{ Length: > 0 } code => " (" + code + ")",
			_ => "",
		}),
		EnrollNotice.NotFound => EnrollmentsStrings.NNotFound,
		EnrollNotice.Unknown => EnrollmentsStrings.NUnknown,
		_ => EnrollmentsStrings.NFailed,
	};

	/// <summary>
	/// The banner text also serves as the group's accessible name, so screen readers announce the
	/// same words.
	/// </summary>
	private static UIElement Banner(string text, string testId)
	{
		var b = new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 4, 0, 4), Child = Ux.Text(text, "Garvora.Text.Body", wrap: true) };
		b.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
		return Ux.Group(testId, b, text);
	}
}
