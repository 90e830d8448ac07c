/*
 * Turns catalog presets into chained settings edits, maps UI field paths to the setters that clear
 * them, and reads catalog texts with language fallback. The draft settings and sheet are diffed
 * against their bases into one level edit, and CandidateFile applies that edit to the stored file
 * along with any paper change. Resolved, Effective, Sample and Preview are all rebuilt from that
 * candidate on every call. SaveAsync and ResetAsync first need UnlockAsync to succeed, then Run
 * sends the edits in order, keeps the most severe result and reloads the kind at the current level
 * with a banner.
 */
using System.Globalization;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

public sealed partial class PosPrintDocsModel
{
    /// <summary>
    /// A preset counts only when its "for" equals the current kind's audience. Each value is taken
    /// only if the kind (font, itemsSize, feedBottom, images) or the V2 capabilities (feedTop,
    /// beep, drawer, cut, markup, codes) allow it. The Preset's Apply folds the collected steps in
    /// order over the settings, and a preset with no usable value is dropped. No kind or no
    /// audience gives an empty list.
    /// </summary>
    public IReadOnlyList<Preset> Presets()
    {
        var kind = Def(_ui.Kind); var aud = kind is null ? null : Audience(kind);
        if (aud is null) return [];
        var caps = V2Caps();
        var list = new List<Preset>();
        foreach (var p in Catalog.Root["v2"]?["presets"] as System.Text.Json.Nodes.JsonArray ?? [])
        {
            // Entries that are not objects, that target another audience, or that lack a "values"
            // object are skipped.
            if (p is not System.Text.Json.Nodes.JsonObject po || S(po["for"]) != aud || po["values"] is not System.Text.Json.Nodes.JsonObject vals) continue;
            var fields = new List<string>(); var steps = new List<Func<PrintDocSettings, PrintDocSettings>>();
            if (vals["font"] is System.Text.Json.Nodes.JsonObject font)
            {
                var size = S(font["size"]); var items = S(font["items"]);
                // The size text is parsed by ParseSize only when the step runs, while the items
                // size is kept as text.
                if (size is not null && kind.Has("font")) { fields.Add("font.size"); steps.Add(d => d with { Font = d.Font with { Size = ParseSize(size) } }); }
                if (items is not null && kind.Has("itemsSize")) { fields.Add("font.items"); steps.Add(d => d with { Font = d.Font with { ItemsSizeText = items } }); }
            }
            // feedBottom must be a JSON value readable as an int; any other value is skipped
            // without error.
            if (vals["feedBottom"] is System.Text.Json.Nodes.JsonValue fb && fb.TryGetValue(out int fbv) && kind.Has("feedBottom")) { fields.Add("feedBottom"); steps.Add(d => d with { FeedBottom = fbv }); }
            if (vals["images"] is System.Text.Json.Nodes.JsonObject im && kind.Has("images"))
            { var top = S(im["top"]);var bottom = S(im["bottom"]); fields.Add("images"); steps.Add(d => d with { Top = top is null ? d.Top : [.. top.Split('/', StringSplitOptions.RemoveEmptyEntries)], Bottom = bottom is null ? d.Bottom : [.. bottom.Split('/', StringSplitOptions.RemoveEmptyEntries)] }); }
            if (vals["feedTop"] is System.Text.Json.Nodes.JsonValue ft && ft.TryGetValue(out int ftv) && caps.Contains("feedTop")) { fields.Add("feedTop"); steps.Add(d => d with { FeedTop = ftv }); }
            if (vals["beep"] is System.Text.Json.Nodes.JsonValue be && be.TryGetValue(out bool bev) && caps.Contains("beep")) { fields.Add("beep"); steps.Add(d => d with { Beep = bev }); }
            if (vals["drawer"] is System.Text.Json.Nodes.JsonValue dr && dr.TryGetValue(out bool drv) && caps.Contains("drawer")) { fields.Add("drawer"); steps.Add(d => d with { Drawer = drv }); }
            var cut = S(vals["cut"]);if (cut is not null && caps.Contains("cut")) { fields.Add("cut"); steps.Add(d => d with { Cut = cut }); }
            if (vals["markup"] is System.Text.Json.Nodes.JsonValue mk && mk.TryGetValue(out bool mkv) && caps.Contains("markup")) { fields.Add("markup"); steps.Add(d => d with { Markup = mkv }); }
            if (vals["codes"] is System.Text.Json.Nodes.JsonArray codes && caps.Contains("codes"))
            {
                // codePresets is read from the preset entry itself, not from its "values" object.
                var ps = (p as System.Text.Json.Nodes.JsonObject)?["codePresets"] as System.Text.Json.Nodes.JsonArray ?? [];
                var presets = ps.Select(S).ToList();
                // Kind defaults to QrCustomer and correction to M before ParseCorr. x, y, pixel
                // and cellWidth are read through S, so only strings are parsed, as invariant
                // integers; JSON numbers, missing values or non-numeric text become null.
                var add = codes.OfType<System.Text.Json.Nodes.JsonObject>().Select((c, i) => new PrintCode(S(c["kind"]) ?? PrintCodeKinds.QrCustomer, ParseCorr(S(c["correction"]) ?? PrintCodeCorrection.M, kind, PrintCodeKinds.QrCustomer), S(c["x"]) is { } sx && int.TryParse(sx, CultureInfo.InvariantCulture, out var cx) ? (int?)cx : null, S(c["y"]) is { } sy && int.TryParse(sy, CultureInfo.InvariantCulture, out var cy) ? (int?)cy : null, S(c["pixel"]) is { } sp && int.TryParse(sp, CultureInfo.InvariantCulture, out var cp) ? (int?)cp : null, S(c["cellWidth"]) is { } sw && int.TryParse(sw, CultureInfo.InvariantCulture, out var cw) ? (int?)cw : null)).ToList();
                // The current codes are captured when the list is built, not when the preset is
                // applied.
                var cur = Codes();
                // If HasCodeErrors is true when the step runs, the codes stay as they are.
                fields.Add("codes"); steps.Add(d => d with { Codes = HasCodeErrors ? d.Codes : CodesAfterPreset(d.Codes, presets, add, cur) });
            }
            // A preset without an id gets "" as its id.
            if (fields.Count > 0) list.Add(new Preset(S(po["id"]) ?? "", V2Text(po["title"]), fields, d => steps.Aggregate(d, (a, f) => f(a))));
        }
        return list;
    }

