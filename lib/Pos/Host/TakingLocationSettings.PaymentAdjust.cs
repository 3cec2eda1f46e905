using Garvora.Pos.Money.PaymentAdjust;

namespace Garvora.Pos.Host;

/// <summary>Смена способа оплаты в настройках точки: раздел "paymentAdjust".</summary>
public sealed partial class TakingLocationSettings
{
    /// <summary>Раздел "paymentAdjust" как он записан; null — раздела нет.</summary>
    public string? PaymentAdjustRawOf(string? locationId) => Section(locationId, "paymentAdjust")?.ToJsonString();

    public PosPaymentAdjustSettings PaymentAdjustOf(string? locationId) => PosPaymentAdjust.Normalize(PaymentAdjustRawOf(locationId));
}
