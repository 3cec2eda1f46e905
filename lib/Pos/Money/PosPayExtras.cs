namespace Garvora.Pos.Money;

/// <summary>Надбавки к оплате из настроек оплаты: пожертвование (округление вверх) и иностранная валюта, принятая наличными.</summary>
public sealed record PosPayExtras(double Donation, string? FxCode = null, double? FxReceived = null);
