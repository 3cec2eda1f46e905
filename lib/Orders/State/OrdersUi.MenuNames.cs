using Garvora.Orders.Data;

namespace Garvora.Orders.State;

public sealed partial record OrdersUi
{
    /// <summary>Названия позиций и вариантов меню точек по id.</summary>
    public MenuNames MenuNames { get; init; } = MenuNames.Empty;
}
