namespace Garvora.Pos.Money;

public static partial class StoredValueRefund
{
    /// <summary>Вид проданного депозита или карты в чеке; null — чек обычной продажи. Такой чек возвращается целиком.</summary>
    public static string? KindOf(Receipt r) => r.StoredValueKind;
}
