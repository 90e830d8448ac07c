using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BrareTec.ShiftTasks;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using Ux = BrareTec.Ui.Ux;

namespace BrareTec.Screens.Tasks;

// Диалоги задач и тегов: создание/редактирование и управление тегами (CRUD).
internal static class ShiftTaskEditors
{
    /// <summary>
    /// Builds the task form, shows it in a modal dialog and then does one of three things. It
    /// deletes the task if Delete was pressed, saves the edited values if Save was pressed with a
    /// non-blank title, or does nothing. The task object itself is not changed here; the edited
    /// values go to c.SaveEditorAsync only after the dialog closes.
    /// </summary>
    public static async Task EditTaskAsync(ShiftTasksScreen screen, ShiftTasksController c, ShiftTask task, bool isNew)
    {
        // Working copy of the tag ids, so toggling chips leaves task.Tags untouched when the
        // dialog is cancelled.
        var selected = new List<String>(task.Tags);
        // Local priority captured by the priority chip handlers and passed to the save call.
        var priority = task.Priority;

        var root = new StackPanel { MinWidth = 460 };

        var title = new TextBox { Text = task.Title, Padding = new Thickness(6), MinHeight = 36 };
        AutomationProperties.SetAutomationId(title, "task-title-field");
        AutomationProperties.SetName(title, BusinessStrings.TasksFieldTitle);
        root.Children.Add(Field(BusinessStrings.TasksFieldTitle, title));

        var note = new TextBox
        {
            Text = task.Note,
            Padding = new Thickness(6),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56,
            MaxHeight = 120,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetName(note, BusinessStrings.TasksFieldNote);
        root.Children.Add(Field(BusinessStrings.TasksFieldNote, note));

        // Теги: чипы-переключатели с цветной точкой. Выбранные отмечены.
        WrapPanel? tagsWrap = new();
        // Rebuilds every tag chip from c.Tags on each call, so a chip's checked state always
        // matches the selected list after a toggle.
        void RenderTags()
        {
            tagsWrap!.Children.Clear();
            foreach (var tg in c.Tags)
            {
                var id = tg.Id;
                var sel = selected.Contains(id);
                var chip = Ux.Chip(tg.Name, sel, onChecked: () =>
                {
                    // Toggle: Remove returns false when the id is absent, so it is added instead.
                    // For example, with selected [a], clicking b gives [a, b] and clicking a then
                    // gives [b].
                    if (!selected.Remove(id)) selected.Add(id);
                    RenderTags();
                });
                // Ярлык чипа: цветная точка + имя.
                var label = Ux.Text(tg.Name, "Garvora.Text.Body", null, false, false);
                label.Margin = new Thickness(6, 0, 0, 0);
                chip.Content = Ux.Row(ShiftTasksScreen.Dot(tg.Color, 12), label);
                tagsWrap!.Children.Add(chip);
            }

            // The manage button is re-added as the last child on every render; its task is
            // discarded because OpenTagManager wraps the work in screen.Guard.
            var manage = Ux.Button("＋ " + BusinessStrings.TasksManageTags, onClick: () => _ = OpenTagManager());
            manage.MinHeight = 40;
            manage.Margin = new Thickness(0, 0, 6, 6);
            tagsWrap!.Children.Add(manage);
        }

        async Task OpenTagManager()
        {
            // The tag manager works on its own copy, and c.Tags is read again below once it
            // returns.
            await screen.Guard(TagManagerAsync(screen, c));
            // Выбранные теги, удалённые в менеджере, снимаются.
            selected.RemoveAll(id => c.Tags.All(t => t.Id != id));
            RenderTags();
        }

        RenderTags();
        root.Children.Add(Field(BusinessStrings.TasksFieldTags, tagsWrap!));

        // Приоритет.
        WrapPanel? prioWrap = new();
        // Two chips with the literal values "normal" and "high". Picking one sets priority and
        // re-renders so only it shows checked; any other stored value leaves both unchecked until
        // one is picked.
        void RenderPrio()
        {
            prioWrap!.Children.Clear();
            prioWrap.Children.Add(Ux.Chip(BusinessStrings.TasksPriorityNormal, priority == "normal", onChecked: () => { priority = "normal"; RenderPrio(); }));
            prioWrap.Children.Add(Ux.Chip(BusinessStrings.TasksPriorityHigh, priority == "high", id: "task-priority-high", onChecked: () => { priority = "high"; RenderPrio(); }));
        }

        RenderPrio();
        root.Children.Add(Field(BusinessStrings.TasksPriority, prioWrap!));

        // Срок: календарь и кнопка очистки, видимая только при выбранной дате.
        var date = new DatePicker
        {
            MinHeight = 40,
            MinWidth = 180,
            SelectedDate = ShiftTasksLogic.ParseDueDate(task.DueDate)?.ToDateTime(TimeOnly.MinValue)
        };
        // The stored due-date string is parsed to a date and shown as midnight of that day; an
        // unparsable or empty value gives no selected date.
        AutomationProperties.SetAutomationId(date, "task-duedate");
        AutomationProperties.SetName(date, BusinessStrings.TasksDueDate);

        // ClearDate is a local function declared just below, which C# allows to be referenced
        // before its declaration.
        var clear = Ux.Button(BusinessStrings.TasksClearDate, onClick: ClearDate);
        clear.Margin = new Thickness(8, 0, 0, 0);

        void ClearDate() => date.SelectedDate = null;

        // The Clear button is hidden whenever no date is set. SyncClear is called once right away
        // so the initial visibility matches the loaded date.
        void SyncClear() => clear.Visibility = date.SelectedDate == null ? Visibility.Collapsed : Visibility.Visible;
        date.SelectedDateChanged += (_, _) => SyncClear();
        SyncClear();

        root.Children.Add(Field(BusinessStrings.TasksDueDate, Ux.Row(date, clear)));

        // Declared null first because the Delete handler closes over it before the dialog is
        // created.
        GarvoraDialog? dialog = null;
        var deleteRequested = false;
        if (!isNew)
        {
            // Delete sets a flag and closes the dialog with a false result, so it looks like
            // Cancel to ShowAsync.
            var del = Ux.Button(BusinessStrings.Delete, "task-delete",
                () => { deleteRequested = true; dialog?.RequestClose(false); },
                BrareTec.Ui.ButtonKind.Danger);
            del.HorizontalAlignment = HorizontalAlignment.Left;
            del.Margin = new Thickness(0, 12, 0, 0);
            root.Children.Add(del);
        }

        dialog = new GarvoraDialog
        {
            Title = BusinessStrings.TasksEditorTitle,
            Content = Ux.Group("task-editor",
                new ScrollViewer { Content = root, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                BusinessStrings.TasksEditorTitle),
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "task-save",
            IsPrimaryEnabled = task.Title.Trim().Length > 0
        };

        // Save stays disabled while the title is empty or only whitespace, matching the initial
        // IsPrimaryEnabled check.
        title.TextChanged += (_, _) => dialog.IsPrimaryEnabled = title.Text.Trim().Length > 0;
        title.Loaded += (_, _) => title.Focus();

        var ok = await GarvoraDialogs.ShowAsync(screen, dialog);
        // Checked before ok, because a delete request also closes the dialog with false.
        if (deleteRequested)
        {
            await screen.Guard(c.DeleteAsync(task.Id, screen.Session.Life));
            return;
        }
        // The title is checked again, so a whitespace-only title never reaches the save call.
        if (!ok || title.Text.Trim().Length == 0) return;

        // A cleared date is sent as an empty string rather than null.
        var due = date.SelectedDate is { } d ? ShiftTasksLogic.FormatDueDate(DateOnly.FromDateTime(d)) : "";
        await screen.Guard(c.SaveEditorAsync(task, isNew, title.Text, note.Text, selected.ToList(), priority, due, screen.Session.Life));
    }

    /// <summary>Управление тегами: добавить / переименовать / сменить цвет / удалить.</summary>
    public static async Task TagManagerAsync(ShiftTasksScreen screen, ShiftTasksController c)
    {
        // Edits go into this copied list; c.Tags is only replaced through SaveTagsAsync after
        // Save.
        var draft = c.Tags.ToList();

        var list = new StackPanel();
        // Rebuilds all rows from draft. Each handler captures its row index, so any removal must
        // re-render to recapture indices that shift down.
        void RenderList()
        {
            list.Children.Clear();
            if (draft.Count == 0) list.Children.Add(Ux.Muted(BusinessStrings.TasksNoTags));

            for (var i = 0; i < draft.Count; i++)
            {
                var idx = i;
                var tag = draft[i];

                var name = new TextBox { Text = tag.Name, Padding = new Thickness(6), MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
                AutomationProperties.SetAutomationId(name, $"tag-name-{i}");
                AutomationProperties.SetName(name, BusinessStrings.TasksTagName);
                // Typing replaces the record at this index with a copy carrying the new name,
                // without re-rendering, so the text box keeps focus.
                name.TextChanged += (_, _) => draft[idx] = draft[idx] with { Name = name.Text };

                // Removing shifts later tags up by one; for example, deleting index 0 of [a, b]
                // makes b index 0, which the re-render reflects.
                var delBtn = Ux.IconButton("\uE74D", BusinessStrings.Delete, $"tag-delete-{i}",
                    () => { draft.RemoveAt(idx); RenderList(); });

                // Имя и кнопка удаления.
                var nameRow = new DockPanel();
                DockPanel.SetDock(delBtn, Dock.Right);
                nameRow.Children.Add(delBtn);
                nameRow.Children.Add(ShiftTasksScreen.WithPlaceholder(name, BusinessStrings.TasksTagName));

                // Палитра цветов: каждый кружок — один цвет, отмеченный — с белой галочкой
                // в рамке.
                var swatches = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                // One clickable swatch per palette color; col is copied so each handler keeps its
                // own color.
                foreach (var h in ShiftTasksLogic.TagPalette)
                {
                    var col = h;
                    // Case-insensitive match; a tag whose color is not in the palette shows no
                    // marked swatch.
                    var on = string.Equals(tag.Color, col, StringComparison.OrdinalIgnoreCase);

                    // A round 32×32 swatch, given a 3-pixel border only when it is the tag's
                    // current color.
                    var chip = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = ShiftTasksScreen.TagBrush(col), BorderThickness = new Thickness(on ? 3 : 0) };
                    chip.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.TextPrimary.Brush");
                    chip.Child = on
                        ? new TextBlock { Text = "✓", Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                        : null;

                    // Choosing a color writes it into the draft record and re-renders, which moves
                    // the check mark to this swatch.
                    var sw = ShiftTasksScreen.Plain(chip, onClick: () =>
                    {
                        draft[idx] = draft[idx] with { Color = col };
                        RenderList();
                    }, tooltip: $"{BusinessStrings.TasksColor} {col}");
                    sw.MinWidth = 40;
                    sw.MinHeight = 40;
                    sw.HorizontalContentAlignment = HorizontalAlignment.Center;
                    sw.Margin = new Thickness(0, 0, 4, 4);
                    swatches.Children.Add(sw);
                }

                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
                row.Children.Add(nameRow);
                row.Children.Add(swatches);
                row.Children.Add(Ux.Divider());
                list.Children.Add(row);
            }
        }
        RenderList();

        // New tags from ShiftTasksLogic.NewTag are appended at the end of the draft and shown at
        // once.
        var add = Ux.Button("＋ " + BusinessStrings.TasksAddTag, "tag-add", () =>
        {
            var tag = ShiftTasksLogic.NewTag();
            draft.Add(tag);
            RenderList();
        });
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 12, 0, 0);

        var stack = new StackPanel { MinWidth = 440 };
        stack.Children.Add(new ScrollViewer { Content = list, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        stack.Children.Add(add);

        var dialog = new GarvoraDialog
        {
            Title = BusinessStrings.TasksTagManagerTitle,
            Content = stack,
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "tags-save"
        };

        // Cancel discards the draft and nothing is saved; Save passes the whole draft, including
        // renames, color changes and removals.
        if (!await GarvoraDialogs.ShowAsync(screen, dialog)) return;
        await c.SaveTagsAsync(draft, screen.Session.Life);
    }

    /// <summary>Поле: подпись над контролом.</summary>
    private static UIElement Field(string label, UIElement control)
    {
        // Caption text above the control, with muted color taken from a resource reference and 14
        // units of spacing below each field.
        var caption = Ux.Text(label, "Garvora.Text.Caption");
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        caption.Margin = new Thickness(0, 0, 0, 4);
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(caption);
        panel.Children.Add(control);
        return panel;
    }
}
