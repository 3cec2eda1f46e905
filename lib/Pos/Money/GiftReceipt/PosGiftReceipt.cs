using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money.GiftReceipt;

/// <summary>Подарочный чек (без цен) или чек для обмена (со сроком обмена).</summary>
public enum GiftReceiptKind
{
    Gift,
    Exchange,
}

/// <summary>Позиция продажи на подарочном чеке: номер позиции, название, опции, сколько.</summary>
public sealed record GiftReceiptLine(int Idx, string Name, string? Options, double Qty)
{
    /// <summary>Номер позиции в чеке.</summary>
    public int Line => Idx;
}

/// <summary>Подарочный чек точки на этой кассе: язык бумаги (null — язык кассы) и дни обмена (null — без даты).</summary>
public sealed record PosGiftReceiptPrefs(string? Locale, int? ExchangeDays);

/// <summary>Один подарочный чек на бумагу: продажа, её позиции без цен и код для обмена.</summary>
public sealed record GiftReceiptSlip(Receipt Sale, IReadOnlyList<GiftReceiptLine> Lines, string Code);

/// <summary>Позиция продажи в окне подарочного чека: сама позиция, сколько продано и сколько можно отметить (после возвратов).</summary>
public sealed record PosGiftReceiptLine(GiftReceiptLine Source, double Count, double Cap);

/// <summary>Слова подарочного чека.</summary>
public sealed record PosGiftReceiptTexts
{
    public string Command { get; init; } = "";
    public string CommandHint { get; init; } = "";
    public string Button { get; init; } = "";
    public string Title { get; init; } = "";
    public string Print { get; init; } = "";
    public string Close { get; init; } = "";
    public string ReceiptLine { get; init; } = "";
    public string Loading { get; init; } = "";
    public string NoReceipt { get; init; } = "";
    public string NoSales { get; init; } = "";
    public string LookupFailed { get; init; } = "";
    public string PickOther { get; init; } = "";
    public string PickNotFound { get; init; } = "";
    public string NotAllowed { get; init; } = "";
    public string KindLabel { get; init; } = "";
    public string KindGift { get; init; } = "";
    public string KindExchange { get; init; } = "";
    public string KindGiftHint { get; init; } = "";
    public string KindExchangeHint { get; init; } = "";
    public string LinesLabel { get; init; } = "";
    public string LinesHint { get; init; } = "";
    public string NothingLeft { get; init; } = "";
    public string DaysLabel { get; init; } = "";
    public string DaysHint { get; init; } = "";
    public string DaysUntil { get; init; } = "";
    public string CodeLabel { get; init; } = "";
    public string CodeHint { get; init; } = "";
    public string QtyOf { get; init; } = "";
    /// <summary>Метка строки истории, найденной по коду подарочного чека, и подсказка под ней.</summary>
    public string FoundTag { get; init; } = "";
    public string FoundHint { get; init; } = "";
    public string Keyboard { get; init; } = "";
    /// <summary>«{days}».</summary>
    public string Days { get; init; } = "";

    public static PosGiftReceiptTexts ForLocale(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new()
        {
            Command = "Gift receipt", CommandHint = "Print a receipt without prices", Button = "Gift receipt", Title = "Gift receipt",
            Print = "Print", Close = "Close", ReceiptLine = "Receipt #{number}", Loading = "Loading…", NoReceipt = "No receipt",
            NoSales = "No sales in this shift", LookupFailed = "Receipts could not be read", PickOther = "Other receipt: number or code",
            PickNotFound = "No such receipt", NotAllowed = "A gift receipt is only for a paid sale", KindLabel = "Kind",
            KindGift = "Gift", KindExchange = "Exchange", KindGiftHint = "No prices on the paper",
            KindExchangeHint = "No prices; the guest may exchange the items until the date", LinesLabel = "Items",
            LinesHint = "Pick what goes on the paper", NothingLeft = "Everything was returned", DaysLabel = "Exchange days",
            DaysHint = "Leave empty for no date", DaysUntil = "Exchange until {date}", CodeLabel = "Code",
            CodeHint = "Scan or type the code to find the sale", QtyOf = "of {n}",
            FoundTag = "Found by gift receipt code", FoundHint = "Return or exchange the items from this sale",
            Keyboard = "− and + set how many of each item go on the paper", Days = "Order {days}",
        }
        : new()
        {
            Command = "Подарочный чек", CommandHint = "Печать чека без цен", Button = "Подарочный чек", Title = "Подарочный чек",
            Print = "Печать", Close = "Закрыть", ReceiptLine = "Чек #{number}", Loading = "Загрузка…", NoReceipt = "Чека нет",
            NoSales = "В смене нет продаж", LookupFailed = "Чеки не прочитаны", PickOther = "Другой чек: номер или код",
            PickNotFound = "Такого чека нет", NotAllowed = "Подарочный чек — только по оплаченной продаже", KindLabel = "Вид",
            KindGift = "Подарок", KindExchange = "Обмен", KindGiftHint = "Без цен на бумаге",
            KindExchangeHint = "Без цен; гость может обменять товар до даты", LinesLabel = "Позиции",
            LinesHint = "Отметьте, что попадёт на бумагу", NothingLeft = "Всё уже возвращено", DaysLabel = "Дней на обмен",
            DaysHint = "Пусто — без даты", DaysUntil = "Обмен до {date}", CodeLabel = "Код",
            CodeHint = "По коду (скан или ввод) продажа находится в истории", QtyOf = "из {n}",
            FoundTag = "Найден по коду подарочного чека", FoundHint = "Верните или обменяйте позиции этой продажи",
            Keyboard = "− и + — сколько каждой позиции попадёт на бумагу", Days = "Заказ {days}",
        };

    public static string Fill(string text, string name, string value) => text.Replace("{" + name + "}", value, StringComparison.Ordinal);
}

/// <summary>Правила подарочного чека: какая продажа подходит, код чека на бумаге, позиции и срок обмена.</summary>
public static partial class PosGiftReceipt
{
    [GeneratedRegex(@"^G(\d{1,9})-([0-9A-F]{4})$", RegexOptions.IgnoreCase)]
    private static partial Regex CodeShape();

