/*
 * The option-stop sheet's drawing, moved here whole from DishEditor.PortedFragments.cs (which stays out of the
 * build): the scope and term chips, the "available now" line and the restore button. Its fields
 * and constructor are in DishEditor.Missing.cs.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Ui;

namespace BrareTec.Screens.Menu;

internal sealed partial class DishEditor
{
    #region Option-Stop Controls

    private sealed partial class OptionStopPane
    {
        /// <summary>
        /// Every chip callback sets scope or term and then calls Draw, so the selected state shown
        /// is always read back from those fields rather than kept in the controls.
        /// </summary>
        internal void Draw()
        {
            // Clearing first is what keeps repeated Draw calls from stacking a second copy of
            // every control onto the panel.
            panel.Children.Clear();
            // Scope radios — only for multiple active locations: "only here" / "in N locations".
            if (eqf._menu.MultiLocation)
            {
                panel.Children.Add(Ux.Caption(l.ScopeTitle));
                var row = new WrapPanel();
                // The "here" chip needs a selected location to name, so it is skipped when none is
                // selected, while the everywhere chip is always offered in multi-location mode.
                LocationInfo? here = eqf.S.Selected;
                if (here is not null)
                    row.Children.Add(ChipAt(Ux.Chip(MenuLabels.Fill(l.ScopeHereOption, ("loc", here.DisplayName)), scope == StopScope.Here,
                                                      "dish-option-stop-scope-here", () => { scope = StopScope.Here; Draw(); })));
                row.Children.Add(ChipAt(Ux.Chip(MenuLabels.Fill(l.ScopeEverywhereOption, ("n", eqf._menu.ActiveLocationCount)), scope == StopScope.Everywhere,
                                                  "dish-option-stop-scope-everywhere", () => { scope = StopScope.Everywhere; Draw(); })));
                panel.Children.Add(row);
                // The amber warning appears only while the everywhere scope is chosen, and
                // disappears on the redraw after switching back.
                if (scope == StopScope.Everywhere)
                    panel.Children.Add(Ux.Text(l.ScopeEverywhereWarn, "Garvora.Text.Caption", OsAmber));
            }
            // Until radios (tomorrow / end of day / until cancelled)
            panel.Children.Add(Ux.Caption(l.TermTitle));
            var wrap = new WrapPanel();
            // One chip per entry in StopTerms.All; Tomorrow and EndOfDay get their own labels and
            // every other term falls to the until-cancelled label, so a new term would show that
            // label until it gets its own case.
            foreach (StopTerm tt in StopTerms.All)
            {
                string text = tt switch
                {
                    StopTerm.Tomorrow => l.TermTomorrow,
                    StopTerm.EndOfDay => l.TermEndOfDay,
                    _ => l.TermUntilCancel,
                };
                // The test id is built from StopTerms.Wire, and the lambda captures this
                // iteration's tt, so each chip assigns its own term.
                wrap.Children.Add(ChipAt(Ux.Chip(text, term == tt, "dish-option-stop-term-" + StopTerms.Wire(tt), () => { term = tt; Draw(); })));
            }
            panel.Children.Add(wrap);

            // Spec line: "Доступно сейчас — <loc> · <tz>" for the currently selected location.
            if (eqf.S.Selected is { } active)
            {
                // Texts come from the session locale, and the loc and tz placeholders are filled
                // with the selected location's name and the menu's time zone name.
                CardAvailabilityText texts = CardAvailabilityText.ForLocale(eqf.S.Locale);
                panel.Children.Add(Ux.Caption(CardAvailabilityText.Fill(texts.TzLine, ("loc", active.DisplayName), ("tz", eqf._menu.TimeZoneName))));
            }

            // The restore button is only added when st is set.
            if (st is not null)
            {
                Button restoreButton = Ux.Button(t.Restore, "dish-option-stop-restore", () =>
                {
                    // chosen and restore are both assigned before RequestClose runs, so they hold
                    // the restore result by the time the dialog closes.
                    chosen = OptionStops.RestoreEdit(shown, r.Key, lid);
                    restore = true;
                    dialog.RequestClose(false);
                }, ButtonKind.Normal, true);
                restoreButton.HorizontalAlignment = HorizontalAlignment.Left;
                restoreButton.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(restoreButton);
            }
        }
    }

    #endregion Option-Stop Controls
}
