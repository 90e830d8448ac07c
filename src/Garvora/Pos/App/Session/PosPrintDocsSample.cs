/*
 * Turns a catalogue sample (a JSON object, deep-copied and translated) plus a document's effective
 * settings into the same PrintDocument a printer receives. Build settles the order channel,
 * header, footer and logos once and packs them into a PrintDocApplied. It then tries three routes
 * in order: a kind-specific builder, a money document (only when the context carries money
 * labels), and a generic renderer chosen by the catalogue group (bill, kitchen ticket or slip).
 * WithV2 is a separate pass over an already built document. It adds markup, codes, top feed, cut,
 * drawer and beep.
 */
using System.IO.Compression;
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Orders.KitchenPaper;
using Garvora.Pos.DaySummary;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Paper;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Строит документ предпросмотра печати из СЭМПЛА каталога — тот же <see cref="PrintDocument"/>,
/// что получает принтер. Шапка/низ, картинки, шрифт, блоки и подача бумаги берутся из настроек
/// документа (<see cref="PrintDocEffective"/>).
///
/// Новый документ со своим построителем — добавь кейс в <see cref="NewDoc"/> и его тип
/// в <see cref="BuilderKinds"/>.
/// </summary>
public static class PosPrintDocsSample
{
    /// <summary>Сэмпл документа из каталога: копия, строки которой переведены через <see cref="L"/>.</summary>
    static JsonObject? Sample(string kind, Context c) {
        // The catalogue definition names which entry under the root "samples" object belongs to
        // this kind. A missing definition, a missing name or a non-object entry gives null, and
        // callers then fall back to an empty object.
        var key = PosPrintDocCatalog.Current.Def(kind)?.Sample;
        if (key == null || PosPrintDocCatalog.Current.Root["samples"]?[key] is not JsonObject s)
            return null;
        // DeepClone makes Localize write into a private copy, so the catalogue's own sample tree
        // is never rewritten by translation and every call starts from the untranslated texts.
        return Localize(s.DeepClone(), c) as JsonObject;
    }
    /// <summary>
    /// Lazily filled cache of the catalogue's sampleTexts table. It is built on first access and
    /// reused by every later call.
    /// </summary>
    static Dictionary<string, JsonObject>? _sampleTexts;
    /// <summary>
    /// Entries are keyed by their English text with ordinal comparison. Entries whose "en" is not a
    /// JSON value are skipped, and when two entries share the same English text the first one wins.
    /// </summary>
    static Dictionary<string, JsonObject> SampleTexts =>
        _sampleTexts ??= (PosPrintDocCatalog.Current.Root["sampleTexts"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Where(t => t["en"] is JsonValue).GroupBy(t => t["en"]!.GetValue<string>())
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    /// <summary>Перевод текста сэмпла: сначала по ключу через <c>Context.Texts</c>, затем по языку
    /// <c>Context.Locale</c> из таблицы <c>sampleTexts</c> каталога. Перевода нет — текст как есть.</summary>
    public static string L(Context c, string s) {
        // Empty strings and texts absent from the table come back unchanged, so any string can be
        // passed safely.
        if (s.Length == 0 || !SampleTexts.TryGetValue(s, out var t)) return s;
        // A non-empty translation from the point's print texts, looked up by the entry's "key",
        // takes priority over the per-language columns.
        if (c.Texts is { } tx && t["key"]?.GetValue<string>() is { } k && tx.Catalog(k) is { Length: > 0 } cv) return cv;
        // Only the language part of the locale is used: "ka-GE" and "en_US" become "ka" and "en".
        // A null locale becomes an empty language, which normally finds no column.
        var lang = (c.Locale ?? "").Split('-', '_')[0].ToLowerInvariant();
        // "ge" is treated as an alias of the "ka" column.
        if (lang is "ge") lang = "ka";
        // A missing, non-string or empty translation keeps the original English text.
        return t[lang] is JsonValue v && v.TryGetValue<string>(out var r) && r.Length > 0 ? r : s;
    }
    /// <summary>
    /// Рекурсивно переводит все строковые значения сэмпла через <see cref="L"/>.
    /// </summary>
    static JsonNode? Localize(JsonNode? n, Context c) {
        // Keys are copied to a list first, because assigning o[k] while enumerating the object
        // itself would change the collection mid-loop.
        if (n is JsonObject o) { foreach (var k in o.Select(p => p.Key).ToList())
                if (o[k] is JsonValue v && v.TryGetValue<string>(out var s) && L(c, s) is { } t && t != s)
                    o[k] = t; else Localize(o[k], c); return o; }
        // Arrays are walked by index and updated in place by the same rule as object properties.
        if (n is JsonArray a) { for (var i = 0; i < a.Count; i++)
                if (a[i] is JsonValue v && v.TryGetValue<string>(out var s) && L(c, s) is { } t && t != s)
                    a[i] = t; else Localize(a[i], c); return a; }
        return n;
    }
    /// <summary>Название канала заказа из текстов печати; неизвестный канал — как есть.</summary>
    static string ChannelLabel(Context c, string channel) => (c.Texts ?? new PosPrintDocsTexts()) switch {
        { } t when channel == "dine-in"    => t.ChannelHall,
        { } t when channel == "pickup"     => t.ChannelTakeaway,
        { } t when channel == "delivery"   => t.ChannelDelivery,
        { } t when channel == "aggregator" => t.ChannelAggregator,
        _ => channel,
    };

    /// <summary>
    /// Non-string nodes are rendered as their JSON text, so a number 5 becomes "5". A null node
    /// becomes an empty string.
    /// </summary>
    static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString() ?? "";
    /// <summary>
    /// Missing or non-numeric nodes read as 0, and callers often map that to a default such as
    /// quantity 1.
    /// </summary>
    static double Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    /// <summary>
    /// Always two decimals with the invariant culture, followed by the currency after a space: 12.5
    /// with "GEL" gives "12.50 GEL", and with an empty currency just "12.50".
    /// </summary>
    static string Money(double n, string currency) =>
        $"{n.ToString("0.00", CultureInfo.InvariantCulture)}{(currency.Length > 0 ? $" {currency}" : "")}";

    /// <summary>
    /// Собирает готовый <see cref="PrintDocument"/> для документа каталога <paramref name="kind"/>
    /// по настройкам <paramref name="eff"/>. <paramref name="c"/> задаёт ширину бумаги, канал,
    /// название точки, заголовок и провайдер картинок.
    /// </summary>
    public static PrintDocument? Build(string kind, PrintDocEffective eff, Context c) {
        // An unknown kind builds nothing.
        var def = PosPrintDocCatalog.Current.Def(kind);
        if (def == null) return null;
        // The context channel wins. Otherwise order tickets default to pickup, delivery slips to
        // delivery, any other "pos" group document to dine-in, and everything else has no channel.
        var channel = c.Channel ?? (kind == "pos.order-ticket" ? "pickup" : kind == "delivery.slip" ? "delivery"
            : def.Group == "pos" ? "dine-in" : null);
        // Header and footer depend on the channel, so they are resolved only after the channel is
        // settled.
        var (header, footer) = PosPrintDocResolver.Texts(eff, channel);
        // Logos are fetched only for kinds whose definition has the "images" block. An unset image
        // is requested as "none", and the provider may return null or an image without PNG data.
        var top = def.Has("images") ? c.Image(eff.Images.Top ?? "none")?.Png : null;
        var bottom = def.Has("images") ? c.Image(eff.Images.Bottom ?? "none")?.Png : null;
        // One applied-settings object serves every route, so custom builders and money documents
        // get the same width, texts, logos, font and blocks.
        var ap = Applied(kind, eff, c.Chars, header, footer, top, bottom);
        // Kind-specific builders are tried first. They return a finished document, so the xl,
        // bottom-logo and feed steps below never touch it.
        var named = NewDoc(kind, eff, c, channel, ap);
        if (named != null) return named;
        // Money documents are attempted only when the context supplies MoneyLabels. Without them a
        // money kind falls through to the generic renderers.
        if (c.Money is { } lb && MoneyDoc(kind, c, lb, ap) is { } money) return money;
        var big = eff.Font.Size == "large";
        // Unlisted groups go to the generic key/value slip renderer.
        var lines = def.Group switch {
            "pos" => Bill(kind, eff, c, header, footer, top, big),
            "kitchen" => Kitchen(eff, c, header, footer),
            _ => Slip(kind, c, header, footer, top, big),
        };
        // Extra-large layout is applied to bills and slips but not to kitchen tickets, whose item
        // sizes come from the item font setting.
        if (eff.Font.Size == "xl" && def.Group != "kitchen") PrintDocPaper.ApplyXl(lines, c.Chars);
        // The bottom logo goes before the first feed or QR line after the last rule, so it stays
        // above those trailing lines. Without them it goes at the end.
        if (bottom != null) { var end = FooterEnd(lines); lines.Insert(end, new PrintLine("image", null, "center", false, null, null, null, bottom)); }
        // Bottom feed is added only for a positive setting and is capped at 255 lines: 300 becomes
        // 255.
        if (eff.FeedBottom is { } f and > 0) lines.Add(new PrintLine(Type: "feed", Count: Math.Min(255, f)));
        return new PrintDocument(c.Chars, lines, Cut: true);
    }

    /// <summary>
    /// Применяет к готовому документу настройки V2 (<see cref="PrintDocV2Settings"/>): разметку строк
    /// шапки/низа, коды, подачу сверху, отрез, денежный ящик и сигнал.
    /// </summary>
    public static PrintDocument WithV2(PrintDocument doc, PrintDocEffective eff, Context c) {
        // Without any V2 settings the document is returned as the same instance.
        var zoneSettings = eff.V2Fields;
        if (zoneSettings.IsEmpty) return doc;
        var lines = doc.Lines.ToList();
        var markedUp = false;
        // Markup runs only when explicitly enabled. A line is replaced when its whole text equals
        // one of the header or footer strings.
        if (zoneSettings.Markup == true) {
            // The channel fallback here only maps "pos" group documents to dine-in. It does not
            // apply the order-ticket and delivery-slip defaults that Build uses.
            var (header, footer) = PosPrintDocResolver.Texts(eff, c.Channel
                ?? (PosPrintDocCatalog.Current.Def(eff.Kind)?.Group == "pos" ? "dine-in" : null));
            // Empty strings are excluded, so blank lines in the document never match a header or
            // footer entry.
            var keys = header.Concat(footer).Where(t => t.Length > 0).ToHashSet(StringComparer.Ordinal);
            // The walk runs backwards so that inserting several parsed rows at i leaves the
            // indexes of the lines not yet visited unchanged.
            for (var i = lines.Count - 1; i >= 0; i--)
                if (lines[i].Text is { } ll && keys.Contains(ll)) {
                    var parsed = PosPrintDocPaperV2.MarkupRows([ll]);
                    lines.RemoveAt(i); lines.InsertRange(i, parsed); markedUp = true;
                }
        }
        // The second applied object carries only the V2 options. Code rows are produced through a
        // callback, and only when codes are configured.
        var applied = new PrintDocApplied {
            Kind = eff.Kind, Resolved = true, Rotate = eff.Rotate,
            CodeRows = zoneSettings.Codes is { Count: > 0 } cs
                ? (place, vars, _) => PosPrintDocPaperV2.CodeRows(cs, place, vars) : null,
            FeedTop = zoneSettings.FeedTop is { } v and > 0 ? v : null, Cut = zoneSettings.Cut,
            Drawer = zoneSettings.Drawer, Beep = zoneSettings.Beep };
        // ApplyV2 edits the local line list and reports whether it changed anything. Its result is
        // OR-ed with the markup flag.
        markedUp |= PrintDocPaper.ApplyV2(lines, applied, SampleVars(c));
        // DocV2 works from the original document. Its lines are swapped for the edited list only
        // when markup or ApplyV2 actually changed them.
        var v2 = PrintDocPaper.DocV2(doc, applied);
        return markedUp ? v2 with { Lines = lines } : v2;
    }

    /// <summary>Переменные кодов для предпросмотра (<c>{label}</c>/<c>{qr}</c>… и
    /// <c>{locationName}</c> — имя точки из контекста).</summary>
    public static PrintCodeVars SampleVars(Context c) => new(
        Label: "A-102",
        DocumentNo: "000123",
        Total: 42.5,
        TableName: "5",
        TableZone: "L1",
        LocationName: c.LocationName.Length > 0 ? c.LocationName : "Garvora",
        Date: c.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        QrUrl: "https://garvora.com/r/sample",
        QrDownload: "https://garvora.com",
        CashierNo: "1001");

    /// <summary>Настройки документа для предпросмотра: ширина, шапка/низ, лого, шрифт, блоки и подача снизу.</summary>
    public static PrintDocApplied Applied(string kind, PrintDocEffective eff, int chars,
        IReadOnlyList<string> header, IReadOnlyList<string> footer, string? top, string? bottom) => new() {
            Kind = kind, Resolved = true, Enabled = eff.Enabled, Header = header, Footer = footer,
            LogoTopSet = true, LogoTop = top, LogoBottom = bottom,
            FontSize = eff.Font.Size, Blocks = eff.Blocks, Width = chars, BaseWidth = chars,
            FeedBottom = eff.FeedBottom is { } f and > 0 ? f : null,
        };

    /// <summary>Документы со своим построителем; для остальных — null.</summary>
    static PrintDocument? NewDoc(string kind, PrintDocEffective eff, Context c, string? channel, PrintDocApplied ap) => kind switch {
        "pos.order-ticket" => OrderTicketPaper.Build(OrderTicket(c, channel), ap),
        "money.open-bills" => OpenBills(c).Build(ap, true, null),
        "money.day-summary" or "money.waiter-report" => DaySummaryPaper.Build(DayResult(c), DayData(kind, c), ap),
        "delivery.slip" => DeliverySlipPaper.Build(Delivery(c, channel), ap),
        "kitchen.course" => FromKitchen(KitchenDocs.BuildCourse(Course(c, KitchenSettings(eff)))),
        "kitchen.expo" => FromKitchen(KitchenDocs.BuildExpo(Expo(c, KitchenSettings(eff)))),
        _ => null,
    };

    /// <summary>Денежные документы (X/Z-отчёт, внесение/выплата, списание) на подписях
    /// <see cref="MoneyLabels"/>; для остальных — null.</summary>
    static PrintDocument? MoneyDoc(string kind, Context c, MoneyLabels l, PrintDocApplied ap) {
        // A blank location name falls back to a fixed default name.
        var loc = c.LocationName.Length > 0 ? c.LocationName : "Garvora";
        var cur = Cur(c);
        // One timestamp is shared by the movement slip and the write-off blank.
        var at = BillTime.Paper(c.Now, null);
        var cashier = L(c, "Anna");
        switch (kind) {
            case "money.x-report":
            case "money.z-report": {
                // A Z report closes the shift: it gets a close time, counted cash and a zero
                // discrepancy. An X report leaves these null.
                var z = kind == "money.z-report";
                // The sample figures agree with each other: 3 cash plus 2 card orders make 5
                // orders, 100 cash plus 60 card make 160 gross, and 50 opening float plus 100 cash
                // make 150 expected cash.
                var report = new CashReport {
                    Cashier = new CashierRef("", cashier), OpenedAt = Iso(c.Now.AddHours(-8)),
                    ClosedAt = z ? Iso(c.Now) : null,
                    OpeningFloat = 50, Cash = new MethodAgg(3, 100), Card = new MethodAgg(2, 60),
                    GrossSales = 160, OrdersCount = 5, ExpectedCash = 150,
                    CountedCash = z ? 150d : null, Discrepancy = z ? 0d : null };
                // The date callback turns ISO strings back into paper time. Strings that do not
                // parse print as empty.
                return CashSlips.CashReport(loc, z, report, l.Report, cur,
                    iso => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
                        ? BillTime.Paper(t, null) : "",
                    null, c.Chars, ap);
            }
            case "money.cash-in":
            case "money.cash-out": {
                // Cash-in maps to movement type pay_in and cash-out to pay_out. Both use an amount
                // of 100.
                var movement = new CashMovement { Id = "sample", Type = kind == "money.cash-in" ? "pay_in" : "pay_out", Amount = 100 };
                return CashSlips.Movement(loc, movement, l.Movement, cur, cashier, at, null, c.Chars, ap);
            }
            case "money.writeoff":
                // The write-off blank holds one sample item, two of a translated product, with a
                // translated reason.
                return PosWriteoff.Blank(loc, "wo_sample",
                    [new PosWriteoffItem { ItemId = "i1", ItemName = L(c, "Lemonade"), Quantity = 2 }],
                    L(c, "Spoiled"), l.Writeoff, at, null, cashier, null, c.Chars, ap);
            // Any other kind is not a money document, so Build goes on to the generic renderers.
            default:
                return null;
        }
    }

    /// <summary>
    /// English paper labels used whenever the context supplies no PrecheckText.
    /// </summary>
    static readonly PrecheckText PaperEn = new("Bill", "Order", "Table", "Date", "Subtotal", "Discount", "Service", "Delivery", "Tip", "TOTAL",
        "This is not a fiscal receipt", "", "", "", "", "Packaging", null);
    /// <summary>
    /// Reads a number from the wrapped sample and returns the default when the key is missing or
    /// not numeric.
    /// </summary>
    static double NumOr(string k, double d, ref SampleObj a) => a.Json[k] is JsonValue v && v.TryGetValue<double>(out var x) ? x : d;

    struct SampleObj { public JsonObject Json; }

    /// <summary>Тикет заказа из сэмпла <c>pos.order-ticket</c>.</summary>
    public static OrderTicketData OrderTicket(Context c, string? channel) {
        // A missing sample becomes an empty object, so every field below falls back to its
        // default.
        var src = Sample("pos.order-ticket", c) ?? new JsonObject();
        // With no order number the ticket shows "A-42". With no channel it is treated as pickup.
        return new(Str(src["orderNumber"]) is { Length: > 0 } n ? n : "A-42", channel ?? "pickup",
            ShiftPaper.Time(c.Now), c.Locale, LocName(c, src), null, null);
    }

    /// <summary>
    /// Открытые счета из сэмпла <c>money.open-bills</c>; имя точки — через <see cref="LocName"/>.
    /// </summary>
    public static PaperInput OpenBills(Context c) {
        // Each bill in the sample array becomes one paper row. A missing array yields an empty
        // list.
        var src = Sample("money.open-bills", c) ?? new JsonObject();
        // Bill numbers get a "#" prefix. A missing number is made from the index, so the third
        // bill (i = 2) becomes "#43". Opening times step back from now: the first bill is two
        // hours earlier, the second one hour earlier.
        return OpenBillsPaper.ToInput(((src["bills"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select((b, i) => new OpenBillPaperRow("#" + (Str(b["number"]) is { Length: > 0 } a ? a : (41 + i).ToString(CultureInfo.InvariantCulture)),
                Num(b["total"]), Opt(Str(b["table"])), null, Opt(Str(b["waiter"])),
                ShiftPaper.Time(c.Now.AddHours(i - 2)))).ToList()),
            ShiftPaper.Day(c.Now, null, Culture(c.Locale)), ShiftPaper.Time(c.Now), Cur(c), c.Locale, LocName(c, src));
    }

    /// <summary>
    /// Builds the day totals from the day-summary sample, or from defaults of 1240 sales over 32
    /// checks.
    /// </summary>
    public static DaySummaryResult DayResult(Context c) {
        var src = new SampleObj { Json = Sample("money.day-summary", c) ?? new JsonObject() };
        var sales = NumOr("sales", 1240, ref src);
        // Zero or negative check counts become 1, so the average check below never divides by
        // zero.
        var checks = NumOr("checks", 32, ref src) is var n && n > 0 ? n : 1;
        var refunds = NumOr("refunds", 0, ref src);
        // The current hour anchors a two-hour breakdown. The earlier hour is clamped to 0 just
        // after midnight.
        var h = c.Now.Hour;
        var waiter = Str(src.Json["waiter"]) is { Length: > 0 } w ? w : L(c, "Nino");
        // Defaults trace as: net 1240 − 0 = 1240 and average 1240 / 32 = 38.75. Hours split checks
        // by ceiling/floor (31 gives 16 and 15) and sales 60/40 (744 and 496). Staff split sales
        // 55/45 (682 and 558).
        return new() {
            Day = c.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Sales = new((int)checks, sales),
            Refunds = new(refunds > 0 ? 1 : 0, refunds),
            Prepayments = new(0, 0),
            Net = BillMoney.Round2(sales - refunds),
            AvgCheck = BillMoney.Round2(sales / checks),
            Tips = NumOr("tips", 0, ref src),
            Hours = [new(Math.Max(0, h - 1), (int)Math.Ceiling(checks / 2), BillMoney.Round2(sales * .6)),
                     new(h, (int)Math.Floor(checks / 2), BillMoney.Round2(sales * .4))],
            PeakHour = Math.Max(0, h - 1),
            Top = (src.Json["top"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select((t, i) => new DaySummaryTopItem("t" + i, Str(t["name"]),
                    Num(t["qty"]) is var q && q > 0 ? q : 1, Num(t["total"]))).ToList(),
            LastAt = Iso(c.Now), Currency = Cur(c),
            Staff = [new("s1", waiter, 0, 0, BillMoney.Round2(sales * .55), BillMoney.Round2(sales * .55)),
                     new("s2", L(c, "Giorgi"), 0, 0, BillMoney.Round2(sales * .45), BillMoney.Round2(sales * .45))],
        };
    }

    /// <summary>
    /// The waiter name is filled only for the waiter report, from the sample or a translated
    /// default. The day summary passes null.
    /// </summary>
    public static DaySummaryPaperData DayData(string kind, Context c) {
        var src = Sample(kind, c) ?? new JsonObject();
        return new(kind, ShiftPaper.Day(c.Now, null, Culture(c.Locale)), ShiftPaper.Time(c.Now), Cur(c), c.Locale,
            LocName(c, src), false, false, kind == "money.waiter-report" ? Str(src["waiter"]) is { Length: > 0 } w ? w : L(c, "Nino") : null);
    }

    /// <summary>Слип доставки/самовывоза из сэмпла <c>delivery.slip</c>; при самовывозе без адреса и оплаты.</summary>
    public static DeliverySlipData Delivery(Context c, string? channel) {
        // Every sample field is optional. Missing text fields become null through Opt, and missing
        // numbers read as 0.
        var src = Sample("delivery.slip", c) ?? new JsonObject();
        var cur = Cur(c);
        // Amounts go through the shared bill money formatter with the context currency.
        string M(double v) => BillMoney.Format(v, cur);
        // Lines with a zero or missing quantity count as 1.
        var lines = (src["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(l => new DeliverySlipLine(Str(l["name"]), Num(l["qty"]) is var q && q > 0 ? q : 1)).ToList();
        // A total present in the sample is used even when it reads as 0. Without one the total is
        // 15 when there are lines and 0 otherwise.
        var total = src["total"] is JsonValue ? Num(src["total"]) : lines.Count > 0 ? 15 : 0;
        // For pickup, address, entrance, floor, door code, payment, change and route are all null.
        var pickup = channel == "pickup";
        // Change is counted from a fixed 50: a total of 15 gives change 35. The ready-by time is
        // 45 minutes after now.
        return new(Str(src["orderNumber"]) is { Length: > 0 } orderNo ? orderNo : "D-17",
            pickup ? "pickup" : "delivery", c.Now, M(total), c.Locale, lines) {
            LocationName = LocName(c, src), ReadyBy = c.Now.AddMinutes(45),
            Address = pickup ? null : Opt(Str(src["address"])), Entrance = pickup ? null : "2",
            Floor = pickup ? null : "5", DoorCode = pickup ? null : "1234",
            PayMethod = pickup ? null : "cash", ChangeFrom = pickup ? null : M(50), Change = pickup ? null : M(50 - total),
            RouteUrl = pickup ? null : "https://maps.example/route", Phone = Opt(Str(src["phone"])),
            CustomerName = Opt(Str(src["name"])) };
    }

    /// <summary>
    /// Kitchen paper settings are read from the JSON form of the effective settings.
    /// </summary>
    public static KitchenPaperSettings KitchenSettings(PrintDocEffective eff) =>
        KitchenPaperSettings.FromEffective(eff.ToJson());

    /// <summary>
    /// Line ids are "l0", "l1" and so on. Quantities of zero or less become 1, options are turned
    /// into strings, and a note is set whenever the key exists.
    /// </summary>
    static List<KitchenTicketLine> KitchenLines(JsonObject s) => (s["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
        .Select((l, i) => new KitchenTicketLine {
            LineId = "l" + i, Name = Str(l["name"]),
            Qty = Num(l["qty"]) is var q && q > 0 ? q : 1,
            Options = l["options"] is JsonArray o ? [.. o.Select(Str)] : null,
            Note = l["note"] is { } nt ? Str(nt) : null }).ToList();

    /// <summary>
    /// Every course ticket line is forced onto course 2 to match the ticket's own course number.
    /// </summary>
    public static KitchenCourseData Course(Context c, KitchenPaperSettings paper) {
        var src = Sample("kitchen.course", c) ?? new JsonObject();
        return new() { StationName = Str(src["station"]) is { Length: > 0 } st ? st : null,
            OrderNumber = Str(src["orderNumber"]) is { Length: > 0 } n ? n : "42", Course = 2,
            TableName = Str(src["table"]) is { Length: > 0 } t ? t : "7",
            WaiterName = Str(src["waiter"]) is { Length: > 0 } w ? w : L(c, "Nino"), PrintedAt = Iso(c.Now),
            Lines = [.. KitchenLines(src).Select(l => l with { Course = 2 })], Locale = c.Locale, Width = c.Chars, Paper = paper };
    }

    /// <summary>
    /// The first sample line is kept at the sample station with false as the third argument. Every
    /// later line moves to course 2 at a translated "Grill" station with true.
    /// </summary>
    public static KitchenExpoData Expo(Context c, KitchenPaperSettings paper) {
        var src = Sample("kitchen.expo", c) ?? new JsonObject();
        // The station falls back to a translated "Kitchen".
        var station = Str(src["station"]) is { Length: > 0 } s ? s : L(c, "Kitchen");
        return new() { OrderNumber = Str(src["orderNumber"]) is { Length: > 0 } n ? n : "42",
            TableName = Str(src["table"]) is { Length: > 0 } t ? t : "7",
            WaiterName = Str(src["waiter"]) is { Length: > 0 } w ? w : L(c, "Nino"), PrintedAt = Iso(c.Now),
            Rush = src["rush"] is JsonValue v && v.TryGetValue<bool>(out var rsh) && rsh,
            Lines = [.. KitchenLines(src).Select((l, i) => i == 0
                ? new KitchenExpoLine(l, station, false)
                : new KitchenExpoLine(l with { Course = 2 }, L(c, "Grill"), true))],
            Locale = c.Locale, Width = c.Chars, Paper = paper };
    }

    /// <summary>
    /// Переводит кухонный документ в <see cref="PrintDocument"/>: тип, текст, выравнивание, жирность,
    /// размер и количество строк, отрез и кодовая страница.
    /// </summary>
    public static PrintDocument FromKitchen(KitchenDocument d) => new(d.Width, [.. d.Lines.Select(l =>
        new PrintLine(l.Type, l.Text, l.Align, l.Bold, l.Size, Count: l.Count))], Cut: d.Cut)
        { Codepage = d.Codepage };

    /// <summary>Чек/пречек из сэмпла: строки сэмпла → <see cref="BillData"/> →
    /// <see cref="PrecheckDocument"/> с шапкой, низом и лого.</summary>
    static List<PrintLine> Bill(string kind, PrintDocEffective eff, Context c,
        IReadOnlyList<string> header, IReadOnlyList<string> footer, string? top, bool big) {
        // Bill lines come from the sample of this exact kind, so pre-check and bill variants can
        // show different items.
        var src = Sample(kind, c) ?? new JsonObject();
        // An empty context currency falls back to "GEL".
        var cur = c.Currency.Length > 0 ? c.Currency : "GEL";
        var items = new List<BillLine>();
        var i = 0;
        // A quantity of zero or less counts as 1 both for the quantity and for the line total:
        // price 4.5 with qty 2 gives 9, and price 4.5 with qty 0 gives 4.5.
        foreach (var l in (src["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()) {
            var qty = Num(l["qty"]);
            items.Add(new($"l{++i}", Str(l["name"]), QtyType: null, Unit: null,
                Quantity: qty <= 0 ? 1 : qty, Gift: false, LineTotal: Num(l["price"]) * (qty <= 0 ? 1 : qty), TaxLabel: null));
        }
        // There are no discounts, service or tips, so the subtotal is also passed as the total and
        // the amount due.
        var sub = items.Sum(l => l.LineTotal);
        var data = new BillData(new(c.LocationName.Length > 0 ? c.LocationName : Str(src["location"]), Str(src["table"]), 42, Str(src["waiter"])),
            cur, items, sub, 0, 0, 0, sub, 0, sub, false, null, 0, null, 0, null, 0, 0, null);
        // The pre-check keeps the title from its labels. Other "pos" kinds replace the title with
        // the context's document title.
        var paper = kind == "pos.precheck" ? c.Paper ?? PaperEn : (c.Paper ?? PaperEn) with { PaperTitle = c.DocTitle };
        // A bill code line appears only when the billCode block is on. It uses the sample code or
        // "B7K2".
        var code = eff.Block("billCode") ? new BillCodeLine(Str(src["billCode"]) is { Length: > 0 } b ? b : "B7K2") : null;
        // The big total is off at xl size. Otherwise it follows a large font or the bigTotal
        // block. Fill uses the "en" locale when the English fallback labels are in use.
        var lines = BillFillPaper.Apply(PrecheckDocument.Build(data, paper,
            c.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), new(top, header, footer), code,
            mergeLines: eff.Block("mergeLines"), bigTotal: eff.Font.Size != "xl" && (big || eff.Block("bigTotal"))),
            Applied(kind, eff, c.Chars, header, footer, top, null),
            paper.PaperNotFiscal, footer.Count, c.Paper == null ? "en" : c.Locale).Lines.ToList();
        // Large font also collapses the paired rows between the first two rules into single
        // enlarged lines.
        if (eff.Font.Size == "large") Enlarge(lines, c.Chars);
        return lines;
    }

    /// <summary>Кухонный тикет: срочность и станция крупно, номер заказа/стол, мета-строка,
    /// позиции с опциями и заметками — без цен.</summary>
    static List<PrintLine> Kitchen(PrintDocEffective eff, Context c, IReadOnlyList<string> header, IReadOnlyList<string> footer) {
        // Kitchen tickets use the shared kitchen.ticket sample whatever the kind, and they never
        // show prices.
        var src = Sample("kitchen.ticket", c) ?? new JsonObject();
        var lines = new List<PrintLine>();
        // All header lines are joined with newlines into one centred line.
        if (header.Count > 0) lines.Add(new PrintLine(Text: string.Join('\n', header), Align: "center"));
        // The rush banner needs both the rush block and a sample rush value of true.
        if (eff.Block("rush") && src["rush"] is JsonValue rv && rv.TryGetValue<bool>(out var rush) && rush)
            lines.Add(new PrintLine(Text: $"!!! {KitchenPaperSettings.RushWord(null, c.Locale)} !!!", Align: "center", Bold: true, Size: 2));
        // The station line is always printed, even when the sample has no station.
        lines.Add(new PrintLine(Text: Str(src["station"]), Align: "center", Bold: true, Size: 2));
        var order = $"#{Str(src["orderNumber"])}";
        // The table label comes from the context labels, with the English "Table" as fallback.
        if (eff.Block("table")) order += " · " + (c.Paper?.TableLabel ?? "Table") + " " + Str(src["table"]);
        lines.Add(new PrintLine(Text: order, Bold: true, Size: 2));
        var meta = new List<string>();
        if (eff.Block("waiter")) meta.Add(Str(src["waiter"]));
        if (eff.Block("time")) meta.Add(c.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
        if (eff.Block("orderType")) meta.Add(ChannelLabel(c, Str(src["orderType"])));
        if (eff.Block("guests")) meta.Add($"👥 {Str(src["guests"])}");
        // The meta row is printed only when at least one of its blocks is on, with parts separated
        // by " · ".
        if (meta.Count > 0) lines.Add(new PrintLine(Text: string.Join(" · ", meta)));
        lines.Add(new PrintLine("rule"));
        // Item names are bold and double-size at large and xl. Options and notes are enlarged only
        // at xl.
        var size = eff.Font.Items is "large" or "xl" ? 2 : (int?)null;
        var dbl = eff.Font.Items == "xl" || eff.Font.Items == "large";
        foreach (var (l, o) in (src["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(l => (l, o: l["options"] as JsonArray ?? new JsonArray()))) {
            lines.Add(new PrintLine(Text: $"{Num(l["qty"]):0}× {Str(l["name"])}", Bold: dbl, Size: size));
            foreach (var op in o.Select(Str)) lines.Add(new PrintLine(Text: "   + " + op, Size: eff.Font.Items == "xl" ? 2 : null));
            // A note is printed whenever its key is present, even if it is empty.
            if (l["note"] is { } nt) lines.Add(new PrintLine(Text: "   ! " + Str(nt), Bold: true, Size: eff.Font.Items == "xl" ? 2 : null));
        }
        lines.Add(new PrintLine("rule"));
        if (footer.Count > 0) lines.Add(new PrintLine(Text: string.Join('\n', footer), Align: "center"));
        return lines;
    }

    /// <summary>Прочие документы: лого · название точки (ж., 2×) · шапка и заголовок · граница ·
    /// строки-пары <c>cols</c> из полей и позиций сэмпла · граница · дата · низ.</summary>
    static List<PrintLine> Slip(string kind, Context c, IReadOnlyList<string> header, IReadOnlyList<string> footer, string? top, bool big) {
        var src = Sample(kind, c) ?? new JsonObject();
        var cur = c.Currency.Length > 0 ? c.Currency : "GEL";
        var lines = new List<PrintLine>();
        if (top != null) lines.Add(new PrintLine("image", null, "center", false, null, null, null, top));
        // The location line falls back from the context name to the sample location, then to the
        // sample register.
        lines.Add(new PrintLine(Text: c.LocationName.Length > 0 ? c.LocationName
            : Str(src["location"]) is { Length: > 0 } loc ? loc : Str(src["register"]), Align: "center", Bold: true, Size: 2));
        // Header lines and the document title are printed together as one centred line.
        lines.Add(new PrintLine(Text: string.Join('\n', new List<string>(header) { c.DocTitle }), Align: "center"));
        lines.Add(new PrintLine("rule"));
        // Each top-level sample field becomes a key/value row, except currency, location and
        // arrays; "lines" is printed below instead. Numbers are shown as money unless the key is
        // shift or register: "total": 12 becomes "12.00 GEL".
        foreach (var (k, n) in src) {
            if (k is "currency" or "location" || n is JsonArray) continue;
            var o = n is JsonValue ov && ov.TryGetValue<double>(out var val) && k is not ("shift" or "register")
                ? Money(val, cur) : Str(n);
            lines.Add(new PrintLine("cols", Left: k, Right: o));
        }
        foreach (var l in (src["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            lines.Add(new PrintLine("cols", Left: Str(l["name"]), Right: Num(l["qty"]).ToString("0.###", CultureInfo.InvariantCulture)));
        lines.Add(new PrintLine("rule"));
        lines.Add(new PrintLine(Text: c.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)));
        if (footer.Count > 0) lines.Add(new PrintLine(Text: string.Join('\n', footer), Align: "center"));
        if (big) Enlarge(lines, c.Chars);
        return lines;
    }

    /// <summary>Крупный шрифт: строки-пары между первыми двумя границами становятся одной строкой
    /// текста (ж., 2×) с выравниванием по половине ширины.</summary>
    static void Enlarge(List<PrintLine> lines, int width) {
        // Only the rows between the first two rules are changed. With fewer than two rules nothing
        // happens.
        var seps = lines.Select((l, i) => new { l, i }).Where(x => x.l.Type == "rule").Select(x => x.i).ToList();
        if (seps.Count < 2) return;
        for (var i = seps[0] + 1; i < seps[1]; i++) {
            if (lines[i].Type != "cols") continue;
            var l = lines[i].Left ?? "";
            var r = lines[i].Right ?? "";
            // The column is half the width, at least 8. For width 32 the column is 16, so "Total"
            // (5) and "12.00 GEL" (9) are padded with 2 spaces. When both texts fill the column
            // they are joined by one space, and an empty right side leaves the left text alone.
            var col = Math.Max(8, width / 2);
            lines[i] = new PrintLine(Text: r.Length == 0 ? l : l.Length + r.Length >= col ? l + " " + r
                : l + new string(' ', col - l.Length - r.Length) + r, Bold: true, Size: 2);
        }
    }

    /// <summary>
    /// Позиция для картинки низа: первая строка <c>feed</c>/<c>qr</c> после последней границы,
    /// иначе конец документа.
    /// </summary>
    static int FooterEnd(List<PrintLine> lines) {
        // With no rule, lastBreak is −1, so the scan covers the whole document.
        var lastBreak = lines.FindLastIndex(l => l.Type == "rule");
        var end = lines.Count;
        for (var i = lastBreak + 1; i < lines.Count; i++)
            if (lines[i].Type is "feed" or "qr")
            { end = i; break; }
        return end;
    }

    /// <summary>
    /// Same currency fallback as in the bill and slip renderers.
    /// </summary>
    static string Cur(Context c) => c.Currency.Length > 0 ? c.Currency : "GEL";
    static string? Opt(string s) => s.Length > 0 ? s : null;
    /// <summary>
    /// Returns the fallback when the node is missing or renders as an empty string.
    /// </summary>
    static string Or(JsonNode? n, string fallback) {
        var str = Str(n);
        return str.Length > 0 ? str : fallback;
    }
    /// <summary>Имя точки: <c>LocationName</c> контекста; когда пусто — <c>location</c> сэмпла,
    /// затем <c>samples["guest-bill"]["location"]</c> каталога, затем <c>"Garvora"</c>.</summary>
    static string LocName(Context c, JsonObject sample) =>
        c.LocationName.Length > 0 ? c.LocationName
            : Or(sample["location"], Or(PosPrintDocCatalog.Current.Root["samples"]?["guest-bill"]?["location"], "Garvora"));

    /// <summary>
    /// A blank or unknown locale name gives the invariant culture instead of throwing.
    /// </summary>
    static CultureInfo Culture(string? locale) {
        try { return string.IsNullOrWhiteSpace(locale) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(locale); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    /// <summary>
    /// Round-trip "o" format, which the cash report's date callback parses back with RoundtripKind.
    /// </summary>
    static string Iso(DateTimeOffset at) => at.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>Подписи денежных документов: отчёт кассы, движение денег, бланк списания.</summary>
    public sealed record MoneyLabels(CashReportPrintLabels Report, MovementSlipLabels Movement, PosWriteoffBlankLabels Writeoff);

    /// <param name="Texts">Тексты печати точки: переводы сэмплов и названия каналов.</param>
    /// <param name="Money">Подписи денежных документов; без них денежные документы не строятся.</param>
    public sealed record Context(int Chars, string LocationName, string Currency, string Locale,
        PrecheckText? Paper, DateTimeOffset Now, Func<string, PrintDocImage?> Image, string? Channel,
        string DocTitle, PosPrintDocsTexts? Texts = null, MoneyLabels? Money = null);

    /// <summary>Типы документов, у которых есть свой построитель (<see cref="NewDoc"/>).</summary>
    public static readonly IReadOnlyList<string> BuilderKinds = ["pos.order-ticket", "money.open-bills",
        "money.day-summary", "money.waiter-report", "delivery.slip", "kitchen.course", "kitchen.expo"];
}
