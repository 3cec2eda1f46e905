/*
 * Picks each printing-screen label in one of three languages, chosen once from the locale passed
 * to the primary constructor. Lang reduces the locale to a two-letter code and falls back to
 * English for anything other than Russian or Georgian. Each property then calls P with its three
 * variants and gets the one for that code. Nothing changes after construction, so a new locale
 * needs a new instance.
 */
namespace Garvora.Pos.App.Screens;

// Whole-order documents and the Wi‑Fi slip in the user's language (en/ru/ka), in PrintDocsFitWords' way.
internal sealed class PosPrintDocsWords(string locale) {
    /// <summary>
    /// Only these two codes get their own strings; English is P's default branch and needs no
    /// constant.
    /// </summary>
    const string RU = "ru", KA = "ka";
    /// <summary>
    /// Computed once when the instance is built, from the constructor's locale.
    /// </summary>
    readonly string _l = Lang(locale);
    /// <summary>
    /// Null or empty becomes en, then the value is lower-cased and cut to two characters: "ru-RU"
    /// gives "ru", "KA" gives "ka", and "de-DE" gives "de", which the last line turns into en. A
    /// one-letter locale is kept whole and also ends up en.
    /// </summary>
    static string Lang(string l) {
        l = string.IsNullOrEmpty(l) ? "en" : l.ToLowerInvariant();
        if (l.Length > 2) l = l.Substring(0, 2);
        return l is RU or KA ? l : "en";
    }
    /// <summary>
    /// The default arm returns English for any value, although Lang only ever stores ru, ka or en.
    /// </summary>
    string P(string en, string ru, string ka) => _l switch { RU => ru, KA => ka, _ => en };
    public string WholeOrder => P("🖨 Order documents", "🖨 Документы заказа", "🖨 შეკვეთის დოკუმენტები");
    public string WholeOrderTitle => P("Order documents", "Документы заказа", "შეკვეთის დოკუმენტები");
    public string OrderTicket => P("Order ticket", "Заказ на бумаге", "შეკვეთის ბარათი");
    public string OrderTicketHint => P("Every line of the order with its count.", "Все позиции заказа с количеством.", "შეკვეთის ყველა პოზიცია რაოდენობით.");
    public string Expo => P("Expo ticket", "Лист раздачи", "გაცემის ფურცელი");
    public string ExpoHint => P("Large print for the pass: what to hand out.", "Крупно для раздачи: что выдать.", "დიდი შრიფტით გაცემისთვის.");
    public string Slip => P("Delivery slip", "Лист доставки", "მიწოდების ფურცელი");
    public string SlipHint => P("Guest, time and amount for the courier.", "Гость, время и сумма для курьера.", "სტუმარი, დრო და თანხა კურიერისთვის.");
    public string OpenBills => P("Open bills", "Открытые счета", "ღია ანგარიშები");
    public string OnlineOrder => P("Print order", "Печать заказа", "შეკვეთის ბეჭდვა");
    public string DaySummary => P("Print today's summary", "Печать итогов дня", "დღის შეჯამების ბეჭდვა");
    public string WaiterReport => P("Print waiter report", "Печать отчёта официанта", "ოფიციანტის ანგარიშის ბეჭდვა");
    public string Printed => P("Printed", "Напечатано", "დაიბეჭდა");
    public string WifiButton => P("📶 Wi‑Fi slip", "📶 Листок Wi‑Fi", "📶 Wi‑Fi ფურცელი");
    public string WifiHint => P("The network name, password and a QR code for the guest.", "Сеть, пароль и QR для гостя.", "ქსელი, პაროლი და QR სტუმრისთვის.");
    public string WifiTitle => P("Wi‑Fi for guests", "Wi‑Fi для гостей", "Wi‑Fi სტუმრებისთვის");
    public string WifiSsid => P("Network", "Сеть", "ქსელი");
    public string WifiPassword => P("Password", "Пароль", "პაროლი");
    public string WifiRemember => P("Remember for this location", "Запомнить для точки", "დამახსოვრება");
    public string WifiPrint => P("Print", "Печать", "ბეჭდვა");
    public string WifiCancel => P("Cancel", "Отмена", "გაუქმება");
    /// <summary>
    /// Only the message lives here; the limits it states (network 1–32 characters, password empty
    /// or 8–63) have to agree with whatever check shows it.
    /// </summary>
    public string WifiInvalid => P("Network: 1–32 characters; password: empty or 8–63.", "Сеть: 1–32 знака; пароль: пусто или 8–63.", "ქსელი: 1–32 სიმბოლო; პაროლი: ცარიელი ან 8–63.");
    public string VoucherButton => P("🖨 Print voucher", "🖨 Печать сертификата", "🖨 ვაუჩერის ბეჭდვა");
    public string StopListPrint => P("🖨 Print stop list", "🖨 Печать стоп-листа", "🖨 სტოპ-სიის ბეჭდვა");
    public string StopListPrintHint => P("What is not sold now, on paper.", "Что сейчас не продаётся — на бумаге.", "რაც ახლა არ იყიდება — ქაღალდზე.");
    public string Order => P("Order", "Заказ", "შეკვეთა");
    public string Table => P("Table", "Стол", "მაგიდა");
    public string Guests => P("Guests", "Гостей", "სტუმრები");
    public string Waiter => P("Waiter", "Официант", "ოფიციანტი");
    public string Guest => P("Guest", "Гость", "სტუმარი");
    public string When => P("When", "Когда", "როდის");
    public string Address => P("Address", "Адрес", "მისამართი");
    public string Phone => P("Phone", "Телефон", "ტელეფონი");
    public string Asap => P("As soon as possible", "Как можно скорее", "რაც შეიძლება მალე");
    /// <summary>
    /// Written in capitals in all three languages, as a printed heading.
    /// </summary>
    public string Total => P("TOTAL", "ИТОГО", "სულ");
    public string Search => P("Find a document", "Найти документ", "დოკუმენტის ძებნა");
    public string SearchEmpty => P("No document matches.", "Таких документов нет.", "ასეთი დოკუმენტი არ არის.");
    public string SearchClear => P("Clear search", "Сбросить поиск", "ძებნის გასუფთავება");
    public string Recent => P("Recent", "Недавние", "ბოლოს");
    public string BackToList => P("← Documents", "← Документы", "← დოკუმენტები");
    public string Main => P("Main", "Главное", "მთავარი");
    public string MoreShow => P("More settings", "Ещё настройки", "მეტი პარამეტრი");
    public string MoreHide => P("Fewer settings", "Меньше настроек", "ნაკლები პარამეტრი");
    public string MoreEmpty => P("Nothing more for this document.", "У этого документа больше ничего нет.", "ამ დოკუმენტს სხვა არაფერი აქვს.");
    public string OwnLevels => P("Own settings at:", "Свои настройки:", "საკუთარი პარამეტრები:");
    public string OwnHere => P("this till", "эта касса", "ეს სალარო");
    public string Today => P("As above", "Как выше", "როგორც ზემოთ");
    public string On => P("On", "Вкл", "ჩართ.");
    public string Off => P("Off", "Выкл", "გამორთ.");
    public string FeedBottom => P("Blank lines after", "Пустых строк после", "ცარიელი ხაზები ბოლოს");
    public string FontParts => P("Size by part", "Размер по частям", "ზომა ნაწილების მიხედვით");
    public string PartAsText => P("As text", "Как текст", "როგორც ტექსტი");
    /// <summary>
    /// Maps a document part key to its label; any key other than the four known ones comes back
    /// unchanged, so a new part shows its raw key instead of failing.
    /// </summary>
    public string Part(string part) => part switch
    {
        "header" => P("Header", "Шапка", "სათაური"),
        "items" => P("Items", "Позиции", "პოზიციები"),
        "totals" => P("Totals", "Итоги", "ჯამები"),
        "footer" => P("Footer", "Подвал", "ქვედა ნაწილი"),
        _ => part,
    };
    public string Presets => P("Presets", "Готовые наборы", "მზა ნაკრებები");
    public string PresetApply => P("Apply", "Взять", "გამოყენება");
    public string CodeAdd => P("+ Code:", "+ Код:", "+ კოდი:");
    public string CodeValue => P("What the code holds", "Что в коде", "რას შეიცავს კოდი");
    public string CodeCaption => P("Caption", "Подпись", "წარწერა");
    public string CodeVars => P("Fields:", "Поля:", "ველები:");
    public string CodeRemove => P("Remove code", "Убрать код", "კოდის წაშლა");
    /// <summary>
    /// Every variant keeps a literal {reason} placeholder that the caller has to replace, or the
    /// braces print as they are.
    /// </summary>
    public string CodeError => P("The code cannot print: {reason}", "Код не напечатать: {reason}", "კოდი ვერ დაიბეჭდება: {reason}");
    public string CodeErrorSave => P("Fix the codes to save.", "Исправьте коды, чтобы сохранить.", "შეასწორეთ კოდები შესანახად.");
    public string FallbackNone => P("None", "Нет", "არა");
    public string KitchenSort => P("Order of lines", "Порядок строк", "ხაზების რიგი");
    public string KitchenSplit => P("Split", "Разделять", "დაყოფა");
    public string KitchenChanges => P("Changes", "Изменения", "ცვლილებები");
    public string KitchenModifiers => P("Modifiers", "Модификаторы", "მოდიფიკატორები");
    /// <summary>
    /// Also in capitals in every language, like TOTAL.
    /// </summary>
    public string VoucherTitle => P("GIFT VOUCHER", "ПОДАРОЧНЫЙ СЕРТИФИКАТ", "სასაჩუქრე ვაუჩერი");
    public string VoucherCode => P("Code", "Код", "კოდი");
    public string VoucherAmount => P("Amount", "Сумма", "თანხა");
    public string VoucherPaid => P("Paid", "Оплачен", "გადახდილი");
    public string VoucherCash => P("cash", "наличными", "ნაღდით");
    public string VoucherCard => P("card", "картой", "ბარათით");
}
