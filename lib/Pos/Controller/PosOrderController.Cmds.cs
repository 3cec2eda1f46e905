using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Кассир снял скидку по расписанию с этого чека.</summary>
    public void DismissScheduledDiscount() => Set(t => t with { ScheduledDiscount = null });

    /// <summary>
    /// Отдаёт на кухню предзаказ брони на экране: его ждущие строки перестают ждать. <paramref name="quiet"/> — без
    /// записи об ошибке в журнал.
    /// </summary>
    public async void ReleasePreorder(bool quiet)
    {
        if (Taking.Value.TargetOrder is not { } order) return;
        var error = await KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject { ["action"] = "release" }, CancellationToken.None);
        if (error is null)
        {
            Set(t => t.TargetOrder?.OrderId == order.OrderId
                ? t with { SentLines = t.SentLines.Select(l => l with { Held = false }).ToList() }
                : t);
            return;
        }
        if (!quiet) _options.OnError?.Invoke(new InvalidOperationException(error), "предзаказ " + order.OrderId);
    }
}
