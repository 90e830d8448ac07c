/*
 * Builds the dish editor's stock tab and several helpers around it. The tab reads an EditableDish
 * and the _attrs record, and each control writes back through Set or SetAttrs with a `with` copy
 * instead of changing records in place. New variant groups and add-ons go through the same Set
 * path. The weekly availability helpers rebuild schedule lists without mutating them, CanClose
 * holds back closing while edits are pending, and OnRestoreSize clamps the host to the owner
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using static BrareTec.Ui.Ux;

namespace BrareTec.Screens.Menu;

/// <summary>The full management editor of one dish.</summary>
internal sealed partial class DishEditor
{
    private static readonly Brush AvRed = Rgb(0xDC2626u), AvAmber = Rgb(0xB45309u), AvBrand = Rgb(0x1D4ED8u);
    private static readonly Brush MbRed = Rgb(0xDC2626u), MbAmber = Rgb(0xB45309u);
    private static readonly Brush OsRed = Rgb(0xDC2626u), OsAmber = Rgb(0xB45309u);

    /// <summary>Unsaved edits pending → confirm before closing.</summary>
    private bool CanClose()
    {
        // Closing passes straight through when nothing is unsaved, or once _discarding is set, so
        // a later close after the confirmation is not blocked again.
        if (!_dirty || _discarding)
        {
            return true;
        }

        // The confirmation is started without awaiting it, and false cancels this close attempt
        // while it runs.
        AskDiscardAsync();
        return false;
    }

    /// <summary>Restores the editor's own size within the owner window, keeping the minimum sizes.</summary>
    private void OnRestoreSize(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(_anchor);
        if (owner is null)
        {
            return;
        }

        // Clamps each size between its minimum and maximum. For example, an owner 1000 wide gives
        // 936, capped to 720, while an owner 300 wide gives 236, raised to 300. An owner 500 high
        // gives 280, raised to 320.
        _host.Width = Math.Min(720d, Math.Max(300d, owner.ActualWidth - 64d));
        _host.Height = Math.Min(620d, Math.Max(320d, owner.ActualHeight - 220d));
    }

    private void AddVariantGroup() => Set(WithNewVariantGroup, true);

    /// <summary>
    /// Appends at the end and keeps the existing groups. The id takes the "g" prefix plus the
    /// current milliseconds, and the name starts empty.
    /// </summary>
    private EditableDish WithNewVariantGroup(EditableDish x) => x with
    {VariantGroups = [..x.VariantGroups, new VariantGroup(MenuFormat.NewId("g", S.Env.NowMs()), "")]};

    private void AddAddon() => Set(WithNewAddon, true);

    private EditableDish WithNewAddon(EditableDish x) => x with
    {Addons = [..x.Addons, new AddOn(MenuFormat.NewId("a", S.Env.NowMs()), "", 0)]};

    private void StockTab(StackPanel p, EditableDish d)
    {
        p.Children.Add(Switch(BusinessStrings.TrackStock, d.TrackStock, "dish-trackstock", on =>
        {
            Set(x => x with {TrackStock = on}, true);
        }));
        // With tracking off, only the switch is shown and the stock fields are skipped.
        if (!d.TrackStock)
        {
            return;
        }

        // The snapshot is used only to show current values. The callbacks read _attrs when
        // clicked, so each edit builds on the latest attributes.
        var a = _attrs;
        p.Children.Add(new Border {Height = 12});
        p.Children.Add(Heading(BusinessStrings.StockUnit));
        var units = Wrap();
        foreach (var u in DishProductAttrs.InventoryUnits)
        {
            units.Children.Add(Chip(u, a.Unit == u, null, () => SetAttrs(_attrs with {Unit = u}, true)));
        }

        p.Children.Add(units);
        p.Children.Add(new Border {Height = 12});
        p.Children.Add(Num(BusinessStrings.ReorderPoint, a.MinQty, v => SetAttrs(_attrs with {MinQty = v})));
        p.Children.Add(Num(BusinessStrings.ParLevelField, a.ParLevel, v => SetAttrs(_attrs with {ParLevel = v})));
        // Blank or whitespace input is stored as null, not as an empty string.
        p.Children.Add(
            MenuFields.Labeled(BusinessStrings.BarcodeField, a.Barcode ?? "",
                v => SetAttrs(_attrs with {Barcode = string.IsNullOrWhiteSpace(v) ? null : v}), "dish-barcode"));
        // A null shelf life shows as empty, and it is formatted with the invariant culture so the
        // text parses back the same way.
        p.Children.Add(MenuFields.Labeled(BusinessStrings.ShelfLifeField,
            a.ShelfLifeDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            v => SetAttrs(_attrs with {ShelfLifeDays = MenuFormat.ParseInt(v)})));
        p.Children.Add(Heading(BusinessStrings.StorageField));
        var st = Wrap(Chip(BusinessStrings.StorageNone, a.StorageCondition is null, null, () =>
            SetAttrs(_attrs with {StorageCondition = null}, true)));
        foreach (var sc in DishProductAttrs.StorageConditions)
        {
            // Known conditions get localized labels, and any other value is shown as its raw text.
            var lbl = sc switch {"ambient" => BusinessStrings.StorageAmbient, "cool" => BusinessStrings.StorageCool, "chilled" => BusinessStrings.StorageChilled, "frozen" => BusinessStrings.StorageFrozen,
                                   _ => sc};
            st.Children.Add(Chip(lbl, a.StorageCondition == sc, null, () => SetAttrs(_attrs with {StorageCondition = sc}, true)));
        }

        p.Children.Add(st);
    }

    /// <summary>
    /// A missing Availability, a missing Schedule or no matching weekday all fall back to a fresh
    /// entry with no periods.
    /// </summary>
    private static DaySchedule DayOf(EditableDish x, Weekday wd) =>
        x.Availability?.Schedule?.FirstOrDefault(s => Weekdays.FromWire(s.Weekday) == wd)
        ?? new DaySchedule(Weekdays.Wire(wd), true, []);

    /// <summary>
    /// Only the first period is read, with a 09:00–22:00 default when there is none.
    /// </summary>
    private static DayPeriod PeriodOf(EditableDish x, Weekday wd) =>
        DayOf(x, wd).Periods.FirstOrDefault() ?? new DayPeriod("p", "09:00", "22:00", false);

    private static List<DaySchedule> DefaultWeek() =>
        Weekdays.Order.Select(w => new DaySchedule(Weekdays.Wire(w), true, new[]
        {
            new DayPeriod("p", "09:00", "22:00", false),
        })).ToList();

    private static List<DaySchedule> UpsertDay(IReadOnlyList<DaySchedule> schedule, Weekday wd, DaySchedule day)
    {
        // An empty schedule is first filled with every weekday, each false with no periods, so the
        // replacement has an entry to land on.
        var w = schedule.Count == 0
            ? Weekdays.Order.Select(o => new DaySchedule(Weekdays.Wire(o), false, [])).ToList()
            : [..schedule];
        // Every entry matching the weekday is replaced, and the day is appended when no entry
        // matches.
        return w.Any(x => Weekdays.FromWire(x.Weekday) == wd)
            ? w.Select(x => Weekdays.FromWire(x.Weekday) == wd ? day : x).ToList()
            : [..w, day];
    }

    private static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 4),
        };
        // Resource references keep the brushes following changes to those resources.
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return card;
    }
}
