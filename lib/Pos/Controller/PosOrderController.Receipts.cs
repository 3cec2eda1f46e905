using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>Что нужно контроллеру для чеков и возвратов.</summary>
public sealed partial class PosControllerServices
{
    /// <summary>Журнал записей в реестр чеков; null — досылки ещё нет.</summary>
    public Func<Garvora.Pos.Money.ReceiptsJournal?> ReceiptsJournal { get; init; } = () => null;
    /// <summary>Недоигранные возвраты на диске.</summary>
    public RefundSagaStore? RefundSagas { get; init; }
    /// <summary>Копия реестра чеков точки; null — реестра нет.</summary>
    public Func<string, CancellationToken, Task<IReceiptsDb?>> ReceiptsDb { get; init; } = (_, _) => Task.FromResult<IReceiptsDb?>(null);
    /// <summary>ККТ через мост; null — ККТ нет.</summary>
    public PosFiscalChannel? Fiscal { get; init; }
}

/// <summary>Чеки точки и возвраты: реестр (облако) → наличные → ККТ, каждый шаг идемпотентен (<see cref="RefundSaga"/>).</summary>
public sealed partial class PosOrderController
{
    private RefundSagaStore Sagas => _services.RefundSagas ?? throw new InvalidOperationException("нет хранилища возвратов");

    /// <summary>Чеки точки из реестра, новые первыми; реестра ещё нет — пустой список.</summary>
    public async Task<IReadOnlyList<Receipt>> LoadReceiptsAsync(string locationId, CancellationToken ct)
    {
        using var db = await _services.ReceiptsDb(locationId, ct);
        return db is null ? [] : ReceiptsClient.ParseReceipts(db, locationId);
    }

    /// <summary>Продажа по номеру чека/заказа или id в реестрах точек <paramref name="locationIds"/> (возврат по чеку
    /// другой точки).</summary>
    public Task<Garvora.Pos.Money.NetworkReturn.NetworkLookupResult> NetworkLookupAsync(IReadOnlyList<string> locationIds, string query, CancellationToken ct) =>
        Garvora.Pos.Money.NetworkReturn.NetworkLookup.SearchAsync(locationIds, query, async (loc, c) => await LoadReceiptsAsync(loc, c), ct);

    /// <summary>История чеков точки из копии реестра; реестра нет — null.</summary>
    public async Task<ReceiptsHistory?> OpenReceiptsHistoryAsync(string locationId, CancellationToken ct) =>
        await _services.ReceiptsDb(locationId, ct) is { } db ? new ReceiptsHistory(db, locationId) : null;

    public Task<IReadOnlyList<RefundSaga>> UnfinishedRefundsAsync(string locationId, CancellationToken ct) =>
        Task.FromResult(_services.RefundSagas?.All(locationId) ?? []);

    /// <summary>Дописывает продажу в реестр (например, онлайн-заказ, у которого чека нет) и отдаёт записанный чек.</summary>
    public async Task<Receipt> RecordBackfillReceiptAsync(RecordReceiptInput input, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N");
        var body = new JsonObject
        {
            ["op"] = "record",
            ["receipt"] = ReceiptsClient.ToJson(new Receipt
            {
                Id = id,
                Type = "sale",
                LocationId = input.LocationId,
                OrderId = input.OrderId,
                OrderNumber = input.OrderNumber,
                Cashier = _services.Staff() is { } me ? new ReceiptCashier(me.Sub, me.Name) : new ReceiptCashier(null, null),
                Audit = input.Audit,
                Items = input.Items.Select((i, n) => new ReceiptItem(n, i.ItemId, i.Name, i.Options, i.Qty, i.UnitPrice, i.LineTotal)).ToList(),
                Subtotal = input.Subtotal,
                ServiceFee = input.ServiceFee,
                Tip = input.Tip,
                Total = input.Total,
                Currency = input.Currency,
                PayMethod = input.PayMethod,
            }),
        };
        var journal = _services.ReceiptsJournal() ?? throw new InvalidOperationException("нет журнала реестра чеков");
        var reply = await journal.SendAsync(id, body, ct) ?? throw new TimeoutException("реестр чеков не ответил");
        return ReceiptsClient.ParseReceipt(reply);
    }

