/*
 * Shows labels grouped by category, lets the user add, edit or delete the non-standard ones in a
 * dialog, and stores the whole list at once. The constructor renders a loading state and then
 * starts a load. Each call of the store's callback is marshalled onto the UI thread, replaces the
 * list and error, and re-renders. Each edit builds a complete new list. SaveAsync shows that list
 * before the store answers and restores the previous one if the save fails. Render always rebuilds
 * the entire tree from _labels, _loading and _error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Data;
using BrareTec.Labels;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Label = BrareTec.Labels.Label;

namespace BrareTec.Screens;

/// <summary>
/// Labels: allergens, dietary badges and special flags with translated names and a generated icon.
/// The icon comes from <c>S.Images.GenerateLabelIconAsync</c>.
/// </summary>
public sealed class LabelsView : UserControl, IRefreshable
{
    /// <summary>
    /// Fixes the order of the category sections and of the editor's chips; a label with any other
    /// category is shown under "special".
    /// </summary>
    private static readonly string[] Categories = ["allergen", "dietary", "special"];

    private readonly HomeScreen _home;
    private readonly DockPanel _root = new();
    private IReadOnlyList<Label> _labels = Array.Empty<Label>();
    /// <summary>
    /// Stays true until the first snapshot or failure, so an empty list shows a spinner rather than
    /// the empty state.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    public LabelsView(HomeScreen home)
    {
        _home = home;
        Content = _root;
        // Rendering before loading puts the add button and the loading box on screen while the
        // load runs.
        Render();
        Refresh();
    }

    private BusinessSession S => _home.Session;

    // --- Data ---------------------------------------------------------------------------------------

    public void Refresh() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // The callback may arrive off the UI thread, hence Dispatcher.Invoke. A snapshot can
            // carry both a value and a failure, so the list and the warning banner can appear
            // together.
            await S.Labels.LoadAsync(snap => Dispatcher.Invoke(() =>
            {
                _labels = snap.Value;
                _error = snap.Failure is { } f ? ReadFailures.Text(f) : null;
                _loading = false;
                Render();
            }), S.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Covers failures thrown by the load itself; cancellation through S.Life is not caught
            // here.
            _error = ReadFailures.Text(ex);
            _loading = false;
            Render();
        }
    }

    // --- Render -------------------------------------------------------------------------------------

    private void Render()
    {
        // Everything is cleared and recreated, so no element reference survives a render.
        _root.Children.Clear();
        // The new id is the current time in milliseconds written in base 36, for example 1000
        // gives "lbl_rs".
        var add = Ux.Button("＋ " + BusinessStrings.AddLabel, "add-label", () => _ = EditAsync(new Label { Id = "lbl_" + Base36(S.Env.NowMs()) }, true),
            ButtonKind.Primary);
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        add.Margin = new Thickness(12, 8, 12, 8);
        DockPanel.SetDock(add, Dock.Top);
        _root.Children.Add(add);
        if (_error is not null)
        {
            var banner = new StateBanner { Kind = StateBannerKind.Warning, Text = _error, Command = new RelayCommand(Refresh) };
            DockPanel.SetDock(banner, Dock.Top);
            _root.Children.Add(banner);
        }
        if (_labels.Count == 0)
        {
            // The method returns before grouping, so no section headers are built for an empty
            // list.
            _root.Children.Add(_loading ? new LoadingBox() : new EmptyState { Concept = "labels", Title = BusinessStrings.NoLabels });
            return;
        }
        var col = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        // Folding unknown categories into "special" matches CategoryLabel; for example, a category
        // of "vegan" lands in the special section.
        var grouped = _labels.GroupBy(l => Categories.Contains(l.Category) ? l.Category : "special")
            .ToDictionary(g => g.Key, g => g.ToList());
        foreach (var cat in Categories)
        {
            // Categories with no labels get no header at all.
            if (!grouped.TryGetValue(cat, out var items) || items.Count == 0) continue;
            var header = new Border { Padding = new Thickness(16, 6, 16, 6), Child = Ux.Text(CategoryLabel(cat), "Garvora.Text.Caption", bold: true) };
            header.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            col.Children.Add(header);
            foreach (var item in items) col.Children.Add(LabelRow(item));
        }
        _root.Children.Add(new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.TestId("labels-list"));
    }

    private UIElement LabelRow(Label label)
    {
        // Standard labels are rendered as a plain row with no click handler, so they can't be
        // edited or deleted here.
        var builtin = DefaultLabels.IsStandard(label.Id);
        var name = label.LocalizedName(S.Locale);
        // A blank localized name shows as an em dash. Children[1] is the text, because it is the
        // second element passed to the row.
        var content = Ux.Row(Pictures.Box(IconUrl(label), 40, "🏷️", 20), Ux.Text(string.IsNullOrWhiteSpace(name) ? "—" : name));
        ((FrameworkElement)((Panel)content).Children[1]).Margin = new Thickness(12, 0, 0, 0);
        ((FrameworkElement)((Panel)content).Children[1]).VerticalAlignment = VerticalAlignment.Center;
        var border = new Border { Padding = new Thickness(16, 8, 16, 8), Child = content, BorderThickness = new Thickness(0, 0, 0, 1) };
        border.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        if (builtin) return border; // built-ins are read-only
        // Only non-standard labels reach this point; a click opens the editor with isNew false.
        var button = Ux.CardButton(border, null, name, () => _ = EditAsync(label, false));
        ((Border)button.Content).Padding = new Thickness(0);
        ((Border)button.Content).BorderThickness = new Thickness(0);
        return button;
    }

    /// <summary>Built-ins without a stored http or data image fall back to the admin site's static asset
    /// so the preview always has something to show.</summary>
    private string? IconUrl(Label label)
    {
        var image = label.Image;
        // Only values starting with "http" or "data:" count as a usable image; other stored values
        // are ignored.
        if (!string.IsNullOrWhiteSpace(image) && (image.StartsWith("http", StringComparison.Ordinal) || image.StartsWith("data:", StringComparison.Ordinal))) return image;
        // The base address is trimmed of a trailing slash so the path isn't doubled. A
        // non-standard label without an image gets null and shows the placeholder emoji.
        return DefaultLabels.IsStandard(label.Id) ? $"{S.Brand.AdminWebBase.TrimEnd('/')}/label-icons/{label.Id}.png" : null;
    }

    private static string CategoryLabel(string cat) => cat switch
    {
        "allergen" => BusinessStrings.LabelAllergen,
        "dietary" => BusinessStrings.LabelDietary,
        _ => BusinessStrings.LabelSpecial,
    };

    // --- Editor -------------------------------------------------------------------------------------

    private async Task EditAsync(Label label, bool isNew)
    {
        // The icon generator and the category chips replace draft through `with`, so the listed
        // label is never changed and Cancel discards everything.
        var draft = label;
        var iconHost = new ContentControl { Content = Pictures.Box(IconUrl(draft), 96, "🏷️", 12), HorizontalAlignment = HorizontalAlignment.Left };
        var col = new StackPanel { MinWidth = 460 };
        col.Children.Add(iconHost);
        var nameField = new TranslatableField(BusinessStrings.LabelName, draft.Name, draft.NameTranslations, S.ContentLanguages, S.Locale, "label-name", 1);
        var descField = new TranslatableField(BusinessStrings.LabelDescription, draft.Description ?? "", draft.DescriptionTranslations, S.ContentLanguages, S.Locale, "", 2);

        Button? gen = null;
        gen = Ux.Button(string.IsNullOrWhiteSpace(draft.Image) ? BusinessStrings.GenerateIcon : BusinessStrings.RegenerateIcon, "generate-icon", async () =>
        {
            // Generation needs a non-blank base name. It also uses the description's base text and
            // the draft's current category.
            if (string.IsNullOrWhiteSpace(nameField.Base)) return;
            // Disabling the button stops a second request from starting while one is in flight.
            gen!.IsEnabled = false; gen.Content = BusinessStrings.Saving;
            try
            {
                var img = await S.Images.GenerateLabelIconAsync(nameField.Base, draft.Category, descField.Base, S.Life);
                // A null result is treated as a failed generation and only shows a toast.
                if (img is not null) { draft = draft with { Image = img }; iconHost.Content = Pictures.Box(img, 96, "🏷️", 12); }
                else _home.Toast(BusinessStrings.AiFailed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _home.Toast(BusinessStrings.AiFailed + ": " + ReadFailures.Text(ex)); }
            // This runs after both success and caught failures, restoring the button with text
            // that matches whether the draft now has an image.
            gen!.IsEnabled = true; gen.Content = string.IsNullOrWhiteSpace(draft.Image) ? BusinessStrings.GenerateIcon : BusinessStrings.RegenerateIcon;
        });
        gen!.HorizontalAlignment = HorizontalAlignment.Left;
        gen.Margin = new Thickness(0, 8, 0, 16);
        col.Children.Add(gen);
        col.Children.Add(nameField);
        col.Children.Add(descField);
        col.Children.Add(Ux.Text(BusinessStrings.LabelCategory, "Garvora.Text.Body", bold: true));
        var cats = Ux.Wrap();
        // The chips are redrawn after each pick so that only the current category appears
        // selected; `c` gives each handler its own copy.
        void Rebuild()
        {
            cats.Children.Clear();
            foreach (var cat in Categories)
            {
                var c = cat;
                cats.Children.Add(Ux.Chip(CategoryLabel(cat), draft.Category == cat, null, () => { draft = draft with { Category = c }; Rebuild(); }));
            }
        }
        Rebuild();
        col.Children.Add(cats);

        // Delete closes the dialog as if it were cancelled, so this flag is what tells a delete
        // apart from a cancel.
        var deleteRequested = false;
        GarvoraDialog? dialog = null;
        if (!isNew)
        {
            // dialog is assigned below, so the handler reads it at click time through a
            // null-conditional call.
            var del = Ux.Button(BusinessStrings.Delete, null, () => { deleteRequested = true; dialog?.RequestClose(false); }, ButtonKind.Danger);
            del.HorizontalAlignment = HorizontalAlignment.Left;
            del.Margin = new Thickness(0, 16, 0, 0);
            col.Children.Add(del);
        }
        dialog = new GarvoraDialog
        {
            Title = isNew ? BusinessStrings.AddLabel : BusinessStrings.LabelName,
            Content = new ScrollViewer { Content = col, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryText = BusinessStrings.Save, SecondaryText = BusinessStrings.Cancel, PrimaryTestId = "label-save",
        };
        var saved = await GarvoraDialogs.ShowAsync(this, dialog);
        IReadOnlyList<Label> next;
        if (deleteRequested)
        {
            next = _labels.Where(l => l.Id != label.Id).ToList();
        }
        else if (saved)
        {
            // A blank name aborts the save with a toast. The dialog is already closed, so the
            // edits are lost.
            if (string.IsNullOrWhiteSpace(nameField.Base)) { _home.Toast(BusinessStrings.LabelName); return; }
            var updated = draft with
            {
                Name = nameField.Base, NameTranslations = nameField.Translations.Count == 0 ? null : new Dictionary<string, string>(nameField.Translations),
                Description = string.IsNullOrWhiteSpace(descField.Base) ? null : descField.Base,
                DescriptionTranslations = descField.Translations.Count == 0 ? null : new Dictionary<string, string>(descField.Translations),
            };
            // A new label is appended at the end; an existing one is replaced by id and keeps its
            // position.
            next = isNew
                ? _labels.Concat([updated]).ToList()
                : _labels.Select(l => l.Id == updated.Id ? updated : l).ToList();
        }
        else return;
        await SaveAsync(next);
    }

    private async Task SaveAsync(IReadOnlyList<Label> next)
    {
        // The new list is shown at once. If the store reports failure, the earlier list is put
        // back and re-rendered, and a toast reports the result either way.
        var before = _labels;
        _labels = next;
        Render();
        var result = await S.Labels.SaveAsync(next, S.Life);
        if (!result.Success) { _labels = before; Render(); }
        _home.ToastResult(result);
    }

    /// <summary>
    /// Expects a non-negative value: zero gives "0", and a negative value gives an empty string
    /// because the loop never runs. Example: 1000 gives 1000 % 36 = 28 ('s'), then 27 ('r'), so the
    /// result is "rs".
    /// </summary>
    private static string Base36(long v)
    {
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        if (v == 0) return "0";
        var sb = new StringBuilder();
        for (var n = v; n > 0; n /= 36) sb.Insert(0, digits[(int)(n % 36)]);
        return sb.ToString();
    }
}
