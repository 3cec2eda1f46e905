using System.Globalization;
using Garvora.Pos.Print;

namespace Garvora.Orders.Bill;

/// <summary>Языки бумаги гостя: основной и второй (null — один язык).</summary>
public sealed record ReceiptLangs(string Primary, string? Second);

/// <summary>Два языка на одной бумаге.</summary>
public static class ReceiptLang
{
    /// <summary>Слова бумаги на основном языке и, если есть, на втором.</summary>
    public static (PrecheckTexts Primary, PrecheckTexts? Second) PaperText(ReceiptLangs langs, Func<string?, PrecheckTexts> of) =>
        (of(langs.Primary), langs.Second is { } second ? of(second) : null);

    /// <summary>Подпись на двух языках «основной / второй»; второй такой же или его нет — одна.</summary>
    public static string DualBlock(string primary, string? second) =>
        second is null || second == primary ? primary : primary + " / " + second;
}

/// <summary>Код счёта на бумаге: штрихкод с id заказа и подпись под ним.</summary>
public sealed record BillCodeLine(string Code, string Caption)
{
    /// <summary>Строка кода, когда блок включён; иначе null.</summary>
    public static BillCodeLine? Of(bool on, string orderId, string caption) =>
        on && orderId.Length > 0 ? new BillCodeLine(orderId, caption) : null;
}

/// <summary>Время на бумаге гостя.</summary>
public static class BillTime
{
    public static string Paper(DateTimeOffset at) => at.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
}

/// <summary>Строка счёта: название, количество, сумма, опции.</summary>
public sealed record BillLine(string Name, double Qty, double Total, string? Options);

/// <summary>
/// Счёт стола для бумаги: номер заказа, стол, гости, официант, валюта, строки, сумма строк, скидка, сервисный сбор,
/// итог и уже оплаченное.
/// </summary>
public sealed record TableBill(int OrderNumber, string? Table, int? Guests, string? Waiter, string Currency,
    IReadOnlyList<BillLine> Lines, double Subtotal, double Discount, double ServiceFee, double Total, double Paid)
{
    /// <summary>Доставка в итоге (0 — не доставка).</summary>
    public double DeliveryFee { get; init; }

    public double Due => Math.Max(0, Math.Round(Total - Paid, 2));
}

/// <summary>Кто выдаёт бумагу: название и адрес точки.</summary>
public sealed record GuestPaperBranding(string Name, string? Address);

/// <summary>Бумага гостя: пречек (счёт до оплаты).</summary>
public static class GuestPaper
{
    private static readonly IReadOnlyDictionary<string, string> Ru = new Dictionary<string, string>
    {
        ["title"] = "ПРЕЧЕК", ["order"] = "Заказ", ["guests"] = "Гостей", ["waiter"] = "Официант", ["subtotal"] = "Сумма",
        ["discount"] = "Скидка", ["service"] = "Обслуживание", ["delivery"] = "Доставка", ["paid"] = "Оплачено", ["due"] = "К оплате",
        ["tips"] = "Чаевые", ["donation"] = "Пожертвование", ["pay"] = "Оплатить по QR-коду", ["note"] = "Не является фискальным документом",
    };

    private static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>
    {
        ["title"] = "PRE-CHECK", ["order"] = "Order", ["guests"] = "Guests", ["waiter"] = "Waiter", ["subtotal"] = "Subtotal",
        ["discount"] = "Discount", ["service"] = "Service", ["delivery"] = "Delivery", ["paid"] = "Paid", ["due"] = "Due",
        ["tips"] = "Tip", ["donation"] = "Donation", ["pay"] = "Pay by QR code", ["note"] = "Not a fiscal receipt",
    };

    internal static string W(string key, string lang) =>
        (lang.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? En : Ru)[key];

    private static string Both(string key, ReceiptLangs l) => ReceiptLang.DualBlock(W(key, l.Primary), l.Second is { } s ? W(key, s) : null);

