using System.Text.Json.Nodes;
using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

/// <summary>Окно оплаты в настройках точки: раздел "payOptions".</summary>
public sealed partial class TakingLocationSettings
{
    /// <summary>
    /// {"payOptions": {"tenders": [{"id", "name", "icon", "method"}], "currencies": [{"code", "rate", "rateDate"}],
    /// "donation": {"enabled", "fundName", "step"}}}; без раздела — ничего. Способ без id или названия и валюта без кода
    /// или с курсом не больше нуля пропускаются.
    /// </summary>
    public PayOptionsSettings PayOptionsOf(string? locationId)
    {
        if (Section(locationId, "payOptions") is not { } p) return PayOptionsSettings.None;
        var tenders = (p["tenders"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(t => new TenderShortcut((string?)t["id"] ?? "", (string?)t["name"] ?? "", (string?)t["icon"], (string?)t["method"] ?? "card"))
            .Where(t => t.Id.Length > 0 && t.Name.Length > 0).ToList();
        var currencies = (p["currencies"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(c => new ForeignCashCurrency(((string?)c["code"] ?? "").ToUpperInvariant(), (double?)c["rate"] ?? 0, (string?)c["rateDate"] ?? ""))
            .Where(c => c.Code.Length > 0 && c.Rate > 0).ToList();
        var d = p["donation"] as JsonObject;
        var donation = new DonationSettings((bool?)d?["enabled"] ?? false, (string?)d?["fundName"] ?? "", (double?)d?["step"] ?? 0);
        return new PayOptionsSettings(tenders, currencies, donation);
    }

    /// <summary>Округление наличных точки: {"payOptions": {"cashRounding": {"step", "downOnly"}}}; без шага — null.</summary>
    public PosCashRounding.Rule? CashRoundingOf(string? locationId) =>
        Section(locationId, "payOptions")?["cashRounding"] is JsonObject r && (double?)r["step"] is > 0 and var step
            ? new PosCashRounding.Rule(step, (bool?)r["downOnly"] ?? false)
            : null;
}
