namespace Garvora.Pos.Host;

public sealed partial class TakingHost
{
    /// <summary>
    /// Обмен по чеку возврата: возврат уже проведён, экран сразу начинает новый чек в точке текущего, куда кассир
    /// пробивает товар на замену. Во время оплаты чек не меняется.
    /// </summary>
    public void StartExchange(string refundReceiptId)
    {
        if (_checkoutBusy()) return;
        _ctl.StartNewOrder(location: _ctl.Taking.Value.Location?.Id);
    }
}
