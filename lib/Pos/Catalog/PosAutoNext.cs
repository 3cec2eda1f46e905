using Garvora.Orders.Pay;

namespace Garvora.Pos.Catalog;

/// <summary>Продажа, как её видел лист оплаты до итога: сдача, «здесь», заказ со стола по QR, без связи.</summary>
public sealed record PosAutoNextSale(double Change, bool ForHere, bool TableQr, bool Offline);

/// <summary>«Следующий чек после оплаты»: закрыть итог оплаты сам и вернуться к новому чеку.</summary>
public static class PosAutoNext
{
    /// <summary>
    /// Закрываем сами, только когда настройка включена и кассиру нечего досмотреть: сдачи нет, оплата записана
    /// в облако (не без связи), заказ не со стола по QR (его закрывает официант).
    /// </summary>
    public static bool ShouldClosePc(bool enabled, PaymentProgress.Done done, PosAutoNextSale? sale) =>
        enabled && sale is { Change: 0, Offline: false, TableQr: false } && done.ReceiptRecorded != false;
}
