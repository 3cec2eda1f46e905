namespace Garvora.Pos.Host;

/// <summary>Свои типы заказа точки: значение типа в чеке — базовый тип и id своего ("pickup:curbside").</summary>
public static class PosOrderTypes
{
    public static string ChoiceValue(string baseType, PosCustomOrderType type) => baseType + ":" + type.Id;
}
