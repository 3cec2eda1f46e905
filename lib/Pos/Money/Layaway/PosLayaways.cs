using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Money.Layaway;

/// <summary>
/// Отложенный заказ (товар отложен для гостя): до какого дня, кто гость, заметка, кто и когда отложил, что с товаром
/// ("held" — отложен; другое — склад не подтвердил). <see cref="CancelledAt"/> — отменён.
/// </summary>
public sealed record PosLayaway(string Until, string CustomerName, string? CustomerPhone, string? Note, string? CreatedBy, string CreatedAt)
{
    public string? Hold { get; init; }
    public string? CancelledAt { get; init; }
    public string? CancelReason { get; init; }

    public JsonObject ToJson() => new()
    {
        ["until"] = Until, ["customerName"] = CustomerName, ["customerPhone"] = CustomerPhone, ["note"] = Note,
        ["createdBy"] = CreatedBy, ["createdAt"] = CreatedAt, ["hold"] = Hold, ["cancelledAt"] = CancelledAt, ["cancelReason"] = CancelReason,
    };

    public static PosLayaway? Of(JsonObject? o) => o is null ? null
        : new PosLayaway((string?)o["until"] ?? "", (string?)o["customerName"] ?? "", (string?)o["customerPhone"], (string?)o["note"],
            (string?)o["createdBy"], (string?)o["createdAt"] ?? "")
        {
            Hold = (string?)o["hold"], CancelledAt = (string?)o["cancelledAt"], CancelReason = (string?)o["cancelReason"],
        };
}

/// <summary>Взнос по отложенному: когда, чем, сколько; кем возвращён (null — не возвращён).</summary>
public sealed record LayawayAdvance(string PaidAt, string Method, double Amount, string? RefundedBy);

/// <summary>Деньги отложенного (в копейках): сумма, внесено, осталось.</summary>
public sealed record LayawayMoney(long TotalMinor, long PaidMinor, long RemainingMinor);

