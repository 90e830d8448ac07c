/*
 * Serves the editor for label documents from the "label" section of the current print catalog, and
 * does nothing while PosLabelSwitch is off. LabelDocs lists the documents to choose from, and
 * SelectLabel records the choice in _ui.Kind. Every reader resolves the candidate file for that
 * kind again through LabelResolved, then falls back to document and catalog defaults. Every writer
 * goes through EditLabel, which edits a deep copy of _ui.SheetDraft, drops a "label" object that
 * has become empty, and publishes a new _ui through Set. LabelPagePreview puts these reads
 * together into one page, and static tables at the end hold the tabs, the PC document registry and
 * the command mappings.
 */
using System.Text.RegularExpressions;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Модель редактора печати: каталог label-документов под переключателем PosLabelSwitch.On,
/// свод label с его ПРОВЕНАНСОМ, правка своего слоя, предпросмотр этикетки; вкладки ручек,
/// реестр печатных документов ПК и команды кассы.
/// </summary>
public sealed partial class PosPrintDocsModel
{
    // Каталог label-документов, их типизированное чтение, свод label с его ПРОВЕНАНСОМ,
    // схлопывание перезаписи слоя (пустая `label` уходит из файла целиком), предпросмотр этикетки.

    private static System.Text.Json.Nodes.JsonObject LabelCat
        => PosPrintDocCatalog.Current.Root["label"] as System.Text.Json.Nodes.JsonObject ?? new();

    /// <summary>
    /// Builds the catalog list in document order and applies each filter in turn, so the first
    /// failing check drops the entry.
    /// </summary>
    public IReadOnlyList<LabelDoc> LabelDocs()
    {
        // With the switch off, the list is always empty whatever the catalog holds.
        if (PosLabelSwitch.On is false) return Array.Empty<LabelDoc>();
        var vertical = VerticalHere();
        var q = _ui.Search.Trim();
        var out_ = new List<LabelDoc>();
        foreach (var d in (LabelCat["docs"] as System.Text.Json.Nodes.JsonArray
                           ?? new System.Text.Json.Nodes.JsonArray()).OfType<System.Text.Json.Nodes.JsonObject>())
        {
            // Skips entries that have no kind or whose kind fails IsLabelKind.
            var kind = Str(d["kind"]); if (kind is null || !IsLabelKind(kind)) continue;
            if (Str(d["status"]) == "planned") continue;
            // A document shows for every vertical when it has no "verticals" array, and no
            // vertical filter is applied when VerticalHere returns null.
            if (vertical is not null && d["verticals"] is System.Text.Json.Nodes.JsonArray vs
                && vs.Select(Str).Contains(vertical) is false) continue;
            var title = LabelText(d["title"]);
            var hint = LabelText(d["hint"]);
            // An empty or blank search keeps every entry; otherwise the term may match the title,
            // hint or kind, ignoring case. For example, "price" matches a document whose hint
            // contains "Price".
            if (q.Length > 0 && (title + " " + hint + " " + kind)
                .Contains(q, StringComparison.CurrentCultureIgnoreCase) is false) continue;
            out_.Add(new(kind, title, hint));
        }
        return out_;
    }

    /// <summary>
    /// Uses the title of the first object in "groups" and falls back to "Labels" when that title is
    /// missing or empty.
    /// </summary>
    public string LabelGroupTitle()
        => LabelText((LabelCat["groups"] as System.Text.Json.Nodes.JsonArray
                ?? new System.Text.Json.Nodes.JsonArray())
            .OfType<System.Text.Json.Nodes.JsonObject>().FirstOrDefault()?["title"]) is { Length: > 0 } t
            ? t : "Labels";

    /// <summary>
    /// True only while the switch is on and the selected kind passes IsLabelKind.
    /// </summary>
    public bool LabelSelected => PosLabelSwitch.On
        && _ui.Kind is { } k && IsLabelKind(k);

    /// <summary>
    /// Ignores the call when the switch is off or the kind is not a label kind, so SelectCore only
    /// ever receives label kinds.
    /// </summary>
    public void SelectLabel(string kind)
    {
        if (PosLabelSwitch.On is false || IsLabelKind(kind) is false) return;
        SelectCore(kind);
    }

