namespace Garvora.Orders.Logic;

/// <summary>Онлайн-заказ ждёт решения кассы: он пришёл ("new") и ещё не принят и не отклонён.</summary>
public static class OrderAcceptance
{
    public static bool IsPendingAcceptance(string? status) => status is "new" or "pending";
}
