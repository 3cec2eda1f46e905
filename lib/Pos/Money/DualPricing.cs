namespace Garvora.Pos.Money;

/// <summary>Суммы окна оплаты (к оплате, нехватка, округление в пользу фонда) до копеек; половина — от нуля.</summary>
public static class DualPricing
{
    public static double Round2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
