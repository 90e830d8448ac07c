/*
 * Draws the window's bottom bar from the Frame made by Build. On the right are the action buttons:
 * a paid redo when a result is shown, and the model's primary action, which is sent to RunPrimary.
 * On the left are the state message, job stage with elapsed time, the price line, a top-up note
 * and the applied mark with undo. ActionLabel and PriceLine turn quote and job prices into button
 * and price text, and StateMessage fills the state label with amounts.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BrareTec.Images;
using BrareTec.PhotoEnhance;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.PhotoEnhance;

internal sealed partial class PhotoEnhanceScreen
{
    // ---------------------------------------------------------------- footer

    UIElement Footer(Frame f)
    {
        var u = f.U;
        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 10, 20, 14),
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");

        var dock = new DockPanel { LastChildFill = true };
        var primary = Ux.Row();
        primary.VerticalAlignment = VerticalAlignment.Center;
        // The paid redo appears only in the result state when a result version exists. It is
        // disabled while an apply or a start is in progress.
        if (f.Model.State == "result" && f.Result != null)
        {
            var redo = Ux.Button(ActionLabel("redo_paid", f), PhotoEnhanceContract.Element.Action("redo_paid"), () =>
            {
                ResetSelection();
                _ = _session.RedoPaidAsync();
            }, ButtonKind.Normal, !u.Applying && !u.Starting);
            redo.Margin = new Thickness(0, 0, 8, 0);
            primary.Children.Add(redo);
        }
        var p = f.Model.Primary;
        // A top-up action is hidden when no top-up callback was given; in that case a text note is
        // shown instead further down.
        if (p != null && (p.Action != "topup" || _onTopup != null))
        {
            // While an apply runs, the button shows the loading text and is disabled. The model
            // can also disable it.
            var go = Ux.Button(u.Applying ? _s.Loading : ActionLabel(p.Action, f), PhotoEnhanceContract.Element.Action(p.Action), () => RunPrimary(p),
                ButtonKind.Primary, !p.Disabled && !u.Applying && !u.Starting);
            go.MinWidth = 200;
            go.MinHeight = Ux.Touch;
            primary.Children.Add(go);
        }
        else if (f.Model.State == "starting")
        {
            // Пока задание запускается — неактивная кнопка запуска.
            primary.Children.Add(Ux.Button(_s.Starting, PhotoEnhanceContract.Element.Action("run"), () => { }, ButtonKind.Primary, false));
        }
        // Docked right and added before the side stack, so the text takes the remaining width.
        DockPanel.SetDock(primary, Dock.Right);
        dock.Children.Add(primary);

        var side = new StackPanel();
        side.VerticalAlignment = VerticalAlignment.Center;
        side.Margin = new Thickness(0, 0, 16, 0);
        var message = StateMessage(f);
        // Each state gets its own test id suffix, for example photo-enhance-state-error.
        if (message.Length > 0)
            side.Children.Add(Ux.Text(message, "Garvora.Text.Body", null, false, true).TestId("photo-enhance-state-" + f.Model.State));
        // Stage and elapsed time are recomputed from f.Now on each timer-driven rebuild.
        if (f.Model.Running && f.U.Job is { } job)
            side.Children.Add(Ux.Muted(
                PhotoEnhanceLabels.JobStage(PhotoEnhanceJobFacts.Stage(job.State), _s)
                + " · " + PhotoEnhanceTexts.Fill(_s.Elapsed, ("time", PhotoEnhanceMoneyFormat.Elapsed(job.CreatedAt, f.Now)))));
        if (PriceLine(f) is { } line)
            side.Children.Add(line);
        if (p?.Action == "topup" && _onTopup == null)
            side.Children.Add(Ux.Muted(_s.TopupWeb));
        // The applied mark and undo stay after an apply until a job starts running.
        if (u.LastApply != null && !f.Model.Running)
        {
            // После применения: галочка и «Отменить».
            var done = Ux.Text("✓ " + _s.Applied, "Garvora.Text.Body", Ux.Rgb(0x15803D, 1), false, true);
            done.VerticalAlignment = VerticalAlignment.Center;
            var undo = Link(_s.Undo, "photo-enhance-undo", () => { _ = _session.UndoApplyAsync(); });
            undo.Margin = new Thickness(12, 0, 0, 0);
            side.Children.Add(Ux.Row(done, undo));
        }
        dock.Children.Add(side);
        border.Child = dock;
        return border;
    }

    UIElement? PriceLine(Frame f)
    {
        var u = f.U;
        // Price text is shown only in the ready state.
        if (f.Model.State != "ready")
            return null;
        string text;
        // Checked in order: while quoting, a counting text; with no quote, nothing; a
        // free-background quote, the remaining and total allowance, such as 2 and 3; a zero price,
        // the word Free with a capital first letter; otherwise the formatted price.
        if (u.Quoting)
            text = _s.PriceCounting;
        else if (u.Quote is not { } quote)
            return null;
        else if (quote.Price.FreeBackground)
            text = PhotoEnhanceTexts.Fill(_s.PriceFreeBackground, ("left", (u.Caps?.FreeBackground.Left ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)), ("total", (u.Caps?.FreeBackground.Total ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        else if (f.FreeQuote)
            text = char.ToUpperInvariant(_s.Free[0]) + _s.Free[1..];
        else if (f.Price != null)
            text = PhotoEnhanceTexts.Fill(_s.PriceBefore, ("price", f.Price.Full));
        else
            return null;
        return Ux.Muted(text).TestId("photo-enhance-price");
    }

    /// <summary>
    /// Подпись кнопки действия с суммой: для запуска — по котировке, для повторов — по сумме задания.
    /// </summary>
    string ActionLabel(string action, Frame f)
    {
        var label = PhotoEnhanceLabels.Action(action, _locale);
        if (action == "run")
        {
            // Одна бесплатная операция — кнопка называется по ней.
            var ops = f.U.Draft.Ops;
            // When the draft has exactly one operation and the contract bills it as free, the
            // button is named after that operation instead of showing a price.
            if (ops.Count == 1 && PhotoEnhanceContractData.Operation(ops[0])?.Billing == "free")
                return PhotoEnhanceLabels.Op(ops[0], _locale);
            // Without a price, the placeholder is removed from the label rather than left blank.
            if (f.Price == null)
                return PhotoEnhanceTexts.DropPrice(label);
            return PhotoEnhanceTexts.Fill(label, ("price", f.FreeQuote ? _s.Free : f.Price.Main));
        }
        if (action is "retry_paid" or "redo_paid")
        {
            // Retries and redos show the job's price if it has one, and fall back to the current
            // quote.
            var total = f.JobPrice ?? f.Price;
            return total != null ? PhotoEnhanceTexts.Fill(label, ("price", total.Main)) : PhotoEnhanceTexts.DropPrice(label);
        }
        return label;
    }

    string StateMessage(Frame f)
    {
        var state = f.Model.State;
        // These states have fixed messages, and ready has none; the price line covers it.
        if (state == "version")
            return _s.VersionFree;
        if (state == "frame_only")
            return _s.FrameOnly;
        if (state == "ready")
            return "";
        string Label()
        {
            // For error and unavailable, a label for the specific error code is used when one
            // exists; otherwise the generic state label is used.
            if ((state == "error" || state == "unavailable") && f.View.Code is { } code && PhotoEnhanceLabels.Error(code, _locale) is { } specific)
                return specific;
            return PhotoEnhanceLabels.State(state, _locale);
        }
        var label = Label();
        switch (state)
        {
            case "result":
                // A result with no formatted charge reads as free.
                return PhotoEnhanceTexts.Fill(label, ("price", PhotoEnhanceMoneyFormat.Format(f.U.Job?.Price.Charged, _locale)?.Full ?? _s.Free));
            case "insufficient_funds":
            {
                var need = PhotoEnhanceMoneyFormat.Format(f.U.Quote?.Price.Shown, _locale);
                var balance = PhotoEnhanceMoneyFormat.Format(f.U.Caps?.Balance, _locale);
                // Amounts use the USD text when formatting provides it, otherwise the main text. A
                // missing amount becomes an empty string.
                return PhotoEnhanceTexts.Fill(label, ("need", need == null ? "" : need.Usd ?? need.Main), ("balance", balance == null ? "" : balance.Usd ?? balance.Main));
            }
            default:
                return label;
        }
    }
}
