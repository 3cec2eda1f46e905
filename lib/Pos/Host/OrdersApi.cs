/*
 * Reads and writes a location's orders through the cloud orders API. It keeps an in-memory list of
 * locations and orders: RefreshAsync replaces the list, SubmitAsync and KitchenAsync patch it, and
 * each of these raises Changed afterwards. RefreshAsync loads through the virtual ReadListAsync,
 * so a subclass can take the list from another source. Every HTTP call goes through SendAsync,
 * which adds the Bearer token and throws on failure; callers dispose the response it returns.
 * SummaryOf and LocationOf map raw JSON into models, filling in defaults for missing fields.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Host;

/// <summary>
/// Заказы точки в облаке ({ApiBase}/orders): отправка чека и список заказов точек (всех статусов: открытые счета,
/// онлайн-заказы, закрытые). Список обновляется после
/// каждой отправки и по <see cref="RefreshAsync"/>; точки берутся из locations.json владельца.
/// </summary>
public partial class OrdersApi : IOrdersPosHost
{
    private readonly SessionManager _sessions;
    private readonly HttpClient _http;
    /// <summary>
    /// Empty until the first refresh. Both lists are only ever replaced as a whole and never
    /// changed in place, so a list handed out earlier is not altered by later updates.
    /// </summary>
    private IReadOnlyList<OrderSummary> _orders = [];
    private IReadOnlyList<LocationInfo> _locations = [];

    public OrdersApi(SessionManager sessions, HttpClient http)
    {
        _sessions = sessions;
        _http = http;
    }

    public IReadOnlyList<LocationInfo> Locations => _locations;
    public IReadOnlyList<OrderSummary> Orders => _orders;
    public event Action? Changed;

    /// <summary>Перечитывает точки владельца и заказы каждой.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        (_locations, _orders) = await ReadListAsync(ct);
        // Raised only after both fields are set. If ReadListAsync throws, neither field changes
        // and Changed is not raised.
        Changed?.Invoke();
    }

    /// <summary>Точки владельца (locations.json) и заказы каждой ({ApiBase}/orders).</summary>
    protected virtual async Task<(IReadOnlyList<LocationInfo>, IReadOnlyList<OrderSummary>)> ReadListAsync(CancellationToken ct)
    {
        // Without a signed-in owner the refresh fails before any request is made.
        var owner = await _sessions.CurrentOwnerIdAsync(ct) ?? throw new InvalidOperationException("нет входа");
        var brand = await _sessions.BrandAsync(ct);
        // The file path comes from the owner ID; owner "u1" reads users/u1/locations.json from the
        // brand's data bucket.
        var json = JsonNode.Parse(await _sessions.Storage().DownloadTextAsync(brand.DataBucket, $"users/{owner}/locations.json", ct));
        var locations = (json?["locations"]?.AsArray() ?? []).OfType<JsonObject>().Select(LocationOf).ToList();
        var orders = new List<OrderSummary>();
        // Sends one GET per location, one after another. If any location's request fails, the
        // whole read throws and the previous lists are kept.
        foreach (var loc in locations)
        {
            // status=all asks for every status, so the list also holds open tabs and closed
            // orders.
            using var res = await SendAsync(HttpMethod.Get, $"/orders?locationId={Uri.EscapeDataString(loc.Id)}&status=all", null, ct);
            orders.AddRange((JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))?.AsArray() ?? []).OfType<JsonObject>().Select(SummaryOf));
        }
        return (locations, orders);
    }

    public async Task<OrderSummary> SubmitAsync(OrderTicket ticket, CancellationToken ct)
    {
        using var res = await SendAsync(HttpMethod.Post, "/orders",
            new StringContent(ticket.ToJson().ToJsonString(), Encoding.UTF8, "application/json"), ct);
        var saved = SummaryOf(JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))!.AsObject());
        // Drops any entry with the same ID and appends the saved order at the end; for example,
        // [A, B, C] with a saved B' becomes [A, C, B'].
        _orders = [.. _orders.Where(o => o.OrderId != saved.OrderId), saved];
        Changed?.Invoke();
        return saved;
    }

    public async Task<OrderSummary> KitchenAsync(string locationId, string orderId, JsonObject command, CancellationToken ct)
    {
        using var res = await SendAsync(HttpMethod.Post, $"/orders/{Uri.EscapeDataString(orderId)}/kitchen?locationId={Uri.EscapeDataString(locationId)}",
            new StringContent(command.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        var order = SummaryOf(JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))!.AsObject());
        // Only replaces an existing entry. An order that is not already in the list stays out of
        // it, although Changed still fires.
        _orders = _orders.Select(o => o.OrderId == order.OrderId ? order : o).ToList();
        Changed?.Invoke();
        return order;
    }

    public async Task<IReadOnlyList<OrderKitchen.KitchenMsg>> KitchenMessagesAsync(string locationId, string orderId, CancellationToken ct)
    {
        using var res = await SendAsync(HttpMethod.Get, $"/orders/{Uri.EscapeDataString(orderId)}/messages?locationId={Uri.EscapeDataString(locationId)}", null, ct);
        return (JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))?.AsArray() ?? []).OfType<JsonObject>().Select(MsgOf).ToList();
    }

    public async Task<OrderKitchen.KitchenMsg> SendKitchenMessageAsync(string locationId, string orderId, string text, CancellationToken ct)
    {
        using var res = await SendAsync(HttpMethod.Post, $"/orders/{Uri.EscapeDataString(orderId)}/messages?locationId={Uri.EscapeDataString(locationId)}",
            new StringContent(new JsonObject { ["text"] = text }.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        return MsgOf(JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))!.AsObject());
    }

    public async Task<IReadOnlyList<TicketLine>> LinesAsync(OrderSummary order, CancellationToken ct)
    {
        // The single order is found by loading every order of its location and matching orderId.
        // If it is absent, the method throws an HttpRequestException that carries NotFound.
        using var res = await SendAsync(HttpMethod.Get, $"/orders?locationId={Uri.EscapeDataString(order.LocationId)}&status=all", null, ct);
        var stored = (JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))?.AsArray() ?? []).OfType<JsonObject>()
            .FirstOrDefault(o => (string?)o["orderId"] == order.OrderId)
            ?? throw new HttpRequestException("нет заказа " + order.OrderId, null, System.Net.HttpStatusCode.NotFound);
        // Lines with no workflowStatus of their own count as "new" once the order has
        // sentToKitchenAt; otherwise their status stays null.
        var sent = stored["sentToKitchenAt"] is not null ? "new" : null;
        // Missing quantity and price become 0 here, while SummaryOf counts a line with no quantity
        // as 1.
        return (stored["lines"]?.AsArray() ?? []).OfType<JsonObject>().Select(l => new TicketLine
        {
            LineId = (string?)l["lineId"] ?? "",
            ItemId = (string?)l["itemId"] ?? "",
            Name = (string?)l["name"] ?? "",
            Quantity = (double?)l["quantity"] ?? 0,
            ItemPrice = (double?)l["itemPrice"] ?? 0,
            VariantId = (string?)l["variantId"],
            OptionNames = (l["options"]?.AsArray() ?? []).Select(n => (string?)n ?? "").ToList(),
            Note = (string?)l["note"],
            GuestNo = (int?)l["guestNo"],
            Course = (int?)l["course"],
            Held = (bool?)l["held"] ?? false,
            LineDiscount = l["discount"]?.DeepClone() as JsonObject,
            WorkflowStatus = (string?)l["workflowStatus"] ?? sent,
        }).ToList();
    }

    /// <summary>В общий журнал облака ({ApiBase}/rpc/risk).</summary>
    public async Task RecordRiskAsync(JsonObject entry, CancellationToken ct)
    {
        // Only success matters here: the response is disposed at once and its body is never read.
        using var _ = await SendAsync(HttpMethod.Post, "/rpc/risk",
            new StringContent(entry.ToJsonString(), Encoding.UTF8, "application/json"), ct);
    }

    /// <summary>
    /// id, text and at default to empty strings; byName, readAt and readBy stay null when absent.
    /// </summary>
    private static OrderKitchen.KitchenMsg MsgOf(JsonObject o) => new(
        (string?)o["id"] ?? "", (string?)o["text"] ?? "", (string?)o["at"] ?? "", (string?)o["byName"], (string?)o["readAt"], (string?)o["readBy"]);

    /// <summary>
    /// The caller owns the returned response and must dispose it. The content passed in is attached
    /// to the request as it is.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        var brand = await _sessions.BrandAsync(ct);
        var request = new HttpRequestMessage(method, brand.ApiBase + path) { Content = content };
        if (await _sessions.CurrentIdTokenAsync(ct) is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var res = await _http.SendAsync(request, ct);
        if (!res.IsSuccessStatusCode)
        {
            // The response is disposed here because the caller never receives it. StatusCode can
            // still be read after disposal for the exception message.
            res.Dispose();
            throw new HttpRequestException($"{method} {path}: {(int)res.StatusCode}", null, res.StatusCode);
        }
        return res;
    }

    /// <summary>
    /// Missing strings become empty and optional ones stay null. PointRules is built from the
    /// timezone alone. Empty guest languages are dropped. TipPresets stays null when absent, and
    /// its null entries become 0. Quantity reads quantityStep and defaults to 1.
    /// CashDiscountPercent defaults to 0, and OnlinePaymentEnabled defaults to false.
    /// </summary>
    internal static LocationInfo LocationOf(JsonObject o) => new()
    {
        Id = (string?)o["id"] ?? "",
        Name = (string?)o["name"] ?? "",
        Currency = (string?)o["currency"] ?? "",
        Country = (string?)o["country"],
        Timezone = (string?)o["timezone"],
        PointRules = new LocationPointRules((string?)o["timezone"]),
        Language = (string?)o["language"],
        GuestLanguages = (o["guestLanguages"]?.AsArray() ?? []).Select(n => (string?)n ?? "").Where(l => l.Length > 0).ToList(),
        TipPresets = o["tipPresets"]?.AsArray().Select(n => (double?)n ?? 0).ToList(),
        Address = (string?)o["address"],
        BusinessType = (string?)o["businessType"],
        S3Prefix = (string?)o["s3Prefix"],
        CashDiscountPercent = (double?)o["cashDiscountPercent"] ?? 0,
        OnlinePaymentEnabled = (bool?)o["onlinePaymentEnabled"] ?? false,
        MerchantId = (string?)o["merchantId"],
        Quantity = (double?)o["quantityStep"] ?? 1,
        MenuDisplay = LocationMenuDisplay.Parse(o["menuDisplay"] as JsonObject),
        DeliveryConfig = LocationDeliveryConfig.Parse(o["delivery"]),
    };

    /// <summary>
    /// CustomerName tries customerName, then tabName, then customer.name. CouponCode is read only
    /// when coupon is a plain value. Quantities come from lines when that array is non-empty and
    /// from items otherwise; for example, an online order with empty lines and items
    /// [{quantity:2},{}] gives [2, 1]. LayawayUntil is set only while the layaway has no
    /// cancelledAt. Missing numbers become 0, and missing flags become false.
    /// </summary>
    internal static OrderSummary SummaryOf(JsonObject o) => new()
    {
        OrderId = (string?)o["orderId"] ?? "",
        OrderNumber = (int?)o["orderNumber"] ?? 0,
        LocationId = (string?)o["locationId"] ?? "",
        Status = (string?)o["status"] ?? "",
        OrderType = (string?)o["orderType"],
        Source = (string?)o["source"] ?? "",
        CustomerName = (string?)o["customerName"] ?? (string?)o["tabName"] ?? (string?)o["customer"]?["name"],
        CustomerPhone = (string?)(o["customer"] as JsonObject)?["phone"],
        Customer = o["customer"]?.DeepClone() as JsonObject,
        Discount = o["discount"]?.DeepClone() as JsonObject,
        CouponCode = (string?)(o["coupon"] as JsonValue),
        DiscountAmount = (double?)o["discountAmount"] ?? 0,
        DeliveryAddress = (string?)(o["delivery"] as JsonObject)?["address"],
        Delivery = o["delivery"]?.DeepClone() as JsonObject,
        ScheduledFor = (string?)o["scheduledFor"],
        TotalAmount = (double?)o["totalAmount"] ?? 0,
        HandedOver = (bool?)o["handedOver"] ?? false,
        ItemIds = (o["itemIds"]?.AsArray() ?? []).Select(n => (string?)n ?? "").ToList(),
        // Строки кассы — lines, онлайн-заказа — items.
        Quantities = ((o["lines"] is JsonArray { Count: > 0 } lines ? lines : o["items"] as JsonArray) ?? []).OfType<JsonObject>()
            .Select(l => (double?)l["quantity"] ?? 1).ToList(),
        Guests = (int?)o["guests"],
        Notes = (string?)o["notes"],
        TabName = (string?)o["tabName"],
        GuestAllergy = o["guestAllergy"] is JsonObject ga
            ? new Garvora.Core.Orders.GuestAllergy((ga["codes"]?.AsArray() ?? []).Select(n => (string?)n ?? "").ToList(), (string?)ga["note"] ?? "")
            : null,
        WaiterName = (string?)o["waiterName"],
        WaiterSub = (string?)o["waiterSub"],
        QrCode = (string?)o["tableCode"],
        QrCodeName = (string?)o["tableName"],
        WaiterCallActive = (bool?)o["waiterCallActive"] ?? false,
        WaiterCallAt = (string?)o["waiterCallAt"],
        UpdatedAt = (string?)o["updatedAt"],
        SessionStart = (string?)o["createdAt"],
        FrontDomain = (string?)o["frontDomain"],
        LayawayUntil = o["layaway"] is JsonObject lay && lay["cancelledAt"] is null ? (string?)lay["until"] : null,
    };
}
