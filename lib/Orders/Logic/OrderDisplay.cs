using System.Globalization;

namespace Garvora.Orders.Logic;

/// <summary>Как заказ и его суммы показываются на кассе.</summary>
public static partial class OrderDisplay
{
    private static readonly IReadOnlyDictionary<string, string> Symbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["RUB"] = "₽", ["USD"] = "$", ["EUR"] = "€", ["GBP"] = "£", ["KZT"] = "₸", ["UAH"] = "₴", ["BYN"] = "Br",
        ["GEL"] = "₾", ["AMD"] = "֏", ["TRY"] = "₺", ["PLN"] = "zł", ["CZK"] = "Kč", ["UZS"] = "сўм",
    };

    /// <summary>Сумма с двумя знаками и разрядами через неразрывный пробел, с символом валюты после: 1 234.50 ₽.
    /// Валюта без символа пишется кодом; пустая — без валюты.</summary>
    public static string FormatPrice(double amount, string currency)
    {
        var nf = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        nf.NumberGroupSeparator = "\u00A0";
        var text = Math.Round(amount, 2, MidpointRounding.AwayFromZero).ToString("#,0.00", nf);
        if (string.IsNullOrWhiteSpace(currency)) return text;
        return text + "\u00A0" + (Symbols.TryGetValue(currency, out var s) ? s : currency.ToUpperInvariant());
    }
}
