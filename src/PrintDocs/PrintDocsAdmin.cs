/*
 * Runs the print-documents admin window for one location. The constructor wires a document model
 * to callbacks. They read the last loaded location file with the pending queue laid over it, save
 * through a sync that queues unsent edits, and test-print through a relay. LoadAsync gets the
 * owner id first, then loads the location file, register registry and bridge printers in parallel.
 * It flushes queued edits once the file is ready and reopens whatever document or format was open.
 * The chosen branch lives in WorkspaceSel and DeviceSel, from which Level is derived, and both the
 * document model and the sheet/label format editor read it. Every write reply's text replaces the
 * cached file through AdoptText, and Changed fires after each state change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Session;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;

namespace BrareTec.PrintDocs;

/// <summary>
/// Срез «Печать → Документы» для точки: модель окна, очередь досылки и писатель;
/// выбор ветки (точка, рабочее место, касса), редактор форматов листа и этикетки,
/// пробная печать через мост.
/// </summary>
public sealed class PrintDocsAdmin
{
    /// <summary>
    /// Subfolder of the data directory that holds the pending-edit queue file; renaming it points
    /// the queue at a new file, so edits already queued on disk would no longer be found.
    /// </summary>
    public const string PendingDir = "print-docs-admin";

    // ── состояние ──────────────────────────────────────────────

    private readonly PrintDocsAdminPorts _p;
    /// <summary>
    /// Used for document saves, flushes and discards; format edits skip it and go straight to
    /// Writer.
    /// </summary>
    private readonly PosPrintDocsSync _sync;
    /// <summary>
    /// Replaced only by AdoptText and set to null when the file load fails, in which case FileView
    /// starts from an empty object.
    /// </summary>
    private JsonObject? _file;            // файл точки, на котором построена модель

    /// <summary>
    /// These two strings are both the catalog roots read through Root and the field names inside a
    /// format draft, such as "sheet.margins" or "label.width".
    /// </summary>
    public const string FormatSheet = "sheet";
    public const string FormatLabel = "label";

    /// <summary>
    /// Order matters here: Pending and Writer must exist before the sync that combines them, and
    /// the model's callbacks close over this instance so they see later selection changes without
    /// being rebuilt.
    /// </summary>
    public PrintDocsAdmin(PrintDocsAdminPorts ports)
    {
        _p = ports;
        Pending = new PosPrintDocsPending(Path.Combine(ports.DataDir, PendingDir, "print-docs-pending.json"));
        // Outgoing frames are re-stamped by AsOther before SendFrame, and a missing SendFrame port
        // passes null through. The tag is "biz-" plus the first six hex characters of a new GUID,
        // so each instance gets a different one.
        Writer = new PosPrintDocsWriter(ports.Storage, ports.Bucket, ports.SendFrame is null ? null : (f, ct) => ports.SendFrame(AsOther(f), ct),
            "biz-" + Guid.NewGuid().ToString("N")[..6], ports.Now);
        _sync = new PosPrintDocsSync(Writer, Pending);
        // Each callback reads the current state lazily. After PickWorkspace or PickDevice, the
        // model's next Open or Save sees the new branch, and Save, Status and Discard all act on
        // this location regardless of the location argument.
        Model = new PosPrintDocsModel(new PosPrintDocsPorts
        {
            Location = () => ports.LocationId,
            Workspace = () => WorkspaceSel is { } w ? (w, WorkspaceName(w)) : null,
            DeviceId = () => DeviceSel,
            // Снимок последней загрузки: модель зовёт это на каждый Open()/Save(), не дожидаясь LoadAsync.
            File = _ => FileView(),
            Save = (loc, edit, ct) => SaveAsync(edit, ct),
            Status = _ => Pending.Status(ports.LocationId),
            Discard = (_, ct) => DiscardAsync(ct),
            CanEdit = () => Editable,
            Approve = () => Task.FromResult(false),
            TestPrint = (loc, doc, target, intent, ct) => TestAsync(doc, target, intent, null, ct),
            TestPrintByRole = (loc, doc, target, role, ct) => TestAsync(doc, target, null, role, ct),
            Locale = ports.Locale,
            Paper = ports.Paper,
            LocationInfo = _ => (ports.LocationName, ports.Currency),
            Now = () => ports.Now().ToLocalTime(),
        });
        // Texts is assigned after the model is built because the port object has no slot for it.
        Model.Texts = new PosPrintDocsTexts(ports.Text);
    }

    public PosPrintDocsModel Model { get; }
    public PosPrintDocsPending Pending { get; }
    public PosPrintDocsWriter Writer { get; }
    public string LocationId => _p.LocationId;
    public string LocationName => _p.LocationName;

    // ── загрузка ───────────────────────────────────────────────

    public PrintDocsFileState FileState { get; private set; }
    public PrintDocsListState RegistryState { get; private set; }
    public PrintDocsListState PrintersState { get; private set; }

    /// <summary>
    /// The lists start empty rather than null, so bindings and the LINQ checks below work before
    /// the first load.
    /// </summary>
    public IReadOnlyList<PrintDocsWorkspace> Workspaces { get; private set; } = Array.Empty<PrintDocsWorkspace>();
    public IReadOnlyList<PrintDocsRegister> Registers { get; private set; } = Array.Empty<PrintDocsRegister>();
    public IReadOnlyList<LocationPrinter> Printers { get; private set; } = Array.Empty<LocationPrinter>();

    public string? WorkspaceSel { get; private set; }
    public string? DeviceSel { get; private set; }
    /// <summary>
    /// The printer chosen for test prints; cleared when the printer list reloads without it.
    /// </summary>
    public string? TestDevice { get; private set; }
    public PrintDocsTestCode? TestResult { get; private set; }

    /// <summary>
    /// Writing needs both the permission and a Ready file, so an absent or unreadable location file
    /// blocks every save, flush-independent edit and format write.
    /// </summary>
    public bool Editable => _p.CanEdit() && FileState == PrintDocsFileState.Ready;
    public bool ReadOnly => !_p.CanEdit();
    /// <summary>
    /// While printers are still loading this stays false, so the view does not claim there are no
    /// printers too early; a failed load leaves the list empty and makes it true.
    /// </summary>
    public bool NoPrinters => PrintersState != PrintDocsListState.Loading && Printers.Count == 0;
    /// <summary>
    /// A test print needs a loaded file, a relay port and at least one known printer.
    /// </summary>
    public bool CanTest => FileState == PrintDocsFileState.Ready && _p.Relay is not null && !NoPrinters;

    public event Action? Changed;
    private void Raise() => Changed?.Invoke();

    /// <summary>
    /// Model, Overridden and the format editor all read through here, so they see queued but unsent
    /// edits as if they were already saved.
    /// </summary>
    public JsonObject FileView()
    {
        // Копия: очередь накладывается на неё, снимок загрузки не меняется.
        var basis = _file is null ? new JsonObject() : (JsonObject)_file.DeepClone();
        return Pending.Overlay(_p.LocationId, basis);
    }

    /// <summary>
    /// A missing or legacy workspace set yields no workspaces. A row shows its Label, except that a
    /// blank Name makes it show the id instead.
    /// </summary>
    public static IReadOnlyList<PrintDocsWorkspace> WorkspacesOf(JsonObject? file)
    {
        var set = PosWorkspaces.Read(file);
        if (set is null || set.Legacy) return Array.Empty<PrintDocsWorkspace>();
        return set.Workspaces.Select(w => new PrintDocsWorkspace(w.Id, string.IsNullOrWhiteSpace(w.Name) ? w.Id : w.Label)).ToArray();
    }

    /// <summary>
    /// Builds the register rows from a registry reply. It skips hidden devices and customer
    /// screens, picks a label and sorts by freshness group and then by newest lastSeenAt.
    /// </summary>
    public static IReadOnlyList<PrintDocsRegister> RegistersOf(JsonObject registers, JsonObject? file, DateTimeOffset now)
    {
        var set = PosWorkspaces.Read(file);
        // Workspace bindings come only from a non-legacy set in the given file; with a null file
        // every row's workspace is null.
        IReadOnlyDictionary<string, string>? byDevice = set is { Legacy: false } ? set.Routing.ByDevice : null;
        // Freshness order: fresh 0, idle 1, stale 2, and any other value falls to 3 through
        // GetValueOrDefault.
        var rank = new Dictionary<string, int>(StringComparer.Ordinal) { ["fresh"] = 0, ["idle"] = 1, ["stale"] = 2 };
        var rows = new List<(PrintDocsRegister Row, string LastSeen)>();
        var map = registers["registers"] as JsonObject ?? new JsonObject();
        // Экраны покупателя в окно не попадают, хотя в реестре сидят рядом с кассами.
        foreach (var (id, n) in map)
        {
            if (n is not JsonObject r) continue;
            var freshness = PosDeviceReport.Freshness(r, now);
            if (freshness == "hidden") continue;
            var device = PosDeviceReport.Sanitize(r["device"]);
            if (PosDeviceReport.Kind(device, id) == "customerScreen") continue;
            // Label fallback chain: name, then deviceName, then the sanitized or raw device model,
            // then the id cut to eight characters. For example, with no names and id "a1b2c3d4e5"
            // the label is "a1b2c3d4".
            var label = Str(r["name"]) is { Length: > 0 } name ? name
                      : Str(r["deviceName"]) is { Length: > 0 } admin ? admin
                      : Str(device?["model"] ?? (r["device"] as JsonObject)?["model"]) is { Length: > 0 } model ? model
                      : id.Length > 8 ? id[..8] : id;
            // A missing lastSeenAt becomes an empty string, which the descending ordinal sort
            // places last within its freshness group.
            rows.Add((new PrintDocsRegister(id, label, byDevice?.GetValueOrDefault(id), freshness), Str(r["lastSeenAt"]) ?? ""));
        }
        // Сначала живые и недавние, в каждой группе — самые свежие наверху.
        return rows.OrderBy(r => rank.GetValueOrDefault(r.Row.Freshness, 3))
                  .ThenByDescending(r => r.LastSeen, StringComparer.Ordinal)
                  .Select(r => r.Row).ToArray();
    }

    /// <summary>
    /// Starts by marking all three sources Loading with one Raise. If the owner id cannot be
    /// fetched, all three are marked Failed, because every path below depends on it; cancellation
    /// still propagates.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        FileState = PrintDocsFileState.Loading;
        RegistryState = PrintDocsListState.Loading;
        PrintersState = PrintDocsListState.Loading;
        Raise();

        string owner;
        try { owner = await _p.OwnerId(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _p.Log("printDocs admin: нет владельца — " + ex.GetType().Name);
            FileState = PrintDocsFileState.Failed;
            RegistryState = PrintDocsListState.Failed;
            PrintersState = PrintDocsListState.Failed;
            Raise();
            return;
        }
        // Each loader catches its own failures and sets its own state, so one failing source does
        // not stop the others.
        await Task.WhenAll(LoadFileAsync(owner, ct), LoadRegistryAsync(owner, ct), LoadPrintersAsync(ct)).ConfigureAwait(false);

        // Queued edits are flushed only once the file is Ready, because a flush writes against
        // that file and Editable would refuse it otherwise.
        if (FileState == PrintDocsFileState.Ready && Pending.Get(_p.LocationId).Count > 0)
            await FlushAsync(ct).ConfigureAwait(false);
        // Runs last so the open document or format is rebuilt from the freshly adopted file.
        ReloadOpenDoc();
    }

    /// <summary>
    /// Refreshes whatever is open after the file changed. A dirty format draft or dirty document is
    /// kept untouched and only a redraw is raised; otherwise the format is reloaded or the document
    /// reopened.
    /// </summary>
    private void ReloadOpenDoc()
    {
        if (FormatKind is not null)
        {
            if (!FormatDirty) LoadFormat();
            Raise();
            return;
        }
        var open = Model.Ui.Kind;
        if (open is null) return;
        if (Model.Ui.Dirty) { Raise(); return; }
        var level = Model.Ui.Level;
        Model.Open(open);
        // The level held before Open is set again only when it is not Default and the model still
        // lists it, such as a workspace that still exists in the new file.
        if (level != PrintDocLevel.Default && Model.Levels().Contains(level)) Model.SetLevel(level);
    }

    /// <summary>
    /// Both document saves and format writes use this key, so they always write the same location
    /// file.
    /// </summary>
    private string Key(string ownerId) => PosViewSettingsRepository.LocationPath(ownerId, _p.LocationId);

    /// <summary>
    /// Any failure other than cancellation of this token is recorded. A missing object becomes
    /// Absent, while any other error, including an unrelated cancellation, becomes Unreadable.
    /// </summary>
    private async Task LoadFileAsync(string owner, CancellationToken ct)
    {
        try
        {
            var text = await _p.Storage.DownloadTextAsync(_p.Bucket(), Key(owner), ct).ConfigureAwait(false);
            AdoptText(text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _file = null;
            FileState = StorageReadFailures.Classify(ex) == StorageReadFailure.NoFile
                ? PrintDocsFileState.Absent
                : PrintDocsFileState.Unreadable;
            _p.Log($"printDocs admin {_p.LocationId}: файл точки — {FileState}");
        }
        Raise();
    }

    /// <summary>
    /// Shared by the initial load and every save or flush reply. Each write therefore also
    /// refreshes workspaces and printer groups from the returned text.
    /// </summary>
    private void AdoptText(string text)
    {
        // Text that parses to a non-object JSON value is treated the same as text that does not
        // parse: Unreadable.
        JsonObject? doc; try { doc = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { doc = null; }
        _file = doc;
        FileState = doc is null ? PrintDocsFileState.Unreadable : PrintDocsFileState.Ready;
        Workspaces = WorkspacesOf(doc);
        Groups = PrinterGroups.SanitizeGroups((doc?["appearance"] as JsonObject)?["printerGroups"]) ?? Array.Empty<PrinterGroup>();
        // Рабочего места, которого в файле больше нет, выбор не держит.
        if (WorkspaceSel is { } ws && Workspaces.All(w => w.Id != ws)) WorkspaceSel = null;
    }

    /// <summary>
    /// Catalog documents for this vertical, kept only when they match every word of the current
    /// search.
    /// </summary>
    public IReadOnlyList<PrintDocDef> Docs()
    {
        var words = PosPrintDocsModel.QueryWords(Model.Ui.Search);
        return PosPrintDocsModel.Catalog.ForVertical(_p.Vertical).Where(d => Model.Matches(d, words)).ToArray();
    }

    /// <summary>
    /// Kinds opened earlier are shown only if they are still documents or formats of this vertical,
    /// and at most RecentWindow of them.
    /// </summary>
    public IReadOnlyList<string> Recent()
    {
        var known = PosPrintDocsModel.Catalog.ForVertical(_p.Vertical).Select(d => d.Kind).ToHashSet(StringComparer.Ordinal);
        known.UnionWith(FormatDocsAll().Where(d => ForVertical(d.Def)).Select(d => d.Kind));
        return _recent.Where(known.Contains).Take(RecentWindow).ToArray();
    }

    /// <summary>
    /// Always closes the format editor first. A kind that is a format but not a document opens the
    /// format editor and clears the model's document. An unknown or null kind opens the first
    /// filtered document, and only an explicitly requested kind is remembered.
    /// </summary>
    public void Open(string? kind = null)
    {
        CloseFormat();
        if (kind is not null && PosPrintDocsModel.Def(kind) is null && FormatDoc(kind) is not null)
        {
            Model.Open(null);
            SelectFormat(kind);
            return;
        }
        var target = kind is not null && PosPrintDocsModel.Def(kind) is not null ? kind : Docs().FirstOrDefault()?.Kind;
        Model.Open(target);
        if (target is not null && kind is not null) Remember(target);
    }

    // Последние открытые, пока живёт окно; в файл не пишутся.
    private readonly List<string> _recent = [];
    private const int RecentWindow = 4;

    /// <summary>
    /// A kind with no document definition is sent to the format editor; otherwise the current
    /// branch level is carried over to the newly selected document.
    /// </summary>
    public void Select(string kind)
    {
        if (PosPrintDocsModel.Def(kind) is null) { SelectFormat(kind); return; }
        CloseFormat();
        var want = Level;     // не потерять выбранную ветку
        Model.Select(kind);
        if (want != PrintDocLevel.Default && Model.Ui.Level != want) Model.SetLevel(want);
        Remember(kind);
        Raise();
    }

    /// <summary>
    /// Most-recent-first list. For example, [a,b,c,d] plus e gives [e,a,b,c], while [a,b,c,d] plus
    /// c gives [c,a,b,d] with no duplicate.
    /// </summary>
    private void Remember(string kind)
    {
        _recent.Remove(kind);
        _recent.Insert(0, kind);
        if (_recent.Count > RecentWindow) _recent.RemoveRange(RecentWindow, _recent.Count - RecentWindow);
    }

    /// <summary>Есть ли у документа непустые настройки в какой-либо ветке рабочего места или кассы.</summary>
    public bool Overridden(string kind)
    {
        // Reads FileView, so overrides that are still queued count as present.
        var sec = PosPrintDocs.Sanitize(FileView()["printDocs"]);
        if (sec is null) return false;
        return sec.ByWorkspace.Values.Any(d => d.GetValueOrDefault(kind) is { IsEmpty: false })
            || sec.ByDevice.Values.Any(b => b.Docs.GetValueOrDefault(kind) is { IsEmpty: false });
    }

    public static bool HasPreview(string kind) => PosPrintDocsModel.PrintedHere(kind);

    // ── редактор формата (лист и этикетка) ────────────────────
    //
    // Каталог форматов читается из каталога модели: группы, поля, перечисления,
    // ограничения и подписи. Своего списка свойств здесь нет.

    public string? FormatKind { get; private set; }
    public bool FormatBusy { get; private set; }
    public JsonObject FormatBase { get; private set; } = new();
    public JsonObject FormatDraft { get; private set; } = new();
    public PrintDocsSaveKind? FormatSaved { get; private set; }
    public bool FormatDirty => FormatKind is not null && !JsonNode.DeepEquals(FormatBase, FormatDraft);

    /// <summary>Черновик открытого формата, иначе — документа.</summary>
    public bool Dirty => FormatKind is null ? Model.Ui.Dirty : FormatDirty;

    private static JsonObject Root => PosPrintDocsModel.Catalog.Root;

    private static string? FStr(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static double? FNum(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>Формат без списка вертикалей подходит всем; со списком — только перечисленным.</summary>
    private bool ForVertical(JsonObject def)
    {
        // An empty vertical or a missing or non-array verticals entry accepts the format.
        if (!string.IsNullOrEmpty(_p.Vertical) && def["verticals"] is JsonArray arr)
            return arr.Any(x => FStr(x) == _p.Vertical);
        return true;
    }

    /// <summary>Строки оглавления форматов, отфильтрованные строкой поиска.</summary>
    public IReadOnlyList<PrintDocsFormatDoc> FormatDocs()
    {
        // Matching lowercases the title, hint and kind and folds ё into е; every query word must
        // occur somewhere in that text.
        var words = PosPrintDocsModel.QueryWords(Model.Ui.Search);
        var docs = new List<PrintDocsFormatDoc>();
        // Sheet formats are listed before label formats, and a doc without a group is grouped
        // under its format name.
        foreach (var (format, node) in new (string Format, JsonNode Node)[] { (FormatSheet, Root[FormatSheet]!), (FormatLabel, Root[FormatLabel]!) })
        {
            var arr = node?["docs"] as JsonArray ?? new JsonArray();
            foreach (var o in arr.OfType<JsonObject>())
            {
                var kind = FStr(o["kind"]);
                if (kind is null || !ForVertical(o)) continue;
                var doc = new PrintDocsFormatDoc(kind, format, FStr(o["group"]) ?? format, o);
                if (words.Count > 0)
                {
                    var haystack = string.Join(' ', FormatTitle(doc), FormatHint(doc), kind).ToLowerInvariant().Replace('ё', 'е');
                    if (!words.All(haystack.Contains)) continue;
                }
                docs.Add(doc);
            }
        }
        return docs;
    }

    /// <summary>
    /// Searches all formats whatever the vertical or the search text, so a format can be reopened
    /// after the filter changes.
    /// </summary>
    public PrintDocsFormatDoc? FormatDoc(string? kind)
        => kind is null ? null : FormatDocsAll().FirstOrDefault(d => d.Kind == kind);

    private IEnumerable<PrintDocsFormatDoc> FormatDocsAll()
    {
        foreach (var (format, node) in new (string Format, JsonNode Node)[] { (FormatSheet, Root[FormatSheet]!), (FormatLabel, Root[FormatLabel]!) })
        {
            var arr = node?["docs"] as JsonArray ?? new JsonArray();
            foreach (var o in arr.OfType<JsonObject>())
                if (FStr(o["kind"]) is { } kind) yield return new(kind, format, FStr(o["group"]) ?? format, o);
        }
    }

    // ── язык подписей: ru/ka, иначе английский ────────────────

    private string Lang2()
    {
        // Takes the first two letters of the locale. For example, "ru-RU" gives "ru", "de-DE"
        // gives "en", and a null locale gives "en".
        var s = (_p.Locale() ?? "en").ToLowerInvariant();
        if (s.Length > 2) s = s[..2];
        return s is "ru" or "ka" ? s : "en";
    }

    /// <summary>
    /// A localized object falls back from the current language to English and then to an empty
    /// string; a plain string value is used as is.
    /// </summary>
    private string CatText(JsonNode? t)
        => t is JsonObject o ? FStr(o[Lang2()]) ?? FStr(o["en"]) ?? ""
         : FStr(t) ?? "";

    public string FormatTitle(PrintDocsFormatDoc d)
        => CatText(d.Def["title"]) is { Length: > 0 } t ? t : d.Kind;

    public string FormatHint(PrintDocsFormatDoc d) => CatText(d.Def["hint"]);

    public string FormatGroupTitle(string format, string group)
    {
        var g = Root[format]?["groups"] as JsonArray ?? new JsonArray();
        var o = g.OfType<JsonObject>().FirstOrDefault(o => FStr(o["id"]) == group);
        return CatText(o?["title"]) is { Length: > 0 } t ? t : group;
    }

    /// <summary>
    /// Field titles sit under a key built from the format name, for example
    /// Root["sheet"]["sheetFields"][field].
    /// </summary>
    public string FormatFieldTitle(string format, string field)
        => CatText(Root[format]?[format + "Fields"]?[field]?["title"]) is { Length: > 0 } t ? t : field;

    /// <summary>Значения перечисления в порядке каталога.</summary>
    public static IReadOnlyList<string> FormatEnum(string format, string name)
    {
        // Only JSON values are kept, in catalog order; nested objects or arrays in the list are
        // dropped.
        return Root[format]?["enums"]?[name] is JsonArray a
            ? a.Select(n => n is JsonValue v ? v.ToString() : null).OfType<string>().ToArray()
            : [];
    }

    public string FormatEnumText(string format, string name, string value)
    {
        // Enum captions are keyed "name.value" in the format's texts, and a missing caption shows
        // the raw value.
        var t = CatText(Root[format]?["texts"]?[name + "." + value]);
        return t is { Length: > 0 } ? Fill(t) : value;
    }

    /// <summary>Подписи с местом вставки — через это же заполнение.</summary>
    private string Fill(string s)
    {
        // The quoted {name} placeholder is removed with its leading whitespace before any bare
        // {name}. {page}, {cols} and {rows} come from the open format's label.sheetLayout. For
        // example, "Sheet «{name}» {cols}×{rows}" with cols 3 and no rows gives "Sheet 3×…".
        string Part(string key, string dflt)
            => FormatValue("label.sheetLayout." + key) is JsonValue v ? v.ToString() : dflt;
        if (!s.Contains('{')) return s;
        s = System.Text.RegularExpressions.Regex.Replace(s, "\\s*[«“„\"]\\{name\\}[»”“\"]", "");
        return s.Replace("{name}", "")
            .Replace("{page}", Part("page", "A4")).Replace("{cols}", Part("cols", "…")).Replace("{rows}", Part("rows", "…"));
    }

    /// <summary>
    /// An unknown kind is ignored. Otherwise the last save result is cleared and the draft is
    /// rebuilt from the current branch.
    /// </summary>
    public void SelectFormat(string kind)
    {
        if (FormatDoc(kind) is null) return;
        FormatKind = kind; FormatSaved = null; LoadFormat(); Remember(kind); Raise();
    }

    /// <summary>
    /// Drops the base and the draft regardless of FormatDirty.
    /// </summary>
    public void CloseFormat()
    {
        if (FormatKind is null) return;
        FormatKind = null; FormatBase = new(); FormatDraft = new(); FormatSaved = null;
    }

    /// <summary>
    /// Picks the docs node for the current Level. The null-forgiving operators rely on Level, which
    /// returns Workspace only when WorkspaceSel is set and Device only when DeviceSel is set.
    /// </summary>
    private JsonObject? Branch(JsonObject file, string kind)
    {
        var bp = file["printDocs"] as JsonObject;
        var node = Level switch
        {
            PrintDocLevel.Workspace => bp?["byWorkspace"]?[WorkspaceSel!]?["docs"],
            PrintDocLevel.Device => bp?["byDevice"]?[DeviceSel!]?["docs"],
            _ => bp?["docs"],
        };
        return node?[kind] as JsonObject;
    }

    /// <summary>Черновик редактора: enabled/copies и поле формата. Значения — копии,
    /// черновик не делит ссылки с файлом.</summary>
    private static JsonObject EditorPart(JsonObject? branch, string format)
    {
        var o = new JsonObject();
        if (branch is null) return o;
        foreach (var k in new[] { "enabled", "copies", format })
        {
            var v = branch[k];
            if (v is not null) o[k] = v.DeepClone();
        }
        return o;
    }

    /// <summary>
    /// The base comes from FileView, so queued edits are part of it. The draft starts as a deep
    /// clone, so FormatDirty is false until the first SetFormat.
    /// </summary>
    private void LoadFormat()
    {
        var fmt = FormatDoc(FormatKind);
        if (fmt is null) return;
        FormatBase = EditorPart(Branch(FileView(), fmt.Kind), fmt.Format);
        FormatDraft = (JsonObject)FormatBase.DeepClone();
    }

    /// <summary>Кандидат для предпросмотра: введённое на лету, не дожидаясь сохранения.</summary>
    private JsonObject FormatCandidate()
    {
        var basis = FileView();
        var kind = FormatKind;
        // Патча нет или он неприменим — кандидат равен FileView.
        if (kind is null || FormatPatch() is not { } patch) return basis;
        try { return new PrintDocsFormatEdit(Level, kind, patch, WorkspaceSel, DeviceSel).Apply(basis); }
        catch (PrintDocsPatchException) { return basis; }
    }

    private PrintDocResolveContext Ctx => new(WorkspaceSel, DeviceSel);

    /// <summary>Разрешённый формат кандидата: лист — через разбор листа, этикетка — через разбор этикетки.</summary>
    public JsonObject? FormatResolved()
    {
        var fmt = FormatDoc(FormatKind);
        if (fmt is null) return null;
        var raw = FormatCandidate();
        if (fmt.Format != FormatSheet)
            return PosPrintDocsLabel.Resolve(raw, fmt.Kind, new PosPrintDocsLabel.Context(WorkspaceSel, DeviceSel));
        return PosPrintDocsSheet.Resolve(fmt.Kind, raw, Ctx, _p.Vertical, null);
    }

    /// <summary>Действительное значение формата по пути. Размеры этикетки, которых нет
    /// в разборе, берутся из описания формата в каталоге.</summary>
    public JsonNode? FormatValue(string path)
    {
        var fmt = FormatKind is null ? null : FormatDoc(FormatKind);
        if (fmt is null || FormatResolved() is not { } resolved) return null;
        var keys = path.Split('.');
        var node = fmt.Format == FormatLabel && keys[0] == FormatLabel
            ? resolved[FormatLabel] : resolved["effective"];
        var sub = fmt.Format == FormatLabel && keys[0] == FormatLabel ? keys[1..] : keys;
        foreach (var k in sub) node = node?[k];
        if (node is null && fmt.Format == FormatLabel && keys is { Length: 2 } && keys[0] == FormatLabel
                         && keys[1] is "width" or "height" or "gap" or "orientation")
            node = fmt.Def["size"]?[keys[1]];
        return node;
    }

    /// <summary>Источник действительного значения по пути, как его указывает разбор.</summary>
    public string? FormatSource(string path)
    {
        // Provenance is keyed by the full dotted path, not walked segment by segment.
        return FormatResolved()?["provenance"]?[path] is JsonValue v ? v.ToString() : null;
    }

    /// <summary>Задано ли значение в черновике этой ветки.</summary>
    public bool FormatSetHere(string path)
    {
        JsonNode? n = FormatDraft;
        foreach (var k in path.Split('.')) n = n?[k];
        return n is not null;
    }

    /// <summary>
    /// Removing a value whose parent object does not exist does nothing. Setting one creates any
    /// missing parents. For example, SetFormat("label.width", 50) on an empty draft gives
    /// {label:{width:50}}, and clearing it again removes the emptied label object, so the draft can
    /// compare equal to the base.
    /// </summary>
    public void SetFormat(string path, JsonNode? value)
    {
        if (FormatKind is null) return;
        var keys = path.Split('.');
        var node = FormatDraft;
        for (int i = 0; i < keys.Length - 1; i++)
        {
            if (node[keys[i]] is not JsonObject child)
            {
                if (value is null) return;            // удалять нечего
                child = new JsonObject(); node[keys[i]] = child;
            }
            node = child;
        }
        if (value is null) node.Remove(keys[^1]);
        else node[keys[^1]] = value.DeepClone();
        foreach (var fmt in new[] { FormatSheet, FormatLabel })               // опустевший формат уйдёт
            if (FormatDraft[fmt] is JsonObject o && o.Count == 0) FormatDraft.Remove(fmt);
        // Any edit clears the last save result, so a stale "saved" mark is not shown next to
        // unsaved changes.
        FormatSaved = null; Raise();
    }

    public void SetLabelCode(string kind)
    {
        // Keeps the currently resolved code value and defaults it to "barcode". Writing the whole
        // object drops any template, which FormatPatch then sends as an explicit null.
        var value = FStr((FormatValue("label.code") as JsonObject)?["value"]) ?? "barcode";
        SetFormat("label.code", new JsonObject { ["kind"] = kind, ["value"] = value });
    }

    public void SetSheetMargins(int? mm)
    {
        // One millimetre value sets all four sides. The catalog limits default to 5 and 40, so 2
        // becomes 5 and 55 becomes 40, and null removes the margins from this branch.
        if (mm is not { } v) { SetFormat("sheet.margins", null); return; }
        var lim = Root[FormatSheet]?["limits"]?["margin"];
        var clamped = Math.Clamp(v, (int)(FNum(lim?["min"]) ?? 5), (int)(FNum(lim?["max"]) ?? 40));
        SetFormat("sheet.margins", new JsonObject { ["top"] = clamped, ["right"] = clamped, ["bottom"] = clamped, ["left"] = clamped });
    }

    public void SetLabelSize(string field, double? mm)
    {
        // Values are clamped to the catalog limits, 0 to 1000 by default, and rounded to one
        // decimal. For example, 12.34 becomes 12.3.
        if (mm is not { } v) { SetFormat("label." + field, null); return; }
        var lim = Root[FormatLabel]?["limits"]?[field];
        var clamped = Math.Clamp(v, FNum(lim?["min"]) ?? 0, FNum(lim?["max"]) ?? 1000);
        SetFormat("label." + field, JsonValue.Create(Math.Round(clamped * 10) / 10));
    }

    /// <summary>Черновик как патч по полям формата.</summary>
    public JsonObject? FormatPatch()
    {
        // The patch starts from the base-to-draft diff. Composite fields the diff touched are then
        // swapped for the full draft object. For example, changing only the top margin still sends
        // all four margins.
        if (!FormatDirty) return null;
        var patch = PosPrintDocsModel.Diff(FormatBase, FormatDraft);
        // Составные поля входят в патч целиком.
        foreach (var (fmt, parts) in new (string, string[])[] {
            (FormatSheet, ["margins", "printer"]), (FormatLabel, ["code", "sheetLayout"]) })
        {
            if (patch[fmt] is not JsonObject whole) continue;
            // When the draft no longer holds the format object, the diff entry is left as the diff
            // produced it.
            if (FormatDraft[fmt] is not JsonObject draft) continue;
            foreach (var p in parts)
                if (whole.ContainsKey(p) && draft[p] is JsonObject v)
                {
                    var clean = (JsonObject)v.DeepClone();
                    // У кода этикетки без шаблона шаблон явно снимается.
                    if (fmt == FormatLabel && p == "code" && !clean.ContainsKey("template"))
                        clean["template"] = null;
                    whole[p] = clean;
                }
        }
        return patch.Count > 0 ? patch : null;
    }

    /// <summary>
    /// A draft with nothing to patch reports Saved without writing. Any error except cancellation
    /// is reported as Failed. Only a save rebuilds the base from the adopted file, leaving the draft
    /// clean; a failed one keeps the draft's edits.
    /// </summary>
    public async Task<PrintDocsSaveKind?> SaveFormatAsync(CancellationToken ct = default)
    {
        var kind = FormatKind;
        if (kind is null || !Editable) return null;
        if (FormatPatch() is not { } patch) return PrintDocsSaveKind.Saved;
        // FormatBusy is raised before the write, so the view can block a second save while this
        // one runs.
        FormatBusy = true; Raise();
        PrintDocsSave res;
        try { res = await WriteFormatAsync(new PrintDocsFormatEdit(Level, kind, patch, WorkspaceSel, DeviceSel), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { res = new(PrintDocsSaveKind.Failed); }
        catch (OperationCanceledException) { FormatBusy = false; Raise(); throw; }
        FormatBusy = false;
        FormatSaved = res.Kind;
        if (res.Kind is PrintDocsSaveKind.Saved or PrintDocsSaveKind.NoPeerReceived) LoadFormat();
        Raise();
        return res.Kind;
    }

    /// <summary>Сбрасывает формат в выбранной ветке: её настройки уходят, действует уровень выше.</summary>
    public async Task<PrintDocsSaveKind?> ResetFormatAsync(CancellationToken ct = default)
    {
        var kind = FormatKind;
        if (kind is null || !Editable || Level == PrintDocLevel.Default) return null;
        var res = await WriteFormatAsync(new PrintDocsFormatEdit(Level, kind, null, WorkspaceSel, DeviceSel), ct).ConfigureAwait(false);
        FormatSaved = res.Kind; LoadFormat(); Raise();
        return res.Kind;
    }

    /// <summary>Одно письмо формата — прямо через писатель, с тем же ключом файла, что и у документа.</summary>
    private async Task<PrintDocsSave> WriteFormatAsync(PrintDocsFormatEdit edit, CancellationToken ct)
    {
        if (!Editable) return new(PrintDocsSaveKind.NoWrite);
        // A malformed edit is rejected before the owner id is fetched or anything is written.
        if (!edit.IsValid()) return new(PrintDocsSaveKind.WrongShape);
        string key;
        try { key = Key(await _p.OwnerId(ct).ConfigureAwait(false)); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new(PrintDocsSaveKind.NoFile); }
        var res = await Writer.SaveAsync(key, _p.LocationId, [edit], ct).ConfigureAwait(false);
        Adopt(res);
        _p.Log($"printDocs admin {_p.LocationId}: {edit.Level.Wire()} {edit.Kind} {res.Kind}");
        return res;
    }

    public void DiscardFormat()
    {
        FormatDraft = (JsonObject)FormatBase.DeepClone();
        Raise();
    }

    /// <summary>
    /// A missing registry file means no registers yet and ends Ready with an empty list. Any other
    /// failure, except cancellation of this token, ends Failed and keeps the previous Registers.
    /// </summary>
    private async Task LoadRegistryAsync(string owner, CancellationToken ct)
    {
        JsonObject reply;
        try
        {
            var text = await _p.Storage.DownloadTextAsync(_p.Bucket(), PosRegisterControl.Path(owner, _p.LocationId), ct).ConfigureAwait(false);
            reply = PosRegisterControl.Parse(text);
        }
        // Нет реестра — не ошибка: кассы просто не числились.
        catch (Exception ex) when (StorageReadFailures.Classify(ex) == StorageReadFailure.NoFile)
        { reply = PosRegisterControl.Empty(); }
        // Сбой (не-404) — иное состояние, не «список пуст».
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            RegistryState = PrintDocsListState.Failed;
            _p.Log($"printDocs admin {_p.LocationId}: реестр касс — {ex.GetType().Name}");
            Raise();
            return;
        }
        // Rows are built without the location file, so each row's workspace is null here;
        // PickDevice looks up the binding separately through RegisterWorkspace.
        Registers = RegistersOf(reply, null, _p.Now());
        RegistryState = PrintDocsListState.Ready;
        Raise();
    }

    // ── принтеры и выбор ветки ─────────────────────────────────

    /// <summary>Группы принтеров из <c>appearance.printerGroups</c> файла точки.</summary>
    public IReadOnlyList<PrinterGroup> Groups { get; private set; } = Array.Empty<PrinterGroup>();

    /// <summary>Принтеры мостов этой точки.</summary>
    private async Task LoadPrintersAsync(CancellationToken ct)
    {
        // With no bridge account port, there are simply no printers, and the state is Ready rather
        // than Failed.
        if (_p.BridgeAccount is null) { Printers = Array.Empty<LocationPrinter>(); PrintersState = PrintDocsListState.Ready; Raise(); return; }
        try
        {
            var reply = await _p.BridgeAccount(ct).ConfigureAwait(false);
            Printers = PrinterGroups.FromInventoryReply(reply, _p.LocationId);
            PrintersState = PrintDocsListState.Ready;
        }
        // Мосты вспомогательны; сетка остаётся.
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        { Printers = Array.Empty<LocationPrinter>(); PrintersState = PrintDocsListState.Failed; _p.Log($"printDocs admin {_p.LocationId}: мосты — {ex.GetType().Name}"); }
        // Выбранный для пробы принтер пропал — выбор сбрасывается.
        if (TestDevice is { } dev && Printers.All(p => p.DeviceId != dev)) TestDevice = null;
        Raise();
    }

    /// <summary>
    /// An unknown id is shown as itself.
    /// </summary>
    private string WorkspaceName(string id) => Workspaces.FirstOrDefault(w => w.Id == id)?.Name ?? id;

    /// <summary>Рабочее место, к которому привязана касса; null — не привязана.</summary>
    public string? RegisterWorkspace(string deviceId)
    {
        var set = PosWorkspaces.Read(_file);
        return set is { Legacy: false } && set.Routing.ByDevice.GetValueOrDefault(deviceId) is { } ws ? ws : null;
    }

    public string? DeviceLabel
    {
        get
        {
            var id = DeviceSel;
            if (id is null) return null;
            // An id that is no longer in the register list is shown as the raw id.
            return Registers.FirstOrDefault(r => r.Id == id)?.Label ?? id;
        }
    }

    public string? WorkspaceLabel => WorkspaceSel is { } ws ? WorkspaceName(ws) : null;

    /// <summary>
    /// Clearing both selections makes Level Default.
    /// </summary>
    public void PickPoint()
    {
        WorkspaceSel = null;
        DeviceSel = null;
        ReopenAt(PrintDocLevel.Default);
    }

    /// <summary>
    /// An id that is not in the current workspace list is ignored, and choosing a workspace clears
    /// any register selection.
    /// </summary>
    public void PickWorkspace(string id)
    {
        if (Workspaces.All(w => w.Id != id)) return;
        WorkspaceSel = id;
        DeviceSel = null;
        ReopenAt(PrintDocLevel.Workspace);
    }

    /// <summary>
    /// The register's workspace binding is selected along with it, so resolution at Device level
    /// also knows the workspace it inherits from.
    /// </summary>
    public void PickDevice(string id)
    {
        if (Registers.All(r => r.Id != id)) return;
        DeviceSel = id;
        WorkspaceSel = RegisterWorkspace(id);
        ReopenAt(PrintDocLevel.Device);
    }

    /// <summary>
    /// Switching branch rebuilds the format draft from the new branch, so unsaved format edits are
    /// dropped. The open document is reopened and moved to the new level.
    /// </summary>
    private void ReopenAt(PrintDocLevel level)
    {
        if (FormatKind is not null) LoadFormat();
        var open = Model.Ui.Kind;
        if (open is not null)
        {
            Model.Open(open);
            if (level != PrintDocLevel.Default) Model.SetLevel(level);
        }
        Raise();
    }

    /// <summary>
    /// A register selection outranks a workspace selection, which outranks the location default.
    /// </summary>
    public PrintDocLevel Level => DeviceSel is not null ? PrintDocLevel.Device
                                : WorkspaceSel is not null ? PrintDocLevel.Workspace
                                : PrintDocLevel.Default;

    // ── сохранение и досылка ───────────────────────────────────

    private async Task<PrintDocsSave> SaveAsync(PrintDocsEdit edit, CancellationToken ct)
    {
        if (!Editable) return new(PrintDocsSaveKind.NoWrite);
        string key;
        try { key = Key(await _p.OwnerId(ct).ConfigureAwait(false)); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new(PrintDocsSaveKind.NoFile); }
        var res = await _sync.SaveAsync(key, _p.LocationId, edit, ct).ConfigureAwait(false);
        Adopt(res);
        _p.Log($"printDocs admin {_p.LocationId}: {LevelOf(edit)} {res.Kind}");
        return res;
    }

    /// <summary>
    /// Document edits are logged as wire level plus kind; any other edit is logged by its
    /// lowercased type name.
    /// </summary>
    private static string LevelOf(PrintDocsEdit e)
        => e is PrintDocsEdit.Doc doc ? PrintDocLevels.Wire(doc.Level) + " " + doc.Kind : e.GetType().Name.ToLowerInvariant();

    /// <summary>
    /// Sends everything queued for this location. Only results other than Saved are logged, and
    /// Changed is always raised so the pending badge updates.
    /// </summary>
    public async Task<PrintDocsSave> FlushAsync(CancellationToken ct = default)
    {
        string key;
        try { key = Key(await _p.OwnerId(ct).ConfigureAwait(false)); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new PrintDocsSave(PrintDocsSaveKind.NoFile); }
        var res = await _sync.FlushAsync(key, _p.LocationId, ct).ConfigureAwait(false);
        Adopt(res);
        if (res.Kind != PrintDocsSaveKind.Saved)
            _p.Log($"printDocs admin {_p.LocationId}: досылка {res.Kind}");
        Raise();
        return res;
    }

    /// <summary>
    /// Replies without text leave the cached file as it was.
    /// </summary>
    private void Adopt(PrintDocsSave res)
    {
        if (res.Text is { } text) AdoptText(text);
    }

    /// <summary>Кадр с пометкой, что его отправил другой экземпляр; нечитаемый кадр уходит как есть.</summary>
    public static string AsOther(string frame)
    {
        try
        {
            if (JsonNode.Parse(frame) is JsonObject o && o["data"] is JsonObject d)
            { d["by"] = "other"; return o.ToJsonString(); }
        }
        catch (JsonException) { }
        return frame;
    }

    /// <summary>
    /// After the queue is dropped, the open document or format is rebuilt so it no longer shows the
    /// discarded edits.
    /// </summary>
    public async Task DiscardAsync(CancellationToken ct = default)
    {
        await _sync.DiscardAsync(_p.LocationId, ct).ConfigureAwait(false);
        ReloadOpenDoc();
        Raise();
    }

    public bool HasPending => Pending.Get(_p.LocationId).Count > 0;

    // ── тестовая печать ────────────────────────────────────────

    /// <summary>Срок ответа на пробную печать.</summary>
    public static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Used when the Paper port is missing or returns null. CodeOf compares reason strings against
    /// these same texts, so both must come from one paper instance.
    /// </summary>
    public static readonly PrecheckText DefaultPaper = new("Pre-bill", "Order", "Table", "Date", "Subtotal", "Discount", "Service", "Delivery", "Tip", "Total",
        "Not a fiscal receipt", "No printer", "The register cannot print text", "The bridge is offline", "No connection", "Packaging", null);

    /// <summary>
    /// An id that is not in the current printer list clears the choice instead of being stored.
    /// </summary>
    public void SetTestDevice(string? deviceId)
    {
        TestDevice = deviceId is not null && Printers.Any(p => p.DeviceId == deviceId) ? deviceId : null;
        Raise();
    }

    /// <summary>
    /// With no relay port, this fails at once with the offline reason and no print is attempted.
    /// The job id is "pdt_" plus the current Unix milliseconds, and with no target the route is
    /// null.
    /// </summary>
    private async Task<PrecheckOutcome> TestAsync(PrintDocument doc, PrinterTarget? configured, string? intent, string? role, CancellationToken ct)
    {
        var paper = _p.Paper?.Invoke() ?? DefaultPaper;
        var target = TestTarget(configured);
        var outcome = _p.Relay is null
            ? new PrecheckOutcome.Failed(paper.ReasonOffline, true)
            : await new PrecheckPrinter(
                (_, _) => Task.FromResult<LanPrintOutcome?>(null),   // LAN-моста тут нет
                _p.Relay,
                _p.RelayConnected,
                TestTimeout
            ).PrintAsync(_p.LocationId, doc, "pdt_" + _p.Now().ToUnixTimeMilliseconds(), paper, ct, intent,
                target is null ? null : new PrecheckRoute(target), role).ConfigureAwait(false);
        TestResult = CodeOf(outcome, paper);
        _p.Log($"printDocs admin {_p.LocationId}: проба {Model.Ui.Kind} {Model.Ui.Level.Wire()} bridge={target?.BridgeId ?? "-"} device={target?.DeviceId ?? "-"} {TestResult}");
        Raise();
        return outcome;
    }

    /// <summary>Цель пробы: выбранный принтер, иначе настроенная цель (без моста — принтер
    /// с тем же устройством, если он есть). <c>null</c> — печатать некуда.</summary>
    public PrinterTarget? TestTarget(PrinterTarget? configured)
    {
        if (TestDevice is { } dev && Printers.FirstOrDefault(p => p.DeviceId == dev) is { } picked) return picked.Target;
        if (configured is not { DeviceId.Length: > 0 } c) return null;
        if (string.IsNullOrEmpty(c.BridgeId) && Printers.FirstOrDefault(p => p.DeviceId == c.DeviceId) is { } m) return m.Target;
        return c;
    }

    /// <summary>Куда ушла бы печать, — то, что видит оператор.</summary>
    public string? TestGoesTo()
    {
        var t = TestTarget(Model.TestTarget());
        // The name comes from the printer list first, then the target's own name, then its device
        // id.
        return t is null ? null : Printers.FirstOrDefault(p => p.DeviceId == t.DeviceId)?.Name ?? t.Name ?? t.DeviceId;
    }

    /// <summary>Код исхода пробы — не зависит от языка текста причины.</summary>
    public static PrintDocsTestCode CodeOf(PrecheckOutcome o, PrecheckText s) => o switch
    {
        PrecheckOutcome.Printed or PrecheckOutcome.Fiscal => PrintDocsTestCode.Printed,
        PrecheckOutcome.Queued => PrintDocsTestCode.Queued,
        PrecheckOutcome.Failed f when f.Reason == s.ReasonNoBridge || f.Reason == s.ReasonOffline => PrintDocsTestCode.NoBridge,
        PrecheckOutcome.Failed f when f.Reason == s.ReasonNoPrinter || f.Reason == s.TargetMissing => PrintDocsTestCode.NoPrinter,
        _ => PrintDocsTestCode.Refused,
    };

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
