using System.Globalization;

namespace Garvora.Orders.Taking;

public sealed partial record TicketLine
{
    /// <summary>Количество строки текстом для поля ввода ("2", "0.5"), без разделителей разрядов.</summary>
    public string Qty => Quantity.ToString("0.###", CultureInfo.InvariantCulture);
}
