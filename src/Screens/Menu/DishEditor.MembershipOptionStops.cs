/*
 * Builds two sections of the dish editor: whether the dish is on the selected location's menu
 * card, and the stop flags for each option and add-on. Each render pass layers the stored data,
 * the offline queue entries and any local pending or optimistic values, so the screen shows the
 * latest value the user chose. All writes go through MemberWrite and OptionWrite. An undo row
 * appears while _memberDone or _optUndo is set; the membership undo removes itself after eight
 * seconds. MemberSynced copies the merged prices from a sync back into both the original and the
 * draft dish.
 */
using BrareTec.Menu;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Menu;

internal sealed partial class DishEditor
{
    private void CardMembershipSection(System.Windows.Controls.StackPanel p, EditableDish d, DishSummary dish)
    {
        // Without a selected location the whole section is skipped.
        if (S.Selected is not { } loc) return;
        var t = CardAvailabilityText.ForLocale(S.Locale);
        var state = MenuMembership.State(d.LocationPrices, loc.Id);
        var queued = _menu.MembershipQueuedFor(dish.Id, loc.Id);
        MemberQueueDrained(dish.Id, loc.Id, queued);
        // The displayed value is chosen in this order: the optimistic local value, then the queued
        // offline value, then the stored membership. For example, with nothing queued or
        // optimistic and state Own, the switch shows on; only Absent reads as off.
        var on = _memberOptimistic ?? queued ?? state != Membership.Absent;

        p.Children.Add(Heading(CardAvailabilityText.Fill(t.MemberTitle, ("loc", loc.DisplayName))));
        var toggle = Switch(on ? t.MemberOn : t.MemberOff, on, "dish-member-here",
            value => MemberWrite(d, dish, loc.Id, value, true));
        // A Shared membership cannot be toggled here, and the switch is disabled while a write is
        // in progress so that a second tap cannot start an overlapping write.
        toggle.IsEnabled = state != Membership.Shared && !_memberBusy;
        p.Children.Add(toggle);
        p.Children.Add(Ux.Caption(state == Membership.Shared ? t.MemberShared : t.MemberHint).TestId("dish-member-note"));
        if (queued is not null)
            p.Children.Add(Ux.Text(CardAvailabilityText.Fill(t.MemberQueued, ("loc", loc.DisplayName)),
                "Garvora.Text.Caption", MbAmber).TestId("dish-member-queued"));
        // The last-location warning appears only while the dish is on and this location owns its
        // own entry.
        if (on && state == Membership.Own && MenuMembership.RemovesLast(d.LocationPrices, loc.Id))
            p.Children.Add(Ux.Text(t.MemberLast, "Garvora.Text.Caption", MbAmber));

        // Undo clears _memberDone before it writes the inverse value, so the undo row is gone on
        // the next render. It passes false as the final argument, where the switch passes true.
        if (_memberDone is { } done)
        {
            var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            var ub = Ux.Button(_menu.Labels.Undo, "dish-member-undo", () =>
            {
                _memberDone = null;
                MemberWrite(d, dish, loc.Id, !done.Added, false);
            });
            System.Windows.Controls.DockPanel.SetDock(ub, System.Windows.Controls.Dock.Right);
            row.Children.Add(ub);
            var msg = Ux.Caption(CardAvailabilityText.Fill(done.Added ? t.MemberAdded : t.MemberRemoved, ("loc", loc.DisplayName)));
            msg.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            row.Children.Add(msg);
            p.Children.Add(row);
        }
        if (_memberError is { } err)
            p.Children.Add(Ux.Text(err, "Garvora.Text.Caption", MbRed).TestId("dish-member-error"));
    }

    private void OfferMemberUndo(bool after)
    {
        // The tick count tags this particular offer. A later offer or an undo replaces or clears
        // _memberDone, so a tick from an older timer finds a different At value and leaves the
        // state alone.
        var id = DateTime.UtcNow.Ticks;
        _memberDone = (id, after);
        // Only the newest offer's countdown may run, so any earlier timer is stopped first.
        _memberDoneTimer?.Stop();
        _memberDoneTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _memberDoneTimer.Tick += (_, _) =>
        {
            _memberDoneTimer?.Stop();
            if (_memberDone?.At == id)
            {
                _memberDone = null;
                RenderTab();
            }
        };
        _memberDoneTimer.Start();
    }

