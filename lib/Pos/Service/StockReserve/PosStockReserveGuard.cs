namespace Garvora.Pos.Service.StockReserve;

/// <summary>
/// Резервы у оплаты: выданные в чек резервы (связи) и проверка перед оплатой — продажа не должна съесть товар,
/// отложенный клиенту. Связанный резерв при оплате закрывается (fulfil). Ошибки сети оплату не держат.
/// </summary>
public sealed class PosStockReserveGuard(PosStockReserveClient client, Func<CancellationToken, Task<string?>> ownerId,
    Action<string, Exception?> warn)
{
    private readonly object _gate = new();
    private readonly List<PosReserveLink> _links = [];

    public PosStockReserveClient Client { get; } = client;

    /// <summary>Связи изменились (с любого потока).</summary>
    public event Action? LinksChanged;

    public bool IsLinked(string reservationId)
    {
        lock (_gate) return _links.Any(l => l.Id == reservationId);
    }

    public void Link(PosReserveLink link)
    {
        lock (_gate)
        {
            if (_links.Any(l => l.Id == link.Id)) return;
            _links.Add(link);
        }
        LinksChanged?.Invoke();
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (_links.Count == 0) return;
            _links.Clear();
        }
        LinksChanged?.Invoke();
    }

    /// <summary>
    /// Перед оплатой: строка, которой не хватает свободного остатка точки, пока на точке лежит резерв этого товара, —
    /// вопрос «выдаёте резерв клиенту?» (да — резерв связывается с чеком); не хватает и выдавать нечего — предупреждение,
    /// оплата стоит. False — не оплачивать.
    /// </summary>
    public async Task<bool> GuardAsync(string locationId, IReadOnlyList<PosReserveGuardLine> lines, string? orderId, PosReserveGuardUi ui,
        PosStockReserveTexts t, Func<double, string> qty, Func<string, string> day, CancellationToken ct)
    {
        string owner;
        IReadOnlyList<PosReservation> here;
        try
        {
            owner = await ownerId(ct) ?? "";
            here = (await Client.ListAsync(owner, locationId, null, ct))
                .Where(r => string.Equals(r.AtLocationId, locationId, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            warn("проверка резервов перед оплатой", ex);
            return true;
        }
        foreach (var sku in lines.Select(l => l.Sku).Distinct(StringComparer.Ordinal))
        {
            var reserved = here.Where(r => r.Sku == sku && !IsLinked(r.Id)).ToList();
            if (reserved.Count == 0) continue;
            var want = lines.Where(l => l.Sku == sku).Sum(l => l.Quantity);
            PosLocationQty? stock;
            try
            {
                stock = (await Client.AvailabilityAsync(owner, sku, ct)).Locations
                    .FirstOrDefault(l => string.Equals(l.LocationId, locationId, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                warn("наличие перед оплатой", ex);
                continue;
            }
            var free = stock is null ? 0 : PosStockReserve.AvailableQty(stock);
            if (want <= free + 1e-9) continue;
            var name = lines.First(l => l.Sku == sku).Name;
            var r = reserved.FirstOrDefault(x => x.Qty + free + 1e-9 >= want);
            if (r is null)
            {
                await ui.Alert(t.GuardTitle, PosStockReserve.Fill(t.GuardShort, ("item", name), ("qty", qty(free))));
                return false;
            }
            if (!await ui.Confirm(t.GuardTitle, PosStockReserve.Fill(t.GuardAsk, ("item", name), ("qty", qty(r.Qty)),
                    ("name", r.CustomerName), ("date", day(r.Until))), t.HandOver, t.Close))
                return false;
            Link(new PosReserveLink(r.Id, r.AtLocationId, r.Sku, r.CustomerName));
        }
        return true;
    }

    /// <summary>Чек оплачен: связанные резервы этих товаров на точке закрываются. False — какой-то не закрылся.</summary>
    public async Task<bool> OnPaidAsync(string locationId, IReadOnlySet<string> skus, CancellationToken ct)
    {
        List<PosReserveLink> done;
        lock (_gate) done = _links.Where(l => skus.Contains(l.Sku)).ToList();
        var ok = true;
        var owner = await ownerId(ct) ?? "";
        foreach (var l in done)
        {
            try
            {
                await Client.ActionAsync(owner, locationId, l.Id, l.AtLocationId, "fulfil", ct);
                lock (_gate) _links.Remove(l);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                warn("резерв не закрыт после оплаты", ex);
                ok = false;
            }
        }
        if (done.Count > 0) LinksChanged?.Invoke();
        return ok;
    }
}
