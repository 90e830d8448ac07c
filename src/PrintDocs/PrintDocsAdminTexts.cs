/*
 * Holds every caption, hint and message of the print-slips window in English, Russian and
 * Georgian, and picks one language once in the constructor. Each property or method hands its
 * three translations to P, which returns the one for the stored language, so adding a text means
 * supplying all three strings. Several methods also append a caller's value after the translated
 * prefix.
 */
using System;

namespace BrareTec.PrintDocs;

/// <summary>Тексты окна «Бланки печати» по языку: ru, ka, иначе en.</summary>
public sealed class PrintDocsAdminTexts {
	/// <summary>
	/// Holds only ru, ka or en, as normalized by Lang, which is what P's switch relies on.
	/// </summary>
	private readonly string _l;

	/// <summary>
	/// Only the first two letters of the locale matter. The language cannot change afterwards, so a
	/// different locale needs a new instance.
	/// </summary>
	public PrintDocsAdminTexts(string locale) {
		_l = Lang(locale);
	}

	private static string Lang(string l) {
		// Null or empty gives en; ToLowerInvariant ignores the machine's culture, so RU and Ru
		// also select Russian.
		l = string.IsNullOrEmpty(l) ? "en" : l.ToLowerInvariant();
		// The tag is cut to its first two letters, so ru-RU becomes ru, ka-GE becomes ka, and
		// de-DE becomes de and then falls back to en.
		if (l.Length > 2) l = l[..2];
		return l is "ru" or "ka" ? l : "en";
	}

	/// <summary>
	/// Any value other than ru or ka falls to English, which makes English the fallback for every
	/// text.
	/// </summary>
	private string P(string en, string ru, string ka) => _l switch { "ru" => ru, "ka" => ka, _ => en };

	/// <summary>Выбранный язык: ru, ka или en.</summary>
	public string Language => _l;

