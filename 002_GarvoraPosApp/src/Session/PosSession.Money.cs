namespace Garvora.Pos.App.Session;

public sealed partial class PosSession
{
    // Валюты без дробной части (ISO 4217, 0 знаков).
    private static readonly HashSet<string> NoMinorUnits = new(System.StringComparer.OrdinalIgnoreCase)
        { "JPY", "KRW", "VND", "CLP", "ISK", "PYG", "UGX", "XAF", "XOF", "KMF", "RWF", "DJF", "GNF", "VUV", "XPF" };

    /// <summary>Знаков после запятой у валюты точки: 0 для валют без копеек, иначе 2.</summary>
    public int DecimalsOf(string locationId) => NoMinorUnits.Contains(CurrencyOf(locationId)) ? 0 : 2;

    /// <summary>Как округлять введённую сумму: деньги — половина вверх (от нуля), как на листе оплаты.</summary>
    public System.MidpointRounding RoundingOf(string locationId) => System.MidpointRounding.AwayFromZero;
}