    /// <summary>
    /// Возврат по чеку. full — весь остаток (по реестру и недоигранным возвратам кассы, если чек уже возвращали: <paramref name="wasKnownRefund"/>; реестр
    /// недоступен — <paramref name="qtyByIdx"/>), иначе количества по номерам позиций. Реестр не ответил —
    /// <see cref="RefundUncertainException"/> (сага остаётся), сверх остатка — <see cref="RefundExceedsException"/> (сага выбрасывается).
    /// </summary>
    public async Task<RefundOutcome> RefundReceiptAsync(string locationId, string? shiftId, string saleId,
        IReadOnlyDictionary<int, double> qtyByIdx, bool full, string? reason, ReceiptPayMethod method, OperatorAudit? audit,
        bool? restock, CancellationToken ct, Receipt sale, bool wasKnownRefund, string? creditEmail = null, string? registryLocationId = null)
    {
        IReadOnlyList<Receipt>? basis = full ? [] : null;
        // Реестр не ответил — остаток, который видел кассир: лишнее реестр отклонит, когда возврат дойдёт до него.
        if (full && wasKnownRefund)
            try { basis = ReceiptsMath.WithSagas(await LoadReceiptsAsync(registryLocationId ?? locationId, ct), Sagas.All(locationId)); }
            catch (Exception) when (!ct.IsCancellationRequested) { basis = null; }
        var qty = (basis is null ? qtyByIdx : ReceiptsMath.Remaining(sale, basis))
            .Where(kv => kv.Value > 1e-9).ToDictionary(kv => kv.Key, kv => kv.Value);
        var saga = new RefundSaga
        {
            Id = Guid.NewGuid().ToString("N"),
            LocationId = locationId,
            RegistryLocationId = registryLocationId,
            ShiftId = shiftId,
            SaleId = saleId,
            Sale = sale,
            Qty = qty,
            Full = full,
            Reason = reason,
            Method = method,
            Amount = ReceiptsMath.Round2(sale.Items.Where(i => qty.ContainsKey(i.Idx)).Sum(i => qty[i.Idx] * i.UnitPrice)),
            Restock = restock,
            CreditEmail = string.IsNullOrWhiteSpace(creditEmail) ? null : creditEmail.Trim(),
            Audit = audit,
            CreatedAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
        };
        Sagas.Save(saga);
        return await RunSagaAsync(saga, ct);
    }

    /// <summary>Продолжает недоигранный возврат с того шага, где он встал. automatic — только принятые реестром.</summary>
    public async Task<RefundOutcome?> ResumeRefundAsync(string sagaId, bool automatic, CancellationToken ct)
    {
        if (Sagas.Get(sagaId) is not { } saga || automatic && !saga.RegistryAccepted) return null;
        return await RunSagaAsync(saga, ct);
    }

