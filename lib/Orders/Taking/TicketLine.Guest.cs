using System.Text.Json.Nodes;

namespace Garvora.Orders.Taking;

public sealed partial record TicketLine
{
    /// <summary>Название товара строки, как его печатают в чеке (с выбранными вариантами).</summary>
    public string ItemName => Name;

    /// <summary>Отдельное название варианта: его нет, вариант уже в <see cref="Name"/>.</summary>
    public string? VariantName => null;

    /// <summary>Настройки строки, как их хранит заказ: {"discount": скидка строки}.</summary>
    public JsonObject Settings => new() { ["discount"] = LineDiscount?.DeepClone() };
}
