/*
 * Posts bill actions on a location's orders to the brand's cloud API and rereads the till's order
 * list after each one. MoveLinesAsync turns the chosen line ids and quantities plus a bill or
 * table target into a JSON body for ActAsync. ActAsync adds the location, posts to
 * orders/{id}/{action}, maps the returned array to order summaries and then awaits the refresh
 * callback. SendAsync builds every request from the brand's API base, adds the session's bearer
 * token and throws on a non-success status.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Hall;

/// <summary>
/// Заказы точки с действиями над счетами ({ApiBase}/orders/{id}/…): строки сохранённого заказа, перенос строк в
/// другой счёт или на свободный стол, пересадка счёта, смена статуса, снятие вызова официанта. После каждого
/// действия список заказов кассы перечитывается (<c>refresh</c>).
/// </summary>
public sealed class BillMovesApi : IOrderMovesHost
{
    private readonly SessionManager _sessions;
    private readonly HttpClient _http;
    /// <summary>
    /// Callback that rereads the till's order list; ActAsync awaits it after every successful
    /// action.
    /// </summary>
    private readonly Func<CancellationToken, Task> _refresh;
    private readonly TablesRepository _tables;

    public BillMovesApi(SessionManager sessions, HttpClient http, Func<CancellationToken, Task> refresh)
    {
        _sessions = sessions;
        _http = http;
        _refresh = refresh;
        _tables = new TablesRepository(sessions.Storage(), sessions);
    }

    public Task<IReadOnlyList<TableCode>> FetchTablesAsync(string locationId, CancellationToken ct) =>
        _tables.FetchTableCodesAsync(locationId, ct);

    /// <summary>Строки заказа, как их хранит облако (их читает <see cref="OrdersApi"/>).</summary>
    public Task<IReadOnlyList<TicketLine>> FetchLinesAsync(OrderSummary order, CancellationToken ct) =>
        new OrdersApi(_sessions, _http).LinesAsync(order, ct);

    public async Task<(OrderSummary From, OrderSummary To)> MoveLinesAsync(OrderSummary from, IReadOnlyList<MoveRef> lines,
        MoveTarget target, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["lines"] = new JsonArray(lines.Select(r => (JsonNode)new JsonObject { ["lineId"] = r.LineId, ["quantity"] = r.Quantity }).ToArray()),
        };
        switch (target)
        {
            // Moving to a bill names the receiving order, and moving to a table sends the table's
            // code and name. Any other target adds no destination field.
            case MoveToBill bill: body["toOrderId"] = bill.OrderId; break;
            case MoveToTable table: body["toTableCode"] = table.Id; body["toTableName"] = table.Name; break;
        }
        var changed = await ActAsync(from, "move-lines", body, ct);
        // The response must list at least two orders, with the source first; a shorter list throws
        // from the indexer.
        return (changed[0], changed[1]);
    }

    /// <summary>Действие над заказом; ответ — изменённые заказы (первый — сам заказ).</summary>
    public async Task<IReadOnlyList<OrderSummary>> ActAsync(OrderSummary order, string action, JsonObject body, CancellationToken ct)
    {
        // Writes into the caller's body and overwrites any locationId already there.
        body["locationId"] = order.LocationId;
        using var res = await SendAsync(HttpMethod.Post, $"/orders/{Uri.EscapeDataString(order.OrderId)}/{action}",
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        // A JSON null body yields an empty list and non-object entries are skipped. A body that is
        // not an array throws InvalidOperationException from AsArray.
        var changed = (JsonNode.Parse(await res.Content.ReadAsStringAsync(ct))?.AsArray() ?? []).OfType<JsonObject>()
            .Select(OrdersApi.SummaryOf).ToList();
        // Runs only after the response has parsed, so a failed action leaves the order list
        // unrefreshed.
        await _refresh(ct);
        return changed;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        var brand = await _sessions.BrandAsync(ct);
        var request = new HttpRequestMessage(method, brand.ApiBase + path) { Content = content };
        // Without a current token the request goes out unauthenticated.
        if (await _sessions.CurrentIdTokenAsync(ct) is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var res = await _http.SendAsync(request, ct);
        if (!res.IsSuccessStatusCode)
        {
            // The response is disposed before the throw because the caller never receives it; the
            // status code travels in the exception.
            res.Dispose();
            throw new HttpRequestException($"{method} {path}: {(int)res.StatusCode}", null, res.StatusCode);
        }
        return res;
    }
}
