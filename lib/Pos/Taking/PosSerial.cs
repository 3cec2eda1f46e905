/*
 * Validates serial numbers and IMEIs typed or scanned for ticket lines, and supplies the texts
 * around them. Check trims the input and returns a SerialCheck whose Reason is one of four codes,
 * with Value set only when Ok is true. IMEIs also pass a Luhn test. PosSerialCommands reports why
 * the serial command is off from two flags of the command context, and PosSerialTexts holds the
 * Russian and English labels, whose slots Fill completes.
 */
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Taking;

/// <summary>Проверка набранного номера: годен ли, почему нет ("empty", "tooLong", "imeiFormat", "imeiChecksum"),
/// и сам номер в том виде, в каком его сохраняют.</summary>
public sealed record SerialCheck(bool Ok, string? Reason, string? Value);

/// <summary>Серийные номера и IMEI на строках чека.</summary>
public static class PosSerial
{
    /// <summary>
    /// Limit in UTF-16 chars after trimming, applied to non-IMEI numbers only: 64 passes, 65 gives
    /// "tooLong".
    /// </summary>
    public const int MaxSerial = 64;

    /// <summary>Строка может нести номер: не спутник комбо и не отменена.</summary>
    public static bool IsActive(TicketLine l) => !l.IsCompanion && l.WorkflowStatus is not ("cancelled" or "rejected");

    /// <summary>Номер из набранного: пробелы по краям убираются; IMEI — 15 цифр (пробелы и дефисы внутри
    /// не считаются) с верной контрольной цифрой (Луна).</summary>
    public static SerialCheck Check(string? raw, string kind)
    {
        // Trimming first makes null and whitespace-only input report "empty".
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return new(false, "empty", null);
        // Only the exact, case-sensitive kind "imei" takes the IMEI path; any other kind, "IMEI"
        // included, is a plain serial, stored with its inner spaces kept.
        if (kind != "imei") return s.Length > MaxSerial ? new(false, "tooLong", null) : new(true, null, s);
        // Only ASCII spaces and hyphens are dropped; tabs or other separators stay and make the
        // format check fail.
        var digits = s.Replace(" ", "").Replace("-", "");
        // char.IsAsciiDigit accepts only '0' to '9', so the '0' subtraction in Luhn always yields
        // a value from 0 to 9.
        if (digits.Length != 15 || !digits.All(char.IsAsciiDigit)) return new(false, "imeiFormat", null);
        // A valid IMEI is stored compacted, without the separators that were typed.
        return Luhn(digits) ? new(true, null, digits) : new(false, "imeiChecksum", null);
    }

    /// <summary>
    /// Runs a Luhn check over the whole string, check digit included, and returns true when the
    /// weighted digit sum is a multiple of ten.
    /// </summary>
    private static bool Luhn(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // i counts from the rightmost digit, so the check digit sits at i = 0 and is never
            // doubled.
            var d = digits[digits.Length - 1 - i] - '0';
            // Every second digit from the right is doubled, and 9 is subtracted when the result is
            // above 9: 7 becomes 14 − 9 = 5, while 4 becomes 8.
            if (i % 2 == 1) d = d * 2 > 9 ? d * 2 - 9 : d * 2;
            sum += d;
        }
        return sum % 10 == 0;
    }
}

/// <summary>Команда «номер на строку»: почему она сейчас недоступна.</summary>
public static class PosSerialCommands
{
    public enum Why
    {
        /// <summary>
        /// The command is available.
        /// </summary>
        None,
        /// <summary>В чеке нет строки, которой нужен номер.</summary>
        NoLine,
        /// <summary>Чек сейчас не правится (отправка, нет точки).</summary>
        Locked,
    }

    /// <summary>
    /// Locked is checked first, so a context that is both locked and without a target line reports
    /// Locked; NoLine comes only when "serial.target" is not set.
    /// </summary>
    public static Why WhyOff(PosCommandContext c) =>
        c.Is("serial.locked") ? Why.Locked : !c.Is("serial.target") ? Why.NoLine : Why.None;
}

