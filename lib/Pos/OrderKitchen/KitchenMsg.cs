namespace Garvora.Pos.OrderKitchen;

/// <summary>Сообщение кухне по заказу и когда (кем) его прочли.</summary>
public sealed record KitchenMsg(string Id, string Text, string At, string? ByName, string? ReadAt, string? ReadBy);

/// <summary>Почему пункт комбо нельзя выбрать: его нет в меню, он в стопе, или это алкоголь там, где его в комбо
/// продавать нельзя.</summary>
public enum PosComboBlock
{
    Missing,
    Unavailable,
    RuAlcohol,
    /// <summary>Товар с обязательной маркировкой: в комбо без скана кода не продаётся.</summary>
    RuMarking,
}
