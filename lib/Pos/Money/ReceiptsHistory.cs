namespace Garvora.Pos.Money;

/// <summary>Строка выборки истории: чек и сколько его уже вернули (у продажи).</summary>
public sealed record ReceiptsPageRow(Receipt Receipt, RefundState Refund);

/// <summary>Выборка истории чеков по фильтру, новые первыми.</summary>
public sealed record ReceiptsPage(IReadOnlyList<ReceiptsPageRow> Items);

/// <summary>Что осталось вернуть по продаже (по позициям) и её возвраты.</summary>
public sealed record ReceiptRefundContext(Receipt Sale, IReadOnlyDictionary<int, double> Remaining, IReadOnlyList<Receipt> Refunds);

/// <summary>
/// История чеков точки из копии реестра: чек по id, продажа заказа, последняя продажа смены, выборка по фильтру,
/// остатки к возврату. Открывается на одно дело и закрывается (<see cref="IDisposable"/>).
/// </summary>
public sealed class ReceiptsHistory : IDisposable
{
    private readonly IReceiptsDb _db;
    private readonly IReadOnlyList<Receipt> _all;

    public ReceiptsHistory(IReceiptsDb db, string locationId)
    {
        _db = db;
        try
        {
            _all = ReceiptsClient.ParseReceipts(db, locationId);
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    public Receipt? Details(string id) => _all.FirstOrDefault(r => r.Id == id);

    /// <summary>Последняя продажа заказа.</summary>
    public Receipt? SaleOfOrder(string orderId) =>
        _all.FirstOrDefault(r => r.Type == "sale" && string.Equals(r.OrderId, orderId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Последняя продажа смены; без смены — последняя продажа точки.</summary>
    public Receipt? LastOfShift(string? shiftId) =>
        _all.FirstOrDefault(r => r.Type == "sale" && (shiftId is null || r.ShiftId == shiftId));

    public ReceiptsPage QueryPage(ReceiptFilter filter) => new(ReceiptSearch.Filter(_all, filter)
        .Select(r => new ReceiptsPageRow(r, r.Type == "sale" ? ReceiptsMath.RefundStateOf(r, _all) : RefundState.None))
        .ToList());

    /// <summary>Остатки продажи к возврату; не продажа или нет такого чека — null.</summary>
    public ReceiptRefundContext? RefundContext(string saleId) => Details(saleId) is { Type: "sale" } sale
        ? new ReceiptRefundContext(sale, ReceiptsMath.Remaining(sale, _all),
            _all.Where(r => r.Type == "refund" && r.OriginalReceiptId == sale.Id).ToList())
        : null;

    public void Dispose() => _db.Dispose();
}
