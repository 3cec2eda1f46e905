using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>Раздельная оплата: сколько наличными и сколько картой.</summary>
public sealed record PosMixedTender(double Cash, double Card);

/// <summary>Сходится ли раздельная оплата с суммой к оплате.</summary>
public abstract record PosMixedStatus
{
    public sealed record Balanced : PosMixedStatus;
    public sealed record Over(double Amount) : PosMixedStatus;
    public sealed record Remaining(double Amount) : PosMixedStatus;
}

/// <summary>
/// Правила раздельной оплаты наличными и картой. Пока кассир не правил поле карты, в нём остаток после наличных.
/// </summary>
public static class PosMixed
{
    public static PosMixedTender Tender(double due, string cashText, string cardText, bool cardTouched)
    {
        var cash = CashTender.Parse(cashText) ?? 0;
        var card = cardTouched ? CashTender.Parse(cardText) ?? 0 : CardRemainder(due, cash, false) ?? 0;
        return new PosMixedTender(cash, card);
    }

    /// <summary>Остаток на карту, пока поле карты не тронуто; тронуто — null.</summary>
    public static double? CardRemainder(double due, double cash, bool cardTouched) =>
        cardTouched ? null : Math.Max(0, CashTender.Round2(due - cash));

    /// <summary>Текст поля карты: остаток после наличных (пусто, пока наличных нет), а тронутое — как есть.</summary>
    public static string CardFieldText(double due, string cashText, string cardText, bool cardTouched)
    {
        if (cardTouched) return cardText;
        var cash = CashTender.Parse(cashText) ?? 0;
        return cash > 0 ? CashTender.PlainAmount(CardRemainder(due, cash, false)!.Value) : "";
    }

    /// <summary>«＋» у поля: это поле получает всё, чего не хватает до суммы к оплате.</summary>
    public static string FillRemaining(double due, PosMixedTender s, double current) =>
        CashTender.PlainAmount(Math.Max(0, CashTender.Round2(current + due - s.Cash - s.Card)));

    public static string Formula(double due, double cash, Func<double, string> price) =>
        $"{price(due)} − {price(cash)} = {price(Math.Max(0, CashTender.Round2(due - cash)))}";

    public static PosMixedStatus Status(double due, PosMixedTender s)
    {
        var diff = CashTender.Round2(s.Cash + s.Card - due);
        return diff == 0 ? new PosMixedStatus.Balanced()
            : diff > 0 ? new PosMixedStatus.Over(diff)
            : new PosMixedStatus.Remaining(-diff);
    }

    /// <summary>Подтвердить можно только сошедшуюся оплату, где обе части не отрицательны и есть что платить.</summary>
    public static bool CanConfirm(double due, PosMixedTender s) =>
        due > 0 && s.Cash >= 0 && s.Card >= 0 && Status(due, s) is PosMixedStatus.Balanced;
}
