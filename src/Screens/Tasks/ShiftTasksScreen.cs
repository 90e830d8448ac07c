/*
 * Builds and runs a shift task board for the selected location, showing tasks either as
 * collapsible status sections or as side-by-side kanban columns. A ShiftTasksController holds all
 * the data and does the work, and this screen only turns its state into WPF elements. Each Changed
 * event from the controller queues one full rebuild of the actions, banners, filter chips and
 * content. User actions such as checking, moving, deleting, adding or choosing a location call
 * controller methods through Guard, which logs failures and shows them as a toast. Location
 * updates from the session reach the controller only while the screen is loaded.
 */
using BrareTec.ShiftTasks;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Support;
using Garvora.UI;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BrareTec.Screens.Tasks;

public sealed class ShiftTasksScreen : Sections.SectionScreen
{
	/// <summary>
	/// Source of every value rendered here; created once per screen from the session environment.
	/// </summary>
	private readonly ShiftTasksController _c;
	private readonly Button _location;
	private readonly WrapPanel _chips;
	private readonly TextBox _quickAdd;
	private readonly Button _quickAddBtn;
	private readonly ProgressBar _progress;
	private readonly ContentControl _content;
	/// <summary>
	/// Collapse state of list-view sections keyed by status string; it lives as long as the screen,
	/// so it survives re-renders and view toggles.
	/// </summary>
	private readonly Dictionary<string, bool> _collapsed = new();
	/// <summary>
	/// True while a render is queued on the dispatcher and not yet run; lets many Changed events in
	/// one burst cause a single Render.
	/// </summary>
	private bool _queued;

	/// <summary>Texts of the task translation panel.</summary>
	internal static readonly ShiftTrText TrText = new();

	public ShiftTasksScreen(HomeScreen home) : base(home, BusinessStrings.TasksTitle)
	{
		_c = new ShiftTasksController(Session.Env);
		_location = Ux.Button(BusinessStrings.ChooseLocation, "shift-location", OpenLocationMenu);
		_location.HorizontalAlignment = HorizontalAlignment.Left;
		_chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
		_quickAdd = new TextBox { MinHeight = 40, Padding = new Thickness(6), VerticalContentAlignment = VerticalAlignment.Center };
		_quickAdd.TestId("shift-quick-add");
		AutomationProperties.SetName(_quickAdd, BusinessStrings.TasksQuickAddHint);
		// The button only submits; Enter in the text box does the same through OnQuickAddKeyDown.
		_quickAddBtn = Ux.Button("＋", "shift-quick-add-btn", SubmitQuickAdd, ButtonKind.Primary, false);
		_quickAddBtn.Margin = new Thickness(8, 0, 0, 0);
		_progress = new ProgressBar { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed };
		_content = new ContentControl();
		_quickAdd.KeyDown += OnQuickAddKeyDown;
		_quickAdd.TextChanged += OnQuickAddTextChanged;

		var top = new StackPanel { Margin = new Thickness(12, 8, 12, 0) };
		top.Children.Add(_location);
		top.Children.Add(_chips);
		top.Children.Add(_progress);
		var add = new DockPanel { Margin = new Thickness(12, 8, 12, 12) };
		DockPanel.SetDock(_quickAddBtn, Dock.Right);
		add.Children.Add(_quickAddBtn);
		// The hint overlay wraps the text box, so the wrapper, not the box itself, is what gets
		// docked.
		add.Children.Add(WithPlaceholder(_quickAdd, BusinessStrings.TasksQuickAddHint));
		var dock = new DockPanel();
		DockPanel.SetDock(top, Dock.Top);
		DockPanel.SetDock(add, Dock.Bottom);
		dock.Children.Add(top);
		dock.Children.Add(add);
		// Added last so that it fills the space left between the top and bottom docked panels.
		dock.Children.Add(_content);
		Body = dock;

		// The controller is subscribed and given the current locations before the first load, so
		// LoadAsync already sees them.
		_c.Changed += QueueRender;
		_c.Notice += OnNotice;
		_c.SetLocations(Session.Locations);
		// The session subscription is added on every Loaded and removed in OnUnloaded, so a screen
		// that is not shown does not react to location changes.
		Loaded += (_, _) => Session.LocationsChanged += OnLocations;
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
	}

