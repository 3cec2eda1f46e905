using System.Net;
using System.Text.Json.Nodes;
using Garvora.Pos.Hotel;
using Garvora.Pos.Service.Parcels;

namespace Garvora.Pos.Controller;

/// <summary>Итог начисления на счёт гостя: принято (заказ), или отказ с текстом (пустой — молча).</summary>
public sealed record FolioChargeResult(bool Ok, string? Error, string? OrderId);

/// <summary>Начисление чека на счёт номера: чек сохраняется заказом и его сумма ложится на счёт гостя в облаке.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Сохраняет чек (заказ остаётся на экране) и начисляет его итог на счёт ({ApiBase}/hotel, действие charge): счёт
    /// закрыт или выйдет за предел — отказ облака (409). С пакетом питания в начисление идёт приём пищи и его строки, а на
    /// счёт — только то, что пакет не покрыл.
    /// </summary>
    public async Task<FolioChargeResult> ChargeToFolioAsync(string folioId, string label, MealChoice? meal, string? mealReason, CancellationToken ct)
    {
        var t = Taking.Value;
        if (_services.Cloud is not { } cloud || t.Location is not { } loc) return new FolioChargeResult(false, null, null);
        var texts = PosPaymentCommandsTexts.ForLocale(t.Locale);
        var amount = meal is null ? t.Total
            : MealPackage.Rest(t.Total, MealPackage.LinesOf(t.SentLines.Concat(t.Lines), null), meal.LineIds.ToHashSet(StringComparer.Ordinal));
        var order = t.TargetOrder is { } target && t.Lines.Count == 0 ? target : await SaveAsync(ct, sendKitchen: true, keepOpen: true);
        if (order is null) return new FolioChargeResult(false, Taking.Value.Error, null);
        try
        {
            // Повторное начисление заказа: на счёт идёт только то, что ещё не записано.
            if (t.TargetOrder is not null)
                amount = Math.Round(amount - RoomCharge.Charged(order.OrderId, await new HotelClient(cloud.PostAsync).FoliosAsync(loc.Id, ct)), 2);
            await cloud.PostAsync("/hotel", new JsonObject
            {
                ["action"] = "charge", ["locationId"] = loc.Id, ["folioId"] = folioId, ["amount"] = amount, ["orderId"] = order.OrderId,
                ["note"] = mealReason ?? label,
                ["meal"] = meal is null ? null : new JsonObject
                {
                    ["meal"] = meal.Meal, ["covers"] = meal.Covers, ["day"] = meal.Day,
                    ["lineIds"] = new JsonArray(meal.LineIds.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray()),
                },
            }, ct);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
        {
            // Облако отказало: счёт закрыт или начисление выйдет за предел — что именно, видно по самому счёту.
            var closed = false;
            try
            {
                var folios = await new HotelClient(cloud.PostAsync).FoliosAsync(loc.Id, ct);
                closed = folios.FirstOrDefault(f => f.Id == folioId) is not { } f || f.Closed;
            }
            catch (HttpRequestException) { }
            return new FolioChargeResult(false, closed ? texts.RoomNoPost : texts.RoomOverLimit, order.OrderId);
        }
        catch (HttpRequestException e)
        {
            _options.OnError?.Invoke(e, "начисление на счёт " + folioId);
            return new FolioChargeResult(false, e.Message, order.OrderId);
        }
        Set(x => x.TargetOrder?.OrderId == order.OrderId || x.TargetOrder is null
            ? x with { FolioId = folioId, MealStamp = meal is null ? x.MealStamp : new MealStamp(meal.Meal, meal.Covers) }
            : x);
        return new FolioChargeResult(true, null, order.OrderId);
    }

    /// <summary>Счёт закрыт: чек на экране больше на него не записывается.</summary>
    public void ForgetFolio(string folioId) => Set(x => x.FolioId == folioId ? x with { FolioId = null } : x);
}
