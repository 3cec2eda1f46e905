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

    /// <summary>Проверка возраста точки: {"ageCheck": {"enabled", "minAge", "categories": [...], "items": [...]}};
    /// без раздела — проверки нет.</summary>
    public Taking.AgeCheckSettings AgeCheckOf(string? locationId)
    {
        if (Section(locationId, "ageCheck") is not { } a) return Taking.AgeCheckSettings.Off;
        static IReadOnlyList<string> List(JsonNode? n) =>
            n is JsonArray arr ? arr.Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToList() : [];
        return new Taking.AgeCheckSettings((bool?)a["enabled"] ?? true, (int?)a["minAge"] ?? 18, List(a["categories"]), List(a["items"]));
    }
}
