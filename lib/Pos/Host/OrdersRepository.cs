using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Sync;

namespace Garvora.Pos.Host;

/// <summary>
/// Заказы точек из списка заказов аккаунта (<c>fetch</c>: облако, а без него — соседняя касса): точки — от
/// <see cref="LocationsOf"/>, заказы — из списка. Не ответил никто — показывается последний сохранённый список
/// (<c>peek</c>). Файл одного заказа читается из бакета заказов, а без облака — у соседей (<see cref="DocReader"/>).
/// Отправка и команды кухне — как у <see cref="OrdersApi"/>.
/// </summary>
public sealed class OrdersRepository : OrdersApi
{
    private readonly IS3Storing _storage;
    private readonly SessionManager _sessions;
    private readonly Func<CancellationToken, Task<string>> _fetch;
    private readonly Func<CancellationToken, Task<(string Text, TimeSpan Age)?>> _peek;

    public OrdersRepository(IS3Storing storage, SessionManager sessions, Func<CancellationToken, Task<string>> fetch,
        Func<CancellationToken, Task<(string Text, TimeSpan Age)?>> peek)
        : base(sessions, sessions.Storage().Http)
    {
        _storage = storage;
        _sessions = sessions;
        _fetch = fetch;
        _peek = peek;
    }

    /// <summary>Точки, заказы которых показываются; null — точки из locations.json владельца.</summary>
    public Func<CancellationToken, Task<IReadOnlyList<LocationInfo>>>? LocationsOf { get; set; }

    /// <summary>Файл заказа у соседней кассы (папка, id заказа); null — соседей нет.</summary>
    public Func<string, string, CancellationToken, Task<string?>>? DocReader { get; set; }

    /// <summary>Возраст показанного списка, если он взят из сохранённого; null — список свежий.</summary>
    public TimeSpan? StaleAge { get; private set; }

    protected override async Task<(IReadOnlyList<LocationInfo>, IReadOnlyList<OrderSummary>)> ReadListAsync(CancellationToken ct)
    {
        IReadOnlyList<LocationInfo> locations = LocationsOf is { } of
            ? await of(ct)
            : (await base.ReadListAsync(ct)).Item1;
        var ids = locations.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        return (locations, OrdersOf(await AggregateAsync(ct)).Where(o => ids.Contains(o.LocationId)).ToList());
    }

    private async Task<string> AggregateAsync(CancellationToken ct)
    {
        try
        {
            var text = await _fetch(ct);
            StaleAge = null;
            return text;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            if (await _peek(ct) is not { } kept) throw;
            StaleAge = kept.Age;
            return kept.Text;
        }
    }

    private static IEnumerable<OrderSummary> OrdersOf(string aggregate) =>
        (JsonNode.Parse(aggregate)?["orders"] as JsonArray ?? []).OfType<JsonObject>().Select(SummaryOf);

    /// <summary>
    /// Заказы точки, изменённые не раньше <paramref name="recent"/> назад (для табло очереди), по свежему списку.
    /// </summary>
    public async Task<IReadOnlyList<OrderSummary>> LoadReadyAsync(string locationId, TimeSpan recent, CancellationToken ct)
    {
        var since = DateTimeOffset.UtcNow - recent;
        return OrdersOf(await AggregateAsync(ct))
            .Where(o => o.LocationId == locationId
                        && (!DateTimeOffset.TryParse(o.UpdatedAt, out var at) || at >= since))
            .ToList();
    }

    /// <summary>Файл заказа <paramref name="orderId"/> из папки точки в бакете заказов.</summary>
    public async Task<OrderFile> FetchOrderDetailsAsync(string folder, string orderId, CancellationToken ct)
    {
        var key = folder.TrimEnd('/') + "/" + orderId + ".json";
        try
        {
            return OrderFile.Parse(await _storage.DownloadTextAsync(_sessions.Brand.OrdersBucket, key, ct));
        }
        catch (Exception e) when (CopyingStorage.IsUnreachable(e) && !ct.IsCancellationRequested && DocReader is not null)
        {
            return OrderFile.Parse(await DocReader(folder, orderId, ct) ?? throw e);
        }
    }
}