    /// <summary>Только оплаченная продажа с позициями.</summary>
    public static bool Allowed(Receipt? r) => r is { Type: "sale", Items.Count: > 0, Total: > 0 };

    /// <summary>Код на подарочном чеке: номер продажи и 4 знака её id (G12-3FA0).</summary>
    public static string? Code(Receipt? r) => Allowed(r)
        ? $"G{r!.Number}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(r.Id)))[..4]}"
        : null;

    /// <summary>Номер продажи и код из скана или ввода; null — это не код подарочного чека.</summary>
    public static (int Number, string Code)? Parse(string? text)
    {
        var m = CodeShape().Match((text ?? "").Trim());
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? (n, $"G{n}-{m.Groups[2].Value.ToUpperInvariant()}")
            : null;
    }

    /// <summary>Текст — код подарочного чека именно этой продажи.</summary>
    public static bool Matches(Receipt r, string? text) => Parse(text) is { } code && code.Number == r.Number && code.Code == Code(r);

    /// <summary>Позиции продажи с тем, что по ним осталось (после возвратов); ничего не осталось — позиции нет.</summary>
    public static IReadOnlyList<PosGiftReceiptLine> Lines(Receipt r, IReadOnlyDictionary<int, double>? remaining) =>
        r.Items.Select(i => new PosGiftReceiptLine(new GiftReceiptLine(i.Idx, i.Name, i.Options, i.Qty), i.Qty,
                remaining is null ? i.Qty : remaining.GetValueOrDefault(i.Idx)))
            .ToList();

    /// <summary>Отмеченные позиции: своё количество (не больше, чем есть), без записи — вся позиция.</summary>
    public static IReadOnlyList<GiftReceiptLine> Pick(IReadOnlyList<GiftReceiptLine> lines, IReadOnlyDictionary<int, double> qty) =>
        lines.Select(l => l with { Qty = Math.Min(l.Qty, qty.TryGetValue(l.Idx, out var q) ? q : l.Qty) })
            .Where(l => l.Qty > 1e-9)
            .ToList();

    /// <summary>Запомненные настройки подарочного чека; дни вне 1–3650 не берутся.</summary>
    public static PosGiftReceiptPrefs PrefsOf(System.Text.Json.Nodes.JsonObject? saved) =>
        new((string?)saved?["locale"] is { Length: > 0 } l ? l : null,
            saved?["exchangeDays"] is { } d && DaysOf(d.ToString()) is { } days ? days : null);

    /// <summary>
    /// Бумага подарочного чека: отмеченные позиции (своё количество, не больше оставшегося). Позиция, которой в чеке
    /// больше нет (вернули, пока окно было открыто), в бумагу не идёт — о ней говорит <paramref name="missing"/>.
    /// </summary>
    public static IReadOnlyList<GiftReceiptSlip> Slips(Receipt r, IReadOnlyDictionary<int, double> remaining, IReadOnlyDictionary<int, double> qty,
        Action<int> missing)
    {
        var lines = new List<GiftReceiptLine>();
        foreach (var (line, q) in qty.ToList())
        {
            if (q <= 1e-9) continue;
            var left = remaining.GetValueOrDefault(line);
            if (left <= 1e-9 || r.Items.FirstOrDefault(i => i.Idx == line) is not { } item) { missing(line); continue; }
            lines.Add(new GiftReceiptLine(item.Idx, item.Name, item.Options, Math.Min(q, left)));
        }
        return lines.Count == 0 ? [] : [new GiftReceiptSlip(r, lines.OrderBy(l => l.Idx).ToList(), Code(r) ?? "")];
    }

    /// <summary>Дней на обмен из ввода: 1–3650; иначе null.</summary>
    public static int? DaysOf(string? text) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var d) && d is >= 1 and <= 3650 ? d : null;

    /// <summary>Последний день обмена: день продажи + дни; без дней или без даты продажи — null.</summary>
    public static DateOnly? ExchangeUntil(string issuedAt, int? days) =>
        days is { } d && DateTimeOffset.TryParse(issuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? DateOnly.FromDateTime(at.ToLocalTime().DateTime).AddDays(d)
            : null;
}