    private void MemberSynced(IReadOnlyDictionary<string, double> merged, IReadOnlyDictionary<string, double?> patch)
    {
        // Without a draft there is nothing to update. Without an original, the draft prices stand
        // in as the baseline, and the original that comes back is discarded.
        if (_draft is null) return;
        var (original, draft) = MenuMembership.SyncEditor(
            _original?.LocationPrices ?? _draft.LocationPrices, _draft.LocationPrices, merged, patch);
        if (_original is not null)
            _original = _original with { LocationPrices = original };
        _draft = _draft with { LocationPrices = draft };
    }

    /// <summary>
    /// The fold starts from the parsed flags, or from an empty map. It applies this item's queued
    /// outbox edits first and the in-memory pending edits after them, each through
    /// OptionStops.Apply in sequence.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> OptShown =>
        (_itemId is null ? Array.Empty<OptionStopEdit>() : _menu.QueuedOptionStops(_itemId))
            .Concat(_optPending.Values)
            .Aggregate(_optCanon ?? new Dictionary<string, IReadOnlyDictionary<string, string>>(), OptionStops.Apply);

    /// <summary>
    /// Joins the key and queue time of each outbox entry for this item, for example
    /// "k1:100;k2:250". An empty string means nothing is queued, and OptionStopSection uses the
    /// string's length as its queued flag.
    /// </summary>
    private string OptionQueueSignature()
    {
        var id = _itemId;
        if (id is null) return "";
        return string.Join(";", _menu.MyOptionOutbox
            .Where(q => q.ItemId == id)
            .Select(q => q.Key + ":" + q.QueuedAtMs.ToString()));
    }

    private void OptionStopSection(System.Windows.Controls.StackPanel p, EditableDish d)
    {
        var raw = _itemId is null ? null : d.Raw;
        if (raw is null) return;                 // artikal još nije poznat serveru
        var t = _menu.OptionStopLabels;
        var L = _menu.Labels;
        var entries = OptionStops.EntriesOf(raw, S.Locale);
        if (entries.Count == 0) return;          // nema zastava
        // The parsed flags are cached and parsed again only when the dish changes or the cache is
        // empty.
        if (_optCanonFor != d.Id || _optCanon is null)
        {
            _optCanon = OptionStops.Parse(raw);
            _optCanonFor = d.Id;
        }
        _optQueueSignature = OptionQueueSignature();
        var queued = _optQueueSignature.Length > 0;
        // A flush starts once per dish id while entries are queued. It is not awaited, so
        // rendering continues at once.
        if (queued && _optFlushedFor != d.Id)
        {
            _optFlushedFor = d.Id;
            _ = _menu.FlushOptionOutboxAsync();
        }
        var shown = OptShown;
        var lid = _menu.SelectedLocationId;
        var now = _menu.Now;
        var multi = _menu.MultiLocation;

        p.Children.Add(Heading(t.Title));
        // This end time only fills the hint text. OptionTap computes a new one at the moment of
        // the tap.
        var until = MenuQuick.UntilFor(_menu.DefaultTerm, S.Selected?.Timezone, S.Env.NowMs());
        p.Children.Add(Ux.Caption(multi && S.Selected is {} sel
            ? OptionStopText.Fill(t.Hint, ("loc", sel.DisplayName), ("term", _menu.TermPhrase(until)))
            : OptionStopText.Fill(t.HintSingle, ("term", _menu.TermPhrase(until)))));

        foreach (var r in entries)
        {
            var st = OptionStops.StateOf(shown, r.Key, lid, now);
            // The count of stops at other locations is worked out only in multi-location mode;
            // otherwise it stays 0 and the caption is skipped.
            var other = multi ? OptionStops.OtherLocalStops(shown, r.Key, lid, now) : 0;
            var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 2, 0, 2), MinHeight = 44 };

            var more = Ux.IconButton("\uE712", t.More, "dish-option-stop-more-" + r.Key,
                () => _ = OpenOptionStopSheetAsync(d, r));
            System.Windows.Controls.DockPanel.SetDock(more, System.Windows.Controls.Dock.Right);
            row.Children.Add(more);