	public string Entry => P("🧾 Print slips", "🧾 Бланки печати", "🧾 ბეჭდვის ბლანკები");
	public string EntryHint => P("Header, footer, text size and printer of the registers’ documents at this location",
		"Шапка, подвал, размер текста и принтер документов касс этой точки",
		"ამ ობიექტის სალაროების დოკუმენტების თავსართი, ქვედა ნაწილი, ტექსტის ზომა და პრინტერი");
	/// <summary>
	/// The name is appended after the translated prefix exactly as given, with no quoting or
	/// trimming.
	/// </summary>
	public string Location(string name) => P("Location: ", "Точка: ", "ობიექტი: ") + name;
	public string Loading => P("Loading the location’s register settings…", "Загружаем настройки кассы точки…",
		"ობიექტის სალაროს პარამეტრები იტვირთება…");
	public string LoadFailed => P("Could not read the location’s register settings. Check the connection.",
		"Не удалось прочитать настройки кассы точки. Проверьте связь.",
		"ობიექტის სალაროს პარამეტრების წაკითხვა ვერ მოხერხდა. შეამოწმეთ კავშირი.");
	public string Retry => P("Retry", "Повторить", "ხელახლა ცდა");
	public string NoFile => P("This location has no register settings yet. First open the register at the location or the “Register” section on the website.",
		"У точки ещё нет настроек кассы. Сначала откройте кассу на точке или раздел «Касса» на сайте.",
		"ობიექტს ჯერ არ აქვს სალაროს პარამეტრები. ჯერ გახსენით სალარო ობიექტზე ან განყოფილება „სალარო“ საიტზე.");
	public string ReadOnly => P("View only: print slips can be changed by the owner or a manager.",
		"Только просмотр: менять бланки печати могут владелец и управляющий.",
		"მხოლოდ ნახვა: ბეჭდვის ბლანკების შეცვლა შეუძლია მფლობელს ან მენეჯერს.");
	public string Level => P("Settings for", "Настройки для", "პარამეტრები");
	public string LevelPoint => P("Whole location", "Всей точки", "მთელი ობიექტისთვის");
	public string LevelWorkspace => P("Workplace", "Место", "სამუშაო ადგილი");
	public string LevelDevice => P("Register", "Касса", "სალარო");
	public string PickWorkspace => P("Choose a workplace", "Выберите место", "აირჩიეთ სამუშაო ადგილი");
	public string PickDevice => P("Choose a register", "Выберите кассу", "აირჩიეთ სალარო");
	public string NoWorkspaces => P("The location has no workplaces", "У точки нет рабочих мест",
		"ობიექტს სამუშაო ადგილები არ აქვს");
	public string NoRegisters => P("No registers of this location in the register list",
		"Касс точки в реестре нет", "ობიექტის სალაროები რეესტრში არ არის");
	public string RegistryFailed => P("Could not read the list of registers", "Список касс не прочитан",
		"სალაროების სია ვერ წაიკითხა");
	/// <summary>
	/// The closing quote matches the opening one per language: curly quotes in English, guillemets
	/// in Russian, low-high quotes in Georgian. For example, AsWorkspace("Bar") in Russian gives
	/// Как у места «Bar».
	/// </summary>
	public string AsWorkspace(string name) => P("Same as workplace “", "Как у места «", "როგორც სამუშაო ადგილზე „")
		+ name + P("”", "»", "“");
	public string Stale => P("silent for a long time", "давно молчит", "დიდი ხანია არ ჩანს");
	public string TestTarget => P("Test print to", "Куда пробу", "საცდელი ბეჭდვა");
	public string TestAsSet => P("As configured", "Как настроено", "როგორც დაყენებულია");
	/// <summary>
	/// A null name means no explicit printer was chosen, so the text names the document's printer
	/// role at the location's bridge instead. For example, TestGoesTo("Kitchen") gives "The test
	/// goes to: Kitchen" in English.
	/// </summary>
	public string TestGoesTo(string? name) => P("The test goes to: ", "Проба уйдёт на: ",
		"საცდელი ბეჭდვა წავა: ")
		+ (name ?? P("the document’s printer role at the location’s bridge",
			"принтер роли документа на мосту точки", "დოკუმენტის როლის პრინტერზე ობიექტის ხიდზე"));
	public string PrintersNone => P("The location’s bridges have no printers. Add a printer in the “Equipment” section on the website.",
		"У мостов точки нет принтеров. Добавьте принтер в разделе «Оборудование» на сайте.",
		"ობიექტის ხიდებს პრინტერები არ აქვს. დაამატეთ პრინტერი საიტზე, განყოფილებაში „აღჭურვილობა“.");
	public string PrintersLoading => P("Looking for the location’s printers…", "Ищем принтеры точки…",
		"ობიექტის პრინტერების ძებნა…");
	public string Offline => P("offline", "не на связи", "ხაზგარეშე");
	/// <summary>
	/// Printed, Queued, NoBridge and NoPrinter get their own messages. Every other code is shown as
	/// a printer refusal, including any value added to the enum later, until it gets its own case.
	/// </summary>
	public string TestResult(PrintDocsTestCode code) => code switch {
		PrintDocsTestCode.Printed => P("Test printed", "Проба напечатана", "საცდელი დაიბეჭდა"),
		PrintDocsTestCode.Queued => P("Test is queued at the bridge", "Проба в очереди моста",
			"საცდელი ხიდის რიგშია"),
		PrintDocsTestCode.NoBridge => P("The location’s bridge is offline", "Мост точки не на связи",
			"ობიექტის ხიდი ხაზგარეშეა"),
		PrintDocsTestCode.NoPrinter => P("The bridge did not find the printer", "Мост не нашёл принтер",
			"ხიდმა პრინტერი ვერ იპოვა"),
		_ => P("The printer refused", "Отказ принтера", "პრინტერმა უარი თქვა"),
	};
	public string Pending => P("Saved on this computer — we will send it when the connection is back. Registers get the change after it is sent.",
		"Сохранено на этом компьютере, отправим, когда появится связь. Кассы получат правку после отправки.",
		"შენახულია ამ კომპიუტერზე — გავაგზავნით, როცა კავშირი აღდგება. სალაროები ცვლილებას გაგზავნის შემდეგ მიიღებენ.");
	public string DiscardLocal => P("Cancel unsent changes", "Отменить неотправленные правки", "გაუგზავნელი ცვლილებების გაუქმება");
	public string DiscardLocalConfirm => P("Changes that have not been sent will be lost. Cancel them?",
		"Неотправленные правки пропадут. Отменить их?", "გაუგზავნელი ცვლილებები დაიკარგება. გავაუქმოთ?");
	public string DiscardLocalYes => P("Cancel changes", "Отменить правки", "ცვლილებების გაუქმება");
	public string DiscardLocalKeep => P("Keep", "Оставить", "დატოვება");
	public string NoPreview => P("A preview of this document is not available on the computer yet — the registers print it as configured.",
		"Предпросмотр этого документа на компьютере пока недоступен — кассы печатают его по настройкам.",
		"ამ დოკუმენტის წინასწარი ნახვა კომპიუტერზე ჯერ მიუწვდომელია — სალაროები მას პარამეტრების მიხედვით ბეჭდავენ.");
	public string SheetLabelOnWeb => P("A5/A4 sheet and label formats are set up on the website (“Register” → “Print slips”) — this window keeps them as they are.",
		"Формат листа A5/A4 и этикетки настраиваются на сайте («Касса» → «Бланки печати») — это окно сохраняет их как есть.",
		"A5/A4 ფურცლის და ეტიკეტის ფორმატი საიტზე ყენდება („სალარო“ → „ბეჭდვის ბლანკები“) — ეს ფანჯარა მათ უცვლელად ინახავს.");
	/// <summary>
	/// The group name is appended untranslated, so group x gives "A5/A4 sheet · x" in English and
	/// "Лист A5/A4 · x" in Russian.
	/// </summary>
	public string SheetGroup(string group) => P("A5/A4 sheet · ", "Лист A5/A4 · ",
		"ფურცელი A5/A4 · ") + group;
	public string LabelGroup => P("Labels", "Этикетки", "ეტიკეტები");
	public string FormatNote => P("The location’s registers and the website print this format; Windows registers do not print it yet — the setting waits for them.",
		"Этот формат печатают сайт и кассы точки, кассы на Windows пока нет — настройка их дождётся.",
		"ამ ფორმატს ბეჭდავს საიტი და ობიექტის სალაროები; Windows-ის სალაროები ჯერ არა — პარამეტრი მათ დაელოდება.");
	public string FormatMore => P("Table columns, stamp and signature, label contents and sheet layout are set up on the website — this window keeps them as they are.",
		"Колонки таблицы, печать и подпись, состав этикетки и раскладка листа — на сайте; это окно сохраняет их как есть.",
		"ცხრილის სვეტები, ბეჭედი და ხელმოწერა, ეტიკეტის შემადგენლობა და ფურცლის განლაგება საიტზე ყენდება — ეს ფანჯარა მათ უცვლელად ინახავს.");
	public string Yes => P("Yes", "Да", "დიახ");
	public string No => P("No", "Нет", "არა");
	public string CodeKind => P("Code", "Код", "კოდი");
	/// <summary>
	/// Only none and auto are translated. The listed barcode ids map to fixed names that are the
	/// same in every language, and any other id is uppercased with the invariant culture, so pdf417
	/// shows as PDF417.
	/// </summary>
	public string CodeKindText(string kind) => kind switch {
		"none" => P("No code", "Без кода", "კოდის გარეშე"),
		"auto" => P("Auto", "Авто", "ავტო"),
		"code128" => "Code 128",
		"ean13" => "EAN-13",
		"ean8" => "EAN-8",
		"upca" => "UPC-A",
		"qr" => "QR",
		"datamatrix" => "Data Matrix",
		_ => kind.ToUpperInvariant(),
	};
	public string TextSize => P("Text size", "Размер текста", "ტექსტის ზომა");
	public string Count => P("How many labels", "Сколько этикеток", "რამდენი ეტიკეტი");
	public string Output => P("Print on", "Куда печатать", "სად დაიბეჭდოს");
	public string SheetPrinter => P("Sheet printer", "Принтер листа", "ფურცლის პრინტერი");
	public string FormatTestOnWeb => P("A test sheet or label is printed from the website or the register.",
		"Пробный лист или этикетку печатают с сайта или с кассы.",
		"საცდელი ფურცელი ან ეტიკეტი იბეჭდება საიტიდან ან სალაროდან.");
	/// <summary>
	/// The label is appended as given after the translated word for register, so "5" gives
	/// "Register 5" in English.
	/// </summary>
	public string OwnDevice(string label) => P("Register ", "Касса ", "სალარო ") + label;
}
