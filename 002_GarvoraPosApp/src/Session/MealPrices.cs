using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Session;

namespace Garvora.Pos.App;

/// <summary>Пакеты питания гостей точки на сегодня (день точки) из облака ({ApiBase}/hotel, действие meals).</summary>
public static class MealPrices
{
    /// <summary>Ответ облака как есть (его разбирает MealPackage.Unpack); не прочитались — null.</summary>
    public static async Task<JsonObject?> BuyPricesAsync(PosSession session, string locationId, CancellationToken ct)
    {
        try
        {
            return (await session.StaffApi.PostAsync("/hotel", new JsonObject
            {
                ["action"] = "meals", ["locationId"] = locationId,
                ["day"] = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            }, ct)) as JsonObject;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            session.Log.Warn("hotel", "пакеты питания", ex);
            return null;
        }
    }
}
