/*
 * Holds the print editor's interface texts in English, Russian and Georgian and returns the one
 * that matches the locale given at construction. The constructor reduces the locale once to "en",
 * "ru" or "ka" through Lang and keeps the result in l. Every property then calls P with all three
 * translations, and P picks one by l. The texts are chosen again on each read, so only the
 * language code is stored. VoucherLabels and Part use the same choice for receipt wording and for
 * the group names on the Styles tab.
 */
using Garvora.Pos.Money.Paper;

namespace Garvora.Pos.App.Session;

/// <summary>
/// The editor's own words, by UI locale (en / ru / ka). Any other locale falls back to English.
/// </summary>
public sealed class PosPrintDocsWords(string locale)
{
    /// <summary>
    /// Fixed for the instance's lifetime, so showing another language needs a new instance.
    /// </summary>
    private readonly string l = Lang(locale);

    /// <summary>
    /// Treats null or empty as English, ignores case and looks only at the first two letters. So
    /// "ru-RU" gives "ru", "KA" gives "ka", and "de-DE" or "r" give "en".
    /// </summary>
    private static string Lang(string? l)
    {
        l = string.IsNullOrEmpty(l) ? "en" : l.ToLowerInvariant();
        if (l.Length > 2) l = l[..2];
        return l is "ru" or "ka" ? l : "en";
    }

    /// <summary>
    /// Lang leaves only "en" as the other possible value, so the discard arm is English.
    /// </summary>
    private string P(string en, string ru, string ka) => l switch { "ru" => ru, "ka" => ka, _ => en };

    /// <summary>
    /// Every property passes English, Russian and Georgian in that argument order, which P depends
    /// on; swapping two arguments shows the wrong language without any error.
    /// </summary>
    public string Main => P("Main", "Главное", "მთავარი");
    public string MoreShow => P("More settings ↓", "Ещё настройки ↓", "მეტი პარამეტრი ↓");
    public string MoreHide => P("Hide more settings ↑", "Скрыть ↑", "დამალვა ↑");
    public string MoreEmpty => P("Everything for this document is already in “Main”.",
        "Всё для этого документа уже в «Главном».", "ამ დოკუმენტის ყველა პარამეტრი უკვე „მთავარშია“.");
    public string Search => P("Find a document", "Найти документ", "დოკუმენტის ძებნა");
    public string SearchEmpty => P("Nothing found", "Ничего не найдено", "ვერაფერი მოიძებნა");
    public string SearchClear => P("Clear search", "Сбросить поиск", "ძებნის გასუფთავება");
    public string Recent => P("Recent", "Недавние", "ბოლოს გახსნილი");
    public string BackToList => P("← To the list", "← К списку", "← სიაში");

    public string OwnLevels => P("Own settings at:", "Своё у:", "საკუთარი პარამეტრები:");
    /// <summary>
    /// OwnHere is one of the entries shown after the OwnLevels lead-in, so the pair should read
    /// together in each language.
    /// </summary>
    public string OwnHere => P("this register", "эта касса", "ეს სალარო");

    public string Presets => P("Ready-made looks", "Готовые варианты", "მზა ვარიანტები");
    public string PresetApply => P("Apply", "Применить", "გამოყენება");

    // Codes
    public string CodeAdd => P("+ Code", "＋ Код", "+ კოდი");
    public string CodeRemove => P("Remove", "Убрать", "წაშლა");
    public string CodeValue => P("Code content", "Что в коде", "კოდის შიგთავსი");
    public string CodeCaption => P("Caption under the code", "Подпись под кодом", "წარწერა კოდის ქვეშ");
    public string CodeVars => P("Placeholders:", "Подстановки:", "ჩანაცვლებები:");
    /// <summary>
    /// Keeps a literal {reason} token in every language. This class never fills it, so whoever
    /// shows the text must replace it, and a translation that drops the token loses the reason.
    /// </summary>
    public string CodeError => P("The code will not print: {reason}", "Код не напечатается: {reason}",
        "კოდი არ დაიბეჭდება: {reason}");
    public string CodeErrorSave => P("Fix the code before saving.", "Исправьте код перед сохранением.",
        "შენახვამდე გაასწორეთ კოდი.");

    // Styles
    public string Today => P("As now", "Как сейчас", "როგორც ახლა");
    /// <summary>
    /// On and Off read as a plain yes and no, not as literal on/off wording.
    /// </summary>
    public string On => P("Yes", "Да", "დიახ");
    public string Off => P("No", "Нет", "არა");
    public string FeedBottom => P("Blank lines before the cut", "Пустых строк перед отрезом",
        "ცარიელი ხაზები ჭრის წინ");
    public string FontParts => P("Part sizes", "Размеры частей", "ნაწილების ზომა");
    public string PartAsText => P("As text size", "Как размер текста", "როგორც ტექსტის ზომა");

    // Kitchen
    public string FallbackNone => P("No backup printer", "Без запасного", "სარეზერვოს გარეშე");
    public string KitchenSort => P("Item order", "Порядок позиций", "პოზიციების რიგი");
    public string KitchenSplit => P("Tickets", "Бланки", "ბლანკები");
    public string KitchenChanges => P("Order changes", "Изменения заказа", "შეკვეთის ცვლილებები");
    public string KitchenModifiers => P("Modifiers", "Модификаторы", "მოდიფიკატორები");