    /// <summary>
    /// The list is rebuilt, so only a preset still offered for the current kind can apply; an
    /// unknown id does nothing.
    /// </summary>
    public void ApplyPreset(string id)
    { var p = Presets().FirstOrDefault(p => p.Id == id); if (p is not null) Edit(p.Apply); }

    /// <summary>
    /// Yields only string values; numbers, booleans, objects and JSON null all give null.
    /// </summary>
    static string? S(System.Text.Json.Nodes.JsonNode? n) => n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>one catalog text for UI use: a plain string as it is, a key → its catalog string, otherwise the current language, then English</summary>
    public string V2Text(System.Text.Json.Nodes.JsonNode? t)
    {
        if (t is not System.Text.Json.Nodes.JsonObject o) return S(t) ?? "";
        // A key with no catalog string falls through to the language fields.
        if (S(o["key"]) is { } key && Texts.Catalog(key) is { } cat) return cat;
        return S(o[Lang2()]) ?? S(o["en"]) ?? "";
    }

    /// <summary>
    /// An empty catalog title falls back to the raw field path, so the label is never blank; the
    /// next lines follow the same rule.
    /// </summary>
    public string V2FieldTitle(string field) => V2Text(Catalog.Root["v2"]?["fields"]?[field]?["title"]) is { Length: > 0 } t ? t : field;
    public string V2EnumText(string key) => V2Text(Catalog.Root["v2"]?["texts"]?[key]) is { Length: > 0 } t ? t : key;
    public (string Title, string Part) V2BlockInfo(string id)
    {
        var n = Catalog.Root["v2"]?[TabBlocks]?[id];
        var title = V2Text(n?["title"]);
        // A block without a "part" is grouped as "other".
        return (title is { Length: > 0 } ? title : id, S(n?["part"]) ?? "other");
    }
    public string CodeKindTitle(string kind) => V2Text(Catalog.Root["v2"]?["codes"]?["kinds"]?[kind]) is { Length: > 0 } t ? t : kind;

