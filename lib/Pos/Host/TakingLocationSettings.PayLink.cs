using Garvora.Pos.Money.PayLink;

namespace Garvora.Pos.Host;

public sealed partial class TakingLocationSettings
{
    /// <summary>Оплата счёта по ссылке на точке (раздел payLink настроек точки: {"enabled": true}); без раздела — выключена.</summary>
    public PayLinkSettings PayLinkOf(string? locationId) =>
        new((bool?)Section(locationId, "payLink")?["enabled"] == true);
}
