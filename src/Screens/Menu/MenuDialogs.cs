/*
 * Builds the menu screen's modal dialogs on GarvoraDialog and hands back what the operator chose.
 * Each method builds its content controls, wires their events to keep the dialog's primary button
 * enabled or disabled, awaits GarvoraDialogs.ShowAsync, then reads the captured state. The picker
 * dialogs (stoplist, move, delete) store the choice in a local that a button handler captures,
 * then close with RequestClose(false), so their result comes from that local and not from the
 * returned bool. The methods share no state.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Menu;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using static BrareTec.Ui.Ux;

namespace BrareTec.Screens.Menu;

/// <summary>
/// Menu-domain dialogs. Each returns null when the operator cancels, a value
/// when they confirm. Free text goes through a TextBox.
/// </summary>
internal static class MenuDialogs
{
    /// <summary>Single-line text input. Enter confirms.</summary>
    public static async Task<string?> PromptAsync(
        FrameworkElement anchor, string title, string label, string initial)
    {
        var box = new TextBox { Text = initial, MinWidth = 380, MinHeight = 36,
            Padding = new Thickness(6), VerticalContentAlignment = VerticalAlignment.Center };
        box.TestId("prompt-input").A11yName(label);
        var dialog = new GarvoraDialog
        {
            Title = title,
            Content = Column(2, Caption(label), box),
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            IsPrimaryEnabled = !string.IsNullOrWhiteSpace(initial),
        };
        // Save tracks the text live, so whitespace-only input can never be confirmed; the
        // initializer above sets the starting state from the initial value.
        box.TextChanged += (_, _) => dialog.IsPrimaryEnabled = !string.IsNullOrWhiteSpace(box.Text);
        box.KeyDown += (_, e) =>
        {
            // Enter on blank text returns without setting Handled, so Enter cannot get past a
            // disabled Save.
            if (e.Key != System.Windows.Input.Key.Enter || string.IsNullOrWhiteSpace(box.Text)) return;
            e.Handled = true;
            dialog.RequestClose(true);
        };
        // Focus and selection wait for Loaded because the box is only focusable once the dialog
        // shows it; selecting all lets typing replace the initial text.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // A confirmed value is trimmed, so "  Soups " comes back as "Soups"; cancel gives null.
        return await GarvoraDialogs.ShowAsync(anchor, dialog) ? box.Text.Trim() : null;
    }

    /// <summary>Category name in every menu language. Returns null if cancelled.</summary>
    public static async Task<(string Name, IReadOnlyDictionary<string, string> Translations)?> CategoryAsync(
        FrameworkElement anchor, string title, string? initialName,
        IReadOnlyDictionary<string, string>? initialTr,
        IReadOnlyList<string> languages, string locale)
    {
        var field = new TranslatableField(
            BusinessStrings.CategoryName, initialName, initialTr, languages, locale,
            "category-name");
        var dialog = new GarvoraDialog
        {
            Title = title,
            // A translated row gets long; the dialog body stays short and
            // scrolls rather than growing off the workspace.
            Content = new ScrollViewer
            {
                MaxHeight = 520,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new Border { Child = field, MinWidth = 440 },
            },
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            IsPrimaryEnabled = !string.IsNullOrWhiteSpace(initialName),
        };
        // Only the base name gates Save; the translations may all be empty.
        field.Changed += () => dialog.IsPrimaryEnabled = !string.IsNullOrWhiteSpace(field.Base);
        // Base is checked again after the dialog closes, so a confirm with a blank base name still
        // returns null.
        if (!await GarvoraDialogs.ShowAsync(anchor, dialog) || string.IsNullOrWhiteSpace(field.Base))
            return null;
        // The translations are copied into a new dictionary, so the result does not share the
        // field's own collection.
        return (field.Base.Trim(),
            new Dictionary<string, string>(field.Translations));
    }

    public enum CustomMenuAction { Cancel, Save, Delete }

    /// <summary>
    /// Edit the shared metadata of a custom menu (name, translations,
    /// include-in-market). Save vs Delete is explicit rather than inferred from
    /// cancel.
    /// </summary>
    public static async Task<(CustomMenuAction Action, CustomMenu Menu)> CustomMenuAsync(
        FrameworkElement anchor, CustomMenu menu,
        IReadOnlyList<string> languages, string locale)
    {
        var name = new TranslatableField(
            BusinessStrings.CustomMenuName, menu.Name, menu.NameTranslations,
            languages, locale, "custom-menu-name", baseLanguage: menu.NameLanguage);
        var market = new CheckBox
        {
            Content = BusinessStrings.IncludeInMarket,
            IsChecked = menu.IncludeInMarket ?? false,
            Margin = new Thickness(0, 4, 0, 8),
            MinHeight = 32,
        };
        // Declared before the delete button so its click handler can capture it; the ?. covers a
        // click before the assignment below.
        GarvoraDialog? dialog = null;
        // Set only by the delete button, which closes the dialog with false just as Cancel would;
        // this flag is what tells the two apart.
        var delete = false;
        var deleteBtn = Ux.Button(BusinessStrings.DeleteCustomMenu, "delete-custom-menu",
            () => { delete = true; dialog?.RequestClose(false); },
            ButtonKind.Danger, touch: true);
        deleteBtn.HorizontalAlignment = HorizontalAlignment.Left;
        deleteBtn.Margin = new Thickness(0, 8, 0, 0);

        dialog = new GarvoraDialog
        {
            Title = BusinessStrings.EditCustomMenuTitle,
            Content = new ScrollViewer
            {
                MaxHeight = 560,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new Border
                {
                    MinWidth = 460,
                    Child = Column(4,
                        name,
                        market,
                        Muted($"{BusinessStrings.DishesInMenu}: {menu.ItemIds.Count}"),
                        deleteBtn),
                },
            },
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "custom-menu-save",
            IsPrimaryEnabled = !string.IsNullOrWhiteSpace(menu.Name),
        };
        name.Changed += () => dialog.IsPrimaryEnabled = !string.IsNullOrWhiteSpace(name.Base);

        var ok = await GarvoraDialogs.ShowAsync(anchor, dialog);
        // Delete must be checked before ok, because delete closes with false; in the other order
        // every delete would read as Cancel.
        if (delete) return (CustomMenuAction.Delete, menu);
        if (!ok || string.IsNullOrWhiteSpace(name.Base)) return (CustomMenuAction.Cancel, menu);

        // The copy keeps every other field of the menu, item ids included, and only replaces what
        // this dialog edits.
        var edited = menu with { Name = name.Base.Trim() };
        // No translations are stored as null, not as an empty dictionary.
        edited.NameTranslations = name.Translations.Count == 0
            ? null : new Dictionary<string, string>(name.Translations);
        // Unchecked is not the same as never decided: an existing menu with an
        // explicit false keeps it, and one that never set the field keeps its
        // absence — the checkbox reads false but we don't write a false the
        // operator didn't ask for.
        edited.IncludeInMarket = market.IsChecked == true ? true
            : menu.IncludeInMarket.HasValue ? false : null;
        // Save returns the edited copy; the other outcomes return the untouched input menu.
        return (CustomMenuAction.Save, edited);
    }

    /// <summary>
    /// A realtime stop for one category. The end-of-day and tomorrow times
    /// come from the caller.
    /// </summary>
    public static async Task<(bool Hide, string? HiddenUntil)?> StoplistAsync(
        FrameworkElement anchor, bool active, Func<string> eod, Func<string> tomorrow)
    {
        (bool hide, string? until)? choice = null;
        GarvoraDialog? dialog = null;

        var panel = new StackPanel { MinWidth = 340 };
        // Each button records (stop, until()) and closes the dialog; until is called at click
        // time, so the end-of-day or tomorrow instant is computed when the operator picks it.
        void Add(string label, bool stop, Func<string?> until)
        {
            var btn = Ux.Button(label, null, () =>
            {
                choice = (stop, until());
                dialog?.RequestClose(false);
            }, ButtonKind.Normal, touch: true);
            btn.HorizontalContentAlignment = HorizontalAlignment.Left;
            btn.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(btn);
        }

        // A stop that is already active offers only clearing, which gives (false, null). Otherwise
        // there are three stops: now gives (true, null), end of day gives (true, eod()), tomorrow
        // gives (true, tomorrow()).
        if (active)
        {
            Add(BusinessStrings.Sold86Clear, false, () => null);
        }
        else
        {
            Add(BusinessStrings.Sold86Now, true, () => null);
            Add(BusinessStrings.Sold86Eod, true, eod);
            Add(BusinessStrings.Sold86Tomorrow, true, tomorrow);
        }

        dialog = new GarvoraDialog
        {
            Title = BusinessStrings.StoplistTitle,
            Content = panel,
            PrimaryText = BusinessStrings.Close,
            ShowSecondary = false,
        };
        // The bool result is ignored; closing with the Close button leaves choice null, so the
        // caller gets null.
        await GarvoraDialogs.ShowAsync(anchor, dialog);
        return choice;
    }

    /// <summary>
    /// Picks where a menu category should move. The current category is
    /// excluded by the caller.
    /// </summary>
    public static async Task<CategorySummary?> MoveToCategoryAsync(
        FrameworkElement anchor,
        IReadOnlyList<CategorySummary> targets, string locale)
    {
        CategorySummary? picked = null;
        GarvoraDialog? dialog = null;

        var panel = new StackPanel { MinWidth = 360 };
        // With no targets the panel shows only a message, and Cancel is the only way out, which
        // returns null.
        if (targets.Count == 0)
            panel.Children.Add(Muted(BusinessStrings.EmptyMenu));

        foreach (var target in targets)
        {
            // Each row shows the target's name in the given locale, falling back as Localized
            // decides.
            var row = Ux.Button(
                Common.Localize.Localized(target.Name, target.NameTranslations, locale),
                null, () =>
                {
                    picked = target;
                    dialog?.RequestClose(false);
                }, ButtonKind.Normal, touch: true);
            // The test id carries the target's id, so each row can be found by its category.
            row.TestId($"move-to-{target.Id}");
            row.HorizontalContentAlignment = HorizontalAlignment.Left;
            row.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(row);
        }

        dialog = new GarvoraDialog
        {
            Title = BusinessStrings.MoveToCategory,
            Content = new ScrollViewer
            {
                MaxHeight = 520,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = panel,
            },
            PrimaryText = BusinessStrings.Cancel,
            ShowSecondary = false,
        };
        await GarvoraDialogs.ShowAsync(anchor, dialog);
        // Null unless a row was clicked; Cancel closes without setting picked.
        return picked;
    }
}
