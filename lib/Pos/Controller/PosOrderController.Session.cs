using Garvora.Core.Models;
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
}