/// <summary>Тексты номеров на строках (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record PosSerialTexts
{
    public string Command { get; init; } = "";
    public string TitleSerial { get; init; } = "";
    public string TitleImei { get; init; } = "";
    public string Intro { get; init; } = "";
    /// <summary>{n}</summary>
    public string SplitHint { get; init; } = "";
    public string LabelSerial { get; init; } = "";
    public string LabelImei { get; init; } = "";
    public string RequiredNote { get; init; } = "";
    /// <summary>{number}</summary>
    public string SavedToast { get; init; } = "";
    public string ClearedToast { get; init; } = "";
    public string ErrEmpty { get; init; } = "";
    public string ErrTooLong { get; init; } = "";
    public string ErrImeiFormat { get; init; } = "";
    public string ErrImeiChecksum { get; init; } = "";
    public string ErrInTicket { get; init; } = "";
    public string Checking { get; init; } = "";
    /// <summary>{number} (чек), {date}</summary>
    public string WarnSold { get; init; } = "";
    public string ConfirmSold { get; init; } = "";
    public string Save { get; init; } = "";
    public string Clear { get; init; } = "";
    public string Skip { get; init; } = "";
    public string Close { get; init; } = "";
    /// <summary>{n}</summary>
    public string WarrantyMonths { get; init; } = "";
    public string BlockedNone { get; init; } = "";
    public string BlockedLocked { get; init; } = "";
    /// <summary>{number}</summary>
    public string Tag { get; init; } = "";
    public string Missing { get; init; } = "";
    public string MissingRequired { get; init; } = "";

    /// <summary>
    /// Replaces every "{name}" occurrence ordinally; WarnSold needs two calls, e.g.
    /// Fill(Fill(t.WarnSold, "number", n), "date", d).
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Null and any locale not starting with "en", in any case, get Russian; both sets are single
    /// shared instances.
    /// </summary>
    public static PosSerialTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Any property left out of an initializer stays an empty string.
    /// </summary>
    private static readonly PosSerialTexts Ru = new()
    {
        Command = "Серийный номер",
        TitleSerial = "Серийный номер",
        TitleImei = "IMEI",
        Intro = "Отсканируйте номер или наберите его.",
        SplitHint = "В строке {n} шт.: номер получит одна, остальные останутся отдельной строкой.",
        LabelSerial = "Серийный номер",
        LabelImei = "IMEI (15 цифр)",
        RequiredNote = "Без номера этот товар не продаётся.",
        SavedToast = "Номер {number} сохранён",
        ClearedToast = "Номер снят",
        ErrEmpty = "Номер пуст",
        ErrTooLong = "Слишком длинный номер",
        ErrImeiFormat = "IMEI — это 15 цифр",
        ErrImeiChecksum = "IMEI с ошибкой: не сходится контрольная цифра",
        ErrInTicket = "Этот номер уже есть в чеке",
        Checking = "Проверяем номер…",
        WarnSold = "Номер уже продан (чек {number}, {date}) и не возвращён. Применить всё равно?",
        ConfirmSold = "Всё равно применить",
        Save = "Сохранить",
        Clear = "Снять номер",
        Skip = "Без номера",
        Close = "Закрыть",
        WarrantyMonths = "гарантия {n} мес.",
        BlockedNone = "В чеке нет товара с номером",
        BlockedLocked = "Чек сейчас не правится",
        Tag = "№ {number}",
        Missing = "нет номера",
        MissingRequired = "нужен номер",
    };

    /// <summary>
    /// The slots match Ru one for one, so Fill calls work the same in both languages.
    /// </summary>
    private static readonly PosSerialTexts En = new()
    {
        Command = "Serial number",
        TitleSerial = "Serial number",
        TitleImei = "IMEI",
        Intro = "Scan the number or type it.",
        SplitHint = "The line has {n}: one gets the number, the rest stay a line of their own.",
        LabelSerial = "Serial number",
        LabelImei = "IMEI (15 digits)",
        RequiredNote = "This item is not sold without its number.",
        SavedToast = "Number {number} saved",
        ClearedToast = "Number removed",
        ErrEmpty = "The number is empty",
        ErrTooLong = "The number is too long",
        ErrImeiFormat = "An IMEI is 15 digits",
        ErrImeiChecksum = "The IMEI is wrong: its check digit does not match",
        ErrInTicket = "This number is already on the ticket",
        Checking = "Checking the number…",
        WarnSold = "The number was sold (receipt {number}, {date}) and not returned. Apply anyway?",
        ConfirmSold = "Apply anyway",
        Save = "Save",
        Clear = "Remove number",
        Skip = "No number",
        Close = "Close",
        WarrantyMonths = "{n}-month warranty",
        BlockedNone = "No item on the ticket takes a number",
        BlockedLocked = "The ticket cannot be changed now",
        Tag = "No. {number}",
        Missing = "no number",
        MissingRequired = "number needed",
    };
}