	/// <summary>The mark of a machine-translated text.</summary>
	internal static UIElement TrBadge() => Ux.Pill("文A", 0xFF64748B);

	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Tagging runs before the await, so the back button gets its id even if loading is slow or
		// fails.
		TagBackButton();
		await _c.LoadAsync(Session.Life);
	}

	// The shared screen scaffold creates back as a template part with a fixed default automation id.
	// Apply the template first so the part exists, then give it this screen's automation id.
	private void TagBackButton()
	{
		Scaffold.ApplyTemplate();
		if (FindById(Scaffold, "screen-back") is Button back)
		{
			back.TestId("shift-back");
		}
	}

	// Depth-first search by automation id over the visual tree.
	private static DependencyObject? FindById(DependencyObject root, string id)
	{
		// Search order is pre-order: a node is checked before its children, and the first match
		// wins.
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			var child = VisualTreeHelper.GetChild(root, i);
			if (AutomationProperties.GetAutomationId(child) == id)
			{
				return child;
			}

			var found = FindById(child, id);
			if (found is not null)
			{
				return found;
			}
		}

		// Null when no element in the subtree has the id, for example when the template has not
		// been applied yet.
		return null;
	}

	/// <summary>
	/// The location update is applied on the UI dispatcher, because the handler touches controller
	/// state that Render reads.
	/// </summary>
	private void OnLocations() => Dispatcher.BeginInvoke(() =>
	{
		// Read before SetLocations, so a refresh is started only when no location was selected
		// before this update and the session now has at least one.
		var wasEmpty = _c.LocationId is null;
		_c.SetLocations(Session.Locations);

		if (wasEmpty && Session.Locations.Count > 0)
		{
			_ = Guard(_c.RefreshAsync(Session.Life));
		}
	});

	private void QueueRender()
	{
		if (_queued)
		{
			return;
		}

		_queued = true;
		Dispatcher.BeginInvoke(() =>
		{
			// The flag is cleared before Render, so a Changed raised during rendering queues
			// another pass instead of being lost.
			_queued = false;
			Render();
		});
	}

	private void RenderActions()
	{
		Actions.Children.Clear();
		// The toggle button shows the target view: in kanban it offers the list, and in the list
		// it offers kanban.
		var kanban = _c.View == "kanban";
		Actions.Children.Add(Ux.IconButton(kanban ? "\uE8FD" : "\uE8A9",
			kanban ? BusinessStrings.TasksViewList : BusinessStrings.TasksViewKanban,
			"shift-view-toggle", _c.ToggleView));
		Actions.Children.Add(Ux.IconButton("\uE72C", BusinessStrings.TasksRefresh, "shift-refresh",
			() => _ = Guard(_c.RefreshAsync(Session.Life))));
	}

	private void RenderBanners()
	{
		Banners.Children.Clear();
		// With no load failure the banner area stays empty.
		if (_c.LoadFailure is not { } failure)
		{
			return;
		}

		var strings = Session.SyncStatus.Strings;
		// A cached snapshot takes priority: its time is shown in local time with the current
		// culture's short date and time pattern. Without one, an offline failure reads as a load
		// failure when no board exists yet, and as no network when an older board is still shown.
		var text = _c.SnapshotAt is { } at
			? strings.CopyFromLabel(at.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture))
			: failure switch
			{
				ShiftFailure.Offline => _c.Board is null ? strings.LoadFailed : BusinessStrings.NoNetwork,
				ShiftFailure.AuthRequired => strings.AuthRequired,
				_ => OrdersStrings.RefreshFailed,
			};
		Banners.Children.Add(new StateBanner
		{
			// Offline is informational (not an error), every other failure is shown as one.
			Kind = failure is ShiftFailure.Offline ? StateBannerKind.Info : StateBannerKind.Error,
			Text = text,
			Command = new RelayCommand(() => _ = Guard(_c.RefreshAsync(Session.Life))),
		});
	}

	/// <summary>
	/// Offline and sign-in failures get fixed texts; any other failure shows the not-sent label
	/// followed by the error text or, when that is null, the status number in invariant format.
	/// </summary>
	private static string NoticeText(ShiftNotice n, Garvora.Sync.SyncStrings strings) => n.Failure switch
	{
		ShiftFailure.Offline => BusinessStrings.NoNetwork,
		ShiftFailure.AuthRequired => strings.AuthRequired,
		_ => strings.NotSentLabel + ": " + (n.Error ?? n.Status.ToString(System.Globalization.CultureInfo.InvariantCulture)),
	};

	private void Render()
	{
		RenderActions();
		RenderBanners();

		var location = _c.CurrentLocation;
		_location.Content = (location?.DisplayName ?? BusinessStrings.ChooseLocation) + "  ▾";
		AutomationProperties.SetName(_location, location?.DisplayName ?? BusinessStrings.ChooseLocation);

		_chips.Children.Clear();
		_chips.Children.Add(Ux.Chip(BusinessStrings.TasksHideDone, _c.HideDone, "shift-hide-done", _c.ToggleHideDone));
		foreach (var tag in _c.Tags)
		{
			var id = tag.Id;
			// The chip is checked when its tag is the active filter; the click toggles that filter
			// in the controller.
			var chip = Ux.Chip(tag.Name, _c.TagFilter == id, onClick: () => _c.ToggleTagFilter(id));
			chip.Content = Ux.Row(Dot(tag.Color, 12), Ux.Text(tag.Name, "Garvora.Text.Body"));
			((FrameworkElement)((StackPanel)chip.Content).Children[1]).Margin = new Thickness(6, 0, 0, 0);
			AutomationProperties.SetHelpText(chip, BusinessStrings.TasksFilterByTag);
			_chips.Children.Add(chip);
		}

		_progress.Visibility = _c.Loading || _c.Busy ? Visibility.Visible : Visibility.Collapsed;

		// Precedence groups this as Loading, or no location while session locations are still
		// loading; in either case with no board a spinner replaces the content.
		if (_c.Board is null && (_c.Loading || _c.LocationId is null && Session.LocationsLoading))
		{
			_content.Content = new LoadingBox();
			return;
		}

		if (_c.Board is null && _c.LoadFailure is not null)
		{
			_content.Content = new ErrorBox
			{
				Message = _c.LoadFailure == ShiftFailure.Offline
					? Session.SyncStatus.Strings.LoadFailed : OrdersStrings.RefreshFailed,
				RetryCommand = new RelayCommand(() => _ = Guard(_c.RefreshAsync(Session.Life))),
			};
			return;
		}

		// Empty is judged on all tasks, not the filtered ones, so a filter that hides everything
		// still shows the empty status sections or columns.
		if (_c.AllTasks.Count == 0)
		{
			_content.Content = new EmptyState { Glyph = "\uE9D5", Title = BusinessStrings.TasksEmpty };
			return;
		}

		_content.Content = _c.View == "kanban" ? KanbanView(_c.Filtered) : ListView(_c.Filtered);
	}

	private UIElement ListView(IReadOnlyList<ShiftTask> tasks)
	{
		var panel = new StackPanel { Margin = new Thickness(12, 4, 12, 96) };
		foreach (var status in ShiftTasksLogic.Statuses)
		{
			var column = ShiftTasksLogic.Column(tasks, status);
			// Sections are expanded unless the user collapsed them.
			var collapsed = _collapsed.GetValueOrDefault(status, false);
			var st = status;
			var header = Plain(
				Ux.Row(Ux.Text(collapsed ? "▸" : "▾", "Garvora.Text.Muted", null, false, true),
					Ux.Text(SectionTitle(status) + " · " + column.Count, "Garvora.Text.Muted", null, true, true)),
				null, SectionTitle(status),
				() =>
				{
					// Flips the stored state and renders at once rather than waiting for a
					// controller change.
					_collapsed[st] = !collapsed;
					Render();
				});
			((FrameworkElement)((StackPanel)header.Content).Children[1]).Margin = new Thickness(6, 0, 0, 0);
			header.Padding = new Thickness(0, 8, 0, 4);
			header.MinHeight = 40;
			panel.Children.Add(header);

			if (!collapsed)
			{
				// A collapsed section keeps its header and count but renders no rows.
				foreach (var task in column)
				{
					panel.Children.Add(TaskRow(task));
				}
			}
		}

		return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.TestId("shift-list");
	}

	private UIElement TaskRow(ShiftTask task)    {
		// The check state is rebuilt from task.IsDone on every render, so the board shows what the
		// controller holds after the toggle.
		var check = new CheckBox { IsChecked = task.IsDone, VerticalAlignment = VerticalAlignment.Center, MinWidth = Ux.Touch, MinHeight = Ux.Touch, Margin = new Thickness(4, 0, 0, 0) };
		AutomationProperties.SetAutomationId(check, "task-check-" + task.Id);
		AutomationProperties.SetName(check, task.Title);
		check.Click += (_, _) => _ = Guard(_c.ToggleDoneAsync(task, Session.Life));

		var title = Ux.Text(task.Title, "Garvora.Text.Body", null, false, true);
		title.MaxHeight = 48;
		if (task.IsDone)
		{
			title.TextDecorations = TextDecorations.Strikethrough;
			title.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
		}

		var body = new StackPanel { Margin = new Thickness(4, 6, 4, 6) };
		body.Children.Add(title);
		var meta = TaskMeta(task);
		if (meta is not null)
		{
			body.Children.Add(meta);
		}
		var open = Plain(body, "task-row-" + task.Id, task.Title, () => _ = EditAsync(task));
		// This menu belongs to the more button; the card's right-click menu is built separately
		// below.
		var menu = RowMenu(task);
		var more = Ux.IconButton("\uE712", task.Title, "task-menu-" + task.Id, () =>
		{
			menu.Placement = PlacementMode.Bottom;
			menu.IsOpen = true;
		});
		// Set after the button exists; the click lambda only reads it later, when the menu opens.
		menu.PlacementTarget = more;

		var row = new DockPanel();
		DockPanel.SetDock(check, Dock.Left);
		DockPanel.SetDock(more, Dock.Right);
		row.Children.Add(check);
		row.Children.Add(more);
		// Added last so the clickable body fills the space between the checkbox and the more
		// button.
		row.Children.Add(open);

		var border = Card(row, new Thickness(0, 0, 0, 8));
		border.ContextMenu = RowMenu(task);
		return border;
	}

	private ContextMenu RowMenu(ShiftTask task)
	{
		var menu = new ContextMenu();
		void Move(string status) => _ = Guard(_c.UpdateAsync(task.Id, status: status, cancellationToken: Session.Life));
		// Move targets come from ShiftTasksLogic.RowMoves; delete is always added after them as
		// the last item.
		foreach (var status in ShiftTasksLogic.RowMoves(task))
		{
			var item = new MenuItem { Header = MoveLabel(status), MinHeight = Ux.Touch };
			item.Click += (_, _) => Move(status);
			menu.Items.Add(item);
		}

		var remove = new MenuItem { Header = BusinessStrings.Delete, MinHeight = Ux.Touch };
		remove.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
		remove.Click += (_, _) => _ = Guard(_c.DeleteAsync(task.Id, Session.Life));
		menu.Items.Add(remove);
		return menu;
	}

	/// <summary>
	/// Any status other than doing or done is labelled as reopening.
	/// </summary>
	private static string MoveLabel(string status) => status switch
	{
		"doing" => BusinessStrings.TasksMoveToDoing,
		"done" => BusinessStrings.TasksMoveToDone,
		_ => BusinessStrings.TasksReopen,
	};

	/// <summary>
	/// Any status other than doing or done falls into the open section.
	/// </summary>
	private static string SectionTitle(string status) => status switch
	{
		"doing" => BusinessStrings.TasksSectionDoing,
		"done" => BusinessStrings.TasksSectionDone,
		_ => BusinessStrings.TasksSectionOpen,
	};

	private UIElement KanbanView(IReadOnlyList<ShiftTask> tasks)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 0) };
		foreach (var status in ShiftTasksLogic.Statuses)
		{
			row.Children.Add(KanbanColumn(status, tasks));
		}

		// Vertical scrolling is disabled here so each column's own ScrollViewer handles it.
		return new ScrollViewer { Content = row, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
	}

	private UIElement KanbanColumn(string status, IReadOnlyList<ShiftTask> all)
	{
		var column = ShiftTasksLogic.Column(all, status);
		var stack = new StackPanel();
		foreach (var task in column)
		{
			stack.Children.Add(KanbanCard(task));
		}

		var count = Ux.Text(SectionTitle(status) + " · " + column.Count, "Garvora.Text.Muted", null, true, true);
		count.Margin = new Thickness(4, 4, 4, 8);
		var inner = new DockPanel();
		DockPanel.SetDock(count, Dock.Top);
		inner.Children.Add(count);
		inner.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

		var border = new Border { Width = 280, CornerRadius = new CornerRadius(12), Padding = new Thickness(8), Margin = new Thickness(0, 8, 10, 8), Child = inner };
		border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
		return Ux.Group("kanban-col-" + status, border, SectionTitle(status));
	}

	private UIElement KanbanCard(ShiftTask task)
	{
		var body = new StackPanel();
		var title = Ux.Text(task.Title, "Garvora.Text.Body", null, false, true);
		title.MaxHeight = 66;
		body.Children.Add(title);
		var meta = TaskMeta(task);
		if (meta is not null)
		{
			body.Children.Add(meta);
		}
		var open = Plain(body, "kanban-card-" + task.Id, task.Title, () => _ = EditAsync(task));

		var moves = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
		foreach (var status in ShiftTasksLogic.CardMoves(task))
		{
			// Arms are tried in order: open to doing gets the doing label, any move to done gets
			// the done label, doing back to open gets a bare arrow, and anything else, such as
			// done to open, gets the reopen text. For example, a doing task moved to open shows
			// only the arrow.
			var label = (task.Status, status) switch
			{
				("open", "doing") => "→ " + BusinessStrings.TasksMoveToDoing,
				(_, "done") => "✓ " + BusinessStrings.TasksMoveToDone,
				("doing", "open") => "↩",
				_ => "↩ " + BusinessStrings.TasksReopen,
			};
			var button = Ux.Button(label, null, () => _ = Guard(_c.UpdateAsync(task.Id, status: status,
				cancellationToken: Session.Life)), ButtonKind.Normal, true);
			button.Padding = new Thickness(8, 2, 8, 2);
			button.Margin = new Thickness(0, 0, 4, 0);
			// A bare arrow has no readable text, so screen readers get the open section title
			// instead.
			AutomationProperties.SetName(button, label == "↩" ? BusinessStrings.TasksSectionOpen : label);
			moves.Children.Add(button);
		}

		var card = Card(Ux.Column(gap: 0, open, moves), new Thickness(0, 0, 0, 8));
		card.Padding = new Thickness(10);
		card.ContextMenu = RowMenu(task);
		return card;
	}

	private UIElement? TaskMeta(ShiftTask task)
	{
		var tags = ShiftTasksLogic.TagsOf(task, _c.Tags);
		var author = task.CreatedBy?.Name;
		// Null when there is nothing to show, so callers skip the meta line entirely.
		if (tags.Count == 0 && !task.IsHigh && task.DueDate.Length == 0 && string.IsNullOrWhiteSpace(author))
		{
			return null;
		}

		var meta = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
		foreach (var tag in tags)
		{
			var chip = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 2, 6, 2), Background = TagBrush(tag.Color, 0.18), Child = Ux.Row(Dot(tag.Color, 8), Ux.Text(tag.Name, "Garvora.Text.Caption")) };
			((FrameworkElement)((StackPanel)chip.Child).Children[1]).Margin = new Thickness(4, 0, 0, 0);
			meta.Children.Add(chip);
		}

		if (task.IsHigh)
		{
			var flag = Ux.Pill("! " + BusinessStrings.TasksPriorityHigh, 0xFF_D9_77_06);
			flag.Margin = new Thickness(0, 2, 6, 2);
			meta.Children.Add(flag);
		}

		if (task.DueDate.Length > 0)
		{
			// Whether a due date counts as overdue is decided from the date string, the done flag
			// and the controller's Today.
			var overdue = ShiftTasksLogic.IsOverdue(task.DueDate, task.IsDone, _c.Today);
			var due = Ux.Text("📅 " + task.DueDate, "Garvora.Text.Caption");
			if (overdue)
			{
				due.Foreground = Ux.Rgb(0xDC2626);
			}
			due.Margin = new Thickness(0, 2, 6, 2);
			due.VerticalAlignment = VerticalAlignment.Center;
			meta.Children.Add(due);
		}

		if (!string.IsNullOrWhiteSpace(author))
		{
			var who = Ux.Text("· " + author, "Garvora.Text.Caption");
			who.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
			who.VerticalAlignment = VerticalAlignment.Center;
			who.Margin = new Thickness(0, 2, 0, 2);
			meta.Children.Add(who);
		}

		return meta;
	}

	private void SubmitQuickAdd()
	{
		// Whitespace-only input is ignored; the box is cleared before the add runs, so the next
		// title can be typed at once.
		var title = _quickAdd.Text.Trim();
		if (title.Length == 0)
		{
			return;
		}

		_quickAdd.Text = "";
		_ = Guard(_c.AddAsync(title, cancellationToken: Session.Life));
	}

	private void OpenLocationMenu()
	{
		var menu = new ContextMenu { PlacementTarget = _location, Placement = PlacementMode.Bottom };
		foreach (var location in _c.Locations)
		{
			var l = location;
			var item = new MenuItem
			{
				Header = location.DisplayName + (location.Active ? "" : " (" + BusinessStrings.Archived + ")"),
				MinHeight = Ux.Touch,
				IsChecked = location.Id == _c.LocationId
			};
			item.Click += (_, _) => _ = Guard(_c.SetLocationAsync(l.Id, Session.Life));
			menu.Items.Add(item);
		}

		// With no locations no menu is opened.
		if (menu.Items.Count == 0)
		{
			return;
		}

		menu.IsOpen = true;
	}

	private Task EditAsync(ShiftTask task) => ShiftTaskEditors.EditTaskAsync(
		this, _c, task, false);

	/// <summary>
	/// Every user action is wrapped here: cancellation is ignored silently, and any other exception
	/// is logged and shown as a toast. This keeps the tasks that callers discard with _ from ending
	/// faulted because of the work.
	/// </summary>
	internal async Task Guard(Task work)
	{
		try
		{
			await work;
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Session.Log.Warn("shift-tasks", "действие доски задач не выполнено", ex);
			Toast(ex.Message);
		}
	}

	/// <summary>
	/// Tag colors that ShiftTasksLogic.TagColor cannot read fall back to one fixed color.
	/// </summary>
	internal static Brush TagBrush(string hex, double alpha = 1) =>
		ShiftTasksLogic.TagColor(hex) is { } argb ? Ux.Argb(argb, alpha) : Ux.Rgb(0x94_A3_B8, alpha);

	/// <summary>
	/// A corner radius of half the size turns the square border into a circle.
	/// </summary>
	internal static Border Dot(string hex, double size) => new()
	{
		Width = size,
		Height = size,
		CornerRadius = new CornerRadius(size / 2),
		Background = TagBrush(hex),
		VerticalAlignment = VerticalAlignment.Center,
	};

	private static Border Card(UIElement child, Thickness margin)
	{
		var card = new Border
		{
			Child = child,
			CornerRadius = new CornerRadius(10),
			BorderThickness = new Thickness(1),
			Margin = margin,
		};
		card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
		card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
		return card;
	}

	internal static Button Plain(UIElement content, string? testId, string name, Action onClick)
	{
		// A bare template of a transparent Border and a ContentPresenter drops the default button
		// chrome; the transparent background keeps the whole area clickable, and Padding is passed
		// through by a template binding.
		var template = new ControlTemplate(typeof(Button));
		var factory = new FrameworkElementFactory(typeof(Border));
		factory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
		factory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
		factory.AppendChild(new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)));
		template.VisualTree = factory;
		var button = new Button
		{
			Content = content,
			Template = template,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Cursor = Cursors.Hand,
			MinHeight = Ux.Touch,
			Padding = new Thickness(0),
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
		};
		if (testId is not null)
		{
			AutomationProperties.SetAutomationId(button, testId);
		}
		// The automation name is always set, while the automation id is optional.
		AutomationProperties.SetName(button, name);
		button.Click += (_, _) => onClick();
		return button;
	}

	// Оверлей-подсказка не может быть дочерним элементом TextBox.
	internal static UIElement WithPlaceholder(TextBox box, string hint)
	{
		var ph = Ux.Text(hint, "Garvora.Text.Muted");
		ph.IsHitTestVisible = false;
		ph.Margin = new Thickness(11, 0, 0, 0);
		ph.VerticalAlignment = VerticalAlignment.Center;
		// Called once so the hint's initial visibility matches any existing text, then again on
		// every text change.
		Refresh();
		box.TextChanged += (_, _) => Refresh();

		var grid = new Grid();
		grid.Children.Add(box);
		// Added after the box, so the hint draws on top in the same cell; it ignores hit tests, so
		// clicks still reach the box.
		grid.Children.Add(ph);
		return grid;

		void Refresh() => ph.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void OnQuickAddKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
		{
			return;
		}

		// Marked handled so the Enter key is not processed further after submitting.
		e.Handled = true;
		SubmitQuickAdd();
	}

	private void OnQuickAddTextChanged(object sender, TextChangedEventArgs e)
	{
		// Uses the same trimmed test as SubmitQuickAdd, so the button is enabled only when a
		// submit would do something.
		_quickAddBtn.IsEnabled = _quickAdd.Text.Trim().Length > 0;
	}

	/// <summary>
	/// Toasts are shown on the UI dispatcher.
	/// </summary>
	private void OnNotice(ShiftNotice n) => Dispatcher.BeginInvoke(() =>
	{
		Toast(NoticeText(n, Session.SyncStatus.Strings));
	});

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		// Undoes the subscription made in the Loaded handler.
		Session.LocationsChanged -= OnLocations;
	}
}