            // The label reflects the current state: OnSale when no stop is active here, OnStop
            // otherwise. A stopped option also gets red, semibold text.
            var act = Ux.Button(st is null ? t.OnSale : t.OnStop, "dish-option-stop-" + r.Key,
                () => OptionTap(d, r));
            act.MinWidth = 110; act.Margin = new System.Windows.Thickness(8, 0, 4, 0);
            act.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            if (st is not null)
            {
                act.Foreground = OsRed;
                act.FontWeight = System.Windows.FontWeights.SemiBold;
            }
            System.Windows.Controls.DockPanel.SetDock(act, System.Windows.Controls.Dock.Right);
            row.Children.Add(act);

            var info = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            info.Children.Add(Ux.Text(r.Label, "Garvora.Text.Body"));
            if (st is not null)
                info.Children.Add(Ux.Text(_menu.StopLine(st.Scope, st.Until), "Garvora.Text.Caption", OsRed));
            if (other > 0)
                info.Children.Add(Ux.Caption(OptionStopText.Fill(t.OtherLocations, ("n", other))));
            row.Children.Add(info);
            p.Children.Add(row);
        }
        // Any variant or add-on key in the draft that has no entry in the raw data counts as
        // unsaved, and this adds a caption.
        var canonKeys = entries.Select(e => e.Key).ToHashSet();
        var hasUnsaved = d.VariantGroups
                .SelectMany(g => g.Variants.Select(v => OptionStops.VariantKey(g.Id, v.Id)))
                .Concat(d.Addons.Select(a => OptionStops.AddonKey(a.Id)))
            .Any(k => !canonKeys.Contains(k));
        if (hasUnsaved) p.Children.Add(Ux.Caption(t.Unsaved));
        if (queued)
            p.Children.Add(Ux.Text(t.Queued, "Garvora.Text.Caption", OsAmber).TestId("dish-option-stop-queued"));

        if (_optUndo is { } undo)
        {
            var urow = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            // Undo clears _optUndo first and then writes the stored inverse edit with a null
            // message.
            var ub = Ux.Button(L.Undo, "dish-option-stop-undo", () =>
            {
                _optUndo = null;
                OptionWrite(d, undo.Ref, undo.Inverse, null);
            });
            System.Windows.Controls.DockPanel.SetDock(ub, System.Windows.Controls.Dock.Right);
            urow.Children.Add(ub);
            var usaved = Ux.Caption(undo.Message);
            usaved.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            urow.Children.Add(usaved);
            p.Children.Add(urow);
        }
        if (_optError is { } err)
            p.Children.Add(Ux.Text(err, "Garvora.Text.Caption", OsRed).TestId("dish-option-stop-error"));
        p.Children.Add(Ux.Divider());
    }

    private string OptionStopMessage(OptionRef r, OptionStopEdit edit)
    {
        var t = _menu.OptionStopLabels;
        // The stop counts as all-location only when the "*" entry itself stops. The end time comes
        // from the first entry that stops.
        var all = edit.Locs.TryGetValue("*", out var star) && star.Stop;
        var until = edit.Locs.Values.FirstOrDefault(v => v.Stop).Until;
        return OptionStopText.Fill(t.Stopped, ("name", r.Label),
            ("term", _menu.StopLine(all ? StopScope.Everywhere : StopScope.Here, until)));
    }

    private void OptionTap(EditableDish d, OptionRef r)
    {
        // A tap flips the current state. An active stop at this location is restored; otherwise a
        // stop is written with the default scope and an end time worked out now. Each write
        // carries its own confirmation message.
        var shown = OptShown;
        var t = _menu.OptionStopLabels;
        var lid = _menu.SelectedLocationId;
        if (OptionStops.StateOf(shown, r.Key, lid, _menu.Now) is not null)
        {
            OptionWrite(d, r, OptionStops.RestoreEdit(shown, r.Key, lid), OptionStopText.Fill(t.Restored, ("name", r.Label)));
            return;
        }
        var until = MenuQuick.UntilFor(_menu.DefaultTerm, S.Selected?.Timezone, S.Env.NowMs());
        var edit = OptionStops.StopEdit(shown, r.Key, lid, _menu.DefaultScope, until);
        OptionWrite(d, r, edit, OptionStopMessage(r, edit));
    }

}
