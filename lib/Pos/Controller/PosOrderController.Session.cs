using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Orders.State;
using Garvora.Orders.Hall;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    private PinOperator? _activeOperator;

    /// <summary>Оператор по PIN: заказы отправляются от его имени; null — от имени вошедшего сотрудника.</summary>
    public void SetActiveOperator(PinOperator? op) => _activeOperator = op;

    private StaffIdentity? OperatorStaff() =>
        _activeOperator is { } op ? new StaffIdentity { Sub = op.Sub, Name = op.Name, Role = op.Role } : null;

    /// <summary>Коды столов всех точек, прочитанные заранее: столы точки текущего чека берутся из них, пока своих нет.</summary>
    public void SetTableCodes(IReadOnlyList<TableCode> codes)
    {
        Set(t => t.Location is { } l && t.AvailableTables.Count == 0
            ? t with { AvailableTables = codes.Where(c => c.LocationId == l.Id).ToList() }
            : t);
    }

    /// <summary>Контроллер больше не слушает список заказов.</summary>
    public ValueTask DisposeAsync()
    {
        _services.Orders.Changed -= OnOrdersChanged;
        return ValueTask.CompletedTask;
    }

    /// <summary>Файлы заказов в бакете (журнал кассы заказа); null — касса без них.</summary>
    public OrderActionsRepository? OrderFiles { get; set; }

    /// <summary>Запись в журнал кассы заказа (возврат, выдача) с полями заказа; без файлов заказов — неуспех.</summary>
    public Task<OrderActionResult> AppendPosLogAsync(string folder, string orderId, JsonObject entry, JsonObject? fields,
        CancellationToken ct) =>
        OrderFiles is { } files
            ? files.AppendPosLogAsync(folder, orderId, entry, fields, ct)
            : Task.FromResult(new OrderActionResult(false, "нет файлов заказов"));

    /// <summary>Перечитывает меню, вид, столы точки чека и матрицы SKU; ответ — меню прочиталось.</summary>
    public async Task<bool> RefreshDataAsync(CancellationToken ct)
    {
        if (Taking.Value.Location?.Id is not { Length: > 0 } id) return false;
        ct.ThrowIfCancellationRequested();
        await LoadMenuAsync(id);
        await LoadViewAsync(id);
        if (_services.Tables is { } load) await LoadTablesAsync(load, id);
        _productsLoad = null;
        await WarmProducts();
        return !Taking.Value.MenuLoadFailed;
    }
}
