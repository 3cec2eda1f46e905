using Garvora.Orders.Taking;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Чужой счёт на общем терминале: чей он, доступ к нему и PIN старшего.</summary>
public sealed partial class PosOrderController
{
    private readonly HashSet<string> _foreignGranted = new(StringComparer.Ordinal);
    private readonly HashSet<string> _foreignRefused = new(StringComparer.Ordinal);

    /// <summary>Кто сейчас за кассой и вправе ли он одобрять (экран читает при каждом вопросе).</summary>
    public Func<(PosForeignApproach Who, bool CanApprove)>? ForeignContext { get; set; }

    /// <summary>Показывает отказ менять чужой счёт; аргумент — официант счёта.</summary>
    public Action<string?>? ForeignRefusedFlash { get; set; }

    private (PosForeignApproach Who, bool CanApprove) ForeignNow =>
        ForeignContext?.Invoke() ?? (new PosForeignApproach(null, false), false);

    /// <summary>Чей открытый счёт чека.</summary>
    public PosForeignVerdict ForeignVerdict =>
        Taking.Value is { TargetOrder: { } order } t
            ? PosForeignTable.Verdict(t.View.MenuExtras.SharedTerminal.On, order.WaiterSub, ForeignNow.Who)
            : PosForeignVerdict.None;

    /// <summary>Ключ вопроса о чужом счёте: заказ и кто подходит; "" — чужого счёта нет.</summary>
    public string ForeignKey =>
        ForeignVerdict == PosForeignVerdict.None ? "" : Taking.Value.TargetOrder!.OrderId + "|" + ForeignNow.Who.Sub;

    /// <summary>Доступ к чужому счёту для того, кто сейчас за кассой.</summary>
    public PosForeignAccess ForeignAccess
    {
        get
        {
            var key = ForeignKey;
            lock (_gate)
                return PosForeignTable.Access(ForeignVerdict, _foreignGranted.Contains(key), _foreignRefused.Contains(key),
                    ForeignNow.CanApprove);
        }
    }

    /// <summary>
    /// Ответ на PIN старшего по ключу: одобрение открывает счёт этому кассиру, отказ закрывает его до нового вопроса
    /// (и показывает отказ). <paramref name="operatorName"/> — кто просил (для экрана; контроллер его не хранит).
    /// </summary>
    public void ForeignAnswered(string key, ReceiptApproval? approval, string? operatorName)
    {
        if (key.Length == 0) return;
        lock (_gate)
        {
            if (approval is null)
            {
                _foreignRefused.Add(key);
                _foreignGranted.Remove(key);
            }
            else
            {
                _foreignGranted.Add(key);
                _foreignRefused.Remove(key);
            }
        }
        if (approval is null) ForeignRefusedFlash?.Invoke(Taking.Value.TargetOrder?.WaiterName);
    }

    /// <summary>Чужой счёт закрыт для правок: показывает отказ и говорит true.</summary>
    private bool ForeignBlocked()
    {
        if (ForeignAccess is PosForeignAccess.Open) return false;
        ForeignRefusedFlash?.Invoke(Taking.Value.TargetOrder?.WaiterName);
        return true;
    }
}
