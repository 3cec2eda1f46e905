using Garvora.Orders.Logic;

namespace Garvora.Orders.Bill;

/// <summary>Сумма счёта с валютой, как её показывает касса.</summary>
public static class BillMoney
{
    public static string Format(double amount, string currency) => OrderDisplay.FormatPrice(amount, currency);
}
