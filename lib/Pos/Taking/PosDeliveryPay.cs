namespace Garvora.Pos.Taking;

/// <summary>Как гость платит за доставку: наличными курьеру, картой курьеру или онлайн заранее.</summary>
public static class PosDeliveryPay
{
    public static IReadOnlyList<string> All { get; } = ["cash", "card-on-delivery", "online"];
}
