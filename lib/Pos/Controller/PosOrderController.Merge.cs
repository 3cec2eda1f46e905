using Garvora.Core.Models;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Когда по счёту напечатан пречек (отметка этой кассы или облака, "precheckAt"); не печатали — null. После
    /// объединения пречек придётся печатать заново.
    /// </summary>
    public async Task<string?> PrecheckAtAsync(OrderSummary order, CancellationToken ct)
    {
        if (Taking.Value.Precheck is { } mark && mark.OrderId == order.OrderId) return mark.At;
        try
        {
            return await LoadOrderForGateAsync(order.OrderId, ct) is { } canon ? (string?)canon["precheckAt"] : null;
        }
        catch (HttpRequestException e)
        {
            _options.OnError?.Invoke(e, "пречек счёта " + order.OrderId);
            return null;
        }
    }
}
