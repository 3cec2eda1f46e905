using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Orders.State;
using Garvora.Sync;

namespace Garvora.Orders.Data;

/// <summary>
/// Правки файла заказа в бакете заказов ({папка точки}/{id}.json): поля заказа перезаписываются, отметка времени
/// ставится, о записи сообщают <see cref="SyncSignals"/> и <see cref="Written"/>.
/// </summary>
public sealed class OrderActionsRepository(IS3Storing storage, Func<string> bucket, SyncSignals signals)
{
    /// <summary>Файл заказа изменён (ключ в бакете заказов).</summary>
    public event Action<string>? Written;

    /// <summary>Ставит поля <paramref name="fields"/> в заказ; заказа нет или облако отказало — ошибка в ответе.</summary>
    public Task<OrderActionResult> UpdateOrderFieldsAsync(string folder, string orderId, JsonObject fields, CancellationToken ct) =>
        ChangeAsync(folder, orderId, order => Set(order, fields), ct);

    /// <summary>
    /// Дописывает запись <paramref name="entry"/> (с отметкой времени) в журнал кассы заказа (posLog) и ставит поля
    /// <paramref name="fields"/> (null — без полей).
    /// </summary>
    public Task<OrderActionResult> AppendPosLogAsync(string folder, string orderId, JsonObject entry, JsonObject? fields,
        CancellationToken ct) =>
        ChangeAsync(folder, orderId, order =>
        {
            var log = order["posLog"] as JsonArray ?? new JsonArray();
            var record = (JsonObject)entry.DeepClone();
            record["at"] ??= DateTimeOffset.UtcNow.ToString("O");
            log.Add(record);
            order["posLog"] = log;
            if (fields is not null) Set(order, fields);
        }, ct);

    private static void Set(JsonObject order, JsonObject fields)
    {
        foreach (var (name, value) in fields)
        {
            order[name] = value?.DeepClone();
        }
    }

    private async Task<OrderActionResult> ChangeAsync(string folder, string orderId, Action<JsonObject> change, CancellationToken ct)
    {
        var key = folder.TrimEnd('/') + "/" + orderId + ".json";
        try
        {
            var order = JsonNode.Parse(await storage.DownloadTextAsync(bucket(), key, ct)) as JsonObject
                        ?? throw new InvalidDataException("файл заказа: не объект");
            change(order);
            order["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            await storage.PutBytesAsync(bucket(), key, Encoding.UTF8.GetBytes(order.ToJsonString()), ct);
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.NotFound)
        {
            return new OrderActionResult(false, "заказ не найден");
        }
        catch (Exception e) when (e is HttpRequestException or InvalidDataException or System.Text.Json.JsonException)
        {
            return new OrderActionResult(false, e.Message);
        }
        signals.Raise(bucket(), key);
        Written?.Invoke(key);
        return new OrderActionResult(true, null);
    }
}