    public string? LabelTitle(string kind) => LabelText(PosPrintDocsLabel.Doc(kind)?["title"]);
    public string? LabelHint(string kind) => LabelText(PosPrintDocsLabel.Doc(kind)?["hint"]);

    /// <summary>Свод ключа по CandidateFile для выбранного документа (рабочее место и устройство
    /// — из портов).</summary>
    public System.Text.Json.Nodes.JsonObject? LabelResolved()
    {
        // Returns null when nothing is selected; a null workspace passes null as the first port
        // value, and the last four values are always null.
        if (_ui.Kind is not { } kind) return null;
        var ws = _p.Workspace();
        return PosPrintDocsLabel.Resolve(CandidateFile(), kind, new(
            ws?.Item1, _p.DeviceId(), null, null, null, null));
    }

    /// <summary>
    /// Reads from the "label" object of a fresh resolution; every call resolves again.
    /// </summary>
    public System.Text.Json.Nodes.JsonNode? LabelValue(string key)
        => LabelResolved()?["label"] is System.Text.Json.Nodes.JsonObject l ? l[key] : null;

    /// <summary>
    /// Reads the same resolution, but from its "effective" object.
    /// </summary>
    public System.Text.Json.Nodes.JsonNode? LabelCommon(string key)
        => LabelResolved()?["effective"] is System.Text.Json.Nodes.JsonObject e ? e[key] : null;

    /// <summary>Провенанс развернутого пути: "effective.size.width", "label.copies", …</summary>
    public string? LabelSource(string path)
        => LabelResolved()?["provenance"] is System.Text.Json.Nodes.JsonObject p
            ? Str(p[path]) : null;

    /// <summary>
    /// Returns the existing "label" object, or attaches a new empty one in place of a missing or
    /// non-object value; EditLabel removes it again if it stays empty.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject LabelOf(System.Text.Json.Nodes.JsonObject d)
        => d["label"] as System.Text.Json.Nodes.JsonObject
           ?? (System.Text.Json.Nodes.JsonObject)(d["label"] = new System.Text.Json.Nodes.JsonObject())!;

    /// <summary>Установка ключа label-документа в СВОЙ слой + отпечаток — ответ = то, что
    /// уедет на диск; пустая `label` удаляется (выбрал то же, что унаследовал — это не запись).</summary>
    private void EditLabel(Action<System.Text.Json.Nodes.JsonObject> change)
    {
        // Every edit is a no-op unless a label document is selected.
        if (LabelSelected is false) return;
        // The change works on a deep copy, so the draft held by the current _ui is never mutated.
        var draft = (System.Text.Json.Nodes.JsonObject)_ui.SheetDraft.DeepClone();
        change(draft);
        // Removing the last override leaves an empty object. For example, clearing the size on a
        // label holding only width and height leaves {}, and the key is then dropped.
        if (draft["label"] is System.Text.Json.Nodes.JsonObject l && l.Count == 0)
            draft.Remove("label");
        // Each edit also clears the banner and its text.
        Set(_ui with { SheetDraft = draft, Banner = null, BannerText = null });
    }

