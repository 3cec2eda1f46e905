namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Запоминать ли выбор id для следующего чека (задаёт экран по оформлению); null — не запоминать.</summary>
    public Func<string, bool>? ChoiceRemember { get; set; }

    /// <summary>Тип заказа, на который чек переходит сам при выборе стола; null — не переходит (задаёт экран).</summary>
    public Func<string?>? ChoiceAutoTable { get; set; }

    /// <summary>
    /// Стол выбран у нового чека: тип заказа сам переходит на заданный оформлением, прежний запоминается, чтобы
    /// переход можно было отменить. У сохранённого заказа тип не меняется.
    /// </summary>
    private TakingUi AutoTable(TakingUi t)
    {
        if (t.Table is null || t.TargetOrder is not null || ChoiceAutoTable?.Invoke() is not { } to || to == t.OrderType) return t;
        return t with { OrderType = to, OrderTypeAutoFrom = t.OrderTypeAutoFrom ?? t.OrderType };
    }

    /// <summary>Отменяет сам собой сделанный переход типа заказа.</summary>
    public void UndoAutoTable() => Set(t => t.OrderTypeAutoFrom is { } from ? t with { OrderType = from, OrderTypeAutoFrom = null } : t);
}