    /// <summary>Продолжает все принятые реестром возвраты точки; сбой одного не мешает другим.</summary>
    public async Task ResumeAcceptedRefundsAsync(string locationId, CancellationToken ct)
    {
        foreach (var saga in Sagas.All(locationId).Where(s => s.RegistryAccepted))
        {
            try
            {
                await RunSagaAsync(saga, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _options.OnError?.Invoke(e, "продолжение возврата " + saga.Id);
            }
        }
    }

    /// <summary>Выбрасывает возврат, пока реестр его не принял, вместе с его записью, ждущей отправки в реестр;
    /// принятый выбросить нельзя.</summary>
    public async Task<bool> DiscardRefundAsync(string sagaId)
    {
        if (Sagas.Get(sagaId) is not { RegistryAccepted: false } || !Sagas.Delete(sagaId)) return false;
        if (_services.ReceiptsJournal() is { } journal) await journal.DiscardAsync(sagaId);
        return true;
    }

    /// <summary>Строка о чеке ККТ для сообщения кассиру.</summary>
    public string FiscalFlashMessage(FiscalSaleOutcome fiscal) => fiscal.Ok
        ? $"ККТ: чек №{fiscal.Number}"
        : $"ККТ: {fiscal.Error}";

    /// <summary>
    /// Возврат без чека: чек возврата в реестр (ключ — <see cref="NoReceiptRefundRequest.OperationId"/>), затем чек ККТ
    /// с тем же ключом. <paramref name="progress"/> — сделанное прошлой попыткой: сделанные шаги не повторяются.
    /// </summary>
    public async Task<NoReceiptRefundResult> RefundWithoutReceiptAsync(NoReceiptRefundRequest req, NoReceiptProgress? progress, CancellationToken ct)
    {
        var refund = progress?.Refund;
        if (refund is null)
        {
            var body = new JsonObject
            {
                ["op"] = "refund-free",
                ["refundId"] = req.OperationId,
                ["locationId"] = req.LocationId,
                ["shiftId"] = req.ShiftId,
                ["items"] = ReceiptsClient.ToJson(req.Items),
                ["currency"] = req.Currency,
                ["payMethod"] = ReceiptsClient.ToJson(req.Method),
                ["restock"] = req.Restock,
                ["reason"] = req.Reason,
                ["audit"] = ReceiptsClient.ToJson(req.Audit),
            };
            var reply = _services.ReceiptsJournal() is { } journal ? await journal.SendAsync(req.OperationId, body, ct) : null;
            refund = reply is null ? throw new RefundUncertainException("реестр чеков не ответил") : ReceiptsClient.ParseReceipt(reply);
        }
        var fiscalDone = progress?.FiscalDone ?? false;
        FiscalSaleOutcome? fiscal = null;
        if (!fiscalDone && _services.Fiscal is { } channel)
        {
            try
            {
                fiscal = await channel.SaleAsync(req.LocationId, FiscalBody(refund, req.OperationId, req.Method), ct);
                fiscalDone = fiscal.Ok;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _options.OnError?.Invoke(e, "чек возврата без чека на ККТ");
            }
        }
        // Деньги выдаются из ящика по записанному в реестр чеку возврата.
        return new NoReceiptRefundResult(new NoReceiptProgress(refund, true, fiscalDone), fiscal);
    }

    /// <summary>Коды товаров меню точки (штрихкод, код кассы) → id товара: для скана в возврате без чека.</summary>
    public async Task<IReadOnlyDictionary<string, string>> RefundInventoryIndexAsync(CancellationToken ct)
    {
        var menu = _menu;
        if (menu is null && _services.HomeLocationId() is { } home)
            menu = await _services.Menu.LoadAsync(home, ct);
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in menu?.Categories.SelectMany(c => c.Items) ?? [])
        {
            if (!string.IsNullOrWhiteSpace(item.Barcode)) index.TryAdd(item.Barcode, item.Id);
            if (!string.IsNullOrWhiteSpace(item.PosCode)) index.TryAdd(item.PosCode, item.Id);
        }
        return index;
    }

