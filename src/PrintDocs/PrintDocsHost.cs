/*
 * Builds a PrintDocsAdmin from the session, location, optional socket client and hardware relay.
 * Most ports are delegates, so manager rights, locale, socket state and the brand bucket are read
 * whenever the admin asks, not when it is created. Bill paper labels and POS texts instead use the
 * language read once in Create.
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Garvora.Auth.Session;
using BrareTec.Locations;
using BrareTec.Session;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;
using Garvora.Pos;
using Garvora.Pos.Taking;
using Garvora.UI.Localization;

namespace BrareTec.PrintDocs;

public static class PrintDocsHost
{
    /// <summary>
    /// Shared by every admin this host creates; it is loaded from the named resource in this
    /// assembly.
    /// </summary>
    static readonly GarvoraStringTable PosStrings =
        new(typeof(PrintDocsHost).Assembly, "Garvora.Pos.App.Strings.PosAppStrings", "pos");

    public static PrintDocsAdmin Create(BusinessSession s, LocationInfo loc,
        GarvoraWebSocketClient? ws, IHardwareCommands relay)
    {
        var sessions = s.Auth.Sessions;
        // Each staff call looks up the brand's API base and the current ID token again, so a brand
        // or token change needs no new client.
        var staff = new StaffApi(s.Auth.Http,
            async ct => (await sessions.BrandAsync(ct).ConfigureAwait(false)).ApiBase,
            sessions.CurrentIdTokenAsync);
        // Read once: Paper and Text keep this language for the life of the admin, while Locale
        // follows s.Locale.
        var lang = GarvoraLanguage.Current;
        // Without a socket client, SendFrame is null and RelayConnected is always false; with one,
        // RelayConnected is true only while its state is Connected.
        return new PrintDocsAdmin(new PrintDocsAdminPorts
        {
            LocationId = loc.Id,
            LocationName = loc.DisplayName,
            Vertical = loc.BusinessType,
            Currency = loc.Currency,
            Storage = s.Auth.Storage,
            // The bridge's templates live in the customer bucket, never
            // the connectivity default.
            Bucket = () => sessions.Brand.DataBucket,
            OwnerId = sessions.CurrentOwnerIdAsync,
            DataDir = s.Layout.Root,
            SendFrame = ws == null ? null : (frame, ct) => ws.SendTextAsync(frame, ct),
            BridgeAccount = async ct => await staff.GetAsync("/bridge/account", ct).ConfigureAwait(false),
            Relay = relay,
            RelayConnected = () => ws is { State: WsState.Connected },
            CanEdit = () => s.IsManager,
            // The paper follows the staff's language, not the OS culture.
            Locale = () => s.Locale,
            Paper = () => Paper(lang),
            Text = new PosText(k => PosStrings.Get(k, lang)),
            Log = m => s.Log.Info("print-docs", m),
        });
    }

    /// <summary>
    /// The arguments are positional, so their order must match the PrecheckText constructor; the
    /// last one comes from the routing texts for the same language.
    /// </summary>
    static PrecheckText Paper(string lang)
    {
        string T(string key) => PosStrings.Get(key, lang);
        return new PrecheckText(
            T("BillPaperTitle"), T("BillOrderLabel"), T("BillTableLabel"),
            T("BillPaperDate"), T("BillSubtotal"), T("BillDiscount"),
            T("BillServiceFee"), T("BillDeliveryFee"), T("BillTip"),
            T("BillTotal"), T("BillPaperNotFiscal"),
            T("BillReasonNoPrinter"), T("BillReasonRegisterNoText"),
            T("BillReasonNoBridge"), T("BillReasonOffline"),
            T("BillPackagingFee"), PosPrintRoutingTexts.For(lang).TargetMissing);
    }
}