    private static string Money(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Пречек: точка, заголовок, заказ, стол и гости, строки, суммы (скидка, сбор, оплачено, к оплате), подсказка чаевых
    /// от суммы к оплате, QR оплаты, код счёта, отметка «не фискальный». Ширина ленты — из шаблона (по умолчанию 42).
    /// </summary>
    public static PrintDocument Precheck(TableBill bill, (PrecheckTexts Primary, PrecheckTexts? Second) texts, string time,
        GuestPaperBranding branding, string? channel, ReceiptLangs langs, BillCodeLine? code, string locationId,
        IReadOnlyList<double>? tipPresets, string? payQr, bool precheck, PrintDocEffective? doc)
    {
        var t = texts.Primary;
        var lines = new List<PrintLine> { PrintLine.Of(branding.Name, "center", true) };
        if (branding.Address is { Length: > 0 } address) lines.Add(PrintLine.Of(address, "center"));
        lines.Add(PrintLine.Rule);
        if (precheck) lines.Add(new PrintLine { Text = Both("title", langs), Align = "center", Bold = true, Size = 2 });
        lines.Add(PrintLine.Cols(Both("order", langs) + " #" + bill.OrderNumber.ToString(CultureInfo.InvariantCulture), time));
        if (bill.Table is { Length: > 0 } table) lines.Add(PrintLine.Cols(ReceiptLang.DualBlock(t.Table, texts.Second?.Table), table));
        if (bill.Guests is > 0 and var g) lines.Add(PrintLine.Cols(Both("guests", langs), g.ToString(CultureInfo.InvariantCulture)));
        if (bill.Waiter is { Length: > 0 } waiter) lines.Add(PrintLine.Cols(Both("waiter", langs), waiter));
        lines.Add(PrintLine.Rule);
        foreach (var l in bill.Lines)
        {
            lines.Add(PrintLine.Of(l.Name));
            if (l.Options is { Length: > 0 } options) lines.Add(PrintLine.Of("  " + options));
            lines.Add(PrintLine.Cols("  " + l.Qty.ToString("0.###", CultureInfo.InvariantCulture) + " x", Money(l.Total)));
        }
        lines.Add(PrintLine.Rule);
        if (bill.Discount > 0 || bill.ServiceFee > 0 || bill.DeliveryFee > 0) lines.Add(PrintLine.Cols(Both("subtotal", langs), Money(bill.Subtotal)));
        if (bill.Discount > 0) lines.Add(PrintLine.Cols(Both("discount", langs), "-" + Money(bill.Discount)));
        if (bill.ServiceFee > 0) lines.Add(PrintLine.Cols(Both("service", langs), Money(bill.ServiceFee)));
        if (bill.DeliveryFee > 0) lines.Add(PrintLine.Cols(Both("delivery", langs), Money(bill.DeliveryFee)));
        lines.Add(PrintLine.Cols(ReceiptLang.DualBlock(t.Total, texts.Second?.Total), Money(bill.Total) + " " + bill.Currency, true));
        if (bill.Paid > 0)
        {
            lines.Add(PrintLine.Cols(Both("paid", langs), Money(bill.Paid)));
            lines.Add(PrintLine.Cols(Both("due", langs), Money(bill.Due), true));
        }
        if (tipPresets is { Count: > 0 } tips && bill.Due > 0)
        {
            lines.Add(PrintLine.Of(Both("tips", langs) + ":"));
            foreach (var p in tips)
                lines.Add(PrintLine.Cols("  " + p.ToString("0.##", CultureInfo.InvariantCulture) + "%",
                    Money(Math.Round(bill.Due * p / 100, 2))));
        }
        if (payQr is { Length: > 0 } url)
        {
            lines.Add(PrintLine.Of(Both("pay", langs), "center"));
            lines.Add(new PrintLine { Type = "qr", Code = url, Align = "center" });
        }
        if (code is not null)
        {
            lines.Add(new PrintLine { Type = "barcode", Code = code.Code, Symbology = "code128", Align = "center" });
            lines.Add(PrintLine.Of(code.Caption, "center"));
        }
        lines.Add(PrintLine.Of(Both("note", langs), "center"));
        return new PrintDocument((int?)doc?.Value("width"), lines);
    }
}

/// <summary>Ключ одной печати пречека (повтор печатает по нему же).</summary>
public static class PrecheckPrinter
{
    public static string NewOpId() => "precheck-" + Guid.NewGuid().ToString("N");
}
