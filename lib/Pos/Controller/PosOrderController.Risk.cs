using System.Text.Json.Nodes;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Журнал рисков: скидки, отмены, открытие ящика без продажи, учебный режим — кто, где, на сколько.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Пишет событие риска в облако, не дожидаясь ответа; сбой уходит в <see cref="PosControllerOptions.OnError"/>.
    /// <paramref name="ctx"/> — чьё одобрение было; кассир — тот, кто вошёл.
    /// </summary>
    public void RecordRisk(string kind, string locationId, double damage, string detail, string? orderId = null,
        string? orderNumber = null, string? lineId = null, ReceiptApproval? ctx = null, int quantity = 0,
        string? reasonCode = null, string? note = null)
    {
        var staff = _services.Staff();
        var entry = new JsonObject
        {
            ["kind"] = kind,
            ["locationId"] = locationId,
            ["damage"] = Math.Round(damage, 2),
            ["detail"] = detail,
            ["orderId"] = orderId,
            ["orderNumber"] = orderNumber,
            ["lineId"] = lineId,
            ["quantity"] = quantity,
            ["reasonCode"] = reasonCode,
            ["note"] = note,
            ["staffSub"] = staff?.Sub,
            ["staffName"] = staff?.Name,
            ["approvedBySub"] = ctx?.BySub,
            ["approvedByName"] = ctx?.ByName,
            ["stationId"] = _services.StationId,
            ["at"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        _ = WriteRiskAsync(entry);
    }

    private async Task WriteRiskAsync(JsonObject entry)
    {
        try
        {
            await _services.Orders.RecordRiskAsync(entry, CancellationToken.None);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "журнал рисков: " + (string?)entry["kind"]);
        }
    }
}
