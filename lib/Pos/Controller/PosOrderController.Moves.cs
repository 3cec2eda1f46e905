using System.Net;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// Заказы, между которыми касса переносит позиции: строки сохранённого заказа, столы точки и сам перенос
/// (в другой открытый счёт или в новый счёт на свободном столе).
/// </summary>
public interface IOrderMovesHost
{
    Task<IReadOnlyList<TicketLine>> FetchLinesAsync(OrderSummary order, CancellationToken ct);
    Task<IReadOnlyList<Garvora.Orders.Hall.TableCode>> FetchTablesAsync(string locationId, CancellationToken ct);
    /// <summary>Переносит строки; ответ — оба заказа после переноса (откуда, куда).</summary>
    Task<(OrderSummary From, OrderSummary To)> MoveLinesAsync(OrderSummary from, IReadOnlyList<MoveRef> lines, MoveTarget target, CancellationToken ct);
}

// Перенос позиций и объединение счетов (зал).
public sealed partial class PosOrderController
{
    /// <summary>Подтверждение переноса строк, уже отправленных на кухню: текст запроса → подтверждение или null.</summary>
    public Func<string, Task<ReceiptApproval?>>? MoveApproval { get; set; }

    /// <summary>Через что идут переносы (ставит сессия кассы); null — переносов нет.</summary>
    public IOrderMovesHost? Moves { get; set; }

    /// <summary>
    /// Переносит строки заказа. Строки, ушедшие на кухню, переносятся только с подтверждением (в запросе — названия
    /// переносимых строк, <paramref name="sentLines"/>; null — на кухню ничего не ушло). Ответ облака:
    /// 401/403 — нет прав, 409 — счёт закрыт или изменился, нет ответа — сетевая ошибка.
    /// </summary>
    internal async Task<MoveLinesOutcome> MoveLinesAsync(OrderSummary from, IReadOnlyList<MoveRef> refs, MoveTarget target,
        string? sentLines, CancellationToken ct)
    {
        if (Moves is not { } moves || refs.Count == 0) return new MoveLinesOutcome.Failed();
        if (sentLines is not null && MoveApproval is { } approve && await approve($"#{from.OrderNumber}: {sentLines}") is null)
            return new MoveLinesOutcome.Denied();
        try
        {
            var (a, b) = await moves.MoveLinesAsync(from, refs, target, ct);
            // Чек на экране — тот, откуда ушли строки: в нём остаётся то, что не перенесли.
            if (Taking.Value.TargetOrder?.OrderId == from.OrderId)
            {
                var moved = refs.ToDictionary(r => r.LineId, r => r.Quantity);
                Set(t => t with
                {
                    TargetOrder = a,
                    SentLines = t.SentLines
                        .Select(l => moved.TryGetValue(l.LineId, out var q) ? l with { Quantity = l.Quantity - q } : l)
                        .Where(l => l.Quantity > 1e-9).ToList(),
                });
            }
            // Чек на экране — тот, куда пришли строки: его строки читаются заново.
            else if (Taking.Value.TargetOrder?.OrderId == b.OrderId)
            {
                Set(t => t with { TargetOrder = b });
                await LoadSentLinesAsync(b);
            }
            return new MoveLinesOutcome.Done(a, b);
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return new MoveLinesOutcome.NoAccess();
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.NotFound)
        {
            return new MoveLinesOutcome.Rejected();
        }
        catch (HttpRequestException e) when (e.StatusCode is null)
        {
            _options.OnError?.Invoke(e, "перенос позиций");
            return new MoveLinesOutcome.NetworkError();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "перенос позиций");
            return new MoveLinesOutcome.Failed();
        }
    }

    /// <summary>Объединение счетов: все строки <paramref name="from"/> уходят в <paramref name="into"/>.</summary>
    public async Task<MoveLinesOutcome> MergeBillsAsync(OrderSummary from, OrderSummary into, string intoLabel, CancellationToken ct)
    {
        if (Moves is not { } moves) return new MoveLinesOutcome.Failed();
        IReadOnlyList<TicketLine> lines;
        try { lines = await moves.FetchLinesAsync(from, ct); }
        catch (HttpRequestException e) when (e.StatusCode is null) { return new MoveLinesOutcome.NetworkError(); }
        return await MoveLinesAsync(from, lines.Select(l => new MoveRef(l.LineId, l.Quantity)).ToList(),
            new MoveToBill(into.OrderId, intoLabel), lines.Any(l => l.WorkflowStatus is not null) ? string.Join(", ", lines.Select(l => l.Name)) : null, ct);
    }
}
