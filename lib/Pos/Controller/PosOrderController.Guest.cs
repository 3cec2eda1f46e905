using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Строка заранее на кухню (меню ⋯ строки).</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Строка сохранённого заказа, что ждёт своего курса, уходит на кухню сейчас. False — нет такой строки,
    /// она не ждёт или облако не приняло.
    /// </summary>
    public async Task<bool> PrepAheadLineAsync(string lineId)
    {
        var t = Taking.Value;
        if (t.TargetOrder is not { } order || t.SentLines.FirstOrDefault(l => l.LineId == lineId) is not { Held: true })
            return false;
        var error = await KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject
        {
            ["action"] = "fire",
            ["lineIds"] = new JsonArray(JsonValue.Create(lineId)),
        }, CancellationToken.None);
        if (error is not null) return false;
        Set(x => x with { SentLines = x.SentLines.Select(l => l.LineId == lineId ? l with { Held = false } : l).ToList() });
        return true;
    }

    /// <summary>
    /// Провайдеры онлайн-оплаты точки, подключены ли и их способы ({ApiBase}/payments/providers); нет облака — пусто.
    /// </summary>
    public async Task<IReadOnlyList<OnlinePayStatus>> PaymentStatusesAsync(string locationId, CancellationToken ct)
    {
        if (_services.Cloud is not { } cloud) return [];
        var json = await cloud.GetAsync($"/payments/providers?locationId={Uri.EscapeDataString(locationId)}", ct);
        return (json?["providers"] as JsonArray ?? []).OfType<JsonObject>().Select(p => new OnlinePayStatus(
            (string?)p["provider"] ?? "",
            (string?)p["status"] == "active",
            (p["methods"] as JsonArray ?? []).Select(m => (string?)m ?? "").Where(m => m.Length > 0).ToList())).ToList();
    }

    /// <summary>Экран заново читает команды: состояние публикуется ещё раз, как есть.</summary>
    public void PaintCommands() => Set(x => x);

    /// <summary>Символ валюты чека (код, если символа нет).</summary>
    public string Sym => Service.LabelPrint.LabelMoney.Symbol(Taking.Value.Currency);

    /// <summary>
    /// Купон на чек: код — проверить и поставить, null — снять. Ответ — текст отказа для кассира или null, если
    /// получилось.
    /// </summary>
    public async Task<string?> ApplyCheckCouponAsync(string? code)
    {
        if (code is null) return await RemoveCouponAsync();
        var texts = PosCouponTexts.ForLocale(Taking.Value.Locale);
        return await ApplyCouponCodeAsync(code) switch
        {
            PosCouponResult.Applied => null,
            PosCouponResult.Invalid i => texts.ReasonText(i.Reason),
            _ => texts.Unavailable,
        };
    }


    /// <summary>Скидка строки правилом (процент или сумма, с причиной и одобрением).</summary>
    public Task<CompResult> SetLineDiscountAsync(string lineId, PosCheckDiscountRule rule) =>
        SetLineCompAsync(lineId, PosLineMore.Rule(rule));

    /// <summary>
    /// Клиенты, которых касса знает (привязанные здесь и клиент чека), под запрос: цифры (от трёх) — по телефону,
    /// иначе (от двух знаков) — по имени. Пустой или короткий запрос — никого.
    /// </summary>
    public IReadOnlyList<PosCustomerHit> CustomerCandidates(string query)
    {
        var q = query.Trim();
        var digits = PosCustomer.Digits(q);
        List<PosTicketCustomer> known;
        lock (_lastCustomer) known = [.. _lastCustomer.Values];
        if (Taking.Value.Customer is { } current) known.Add(current);
        Func<PosTicketCustomer, bool>? match = digits.Length >= 3 && digits.Length == q.Count(char.IsDigit) && !q.Any(char.IsLetter)
            ? c => PosCustomer.Digits(c.Phone).Contains(digits, StringComparison.Ordinal)
            : q.Length >= 2 ? c => c.Name?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true
            : null;
        if (match is null) return [];
        return known.Where(match).DistinctBy(c => PosCustomer.Digits(c.Phone))
            .Select(c => new PosCustomerHit(c.Phone, c.Name, null, null, null)).ToList();
    }

    /// <summary>Откуда взят последний счёт для бумаги: "облако" или "экран"; null — счёт не читали.</summary>
    public string? PaperSource { get; private set; }

    /// <summary>
    /// Счёт заказа для бумаги гостя: заказ, как его хранит облако (отменённые строки не печатаются), а без облака —
    /// отправленные строки этого заказа на экране. Null — счёт не прочитан.
    /// </summary>
    public async Task<TableBill?> TableBillAsync(OrderSummary order, CancellationToken ct, ReceiptLangs langs, string? locale)
    {
        var currency = _services.Orders.Locations.FirstOrDefault(l => l.Id == order.LocationId)?.Currency ?? Taking.Value.Currency;
        JsonObject? canon = null;
        try { canon = await LoadOrderForGateAsync(order.OrderId, ct); }
        catch (HttpRequestException e) { _options.OnError?.Invoke(e, "счёт для пречека"); }
        if (canon is not null)
        {
            PaperSource = "облако";
            var lines = (canon["lines"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(l => (string?)l["workflowStatus"] is not ("cancelled" or "rejected"))
                .Select(l => new BillLine((string?)l["name"] ?? "", (double?)l["quantity"] ?? 0, (double?)l["lineTotal"] ?? 0,
                    l["options"] is JsonArray o && o.Count > 0 ? string.Join(", ", o.Select(x => (string?)x)) : null))
                .ToList();
            var subtotal = Math.Round(lines.Sum(l => l.Total), 2);
            var paid = (canon["payments"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(p => p["refundedBy"] is null).Sum(p => ((double?)p["amount"] ?? 0) - ((double?)p["tip"] ?? 0));
            return new TableBill((int?)canon["orderNumber"] ?? order.OrderNumber,
                (string?)canon["tableName"] ?? order.QrCodeName ?? (string?)canon["tableCode"], (int?)canon["guests"] ?? order.Guests,
                (string?)canon["staffName"] ?? order.WaiterName, currency, lines, subtotal, (double?)canon["discountAmount"] ?? 0,
                (double?)canon["serviceFee"] ?? 0, (double?)canon["totalAmount"] ?? subtotal, Math.Round(paid, 2));
        }
        var t = Taking.Value;
        if (t.TargetOrder?.OrderId != order.OrderId) return null;
        PaperSource = "экран";
        var sent = t.SentLines.Where(l => !PosLineMore.Cancelled(l))
            .Select(l => new BillLine(l.Name, l.Quantity, l.LineTotal, l.OptionNames.Count > 0 ? l.OptionsText() : null)).ToList();
        return new TableBill(order.OrderNumber, t.Table?.Name ?? order.QrCodeName, t.SentGuests ?? order.Guests, order.WaiterName,
            currency, sent, t.Subtotal, t.CheckDiscountAmount, t.ServiceFeeAmount, t.Total, 0);
    }

    /// <summary>Вкладка окна клиента по имени: "find" — поиск, "card" — карточка клиента чека.</summary>
    public void SetCustomerTab(string tab) => CustomerUi.Update(u => u with { Tab = tab == "card" ? "card" : "find" });

    /// <summary>Чек сохранён облаком в заказ (до того, как экран начнёт новый чек или останется на этом).</summary>
    public event Action<OrderSummary>? Saved;
}
