/*
 * Extends the print documents tab model with banner choice, logo image upload, fiscal and device
 * targets for test prints, the settings patch builder and the page layout dialog. Most members
 * read fresh state on each call through _p (location, file, locale, clock) and _ui, a record that
 * is replaced through Set or with expressions, so results follow whatever scope and kind are
 * current. Actions that write to storage pass UnlockAsync first, mark the state busy and turn host
 * exceptions other than cancellation into a banner. LoadKktsAsync caches the KKT list in _kkts,
 * and FiscalWidth and FiscalWarning read it. Dialog edits change SheetDraft through EditSheet,
 * while the previews read the sheet resolved over CandidateFile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

// Banners, logo images, fiscal targets, the patch diff and the sheet dialog of the print documents tab.

public sealed partial class PosPrintDocsModel
{
    // ── Banner machinery: here, once, so panels never repeat it ─────────────

    /// <summary>The banner to show. A Denied or NoFile banner gives way to a visible notice.</summary>
    public PrintDocsBanner? VisibleBanner()
    {
        // Any banner other than Denied or NoFile, including no banner, is returned as is.
        if (_ui.Banner is not (PrintDocsBanner.Denied or PrintDocsBanner.NoFile))
            return _ui.Banner;
        // A Denied or NoFile banner is hidden whenever Notice returns something, so the notice
        // takes its place; with no notice the banner still shows.
        return Notice() is null ? _ui.Banner : null;
    }

    /// <summary>Drop the local file, then reload the current kind at the same level. Returns false
    /// when there is no location or discard port, the unlock is refused or the discard fails
    /// (the Failed banner then shows).</summary>
    public async Task<bool> DiscardLocalAsync(CancellationToken ct = default)
    {
        // Both the location and the discard port are required; without either the method returns
        // before any state or banner changes.
        var loc = _p.Location();
        var discard = _p.Discard;
        if (loc is null || discard is null)
            return false;
        // Unlock comes before any state change, so a refused unlock leaves the busy flag and the
        // banner untouched.
        if (!await UnlockAsync().ConfigureAwait(false))
            return false;
        // The old banner and its text are cleared up front so no stale message sits beside the
        // busy state.
        Set(_ui with { Busy = true, Banner = null, BannerText = null });
        // Cancellation ends busy and propagates to the caller instead of becoming the Failed
        // banner; any other exception ends busy and shows Failed.
        try { await discard(loc, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { Set(_ui with { Busy = false }); throw; }
        catch (Exception) { Set(_ui with { Busy = false, Banner = PrintDocsBanner.Failed }); return false; }
        // The reload starts from the non-busy state; with no current kind there is nothing to
        // reload, and only busy is cleared.
        var reloaded = _ui with { Busy = false };
        // Keep the level when reloading.
        Set(reloaded.Kind is { } k ? Load(reloaded, k, reloaded.Level) : reloaded);
        return true;
    }

    // ── Printer image (printDocs.logo) ─────────────

    /// <summary>The images of the printDocs section: id and display name (the id when unnamed).</summary>
    public IReadOnlyList<(string Id, string Name)> Images()
    {
        var loc = _p.Location();
        if (loc is null) return Array.Empty<(string, string)>();
        // Without a location the list is empty; the section is sanitized first, so only the
        // entries Sanitize keeps are listed.
        var section = PosPrintDocs.Sanitize(_p.File(loc)["printDocs"]);
        // A null name falls back to the key, so an unnamed img_11 lists as (img_11, img_11).
        return section is null ? Array.Empty<(string, string)>()
            : section.Images.Select(p => (p.Key, p.Value.Name ?? p.Key)).ToList();
    }

    /// <summary>Does the effective chain name an image for the printer logo.</summary>
    public bool HasLogo
    {
        get
        {
            var loc = _p.Location();
            // Resolves the "logo" slot over the location's file with a null context; a missing
            // location counts as no logo.
            return loc is not null && PosPrintDocResolver.Image("logo",
                _p.File(loc), null) is not null;
        }
    }

    /// <summary>The logo width limit in dots: the catalog's absolute cap, additionally hard-capped
    /// by the paper width of the scope's printer (58 mm = 384, anything else = 576).</summary>
    public int ImageDots()
        => Math.Min(Catalog.Limits.ImageW, PreviewMm() == 58 ? 384 : 576);

    /// <summary>Prepare an image from its grayscale plane, save it into the printDocs section and
    /// reference it as the top or bottom logo of the current scope.
    ///
    /// Returns false with the matching banner when the image limit is reached, the preparation
    /// fails or the save is refused; otherwise the image is referenced and a save result other
    /// than a plain save shows its banner.</summary>
    public async Task<bool> PutImageAsync(int width, int height, byte[] gray,
        string name, bool bottom, CancellationToken ct = default)
    {
        // An upload needs both a current kind and a location, because the new image is referenced
        // from the current scope.
        var loc = _ui.Kind is null ? null : _p.Location();
        if (loc is null) return false;
        if (!await UnlockAsync().ConfigureAwait(false)) return false;

        // The count covers the images already stored, so with a limit of 8 and 8 stored images the
        // next upload is refused; this check runs after the unlock.
        if (Images().Count >= Catalog.Limits.Images)
        {
            Set(_ui with { Banner = PrintDocsBanner.ImageLimit });
            return false;
        }

        // Preparation receives the dot limit from ImageDots, so a 58 mm scope never gets an image
        // wider than 384 dots; null means the image could not be prepared.
        var prepared = PosPrintDocsImagePrep.Prepare(width, height, gray, ImageDots(), name);
        if (prepared is null)
        {
            Set(_ui with { Banner = PrintDocsBanner.ImageFailed });
            return false;
        }

        // The id only has to differ from the ids already in the section; it is chosen before busy
        // is set.
        var id = NewImageId();
        Set(_ui with { Busy = true, Banner = null });
        PrintDocsSave save;
        try { save = await _p.Save(loc, new PrintDocsEdit.Image(id, prepared), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { Set(_ui with { Busy = false }); throw; }
        catch (Exception) { save = new PrintDocsSave(PrintDocsSaveKind.Failed); }
        // Only a Write or Failed result stops here with ImageFailed and leaves the image
        // unreferenced; every other result goes on to reference the new id.
        if (save.Kind is PrintDocsSaveKind.Write or PrintDocsSaveKind.Failed)
        {
            Set(_ui with { Busy = false, Banner = PrintDocsBanner.ImageFailed });
            return false;
        }

        // Busy is cleared before SetImage, so the reference is made on the non-busy state.
        _ui = _ui with { Busy = false };
        SetImage(bottom, id);
        // None and Saved are the quiet outcomes; any other kind shows the banner that BannerOf
        // maps it to, after the reference is already set.
        if (save.Kind is not PrintDocsSaveKind.None and not PrintDocsSaveKind.Saved)
            Set(_ui with { Banner = BannerOf(save.Kind) });
        return true;
    }

    string NewImageId()
    {
        // "img_" + base36 of the clock, numbered from 2 on when the id is taken
        var n = _p.Now().ToUnixTimeMilliseconds() % 2_000_000_000L;
        var sb = "";
        do
        {
            // Digits are prepended, which puts the most significant digit first: for 37, 37 % 36 =
            // 1, then 1 % 36 = 1, giving "11". A value of 0 still yields "0" because the loop body
            // runs once.
            sb = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(n % 36)] + sb;
            n /= 36;
        } while (n > 0);
        var id = "img_" + sb;
        var taken = Images().Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        // The counter is appended without a separator: if img_11 is taken, the next tries are
        // img_112, img_113 and so on, compared ordinally.
        for (var k = 2; taken.Contains(id); k++) id = "img_" + sb + k.ToString(CultureInfo.InvariantCulture);
        return id;
    }

    // ── Fiscal test print ──────────────────────────

    /// <summary>The fixed fiscal print texts for the current locale.</summary>
    public FiscalPrintTexts FiscalTexts => FiscalPrintTexts.Of(_p.Locale());

    // ── Device printer and the fiscal target ─

    /// <summary>Does the current kind allow a fiscal printer.</summary>
    public bool FiscalAllowed()
    {
        // Def of a null or unknown kind gives null, which counts as not allowed.
        var d = Def(_ui.Kind);
        return d is not null && d.FiscalAllowed;
    }

    /// <summary>All KKT devices of the location, or null while no list was loaded yet.</summary>
    public IReadOnlyList<FiscalKkt> Kkts => _kkts;

    /// <summary>Whether the list came from the local node.</summary>
    public bool KktsLocal => _kktsLocal;

    /// <summary>Load the KKT list once, or again with force. A host failure gives an empty list;
    /// Changed fires after each finished attempt.</summary>
    public async Task LoadKktsAsync(CancellationToken ct = default, bool force = false)
    {
        var ports = _p.Kkts;
        var loc = _p.Location();
        // Returns while a load is running, or while a list is cached and force is off; with no
        // port or location it returns without firing Changed.
        if (ports is null || loc is null || _kktsLoading || (_kkts is not null && !force)) return;
        _kktsLoading = true;
        try
        {
            // The port supplies both the list and whether it came from the local node, and both
            // fields are replaced together.
            var (list, local) = await ports(loc, ct).ConfigureAwait(false);
            _kkts = list; _kktsLocal = local;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { _kkts = Array.Empty<FiscalKkt>(); _kktsLocal = false; }
        finally { _kktsLoading = false; }
        // Reached only after a success or a handled failure; cancellation rethrows above, so
        // Changed does not fire and the cached list stays as it was.
        Changed?.Invoke();
    }

    /// <summary>The current scope's printer as the fiscal target, or null when it is not fiscal.</summary>
    public FiscalPrintTarget FiscalSelected()
    {
        // Only an effective printer whose mode is exactly "fiscal" counts, and only when the kind
        // allows fiscal printing.
        if (!FiscalAllowed() || Effective()?.Printer is not { Mode: "fiscal" } f) return null;
        return new FiscalPrintTarget(f.DeviceId, f.BridgeId, f.Name);
    }

    /// <summary>A fiscal printer record without a device, or for a given KKT.</summary>
    public static PrintDocPrinter FiscalHere => new("fiscal", null, null, null, null);
    /// <summary>
    /// Copies the device id, bridge id and name from the KKT; the fourth field stays null, as in
    /// FiscalHere.
    /// </summary>
    public static PrintDocPrinter FiscalOf(FiscalKkt k) => new("fiscal", k.DeviceId, k.BridgeId, null, k.Name);

    /// <summary>The KKT by device id; without an id, the first that prints text, else the first.</summary>
    FiscalKkt KktFor(FiscalPrintTarget t) => _kkts is not { } list ? null
        : t.DeviceId is { } id ? list.FirstOrDefault(k => k.DeviceId == id)
        : list.FirstOrDefault(k => k.NonFiscalText == true) ?? list.FirstOrDefault();

    /// <summary>Receipt width of a fiscal target for the preview: the device's width (16..64),
    /// else 32.</summary>
    public int FiscalWidth(FiscalPrintTarget t) => KktFor(t)?.Width is int w && w is >= 16 and <= 64 ? w : 32;

    /// <summary>The fiscal printing warning next to the check button.</summary>
    public string FiscalWarning()
    {
        // No warning is given until a fiscal target is selected and the KKT list has loaded.
        var sel = FiscalSelected();
        if (sel is null || _kkts is null) return null;
        var t = FiscalTexts;
        // KktFor matches by device id; without an id it picks the first KKT with NonFiscalText
        // true, else the first in the list.
        var k = KktFor(sel);
        if (k is null) return t.NoKktHere;
        // Capability reasons are given only for a list from the local node; a remote list gives no
        // warning once a KKT is found.
        if (!_kktsLocal) return null;
        // A null capability maps to the old bridge reason, false maps to the no-text reason and
        // true gives no warning.
        return k.NonFiscalText switch
        {
            null => t.ReasonBridgeOld,
            false => t.ReasonNoText,
            _ => null
        };
    }

    /// <summary>Where the test print goes: the scope's device printer when one is set, else the
    /// location's device printer for receipt printer kinds, else null.</summary>
    public PrinterTarget TestTarget()
    {
        var loc = _p.Location();
        if (loc is null) return null;
        var own = Effective()?.Printer;
        // A device printer counts only with a non-empty device id; device mode without an id falls
        // through to the location's printer.
        if (own is { Mode: "device", DeviceId.Length: > 0 })
            return new PrinterTarget(own.DeviceId, own.BridgeId, own.Name);
        // The location's device printer is a fallback only for kinds whose definition has the
        // receipt_printer role.
        if (Def(_ui.Kind)?.Role != "receipt_printer") return null;
        return _p.DevicePrinter(loc);
    }

    /// <summary>The test print's intent name: "precheck" for the precheck and guest memo kinds,
    /// otherwise null.</summary>
    public static string TestIntent(string kind)
        => kind is "pos.precheck" or "pos.guest-memo" ? "precheck" : null;

    // ── What this tab persists (pure, unit-testable) ────────────────────────

    /// <summary>The nested patch from old to new: unchanged keys are left out, a changed object
    /// present on both sides is diffed recursively unless it is written whole, any other change
    /// is the new value, and a removed key is null.</summary>
    public static JsonObject Diff(JsonObject old, JsonObject @new)
    {
        var patch = new JsonObject();
        // Keys from both sides are visited once each, so both added and removed keys are seen.
        foreach (var key in old.Select(p => p.Key).Concat(@new.Select(p => p.Key)).Distinct())
        {
            var o = old[key];
            var n = @new[key];
            // DeepEquals compares structure, so an equal object built separately does not count as
            // a change.
            if (JsonNode.DeepEquals(o, n)) continue;
            // Example: old {a:1,b:{x:1,y:2}} and new {b:{x:1,y:3},c:2} give {a:null,b:{y:3},c:2};
            // a key listed in Whole would carry its full new object instead. Values are cloned
            // because a JsonNode can have only one parent.
            patch[key] = n is JsonObject no && o is JsonObject oo && !Whole.Contains(key)
                ? Diff(oo, no)
                : n?.DeepClone();
        }
        return patch;
    }

    /// <summary>The stored members of one kind at one level (location, workspace or device):
    /// label, enabled and copies for a label kind, paper, sheet and label otherwise.</summary>
    internal static JsonObject RawSheet(JsonObject file, string kind, PrintDocLevel level, string workspaceId, string deviceId)
    {
        // A missing or non-object printDocs section gives an empty result rather than an error.
        var section = file["printDocs"] as JsonObject;
        // Any level other than Global and Workspace reads the byDevice branch; a null workspace or
        // device id gives no docs.
        var docs = level switch
        {
            PrintDocLevel.Global => section?["docs"],
            PrintDocLevel.Workspace => workspaceId is null ? null : section?["byWorkspace"]?[workspaceId]?["docs"],
            _ => deviceId is null ? null : section?["byDevice"]?[deviceId]?["docs"]
        };
        var raw = new JsonObject();
        if (docs?[kind] is JsonObject doc)
        {
            // Label kinds keep label, enabled and copies, and other kinds keep paper, sheet and
            // label; absent members are not copied.
            foreach (var key in IsLabelKind(kind) ? new[] { "label", "enabled", "copies" } : new[] { "paper", "sheet", "label" })
            {
                // Members are cloned, so the result can be edited or attached elsewhere without
                // changing the file.
                if (doc[key] is { } v) raw[key] = v.DeepClone();
            }
        }
        return raw;
    }

    /// <summary>Copies every member of the sheet payload into the settings.</summary>
    internal static JsonObject WithSheet(JsonObject settings, JsonObject sheet)
    {
        // Settings keys that the sheet lacks are kept, and a sheet member holding null overwrites
        // with null; the settings object is changed in place and returned.
        foreach (var (key, value) in sheet)
            settings[key] = value?.DeepClone();
        return settings;
    }

    /// <summary>
    /// Returns null for anything but a string value, including numbers and objects.
    /// </summary>
    static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static bool? Bool(JsonNode n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    static int? Int(JsonNode n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        // A non-integer number is rounded with Math.Round's default to-even rule, so 12.5 gives 12
        // and 13.5 gives 14; non-numbers give null.
        return v.TryGetValue<double>(out var d) ? (int)Math.Round(d) : null;
    }

    string VerticalHere()
    {
        var loc = _p.Location();
        // Null without a location; callers pass it on as the vertical for the sheet variant
        // lookup.
        return loc is null ? null : _p.Vertical(loc);
    }

    // ── Sheet dialog ────────────────────────

    /// <summary>Whether the paper switch is shown: the switch is on and the current kind has a
    /// variant for the location's vertical.</summary>
    public bool SheetChoiceShown => PosSheetSwitch.On && _ui.Kind is { } k
        && Garvora.Pos.Print.PosPrintDocsSheet.VariantFor(k, VerticalHere(), null) is not null;

    /// <summary>The resolved sheet of the current kind over the candidate file, for the current
    /// workspace and device.</summary>
    public JsonObject SheetResolved()
    {
        // With no current kind nothing is resolved, and every preview accessor built on this
        // method sees null.
        if (_ui.Kind is not { } kind) return null;
        var workspace = _p.Workspace();
        // The workspace's first item is used as its id, and resolution runs over the file
        // CandidateFile returns rather than the stored file.
        return Garvora.Pos.Print.PosPrintDocsSheet.Resolve(kind, CandidateFile(),
            new PrintDocResolveContext(workspace?.Item1, _p.DeviceId(), null, null),
            VerticalHere(), null);
    }

    /// <summary>The page choice: "sheet" when the switch is shown and the resolved paper is
    /// "sheet", otherwise "tape".</summary>
    public string PaperChoice => SheetChoiceShown && Str(SheetResolved()?["paper"]) == "sheet"
        ? "sheet" : "tape";

    /// <summary>Whether the page preview is shown.</summary>
    public bool SheetShown => SheetChoiceShown && PaperChoice == "sheet";

    /// <summary>The resolved effective value of one sheet field (catalog default when absent).</summary>
    public JsonNode SheetValue(string key)
        => (SheetResolved()?["effective"]?["sheet"] as JsonObject)?[key]
            ?? Garvora.Pos.Print.PosPrintDocsSheet.Cat.Defaults[key];

    /// <summary>The dialog draft of one sheet field (absent = inherited).</summary>
    public JsonNode SheetDraftValue(string key) => (_ui.SheetDraft["sheet"] as JsonObject)?[key];

    /// <summary>The source that gave one sheet field its value.</summary>
    public string SheetSource(string path) => Str(
        (SheetResolved()?["provenance"] as JsonObject)?[path]);

    /// <summary>One dialog edit of the draft payload. No current kind = nothing to edit. A "sheet"
    /// object left empty is dropped, so a draft configured back to all-defaults writes no empty
    /// "sheet" key.</summary>
    void EditSheet(Action<JsonObject> change)
    {
        if (_ui.Kind is null) return;
        // The draft is cloned, changed and set as a new record, so the previous state's draft is
        // never mutated; each edit also clears the banner.
        var payload = (JsonObject)_ui.SheetDraft.DeepClone();
        change(payload);
        // Example: removing the last sheet field from {paper:"sheet",sheet:{size:"A5"}} leaves
        // {paper:"sheet"}.
        if (payload["sheet"] is JsonObject s && s.Count == 0) payload.Remove("sheet");
        Set(_ui with { SheetDraft = payload, Banner = null, BannerText = null });
    }

    /// <summary>
    /// Returns the draft's sheet object, creating and attaching an empty one when it is absent or
    /// not an object.
    /// </summary>
    static JsonObject SheetOf(JsonObject d)
        => d["sheet"] as JsonObject ?? (JsonObject)(d["sheet"] = new JsonObject());

    /// <summary>Sets the draft paper choice; null removes it. Values outside the catalog's
    /// vocabulary are ignored.</summary>
    public void SetPaperChoice(string paper)
    {
        // The vocabulary name is the parameter's name, "paper"; a value outside that vocabulary is
        // dropped silently, with no banner.
        if (paper is not null && !SheetEnum(nameof(paper)).Contains(paper)) return;
        EditSheet(d =>
        {
            // Paper sits at the draft's top level, beside sheet rather than inside it.
            if (paper is null) d.Remove("paper"); else d["paper"] = paper;
        });
    }

    /// <summary>A per-document sheet field; null removes the draft value (inherit). Unknown
    /// keys, and size or orientation values outside the vocabularies, are rejected.</summary>
    public void SetSheetField(string key, JsonNode value)
    {
        // Keys outside these four cases match no branch and do nothing.
        switch (key)
        {
            case "size" or "orientation" or "logo" or "requisites":
                // Only size and orientation are checked against their vocabularies; logo and
                // requisites accept any value.
                if (value is not null && (key is "size" or "orientation")
                    && !SheetEnum(key).Contains(Str(value) ?? "")) return;
                EditSheet(d =>
                {
                    var s = SheetOf(d);
                    if (value is null) s.Remove(key);
                    else s[key] = value.DeepClone();
                });
                break;
        }
    }

    /// <summary>One margin in mm, clamped to the catalog's margin limits; null = inherit.</summary>
    public void SetSheetMargin(string side, int? mm)
    {
        // The bounds come from the catalog, with 5 and 40 as fallbacks.
        var (min, max) = MarginLimits;
        if (side is not ("top" or "right" or "bottom" or "left")) return;
        EditSheet(d =>
        {
            var s = SheetOf(d);
            var m = s["margins"] as JsonObject ?? (JsonObject)(s["margins"] = new JsonObject());
            if (mm is null) { m.Remove(side); return; }
            // Out-of-range values are clamped rather than rejected: with bounds 5..40, 3 stores 5
            // and 50 stores 40.
            m[side] = Math.Clamp(mm.Value, min, max);
        });
    }

    /// <summary>The printer mode of the sheet; null removes it. "device" and modes outside the
    /// catalog's vocabulary are rejected.</summary>
    public void SetSheetPrinter(string mode)
    {
        // The sheet dialog never sets device mode, even when the vocabulary lists it.
        if (mode is not null && (mode == "device" || !SheetEnum("printerMode").Contains(mode))) return;
        EditSheet(d =>
        {
            var sheet = SheetOf(d);
            // A mode is stored as an object holding only that mode, which replaces any earlier
            // printer object under TabPrinter.
            if (mode is null) sheet.Remove(TabPrinter);
            else sheet[TabPrinter] = new JsonObject { ["mode"] = mode };
        });
    }

    /// <summary>A catalog enum vocabulary as strings.</summary>
    public static IReadOnlyList<string> SheetEnum(string name)
        => (Garvora.Pos.Print.PosPrintDocsSheet.Cat.Sheet["enums"]?[name] as JsonArray)
            ?.Select(Str).OfType<string>().ToList() ?? new List<string>();

    /// <summary>A localized vocabulary label, falling back to English, then to the key.</summary>
    public string SheetText(string key)
    {
        // The title is looked up in texts first, then in the sheetFields title, then in the fields
        // title.
        var sheet = Garvora.Pos.Print.PosPrintDocsSheet.Cat.Sheet;
        var node = sheet["texts"]?[key] ?? sheet["sheetFields"]?[key]?["title"] ?? sheet["fields"]?[key]?["title"];
        var loc = _p.Locale();
        // The locale's first two letters, lowercased, pick the language, so "de-AT" reads "de"; a
        // null or one-letter locale reads English.
        var l = loc is not null && loc.Length >= 2 ? loc.Substring(0, 2).ToLowerInvariant() : "en";
        return Str(node?[l]) ?? Str(node?["en"]) ?? key;
    }

    /// <summary>The margin bounds from the catalog (5..40 when absent).</summary>
    public static (int Min, int Max) MarginLimits
        => (Int(Garvora.Pos.Print.PosPrintDocsSheet.Cat.Limits["margin"]?["min"]) ?? 5,
            Int(Garvora.Pos.Print.PosPrintDocsSheet.Cat.Limits["margin"]?["max"]) ?? 40);

    /// <summary>The page preview in mm for the effective size, orientation and margins; null when
    /// no layout is shown.</summary>
    public SheetPage SheetPagePreview()
    {
        // No page is built unless the switch is shown and the resolved paper is sheet.
        if (!SheetShown) return null;
        var sizes = new Dictionary<string, (int W, int H)> { ["A4"] = (210, 297), ["A5"] = (148, 210), ["Letter"] = (216, 279) };
        // Size comes from the effective value or the catalog default, then from the catalog entry
        // for the resolved sheetKind, then A4; an unknown size name keeps its name but gets A4
        // dimensions.
        var size = Str(SheetValue("size"))
            ?? Str(Garvora.Pos.Print.PosPrintDocsSheet.Cat.Docs.GetValueOrDefault(Str(SheetResolved()?["sheetKind"]) ?? "")?["size"])
            ?? "A4";
        var (w, h) = sizes.TryGetValue(size, out var s) ? s : sizes["A4"];
        // Landscape swaps width and height, so A5 becomes 210 by 148 mm.
        if (Str(SheetValue("orientation")) == "landscape") (w, h) = (h, w);
        var m = SheetValue("margins") as JsonObject;
        // Each missing margin is 14 mm; logo and requisites are shown unless they are explicitly
        // false.
        return new SheetPage(size, w, h,
            Int(m?["top"]) ?? 14, Int(m?["right"]) ?? 14, Int(m?["bottom"]) ?? 14, Int(m?["left"]) ?? 14,
            Bool(SheetValue("logo")) != false, Bool(SheetValue("requisites")) != false,
            Str(SheetResolved()?["sheetKind"]) ?? "");
    }

    /// <summary>A label document: known as a label and not in the document catalog.</summary>
    internal static bool IsLabelKind(string kind)
        => PosPrintDocsLabel.Doc(kind) is not null && Def(kind) is null;

    /// <summary>A localized label text, falling back to English, then to empty.</summary>
    string LabelText(JsonNode t)
    {
        // Uses the same language pick as SheetText, but an untranslated text ends as an empty
        // string rather than a key.
        var loc = _p.Locale();
        var l = loc is not null && loc.Length >= 2 ? loc.Substring(0, 2).ToLowerInvariant() : "en";
        return Str(t?[l]) ?? Str(t?["en"]) ?? "";
    }
}
