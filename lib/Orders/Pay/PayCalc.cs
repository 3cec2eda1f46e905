using Garvora.Core.Models;

namespace Garvora.Orders.Pay;

/// <summary>Расчёты оплаты по файлу заказа.</summary>
public static class PayCalc
{
    /// <summary>
    /// Сервисный сбор с суммы после скидок: процент — доля суммы (округление до копеек), иначе — сумма сбора;
    /// без сбора или с неположительной суммой — 0.
    /// </summary>
    public static double ServiceCharge(double baseAmount, OrderServiceFee? fee) =>
        fee is null || baseAmount <= 0 ? 0
        : fee.Type == "percentage" ? Math.Round(baseAmount * fee.Value / 100, 2, MidpointRounding.AwayFromZero)
        : fee.Value;
}