    // ---- redirects and save ----
    public void ResetField(string path)
    {
        // UI paths → the setters that clear that field
        if (path.StartsWith("blocks.", StringComparison.Ordinal)) { var id = path["blocks.".Length..]; if (V2Blocks().Any(b => b.Id == id)) { SetV2Block(id, null); return; } SetBlock(id, null); return; }
        if (path.StartsWith("font.parts.", StringComparison.Ordinal)) { SetFontPart(path["font.parts.".Length..], null); return; }
        // An unknown kitchen field returns k unchanged, so nothing is cleared.
        if (path.StartsWith("kitchen.", StringComparison.Ordinal)) { var f = path["kitchen.".Length..]; SetKitchen(k => f switch { "sort" => k with { Sort = null }, "split" => k with { Split = null }, "mergeSame" => k with { MergeSame = null }, "cutByCourse" => k with { CutByCourse = null }, "changes" => k with { Changes = null }, "count" => k with { Count = null }, "modifiers" => k with { Modifiers = null }, _ => k }); return; }
        if (path.StartsWith("byChannel.", StringComparison.Ordinal))
        { var p = path.Split('.'); if (p.Length == 3) { var c = _ui.Channel; _ui = _ui with { Channel = p[1] }; SetText(p[2] == "footer", null); Set(_ui with { Channel = c }); } return; }
        // Paths not listed here are ignored.
        switch (path)
        {
            case "font.size": SetFontSize(null); break; case "font.items": SetItemsSize(null); break; case "font.face": SetFontFace(null); break;
            case "rotate": SetRotate(null); break; case "header": Edit(d => d with { Header = null }); break; case "footer": Edit(d => d with { Footer = null }); break;
            // The bool picks the second slot: true means the bottom image or the second language.
            case "images.top": SetImage(false, null); break; case "images.bottom": SetImage(true, null); break; case "lang.primary": SetLang(false, null); break; case "lang.second": SetLang(true, null); break;
            case "printer": SetPrinter(null); break; case "copies": SetCopies(null); break; case "enabled": SetEnabled(null); break; case "auto": Edit(d => d with { AutoOn = null }); break;
            case "feedBottom": SetFeedBottom(null); break; case "codes": SetCodes(null); break; case "markup": SetMarkup(null); break; case "feedTop": SetFeedTop(null); break;
            case "fallback": SetFallback(null); break; case "autoWhen": SetAutoWhen(null); break; case "prepLead": SetPrepLead(null); break;
            case "beep": SetBeep(null); break; case "drawer": SetDrawer(null); break; case "cut": SetCut(null); break;
        }
    }

    /// <summary>
    /// The sheet draft is a deep clone, so later draft edits cannot change the base. Banners are
    /// cleared too.
    /// </summary>
    public void Discard() => Set(_ui with { Draft = _ui.Base, PaperDraft = _ui.Paper, SheetDraft = (System.Text.Json.Nodes.JsonObject)_ui.SheetBase.DeepClone(), Banner = null, BannerText = null });

