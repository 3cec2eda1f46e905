using System.Text.Json.Nodes;

namespace Garvora.Pos.App.Screens;

// Части смены способа оплаты, которые экран зовёт и которых не было: чтение заказа и отметка недоведённых правок.
public sealed partial class OrderTakingView
{
    /// <summary>Есть ли у точки чека недоведённая смена способа оплаты.</summary>
    internal bool HasPaymentAdjustDebt { get; private set; }

    /// <summary>Заказ из облака, как его читает смена способа (по умолчанию).</summary>
    private Task<JsonObject?> OrderSource(string orderId, CancellationToken ct) => Ctl.LoadOrderForGateAsync(orderId, ct);

    /// <summary>Перечитывает, остались ли недоведённые правки (у точки <paramref name="locationId"/> или у точки чека).</summary>
    private void RefreshHasPaymentAdjustDebt(string? locationId)
        => HasPaymentAdjustDebt = Ctl.PaymentAdjustDebts(locationId ?? AdjustLocation?.Id).Count > 0;
}
