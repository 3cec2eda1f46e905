using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Core.Support;

namespace Garvora.Pos.OrderKitchen;

/// <summary>
/// Связь кассы с кухонной печатью облака ({ApiBase}/kitchen-print) для общего терминала. Пока касса спрашивает
/// официанта, что печатать (<see cref="HoldAsk"/>), сохранённый заказ не печатается на станциях, а ждёт ответа:
/// «напечатать» (<see cref="PrintAskedAsync"/>) или «ничего» (<see cref="DropAsked"/>). Просьбы уходят по очереди,
/// в том порядке, в каком их дала касса; сбой пишется в журнал.
/// </summary>
public sealed class PosKitchenPrint(StaffApi api, Func<string?> apiBase, ICoreLog log)
{
    private readonly object _gate = new();
    private Task _queue = Task.CompletedTask;

    /// <summary>Адрес кухонной печати; облако не известно — null.</summary>
    public string? CurrentBaseUrl => apiBase() is { Length: > 0 } b ? b.TrimEnd('/') + "/kitchen-print" : null;

    /// <summary>Придержать (true) или отпустить (false) печать сохраняемых заказов на станциях.</summary>
    public void HoldAsk(bool on) => Queue("kitchen-print/hold", new JsonObject { ["on"] = on });

    /// <summary>Официант ничего не выбрал: придержанный заказ больше не ждёт и не печатается.</summary>
    public void DropAsked(string orderId) => Queue("kitchen-print/asked/drop", new JsonObject { ["orderId"] = orderId });

    /// <summary>Печатает придержанный заказ на станциях; ответ — сколько бонов вышло.</summary>
    public async Task<int> PrintAskedAsync(string orderId, CancellationToken ct)
    {
        var answer = await api.PostAsync("kitchen-print/asked/print", new JsonObject { ["orderId"] = orderId }, ct);
        return answer?["made"] is JsonValue v && v.TryGetValue(out int made) ? made : 0;
    }

    private void Queue(string path, JsonObject body)
    {
        lock (_gate)
        {
            _queue = _queue.ContinueWith(async _ =>
            {
                try { await api.PostAsync(path, body, CancellationToken.None); }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                    log.Warn("kitchen-print", path + ": " + e.Message);
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }
}
