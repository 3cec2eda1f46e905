namespace Garvora.Pos.App.Screens;

// Whole-order documents and the Wi‑Fi slip in the user's language (en/ru/ka), in PrintDocsFitWords' way.
internal sealed class PosPrintDocsWords(string locale) {
    const string RU = "ru", KA = "ka";
    readonly string _l = Lang(locale);
    static string Lang(string l) {
        l = string.IsNullOrEmpty(l) ? "en" : l.ToLowerInvariant();
        if (l.Length > 2) l = l.Substring(0, 2);
        return l is RU or KA ? l : "en";
    }
    string P(string en, string ru, string ka) => _l switch { RU => ru, KA => ka, _ => en };
    public string WholeOrder => P("🖨 Order documents", "🖨 Документы заказа", "🖨 შეკვეთის დოკუმენტები");
    public string WholeOrderTitle => P("Order documents", "Документы заказа", "შეკვეთის დოკუმენტები");
    public string OrderTicket => P("Order ticket", "Заказ на бумаге", "შეკვეთის ბარათი");
    public string OrderTicketHint => P("Every line of the order with its count.", "Все позиции заказа с количеством.", "შეკვეთის ყველა პოზიცია რაოდენობით.");
    public string Expo => P("Expo ticket", "Лист раздачи", "გაცემის ფურცელი");
    public string ExpoHint => P("Large print for the pass: what to hand out.", "Крупно для раздачи: что выдать.", "დიდი შრიფტით გაცემისთვის.");
    public string Slip => P("Delivery slip", "Лист доставки", "მიწოდების ფურცელი");
    public string SlipHint => P("Guest, time and amount for the courier.", "Гость, время и сумма для курьера.", "სტუმარი, დრო და თანხა კურიერისთვის.");
    public string OnlineOrder => P("Print order", "Печать заказа", "შეკვეთის ბეჭდვა");
    public string WifiButton => P("📶 Wi‑Fi slip", "📶 Листок Wi‑Fi", "📶 Wi‑Fi ფურცელი");
    public string WifiHint => P("The network name, password and a QR code for the guest.", "Сеть, пароль и QR для гостя.", "ქსელი, პაროლი და QR სტუმრისთვის.");
    public string WifiTitle => P("Wi‑Fi for guests", "Wi‑Fi для гостей", "Wi‑Fi სტუმრებისთვის");
    public string WifiSsid => P("Network", "Сеть", "ქსელი");
    public string WifiPassword => P("Password", "Пароль", "პაროლი");
    public string WifiRemember => P("Remember for this location", "Запомнить для точки", "დამახსოვრება");
    public string WifiPrint => P("Print", "Печать", "ბეჭდვა");
    public string WifiCancel => P("Cancel", "Отмена", "გაუქმება");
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
    public string Asap => P("As soon as possible", "Как можно скорее", "რაც შეიძლება მალე");
    public string Total => P("TOTAL", "ИТОГО", "სულ");
}
