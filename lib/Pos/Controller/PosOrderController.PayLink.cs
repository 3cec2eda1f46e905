using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PayLink;

namespace Garvora.Pos.Controller;

/// <summary>
/// Оплата счёта гостем со своего телефона: страница оплаты заказа (её адрес даёт облако), ссылка на неё по e-mail/SMS
/// или QR-кодом, её состояние и отмена; оплаченный так счёт закрывается и на кассе.
/// </summary>
public sealed partial class PosOrderController
{
    /// <summary>Адрес страницы оплаты заказа; null — облако её не даёт (нет облака или заказа).</summary>
    public async Task<string?> PayLinkOrderUrlAsync(OrderSummary order, string? locale, CancellationToken ct)
    {
        if (_services.Cloud is not { } cloud) return null;
        try
        {
            var path = $"/orders/{Uri.EscapeDataString(order.OrderId)}/pay-url?locationId={Uri.EscapeDataString(order.LocationId)}&locale={Uri.EscapeDataString(locale ?? "")}";
            return (string?)(await cloud.GetAsync(path, ct))?["url"];
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict)
        {
            return null;
        }
    }

    /// <summary>Ссылка для QR-кода оплаты счёта; null — её нет.</summary>
    public async Task<QrPayLink?> QrPayLinkAsync(OrderSummary order, string? locale, CancellationToken ct)
        => await PayLinkOrderUrlAsync(order, locale, ct) is { Length: > 0 } url ? new QrPayLink(url) : null;

    /// <summary>Выпускает ссылку на оплату по каналу (link/email/sms); повтор с тем же opId отвечает той же ссылкой.</summary>
    public Task<PayLinkCall> PayLinkCreateAsync(OrderSummary order, string channel, string? contact, string? comment, string? locale,
        string? url, string opId, CancellationToken ct)
        => PayLinkPostAsync(order, "", new JsonObject
        {
            ["locationId"] = order.LocationId, ["channel"] = channel, ["contact"] = contact, ["comment"] = comment,
            ["locale"] = locale, ["url"] = url, ["opId"] = opId,
        }, ct);

    public Task<PayLinkCall> PayLinkCancelAsync(OrderSummary order, CancellationToken ct)
        => PayLinkPostAsync(order, "/cancel", new JsonObject { ["locationId"] = order.LocationId }, ct);

    /// <summary>Последняя ссылка счёта; нет ссылки — отказ "none".</summary>
    public async Task<PayLinkCall> PayLinkStatusAsync(OrderSummary order, CancellationToken ct)
    {
        var cloud = _services.Cloud ?? throw new HttpRequestException("нет облака");
        try
        {
            var json = await cloud.GetAsync($"/orders/{Uri.EscapeDataString(order.OrderId)}/pay-link?locationId={Uri.EscapeDataString(order.LocationId)}", ct);
            return json is JsonObject o ? new PayLinkCall.Ok(ViewOf(o)) : new PayLinkCall.Refused("none");
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            return new PayLinkCall.Refused("none");
        }
    }

    /// <summary>Счёт оплачен по ссылке: если он открыт на экране приёма, касса начинает новый чек. Ответ — итог чека
    /// ККТ (null — чек не пробивали).</summary>
    public async Task<FiscalSaleOutcome?> PayLinkPaidAsync(string orderId)
    {
        FiscalSaleOutcome? fiscal = null;
        try
        {
            if (await LoadOrderForGateAsync(orderId, CancellationToken.None) is { } canon && (string?)canon["status"] == "paid"
                && Taking.Value.TargetOrder is { } order && order.OrderId == orderId)
            {
                // Счёт, оплаченный по ссылке, кончается, как оплата листом: чек ККТ на то, что пришло по ссылке.
                fiscal = await OnlineSaleAsync(order, canon, "online", CancellationToken.None);
                StartNewOrder(null, Taking.Value.Location?.Id);
            }
        }
        catch (HttpRequestException e)
        {
            _options.OnError?.Invoke(e, "оплата по ссылке");
        }
        return fiscal;
    }

    private async Task<PayLinkCall> PayLinkPostAsync(OrderSummary order, string suffix, JsonObject body, CancellationToken ct)
    {
        var post = _services.Post ?? throw new HttpRequestException("нет облака");
        try
        {
            var json = await post.PostAsync($"/orders/{Uri.EscapeDataString(order.OrderId)}/pay-link{suffix}", body, ct);
            return json is JsonObject o ? new PayLinkCall.Ok(ViewOf(o)) : new PayLinkCall.Refused("error");
        }
        catch (HttpRequestException e) when (e.StatusCode is { } code && (int)code is >= 400 and < 500)
        {
            // Облако отвечает кодом отказа: paid (счёт уже оплачен), empty (нечего платить), disabled.
            return new PayLinkCall.Refused(e.StatusCode switch
            {
                HttpStatusCode.Conflict => "paid",
                HttpStatusCode.UnprocessableEntity => "empty",
                HttpStatusCode.Forbidden => "disabled",
                _ => "error",
            });
        }
    }

    private static PayLinkView ViewOf(JsonObject o)
        => new((string?)o["id"] ?? "", (string?)o["channel"] ?? "link", (string?)o["state"] ?? "active", (string?)o["expiresAt"], (string?)o["url"]);
}