/// <summary>
/// Отложенное как его видит касса: заказ, точка, сумма, действующая бронь (null — нет), деньги, взносы, есть ли
/// у заказа обычные частичные оплаты, готова ли ККТ принять аванс.
/// </summary>
public sealed record LayawayState(OrderSummary Order, string LocationId, double Total, PosLayaway? Active, LayawayMoney Money,
    IReadOnlyList<LayawayAdvance> Advances, bool HasPartials, bool FiscalReady)
{
    /// <summary>Из заказа облака: бронь ("layaway"), оплаты с "advance" — взносы, прочие — частичные оплаты.</summary>
    public static LayawayState Of(OrderSummary order, JsonObject canon, bool fiscalReady)
    {
        var payments = (canon["payments"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var advances = payments.Where(p => (bool?)p["advance"] == true)
            .Select(p => new LayawayAdvance((string?)p["at"] ?? "", (string?)p["method"] ?? "", (double?)p["amount"] ?? 0, (string?)p["refundedBy"]))
            .ToList();
        var total = (double?)canon["totalAmount"] ?? order.TotalAmount;
        var paid = advances.Where(a => a.RefundedBy is null).Sum(a => PosLayaways.ToMinor(a.Amount));
        var totalMinor = PosLayaways.ToMinor(total);
        var lay = PosLayaway.Of(canon["layaway"] as JsonObject);
        return new LayawayState(order, order.LocationId, total, lay is { CancelledAt: null } ? lay : null,
            new LayawayMoney(totalMinor, paid, Math.Max(0, totalMinor - paid)), advances,
            payments.Any(p => (bool?)p["advance"] != true), fiscalReady);
    }
}

/// <summary>Почему отложить нельзя: облака нет, аванс в этой стране не принять.</summary>
public enum LayawayBlock { None, Offline, AdvanceUnavailable }

/// <summary>Подготовка окна отложенного: помеха или состояние.</summary>
public sealed record LayawayPrepared(LayawayBlock Block, LayawayState? State);

public enum LayawayError { None, NoName, BadUntil, UntilPast, BadDeposit, DepositTooBig }

/// <summary>Строка списка отложенных: заказ и до какого дня.</summary>
public sealed record LayawayListRow(OrderSummary Order, string Until);

/// <summary>
/// Итог отмены отложенного: отменено ли, ошибка, сколько возвращено, из них на карту (возврат на терминале), ККТ не
/// умеет возврат аванса, сколько возвратов ККТ/реестра/движений денег не прошло.
/// </summary>
public sealed record LayawayCancelDone(bool Cancelled, string? Error, long RefundedMinor, long CardMinor, bool FiscalUnsupported,
    int FiscalFailed, int RegistryMissing, int MovementFailed);

/// <summary>Правила отложенных заказов: даты, суммы, проверки введённого, подписи.</summary>
public static class PosLayaways
{
    private const string Day = "yyyy-MM-dd";

    public static long ToMinor(double major) => (long)Math.Round(major * 100, MidpointRounding.AwayFromZero);

    /// <summary>Сумма из поля в копейках (точка или запятая); не число — −1.</summary>
    public static long ParseMinor(string? text)
        => decimal.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? (long)Math.Round(v * 100, MidpointRounding.AwayFromZero) : -1;

    public static string AddDays(string day, int days)
        => DateTime.TryParseExact(day, Day, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.AddDays(days).ToString(Day, CultureInfo.InvariantCulture) : day;

    public static LayawayError ValidateUntil(string until, string? today)
        => !DateTime.TryParseExact(until, Day, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? LayawayError.BadUntil
            : today is not null && string.CompareOrdinal(d.ToString(Day, CultureInfo.InvariantCulture), today) < 0 ? LayawayError.UntilPast
            : LayawayError.None;

    /// <summary>Взнос: больше нуля и не больше остатка.</summary>
    public static LayawayError ValidatePayment(long minor, long remainingMinor)
        => minor <= 0 ? LayawayError.BadDeposit : minor > remainingMinor ? LayawayError.DepositTooBig : LayawayError.None;

    /// <summary>Новое отложенное: имя гостя, срок не в прошлом, первый взнос больше нуля и не больше суммы.</summary>
    public static LayawayError ValidateDraft(string name, string until, long depositMinor, long totalMinor, string today)
        => string.IsNullOrWhiteSpace(name) ? LayawayError.NoName
            : ValidateUntil(until, today) is var u and not LayawayError.None ? u
            : ValidatePayment(depositMinor, totalMinor);

    public static string ErrorText(PosLayawayTexts t, LayawayError e) => e switch
    {
        LayawayError.NoName => t.ErrName,
        LayawayError.BadUntil => t.ErrUntil,
        LayawayError.UntilPast => t.ErrUntilPast,
        LayawayError.BadDeposit => t.ErrDeposit,
        LayawayError.DepositTooBig => t.ErrDepositTooBig,
        _ => "",
    };

    public static PosLayaway New(string until, string name, string? phone, string? note, string? createdBy, string createdAt)
        => new(until, name.Trim(), string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(), string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            createdBy, createdAt);

    /// <summary>Что с товаром, когда он не просто отложен; "held" и пусто — null.</summary>
    public static string? HoldText(PosLayawayTexts t, string? hold) => hold is null or "held" ? null : t.HoldNotConfirmed;

    /// <summary>Сколько дней осталось (или «просрочено»); второе — пора ли тревожиться (сегодня или позже срока).</summary>
    public static (string Text, bool Danger) DueText(PosLayawayTexts t, string until, string today)
    {
        if (!DateTime.TryParseExact(until, Day, CultureInfo.InvariantCulture, DateTimeStyles.None, out var u)
            || !DateTime.TryParseExact(today, Day, CultureInfo.InvariantCulture, DateTimeStyles.None, out var n))
            return ("", false);
        var days = (int)(u - n).TotalDays;
        return days < 0 ? (t.Overdue, true) : days == 0 ? (t.DueToday, true)
            : (PosLayawayTexts.Fill(t.DaysLeft, "n", days.ToString(CultureInfo.CurrentCulture)), false);
    }

    public static string FormatDay(string day, string? locale)
        => DateTime.TryParseExact(day, Day, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d MMM", CultureInfo.GetCultureInfo((locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? "ru-RU" : "en-US"))
            : day;

    /// <summary>Открытые счета с действующей бронью, ближайший срок первым.</summary>
    public static IReadOnlyList<LayawayListRow> ActiveList(IEnumerable<OrderSummary> openBills)
        => openBills.Where(o => !string.IsNullOrEmpty(o.LayawayUntil)).Select(o => new LayawayListRow(o, o.LayawayUntil!))
            .OrderBy(r => r.Until, StringComparer.Ordinal).ToList();
}
