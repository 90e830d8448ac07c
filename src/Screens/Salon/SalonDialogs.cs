/*
 * Builds the salon board's three modal dialogs on GarvoraDialog and hands back what the user
 * chose. BookAsync gathers client, service, specialist, time and duration fields and passes the
 * raw text to SalonBoard.BookInput. ReservationAsync shows a snapshot of one reservation with a
 * button per allowed status change and returns the status picked. RosterAsync edits specialists
 * through the controller and redraws its list whenever the controller raises Changed while the
 * dialog is open. Each call builds its own controls, so no UI state is shared between calls.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrareTec.Salon;
using BrareTec.Ui;
using Garvora.UI.Controls;
using BrareTec.Strings;

namespace BrareTec.Screens.Salon;

/// <summary>
/// Salon board's dialogs: new booking, reservation detail + actions,
/// specialist roster.
/// </summary>
internal static class SalonDialogs
{
  /// <summary>
  /// Known status keys map to localized text; any other key is shown as it stands, so "archived"
  /// would display as "archived".
  /// </summary>
  public static string StatusLabel(string status) => status switch
  {
    "pending" => VerticalStrings.SalonStPending,
    "confirmed" => VerticalStrings.SalonStConfirmed,
    "seated" => VerticalStrings.SalonStSeated,
    "completed" => VerticalStrings.SalonStCompleted,
    "no-show" => VerticalStrings.SalonStNoShow,
    "cancelled" => VerticalStrings.SalonStCancelled,
    _ => status
  };

  /// <summary>
  /// Every status not matched above, "cancelled" included, falls through to the cancel label.
  /// </summary>
  private static string ActionLabel(string status) => status switch
  {
    "confirmed" => VerticalStrings.SalonActConfirm,
    "seated" => VerticalStrings.SalonActSeat,
    "completed" => VerticalStrings.SalonActComplete,
    "no-show" => VerticalStrings.SalonActNoShow,
    _ => VerticalStrings.SalonActCancel
  };

  /// <summary>
  /// Options are wrapped in a record so the ComboBox can bind by property name; a null Id stands
  /// for "no service" or "any specialist".
  /// </summary>
  private sealed record PickerOption(string? Id, string Name);

  private static ComboBox Picker(string label, IEnumerable<(string? Id, string Name)> options)
  {
    var box = new ComboBox
    {
      MinHeight = 40,
      DisplayMemberPath = nameof(PickerOption.Name),
      SelectedValuePath = nameof(PickerOption.Id)
    };
    foreach (var option in options)
      box.Items.Add(new PickerOption(option.Id, option.Name));
    // Selecting the first option makes the null-Id entry the default, so SelectedValue starts as
    // null rather than unset.
    box.SelectedIndex = 0;
    // The box has no visible label of its own, so the label is exposed to assistive technology as
    // its automation name.
    AutomationProperties.SetName(box, label);
    return box;
  }

  public static async Task<NewReservationInput?> BookAsync(
    FrameworkElement anchor, SalonUi ui, TimeZoneInfo zone)
  {
    var name = ModeChrome.Input("", VerticalStrings.SalonClientName);
    var phone = ModeChrome.Input("", VerticalStrings.SalonPhone);
    phone.InputScope = new System.Windows.Input.InputScope
    {
      Names = { new System.Windows.Input.InputScopeName(System.Windows.Input.InputScopeNameValue.TelephoneNumber) }
    };
    // The leading (null, …) entry comes before the real services; "SelectedValue as string" then
    // yields null when it stays chosen.
    var service = Picker(VerticalStrings.SalonChooseService,
      new (string?, string)[] { (null, VerticalStrings.SalonNoService) }
        .Concat(ui.Services.Select(s => ((string?)s.Id, s.Name))));
    // Only active specialists are offered for new bookings.
    var specialist = Picker(VerticalStrings.SalonChooseSpecialist,
      new (string?, string)[] { (null, VerticalStrings.SalonAnySpecialist) }
        .Concat(ui.Specialists.Where(s => s.IsActive).Select(s => ((string?)s.Id, s.Name))));
    var time = ModeChrome.Input("10:00", VerticalStrings.SalonTimeLabel);
    var duration = ModeChrome.Input("60", VerticalStrings.SalonDurationLabel);
    // A typed chunk is rejected unless all of its characters are ASCII digits, so "6a" is blocked
    // while "60" passes.
    duration.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
    var comment = ModeChrome.Input("", VerticalStrings.SalonComment);

    // Three columns with an 8-pixel gutter in the middle; the start field stays in column 0 and
    // duration is moved to column 2.
    var timeRow = new Grid();
    timeRow.ColumnDefinitions.Add(new ColumnDefinition());
    timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
    timeRow.ColumnDefinitions.Add(new ColumnDefinition());
    var startBlock = ModeChrome.Field(VerticalStrings.SalonTimeLabel, time);
    var durBlock = ModeChrome.Field(VerticalStrings.SalonDurationLabel, duration);
    Grid.SetColumn(durBlock, 2);
    timeRow.Children.Add(startBlock);
    timeRow.Children.Add(durBlock);

    var form = Ux.Column(10,
      ModeChrome.Field(VerticalStrings.SalonClientName, name),
      ModeChrome.Field(VerticalStrings.SalonPhone, phone),
      ModeChrome.Field(VerticalStrings.SalonChooseService, service),
      ModeChrome.Field(VerticalStrings.SalonChooseSpecialist, specialist),
      timeRow,
      ModeChrome.Field(VerticalStrings.SalonComment, comment));
    form.MinWidth = 420;

    var dialog = new GarvoraDialog
    {
      Title = VerticalStrings.SalonNewAppointment,
      Content = form,
      PrimaryText = VerticalStrings.SalonSave,
      SecondaryText = VerticalStrings.SalonClose,
      IsPrimaryEnabled = false,
      CloseOnBackdrop = false
    };
    // Save starts disabled and is enabled only while the name holds non-whitespace text.
    name.TextChanged += (_, _) => dialog.IsPrimaryEnabled = !string.IsNullOrWhiteSpace(name.Text);
    name.Loaded += (_, _) => name.Focus();

    // Returns null when the dialog is dismissed or the name is blank; otherwise the time and
    // duration strings go to BookInput unparsed, along with the board's day and the caller's zone.
    if (!await GarvoraDialogs.ShowAsync(anchor, dialog) || string.IsNullOrWhiteSpace(name.Text))
      return null;
    return SalonBoard.BookInput(ui.Day, time.Text, duration.Text, name.Text, phone.Text, comment.Text,
      specialist.SelectedValue as string, service.SelectedValue as string, zone);
  }

  public static async Task<string?> ReservationAsync(
    FrameworkElement anchor, Func<Reservation> live, SalonUi ui)
  {
    // live() is read once, and this snapshot fills the whole dialog; it is not refreshed while the
    // dialog is open.
    var r = live();
    // Times here use the machine's local zone, not a zone passed in by the caller.
    var zone = TimeZoneInfo.Local;
    var color = SalonBoard.StatusColor(r.Status);
    var body = new StackPanel { MinWidth = 380 };
    var summary = Ux.Text(
      $"{SalonBoard.LocalTime(r.Start, zone)} · {r.DurationMinutes} {VerticalStrings.SalonMinutesSuffix}"
        + $" · {StatusLabel(r.Status)}",
      "Garvora.Text.Body", Ux.Argb(color), false, true);
    body.Children.Add(summary);
    var details = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
    body.Children.Add(details);
    // Rows with an empty value are skipped, so an unknown specialist or service id, which makes
    // the lookup return null, shows no row.
    void Line(string label, string? value)
    {
      if (string.IsNullOrWhiteSpace(value))
        return;
      var row = Ux.Row(Ux.Muted(label + ": "), Ux.Text(value, "Garvora.Text.Body", null, false, true));
      row.Margin = new Thickness(0, 2, 0, 2);
      details.Children.Add(row);
    }

    Line(VerticalStrings.SalonSpecialist, ui.Specialists.FirstOrDefault(s => s.Id == r.ResourceId)?.Name);
    Line(VerticalStrings.SalonService, ui.Services.FirstOrDefault(s => s.Id == r.ServiceItemId)?.Name);
    Line(VerticalStrings.SalonPhone, r.Phone);
    Line(VerticalStrings.SalonComment, r.Comment);

    // Stays null if the user closes with the Close button instead of an action.
    string? picked = null;
    var dialog = new GarvoraDialog
    {
      Title = string.IsNullOrWhiteSpace(r.Name) ? VerticalStrings.SalonClient : r.Name,
      Content = body,
      PrimaryText = VerticalStrings.SalonClose,
      ShowSecondary = false
    };
    var actions = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
    // CardActions gets a predicate backed by ui.AllowsStatus, and each status it yields becomes
    // one full-width button.
    foreach (var status in SalonBoard.CardActions(r, s => ui.AllowsStatus(r, s)))
    {
      var pick = status;
      var button = Ux.Button(ActionLabel(pick), null, () =>
      {
        picked = pick;
        // The button closes the dialog itself; the caller reads the choice through picked after
        // ShowAsync returns.
        dialog.RequestClose(true);
      }, ButtonKind.Normal, true);
      button.HorizontalAlignment = HorizontalAlignment.Stretch;
      button.Margin = new Thickness(0, 0, 0, 8);
      actions.Children.Add(button);
    }
    body.Children.Add(actions);

    await GarvoraDialogs.ShowAsync(anchor, dialog);
    return picked;
  }

  public static async Task RosterAsync(FrameworkElement anchor, SalonController controller)
  {
    var list = new StackPanel();
    var newName = ModeChrome.Input("", VerticalStrings.SalonNameLabel);
    var add = Ux.Button(VerticalStrings.SalonAddSpecialist, null, () => { }, ButtonKind.Primary, false);

    // The input is cleared before the add is started, and the add is not awaited; the new row
    // appears only when Changed triggers Render.
    void AddSpecialist()
    {
      var name = newName.Text;
      if (string.IsNullOrWhiteSpace(name))
        return;
      newName.Text = "";
      _ = controller.AddSpecialistAsync(name);
    }
    add.Click += (_, _) => AddSpecialist();
    newName.TextChanged += (_, _) => add.IsEnabled = !string.IsNullOrWhiteSpace(newName.Text);
    newName.KeyDown += (_, e) =>
    {
      if (e.Key == System.Windows.Input.Key.Enter)
        AddSpecialist();
    };

    // Rebuilds every row from controller.Ui.Specialists; with an empty roster only the muted
    // placeholder is shown.
    void Render()
    {
      list.Children.Clear();
      var specialists = controller.Ui.Specialists;
      if (specialists.Count == 0)
        list.Children.Add(Ux.Muted(VerticalStrings.SalonEmptyRoster));
      foreach (var specialist in specialists)
      {
        var name = Ux.Text(
          string.IsNullOrWhiteSpace(specialist.Name) ? "—" : specialist.Name, "Garvora.Text.Body", null, false, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
        var active = new CheckBox
        {
          Content = VerticalStrings.SalonActiveLabel,
          IsChecked = specialist.IsActive,
          MinHeight = Ux.Touch,
          VerticalContentAlignment = VerticalAlignment.Center,
          Margin = new Thickness(8, 0, 4, 0)
        };
        // Sends a copy of the specialist record with Active set from the checkbox; the task is not
        // awaited.
        active.Click += (_, _) => _ = controller.UpdateSpecialistAsync(
          specialist with { Active = active.IsChecked == true });
        var remove = Ux.IconButton("\uE74D", VerticalStrings.SalonRemove, null,
          () => _ = controller.RemoveSpecialistAsync(specialist.Id));
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        // Both right-docked children stack from the edge in the order they are added, so remove
        // sits rightmost, active to its left, and the name fills the rest.
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(active, Dock.Right);
        row.Children.Add(remove);
        row.Children.Add(active);
        row.Children.Add(name);
        list.Children.Add(row);
      }
    }

    Render();
    // Render is marshalled onto the list's dispatcher thread, so a Changed event raised from
    // another thread can still rebuild the controls.
    var onChanged = new Action<SalonUi>(_ => list.Dispatcher.BeginInvoke(Render));
    var composer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
    add.Margin = new Thickness(8, 0, 0, 0);
    DockPanel.SetDock(add, Dock.Right);
    composer.Children.Add(add);
    composer.Children.Add(newName);
    var dialog = new GarvoraDialog { Title = VerticalStrings.SalonSpecialists };
    dialog.Content = new StackPanel { MinWidth = 420, Children = { list, composer } };
    dialog.PrimaryText = VerticalStrings.SalonClose;
    dialog.ShowSecondary = false;
    // The finally block unsubscribes even if ShowAsync throws, so the handler does not outlive the
    // dialog.
    controller.Changed += onChanged;
    try
    {
      await GarvoraDialogs.ShowAsync(anchor, dialog);
    }
    finally
    {
      controller.Changed -= onChanged;
    }
  }
}
