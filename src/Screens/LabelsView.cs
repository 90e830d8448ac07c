/*
 * Shows a catalogue of menu labels grouped into three fixed categories and lets staff add, edit
 * and delete the custom ones in a dialog. Loading fills the _labels, _loading and _error fields,
 * and Render then rebuilds the whole screen from those fields. The dialog edits a local copy of
 * the label, and only a confirmed save or a delete builds a new list. SaveAsync shows that new
 * list at once and then persists it through the session. If saving fails, it restores and redraws
 * the previous list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Data;
using BrareTec.Images;
using BrareTec.Labels;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Label = BrareTec.Labels.Label;

namespace BrareTec.Screens;

/// <summary>
/// Labels catalogue: categorised list, add + edit a dialog.
/// </summary>
public sealed class LabelsView : UserControl, IRefreshable
{
    /// <summary>
    /// Order here sets the order of sections on screen and of chips in the dialog, and any category
    /// outside this set is shown under "special".
    /// </summary>
    private static readonly string[] Categories = { "allergen", "dietary", "special" };

    private readonly HomeScreen _home;
    private readonly DockPanel _root = new();
    /// <summary>
    /// Replaced as a whole and never mutated, so SaveAsync can keep the old reference for rollback.
    /// </summary>
    private IReadOnlyList<Label> _labels = Array.Empty<Label>();
    /// <summary>
    /// Starts true so that the first Render, with no labels yet, shows a LoadingBox instead of the
    /// empty state.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    public LabelsView(HomeScreen home)
    {
        _home = home;
        Content = _root;
        // Renders once before loading begins, so the add button and loading box appear at once.
        Render();
        Refresh();
    }

    private BusinessSession S => _home.Session;

    /// <summary>
    /// Fire-and-forget: LoadAsync catches its own non-cancellation exceptions, and the error
    /// banner's retry command calls this again.
    /// </summary>
    public void Refresh() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // The callback is marshalled onto the UI thread because it touches fields that Render
            // reads and rebuilds controls from. Each snapshot keeps whatever labels it has and
            // reports a failure only as banner text.
            await S.Labels.LoadAsync(snap => Dispatcher.Invoke(() =>
            {
                _labels = snap.Value;
                _error = snap.Failure is { } f ? ReadFailures.Text(f) : null;
                _loading = false;
                Render();
            }), S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _error = ReadFailures.Text(e);
            _loading = false;
            Render();
        }
    }

    private void Render()
    {
        // The whole tree is rebuilt on every call, so controls hold no state between renders.
        _root.Children.Clear();

        // New ids are "lbl_" plus the current time in base 36; for example, 1295 ms gives
        // "lbl_zz".
        var add = Ux.Button("＋ " + BusinessStrings.AddLabel, "add-label",
            () => _ = EditAsync(new Label { Id = "lbl_" + Base36(S.Env.NowMs()) }, isNew: true),
            ButtonKind.Primary, markdown: true);
        add.HorizontalAlignment = HorizontalAlignment.Right;
        add.Margin = new Thickness(12, 8, 12, 8);
        DockPanel.SetDock(add, Dock.Top);
        _root.Children.Add(add);

        if (_error is { } error)
        {
            var banner = new StateBanner { Kind = StateBannerKind.Warning, Text = error, Command = new RelayCommand(Refresh) };
            DockPanel.SetDock(banner, Dock.Top);
            _root.Children.Add(banner);
        }

        // With no labels, the last child fills the rest of the DockPanel and the list is skipped.
        // It shows a loading box until the first load ends and the empty state after that.
        if (_labels.Count == 0)
        {
            _root.Children.Add(_loading ? new LoadingBox() : new EmptyState { Concept = "labels", Title = BusinessStrings.NoLabels });
            return;
        }

        var body = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        // Grouping maps unknown categories to "special", so such labels still appear under the
        // Special header.
        var byCat = _labels
            .GroupBy(l => Categories.Contains(l.Category) ? l.Category : "special")
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var cat in Categories)
        {
            // Categories with no labels get no header at all.
            if (!byCat.TryGetValue(cat, out var section) || section.Count == 0)
            {
                continue;
            }

            var header = new Border { Padding = new Thickness(16, 6, 16, 6), Child = Ux.Text(CategoryLabel(cat), "Garvora.Text.Caption", bold: true) };
            header.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            body.Children.Add(header);
            foreach (var label in section)
            {
                body.Children.Add(LabelRow(label));
            }
        }

        _root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.TestId("labels-list"));
    }

    private UIElement LabelRow(Label label)
    {
        // Standard labels are shown read-only: the plain card is returned without the click
        // handler that opens the editor.
        var standard = DefaultLabels.IsStandard(label.Id);
        var name = label.LocalizedName(S.Locale);

        var row = Ux.Row(
            Pictures.Box(IconUrl(label), 40, "🏷️", 20),
            Ux.Text(string.IsNullOrWhiteSpace(name) ? "—" : name, "Garvora.Text.Body"));
        ((FrameworkElement)row.Children[1]).Margin = new Thickness(12, 0, 0, 0);
        ((FrameworkElement)row.Children[1]).VerticalAlignment = VerticalAlignment.Center;

        var card = new Border { Padding = new Thickness(16, 8, 16, 8), Child = row, BorderThickness = new Thickness(0, 0, 0, 1) };
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");

        if (standard)
        {
            return card;
        }

        // The card button gets its own padding and border, so the inner border's padding and
        // bottom border are cleared to avoid doubling them.
        var button = Ux.CardButton(card, null, name, () => _ = EditAsync(label, isNew: false));
        ((Border)button.Content).Padding = new Thickness(0);
        ((Border)button.Content).BorderThickness = new Thickness(0);
        return button;
    }

    private string? IconUrl(Label label)
    {
        var image = label.Image;
        // Only values starting with "http" or "data:" are used directly as image sources.
        if (!string.IsNullOrWhiteSpace(image) && (image.StartsWith("http", StringComparison.Ordinal) || image.StartsWith("data:", StringComparison.Ordinal)))
        {
            return image;
        }

        // Standard labels fall back to a PNG named after their id under the admin web base; custom
        // labels without such an image get null.
        return DefaultLabels.IsStandard(label.Id) ? S.Brand.AdminWebBase.TrimEnd('/') + "/label-icons/" + label.Id + ".png" : null;
    }

    private static string CategoryLabel(string cat) => cat switch
    {
        "allergen" => BusinessStrings.LabelAllergen,
        "dietary" => BusinessStrings.LabelDietary,
        _ => BusinessStrings.LabelSpecial,
    };

    private async Task EditAsync(Label label, bool isNew)
    {
        // draft is a local record copy that Generate and the category chips replace via `with`.
        // The shown list is untouched until a save builds the new list.
        var draft = label;
        var iconHost = new ContentControl { Content = Pictures.Box(IconUrl(draft), 96, "🏷️", 12), HorizontalAlignment = HorizontalAlignment.Left };

        var panel = new StackPanel { MinWidth = 460 };
        panel.Children.Add(iconHost);

        var nameField = new TranslatableField(BusinessStrings.LabelName, draft.Name, draft.NameTranslations, S.ContentLanguages, S.Locale, "label-name", minLines: 1);
        var descField = new TranslatableField(BusinessStrings.LabelDescription, draft.Description ?? "", draft.DescriptionTranslations, S.ContentLanguages, S.Locale, "", minLines: 2);

        var ml = MenuLabels.ForLocale(S.Locale);
        var iconErr = new TextBlock
        {
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        }.TestId("generate-icon-error");

        Button? gen = null;
        void ShowIconError(string text)
        {
            iconErr.Text = text;
            iconErr.Visibility = Visibility.Visible;
        }

        // Async void, because it is wired straight to the button. An empty name makes it do
        // nothing, and gen is always assigned before the button can be clicked.
        async void Generate()
        {
            if (string.IsNullOrWhiteSpace(nameField.Base))
            {
                return;
            }

            gen!.IsEnabled = false;
            gen.Content = ml.AiGenerating;
            iconErr.Visibility = Visibility.Collapsed;

            // Generation, download and upload all use S.Life, so closing the session cancels them,
            // and a cancellation ends the handler quietly. A failed call reads as a failed generation.
            AiImageResult result;
            try { result = await S.Images.GenerateLabelIconAsync(nameField.Base, descField.Base, ct: S.Life); }
            catch (OperationCanceledException) { return; }
            catch (Exception e) { result = new AiImageResult.Failed("network", ReadFailures.Text(e)); }
            switch (result)
            {
                case AiImageResult.Done done:
                    try
                    {
                        var bytes = await S.Images.ImageBytesAsync(done.ImageUrl, S.Life);
                        // The uploaded URL goes into the draft. The preview shows the generated
                        // image URL, and the button label then switches to "regenerate".
                        var url = await S.Labels.UploadLabelImageAsync(draft.Id, bytes, "png", S.Life);
                        draft = draft with { Image = url };
                        iconHost.Content = Pictures.Box(done.ImageUrl, 96, "🏷️", 12);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        ShowIconError(ml.AiApplyFailed);
                    }
                    catch (OperationCanceledException) { return; }

                    break;
                case AiImageResult.Failed failed:
                    ShowIconError(ml.AiFailureText(failed.Kind, failed.Detail));
                    break;
            }

            // Runs after every outcome except cancellation, re-enabling the button and choosing
            // its label from whether the draft now has an image.
            gen.IsEnabled = true;
            gen.Content = string.IsNullOrWhiteSpace(draft.Image) ? BusinessStrings.GenerateIcon : BusinessStrings.RegenerateIcon;
        }

        gen = Ux.Button(string.IsNullOrWhiteSpace(draft.Image) ? BusinessStrings.GenerateIcon : BusinessStrings.RegenerateIcon,
            "generate-icon", Generate, markdown: true);
        gen.HorizontalAlignment = HorizontalAlignment.Left;
        gen.Margin = new Thickness(0, 8, 0, 16);
        panel.Children.Add(gen);
        panel.Children.Add(iconErr);

        panel.Children.Add(nameField);
        panel.Children.Add(descField);

        panel.Children.Add(Ux.Text(BusinessStrings.LabelCategory, "Garvora.Text.Body"));
        var cats = Ux.Wrap();
        // Each chip click replaces draft.Category and redraws all chips, so exactly one shows as
        // selected when the category is one of the three.
        void RenderCats()
        {
            cats.Children.Clear();
            foreach (var c in Categories)
            {
                cats.Children.Add(Ux.Chip(CategoryLabel(c), draft.Category == c, null, () =>
                {
                    draft = draft with { Category = c };
                    RenderCats();
                }));
            }
        }

        RenderCats();
        panel.Children.Add(cats);

        // Delete closes the dialog as if cancelled, so this flag is how the later code tells
        // delete apart from Cancel.
        var deleteRequested = false;
        GarvoraDialog? dialog = null;
        if (!isNew)
        {
            var delete = Ux.Button(BusinessStrings.Delete, null, () =>
            {
                deleteRequested = true;
                dialog?.RequestClose(false);
            }, ButtonKind.Danger, markdown: true);
            delete.HorizontalAlignment = HorizontalAlignment.Left;
            delete.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(delete);
        }

        var dialogContent = new ScrollViewer { Content = panel, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog = new GarvoraDialog
        {
            Title = isNew ? BusinessStrings.AddLabel : BusinessStrings.LabelName,
            Content = dialogContent,
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "label-save",
        };

        var confirmed = await GarvoraDialogs.ShowAsync(this, dialog);
        IReadOnlyList<Label> next;
        // Delete is checked first, removing by the original id whatever the dialog's result.
        if (deleteRequested)
        {
            next = _labels.Where(l => l.Id != label.Id).ToList();
        }
        else if (confirmed)
        {
            // A confirmed dialog with an empty base name shows a toast and discards every edit.
            if (string.IsNullOrWhiteSpace(nameField.Base))
            {
                _home.Toast(BusinessStrings.LabelName);
                return;
            }

            var updated = draft with
            {
                Name = nameField.Base,
                NameTranslations = nameField.Translations.Count == 0 ? null : new Dictionary<string, string>(nameField.Translations),
                Description = string.IsNullOrWhiteSpace(descField.Base) ? null : descField.Base,
                DescriptionTranslations = descField.Translations.Count == 0 ? null : new Dictionary<string, string>(descField.Translations),
            };

            // New labels are appended after all existing ones. Edits replace the entry with the
            // same id in place, keeping list order.
            next = isNew
                ? new List<Label>(_labels.Count + 1) { Capacity = _labels.Count + 1 }
                : _labels.Select(l => l.Id == updated.Id ? updated : l).ToList();
            if (isNew)
            {
                ((List<Label>)next).AddRange(_labels);
                ((List<Label>)next).Add(updated);
            }
        }
        else
        {
            return;
        }

        await SaveAsync(next);
    }

    private async Task SaveAsync(IReadOnlyList<Label> next)
    {
        // Optimistic update: the new list is drawn before the save finishes, and the old reference
        // is kept for rollback.
        var before = _labels;
        _labels = next;
        Render();
        var saved = await S.Labels.SaveAsync(next, S.Life);
        if (!saved.Success)
        {
            _labels = before;
            Render();
        }

        // The result toast shows whether the save succeeded or was rolled back.
        _home.ToastResult(saved);
    }

    private static string Base36(long v)
    {
        if (v == 0)
        {
            return "0";
        }

        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var sb = new System.Text.StringBuilder();
        // Digits are prepended, most significant first; for example, 71 gives remainder 35 ('z'),
        // then 1, so the result is "1z".
        for (; v > 0; v /= 36)
        {
            sb.Insert(0, digits[(int)(v % 36)]);
        }

        return sb.ToString();
    }
}
