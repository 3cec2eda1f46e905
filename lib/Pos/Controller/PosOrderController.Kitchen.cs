using System.Text.Json.Nodes;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.OrderLifecycle;

namespace Garvora.Pos.Controller;

/// <summary>Команды кухне по заказу на экране: срочно, повтор на кухню, подача курса, сообщения.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Срочность чека: идёт с отправкой нового заказа, у сохранённого — сразу кухне.</summary>
    public void ToggleKitchenRush()
    {
        var rush = !Taking.Value.KitchenRush;
        Set(t => t with { KitchenRush = rush });
        if (Taking.Value is { TargetOrder: { } order })
            _ = KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject { ["action"] = "rush", ["on"] = rush }, CancellationToken.None);
    }

    /// <summary>Повторяет на кухню заказ на экране.</summary>
    public async Task<LifecycleResult> RepeatTicketToKitchenAsync(CancellationToken ct)
    {
        if (Taking.Value.TargetOrder is not { } order)
            return new LifecycleResult(LifecycleOutcome.Blocked);
        return await KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject { ["action"] = "reprint" }, ct) is { } error
            ? new LifecycleResult(LifecycleOutcome.Failed, error)
            : new LifecycleResult(LifecycleOutcome.Synced);
    }

    /// <summary>Подаёт курс: его строки перестают ждать. Null — на экране нет сохранённого заказа.</summary>
    public async Task<FireCourseResult?> FireCourseAsync(FireCourseStep step, CancellationToken ct)
    {
        if (Taking.Value.TargetOrder is not { } order) return null;
        var error = await KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject
        {
            ["action"] = "fire",
            ["course"] = step.Course,
            ["lineIds"] = new JsonArray(step.LineIds.Select(id => (JsonNode)JsonValue.Create(id)).ToArray()),
        }, ct);
        if (error is not null) return new FireCourseResult(false, error);
        var fired = step.LineIds.ToHashSet(StringComparer.Ordinal);
        Set(t => t with { SentLines = t.SentLines.Select(l => fired.Contains(l.LineId) ? l with { Held = false } : l).ToList() });
        return new FireCourseResult(true, null);
    }

    /// <summary>
    /// Гости брони пришли: предзаказ брони (<see cref="Garvora.Orders.Hall.Reservation.PreorderOrderId"/>) больше не
    /// ждёт — все его отложенные строки уходят на кухню. Сбой — в журнал (<see cref="PosControllerOptions.OnError"/>).
    /// </summary>
    public void ReleasePreorderOnArrival(Garvora.Orders.Hall.Reservation r, string locationId) =>
        PreorderRelease = ReleasePreorderAsync(r, locationId);

    /// <summary>Последний запуск <see cref="ReleasePreorderOnArrival"/> (null — предзаказа не было); true — отпущен.</summary>
    public Task<bool>? PreorderRelease { get; private set; }

    private async Task<bool> ReleasePreorderAsync(Garvora.Orders.Hall.Reservation r, string locationId)
    {
        if (r.PreorderOrderId is not { Length: > 0 } orderId) return false;
        var error = await KitchenCommandAsync(locationId, orderId, new JsonObject { ["action"] = "release" }, CancellationToken.None);
        if (error is not null)
        {
            _options.OnError?.Invoke(new InvalidOperationException(error), "предзаказ брони " + r.Id);
            return false;
        }
        Set(t => t.TargetOrder?.OrderId == orderId
            ? t with { SentLines = t.SentLines.Select(l => l with { Held = false }).ToList() }
            : t);
        return true;
    }

    public async Task<IReadOnlyList<KitchenMsg>> KitchenMsgsAsync(CancellationToken ct) =>
        Taking.Value.TargetOrder is { } order
            ? await _services.Orders.KitchenMessagesAsync(order.LocationId, order.OrderId, ct)
            : [];

    /// <summary>Сообщение кухне по заказу на экране; null — не отправлено (пустой текст, нет заказа, сбой).</summary>
    public async Task<KitchenMsg?> SendKitchenMsgAsync(string text, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text) || Taking.Value.TargetOrder is not { } order) return null;
        try
        {
            return await _services.Orders.SendKitchenMessageAsync(order.LocationId, order.OrderId, text.Trim(), ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "сообщение кухне");
            return null;
        }
    }

    /// <summary>Ответ — текст ошибки или null.</summary>
    private async Task<string?> KitchenCommandAsync(string locationId, string orderId, JsonObject command, CancellationToken ct)
    {
        command["by"] = _services.Staff()?.Name;
        try
        {
            var order = await _services.Orders.KitchenAsync(locationId, orderId, command, ct);
            if (Taking.Value.TargetOrder?.OrderId == order.OrderId) Set(t => t with { TargetOrder = order });
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "команда кухне " + (string?)command["action"]);
            return e.Message;
        }
    }
}