    /// <summary>
    /// Formats with the invariant culture before parsing, so 58.5 becomes the JSON number 58.5 even
    /// where the culture writes a decimal comma.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode Num(double v) => System.Text.Json.Nodes.JsonNode.Parse(
        v.ToString(System.Globalization.CultureInfo.InvariantCulture))!;

    // ─── ТИПИЗИРОВАННОЕ ЧТЕНИЕ логических ключей: реестры — каталог
    //     label-документов (sizes/enums/content/labelFields.*); запись — через EditLabel. ───

    public IReadOnlyList<(string Id, double W, double H)> LabelSizes()
    {
        // Returns nothing when there is no selection or the document is unknown.
        if (_ui.Kind is not { } kind || PosPrintDocsLabel.Doc(kind) is not { } doc)
            return Array.Empty<(string, double, double)>();
        // Размеры документа — имена; числа w/h — из реестра sizes каталога.
        var meta = (LabelCat["sizes"] as System.Text.Json.Nodes.JsonArray
                    ?? new System.Text.Json.Nodes.JsonArray())
            .OfType<System.Text.Json.Nodes.JsonObject>()
            .ToDictionary(s => Str(s["id"]) ?? "", s => s);
        var out_ = new List<(string, double, double)>();
        // Keeps the order of the document's "sizes" list and skips names that are missing from the
        // registry or lack w or h. Registry ids must be unique: ToDictionary throws on a repeat,
        // and entries without an id all map to "".
        foreach (var id in (doc["sizes"] as System.Text.Json.Nodes.JsonArray
                            ?? new System.Text.Json.Nodes.JsonArray()).Select(Str).OfType<string>())
            if (meta.TryGetValue(id, out var m)
                && m["w"] is System.Text.Json.Nodes.JsonValue jw && m["h"] is System.Text.Json.Nodes.JsonValue jh)
                out_.Add((id, jw.GetValue<double>(), jh.GetValue<double>()));
        return out_;
    }

    /// <summary>Размер ПОИМЁННО; null — «как у знатока» (ключи убираются: двойного источника нет).</summary>
    public void SetLabelSize(string? presetId)
    {
        // An unknown preset finds the default tuple, whose Id is null. For example, "x" returns
        // here before any edit.
        var size = presetId is null ? default : LabelSizes().FirstOrDefault(s => s.Id == presetId);
        if (presetId is not null && size.Id is null) return;
        EditLabel(d =>
        {
            var l = LabelOf(d);
            // Null removes both width and height, so size comes only from the inherited layers.
            if (presetId is null) { l.Remove("width"); l.Remove("height"); }
            else { l["width"] = Num(size.W); l["height"] = Num(size.H); }
        });
    }

    /// <summary>orientation / textSize / count / output; null убирает override.</summary>
    public void SetLabelEnum(string key, string? value)
    {
        // Only these four keys can be written through this method.
        if (key is not ("orientation" or "textSize" or "count" or "output")) return;
        // The value must appear in LabelEnum for the selected document. For example, an output
        // that is absent from the document's "outputs" is rejected.
        if (value is not null && LabelEnum(key).Contains(value) is false) return;
        EditLabel(d =>
        {
            var l = LabelOf(d);
            if (value is null) l.Remove(key); else l[key] = (string)value;
        });
    }

    /// <summary>content.fields: true/false; null убирает override.</summary>
    public void SetLabelField(string key, bool? on)
    {
        // Only keys listed in the document's content.allowed can be toggled.
        if (LabelContent().Contains(key) is false) return;
        EditLabel(d =>
        {
            var l = LabelOf(d);
            var f = l["fields"] as System.Text.Json.Nodes.JsonObject ?? new();
            if (on is null) f.Remove(key); else f[key] = (bool)on;
            // Removing the last field override drops "fields" entirely, which can in turn leave
            // "label" empty for EditLabel to remove.
            if (f.Count == 0) l.Remove("fields"); else l["fields"] = f;
        });
    }

    /// <summary>
    /// Copies are written at the draft root, not inside "label", and are clamped to the catalog
    /// limits. Without limits the range is 1..50, so 80 becomes 50 and 0 becomes 1.
    /// </summary>
    public void SetLabelCopies(int? n)
    {
        if (LabelSelected is false) return;
        var lim = LabelCat["limits"]?["copies"];
        var min = Int(lim?["min"]) ?? 1;
        var max = Int(lim?["max"]) ?? 50;
        EditLabel(d =>
        {
            if (n is null) d.Remove("copies");
            else d["copies"] = Num(Math.Clamp(n.Value, min, max));
        });
    }

    /// <summary>
    /// Returns the selected document's content.allowed in order, dropping entries for which Str
    /// yields null.
    /// </summary>
    public IReadOnlyList<string> LabelContent()
        => _ui.Kind is { } k
           && PosPrintDocsLabel.Doc(k)?["content"]?["allowed"] is System.Text.Json.Nodes.JsonArray a
            ? [..a.Select(Str).OfType<string>()]
            : Array.Empty<string>();

    /// <summary>
    /// Takes the catalog list and, for "output" and "count", keeps only the values the document
    /// allows, in catalog order. For example, catalog [a,b,c] with document outputs [c,a] gives
    /// [a,c].
    /// </summary>
    public IReadOnlyList<string> LabelEnum(string name)
    {
        var all = (LabelCat["enums"]?[name] as System.Text.Json.Nodes.JsonArray)?
            .Select(Str).OfType<string>().ToList() ?? [];
        if (_ui.Kind is not { } kind) return all;
        var doc = PosPrintDocsLabel.Doc(kind);
        return name switch
        {
            "output" => doc?["outputs"] is System.Text.Json.Nodes.JsonArray o
                ? all.Where(v => o.Select(Str).Contains(v)).ToList() : all,
            "count" => doc?["count"]?["allowed"] is System.Text.Json.Nodes.JsonArray c
                ? all.Where(v => c.Select(Str).Contains(v)).ToList() : all,
            _ => all
        };
    }

    /// <summary>
    /// Looks up texts, then labelFields title, then content title, and falls back to the key itself
    /// when the result is missing or empty.
    /// </summary>
    public string LabelWord(string key)
        => LabelText(LabelCat["texts"]?[key]
                     ?? LabelCat["labelFields"]?[key]?["title"]
                     ?? LabelCat["content"]?[key]?["title"]) is { Length: > 0 } t ? t : key;

    /// <summary>Эффективное значение для выделения ручки: свой слой → doc.default; null — ручки нет.</summary>
    public string? LabelEffective(string key)
    {
        // An own-layer value wins. Otherwise orientation defaults to the document's orientation or
        // "portrait", count to the document default (possibly null), textSize to "normal", and any
        // other key to null.
        if (_ui.Kind is not { } kind || PosPrintDocsLabel.Doc(kind) is not { } doc) return null;
        if (Str(LabelResolved()?["label"] is System.Text.Json.Nodes.JsonObject l ? l[key] : null)
                is { } v) return v;
        return key switch
        {
            "orientation" => Str(doc["size"]?["orientation"]) ?? "portrait",
            "count" => Str(doc["count"]?["default"]),
            "textSize" => "normal",
            _ => null
        };
    }

    /// <summary>
    /// An own-layer value wins, even an explicit false; otherwise the document's content.default is
    /// used, and a missing entry counts as off.
    /// </summary>
    public bool LabelFieldOn(string key)
    {
        if (Bool(LabelResolved()?["label"] is System.Text.Json.Nodes.JsonObject l
                ? l["fields"]?[key] : null) is { } own) return own;
        return Bool(_ui.Kind is { } k ? PosPrintDocsLabel.Doc(k)?["content"]?["default"]?[key] : null)
               is true;
    }

    /// <summary>Размер этикетки для макета: свой слой → doc.size → 58×40.</summary>
    public (double W, double H) LabelEffectiveSize()
    {
        // Orientation is not applied here; only LabelPagePreview swaps width and height.
        var l = LabelResolved()?["label"] as System.Text.Json.Nodes.JsonObject;
        var doc = _ui.Kind is { } k ? PosPrintDocsLabel.Doc(k)?["size"] as System.Text.Json.Nodes.JsonObject : null;
        return (ReadNum(l?["width"]) ?? ReadNum(doc?["width"]) ?? 58,
                ReadNum(l?["height"]) ?? ReadNum(doc?["height"]) ?? 40);
    }

    /// <summary>Подпись выбранного варианта для сводки: output — подстановки {name}/{page}/{cols}/{rows}.</summary>
    public string LabelOptionWord(string key, string value)
    {
        // Builds the text key from the option. For example, key "output" with value "sheet" looks
        // up "output.sheet", and key "orientation" with "portrait" looks up
        // "orientation.portrait".
        var w = LabelWord((key == "output" ? "output." : key + ".") + value);
        if (key != "output") return w;
        // {name} в сводке не показывается: подстановка убирается вместе с кавычками.
        w = Regex.Replace(w, @"\s*[“«„""]?\{name\}[”»“""]?", "");
        // The default sheet layout is computed only when a placeholder needs it; missing values
        // fall back to "A4" and "?".
        if (w.Contains("{page}") || w.Contains("{cols}") || w.Contains("{rows}"))
        {
            var (lw, lh) = LabelEffectiveSize();
            var d = PosPrintDocsLabel.DefaultSheetLayout(lw, lh);
            w = w.Replace("{page}", Str(d["page"]) ?? "A4")
                 .Replace("{cols}", (Int(d["cols"])?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? "?")
                 .Replace("{rows}", (Int(d["rows"])?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? "?");
        }
        // Collapses double spaces left by the removals and trims the ends.
        return Regex.Replace(w, @"\s{2,}", " ").Trim();
    }

    // ─── ПРЕДПРОСМОТР: размер с учётом ориентации, включённые поля, штрихкод, вывод и кегль. ───

    /// <summary>Страница предпросмотра из своего слоя `label` и документа. Null — превью снято.</summary>
    public LabelPage? LabelPagePreview()
    {
        // Returns null unless a label document is selected and found in the catalog.
        if (LabelSelected is false || _ui.Kind is not { } kind
            || PosPrintDocsLabel.Doc(kind) is not { } doc) return null;
        var l = LabelResolved()?["label"] as System.Text.Json.Nodes.JsonObject ?? new();
        var doc0 = doc["size"] as System.Text.Json.Nodes.JsonObject;
        var w = ReadNum(l["width"]) ?? ReadNum(doc0?["width"]) ?? 58;
        var h = ReadNum(l["height"]) ?? ReadNum(doc0?["height"]) ?? 40;
        // Landscape swaps the sides. For example, 58×40 becomes 40×58, with the orientation taken
        // from the own layer or else from the document size.
        if ((Str(l["orientation"]) ?? Str(doc0?["orientation"])) == "landscape") (w, h) = (h, w);
        // Lines are the titles of the allowed fields that are switched on, in content.allowed
        // order.
        var lines = LabelContent().Where(LabelFieldOn).Select(LabelWord).ToList();
        // A barcode kind of "none" counts as no barcode.
        var barcode = Str(l["code"]?["kind"]) ?? Str(doc["code"]?["default"]?["kind"]);
        return new LabelPage(w, h, lines, barcode is null or "none" ? null : barcode,
            Str(l["output"]) ?? "label", Str(l["textSize"]) ?? "normal");
    }

    /// <summary>
    /// Accepts a numeric value as a double or an int; objects, arrays and non-numeric values give
    /// null.
    /// </summary>
    private static double? ReadNum(System.Text.Json.Nodes.JsonNode? n) => n is System.Text.Json.Nodes.JsonValue v
        ? (v.TryGetValue<double>(out var d) ? d : v.TryGetValue<int>(out var i) ? i : null) : null;

    // Вкладки ручек: вид / состав (блоки) / принтер / авто.
    public static readonly IReadOnlyList<string> Tabs = ["look", "blocks", "printer", "auto"];

    /// <summary>ПК-реестр печатных документов.</summary>
    public static readonly IReadOnlyList<string> PcPrintedDocs =
        ["pos.precheck", "pos.guest-memo", "pos.receipt-copy", "pos.refund-copy", "kitchen.ticket",
         "money.x-report", "money.z-report", "money.cash-in", "money.cash-out",
         "money.writeoff", "money.open-bills", "money.day-summary", "money.waiter-report",
         "pos.order-ticket", "delivery.slip", "kitchen.course", "pos.wifi",
         "pos.voucher", "kitchen.stoplist", "kitchen.expo"];

    // Команды кассы → вид печатного документа.
    public static readonly IReadOnlyDictionary<string, string> CommandKinds
        = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["precheck"] = "pos.precheck",
            ["sendKitchen"] = "kitchen.ticket",
            ["xReport"] = "money.x-report",
            ["closeCashShift"] = "money.z-report",
        };

    /// <summary>
    /// Holds this fixed set of six setting names.
    /// </summary>
    private static readonly HashSet<string> Whole = new()
    {
        "printer", "auto", "fallback", "autoWhen", "margins", "columns"
    };

    /// <summary>
    /// Key prefixes "device-" for Device and "workspace-" for any other level. For example, Device
    /// with Id "7" gives "device-7".
    /// </summary>
    public sealed record OwnLevel(PrintDocLevel Level, string Id, string Name, bool Here)
    {
        public string Key => (Level == PrintDocLevel.Device ? "device-" : "workspace-") + Id;
    }

    public sealed partial record Preset(string Id, string Title, IReadOnlyList<string> Fields,
        Func<PrintDocSettings, PrintDocSettings> Apply);
}
