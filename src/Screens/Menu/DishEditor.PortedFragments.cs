/*
 * Builds the WPF controls for the dish editor modal and for its option stop pane. Each draw method
 * rebuilds its panel from the current immutable EditableDish snapshot. Every chip, switch and
 * field writes back through Set with a `with` copy: chips and switches pass true, typed number and
 * time fields pass false. List edits go through SetAt, RemoveAt and UpsertDay, which return new
 * lists rather than changing the ones the snapshot holds. OptionStopPane keeps its scope and term
 * choices in its own fields and calls Draw again after each chip click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrareTec.Common;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.PhotoEnhance;
using BrareTec.Tsd;
using BrareTec.Ui;
using Garvora.Orders;
using Garvora.UI.Components;
using Garvora.UI.Controls;
using Garvora.UI.Theming;
using Garvora.UI.Typography;
using static BrareTec.Menu.MenuFormat;
using static Garvora.UI.ModalSizing;
using D = Garvora.UI.Theming.Tokens.Dimension;
using Sp = Garvora.UI.Theming.Tokens.Space;
using BTheme = BrareTec.Ui.Theme;

namespace BrareTec.Screens.Menu;

/// <summary>The dish editor modal: photo, name, description, price, status and tags, the
/// stop-list, the weekly availability schedule and the per-service price rules.</summary>
internal sealed partial class DishEditor
{
    #region Media section

    /// <returns>true when the section drew an image (live cover or staged local photo).</returns>
    private bool DrawPhoto(StackPanel panel, EditableDish d)
    {
        // The caption stack and the right-aligned refresh button share the grid's single cell, so
        // the button sits at the right edge of the same row.
        var header = new Grid { Margin = new Thickness(0, 0, 0, Sp.Sm) };
        var words = new StackPanel();
        words.Children.Add(BasedLabel(Tr("Фото"), "Photo", rich: false));
        // The count caption is shown only for a positive ImageCount; zero leaves just the label.
        if (d.ImageCount > 0) words.Children.Add(Ux.Text(MenuLabels.PhotoCount(T().Pick(), d.ImageCount), "Garvora.Text.Caption"));
        header.Children.Add(words);
        var refresh = new Button { Content = Tr("Обновить"), ToolTip = Tr("Обновить"), Style = BtnStyle("dish-editor-refresh") };
        refresh.Click += (_, _) => RefreshPhoto();
        refresh.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(refresh);
        panel.Children.Add(header);

        var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // GetWindow returns null while the panel is not yet attached to a window, and then the
        // staged local photo cannot be resolved and the placeholder is drawn.
        Window? win = Window.GetWindow(panel);
        bool cover = false;
        // Image priority: the resolved live image first, then a staged local file, otherwise the
        // placeholder mark on the secondary background.
        var img = new BrareTec.Images.SquareImage(MenuHost.ResolveImage(S.Api, d)) { Width = PhotoPx, Height = PhotoPx };
        if (img.Source is not null)
        {
            cover = true;
        }
        else if (_localPhoto is { } lp)
        {
            // Staged but not yet uploaded - show the local file itself.
            string? local = win is null ? null : MenuHost.ResolveLocalImage(win, lp);
            if (local is not null)
            {
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit so the file is not held open
                // afterwards, and Freeze makes the bitmap read-only and usable from any thread.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(local);
                bi.EndInit();
                bi.Freeze();
                img = new BrareTec.Images.SquareImage(bi) { Width = PhotoPx, Height = PhotoPx };
                cover = true;
            }
        }
        // Reached both when nothing resolved and when a staged file could not be found, so either
        // case gets the same empty-state look.
        if (!cover)
        {
            img.Background = BTheme.Secondary;
            Canvas mark = PickListItem.NoImage(45);
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            img.Content = mark;
        }
        box.Children.Add(img);
        // Existing photo → edit it in place; empty state → pick a new one.
        var pick = new Button
        {
            Content = cover ? Tr("Редактировать фото") : Tr("Выбрать фото"),
            Style = cover ? BtnStyle("dish-editor-pick-photo") : BtnStyle(BTNk.Primary, "dish-editor-pick-photo"),
        };
        // Without a selected location there is no location id to send, so the click does nothing.
        pick.Click += async (_, _) =>
        {
            LocationInfo? here = S.Selected;
            if (here is null) return;
            // A re-edit is requested only when the current URL is non-empty, equals the
            // enhancement's applied URL and a source exists. Otherwise a fresh edit is sent with a
            // fallback name: Name, else the longest non-blank translation, else "". For example,
            // translations {"en":"Soup","de":"Gemüsesuppe"} with no Name send "Gemüsesuppe" (11
            // characters beats 4).
            var r = await PhotoEnhanceHost.Apply(
                        owner: Window.GetWindow(panel),
                        api: S.Api,
                        request: d.ImageUrl is { Length: > 0 } cur && cur == d.PhotoEnhance?.AppliedImageUrl && d.PhotoEnhance.Source is { } src
                            ? PhotoEnhanceRequests.Reedit(d.ImageUrl, src)
                            : PhotoEnhanceRequests.Edit(d.ImageUrl, d.Name ?? d.NameTranslations.Values.Where(v => !string.IsNullOrWhiteSpace(v)).OrderByDescending(v => v.Length).FirstOrDefault() ?? "", d.Category ?? "", d.Description ?? "", d.PhotoEnhance?.DesignInstructions ?? "", d.PhotoEnhance?.NegativePrompt ?? "", MenuHost.InviteHintFor(_menu, here, d)),
                        host: S.Host,
                        locationId: here.LocationId,
                        dishId: d.Id);
            // The editor can close while the enhance flow is awaited; checking _closed after each
            // await stops later steps from touching a closed editor.
            if (_closed) return;
            await MenuHost.AfterPhotoInlineUpload(r);
            if (_closed) return;
            if (r.Status == PhotoEnhanceStatus.Applied)
            {
                // A blank URL is stored as null rather than as an empty string.
                _peAppliedUrl = string.IsNullOrWhiteSpace(r.Url) ? null : r.Url;
                _localPhoto = null;  // an applied upload supersedes a staged-but-unsaved local file
                // The dish gets a fresh ImageVersion from the environment clock and ImageCount 1,
                // so the redraw shows the photo count and the edit button.
                Set(x => x with { ImageVersion = S.Env.NowMs(), ImageCount = 1 }, true);
            }
        };
        box.Children.Add(pick);
        pick.HorizontalAlignment = HorizontalAlignment.Stretch;
        box.Margin = new Thickness(0, Sp.Sm, 0, Sp.Md);
        panel.Children.Add(box);
        // The result reports whether an image was drawn, which is false whenever the placeholder
        // was used.
        return cover;
    }

    #endregion Media section

    #region Availability block

    /// <summary>
    /// Draws three blocks in a fixed order: the stop-list switch with its term chips, the time
    /// availability switch with seven day rows, and the service price rules.
    /// </summary>
    private void AvailabilityPane(StackPanel panel, EditableDish d)
    {
        // "Наличие в стоп-листе" first
        panel.Children.Add(Switch(Tr("Наличие в стоп-листе"), d.Stoplist, on => Set(x => x with { Stoplist = on, StoplistUntil = null }, true)));
        // The switch above clears StoplistUntil on every toggle, so switching the stop-list on
        // always starts at the indefinite chip.
        if (d.Stoplist)
        {
            panel.Children.Add(Ux.Caption(T().Pick("Условия (до какого момента)", "Умови (до якого моменту)")));
            var wrap = new WrapPanel();
            // Selection is decided by comparing StoplistUntil with values freshly computed from
            // _menu on each draw. Null means indefinite, and a stored time equal to neither
            // computed value leaves no chip selected.
            wrap.Children.Add(ChipAt(Ux.Chip(T().Pick("Навсегда (до снятия)", "Назавжди (до зняття)"), d.StoplistUntil is null, "dish-editor-stop-indefinite", () => Set(x => x with { StoplistUntil = null }, true))));
            wrap.Children.Add(ChipAt(Ux.Chip(T().Pick("До конца дня", "До кінця дня"), d.StoplistUntil == _menu.StoplistEod(), "dish-editor-stop-end-of-day", () => Set(x => x with { StoplistUntil = _menu.StoplistEod() }, true))));
            wrap.Children.Add(ChipAt(Ux.Chip(T().Pick("До завтра", "До завтра"), d.StoplistUntil == _menu.StoplistTomorrow(), "dish-editor-stop-until-tomorrow", () => Set(x => x with { StoplistUntil = _menu.StoplistTomorrow() }, true))));
            panel.Children.Add(wrap);
        }
        // "Доступность по времени" block
        panel.Children.Add(Switch(Tr("Доступность по времени"), d.Availability is not null, on => Set(x => x with { Availability = on ? new DishAvailability(DefaultWeek()) : null }, true)));
        // Rows are drawn Monday to Sunday in fixed order, whatever order the stored schedule uses.
        if (d.Availability is not null)
        {
            IReadOnlyList<DaySchedule> schedule = d.Availability.Schedule;
            AvailabilityDayPane(panel, schedule, Weekday.Monday);
            AvailabilityDayPane(panel, schedule, Weekday.Tuesday);
            AvailabilityDayPane(panel, schedule, Weekday.Wednesday);
            AvailabilityDayPane(panel, schedule, Weekday.Thursday);
            AvailabilityDayPane(panel, schedule, Weekday.Friday);
            AvailabilityDayPane(panel, schedule, Weekday.Saturday);
            AvailabilityDayPane(panel, schedule, Weekday.Sunday);
        }

        // "Цены расширенных услуг" block
        panel.Children.Add(BasedHeader(T().ServicePrices, "ServicePrices",
                                         "POST /dish-pricing-rules (ED_MenuRepository.savePricingRule:499-529, type \"square /" +
                                         " fixture-driven only in source: add-rule-button @ tsd-dish-edit.html:1108 +" +
                                         " span-service @ tsd-dish-edit.html:1439, and wired in the Kotlin editor"));
        // The hint text shows only while the list is empty; the add button below is always
        // present.
        if (d.Pricing.Count == 0)
        {
            panel.Children.Add(Ux.Text(T().Pick("Нет нужней — добавьте правило.", "Нет нужды — добавьте правило."), "Garvora.Text.Caption"));
        }
        for (int i = 0; i < d.Pricing.Count; i++)
        {
            // The for variable is shared by all iterations, so each closure captures its own idx
            // copy; without it every callback would use the final value of i.
            int idx = i;
            PricingRule r = d.Pricing[i];
            var block = new StackPanel();
            // Typed values pass false to Set, while the mode and delete chips pass true.
            block.Children.Add(NumberField(T().RuleDiscount, r.DiscountPercent, v => Set(x => x with { Pricing = SetAt(x.Pricing, idx, x.Pricing[idx] with { DiscountPercent = v }) }, false), label: "Garvora.Text.Label"));
            block.Children.Add(NumberField(T().AbsolutePrice, r.Price, v => Set(x => x with { Pricing = SetAt(x.Pricing, idx, x.Pricing[idx] with { Price = v }) }, false)));
            var row = new DockPanel { LastChildFill = false };
            // Any mode other than "absolute", including null, shows the percent chip as selected.
            row.Children.Add(ChipAt(Ux.Chip(T().DiscountPercent, r.Mode != "absolute", SpanTest("dish-editor-mode-percent"), () => Set(x => x with { Pricing = SetAt(x.Pricing, idx, x.Pricing[idx] with { Mode = "percent" }) }, true))));
            row.Children.Add(ChipAt(Ux.Chip(T().AbsolutePriceChip, r.Mode == "absolute", SpanTest("dish-editor-mode-absolute"), () => Set(x => x with { Pricing = SetAt(x.Pricing, idx, x.Pricing[idx] with { Mode = "absolute" }) }, true))));
            // Deletion removes by the index captured at draw time, and later rules shift down one
            // position.
            var del = Ux.Chip(T().DeleteRule, false, SpanTest("dish-editor-delete-rule"), () => Set(x => x with { Pricing = RemoveAt(x.Pricing, idx) }, true));
            DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(ChipAt(del));
            block.Children.Add(row);
            panel.Children.Add(Card("", "", null, false, block));
        }
        // New rules get an id from NewId with the current time, mode "percent" and null values,
        // and go at the end of the list.
        var add = Ux.Button(T().AddRule, "dish-editor-add-rule", () =>
            Set(x => x with { Pricing = x.Pricing.Append(new PricingRule(NewId("rule", S.Env.NowMs()), null, null, null, "percent", null, null)).ToList() }, true),
            ButtonKind.Ghost);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(add);
    }

    /// <summary>One weekday row: the day label, an open/closed switch and, when open, one
    /// editable start/end period.</summary>
    private void AvailabilityDayPane(StackPanel panel, IReadOnlyList<DaySchedule> schedule, Weekday wd)
    {
        // Days are matched by converting each wire weekday; when wd has no entry, DefaultDay(wd,
        // false) stands in. Only the first period is edited, and an empty list shows 00:00 to
        // 23:59.
        DaySchedule day = schedule.FirstOrDefault(x => Weekdays.FromWire(x.Weekday) == wd) ?? DefaultDay(wd, false);
        DayPeriod period = day.Periods.Count > 0 ? day.Periods[0] : new DayPeriod(Start: "00:00", End: "23:59");
        string dayName = IosDayName(wd);
        panel.Children.Add(BasedHeader(dayName, "Weekday", ""));
        var block = new StackPanel();
        block.Children.Add(Switch(Tr("Открыт"), day.IsOpen, on => Set(x => x with
        {
            Availability = new DishAvailability(UpsertDay(x.Availability?.Schedule ?? Array.Empty<DaySchedule>(), wd, DayOf(x, wd) with
            {
                IsOpen = on,
                Periods = on ? new[] { period } : Array.Empty<DayPeriod>(),
            }))
        }, true)));
        // Time fields exist only for an open day. Reopening a day restores the single period
        // captured at draw time, and closing it empties Periods.
        if (day.IsOpen)
        {
            // The callback reads the current state x through DayOf and PeriodOf, not the day
            // captured at draw time. That way, an end time typed earlier in the same render
            // survives a later start edit, since these fields pass false.
            System.Windows.Controls.TextBox startEntry = Entry("HH:mm", period.Start ?? "", start => Set(x => x with
            {
                Availability = new DishAvailability(UpsertDay(
                    x.Availability?.Schedule ?? Array.Empty<DaySchedule>(), wd,
                    DayOf(x, wd) with { Periods = new[] { PeriodOf(x, wd) with { Start = start } } }))
            }, false), numeric: false);
            // The entry sits in a Viewbox capped at 14 * Sp.S, so it scales uniformly up or down
            // to fit the row.
            block.Children.Add(Row(DayRowSpec.TimeInput(DayRowSpec.AllDayPlaceholder, Tr("Начало"),
                                                         BasedBorderHost.Center(
                                                             new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, MaxHeight = 14 * Sp.S, Child = startEntry })),
                                    ("dish-editor-day-start", dayName)));
            // Mirrors the start field, but writes End while keeping the current Start from
            // PeriodOf.
            System.Windows.Controls.TextBox endEntry = Entry("HH:mm", period.End ?? "", end => Set(x => x with
            {
                Availability = new DishAvailability(UpsertDay(
                    x.Availability?.Schedule ?? Array.Empty<DaySchedule>(), wd,
                    DayOf(x, wd) with { Periods = new[] { PeriodOf(x, wd) with { End = end } } }))
            }, false), numeric: false);
            block.Children.Add(Row(DayRowSpec.TimeInput(DayRowSpec.AllDayPlaceholder, Tr("Конец"),
                                                        BasedBorderHost.Center(
                                                            new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, MaxHeight = 14 * Sp.S, Child = endEntry })),
                                    ("dish-editor-day-end", dayName)));
        }
        // Each weekday gets its own card, even when closed, so the switch stays reachable.
        panel.Children.Add(Card("", "", null, false, block));
    }

    /// <summary>Replaces the given weekday's entry in the schedule, or appends it when absent.</summary>
    internal static IReadOnlyList<DaySchedule> UpsertDay(
        IReadOnlyList<DaySchedule> schedule, Weekday wd, DaySchedule day) =>
        schedule.Any(s => Weekdays.FromWire(s.Weekday) == wd)
            ? schedule.Select(s => Weekdays.FromWire(s.Weekday) == wd ? day : s).ToList()
            : schedule.Append(day).ToList();

    #endregion Availability block

    #region Input Controls

    /// <summary>
    /// One chip per entry in DishFlags.All; selection is shown by whether Tags contains the flag's
    /// code.
    /// </summary>
    private void SwitchTags(StackPanel panel, EditableDish d, Toast? toast)
    {
        foreach (DishFlag flag in DishFlags.All)
        {
            DishFlag f = flag;
            panel.Children.Add(ChipAt(Ux.Chip(FlagLabel(f), d.Tags.Contains(f.Code), "dish-editor-flag-" + f.Code, () =>
            {
                // Toggling filters out every copy of the code or appends it at the end. For
                // example, ["spicy","vegan"] toggled on spicy gives ["vegan"], and toggled on
                // gluten gives ["spicy","vegan","gluten"].
                Set(x => x with
                {
                    Tags = x.Tags.Contains(f.Code)
                        ? x.Tags.Where(t => t != f.Code).ToList()
                        : x.Tags.Concat(new[] { f.Code }).ToList(),
                }, true);
            })));
        }
    }

    #endregion Input Controls

    #region PricingOps

    /// <summary>Returns a copy of the list with the item at <paramref name="i"/> replaced.</summary>
    internal static List<T> SetAt<T>(IReadOnlyList<T> list, int i, T value)
    {
        // The copy leaves the caller's list untouched; an index outside 0..Count-1 makes the List
        // indexer throw ArgumentOutOfRangeException.
        var next = new List<T>(list);
        next[i] = value;
        return next;
    }

    /// <summary>
    /// Returns a copy without item i; for example, [a,b,c] with i = 1 gives [a,c], and an index
    /// outside the range throws ArgumentOutOfRangeException.
    /// </summary>
    internal static List<T> RemoveAt<T>(IReadOnlyList<T> list, int i)
    {
        var next = new List<T>(list);
        next.RemoveAt(i);
        return next;
    }

    #endregion PricingOps
}
