/*
 * The dish editor's members that its other pieces call: the card's stop switch and undo, the
 * location membership write and its queue watch, the option stops (write with undo, and the "⋯"
 * sheet for scope and term, with the fields and constructor of its pane), the draft-level stop
 * shortcuts, the weekly schedule and price-rule edits, the applied enhanced photo, and the muted
 * link.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Common;
using BrareTec.Menu;
using BrareTec.PhotoEnhance;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Menu;

internal sealed partial class DishEditor
{
    /// <summary>Redraws the availability block after a scope or term choice.</summary>
    private Action? RefreshAvailability => RenderTab;

    /// <summary>Puts the saved dish on stop with the card's scope and term, or takes it off.</summary>
    private Task StopSwitchAsync(DishSummary dish, bool on)
    {
        _cardActedAt = S.Env.NowMs();
        if (on) _menu.QuickStop(dish, _cardTerm ?? _menu.DefaultTerm, _cardScope);
        else _menu.QuickRestore(dish);
        return Task.CompletedTask;
    }

    /// <summary>Runs the menu's undo offer for this dish's last stop action.</summary>
    private Task UndoLastAsync()
    {
        if (_menu.Undo is { } offer && offer.ItemId == _draft?.Id)
        {
            _cardActedAt = S.Env.NowMs();
            offer.Run();
        }
        return Task.CompletedTask;
    }

    /// <summary>When the queued membership change of this location has gone out, the dish is read
    /// again to take up its location prices.</summary>
    private void MemberQueueDrained(string itemId, string locId, bool? queued)
    {
        bool? was = _memberLastQueued is { } last && last.SellableId == itemId && last.Line == locId ? last.Queued : null;
        _memberLastQueued = (itemId, locId, queued);
        if (was is not null && queued is null) _ = ReloadMemberCanonAsync(itemId, locId);
    }

    /// <summary>Shows the new membership at once and saves it; taking a location out remembers its
    /// own price, so putting it back restores it.</summary>
    private void MemberWrite(EditableDish d, DishSummary dish, string lid, bool on, bool offerUndo)
    {
        if (_memberBusy) return;
        if (!on && MenuMembership.OwnPrice(d.LocationPrices, lid) is { } own) _memberRestore[lid] = own;
        _memberBusy = true;
        _memberOptimistic = on;
        _memberError = null;
        _memberDone = null;
        RenderTab();
        var name = S.Locations.FirstOrDefault(l => l.Id == lid)?.DisplayName ?? lid;
        _ = PersistMembershipAsync(dish.Id, dish.CategoryId ?? _categoryId, lid, on, name, offerUndo,
            CardAvailabilityText.ForLocale(S.Locale).MemberNotSaved);
    }

    /// <summary>Writes an option stop (or its restore): shown at once as pending, then the stored
    /// state; a written change can be undone for eight seconds, and is checked again later.</summary>
    private void OptionWrite(EditableDish d, OptionRef r, OptionStopEdit edit, string? message) =>
        _ = OptionWriteAsync(d, r, edit, message);

    private async Task OptionWriteAsync(EditableDish d, OptionRef r, OptionStopEdit edit, string? message)
    {
        var shown = OptShown;
        var inverse = OptionStops.Inverse(shown, edit);
        _optPending[edit.Key] = edit;
        _optError = null;
        _optUndo = null;
        RenderTab();
        var (stored, queued) = await _menu.WriteOptionStopAsync(d.Id, d.CategoryId ?? _categoryId,
            Localize.Localized(d.Name, d.NameTranslations, Locale), r.Label, shown, edit);
        if (_closed) return;
        _optPending.Remove(edit.Key);
        if (stored is not null) _optCanon = stored;
        else if (!queued) _optError = OptionStopText.Fill(_menu.OptionStopLabels.NotSaved, ("name", r.Label));
        if (message is not null && (stored is not null || queued)) OfferOptionUndo(message, r, inverse);
        RenderTab();
        if (stored is null) return;
        var check = await _menu.VerifyOptionStopAsync(d.Id, edit);
        if (_closed || check is not { } c) return;
        _optCanon = c.Shown;
        RenderTab();
    }

    private void OfferOptionUndo(string message, OptionRef r, OptionStopEdit inverse)
    {
        var id = DateTime.UtcNow.Ticks;
        _optUndo = (id, message, r, inverse);
        _optUndoTimer?.Stop();
        _optUndoTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _optUndoTimer.Tick += (_, _) =>
        {
            _optUndoTimer?.Stop();
            if (_optUndo?.Token != id) return;
            _optUndo = null;
            RenderTab();
        };
        _optUndoTimer.Start();
    }

    /// <summary>The "⋯" sheet of one option: where (here or everywhere) and until when to stop it,
    /// or restore it when it is stopped.</summary>
    private async Task OpenOptionStopSheetAsync(EditableDish d, OptionRef r)
    {
        var t = _menu.OptionStopLabels;
        var panel = new StackPanel { MinWidth = 320 };
        var dialog = new GarvoraDialog
        {
            Title = r.Label,
            Content = panel,
            PrimaryText = t.OnStop,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "dish-option-stop-apply",
        };
        var pane = new OptionStopPane(this, panel, dialog, r);
        pane.Draw();
        var ok = await GarvoraDialogs.ShowAsync(_anchor, dialog);
        if (_closed) return;
        if (pane.restore && pane.chosen is { } back)
        {
            OptionWrite(d, r, back, OptionStopText.Fill(t.Restored, ("name", r.Label)));
            return;
        }
        if (!ok) return;
        var until = MenuQuick.UntilFor(pane.term, S.Selected?.Timezone, S.Env.NowMs());
        var edit = OptionStops.StopEdit(OptShown, r.Key, pane.lid, pane.scope, until);
        OptionWrite(d, r, edit, OptionStopMessage(r, edit));
    }

    /// <summary>What the option-stop sheet's Draw reads: the editor, the panel and dialog it draws
    /// in, the option and its state when opened, and the choices it keeps (scope, term, restore).</summary>
    private sealed partial class OptionStopPane
    {
        private readonly DishEditor eqf;
        private readonly StackPanel panel;
        private readonly GarvoraDialog dialog;
        private readonly OptionRef r;
        private readonly MenuLabels l;
        private readonly OptionStopText t;
        private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> shown;
        internal readonly string? lid;
        private readonly StopState? st;
        internal StopScope scope;
        internal StopTerm term;
        internal OptionStopEdit? chosen;
        internal bool restore;

        internal OptionStopPane(DishEditor eqf, StackPanel panel, GarvoraDialog dialog, OptionRef r)
        {
            this.eqf = eqf;
            this.panel = panel;
            this.dialog = dialog;
            this.r = r;
            l = eqf._menu.Labels;
            t = eqf._menu.OptionStopLabels;
            shown = eqf.OptShown;
            lid = eqf._menu.SelectedLocationId;
            st = OptionStops.StateOf(shown, r.Key, lid, eqf._menu.Now);
            scope = st?.Scope ?? eqf._menu.DefaultScope;
            term = eqf._menu.DefaultTerm;
        }
    }

    /// <summary>A new dish's stop shortcuts: now (until taken off), until <paramref name="until"/>,
    /// or until tomorrow morning when <paramref name="days"/> is 1.</summary>
    private void StopFor(string? until, int days) =>
        Set(x => x with { Stoplist = true, StoplistUntil = days > 0 ? _menu.StoplistTomorrow() : until }, true);

    private void ToggleDay(string wire, bool on)
    {
        if (Weekdays.FromWire(wire) is not { } wd) return;
        Set(x => x with
        {
            Availability = new DishAvailability(UpsertDay(x.Availability?.Schedule ?? [], wd,
                DayOf(x, wd) with { IsOpen = on, Periods = [PeriodOf(x, wd), .. DayOf(x, wd).Periods.Skip(1)] })),
        }, true);
    }

    /// <summary>Typing a time edits the day's current first period; the tab is not rebuilt under the cursor.</summary>
    private void SetPeriod(string wire, Func<DayPeriod, DayPeriod> edit)
    {
        if (Weekdays.FromWire(wire) is not { } wd) return;
        Set(x => x with
        {
            Availability = new DishAvailability(UpsertDay(x.Availability?.Schedule ?? [], wd, DayOf(x, wd) with { Periods = [edit(PeriodOf(x, wd)), .. DayOf(x, wd).Periods.Skip(1)] })),
        });
    }

    /// <summary>A mode chip rebuilds the rule's card; typing a value does not.</summary>
    private void SetRule(int index, PricingRule rule) =>
        Set(x => x with { Pricing = SetAt(x.Pricing, index, rule) }, index < _draft?.Pricing.Count && _draft.Pricing[index].Mode != rule.Mode);

    /// <summary>An enhanced version became the dish's photo: the preview shows it.</summary>
    private void PhotoApplied(PhotoEnhanceApplyResult r)
    {
        if (_closed) return;
        _peAppliedUrl = r.Url.Length > 0 ? r.Url : null;
        _localPhoto = null;
        Set(x => x with { ImagePath = r.ImagePath, ImageVersion = r.ImageVersion, ImageCount = 1 }, true);
    }

    private static Button Link(string label, Action onClick, bool muted)
    {
        var b = Link(label, onClick);
        if (muted) b.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        return b;
    }
}
