/*
 * Edits the draft print override for the selected document kind and channel. Each setter validates
 * its input against Catalog and returns without change when the input is not allowed. It then
 * passes a pure transformation of the draft to Edit, or to EditV2 for the nested V2 settings.
 * Readers take their values either from _ui.Draft or from Effective(), so a toggle based on the
 * effective value writes the whole resulting value into the draft. Keyed lists (blocks, font
 * parts, auto-print filters) are kept in catalog order and become null when empty, so an override
 * with nothing set is stored as absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

public sealed partial class PosPrintDocsModel
{
    // ---- Výstupy (v2 per-type modifiers) ----

    public void SetFontFace(string face) =>
        Edit(d => d with { Font = Font((d.Font ?? new PrintDocFont(null, null, null)) with { Face = face }) });

    /// <summary>
    /// Turns a font with nothing set into null, so clearing the last font setting removes the Font
    /// override instead of leaving an empty object.
    /// </summary>
    private static PrintDocFont? Font(PrintDocFont? f) => f is { IsEmpty: false } ? f : null;

    /// <summary>
    /// Null clears the rotate override; any bool value creates a rotate setting with Across set to
    /// that value.
    /// </summary>
    public void SetRotate(bool? across) =>
        Edit(d => d with { Rotate = across is null ? null
            : new PrintDocTextRotate { Across = across.Value } });

    public void SetEnabled(bool? on) => Edit(d => d with { Enabled = on });

    public void SetCopies(int? n) => Edit(d => d with { Copies = n });

    public void SetPrinter(PrintDocPrinter? printer) => Edit(d => d with { Printer = printer });

    public void SetText(bool footer, string text)
    {
        // Clip at entry: line count and length limits from the catalog.
        if (text is not null) text = Clip(text);
        // Reads the channel once, at call time, so the edit targets the channel that was selected
        // when the user typed.
        var ch = _ui.Channel;
        // With no channel selected, this writes the shared Header or Footer. Otherwise it rewrites
        // only the ByChannel entry whose key matches, adding an empty one first when the draft has
        // none for that channel, and keeps the other half of that block unchanged. A null text
        // skips Clip and clears the field.
        Edit(d => ch is null
            ? (footer ? d with { Footer = text } : d with { Header = text })
            : d with
            {
                ByChannel = ((d.ByChannel ?? []).Any(p => p.Key == ch) ? d.ByChannel!
                    : [.. d.ByChannel ?? [], new(ch, new PrintDocTextBlock())]).Select(p => p.Key == ch
                    ? new KeyValuePair<string, PrintDocTextBlock>(p.Key, p.Value with
                    {
                        Header = footer ? p.Value.Header : text,
                        Footer = footer ? text : p.Value.Footer
                    }) : p).ToList()
            });
    }

    internal static string Clip(string text)
    {
        // Converts CRLF and lone CR to LF before splitting, so every line break counts toward the
        // line limit and the result always uses LF.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // For example, "a\r\nb\rc" with TextLines = 2 becomes "a\nb". The character cut below is
        // applied after the line cut, so it can end in the middle of a line.
        string s = string.Join("\n", lines.Take(Catalog.Limits.TextLines));
        return s.Length > Catalog.Limits.TextChars ? s[..Catalog.Limits.TextChars] : s;
    }

    /// <summary>
    /// Editable value of the selected text — the shared header/footer when
    /// no channel is selected, otherwise the channel's block (null if the
    /// draft has none for it yet).
    /// </summary>
    public string? DraftText(bool footer)
    {
        var draft = _ui.Draft;
        var ch = _ui.Channel;
        if (ch is null) return footer ? draft.Footer : draft.Header;
        // When no pair matches, FirstOrDefault returns a default pair whose Value is null, and the
        // null-conditional accesses below then give null.
        var block = draft.ByChannel?.FirstOrDefault(p => p.Key == ch).Value;
        return footer ? block?.Footer : block?.Header;
    }

    public void SetImage(bool bottom, string? reference) =>
        Edit(d => bottom ? d with { ImageBottom = reference } : d with { Image = reference });

    public void SetLang(bool second, string? value) =>
        Edit(d => second ? d with { Lang2 = value } : d with { Lang = value });

    public void SetBlock(string id, bool? on)
    {
        // Does nothing unless a kind is selected and the id belongs to that kind's catalog blocks.
        if (_ui.Kind is not string kind || Def(kind)?.Blocks.Any(b => b.Id == id) != true) return;
        var order = Def(kind)!.Blocks.Select(b => b.Id).ToList();
        Edit(d =>
        {
            // Removes any existing entry for the id first, so each id appears at most once. A null
            // `on` therefore clears the override for that block.
            var list = (d.Blocks ?? []).Where(p => p.Key != id).ToList();
            if (on is { } value) list.Add(new KeyValuePair<string, bool>(id, value));   // sorted catalog order
            // Sorts by position in the catalog. For catalog order [title, items, total], the list
            // [total, title] becomes [title, total].
            list.Sort((a, b) => order.IndexOf(a.Key).CompareTo(order.IndexOf(b.Key)));
            // An empty list is stored as null, so the draft has no block override at all.
            return d with { Blocks = list.Count == 0 ? null : list };
        });
    }

    public void SetAuto(string ev, bool on)
    {
        if (_ui.Kind is not { } kind) return;
        var def = Def(kind);
        // Ignores events that the document kind's catalog does not list under Auto.
        if (def is null || !def.Auto.Contains(ev)) return;
        // Starts from the effective list, not the draft, so the whole resulting list, including
        // entries inherited from the base, is written into the draft.
        var cur = Effective()?.AutoOn ?? [];
        // Distinct keeps an event that is already on from being added twice. Turning an event off
        // removes every copy of it.
        var next = on ? cur.Append(ev).Distinct() : cur.Where(e => e != ev);
        Edit(d => d with { AutoPrint = next.ToList() });
    }

    /// <summary>
    /// Updates the paper draft through Set rather than Edit, and clears both banner fields at the
    /// same time.
    /// </summary>
    public void SetPaper(PrintDocsPaper paper) => Set(_ui with
    {
        PaperDraft = paper, Banner = null, BannerText = null
    });

    // ---- v2 print control ----

    public IReadOnlySet<string> V2Caps() =>
        _ui.Kind is string kind ? Catalog.V2.Def(kind).Caps : new HashSet<string>();

    /// <summary>
    /// A field is available only if the kind's V2 capabilities list it. "fallback" is also hidden
    /// when the kind's routing is "station".
    /// </summary>
    public bool HasV2(string field) =>
        V2Caps().Contains(field)
        // fallback only where routing is not by station
        && (field != "fallback" || Def(_ui.Kind)?.Routing != "station");

    /// <summary>
    /// Returns an empty list when no kind is selected, so callers such as SetV2Block reject every
    /// id in that case.
    /// </summary>
    public IReadOnlyList<PrintDocV2BlockDef> V2Blocks() =>
        _ui.Kind is string kind ? (IReadOnlyList<PrintDocV2BlockDef>)Catalog.V2.Def(kind).Blocks : [];

    // ---- v2 moves ----

    private void EditV2(Func<PrintDocV2Settings, PrintDocV2Settings> change) =>
        Edit(d => d with { V2 = change(d.V2) });

    /// <summary>
    /// Null clears the markup override, and the same holds for the other nullable V2 setters below.
    /// </summary>
    public void SetMarkup(bool? on) => EditV2(v => v with { Markup = on });

    public void SetFeedTop(int? n) => EditV2(v => v with { FeedTop = n });

    /// <summary>
    /// Goes through V2's own FeedBottom method instead of a with-expression, unlike the
    /// neighbouring setters.
    /// </summary>
    public void SetFeedBottom(int? n) => Edit(d => d with { V2 = d.V2.FeedBottom(n) });

    /// <summary>LAW from JSON.</summary>
    public static int FeedBottomMax =>
        Catalog.Root["limits"]?["feedBottom"]?["max"] is System.Text.Json.Nodes.JsonValue v
        && v.TryGetValue<int>(out var max) ? max : 10;

    public void SetBeep(bool? on) => EditV2(v => v with { Beep = on });
    public void SetDrawer(bool? on) => EditV2(v => v with { Drawer = on });

    public void SetCut(string? cut)
    {
        // Null clears the cut setting; a name that is not in Catalog.V2.Cut is ignored.
        if (cut is not null && !Catalog.V2.Cut.Contains(cut)) return;
        EditV2(v => v with { Cut = cut });
    }

    public void SetPrepLead(int? min) => EditV2(v => v with { PrepLead = min });

    public void SetFallback(PrintDocFallback fb) => EditV2(v => v with { Fallback = fb });

    // ---- auto print conditions ----

    public void SetAutoWhen(PrintDocAutoWhen when) => EditV2(v => v with { AutoWhen = when });

    /// <summary>
    /// Falls back to an all-null condition when there is no effective document, so callers can
    /// always use a with-expression on the result.
    /// </summary>
    public PrintDocAutoWhen AutoWhenValue =>
        Effective()?.V2Fields.AutoWhen ?? new PrintDocAutoWhen(null, null, null, null);

    public void ToggleAutoWhen(bool pay, string value, bool on)
    {
        var cur = AutoWhenValue;
        // Payment methods are checked against the V2 pay-method catalog, and channels against the
        // channel enum.
        var allowed = pay ? Catalog.V2.PayMethods : Catalog.Enums.Channels;
        var set = new HashSet<string>((pay ? cur.PayMethods : cur.Channels) ?? [], StringComparer.Ordinal);
        // Adding and removing go through a set, so toggling a value on twice or off when absent
        // has no extra effect.
        if (on) set.Add(value); else set.Remove(value);
        // Rebuilds the list in catalog order and drops any value the catalog does not contain.
        // With allowed [cash, card, voucher], current [card] and cash turned on, the result is
        // [cash, card].
        var list = allowed.Where(set.Contains).ToList();
        // An empty selection becomes null, which removes that filter instead of storing an empty
        // list.
        IReadOnlyList<string>? picked = list.Count > 0 ? list : null;
        SetAutoWhen(pay ? cur with { PayMethods = picked } : cur with { Channels = picked });
    }

    /// <summary>
    /// Copies the effective condition and changes one field, so the other conditions are written
    /// into the draft as well.
    /// </summary>
    public void SetAutoSkipDigital(bool? on) => SetAutoWhen(AutoWhenValue with { SkipIfDigital = on });

    public void SetAutoAsk(bool? on) => SetAutoWhen(AutoWhenValue with { Ask = on });

    // ---- Kitchen tab — printing.kitchen overlay ----

    /// <summary>printing.kitchen atomic replace; nothing left = drop it.</summary>
    public void SetKitchen(Func<PrintDocKitchen, PrintDocKitchen> change) =>
        EditV2(v =>
        {
            // Applies the change to the existing kitchen overlay, or to an all-null one if there
            // is none yet.
            var k = change(v.Kitchen ?? new PrintDocKitchen(null, null, null, null,
                null, null, null));
            // If the change leaves nothing set, the kitchen overlay is removed instead of stored
            // empty.
            return v with { Kitchen = k.IsEmpty ? null : k };
        });

    /// <summary>Editable printing.kitchen (the effective tweak, or empty).</summary>
    public PrintDocKitchen KitchenValue =>
        Effective()?.KitchenLayout() ?? new PrintDocKitchen(null, null, null, null,
            null, null, null);

    // v2 blocks, same rule as v1.
    public void SetV2Block(string id, bool? on)
    {
        // Ids are checked against the V2 block catalog, which is empty when no kind is selected.
        var order = V2Blocks().Select(b => b.Id).ToList();
        if (!order.Contains(id)) return;
        EditV2(v =>
        {
            var list = (v.Blocks ?? []).Where(p => p.Key != id).ToList();
            if (on is { } value) list.Add(new KeyValuePair<string, bool>(id, value));
            list.Sort((a, b) => order.IndexOf(a.Key).CompareTo(order.IndexOf(b.Key)));
            return v with { Blocks = list.Count == 0 ? null : list };
        });
    }

    /// <summary>
    /// An effective explicit value comes first, then the catalog default. An id that is in neither
    /// gives null.
    /// </summary>
    public bool? V2BlockValue(string id) =>
        Effective() is { } e && e.Blocks.TryGetValue(id, out var on) ? on
        : V2Blocks().FirstOrDefault(b => b.Id == id)?.Default;

    // ---- Font: ONLY these sizes ----

    public void SetFontPart(string part, string? size)
    {
        // Ignores unknown part names and any size outside FontSizeSteps; a null size clears the
        // part.
        if (!PrintDocFont.PartNames.Contains(part)
            || (size is not null && !FontSizeSteps.Contains(size))) return;
        Edit(d =>
        {
            var f = d.Font ?? new PrintDocFont(null, null, null);
            var list = (f.Parts ?? []).Where(p => p.Key != part).ToList();
            if (size is not null) list.Add(new KeyValuePair<string, string>(part, size));
            // Keeps the parts in PartNames order, so the stored list does not depend on the order
            // of edits.
            list.Sort((a, b) => Array.IndexOf(PrintDocFont.PartNames, a.Key)
                .CompareTo(Array.IndexOf(PrintDocFont.PartNames, b.Key)));
            // Clearing the last part and leaving no other font settings removes the Font override
            // through Font().
            return d with { Font = Font(f with { Parts = list.Count == 0 ? null : list }) };
        });
    }

    public string? FontPartValue(string part) => Effective()?.Font.Part(part);

    // ---- Web — QR / barcode ----

    public IReadOnlyList<PrintCode> Codes() =>
        _ui.Draft.V2.Codes ?? Effective()?.V2Fields.Codes ?? Array.Empty<PrintCode>();

    /// <summary>
    /// Replaces the whole code list in the V2 draft.
    /// </summary>
    private void SetCodes(IReadOnlyList<PrintCode> codes) =>
        EditV2(v => v with { Codes = codes });

    /// <summary>Error for one code value (or null) — the single validator
    /// (TemplateTags).</summary>
    public static string? CodeError(PrintCode c) =>
        PosPrintDocsV2.CodeTemplateError(c.Kind, c.Value);

    /// <summary>True while the draft has an invalid code.</summary>
    public bool HasCodeErrors =>
        (_ui.Draft.V2.Codes ?? Array.Empty<PrintCode>()).Any(c => CodeError(c) is not null);

    public IReadOnlyList<(string Id, string Title)> CodePresets()
    {
        // Keeps only preset objects that have a non-empty id.
        var list = new List<(string, string)>();
        list.AddRange(
            ((Catalog.Root["v2"]?["codes"]?["presets"] as JsonArray) ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(p => ((S(p["id"]) ?? ""), V2Text(p["title"])))
            .Where(p => p.Item1.Length > 0));
        return list;
    }

    public void AddCode(string presetId)
    {
        // Codes() uses the draft list if there is one, otherwise the effective list, so the first
        // edit copies the effective codes into the draft.
        var codes = Codes().ToList();
        // Adding stops silently once the catalog maximum is reached.
        if (codes.Count >= Catalog.V2.CodesMax) return;
        var p = ((Catalog.Root["v2"]?["codes"]?["presets"] as JsonArray) ?? new JsonArray())
            .OfType<JsonObject>().FirstOrDefault(o => S(o["id"]) == presetId);
        // An unknown preset id, or a preset without a code object, adds nothing.
        if (p?["code"] is not JsonObject c) return;
        string? caption = p["caption"] is JsonObject cap ? V2Text(cap) : null;
        // Missing preset fields fall back to kind "qr", an empty value and place "bottom". An
        // empty caption is stored as null.
        codes.Add(new PrintCode(S(c["kind"]) ?? "qr", S(c["value"]) ?? "",
            S(c["place"]) ?? "bottom",
            caption is { Length: > 0 } ? caption : null, null, null));
        SetCodes(codes);
    }

    public void EditCode(int i, Func<PrintCode, PrintCode> change)
    {
        var codes = Codes().ToList();
        // An index outside the list is ignored, so a stale index after a removal changes nothing.
        if (i < 0 || i >= codes.Count) return;
        var next = change(codes[i]);
        // Defaults are stored empty (one wording “default”, not dragged
        // from the base into the overlay).
        next = next with
        {
            Caption = string.IsNullOrEmpty(next.Caption) ? null : next.Caption,
            Size = string.IsNullOrEmpty(next.Size) ? null : next.Size,
            Align = string.IsNullOrEmpty(next.Align) ? null : next.Align,
            Value = next.Value.Length > Catalog.V2.CodeValueChars
                ? next.Value[..Catalog.V2.CodeValueChars] : next.Value
        };
        // The value was cut to CodeValueChars above; for example, a limit of 5 turns "abcdefg"
        // into "abcde".
        codes[i] = next;
        SetCodes(codes);
    }

    public void RemoveCode(int i)
    {
        var codes = Codes().ToList();
        // An index outside the list is ignored. Removing the last code stores an empty list, not
        // null.
        if (i < 0 || i >= codes.Count) return;
        codes.RemoveAt(i);
        SetCodes(codes);
    }

    /// <summary>Express tags with their HUMAN titles — the value is the
    /// statement, the card shows the WORDS (principle 2, v2D).</summary>
    public IReadOnlyList<(string Id, string Title)> CodeVars() =>
        ((Catalog.Root["v2"]?["codes"]?["vars"] as JsonArray) ?? new JsonArray())
        .OfType<JsonObject>()
        .Select(v => ((S(v["id"]) ?? ""), V2Text(v["title"])))
        .Where(v => v.Item1.Length > 0)
        .ToList();
    // ---- probes ----

    /// <summary>Who a document is for — the kitchen or the guest.</summary>
    public static string? Audience(PrintDocDef def) => def.Group switch
    {
        "kitchen" => "kitchen",
        "pos" or "delivery" or "hotel" => "guest",
        _ => null
    };
}
