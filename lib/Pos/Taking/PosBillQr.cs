using System.Globalization;

namespace Garvora.Pos.Taking;

/// <summary>Счёт по QR: в коде — только id заказа (по нему счёт находят), рядом — номер счёта для сверки с бумагой.</summary>
public static class PosBillQr
{
    /// <summary>Содержимое кода: id заказа без пробелов; пустой id — кода нет.</summary>
    public static string? Payload(string? orderId) => string.IsNullOrWhiteSpace(orderId) ? null : orderId.Trim();

    /// <summary>Номер под кодом: «#12», а без номера — «#» и первые 8 знаков id.</summary>
    public static string Number(int orderNumber, string orderId) =>
        "#" + (orderNumber > 0 ? orderNumber.ToString(CultureInfo.InvariantCulture) : orderId.Length > 8 ? orderId[..8] : orderId);
}
