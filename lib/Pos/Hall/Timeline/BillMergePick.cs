using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Hall.Timeline;

public enum BillMergeKind
{
    /// <summary>Забрать позиции другого счёта в текущий.</summary>
    Pull,
    /// <summary>Отдать позиции текущего счёта в другой.</summary>
    Push,
    /// <summary>Пересадить текущий счёт на свободный стол.</summary>
    Move,
    Table = Move,
}

/// <summary>Открытый счёт другого стола: подпись, число позиций и сумма.</summary>
public sealed record BillMergeBill(OrderSummary Order, string Label, int Items, double Amount);

/// <summary>Что можно сделать с текущим счётом: другие открытые счета точки и свободные столы.</summary>
public sealed record BillMergeOptions(OrderSummary Current, string CurrentLabel, IReadOnlyList<BillMergeBill> Bills,
    IReadOnlyList<TableCode> Tables);

/// <summary>Выбор: вид и счёт (для Pull/Push) или стол (для Move).</summary>
public sealed record BillMergeChoice(BillMergeKind Kind, BillMergeBill? Bill, TableCode? Table);

/// <summary>Правила выбора объединения: текст подтверждения, сеть, чей пречек проверить, пара счетов.</summary>
public static class BillMergePick
{
    /// <summary>Счета другого стола и текущие открытые: подписи «стол · #номер», свободные столы — без открытых заказов.</summary>
    public static BillMergeOptions For(OrderSummary current, IReadOnlyList<OrderSummary> open, IReadOnlyList<TableCode> tables)
    {
        string Label(OrderSummary o)
        {
            var table = o.QrCodeName ?? (o.QrCode is { } c ? tables.FirstOrDefault(t => t.Id == c)?.Name ?? c : null);
            return (table is null ? "" : table + " · ") + PosTableFloor.OrderLabel(o.OrderNumber, o.OrderId);
        }
        var bills = open.Where(o => o.OrderId != current.OrderId && o.LocationId == current.LocationId && HallLogic.IsOpenOrderStatus(o.Status))
            .Select(o => new BillMergeBill(o, Label(o), o.ItemIds.Count, o.TotalAmount)).ToList();
        var busy = open.Where(o => HallLogic.IsOpenOrderStatus(o.Status) && o.QrCode is not null).Select(o => o.QrCode!).ToHashSet();
        var free = tables.Where(t => !busy.Contains(t.Id) && (t.LocationId.Length == 0 || t.LocationId == current.LocationId)).ToList();
        return new BillMergeOptions(current, Label(current), bills, free);
    }

    /// <summary>Перенос позиций между счетами идёт через облако; пересадка на стол ждёт и без сети.</summary>
    public static bool NeedsNetwork(BillMergeKind kind) => kind is BillMergeKind.Pull or BillMergeKind.Push;

    /// <summary>Счёт, из которого уходят позиции (его пречек станет неверным); у пересадки — нет.</summary>
    public static OrderSummary? PrecheckTarget(BillMergeOptions o, BillMergeChoice c) => c.Kind switch
    {
        BillMergeKind.Pull => c.Bill?.Order,
        BillMergeKind.Push => c.Bill is null ? null : o.Current,
        _ => null,
    };

    /// <summary>Откуда, куда и подпись счёта, в который сливаются позиции; null — не пара.</summary>
    public static (OrderSummary, OrderSummary, string)? MergePair(BillMergeOptions o, BillMergeChoice c) => c switch
    {
        { Kind: BillMergeKind.Pull, Bill: { } b } => (b.Order, o.Current, o.CurrentLabel),
        { Kind: BillMergeKind.Push, Bill: { } b } => (o.Current, b.Order, b.Label),
        _ => null,
    };

    public static string ConfirmText(PosHallTimelineTexts t, BillMergeOptions o, BillMergeChoice c, Func<double, string> money)
    {
        string F(string s, string k, string v) => PosHallTimelineTexts.Fill(s, k, v);
        return c switch
        {
            { Kind: BillMergeKind.Pull, Bill: { } b } =>
                F(F(F(t.MergePullConfirm, "from", b.Label), "to", o.CurrentLabel), "amount", money(b.Amount + o.Current.TotalAmount)),
            { Kind: BillMergeKind.Push, Bill: { } b } =>
                F(F(F(t.MergePushConfirm, "from", o.CurrentLabel), "to", b.Label), "amount", money(b.Amount + o.Current.TotalAmount)),
            { Table: { } table } => F(F(t.MergeMoveConfirm, "from", o.CurrentLabel), "table", table.Name),
            _ => o.CurrentLabel,
        };
    }
}
