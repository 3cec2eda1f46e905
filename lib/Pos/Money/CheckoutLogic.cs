using System.Globalization;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// Счёт с сервера к оплате этим способом: скидка на чек, налог сверху, уже оплаченное, итог счёта и округление
/// наличных (со знаком; только для наличных) по правилу точки.
/// </summary>
public sealed record PayQuote(double Total, double OrderDiscount = 0, double Tax = 0, string? TaxCaption = null, double Paid = 0,
    double? CashRounding = null, PosCashRounding.Rule? Rounding = null);

/// <summary>
/// Цифры листа оплаты: строка счёта, чаевые, скидка за наличные и сумма к оплате
/// (<c>счёт − уже оплачено + чаевые − скидка за наличные</c>).
/// </summary>
public sealed record PaySheetFigures(PayQuote? Quote, double BillLine, double Tip, double CashDiscount, bool DiscountApplied, double Payable);

/// <summary>Что показать про смену на листе оплаты.</summary>
public enum ShiftSectionKind { Loading, Required, NoneOpenWarning, AutoSelected, Picker }

/// <summary>Правила листа оплаты без экрана: суммы, чаевые, смена, можно ли подтверждать.</summary>
public static class CheckoutLogic
{
    /// <summary>Чипы чаевых, 0 — без чаевых.</summary>
    public static IReadOnlyList<int> TipPercents { get; } = [0, 5, 10, 15];

    /// <summary>
    /// <paramref name="quoteOf"/> — счёт сервера для способа оплаты (или его нет). <paramref name="tipPercent"/> null —
    /// чаевые суммой из <paramref name="customTip"/>. Чаевые считаются от счёта до скидки за наличные; скидка за
    /// наличные и округление наличных — только при оплате наличными.
    /// </summary>
    public static PaySheetFigures Figures(Func<string, PayQuote?>? quoteOf, double total, double cashDiscountPercent, string method,
        int? tipPercent, string? customTip)
    {
        var quote = quoteOf?.Invoke(method);
        var bill = CashTender.Round2(quote?.Total ?? total);
        var due = CashTender.Round2(bill - (quote?.Paid ?? 0));
        var tip = tipPercent is int pct
            ? CashTender.Round2(bill * pct / 100)
            : CashTender.Parse(customTip) ?? 0;
        var applied = method == "cash" && cashDiscountPercent > 0 && due > 0;
        var discount = applied ? CashTender.Round2(due * cashDiscountPercent / 100) : 0;
        // Наличные округляются по правилу точки с чаевыми и скидкой: гость платит круглую сумму.
        if (method == "cash" && quote?.Rounding is { } rule)
            quote = quote with { CashRounding = PosCashRounding.Of(CashTender.Round2(due + tip - discount), rule) };
        var rounding = method == "cash" ? quote?.CashRounding ?? 0 : 0;
        return new PaySheetFigures(quote, bill, tip, discount, applied, Math.Max(0, CashTender.Round2(due + tip - discount + rounding)));
    }

    /// <summary>« (5%)» к строке скидки; без процента — пусто.</summary>
    public static string PercentSuffix(double percent) =>
        percent > 0 ? " (" + percent.ToString("0.##", CultureInfo.InvariantCulture) + "%)" : "";

    /// <summary>Подтверждать можно, когда смена позволяет, ещё не отправлено и наличных хватает.</summary>
    public static bool CanConfirm(bool payBlocked, bool submitted, string method, CashTender.Result tender) =>
        !payBlocked && !submitted && (method != "cash" || tender.Enough);

    public static string PlainAmount(double v) => CashTender.PlainAmount(v);

    /// <summary>Смена по умолчанию: единственная открытая, или из нескольких — смена этого кассира; иначе выбирает кассир.</summary>
    public static string InitialShift(IReadOnlyList<CashShiftRecord>? shifts, string? sub) =>
        shifts switch
        {
            null or [] => "",
            [var only] => only.Id,
            _ => shifts.FirstOrDefault(s => sub is not null && s.Cashier.Sub == sub)?.Id ?? "",
        };

    /// <summary>Оплата закрыта, пока смена нужна, а открытая смена не выбрана (или ещё грузятся).</summary>
    public static bool PayBlocked(bool requireShift, IReadOnlyList<CashShiftRecord>? shifts, string shiftId) =>
        requireShift && (shifts is null || !shifts.Any(s => s.Id == shiftId && s.IsOpen));

    public static ShiftSectionKind ShiftSection(IReadOnlyList<CashShiftRecord>? shifts, bool requireOpenShift) =>
        shifts switch
        {
            null => ShiftSectionKind.Loading,
            [] => requireOpenShift ? ShiftSectionKind.Required : ShiftSectionKind.NoneOpenWarning,
            [_] => ShiftSectionKind.AutoSelected,
            _ => ShiftSectionKind.Picker,
        };

    /// <summary>Быстрая сумма выбрана, когда в поле ровно она.</summary>
    public static bool QuickSelected(string? text, double amount) =>
        CashTender.Parse(text) is double v && Math.Abs(v - CashTender.Round2(amount)) < 0.005;
}
