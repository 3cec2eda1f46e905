using Garvora.Pos.Catalog;

namespace Garvora.Pos.Taking;

/// <summary>Почему команда экрана выключена.</summary>
public enum PosCommandWhyKind
{
    /// <summary>Причина не известна экрану.</summary>
    None,
    ShiftClosed,
    /// <summary>Смена занята (идёт операция со сменой) или чек отправляется.</summary>
    Busy,
    /// <summary>В чеке нет строк.</summary>
    NoLines,
    /// <summary>Нужен сохранённый заказ.</summary>
    NoOrder,
    /// <summary>В заказе нет отправленных строк.</summary>
    NoSent,
    Offline,
    /// <summary>Платить нечего.</summary>
    NotPayable,
    WriteoffBlocked,
    QrNoProviders,
}

/// <summary>Причина, по которой команда выключена, из признаков контекста (те же, что у <see cref="PosScreenCommands.State"/>).</summary>
public static class PosCommandWhy
{
    private static readonly HashSet<string> Shift = new(StringComparer.Ordinal) { "xReport", "cashIn", "cashOut", "cashDrop", "closeCashShift" };
    private static readonly HashSet<string> Online = new(StringComparer.Ordinal) { "refreshPosData", "refundQuick", "moveLines", "reseat" };
    private static readonly HashSet<string> NeedsOrder = new(StringComparer.Ordinal) { "moveLines", "repeatRound", "reseat" };
    private static readonly HashSet<string> NeedsDue = new(StringComparer.Ordinal) { "discount", "giftCardRedeem", "debtTender", "mixedTender" };

    public static PosCommandWhyKind Of(string id, PosCommandContext c)
    {
        if (Shift.Contains(id)) return !c.ShiftOpen ? PosCommandWhyKind.ShiftClosed : c.ShiftBusy ? PosCommandWhyKind.Busy : PosCommandWhyKind.None;
        if (id == "posWriteoff" && c.Is("ticket.target")) return PosCommandWhyKind.WriteoffBlocked;
        if (id == "qrPay" && !c.Is("qr.providers")) return PosCommandWhyKind.QrNoProviders;
        if (c.Is("ticket.submitting")) return PosCommandWhyKind.Busy;
        if (Online.Contains(id) && !c.Online) return PosCommandWhyKind.Offline;
        if (NeedsOrder.Contains(id))
            return !c.Is("ticket.target") ? PosCommandWhyKind.NoOrder
                : c.Count("ticket.sent") == 0 ? PosCommandWhyKind.NoSent : PosCommandWhyKind.None;
        if (NeedsDue.Contains(id) && !c.Is("ticket.payable")) return PosCommandWhyKind.NotPayable;
        if (c.Count("ticket.lines") == 0 && !c.Is("ticket.target")) return PosCommandWhyKind.NoLines;
        return PosCommandWhyKind.None;
    }
}