    // Wi-Fi
    public string WifiTitle => P("Wi-Fi slip", "Талон Wi-Fi", "Wi-Fi ტალონი");
    /// <summary>
    /// The button text is WifiTitle with an emoji in front, in every language, so changing the
    /// title means changing this too.
    /// </summary>
    public string WifiButton => P("📶 Wi-Fi slip", "📶 Талон Wi-Fi", "📶 Wi-Fi ტალონი");
    public string WifiSsid => P("Network name", "Имя сети", "ქსელის სახელი");
    public string WifiPassword => P("Password", "Пароль", "პაროლი");
    public string WifiRemember => P("Remember on this register", "Запомнить на этой кассе",
        "დამახსოვრება ამ სალაროზე");
    /// <summary>
    /// Same wording as StopListPrint; keeping separate properties lets either label change without
    /// touching the other.
    /// </summary>
    public string WifiPrint => P("🖨 Print", "🖨 Печать", "🖨 ბეჭდვა");
    public string WifiCancel => P("Cancel", "Отмена", "გაუქმება");
    /// <summary>
    /// The 32 and 63 character limits exist here only as text in the message, and nothing in this
    /// class checks input against them. Changing either limit means editing all three strings.
    /// </summary>
    public string WifiInvalid => P(
        "Enter the network name (up to 32 characters); a password is up to 63 characters.",
        "Введите имя сети (до 32 знаков); пароль — до 63 знаков.",
        "შეიყვანეთ ქსელის სახელი (32 სიმბოლომდე); პაროლი — 63 სიმბოლომდე.");

    // Voucher
    public string VoucherButton => P("🖨 Print certificate", "🖨 Печать сертификата",
        "🖨 სერტიფიკატის ბეჭდვა");
    public string VoucherTitle => P("Gift certificate", "Подарочный сертификат", "სასაჩუქრე სერტიფიკატი");

    // Stop-list / whole order / expo / slip
    public string StopListPrint => P("🖨 Print", "🖨 Печать", "🖨 ბეჭდვა");
    public string StopListPrintHint => P("Print the stop list for the kitchen",
        "Напечатать стоп-лист на кухню", "დაბეჭდეთ სტოპ-სია სამზარეულოსთვის");
    public string WholeOrder => P("🖨 Whole order ▾", "🖨 Весь заказ ▾", "🖨 მთლიანი შეკვეთა ▾");
    /// <summary>
    /// The same words as WholeOrder, without the printer icon and the trailing arrow.
    /// </summary>
    public string WholeOrderTitle => P("Whole order", "Весь заказ", "მთლიანი შეკვეთა");
    public string OrderTicket => P("# Number ticket", "# Талон с номером", "# ნომრიანი ტალონი");
    public string OrderTicketHint => P("Print a ticket with the order number the guest waits for",
        "Напечатать талон с номером заказа, по которому гостя позовут",
        "დაბეჭდეთ ტალონი შეკვეთის ნომრით, რომლითაც სტუმარს დაუძახებენ");
    public string Expo => P("🧾 Expo runner", "🧾 Бегунок раздачи", "🧾 გაცემის ფურცელი");
    public string ExpoHint => P(
        "Print the whole order for the pass: by station and course, with boxes to tick",
        "Напечатать весь заказ для раздачи: по цехам и курсам, с квадратиками для отметок",
        "დაბეჭდეთ მთელი შეკვეთა გაცემისთვის: საამქროებისა და კურსების მიხედვით, მოსანიშნი უჯრებით");
    /// <summary>
    /// Slip and SlipHint form a pair, like Expo and ExpoHint and OrderTicket and OrderTicketHint: a
    /// short label followed by a sentence saying what gets printed.
    /// </summary>
    public string Slip => P("🖨 Delivery slip", "🖨 Бланк доставки", "🖨 მიწოდების ბლანკი");
    public string SlipHint => P(
        "Print the address, phone, items and amount to pay for the courier",
        "Напечатать адрес, телефон, состав и сумму к оплате для курьера",
        "დაბეჭდეთ მისამართი, ტელეფონი, შემადგენლობა და გადასახდელი თანხა კურიერისთვის");
    public string WifiHint => P("Print the network name, password and a QR code to connect",
        "Напечатать имя сети, пароль и QR для подключения",
        "დაბეჭდეთ ქსელის სახელი, პაროლი და მისაერთებელი QR");
    public string NothingToPrint => P("Nothing to print: the order has no items",
        "Печатать нечего: в заказе нет позиций", "დასაბეჭდი არაფერია: შეკვეთაში პოზიციები არ არის");

    /// <summary>The receipt's own words for the whole-order print.</summary>
    public VoucherLabels VoucherLabels() => new(
        P("Receipt", "Чек", "ჩეკი"),
        P("Order", "Заказ", "შეკვეთა"),
        P("Date", "Дата", "თარიღი"),
        P("Subtotal", "Подытог", "შუალედური ჯამი"),
        P("Total", "Итого", "სულ"),
        P("Payment", "Оплата", "გადახდა"),
        P("Cash", "Наличные", "ნაღდი"),
        P("Card", "Карта", "ბარათი"),
        P("Other", "Другое", "სხვა"),
        P("Gift card", "Подарочная карта", "სასაჩუქრე ბარათი"),
        P("Change", "Сдача", "ხურდა"),
        P("Thank you!", "Спасибо!", "გმადლობთ!"));

    /// <summary>The block groups on the Styles tab (by the parts the renderer fills).</summary>
    public string Part(string part) => part switch
    {
        "header" => P("Header", "Шапка", "ზედა ნაწილი"),
        "items" => P("Items", "Позиции", "პოზიციები"),
        "total" or "totals" => P("Total", "Итог", "ჯამი"),
        "footer" => P("Footer", "Подвал", "ქვედა ნაწილი"),
        "customer" => P("Customer", "Клиент", "კლიენტი"),
        _ => P("More blocks", "Ещё блоки", "სხვა ბლოკები"),
    };
}
