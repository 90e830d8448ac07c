/*
 * Builds the basics, photo and availability tabs of the dish editor. Each tab method fills the
 * given panel from one EditableDish snapshot, and every edit goes through Set with a record `with`
 * copy, so the draft is replaced rather than the controls changed in place. The photo actions
 * (upload, AI generation, enhancement) share the busy, error, local preview and applied-URL
 * fields. After changing those fields they call RenderTab so the tab is rebuilt from them. Async
 * steps recheck _draft and _closed after each await, because the editor may have closed or
 * switched dishes meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Common;
using BrareTec.Images;
using BrareTec.Menu;
using BrareTec.PhotoEnhance;
using BrareTec.Screens.PhotoEnhance;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Menu;

internal sealed partial class DishEditor
{
    private void BasicsTab(StackPanel p, EditableDish d)
    {
        // Each translatable field writes its Authored text and its translations back into the
        // draft on Changed.
        var name = new TranslatableField(
            BusinessStrings.DishName, d.Name, d.NameTranslations, S.ContentLanguages,
            Locale, "dish-name", 1, d.NameLanguage);
        name.Changed += () => Set(x => x with { Name = name.Authored, NameTranslations = new Dictionary<string, string>(name.Translations) });
        var desc = new TranslatableField(
            BusinessStrings.DishDescription, d.Description, d.DescriptionTranslations,
            S.ContentLanguages, Locale, "dish-description", 2, d.NameLanguage);
        desc.Changed += () => Set(x => x with { Description = desc.Authored, DescriptionTranslations = new Dictionary<string, string>(desc.Translations) });
        // The description field is created alongside the name, but it is added after the price
        // row, so the price sits between name and description.
        p.Children.Add(name);
        // With no selected venue the currency is empty, and the label drops the ", currency"
        // suffix; for example "Price, MXN" becomes just "Price".
        var currency = S.Selected?.Currency ?? "";
        // A null price shows an empty box. Each keystroke is reparsed with ParseNum, so text it
        // cannot parse replaces whatever price the draft held before.
        var priceRow = MenuFields.Labeled(
            string.IsNullOrEmpty(currency) ? BusinessStrings.Price : $"{BusinessStrings.Price}, {currency}",
            d.Price is { } pv ? MenuFormat.TrimNum(pv) : "",
            t => Set(x => x with { Price = MenuFormat.ParseNum(t) }), "dish-price", 160d);
        p.Children.Add(priceRow);
        p.Children.Add(desc);
        p.Children.Add(Ux.Muted(BusinessStrings.AutoTranslateNote));

        p.Children.Add(new Border { Height = 16 });
        p.Children.Add(Heading(BusinessStrings.DishStatus));
        var statuses = Ux.Wrap();
        // Each key is compared with d.Status to mark the selected chip. A status outside these
        // three keys leaves no chip selected until one is clicked.
        foreach (var (key, label) in new[]
        {
            ("active", BusinessStrings.Active),
            ("paused", BusinessStrings.Paused),
            ("archived", BusinessStrings.Archived),
        })
            statuses.Children.Add(Ux.Chip(label, d.Status == key, $"dish-status-{key}", () =>
                Set(x => x with { Status = key }, true)));
        p.Children.Add(statuses);

        p.Children.Add(new Border { Height = 12 });
        p.Children.Add(Heading(BusinessStrings.Flags));
        var flags = Ux.Wrap();
        foreach (var flag in DishFlags.All)
        {
            // `on` is captured when the tab is built, so a click removes or adds the tag according
            // to that state. Distinct keeps a tag from appearing twice if the draft already held
            // it.
            var on = d.Tags.Contains(flag.Code);
            flags.Children.Add(Ux.Chip($"{flag.Icon} {flag.Label(Locale)}", on,
                null, () => Set(x => x with
                {
                    Tags = on ? x.Tags.Where(t => t != flag.Code).ToArray()
                              : x.Tags.Concat([flag.Code]).Distinct().ToArray(),
                }, rerender: true)));
        }
        p.Children.Add(flags);

        p.Children.Add(new Border { Height = 12 });
        // The nutrition fields sit behind this toggle, and the early return below stops the method
        // before they are built while it is collapsed.
        p.Children.Add(Link(BusinessStrings.Nutrition, () => { _showNut = !_showNut; RenderTab(); }, muted: true));
        if (!_showNut) return;
        // Display uses the invariant culture, but parsing accepts only whole numbers; "12.5" or an
        // empty box stores null.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.CookingTime,
            d.CookingTime?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", t =>
            Set(x => x with
            {
                CookingTime = int.TryParse(t, out var n) ? n : null,
            })));
        p.Children.Add(Num(BusinessStrings.Calories, d.Calories, v => Set(x => x with
        {
            Calories = v,
        })));
        p.Children.Add(Num(BusinessStrings.Proteins, d.Proteins, v => Set(x => x with
        {
            Proteins = v,
        })));
        p.Children.Add(Num(BusinessStrings.Fats, d.Fats, v => Set(x => x with
        {
            Fats = v,
        })));
        p.Children.Add(Num(BusinessStrings.Carbs, d.Carbs, v => Set(x => x with
        {
            Carbs = v,
        })));
    }

    /// <summary>
    /// Shared numeric field: null shows an empty box, and the typed text goes through ParseNum
    /// before reaching the caller's setter.
    /// </summary>
    private static StackPanel Num(string label, double? value, Action<double?> onChange) =>
        MenuFields.Labeled(label, value is { } n ? MenuFormat.TrimNum(n) : "",
            s => onChange(MenuFormat.ParseNum(s)));

    // --- photo tab (original / enhanced / catalog) ---

    private void PhotoTab(StackPanel p, EditableDish d)
    {
        // Preview priority: the applied enhanced version → the local original the
        // operator just picked → the saved catalog image → the placeholder.
        string? savedUrl = d.ImageCount > 0 && Domain.Length > 0
            ? S.Menu.ImageUrl(Domain, d.Id, d.ImageVersion, "large") : null;
        // The local and applied previews win over the saved URL even after a save, until an upload
        // or apply resets them.
        FrameworkElement card = _peAppliedUrl is { } applied
            ? MenuPictures.Frame(applied, null, 220)
            : _localPhoto is { } local
                ? MenuPictures.Frame(local, null, 220)
                : MenuPictures.Frame(savedUrl, null, 220);
        // A file dropped on the preview goes through the same UploadAsync as the button. Pick and
        // drop errors go to PhotoError, which records the message and rebuilds the tab.
        PhotoPicker.AcceptDrop(card, picked => UploadAsync(picked), PhotoError);
        p.Children.Add(card);

        if (_photoBusy)
            p.Children.Add(Ux.Muted(BusinessStrings.Saving));
        if (_photoError is { } photoError)
            p.Children.Add(Ux.Text(photoError, "Garvora.Text.Body",
                Ux.Rgb(0xDC2626), markdown: true));

        // The button is disabled while busy. UploadAsync also rechecks _photoBusy, so a drop
        // during an upload is ignored.
        var pick = Ux.Button(BusinessStrings.PickPhoto, "pick-photo", () =>
        {
            var picked = PhotoPicker.Pick(PhotoError);
            if (picked is not null) _ = UploadAsync(picked);
        }, enabled: !_photoBusy);
        pick.HorizontalAlignment = HorizontalAlignment.Stretch;
        pick.Margin = new Thickness(0, 12, 0, 0);
        p.Children.Add(pick);

        // Without a saved image path there is nothing to enhance, so any live tile is closed.
        // OpenEnhanceAsync returns early for the same reason.
        if (d.ImageCount <= 0 || d.ImagePath is null)
        {
            CloseTile();
            var note = Ux.Muted(PhotoEnhanceLabels.State("no_photo", Locale));
            note.Margin = new Thickness(0, 8, 0, 0);
            p.Children.Add(note.TestId("ai-need-photo"));
        }
        else
        {
            // The live tile is reused for the same photo version; otherwise a fresh one attaches.
            var key = $"{d.Id}:{d.ImageVersion}";
            if (_peTile is { IsClosed: false } tile && _peTileKey == key)
            {
                // A WPF element can have only one logical parent. The reused tile must leave the
                // previous render's panel before it is added here, or Add throws.
                if (tile.Parent is Panel previous) previous.Children.Remove(tile);
                p.Children.Add(tile);
            }
            else
            {
                CloseTile();
                // The empty host is added synchronously, which fixes the tile's position in the
                // panel while AttachTileAsync loads in the background.
                var tileHost = new ContentControl { IsTabStop = false, Focusable = false };
                p.Children.Add(tileHost);
                _ = AttachTileAsync(tileHost, d, key, savedUrl);
            }
        }

        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.AiGenerate));
        // `generate` is declared before the prompt field so the field's callback can reach the
        // button created after it. Typing only toggles IsEnabled and does not rebuild the tab.
        Button? generate = null;
        p.Children.Add(MenuFields.Labeled(BusinessStrings.AiPromptHint, _genPrompt, value =>
        {
            _genPrompt = value;
            if (generate is not null)
                generate.IsEnabled = !_genWorking
                    && (!string.IsNullOrWhiteSpace(value) || !string.IsNullOrWhiteSpace(d.Name));
        }));
        // Enabled when not working and either the prompt or the dish name is non-blank; for
        // example, an empty prompt with a dish name still allows generating. GenerateAsync repeats
        // this check.
        generate = Ux.Button(
            _genWorking ? _menu.Labels.AiGenerating : BusinessStrings.AiGenerate,
            "ai-generate", () => _ = GenerateAsync(), ButtonKind.Primary,
            enabled: !_genWorking && (!string.IsNullOrWhiteSpace(_genPrompt) || !string.IsNullOrWhiteSpace(d.Name)));
        generate.HorizontalAlignment = HorizontalAlignment.Stretch;
        p.Children.Add(generate);
        if (_genError is { } message)
            p.Children.Add(Ux.Text(message, "Garvora.Text.Body",
                Ux.Rgb(0xDC2626), markdown: true).TestId("ai-generate-error"));
    }

    private string PhotoEnhanceStoreDir => System.IO.Path.Combine(S.Layout.Root, "photo-enhance");

    private static PhotoEnhancePhotoRef PhotoOf(string itemId) =>
        PhotoEnhanceWire.Photo("catalog_item", itemId, "main", null);

    /// <summary>
    /// If the job store cannot be opened, the method returns quietly and the host stays empty.
    /// </summary>
    private async Task AttachTileAsync(ContentControl host, EditableDish d, string key, string? cardUrl)
    {
        PhotoEnhanceJobs jobs;
        try
        {
            jobs = await S.Images.PhotoEnhanceAsync(PhotoEnhanceStoreDir, S.Life);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return;
        }
        // After the await the editor may be closed or showing another dish. Attaching then would
        // bind the tile to the wrong dish.
        if (_closed || _draft?.Id != d.Id) return;
        // The preview callback is read when the tile asks, so it sees an applied URL set after the
        // tile was created.
        var tile = new PhotoEnhanceTile(
            new PhotoEnhanceSession(jobs, PhotoOf(d.Id), Locale, null, true, null, OnPhotoApplied),
            Locale, _original is null, () => _peAppliedUrl ?? cardUrl, () => _ = OpenEnhanceAsync());
        _peTile = tile;
        _peTileKey = key;
        host.Content = tile;
    }

    /// <summary>
    /// Clearing the key as well as the tile makes the next PhotoTab render build a fresh tile
    /// instead of reusing a closed one.
    /// </summary>
    private void CloseTile()
    {
        _peTile?.Close();
        _peTile = null;
        _peTileKey = null;
    }

    private async Task OpenEnhanceAsync()
    {
        // The flag stops a second enhancement window from opening while one is still open, and a
        // draft without ImagePath is never enhanced.
        if (_peEditorOpen || _draft is not { ImagePath: not null } d) return;
        _peEditorOpen = true;
        try
        {
            var jobs = await S.Images.PhotoEnhanceAsync(PhotoEnhanceStoreDir, S.Life);
            var session = new PhotoEnhanceSession(jobs, PhotoOf(d.Id), Locale, null, false, null, OnPhotoApplied);
            string? savedUrl = d.ImageCount > 0 && Domain.Length > 0
                ? S.Menu.ImageUrl(Domain, d.Id, d.ImageVersion, "large") : null;
            // The extension is normalised, so "dish.JPG" becomes "jpg" and counts as JPEG, the
            // same as "jpeg".
            var ext = System.IO.Path.GetExtension(d.ImagePath).TrimStart('.').ToLowerInvariant();
            await PhotoEnhanceScreen.ShowAsync(session, Locale,
                Localize.Localized(d.Name, d.NameTranslations, Locale),
                _peAppliedUrl ?? savedUrl, ext is "jpg" or "jpeg",
                () => _ = OpenTopupAsync(), _anchor);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _home.Toast(ReadFailures.Text(error), null, null);
        }
        finally
        {
            // In every exit path the flag is reset and the tile is closed, so the next render
            // attaches a fresh tile for the possibly changed photo. A closed editor is not
            // re-rendered.
            _peEditorOpen = false;
            CloseTile();
            if (!_closed) RenderTab();
        }
    }

    private async Task OpenTopupAsync()
    {
        try
        {
            External.Open(await S.Account.SubscriptionUrlAsync(S.Locale, null, S.Life));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _home.Toast(ReadFailures.Text(error), null, null);
        }
    }

    private void OnPhotoApplied(PhotoEnhanceApplyResult r)
    {
        // The apply callback can arrive off the UI thread. Calling PhotoApplied directly there
        // would touch WPF objects from the wrong thread, so it is queued on the host's dispatcher.
        if (_host.Dispatcher.CheckAccess())
        {
            PhotoApplied(r);
            return;
        }
        _host.Dispatcher.InvokeAsync(() => PhotoApplied(r));
    }

    private void PhotoError(string message)
    {
        _photoError = message;
        RenderTab();
    }

    private async Task UploadAsync(PhotoPicker.Picked picked)
    {
        var d = _draft;
        // A missing draft or an upload already in flight ends the call before any state changes.
        if (d is null || _photoBusy) return;
        // Busy is set and rendered before the await, so the pick button is disabled and the saving
        // note shows during the upload.
        _photoBusy = true;
        _photoError = null;
        RenderTab();
        try
        {
            var (path, version) = await S.Images.UploadDishOriginalAsync(d.Id, picked.Bytes, picked.Ext, S.Life);
            // Adopt the freshly decoded bytes as the editor preview.
            _localPhoto = MenuPictures.FromBytes(picked.Bytes);
            // The applied enhanced URL is cleared so the preview priority falls through to the new
            // local photo.
            _peAppliedUrl = null;
            Set(x => x with { ImagePath = path, ImageVersion = version, ImageCount = 1 });
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The message is prefixed with the file name, for example "dish.png: reason", and it
            // is shown both inline and as a toast.
            _photoError = $"{picked.FileName}: {ReadFailures.Text(error)}";
            _home.Toast(_photoError, null, null);
        }
        // Reached after success or a handled failure, so the busy state is cleared and the button
        // is enabled again.
        _photoBusy = false;
        RenderTab();
    }

    private async Task GenerateAsync()
    {
        var d = _draft;
        // The same rule as the button's enabled state, rechecked because the call can come while
        // the prompt or name has changed.
        if (d is null || (string.IsNullOrWhiteSpace(_genPrompt) && string.IsNullOrWhiteSpace(d.Name))) return;
        _genWorking = true;
        _genError = null;
        RenderTab();
        AiImageResult result;
        // A failed call reads as a failed generation, so the button does not stay on "Generating".
        try
        {
            result = await S.Images.GenerateDishPhotoAsync(d.Id, d.CategoryId, d.Name, d.Description,
                _genPrompt, Locale, null, null, S.Life);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            result = new AiImageResult.Failed("network", ReadFailures.Text(error));
        }
        // Only Done and Failed set anything. Any other result leaves _genError null and simply
        // ends the working state.
        switch (result)
        {
            case AiImageResult.Done done:
                if (!await ApplyUrlAsync(done.ImageUrl))
                    _genError = _menu.Labels.AiApplyFailed;
                break;
            case AiImageResult.Failed failed:
                _genError = _menu.Labels.AiFailureText(failed.Kind, failed.Detail);
                break;
        }
        _genWorking = false;
        RenderTab();
    }

    /// <summary>Apply a provider-generated image as the dish's persisted original; the
    /// applied enhanced version resets. False when applying fails.</summary>
    private async Task<bool> ApplyUrlAsync(string url)
    {
        if (_draft is not { } d) return false;
        try
        {
            var (path, version) = await S.Images.ApplyImageUrlAsOriginalAsync(d.Id, url, S.Life);
            // The local preview and applied URL are both cleared, so the card falls back to the
            // newly saved catalog image.
            _localPhoto = null;
            _peAppliedUrl = null;
            Set(x => x with
            {
                ImagePath = path,
                ImageVersion = version,
                ImageCount = 1,
            }, rerender: true);
            return true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The caller sets the error text after a false result; this render only refreshes the
            // tab meanwhile.
            RenderTab();
            return false;
        }
    }

    private void AvailabilityTab(StackPanel p, EditableDish d)
    {
        p.Children.Add(Heading(BusinessStrings.StoplistTitle));
        // When LiveAvailability returns true, only a divider follows; otherwise the draft-level
        // stop switch below is shown instead.
        if (LiveAvailability(p, d)) p.Children.Add(Ux.Divider());
        else
        {
            p.Children.Add(Ux.Caption(
                CardAvailabilityText.ForLocale(S.Locale).NewItemStop));
            var live = _menu.IsStoplisted(d.Stoplist, d.StoplistUntil);
            // Switching off also clears StoplistUntil, so a later switch-on does not revive an old
            // end time. Switching on keeps any existing value.
            var stoplist = Switch(live ? BusinessStrings.Sold86Now : BusinessStrings.Active, live,
                "dish-86", on => Set(x => x with
                {
                    Stoplist = on,
                    StoplistUntil = on ? x.StoplistUntil : null,
                }, true));
            p.Children.Add(stoplist);
            // The shortcut links follow the stored Stoplist flag, not the computed live state used
            // for the switch label.
            if (d.Stoplist)
            {
                var stops = Ux.Wrap(
                    Link(BusinessStrings.Sold86Now, () => StopFor(null, 0)),
                    Link(BusinessStrings.Sold86Eod, () => StopFor(_menu.StoplistEod(), 0)),
                    Link(BusinessStrings.Sold86Tomorrow, () => StopFor(null, 1)));
                foreach (FrameworkElement child in stops.Children) child.Margin = new Thickness(0, 4, 6, 4);
                p.Children.Add(stops);
            }
            p.Children.Add(Ux.Divider());
        }

        // Availability — the dish-card weekday schedule.
        p.Children.Add(Heading(BusinessStrings.ScheduleTitle));
        // A missing availability counts as an empty schedule, and only an empty schedule is
        // treated as always available.
        var schedule = d.Availability?.Schedule ?? [];
        var always = schedule.Count == 0;
        // Switching on drops the schedule entirely. Switching off rebuilds one entry per day in
        // Weekdays.Order, keeping each day's open flag and periods and defaulting to an open day
        // with a single 09:00–22:00 period.
        p.Children.Add(Switch(BusinessStrings.ScheduleAlways, always, null, on => Set(x => x with
        {
            Availability = on ? null : new DishAvailability([.. Weekdays.Order.Select(day => new DaySchedule(
                Weekdays.Wire(day),
                x.Availability?.Schedule.FirstOrDefault(s => s.Weekday == Weekdays.Wire(day))?.IsOpen ?? true,
                x.Availability?.Schedule.FirstOrDefault(s => s.Weekday == Weekdays.Wire(day))?.Periods
                    is { Count: > 0 } v ? v : [new DayPeriod("p", "09:00", "22:00", false)]))])
        }, true)));
        if (!always) foreach (var day in Weekdays.Order)
        {
            var entry = schedule.FirstOrDefault(s => s.Weekday == Weekdays.Wire(day))
                ?? new DaySchedule(Weekdays.Wire(day), false, []);
            // Only the first period of a day is shown and edited here. A day with none gets the
            // 09:00–22:00 default.
            var period = entry.Periods.FirstOrDefault() ?? new DayPeriod("p", "09:00", "22:00", false);
            var wire = Weekdays.Wire(day);
            var row = Ux.Row();
            row.Margin = new Thickness(0, 2, 0, 2);
            // The short label is the wire value's first letter uppercased plus its next two
            // characters, so "tuesday" reads "Tue". Wire values shorter than three characters
            // would make Substring throw.
            char initial = char.ToUpperInvariant(wire[0]);
            var toggle = Switch($"{initial}{wire.Substring(1, 2)}", entry.IsOpen, null,
                on => ToggleDay(wire, on));
            toggle.Width = 80;
            row.Children.Add(toggle);
            if (entry.IsOpen)
            {
                var start = MenuFields.Box(period.Start, value => SetPeriod(wire, cur => cur with { Start = value }),
                    $"{wire} start", null);
                var end = MenuFields.Box(period.End, value => SetPeriod(wire, cur => cur with { End = value }),
                    $"{wire} end", null);
                start.Width = end.Width = 96;
                start.Margin = new Thickness(8, 0, 0, 0);
                row.Children.Add(start);
                row.Children.Add(new TextBlock { Text = " – ", VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(end);
            }
            p.Children.Add(row);
        }

        p.Children.Add(Ux.Divider());
        p.Children.Add(Heading(BusinessStrings.HappyHour));
        for (var i = 0; i < d.Pricing.Count; i++)
        {
            // A C# for-loop variable is shared by all iterations. Without this copy every closure
            // would see the final count and edit or delete past the list's end.
            var index = i;
            var rule = d.Pricing[index];
            // Delete filters by position, so it removes exactly this rule even when another rule
            // has equal values.
            var top = Line(
                Ux.Row(
                    Ux.Chip("%", rule.Mode == "percent", null, () => SetRule(index, rule with { Mode = "percent" })),
                    Ux.Chip(BusinessStrings.RuleAbsolutePrice, rule.Mode == "absolute", null,
                        () => SetRule(index, rule with { Mode = "absolute" }))),
                Link(BusinessStrings.Delete, () => Set(x => x with
                {
                    Pricing = x.Pricing.Where((_, k) => k != index).ToArray(),
                }, true)));
            // Only the field for the current mode is editable. Switching mode keeps the other
            // field's value inside the rule.
            var grid = rule.Mode == "percent"
                ? Num(BusinessStrings.RuleDiscountPercent, rule.DiscountPercent,
                    v => SetRule(index, rule with { DiscountPercent = v }))
                : Num(BusinessStrings.RuleAbsolutePrice, rule.Price,
                    v => SetRule(index, rule with { Price = v }));
            var card = Card(Ux.Column(4, top, grid));
            p.Children.Add(card);
        }
        // A new rule starts in percent mode with no discount or price set.
        p.Children.Add(Link(BusinessStrings.AddRule, () => Set(x => x with
        {
            Pricing = x.Pricing.Concat([new PricingRule("percent", null, null)]).ToArray(),
        }, true)));
    }
}
