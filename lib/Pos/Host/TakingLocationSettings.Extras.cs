using System.Text.Json.Nodes;
using Garvora.Pos.Money.FreePrice;

namespace Garvora.Pos.Host;

public sealed partial class TakingLocationSettings
{
    /// <summary>Ключ файла настроек точки в хранилище (тот же, что <see cref="PathOf"/>).</summary>
    public static string KeyOf(string ownerId, string locationId) => PathOf(ownerId, locationId);

    /// <summary>Свободная цена точки: {"freePrice": {"openAmount", "priceOverride", "pinAlways", "maxAmount",
    /// "openAmountName", "reasons": [...], "taxProfile"}}; без раздела — правила по умолчанию.</summary>
    public PosFreePriceSettings FreePriceOf(string? locationId)
    {
        var d = new PosFreePriceSettings();
        if (Section(locationId, "freePrice") is not { } f) return d;
        return new PosFreePriceSettings
        {
            OpenAmount = (bool?)f["openAmount"] ?? d.OpenAmount,
            PriceOverride = (bool?)f["priceOverride"] ?? d.PriceOverride,
            PinAlways = (bool?)f["pinAlways"] ?? d.PinAlways,
            MaxAmount = (double?)f["maxAmount"],
            OpenAmountName = (string?)f["openAmountName"],
            Reasons = f["reasons"] is JsonArray a
                ? a.Select(n => (string?)n ?? "").Where(s => s.Trim().Length > 0).ToArray()
                : d.Reasons,
            TaxProfile = (string?)f["taxProfile"],
        };
    }
}
