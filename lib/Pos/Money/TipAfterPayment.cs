namespace Garvora.Pos.Money;

/// <summary>Оплаченный заказ, к которому гость может добавить чаевые: точка, заказ, смена, валюта, сумма без чаевых,
/// уже добавленные чаевые, предложенные проценты и способы.</summary>
public sealed record TipAfterTarget(
    string LocationId,
    string OrderId,
    int OrderNumber,
    string Currency,
    string? ShiftId,
    double Subtotal,
    IReadOnlyList<int> Presets,
    IReadOnlyList<string> Methods,
    double Added = 0);

/// <summary>Чаевые после оплаты: сумма по проценту и id операции для чаевых картой.</summary>
public static class TipAfterPayment
{
    /// <summary>Процент от суммы без чаевых, до копейки (половина — от нуля).</summary>
    public static double TipFromPercent(double subtotal, int percent) =>
        subtotal > 0 && percent > 0 ? Math.Round(subtotal * percent / 100.0, 2, MidpointRounding.AwayFromZero) : 0;

    /// <summary>Id операции чаевых по карте — от id списания, так что повтор записи не удвоит чаевые.</summary>
    public static string CardId(string chargeOpId) => "tip_card_" + chargeOpId;
}
