namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>
/// Чек уже пробит на ККТ, а оплата заказа не записана (терминал не ответил или отказал после чека): заказ, способ и
/// сумма, которые кассир должен довести — повторить терминал, принять другим способом или вернуть чек.
/// </summary>
public sealed record FiscalFirstPending(string OrderId, string Method, double Amount, int? ReceiptNumber);
