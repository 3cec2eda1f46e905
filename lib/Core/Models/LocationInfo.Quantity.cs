namespace Garvora.Core.Models;

public sealed partial record LocationInfo
{
    /// <summary>Шаг количества в чеке точки (1 — штуки, 0.001 — весовой товар); нет в данных точки — 1.</summary>
    public double Quantity { get; init; } = 1;
}
