/*
 * Builds two confirmation sheets for bulk menu actions on top of GarvoraDialog. The price sheet
 * keeps a little local state (sign, armed percent, rounding) that its nested functions share.
 * Every edit to the text, a sign chip or a rounding chip clears the armed percent and calls
 * Preview. Preview rebuilds the plan from MenuController and redraws the rows, the warning and the
 * primary button. BeforePrimary recomputes the plan, keeps the dialog open on bad or empty input,
 * and at 30 % or more needs a second press at the same percent. The discard sheet only shows a
 * count and returns whether the primary was chosen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BrareTec.Menu;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Menu;

// The mass updates — sheets only. The arithmetic lives in MenuBulk
// (BrareTec.Core, unit-tested); these just chose, show, and confirm.
internal static class BulkSheets
{
    /// <summary>
    /// Caps the rows drawn; the rest collapse into one BulkMore line, so 20 changed dishes show 12
    /// rows and a count of 8.
    /// </summary>
    private const int PreviewLines = 12;

    private static readonly Brush Warn = Ux.Rgb(0xB45309);
    private static readonly Brush Danger = Ux.Rgb(0xDC2626);

    // The global mark-up/-down — a + / − then %: typing a leading
    // minus, or pressing the chip, flips the sign; plus only rises. A round-to
    // chip makes every landing a whole multiple. Warning at ±30 %: the first
    // apply arms, the second confirms. Result: the plan plus the SIGNED percent.
    public static async Task<(BulkPricePlan Plan, int Percent)?> PriceAsync(
        FrameworkElement anchor, MenuController menu)
    {
        var l = menu.Labels;
        var dishes = menu.BulkDishes();
        var currency = menu.Currency;
        // The default rounding sees only positive prices; OfType<double> drops dishes whose
        // PriceOf gives no value.
        var rounding = MenuBulk.DefaultRounding(dishes
            .Select(menu.PriceOf).OfType<double>().Where(p => p > 0).ToList());

        var dialog = new GarvoraDialog
        {
            Title = MenuLabels.Fill(l.BulkPriceTitle, ("n", dishes.Count)),
            PrimaryText = MenuLabels.Fill(l.BulkApply, ("n", 0)),
            PrimaryTestId = "bulk-price-apply",
            SecondaryText = BusinessStrings.Cancel,
        }.TestId("bulk-price-sheet");

        var roundChips = new WrapPanel();
        // The percent that the first big apply was pressed with, or null. Every edit resets it, so
        // a confirmation never carries over to another percent or rounding.
        int? armed = null;
        bool negative = false;
        ToggleButton? plus = null, minus = null;
        TextBox? input = null;
        StackPanel preview = new() { Margin = new Thickness(0, 10, 0, 0) };
        var warn = Ux.Text("", "Garvora.Text.Body", Warn, false, true).TestId("bulk-warn");
        warn.Margin = new Thickness(0, 6, 0, 0);

        int? Percent()
        {
            // Any leading signs, the typographic minus included, are stripped, and the sign is
            // rebuilt from the chip state alone: "−15" with negative set parses as "-15". Blank
            // text returns null without calling ParsePercent.
            var t = input!.Text.Trim().TrimStart('+', '-', '−');
            return t.Length == 0 ? null : MenuBulk.ParsePercent((negative ? "-" : "") + t);
        }
        string Money(double v) => (MenuQuick.FormatNumber(v) + " " + currency).Trim();
        void Preview()
        {
            preview.Children.Clear();
            var p = Percent();
            if (p is not int n)
            {
                // Blank input shows no warning and only disables apply; text that does not parse
                // shows the invalid message in the danger colour.
                warn.Text = input!.Text.Trim().Length == 0 ? "" : l.BulkPercentInvalid;
                warn.Foreground = Danger;
                dialog.IsPrimaryEnabled = false;
                dialog.PrimaryText = MenuLabels.Fill(l.BulkApply, ("n", 0));
                return;
            }
            var plan = menu.BulkPricePlan(n, rounding);
            foreach (var line in plan.Lines.Take(PreviewLines))
            {
                var name = Ux.Text(menu.DishTitle(line.Dish), "Garvora.Text.Body");
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                var nums = Ux.Text(Money(line.Old) + " → " + Money(line.New), "Garvora.Text.Body");
                nums.Margin = new Thickness(12, 0, 0, 0);
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                // The prices are docked right and added before the name, so the name fills what is
                // left and trims with an ellipsis instead of pushing the prices out.
                DockPanel.SetDock(nums, Dock.Right);
                row.Children.Add(nums);
                row.Children.Add(name);
                preview.Children.Add(row);
            }
            if (plan.Lines.Count > PreviewLines)
                preview.Children.Add(Ux.Muted(MenuLabels.Fill(l.BulkMore, ("n", plan.Lines.Count - PreviewLines))));
            if (plan.SkippedNoPrice > 0)
                preview.Children.Add(Ux.Caption(MenuLabels.Fill(l.BulkSkippedNoPrice, ("n", plan.SkippedNoPrice))));
            if (plan.Lines.Count == 0)
                preview.Children.Add(Ux.Muted(l.BulkNothingChanges));

            // True only once BeforePrimary has armed this exact n; only then do the warning and
            // the button name the signed percent.
            bool confirm = armed is int a && a == n;
            warn.Text = confirm ? MenuLabels.Fill(l.BulkBigWarn, ("pct", MenuBulk.SignedPercent(n))) : "";
            warn.Foreground = Warn;
            // Apply stays disabled when no dish would change.
            dialog.IsPrimaryEnabled = plan.Lines.Count > 0;
            dialog.PrimaryText = confirm
                ? MenuLabels.Fill(l.BulkApplyConfirm, ("pct", MenuBulk.SignedPercent(n)), ("n", plan.Lines.Count))
                : MenuLabels.Fill(l.BulkApply, ("n", plan.Lines.Count));
        }
        void Round()
        {
            roundChips.Children.Clear();
            foreach (var r in PriceRoundings.All)
                roundChips.Children.Add(Ux.Chip(PriceRoundings.Wire(r), rounding == r,
                    "bulk-round-" + PriceRoundings.Wire(r), () => { rounding = r; armed = null; Round(); Preview(); }));
        }
        // Keeps the two sign chips mutually exclusive and mirrors them into negative.
        void Sign(bool neg)
        {
            negative = neg;
            plus!.IsChecked = !neg;
            minus!.IsChecked = neg;
            armed = null;
            Preview();
        }

        input = new TextBox
        {
            MinWidth = 120,
            MinHeight = 40,
            FontSize = 18,
            Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            InputScope = new System.Windows.Input.InputScope
            {
                Names = { new System.Windows.Input.InputScopeName(
                    System.Windows.Input.InputScopeNameValue.Number) },
            },
        }.TestId("bulk-percent").A11yName(l.BulkPercentLabel);

        var content = new StackPanel { MinWidth = 340, MaxWidth = 560 };
        if (menu.MultiLocation)
        {
            var only = Ux.Caption(MenuLabels.Fill(l.BulkOnlyHere, ("loc", menu.SelectedLocationName)));
            only.Margin = new Thickness(0, 0, 0, 6);
            content.Children.Add(only);
        }
        // Plus starts checked to match negative = false.
        plus = Ux.Chip("+", true, "bulk-sign-plus", () => Sign(false));
        minus = Ux.Chip("−", false, "bulk-sign-minus", () => Sign(true));
        var sign = new WrapPanel();
        sign.Children.Add(plus);
        sign.Children.Add(minus);
        var numberRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var pct = Ux.Text("%", "Garvora.Text.Body");
        pct.VerticalAlignment = VerticalAlignment.Center;
        pct.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(sign, Dock.Left);
        DockPanel.SetDock(pct, Dock.Right);
        numberRow.Children.Add(sign);
        numberRow.Children.Add(pct);
        numberRow.Children.Add(input);
        content.Children.Add(Ux.Muted(l.BulkPercentLabel));
        content.Children.Add(numberRow);
        var roundLabel = Ux.Section(l.BulkRoundTo);
        roundLabel.Margin = new Thickness(0, 10, 0, 2);
        content.Children.Add(roundLabel);
        content.Children.Add(roundChips);
        content.Children.Add(warn);
        content.Children.Add(new ScrollViewer { Content = Ux.Group("bulk-preview", preview), MaxHeight = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        (BulkPricePlan Plan, int Percent)? result = null;
        dialog.Content = content;
        dialog.BeforePrimary = () =>
        {
            var p = Percent();
            if (p is not int n) return false;
            var plan = menu.BulkPricePlan(n, rounding);
            if (plan.Lines.Count == 0) return false;
            // At 30 or more either way (-30, 45) the first press only arms and returns false, so
            // the dialog stays open and Preview shows the warning. A second press at the same n
            // stores the result; 29 goes straight through.
            if (Math.Abs(n) >= 30 && armed != n)
            {
                armed = n;
                Preview();
                return false;
            }
            result = (plan, n);
            return true;
        };
        input.TextChanged += (_, _) =>
        {
            // A typed sign switches the mode — same chips, closed loop.
            var t = input.Text.TrimStart();
            // Sign already disarms and refreshes, so return early. The typed sign stays in the
            // box; Percent strips it.
            if (t.StartsWith('-') || t.StartsWith('−')) { Sign(true); return; }
            if (t.StartsWith('+')) { Sign(false); return; }
            armed = null;
            Preview();
        };
        input.Loaded += (_, _) => input.Focus();
        Round();
        Preview();
        // result is set only by BeforePrimary, so a cancelled sheet gives null.
        return await GarvoraDialogs.ShowAsync(anchor, dialog) ? result : null;
    }

    // Discard the queued changes — confirmed before acting.
    public static async Task<bool> DiscardOutboxAsync(FrameworkElement anchor, MenuController menu, int n)
    {
        var l = menu.Labels;
        // n only fills the message text; nothing else here depends on it.
        var dialog = new GarvoraDialog
        {
            Title = l.QueuedDiscard,
            Content = GarvoraDialogs.Message(MenuLabels.Fill(l.QueuedDiscardConfirm, ("n", n))),
            PrimaryText = l.QueuedDiscard,
            PrimaryTestId = "outbox-discard-confirm",
            SecondaryText = BusinessStrings.Cancel,
        };
        return await GarvoraDialogs.ShowAsync(anchor, dialog);
    }
}
