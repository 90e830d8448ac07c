/*
 * Builds two modal sheets for a manager acting on one dish. The stop sheet lists every stop term
 * as a button that applies the stop at once with the current scope and closes the sheet. On a
 * multi-location menu, chips change that scope, and an existing stop adds a status line and a
 * restore button. The price sheet keeps the text box, the feedback line and the dialog's primary
 * button in step through one Refresh routine that runs on every edit. Its save hook turns a risky
 * amount into a two-press confirmation, and both sheets read and act only through the
 * MenuController.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BrareTec.Menu;
using BrareTec.Ui;
using Garvora.UI.Controls;
using StrX = BrareTec.Strings.BusinessStrings;
namespace BrareTec.Screens.Menu;

/// <summary>
/// Focused short sheets for the one-tap manager actions (stop / resume / custom price).
/// </summary>
internal static class QuickSheets {
    /// <summary>
    /// Colour for cautions: the everywhere-scope warning, the location-only price note and the
    /// armed-confirmation notes.
    /// </summary>
    private static readonly Brush Warn = Ux.Rgb(0xB45309, 1);

    /// <summary>
    /// Colour for the current-stop line and for text that does not parse as a price.
    /// </summary>
    private static readonly Brush Danger = Ux.Rgb(0xDC2626, 1);

    /// <summary>Temporary stop of one dish: pick a term and, on a multi-location menu, whether the stop applies
    /// here or everywhere (with a visible warning for everywhere). An existing stop can be lifted from the same sheet.</summary>
    public static async Task StopAsync(FrameworkElement anchor, MenuController menu, DishSummary dish) {
        var l = menu.Labels;
        var s = menu.StopStateOf(dish);
        // The stop state is null when the dish is not stopped, and the scope then starts from the
        // menu default; otherwise it starts from the stop already in place, so reopening the sheet
        // keeps that scope.
        var scope = s?.Scope ?? menu.DefaultScope;
        // The term derived from the current stop's end time only decides which term button is
        // drawn as primary; with no stop, no button is highlighted.
        var term = s is null ? default(StopTerm?) : menu.TermOf(s.Until);
        // Declared before the buttons so their callbacks can close the sheet, but assigned only at
        // the end, which is why the callbacks use null-conditional calls.
        GarvoraDialog? dialog = null;

        var stack = new StackPanel { MinWidth = 320, MaxWidth = 520 };
        if (s is not null) {
            var current = Ux.Text(l.OnStop + " · " + menu.StopLine(s.Scope, s.Until), "Garvora.Text.Body", Danger);
            current.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(current);
        }

        stack.Children.Add(Ux.Section(l.TermTitle));
        foreach (var t in StopTerms.All) {
            var term2 = t;
            // Any term other than end of day and until-cancel falls through to the tomorrow label.
            var text = t switch {
                StopTerm.EndOfDay => l.TermEndOfDay,
                StopTerm.Indefinite => l.TermUntilCancel,
                _ => l.TermTomorrow
            };
            var b = Ux.Button(text, "stop-term-" + StopTerms.Wire(t),
                () => {
                    // The dish is looked up again by id so the stop applies to the controller's
                    // current copy, falling back to the summary the sheet opened with. Scope is
                    // read at press time, so a chip changed after opening is honoured; one press
                    // stops the dish and closes the sheet, with no separate confirm.
                    menu.QuickStop(menu.FindDish(dish.Id) ?? dish, term2, scope, true);
                    dialog?.RequestClose(false);
                },
                term == t ? ButtonKind.Primary : ButtonKind.Normal, fullWidth: true);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Margin = new Thickness(0, 4, 0, 4);
            stack.Children.Add(b);
        }

        // Scope chips appear only when the venue has several locations; otherwise the stop keeps
        // the existing or default scope unchanged.
        if (menu.MultiLocation) {
            var scopeNote = Ux.Section(l.ScopeTitle);
            scopeNote.Margin = new Thickness(0, 12, 0, 4);
            stack.Children.Add(scopeNote);

            var scopes = new WrapPanel();
            var warn = Ux.Text(l.ScopeEverywhereWarn, "Garvora.Text.Body", Warn);
            warn.Margin = new Thickness(0, 2, 0, 4);
            ToggleButton? here = null, everywhere = null;
            // Keeps the two chips mutually exclusive, ties the warning to the everywhere choice
            // and updates the scope that the term buttons read.
            void SetScope(StopScope s2) {
                scope = s2;
                here!.IsChecked = s2 == StopScope.Here;
                everywhere!.IsChecked = s2 == StopScope.Everywhere;
                warn.Visibility = s2 == StopScope.Everywhere ? Visibility.Visible : Visibility.Collapsed;
            }

            here = Ux.Chip(MenuLabels.Fill(l.ScopeHereOption, ("loc", menu.SelectedLocationName)), scope == StopScope.Here,
                "stop-scope-here", () => SetScope(StopScope.Here));
            everywhere = Ux.Chip(MenuLabels.Fill(l.ScopeEverywhereOption, ("n", menu.ActiveLocationCount)), scope == StopScope.Everywhere,
                "stop-scope-everywhere", () => SetScope(StopScope.Everywhere));
            scopes.Children.Add(here);
            scopes.Children.Add(everywhere);
            stack.Children.Add(scopes);
            stack.Children.Add(warn);
            // Sets the initial warning state directly, because SetScope runs only when a chip is
            // pressed.
            warn.Visibility = scope == StopScope.Everywhere ? Visibility.Visible : Visibility.Collapsed;
        }

        var tz = Ux.Caption(MenuLabels.Fill(l.TimeZoneNote, ("tz", menu.TimeZoneName)));
        tz.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(tz);

        if (s is not null) {
            // The restore label follows the existing stop's scope, not the chip selection, and an
            // everywhere stop is worded as such only on a multi-location menu.
            var restoreLabel = s.Scope == StopScope.Everywhere && menu.MultiLocation ? l.RestoreEverywhere : l.RestoreNow;
            var restore = Ux.Button(restoreLabel, "stop-sheet-restore",
                () => {
                    menu.QuickRestore(menu.FindDish(dish.Id) ?? dish, true);
                    dialog?.RequestClose(false);
                }, ButtonKind.Normal, fullWidth: true);
            restore.HorizontalAlignment = HorizontalAlignment.Stretch;
            restore.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(restore);
        }

        // The only dialog button is Close, and closing that way changes nothing because every
        // action lives in the term and restore buttons. The scroll viewer caps the height at 560
        // so a long sheet stays reachable.
        dialog = new GarvoraDialog { Title = menu.DishTitle(dish), Content = new ScrollViewer { Content = stack, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, PrimaryText = StrX.Close, ShowSecondary = false }.TestId("stop-sheet");
        await GarvoraDialogs.ShowAsync(anchor, dialog);
    }

    /// <summary>Custom price for one dish: a numeric entry prefilled with the current price, live feedback on the
    /// change, and a second press to confirm risky amounts. Returns the new price, or null when cancelled.</summary>
    public static async Task<double?> PriceAsync(FrameworkElement anchor, MenuController menu, DishSummary dish) {
        var l = menu.Labels;
        // Null when the dish has no price; the entry then starts empty and the heading shows the
        // no-price label.
        var old = menu.PriceOf(dish);
        var currency = menu.Currency;
        // Trim drops the trailing space when the currency is empty.
        string Money(double v) => $"{MenuQuick.FormatNumber(v)} {currency}".Trim();

        var input = new TextBox {
            Text = old is { } o ? MenuQuick.FormatNumber(o) : "",
            MinWidth = 200,
            MinHeight = 40,
            FontSize = 18,
            Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } }
        }.TestId("price-input").A11yName(l.PriceTitle);
        var note = Ux.Text("", "Garvora.Text.Body").TestId("price-note");
        note.Margin = new Thickness(0, 6, 0, 0);

        var body = new StackPanel { MinWidth = 300, MaxWidth = 480 };
        body.Children.Add(Ux.Text(menu.DishTitle(dish), "Garvora.Text.Body", bold: true));
        body.Children.Add(Ux.Muted(old is { } now ? MenuLabels.Fill(l.PriceNow, ("old", Money(now))) : l.PriceNoPrice));
        if (menu.PriceIsLocationOnly(dish)) {
            var scopeNote = Ux.Text(MenuLabels.Fill(l.PriceOnlyHere, ("loc", menu.SelectedLocationName)), "Garvora.Text.Body", Warn).TestId("price-scope");
            scopeNote.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(scopeNote);
        }
        var priceRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The currency suffix is docked right so the text box fills the rest of the row; with no
        // currency, the box takes the whole row.
        if (currency.Length > 0) {
            var cur = Ux.Text(currency, "Garvora.Text.Body", null, false, false);
            cur.VerticalAlignment = VerticalAlignment.Center;
            cur.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(cur, Dock.Right);
            priceRow.Children.Add(cur);
        }
        priceRow.Children.Add(input);
        body.Children.Add(priceRow);
        body.Children.Add(note);

        // armed holds the amount that the first save press accepted for confirmation. result is
        // what the sheet returns, and it is set only on the path where the save hook returns true.
        double? armed = null;
        double? result = null;
        var dialog = new GarvoraDialog { Title = l.PriceTitle, Content = body, PrimaryText = StrX.Save, PrimaryTestId = "price-save", SecondaryText = StrX.Cancel }
            .TestId("price-sheet");
        dialog.BeforePrimary = () => {
            // An amount that does not parse, or one equal to the old price, never sets result.
            if (MenuQuick.ParsePrice(input.Text) is not { } newP) return false;
            var risk = MenuQuick.PriceRiskOf(old, newP);
            if (risk.Kind == PriceRiskKind.Unchanged) return false;
            // Warned and large-change amounts need two presses on the same value: the first press
            // records it and relabels the button, and the second passes. The 0.005 tolerance means
            // that arming 12.50 and pressing again with 12.504 counts as the same amount, while
            // editing to 13 arms afresh.
            if (risk.Kind is PriceRiskKind.Warns or PriceRiskKind.NeedsConfirm && !(armed is double a && Math.Abs(a - newP) < 0.005)) {
                armed = newP;
                Refresh();
                return false;
            }
            result = newP;
            return true;
        };

        // Recomputes the note, its colour, the button label and whether saving is enabled from the
        // current text; it runs on start, on each edit and after arming.
        void Refresh() {
            if (MenuQuick.ParsePrice(input.Text) is not { } p) {
                // An empty box shows no message but still disables saving; only non-blank text
                // that fails to parse is called invalid.
                note.Text = input.Text.Trim().Length == 0 ? "" : l.PriceInvalid;
                note.Foreground = Danger;
                dialog.IsPrimaryEnabled = false;
                dialog.PrimaryText = StrX.Save;
                return;
            }
            var risk = MenuQuick.PriceRiskOf(old, p);
            // The confirm label shows only while the armed amount still matches the input.
            var armedNow = armed is double a && Math.Abs(a - p) < 0.005;
            // Saving stays disabled while the amount equals the old price.
            dialog.IsPrimaryEnabled = risk.Kind != PriceRiskKind.Unchanged;
            dialog.PrimaryText = armedNow ? MenuLabels.Fill(l.PriceConfirm, ("new", Money(p))) : StrX.Save;
            switch (risk.Kind) {
                case PriceRiskKind.Unchanged:
                    note.Text = l.PriceSame;
                    note.ClearValue(TextBlock.ForegroundProperty);
                    break;
                // Risk warnings appear only once the amount is armed; before the first press, a
                // risky amount shows the ordinary change line like any other.
                case PriceRiskKind.Warns when armedNow:
                    note.Text = l.PriceZeroWarn;
                    note.Foreground = Warn;
                    break;
                case PriceRiskKind.NeedsConfirm when armedNow:
                    note.Text = MenuLabels.Fill(l.PriceBigWarn, ("pct", Signed(risk.Percent)));
                    note.Foreground = Warn;
                    break;
                default:
                    // The change line needs a positive old price, so with no price or a zero price
                    // the note stays empty. For example, old 10 and new 12 fill old and new with
                    // those numbers and pct with whatever PercentChange returns, signed.
                    note.Text = old is { } o and > 0 ? MenuLabels.Fill(l.PriceChange, ("old", MenuQuick.FormatNumber(o)), ("new", MenuQuick.FormatNumber(p)), ("pct", Signed(MenuQuick.PercentChange(o, p)))) : "";
                    note.ClearValue(TextBlock.ForegroundProperty);
                    break;
            }
        }
        input.TextChanged += (_, _) => Refresh();
        // Focusing and selecting all on load lets typing replace the prefilled price directly.
        input.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        Refresh();
        // A sheet closed any way other than a passing save press yields null, even if an amount
        // had been armed.
        return await GarvoraDialogs.ShowAsync(anchor, dialog) ? result : null;
    }

    /// <summary>
    /// Adds a plus sign to positive percentages only: 15 becomes +15, -8 stays -8 and 0 stays 0.
    /// The invariant culture keeps the minus sign plain.
    /// </summary>
    private static string Signed(int pct) => pct > 0 ? $"+{pct}" : pct.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
