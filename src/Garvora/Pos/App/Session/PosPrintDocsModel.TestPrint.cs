/*
 * Runs a test print of the drawer's document: it builds a marked copy of the demo sample, marks
 * the drawer busy, picks one of three print delegates, then maps the returned outcome onto the
 * drawer's banner and busy state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Print;
using Garvora.Pos.Print;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Model behind the settings drawer of one POS print document.
/// </summary>
public sealed partial class PosPrintDocsModel
{
    /// <summary>
    /// Test print: prints the document's demo sample with a test-print header
    /// line and without opening the cash drawer. It goes through the fiscal
    /// printer when one is selected, otherwise through the device role's
    /// printer or the slip path. The outcome is reported in the banner.
    /// Returns <see langword="null"/> when no printer location or sample is
    /// available. Any other failure except cancellation comes back as a
    /// failed outcome.
    /// </summary>
    /// <param name="ct">Cancellation token forwarded to the print delegates.</param>
    public async Task<PrecheckOutcome> TestPrintAsync(CancellationToken ct)
    {
        var t = _p.Location();
        // Both a printer location and a sample are required; without either, nothing is printed
        // and the drawer state is left untouched.
        if (t is null || Sample() is not { } d)
        {
            return null;
        }
        // The header line goes first, ahead of the sample's own lines, and the drawer flag is
        // forced off whatever the sample says.
        var demo = d with
        {
            Lines =
            [
                new PrintLine(
                    Text: $"*** {Texts.TestPrint} ***",
                    Justify: "center",
                    Bold: true),
                .. d.Lines,
            ],
            OpenDrawer = false,
        };
        // The busy flag is committed before the print starts, so the drawer
        // reflects it on its very first render — not only on the last one.
        Set(_ui with { Busy = true, Banner = null, BannerText = null });
        // When the current kind has no definition, the role is null, so the role delegate is
        // skipped.
        var role = Def(_ui.Kind)?.Role;
        PrecheckOutcome outcome;
        try
        {
            // The fiscal side is used only when a fiscal printer is selected;
            // otherwise the role's printer, or the slip path for the receipt.
            FiscalPrintTarget? fiscal = FiscalSelected();
            // A receipt_printer role or a missing role delegate falls through to TestPrint, which
            // gets the intent derived from the kind.
            outcome = fiscal is not null && _p.TestPrintFiscal is not null
                ? await _p.TestPrintFiscal(t, demo, _ui.Kind, fiscal, ct).ConfigureAwait(false)
                : !string.IsNullOrEmpty(role) && role != "receipt_printer" && _p.TestPrintByRole is not null
                    ? await _p.TestPrintByRole(t, demo, TestTarget(), role, ct)
                          .ConfigureAwait(false)
                    : await _p.TestPrint(t, demo, TestTarget(),
                          TestIntent(_ui.Kind), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here; any other exception becomes a failed outcome
            // carrying the exception's message.
            outcome = new PrecheckOutcome.Failed(ex.Message, InnerSlip: true);
        }
        catch (OperationCanceledException)
        {
            Set(_ui with { Busy = false });
            throw;
        }

        var state = _ui with { Busy = false };
        // Printed and Fiscal count as success, Queued as queued, and every other outcome as
        // failure.
        state.Banner = outcome is PrecheckOutcome.Printed
            or PrecheckOutcome.Fiscal
            ? PrintDocsBanner.TestOk
            : outcome is PrecheckOutcome.Queued
                ? PrintDocsBanner.TestQueued
                : PrintDocsBanner.TestFailed;
        // Only a failed outcome supplies banner text; every other outcome clears it.
        state.BannerText = outcome is PrecheckOutcome.Failed f
            ? f.Reason : null;
        Set(state);
        return outcome;
    }
}
