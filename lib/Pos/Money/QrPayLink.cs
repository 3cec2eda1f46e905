namespace Garvora.Pos.Money;

/// <summary>Адрес, по которому гость оплачивает счёт со своего телефона (показывается QR-кодом).</summary>
public sealed record QrPayLink(string Url);
