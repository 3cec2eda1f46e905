using System.Net;
using System.Text.Json.Nodes;
using Garvora.Pos.Money;
using Garvora.Pos.Service.FeatureCommands;

namespace Garvora.Pos.Controller;

/// <summary>Баланс подарочной карты с экрана заказа: только чтение, ничего не списывается.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Карта по номеру в облаке карт точки ({ApiBase}/giftcard-lookup): найдена — остаток; 409 — по карте идёт запись;
    /// нет ответа — облако недоступно; карту облако не знает — null.
    /// </summary>
    public async Task<FiscalFirstSell?> CheckGiftCardBalanceAsync(string code)
    {
        if (_services.Cloud is not { } cloud) return new FiscalFirstSell.ServerDown();
        try
        {
            var j = await cloud.PostAsync("/giftcard-lookup", new JsonObject { ["code"] = code, ["locationId"] = Taking.Value.Location?.Id }, CancellationToken.None);
            if ((bool?)j?["found"] != true) return null;
            return new FiscalFirstSell.Found(new PosFeatureCommands.BalanceOutcome.Ok(code.Length >= 4 ? code[^4..] : code, (long?)j!["balanceMinor"] ?? 0));
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
        {
            return new FiscalFirstSell.Busy();
        }
        catch (HttpRequestException e) when (e.StatusCode is null or >= HttpStatusCode.InternalServerError)
        {
            return new FiscalFirstSell.ServerDown();
        }
    }

    /// <summary>Остаток по журналу карт (пополнения плюсом, списания минусом); карты нет — отказ.</summary>
    public async Task<PosFeatureCommands.BalanceOutcome.Ok> GiftCardBalanceAsync(string code)
    {
        var cloud = _services.Cloud ?? throw new HttpRequestException("нет облака");
        var records = ((await cloud.GetAsync("/rpc/giftcards", CancellationToken.None)) as JsonArray ?? [])
            .OfType<JsonObject>().Select(r => r["body"] as JsonObject).OfType<JsonObject>()
            .Where(r => string.Equals((string?)r["code"], code, StringComparison.OrdinalIgnoreCase)).ToList();
        if (records.Count == 0)
            throw new Money.PosValidationException(PosFeatureCommandsTexts.ForLocale(_options.Locale).GcNotFound);
        var last4 = records.Select(r => (string?)r["last4"]).FirstOrDefault(s => s is not null) ?? (code.Length >= 4 ? code[^4..] : code);
        return new PosFeatureCommands.BalanceOutcome.Ok(last4, records.Sum(r => (long?)r["amountMinor"] ?? 0));
    }
}
