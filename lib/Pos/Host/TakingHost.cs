using Garvora.Core.Models;
using Garvora.Pos.Controller;
using Garvora.Pos.Scan;

namespace Garvora.Pos.Host;

/// <summary>Чем кончилось сохранение счёта.</summary>
public enum BillSaveKind
{
    /// <summary>Счёт сохранён и остался открытым на экране.</summary>
    Saved,
    /// <summary>Чек отправлен целиком (на кухню), экран начал новый.</summary>
    Submitted,
    /// <summary>Облако недоступно: сохранение ждёт в очереди.</summary>
    Queued,
    Failed,
}

public sealed record BillSave(BillSaveKind Kind, OrderSummary? Bill);

/// <summary>
/// Связь экрана приёма заказа с остальной кассой: новый чек, открытие заказа, скан в чек, сохранение и парковка
/// счёта. Правила чека — в <see cref="PosOrderController"/>.
/// </summary>
public sealed partial class TakingHost
{
    private readonly PosOrderController _ctl;
    private readonly Func<bool> _checkoutBusy;
    private readonly Func<IReadOnlyList<OrderSummary>> _orders;
    private readonly Func<string, string> _folderOf;
    private readonly Action<string, string>? _acceptChecks;

    public TakingHost(PosOrderController controller, Func<bool> checkoutBusy,
        Func<IReadOnlyList<OrderSummary>> orderMonitorItems, Func<string, string> orderNumberAt,
        Action<string, string>? acceptChecks)
    {
        _ctl = controller;
        _checkoutBusy = checkoutBusy;
        _orders = orderMonitorItems;
        _folderOf = orderNumberAt;
        _acceptChecks = acceptChecks;
    }

    /// <summary>Новый чек в точке текущего; во время оплаты чек не меняется.</summary>
    public void NewTicket()
    {
        if (_checkoutBusy()) return;
        _ctl.StartNewOrder(location: _ctl.Taking.Value.Location?.Id);
    }

    /// <summary>Новый чек за столом.</summary>
    public void StartOrderAt(Garvora.Orders.Hall.TableCode table, string locationId)
    {
        if (_checkoutBusy()) return;
        _ctl.StartNewOrder(table, locationId);
    }

    /// <summary>Открывает сохранённый заказ для дополнения.</summary>
    public void OpenOrder(OrderSummary order)
    {
        if (_checkoutBusy()) return;
        _ctl.StartAddItems(order);
    }

    /// <summary>Скан кода счёта с пречека: открытый заказ точки с этим номером; null — коды счетов не ищутся.</summary>
    public Func<OrderSummary, Task<ScanFeedback>>? BillScanned { get; set; }

    /// <summary>Выдача оплаченного заказа: касса оплаты отмечает его выданным в папке его точки.</summary>
    public void HandOverAfterPay(OrderSummary order) => _acceptChecks?.Invoke(order.OrderId, _folderOf(order.LocationId));

    /// <summary>
    /// Скан в чек: сначала его берёт открытое окно, которое ждёт скан (серийный номер, SKU); иначе ищется товар по
    /// штрихкоду или коду. Товар с выбором открывает окно опций. Неизвестный код возвращается в ответе.
    /// </summary>
    public async Task<ScanFeedback> HandleScanAsync(string code, CancellationToken ct)
    {
        await _ctl.WarmSkusAsync().WaitAsync(ct);
        if (_ctl.ScanIntercept is { } intercept && intercept(code) is { } taken)
            return taken;
        var t = _ctl.Taking.Value;
        var en = t.Locale.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        if (!t.Active || _checkoutBusy())
            return new ScanFeedback(en ? "No open ticket" : "Нет открытого чека", ScanTone.Warning);
        if (BillScanned is { } billScanned
            && _orders().FirstOrDefault(o => o.OrderId == code && Garvora.Orders.Hall.HallLogic.IsOpenOrderStatus(o.Status)) is { } bill)
            return await billScanned(bill);
        var bySku = _ctl.SkuByCode(code);
        if ((bySku?.Item ?? _ctl.ItemByCode(code)) is not { } item)
            return new ScanFeedback((en ? "Unknown code " : "Неизвестный код ") + code, ScanTone.Warning, false, code);
        // Стоп с кассы отмечен в меню экрана (до перечитывания меню) — проверяется его товар, и по штрихкоду его SKU.
        if (TakingScreen.IsDisabled(t.Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == item.Id) ?? item))
            return new ScanFeedback(item.Name + (en ? ": stopped" : ": в стопе"), ScanTone.Warning);
        if (bySku is { } sku)
        {
            _ctl.AddLine(sku.Item, new Dictionary<string, string>(), [], 1, false, null, true,
                new Controller.ScanSku(sku.Sku.Id, sku.Sku.Label.Length > 0 ? sku.Sku.Label : null, sku.Sku.Price));
            return new ScanFeedback(sku.Item.Name + " · " + sku.Sku.Label, ScanTone.Ok, true);
        }
        _ctl.OpenItemOptions(item);
        return new ScanFeedback(item.Name, ScanTone.Ok, TakingScreen.IsPlain(item));
    }

    /// <summary>Сохраняет счёт и оставляет его открытым на экране; новые строки уходят на кухню.</summary>
    public async Task<BillSave> SaveBillAsync(CancellationToken ct)
    {
        var saved = await _ctl.SaveAsync(ct, sendKitchen: true, keepOpen: true);
        return saved is null ? new BillSave(BillSaveKind.Failed, null) : new BillSave(BillSaveKind.Saved, saved);
    }

    /// <summary>Откладывает чек открытым счётом и начинает новый.</summary>
    public async Task<SubmitResult> ParkAsync(CancellationToken ct) =>
        await _ctl.SaveAsync(ct, sendKitchen: false, keepOpen: false) is { } saved
            ? new SubmitResult(saved.OrderId, false) : SubmitResult.None;
}
