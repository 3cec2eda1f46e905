namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>
/// Чек уже пробит на ККТ, а оплата заказа не записана: заказ, точка, способ, сумма и номер чека, которые кассир должен
/// довести — повторить терминал, подтвердить получение, принять другим способом или вернуть чек; сдача с полученных наличных.
/// </summary>
public sealed record FiscalFirstPending(string OrderId, string LocationId, string Method, double Amount, string? FiscalNo, double Change = 0);
