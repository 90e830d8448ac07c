/*
 * Builds the two modal dialogs of the Tasks screen on top of GarvoraDialog. The task editor keeps
 * its edits in local state, a copied tag-id list and a priority string, and redraws chip rows from
 * that state through local render functions. Nothing is written until the dialog closes; then it
 * either deletes or saves through the controller inside screen.Guard. The tag manager can open on
 * top of the editor. It edits a copy of c.Tags and hands that copy to the controller on Save. When
 * it closes, the editor drops any selected ids that are no longer in c.Tags.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BrareTec.ShiftTasks;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Tasks;

// The two modal editors of the Tasks screen:
//   * EditTaskAsync — the task editor: tag multi-select, note, priority and
//     a due date (DatePicker plus a clear control).
//   * TagManagerAsync — list the tags with rename / colour / delete and add
//     new ones in the same dialog.
internal static class ShiftTaskEditors
{
    // Back-office editor. Returns when the dialog closes; the save/delete runs
    // against the server before returning.
    public static async Task EditTaskAsync(ShiftTasksScreen screen,
        ShiftTasksController c, ShiftTask task, bool isNew, bool trOn = false)
    {
        // A copy of the task's tag ids, so toggling chips never touches task.Tags. A cancelled
        // dialog leaves the task as it was, and only SaveEditorAsync receives the new selection.
        var selected = new List<string>(task.Tags);
        // Held as a plain string that only the two priority chips change. It reaches the task only
        // through the SaveEditorAsync call at the end.
        var priority = task.Priority;
        var body = new StackPanel { MinWidth = 460 };

        // The translation block sits above the editable title for an existing
        // task — the operator reads the located text before correcting it.
        if (!isNew && trOn)
        {
            // c.Board may be null, in which case the panel gets no translation info. The panel
            // itself returns null when the task is neither translated nor pending, and then
            // nothing is added.
            var panel = TranslationPanel(task, c.Board?.TrInfo);
            if (panel != null)
                body.Children.Add(panel);
        }

        var title = new TextBox { Text = task.Title, Padding = new Thickness(6), MinHeight = 36 };
        AutomationProperties.SetAutomationId(title, "task-title-field");
        AutomationProperties.SetName(title, BusinessStrings.TasksFieldTitle);
        body.Children.Add(Field(BusinessStrings.TasksFieldTitle, title));

        var note = new TextBox
        {
            Text = task.Note,
            Padding = new Thickness(6),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56,
            MaxHeight = 120,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetName(note, BusinessStrings.TasksFieldNote);
        body.Children.Add(Field(BusinessStrings.TasksFieldNote, note));

        var tagsWrap = new WrapPanel();
        // Rebuilds every chip plus the manage button from c.Tags and selected on each call. A
        // chip's on/off state is therefore always derived from selected and never kept in the
        // chip.
        void RenderTags()
        {
            tagsWrap.Children.Clear();
            foreach (var tag in c.Tags)
            {
                var id = tag.Id; // fresh capture
                var on = selected.Contains(id);
                var label = ShiftTasksLogic.TagName(tag, trOn);
                var chip = Ux.Chip(label, on, null, () =>
                {
                    // Remove returns false when the id was absent, so one click toggles
                    // membership. With selected ["a"], clicking b gives ["a","b"], and clicking a
                    // gives ["b"].
                    if (!selected.Remove(id))
                        selected.Add(id);
                    RenderTags();
                });
                // Colour swatch + (translated) name inside the chip.
                var dot = ShiftTasksScreen.Dot(tag.Color, 12);
                var text = Ux.Text(label, "Garvora.Text.Body", null, false, false);
                text.Margin = new Thickness(6, 0, 0, 0);
                // Replaces the label content that Ux.Chip was given with a row of colour dot and
                // name. The translation badge is added only when translation is on and the tag
                // itself is translated.
                chip.Content = trOn && tag.IsTranslated
                    ? Ux.Row(dot, text, ShiftTasksScreen.TrBadge())
                    : Ux.Row(dot, text);
                tagsWrap.Children.Add(chip);
            }

            // The click starts ManageAsync without awaiting it. The button is recreated on every
            // render so it always stays after the last chip.
            var manage = Ux.Button("＋ " + BusinessStrings.TasksManageTags, null,
                () => _ = ManageAsync(), ButtonKind.Normal, mirror: true);
            manage.MinHeight = 40;
            manage.Margin = new Thickness(0, 0, 6, 6);
            tagsWrap.Children.Add(manage);
        }
        async Task ManageAsync()
        {
            // Opens the tag manager as a second modal over this editor and waits for it to close,
            // whether it was saved or cancelled.
            await screen.Guard(TagManagerAsync(screen, c));
            // Prunes ids whose tag is no longer in c.Tags. With selected ["a","b"] and c.Tags
            // holding only a, selected becomes ["a"], so later chips and the save only carry ids
            // that c.Tags still has.
            selected.RemoveAll(id => c.Tags.All(t => t.Id != id)); // deleted somewhere
            RenderTags();
        }
        RenderTags();
        body.Children.Add(Field(BusinessStrings.TasksFieldTags, tagsWrap));

        var prioWrap = new WrapPanel();
        // Exactly one chip is on when priority is "normal" or "high". Any other stored value
        // lights neither chip and is saved unchanged unless a chip is clicked.
        void RenderPriority()
        {
            prioWrap.Children.Clear();
            prioWrap.Children.Add(Ux.Chip(BusinessStrings.TasksPriorityNormal,
                priority == "normal", null, () => { priority = "normal"; RenderPriority(); }));
            prioWrap.Children.Add(Ux.Chip(BusinessStrings.TasksPriorityHigh,
                priority == "high", "task-priority-high",
                () => { priority = "high"; RenderPriority(); }));
        }
        RenderPriority();
        body.Children.Add(Field(BusinessStrings.TasksPriority, prioWrap));

        // Due date: a DatePicker plus an explicit clear control. The due date
        // stays a string on the DTO.
        var date = new DatePicker
        {
            MinHeight = 40,
            MinWidth = 180,
            SelectedDate = ShiftTasksLogic.ParseDueDate(task.DueDate)?.ToDateTime(TimeOnly.MinValue),
        };
        // ParseDueDate's result is turned into a midnight DateTime. When it is null the picker
        // starts empty.
        AutomationProperties.SetAutomationId(date, "task-duedate");
        AutomationProperties.SetName(date, BusinessStrings.TasksDueDate);
        var clear = Ux.Button(BusinessStrings.TasksClearDate,
            null, () => date.SelectedDate = null, ButtonKind.Normal, mirror: true);
        clear.Margin = new Thickness(8, 0, 0, 0);
        // Shows the clear control only while a date is selected. Because it runs on
        // SelectedDateChanged, clearing the date also hides the control. The direct call sets the
        // initial state.
        void RenderClear() => clear.Visibility = date.SelectedDate.HasValue ? Visibility.Visible : Visibility.Collapsed;
        date.SelectedDateChanged += (_, _) => RenderClear();
        RenderClear();
        body.Children.Add(Field(BusinessStrings.TasksDueDate,
            Ux.Row(date, clear)));

        // Delete and Cancel both close the dialog with false, so this flag is the only way to tell
        // a delete apart after ShowAsync returns.
        var deleteRequested = false;
        // Declared ahead of the delete button so its lambda can capture the variable. It is
        // assigned before the dialog is shown, so a click always sees the real dialog.
        GarvoraDialog dialog = null!;
        if (!isNew)
        {
            var del = Ux.Button(BusinessStrings.Delete, "task-delete",
                () =>
                {
                    deleteRequested = true;
                    dialog?.RequestClose(false);
                }, ButtonKind.Danger, mirror: true);
            del.HorizontalAlignment = HorizontalAlignment.Left;
            del.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(del);
        }

        // Save starts enabled only if the stored title has non-whitespace text. The TextChanged
        // handler below keeps it in step as the user types.
        dialog = new GarvoraDialog
        {
            Title = BusinessStrings.TasksEditorTitle,
            // The body scrolls when the translation block and a tall tag
            // picker stack up on a short window.
            Content = Ux.Group("task-editor", new ScrollViewer
            {
                Content = body,
                MaxHeight = 620,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            }, BusinessStrings.TasksEditorTitle),
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "task-save",
            IsPrimaryEnabled = task.Title.Trim().Length > 0,
        };
        title.TextChanged += (_, _) => dialog.IsPrimaryEnabled = title.Text.Trim().Length > 0;
        title.Loaded += (_, _) => title.Focus();

        // Checked in a fixed order: a delete request wins over the false result it produced, and
        // only after that does a false result mean a plain cancel.
        var ok = await GarvoraDialogs.ShowAsync(screen, dialog);
        if (deleteRequested)
        {
            // Deletion runs against the controller under the session lifetime. The early return
            // skips the save path entirely.
            await screen.Guard(c.DeleteAsync(task.Id, screen.Session.Life));
            return;
        }
        // Re-checks the title even though Save is disabled for blank input, so a whitespace-only
        // title is never saved.
        if (!ok || title.Text.Trim().Length == 0)
            return;

        // An empty string stands for no due date. Otherwise only the date part of the picker value
        // is formatted, matching the string form the task keeps.
        var dueIso = date.SelectedDate is { } d
            ? ShiftTasksLogic.FormatDueDate(DateOnly.FromDateTime(d))
            : "";
        // Title and note are sent as typed, because trimming is used only for the emptiness
        // checks. ToList hands the controller its own copy of the selection.
        await screen.Guard(c.SaveEditorAsync(task, isNew, title.Text, note.Text, selected.ToList(), priority, dueIso, screen.Session.Life));
    }

    // Label above a control — the established back-office form row.
    private static UIElement Field(string label, UIElement control)
    {
        // A muted caption sits above the control, with a 14-unit gap below each form row.
        var block = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var caption = Ux.Text(label, "Garvora.Text.Caption", null, true);
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        caption.Margin = new Thickness(0, 0, 0, 4);
        block.Children.Add(caption);
        block.Children.Add(control);
        return block;
    }

    // The read-only translation block of the task editor: translated text under
    // a caption plus the toggle to the original. null when the task has nothing
    // to translate and isn't waiting for it.
    internal static FrameworkElement? TranslationPanel(ShiftTask task, ShiftTrInfo? info)
    {
        var tx = ShiftTasksScreen.TrText;
        // A non-null pending value means a translation is still awaited. Together with
        // IsTranslated it decides whether the panel exists at all.
        var pending = ShiftTasksLogic.PendingState(task, info);
        if (!task.IsTranslated && pending == null)
            return null;

        var stack = new StackPanel();
        if (task.IsTranslated)
        {
            var body = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Local view state for this panel. RenderBody rebuilds the text from it on every
            // toggle.
            var showOriginal = false;
            Button? toggle = null;
            void RenderBody()
            {
                body.Children.Clear();
                if (showOriginal)
                {
                    // The source-language caption appears only in the original view and only when
                    // the translation names a non-empty source.
                    var src = task.Tr?.Src;
                    if (!string.IsNullOrEmpty(src))
                    {
                        var caption = Ux.Text(tx.OriginalLanguage(src), "Garvora.Text.Caption");
                        caption.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
                        body.Children.Add(caption);
                    }
                }
                body.Children.Add(Ux.Text(showOriginal ? task.Title : task.ShownTitle, "Garvora.Text.Body", null, true));
                // The translated view falls back to the plain-text original note when no
                // translated note exists. In either view an empty result adds no note line.
                var shownNote = !showOriginal
                    ? task.TranslatedNote ?? ShiftTasksCodec.NotePlain(task.Note, task.NoteFormat)
                    : ShiftTasksCodec.NotePlain(task.Note, task.NoteFormat);
                if (shownNote.Length > 0)
                {
                    var noteBlock = Ux.Text(shownNote, "Garvora.Text.Body");
                    noteBlock.Margin = new Thickness(0, 4, 0, 0);
                    body.Children.Add(noteBlock);
                }
                // Guards calls made before the toggle exists. In the order shown, the toggle is
                // assigned before the first RenderBody call.
                if (toggle != null)
                {
                    // The button label flips between the two views, and its automation name
                    // follows the label.
                    toggle.Content = showOriginal ? tx.ShowTranslation : tx.ShowOriginal;
                    AutomationProperties.SetName(toggle, toggle.Content as string);
                }
            }
            toggle = Ux.Button(tx.ShowOriginal, "task-tr-original",
                () => { showOriginal = !showOriginal; RenderBody(); }, ButtonKind.Normal, mirror: true);
            toggle.Padding = new Thickness(8, 2, 8, 2);
            var traditionalNote = Ux.Text(tx.TranslatedBy, "Garvora.Text.Caption");
            traditionalNote.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
            traditionalNote.VerticalAlignment = VerticalAlignment.Center;
            traditionalNote.Margin = new Thickness(0, 0, 8, 0);
            var header = new DockPanel();
            DockPanel.SetDock(toggle, Dock.Right);
            header.Children.Add(toggle);
            header.Children.Add(Ux.Row(ShiftTasksScreen.TrBadge(), traditionalNote));
            stack.Children.Add(header);
            RenderBody();
            stack.Children.Add(body);
            var editHint = Ux.Text(tx.EditOriginal, "Garvora.Text.Caption");
            editHint.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
            editHint.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(editHint);
        }
        // Independent of the translated block, so a translated task that is also waiting shows
        // both the text and the waiting caption.
        if (pending is { } w)
        {
            var waiting = Ux.Text(tx.Wait(w), "Garvora.Text.Caption");
            waiting.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
            waiting.Margin = new Thickness(0, 4, 0, 0);
            AutomationProperties.SetAutomationId(waiting, "task-tr-pending");
            stack.Children.Add(waiting);
        }

        var panel = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = stack,
        };
        panel.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // Wrapped as a named group under the translated-by caption, with the alternate surface
        // brush set just above.
        return Ux.Group("task-tr-panel", panel, tx.TranslatedBy);
    }

    // The tag manager — rename, recolour, delete, add. During the dialog the
    // draft list drives the display; Save hands the draft list to the
    // controller. Returns when the dialog closes.
    public static async Task TagManagerAsync(ShiftTasksScreen screen, ShiftTasksController c)
    {
        // Every edit goes to this copy. Cancel discards it, and c.Tags is untouched until
        // SaveTagsAsync receives it.
        var draft = c.Tags.ToList();
        var list = new StackPanel();

        void Render()
        {
            list.Children.Clear();
            if (draft.Count == 0)
                list.Children.Add(Ux.Muted(BusinessStrings.TasksNoTags));

            for (var i = 0; i < draft.Count; i++)
            {
                // Each row captures its own index. Deleting re-renders, so indexes are renumbered
                // to match draft: removing row 1 of three makes the old row 2 become idx 1.
                var idx = i;
                var tag = draft[idx];

                var name = new TextBox { Text = tag.Name, Padding = new Thickness(6), MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
                AutomationProperties.SetAutomationId(name, "tag-name-" + idx);
                AutomationProperties.SetName(name, BusinessStrings.TasksTagName);
                // Replaces the entry with a copy carrying the new name on every keystroke. It does
                // not re-render, so the text box keeps focus while the user types.
                name.TextChanged += (_, _) => draft[idx] = draft[idx] with { Name = name.Text };
                // Delete sits on the row's right edge.
                var delete = Ux.IconButton("\uE74D", BusinessStrings.Delete, "tag-delete-" + idx,
                    () => { draft.RemoveAt(idx); Render(); });
                var header = new DockPanel();
                DockPanel.SetDock(delete, Dock.Right);
                header.Children.Add(delete);
                header.Children.Add(ShiftTasksScreen.WithPlaceholder(name, BusinessStrings.TasksTagName));

                // Colour palette.
                var swatches = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                foreach (var hex in ShiftTasksLogic.TagPalette)
                {
                    var h = hex;
                    // The comparison ignores case, so a stored colour that differs from the
                    // palette entry only in letter case still shows as selected.
                    var on = string.Equals(tag.Color, h, StringComparison.OrdinalIgnoreCase);
                    // The selected colour shows a white ✓ on the swatch.
                    var fill = new Border
                    {
                        Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
                        Background = ShiftTasksScreen.TagBrush(h),
                        BorderThickness = new Thickness(on ? 3 : 0),
                        Child = on
                            ? new TextBlock
                            {
                                Text = "✓", Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                            }
                            : null,
                    };
                    fill.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.TextPrimary.Brush");
                    var swatch = ShiftTasksScreen.Plain(fill, null, BusinessStrings.TasksColor + " " + h, () =>
                    {
                        // Replaces the entry with a copy carrying the new colour and re-renders,
                        // which moves the check mark to the clicked swatch.
                        draft[idx] = draft[idx] with { Color = h };
                        Render();
                    });
                    swatch.MinWidth = 40;
                    swatch.MinHeight = 40;
                    swatch.HorizontalContentAlignment = HorizontalAlignment.Center;
                    swatch.Margin = new Thickness(0, 0, 4, 4);
                    swatches.Children.Add(swatch);
                }

                var block = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
                block.Children.Add(header);
                block.Children.Add(swatches);
                block.Children.Add(Ux.Divider());
                list.Children.Add(block);
            }
        }
        Render();

        var add = Ux.Button("＋ " + BusinessStrings.TasksAddTag, "tag-add", () =>
        {
            // The new tag is appended at the end of the draft and appears after the re-render, but
            // exists only in the draft until Save.
            draft.Add(ShiftTasksLogic.NewTag());
            Render();
        }, ButtonKind.Normal, mirror: true);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 12, 0, 0);

        var content = new StackPanel { MinWidth = 440 };
        content.Children.Add(new ScrollViewer
        {
            Content = list,
            MaxHeight = 480,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        content.Children.Add(add);

        var dialog = new GarvoraDialog
        {
            Title = BusinessStrings.TasksTagManagerTitle,
            Content = content,
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "tags-save",
        };
        // A cancelled dialog returns here, and the draft, including any renames, colours,
        // deletions and additions, is dropped.
        if (!await GarvoraDialogs.ShowAsync(screen, dialog))
            return;

        // The whole draft is handed over in one call. There is no Guard here; the editor's
        // ManageAsync wraps the entire manager call in screen.Guard.
        await c.SaveTagsAsync(draft, screen.Session.Life);
    }
}