    private async Task<RefundOutcome> RunSagaAsync(RefundSaga saga, CancellationToken ct)
    {
        if (saga.Registry != RefundStep.Done)
        {
            saga = Step(saga with { Registry = RefundStep.Acting });
            string? reply;
            try
            {
                reply = _services.ReceiptsJournal() is { } journal
                    ? await journal.SendAsync(saga.Id, RegistryBody(saga), ct)
                    : null;
            }
            catch (ReceiptsRejectedException e) when (e.Conflict)
            {
                // Реестр возврат не принял — сагу можно выбросить.
                Sagas.Delete(saga.Id);
                throw new RefundExceedsException(e.Message);
            }
            catch (ReceiptsRejectedException)
            {
                Step(saga with { Registry = RefundStep.Failed });
                throw;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Step(saga with { Registry = RefundStep.Unknown });
                throw new RefundUncertainException("реестр чеков: " + e.Message, e);
            }
            if (reply is null)
            {
                Step(saga with { Registry = RefundStep.Unknown });
                throw new RefundUncertainException("реестр чеков не ответил");
            }
            saga = Step(saga with
            {
                Registry = RefundStep.Done,
                Refund = ReceiptsClient.ParseReceipt(reply),
                Cash = saga.Method == ReceiptPayMethod.Cash ? RefundStep.CashOut : RefundStep.NA,
            });
        }
        // Наличные выдаются из ящика по принятому реестром чеку возврата.
        if (saga.Cash is RefundStep.CashOut or RefundStep.Acting)
            saga = Step(saga with { Cash = RefundStep.Done });

        FiscalSaleOutcome? fiscal = null;
        if (saga.Fiscal != RefundStep.Done)
        {
            if (_services.Fiscal is not { } channel)
            {
                saga = Step(saga with { Fiscal = RefundStep.Failed });
            }
            else
            {
                saga = Step(saga with { Fiscal = RefundStep.Acting });
                try
                {
                    fiscal = await channel.SaleAsync(saga.LocationId, FiscalBody(saga), ct);
                    saga = Step(fiscal.Ok
                        ? saga with { Fiscal = RefundStep.Done, FiscalNumber = fiscal.Number }
                        : saga with { Fiscal = RefundStep.Failed });
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _options.OnError?.Invoke(e, "чек возврата на ККТ");
                    saga = Step(saga with { Fiscal = RefundStep.Unknown });
                }
            }
        }
        if (saga.Finished) Sagas.Delete(saga.Id);
        return new RefundOutcome(saga.Refund!, fiscal, !saga.Finished);
    }

    private RefundSaga Step(RefundSaga saga)
    {
        Sagas.Save(saga);
        return saga;
    }

    /// <summary>Запись возврата в реестр: ключ — id саги, повтор того же ключа реестр не выполняет второй раз.</summary>
    private static JsonObject RegistryBody(RefundSaga saga) => new()
    {
        ["op"] = "refund",
        ["refundId"] = saga.Id,
        ["locationId"] = saga.RegistryLocationId ?? saga.LocationId,
        ["shiftId"] = saga.ShiftId,
        ["saleId"] = saga.SaleId,
        ["items"] = new JsonArray(saga.Qty.Select(kv => (JsonNode)new JsonObject { ["idx"] = kv.Key, ["qty"] = kv.Value }).ToArray()),
        ["reason"] = saga.Reason,
        ["payMethod"] = ReceiptsClient.ToJson(saga.Method),
        ["restock"] = saga.Restock,
        ["creditEmail"] = saga.CreditEmail,
        ["audit"] = ReceiptsClient.ToJson(saga.Audit),
    };

    /// <summary>Чек возврата для ККТ: ключ операции — id саги (мост не пробивает его дважды).</summary>
    private static JsonObject FiscalBody(RefundSaga saga) => FiscalBody(saga.Refund!, saga.Id, saga.Method);

    private static JsonObject FiscalBody(Receipt refund, string operationId, ReceiptPayMethod method)
    {
        return new JsonObject
        {
            ["operation"] = "refund",
            ["operationId"] = operationId,
            ["receiptId"] = refund.Id,
            ["items"] = new JsonArray(refund.Items.Select(i => (JsonNode)new JsonObject
            {
                ["name"] = i.Name,
                ["qty"] = i.Qty,
                ["price"] = i.UnitPrice,
                ["sum"] = Math.Abs(i.LineTotal),
            }).ToArray()),
            ["total"] = Math.Abs(refund.Total),
            ["payMethod"] = ReceiptsClient.ToJson(method),
        };
    }
}
