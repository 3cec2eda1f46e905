using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Pos.Card;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;

namespace Garvora.Pos.Controller;

/// <summary>Что нужно контроллеру для авансов: открытая смена точки.</summary>
public sealed partial class PosControllerServices
{
    /// <summary>Открытая (или последняя) смена точки из облака; null — смен не читаем.</summary>
    public Func<string, CancellationToken, Task<CashShiftRecord?>>? CurrentShift { get; init; }
}

/// <summary>Аванс по заказу: сколько заказ стоит, сколько уже внесено авансом, сколько осталось (в валюте точки).</summary>
public sealed record AdvanceQuote(OrderSummary Order, string LocationId, string Currency, double Total, double Prior, double Remaining);

/// <summary>Подготовка аванса: помеха или расчёт.</summary>
public sealed record AdvancePrepared(AdvanceBlock Block, AdvanceQuote? Quote);

/// <summary>Чек аванса на ККТ: пробит ли, пропущен ли (ККТ у кассы нет), ошибка.</summary>
public sealed record AdvanceFiscal(bool Ok, bool Skipped, string? Error);

/// <summary>Чек аванса: номер на ККТ и итог пробития.</summary>
public sealed record AdvanceReceipt(int? Number, AdvanceFiscal Fiscal);

/// <summary>
/// Итог аванса: <see cref="Refused"/> — облако или терминал отказали (не повторять), <see cref="Signalled"/> — облако
/// записало аванс; ни то ни другое — ответа нет, повтор с тем же ключом.
/// </summary>
public sealed record AdvanceTakeResult(bool Refused, bool Signalled, string? Error, AdvanceReceipt? Receipt);

/// <summary>
/// Авансы по сохранённому заказу (Россия): взнос записывается оплатой заказа с пометкой "advance" под ключом намерения
/// (повтор не записывает дважды), затем пробивается чек аванса; карта — через терминал, до записи.
/// </summary>
public sealed partial class PosOrderController
{
    /// <summary>Оплата картой через терминал кассы; ставит лист оплаты, пока его нет — карты нет.</summary>
    public Func<CardChargeRequest, CancellationToken, Task<CardChargeState>>? CardCharge { get; set; }

    /// <summary>Списание карты записано на заказ: запись журнала терминала закрывается (иначе разбор спросит о нём при запуске).</summary>
    public Action<string>? CardRecorded { get; set; }

    public async Task<CashShiftRecord?> CurrentShiftAsync(string locationId, CancellationToken ct)
        => _services.CurrentShift is { } current ? await current(locationId, ct) : null;

    public async Task<AdvancePrepared> PrepareAdvanceAsync(OrderSummary order, CancellationToken ct)
    {
        JsonObject? canon;
        try
        {
            canon = await LoadOrderForGateAsync(order.OrderId, ct);
        }
        catch (HttpRequestException)
        {
            return new AdvancePrepared(AdvanceBlock.Offline, null);
        }
        if (canon is null) return new AdvancePrepared(AdvanceBlock.Offline, null);
        var total = (double?)canon["totalAmount"] ?? 0;
        if (total <= 0) return new AdvancePrepared(AdvanceBlock.PriceMissing, null);
        var payments = (canon["payments"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var prior = payments.Where(p => (bool?)p["advance"] == true && p["refundedBy"] is null).Sum(p => (double?)p["amount"] ?? 0);
        var paid = payments.Sum(p => ((double?)p["amount"] ?? 0) - ((double?)p["tip"] ?? 0));
        var remaining = CashTender.Round2(total - paid);
        if (remaining <= 0) return new AdvancePrepared(AdvanceBlock.FullyPaid, null);
        var currency = _services.Orders.Locations.FirstOrDefault(l => l.Id == order.LocationId)?.Currency is { Length: > 0 } c ? c : "RUB";
        return new AdvancePrepared(AdvanceBlock.None, new AdvanceQuote(order, order.LocationId, currency, total, CashTender.Round2(prior), remaining));
    }

    public async Task<AdvanceTakeResult> TakeAdvanceAsync(AdvanceQuote q, double amount, string method, string shiftId, string clientEventId,
        string lineName, OperatorAudit? audit, CancellationToken ct)
    {
        var post = _services.Post ?? throw new HttpRequestException("нет облака");
        var paid = new JsonObject
        {
            ["method"] = method, ["amount"] = amount, ["tip"] = 0, ["advance"] = true, ["shiftId"] = shiftId, ["opId"] = clientEventId,
            ["line"] = lineName, ["staff"] = audit?.Operator?.Sub,
        };
        if (method == "card")
        {
            var request = new CardChargeRequest(q.LocationId, q.Order.OrderId,
                q.Order.OrderNumber > 0 ? q.Order.OrderNumber.ToString(CultureInfo.InvariantCulture) : null,
                (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero), q.Currency.ToUpperInvariant(), "terminal", "bridge", lineName,
                ReaderTipRequest.Off);
            var charged = CardCharge is { } charge ? await charge(request, ct) : null;
            if (charged is not CardChargeState.Approved approved)
                return new AdvanceTakeResult(true, false, (charged as CardChargeState.Declined)?.Reason, null);
            paid["card"] = approved.Payment.ToJson();
        }
        try
        {
            await post.PostAsync("/orders/" + Uri.EscapeDataString(q.Order.OrderId) + "/payments",
                new JsonObject { ["locationId"] = q.LocationId, ["payments"] = new JsonArray(paid) }, ct);
        }
        catch (HttpRequestException e) when (e.StatusCode is { } code && (int)code is >= 400 and < 500)
        {
            return new AdvanceTakeResult(true, false, e.Message, null);
        }
        catch (HttpRequestException e)
        {
            return new AdvanceTakeResult(false, false, e.Message, null);
        }
        if ((string?)paid["card"]?["opId"] is { } opId) CardRecorded?.Invoke(opId);
        if (_services.Fiscal is not { } fiscal) return new AdvanceTakeResult(false, true, null, new AdvanceReceipt(null, new AdvanceFiscal(false, true, null)));
        var receipt = new JsonObject
        {
            ["operationId"] = clientEventId, ["kind"] = "advance", ["orderId"] = q.Order.OrderId, ["total"] = amount,
            ["items"] = new JsonArray(new JsonObject { ["name"] = lineName, ["qty"] = 1, ["price"] = amount, ["total"] = amount }),
            ["payments"] = new JsonArray(new JsonObject { ["method"] = method, ["amount"] = amount }),
        };
        var outcome = await fiscal.SaleAsync(q.LocationId, receipt, ct);
        return new AdvanceTakeResult(false, true, null, new AdvanceReceipt(outcome.Number, new AdvanceFiscal(outcome.Ok, false, outcome.Error)));
    }
}
