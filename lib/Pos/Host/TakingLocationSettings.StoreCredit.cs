namespace Garvora.Pos.Host;

public sealed partial class TakingLocationSettings
{
    /// <summary>Возврат на депозит магазина у точки: {"storeCredit": {"refund": true}}; без раздела — выключен.</summary>
    public bool StoreCreditRefundOf(string? locationId) => (bool?)Section(locationId, "storeCredit")?["refund"] == true;
}