    internal PrintDocsEdit? DocEdit()
    {
        var kind = _ui.Kind;
        // No kind, or settings and sheet both equal to their bases, means there is nothing to
        // save.
        if (kind is null || (PrintDocsUiState.SameSettings(_ui.Draft, _ui.Base) && System.Text.Json.Nodes.JsonNode.DeepEquals(_ui.SheetDraft, _ui.SheetBase))) return null;
        // The diff compares the JSON forms with each sheet merged in, so a difference that
        // disappears in JSON also yields an empty body and no edit.
        var body = Diff(WithSheet(_ui.Base.ToJson(), _ui.SheetBase), WithSheet(_ui.Draft.ToJson(), _ui.SheetDraft));
        // Label kinds produce a Label edit and all others a Doc edit; both carry the level, kind,
        // body, workspace name and device id.
        return body.Count == 0 ? null : IsLabelKind(kind) ? new PrintDocsEdit.Label(_ui.Level, kind, body, _p.Workspace()?.Name, _p.DeviceId()) : new PrintDocsEdit.Doc(_ui.Level, kind, body, _p.Workspace()?.Name, _p.DeviceId());
    }
    /// <summary>the candidate file: the would-be-saved file (contract patches), for the preview backends</summary>
    public System.Text.Json.Nodes.JsonObject CandidateFile()
    {
        // With no location, the candidate is an empty object.
        var loc = _p.Location();if (loc is null) return [];
        var file = _p.File(loc);
        try
        {
            if (DocEdit() is { } e) file = e.Apply(file);
            // A paper change is applied only when a device id exists, as in SaveAsync.
            if (_p.DeviceId() is { } d && !Equals(_ui.PaperDraft, _ui.Paper)) file = PosPrintDocsPatch.SetPaper(file, d, _ui.PaperDraft);
        }
        catch (PrintDocsPatchException) { }
        return file;
    }
    /// <summary>the candidate resolved as it is: provenance marks and the in-card reset switch</summary>
    public PrintDocResolved? Resolved() => _ui.Kind is { } kind ? PosPrintDocResolver.Resolve(kind, CandidateFile(), new PrintDocResolveContext(_p.Workspace()?.Name, _p.DeviceId())) : null;
    /// <summary>the effective values of the resolved candidate; no kind resolves nothing</summary>
    public PrintDocEffective? Effective() => Resolved()?.Effective;
    /// <summary>
    /// Null when there is no kind or the path has no provenance entry.
    /// </summary>
    public string? Source(string path) => Resolved()?.Provenance.GetValueOrDefault(path);
    public bool SetHere(string path) => Source(path) == PrintDocLevels.Wire(_ui.Level);
    /// <summary>
    /// Any unrecognised source shows the catalog label.
    /// </summary>
    public string SourceLabel(string source) => source switch
    {
        "legacy" => Texts.SourceLegacy,
        "point" => Texts.SourcePoint,
        "workspace" => Texts.SourceWorkspace,
        "device" => Texts.SourceDevice,
        "oneTime" => Texts.SourceOneTime,
        _ => Texts.SourceCatalog,
    };
    /// <summary>
    /// A fixed 58 mm preview gives 32 chars and 80 mm gives 42. Otherwise positive paper Chars are
    /// used, then width 58 gives 32, and anything else, including no effective values, gives 42.
    /// </summary>
    public int PreviewChars() => _ui.PreviewMm switch { 58 => 32, 80 => 42, _ => Effective()?.Paper is { Chars: > 0 } p ? p.Chars : Effective()?.Paper?.Width == 58 ? 32 : 42 };
    /// <summary>
    /// Without a fixed width, more than 32 chars means 80 mm; for example Chars 48 gives 80 and 32
    /// gives 58.
    /// </summary>
    public int PreviewMm() => _ui.PreviewMm ?? (PreviewChars() > 32 ? 80 : 58);
    public PrintDocument? Preview()
    {
        var sample = Sample();
        // With a fiscal printer selected, the sample is passed through FiscalPrint.Preview with
        // the kind's fiscal label and FiscalWidth of the selection.
        return sample is null ? null : FiscalSelected() is { } t ? FiscalPrint.Preview(sample, Def(_ui.Kind)?.FiscalLabel, FiscalWidth(t)) : sample;
    }
    public PrintDocument? Sample()
    {
        // A kind, effective values and a location are all needed, else there is no sample.
        if (_ui.Kind is not { } kind || Effective() is not { } eff || _p.Location() is not { } loc) return null;
        var (name, kindText) = _p.LocationInfo(loc);
        var f = CandidateFile(); // the preview renders the candidate
        // Images resolve from the same candidate f, so unsaved image changes show in the preview;
        // the title comes from the kind's definition, or the kind itself.
        var ctx = new PosPrintDocsSample.Context(
            PreviewChars(), name, kindText, _p.Locale(), _p.Paper?.Invoke(),
            _p.Now(), k => PosPrintDocResolver.Image(k, f), _ui.Channel, Def(kind) is { } d ? Title(d.Title) : kind, Texts,
            _p.Money?.Invoke());
        // If Build gives nothing the sample is null; otherwise the V2 additions are layered on.
        return PosPrintDocsSample.Build(kind, eff, ctx) is { } doc ? PosPrintDocsSample.WithV2(doc, eff, ctx) : null;
    }
    public async Task<bool> UnlockAsync()
    {
        // Order matters: an unlocked card skips all checks, CanEdit unlocks without a prompt, and
        // only then is approval asked. A refusal returns false and leaves the card locked.
        if (_ui.Unlocked) return true; // the same card session
        if (_p.CanEdit()) { Set(_ui with { Unlocked = true }); return true; }
        if (!await _p.Approve().ConfigureAwait(false)) return false;
        Set(_ui with { Unlocked = true });
        return true;
    }
    public async Task<PrintDocsSaveKind?> SaveAsync(CancellationToken ct = default)
    {
        if (_ui.Kind is not { } kind || _p.Location() is not { } loc) return null;
        // Blocked is returned before any unlock prompt.
        if (HasCodeErrors) return PrintDocsSaveKind.Blocked; // code presets missing structural requirements: not saved
        if (!await UnlockAsync().ConfigureAwait(false)) return null;
        var edits = new List<PrintDocsEdit>();
        if (DocEdit() is { } e) edits.Add(e);
        // The paper edit goes after the doc edit and is saved as its own edit.
        if (_p.DeviceId() is { } did && !Equals(_ui.PaperDraft, _ui.Paper)) edits.Add(new PrintDocsEdit.Paper(did, _ui.PaperDraft));
        // Unlocking happens first, so with nothing changed the card is unlocked and Saved returned
        // without calling Run or setting a banner.
        return edits.Count == 0 ? PrintDocsSaveKind.Saved : await Run(loc, kind, edits, ct).ConfigureAwait(false);
    }
    public async Task<PrintDocsSaveKind?> ResetAsync(CancellationToken ct = default)   // revert the level to inherit
    {
        // The catalog level has nothing to reset, so it returns null.
        if (_ui.Kind is not { } kind || _p.Location() is not { } loc || _ui.Level == PrintDocLevel.Catalog) return null;
        if (!await UnlockAsync().ConfigureAwait(false)) return null;
        var resetEdit = IsLabelKind(kind)
            ? (PrintDocsEdit)new PrintDocsEdit.Label(_ui.Level, kind, null, _p.Workspace()?.Name, _p.DeviceId())  // null body: the contract leaves the level (and its own enabled)
            : new PrintDocsEdit.Doc(_ui.Level, kind, null, _p.Workspace()?.Name, _p.DeviceId());
        return await Run(loc, kind, [resetEdit], ct).ConfigureAwait(false);
    }
    async Task<PrintDocsSaveKind> Run(string loc, string kind, IReadOnlyList<PrintDocsEdit> edits, CancellationToken ct)
    {
        // Busy is set and old banners cleared before the first save.
        Set(_ui with { Busy = true, Banner = null, BannerText = null });
        var result = PrintDocsSaveKind.Saved; var worst = PrintDocsSaveKind.Saved;
        try
        {
            foreach (var e in edits)
            {
                result = (await _p.Save(loc, e, ct).ConfigureAwait(false)).Kind;
                // A higher Rank replaces the current worst. Within rank 0, NoPeerReceived replaces
                // Saved, but a later Saved never replaces it back.
                if (Rank(result) > Rank(worst) || (worst == PrintDocsSaveKind.Saved && result == PrintDocsSaveKind.NoPeerReceived)) worst = result;
            }
        }
        catch (OperationCanceledException) { Set(_ui with { Busy = false }); throw; }
        catch (Exception) { if (Rank(PrintDocsSaveKind.TransportFailed) > Rank(worst)) worst = PrintDocsSaveKind.TransportFailed; }
        // reload the saved kind at the current level
        var base2 = _ui;
        // The kind is reloaded at the level that was current after saving, with Busy cleared and
        // the worst result's banner.
        Set(Load(base2 with { Busy = false, Banner = BannerOf(worst) }, kind, base2.Level));
        return worst;
    }
    /// <summary>
    /// For example, PermissionDenied (2) followed by TransportFailed (1) reports PermissionDenied.
    /// </summary>
    static int Rank(PrintDocsSaveKind k) => k switch // the more severe result wins
    {
        PrintDocsSaveKind.Saved or PrintDocsSaveKind.NoPeerReceived => 0,
        PrintDocsSaveKind.QueuedForSignIn or PrintDocsSaveKind.NoFile or PrintDocsSaveKind.TransportFailed => 1,
        PrintDocsSaveKind.PermissionDenied => 2,
        _ => 3,
    };
    /// <summary>
    /// QueuedForSignIn and TransportFailed both show as Pending; any kind not listed shows Failed.
    /// </summary>
    public static PrintDocsBanner BannerOf(PrintDocsSaveKind k) => k switch
    {
        PrintDocsSaveKind.Saved or PrintDocsSaveKind.NoPeerReceived => PrintDocsBanner.Saved,
        PrintDocsSaveKind.NoFile => PrintDocsBanner.NoFile,
        PrintDocsSaveKind.QueuedForSignIn or PrintDocsSaveKind.TransportFailed => PrintDocsBanner.Pending,
        PrintDocsSaveKind.PermissionDenied => PrintDocsBanner.Denied,
        _ => PrintDocsBanner.Failed,
    };
    /// <summary>
    /// For ImageLimit, {n} is replaced with the catalog image limit in invariant format.
    /// </summary>
    public string BannerLabel(PrintDocsBanner b) => b switch
    {
        PrintDocsBanner.Saved => Texts.Saved, PrintDocsBanner.Pending => Texts.Pending, PrintDocsBanner.NoFile => Texts.CloudNoFile,
        PrintDocsBanner.Denied => Texts.Denied, PrintDocsBanner.TestOk => Texts.TestOk, PrintDocsBanner.TestQueued => Texts.TestQueued,
        PrintDocsBanner.TestFailed => Texts.TestFailed, PrintDocsBanner.ImageFailed => Texts.ImageFailed,
        PrintDocsBanner.ImageLimit => Texts.ImageLimit.Replace("{n}", Catalog.Limits.Images.ToString(CultureInfo.InvariantCulture)),
        _ => Texts.SaveFailed,
    };
    /// <summary>
    /// A notice appears only when the location's status has entries and its state is NoFile or
    /// Refused.
    /// </summary>
    public PrintDocsCloudState? Notice()
        => _p.Location() is { } loc && _p.Status(loc) is { Count: > 0 } s && s.State is PrintDocsCloudState.NoFile or PrintDocsCloudState.Refused ? s.State : null;
    public string NoticeLabel(PrintDocsCloudState s) => s == PrintDocsCloudState.NoFile ? Texts.CloudNoFile : Texts.CloudRefused;
}
