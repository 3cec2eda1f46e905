using Garvora.Pos.Controller;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.OrderLifecycle;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Команды экрана приёма заказа и когда они доступны. Команды кассы (смена, чеки, чек на экране) решаются здесь по
/// признакам контекста и чека (<see cref="WithTicket"/>); команду обработчика (<see cref="PosCommandHandler"/>) экран
/// предлагает, а обработчик сам отказывает, когда выполнить её нельзя (холд карты выключают его факты «preauth.*»).
/// </summary>
public static class PosScreenCommands
{
    private static readonly HashSet<string> Shift = new(StringComparer.Ordinal) { "xReport", "cashIn", "cashOut", "cashDrop", "closeCashShift" };

    private static readonly HashSet<string> Always = new(StringComparer.Ordinal)
    {
        "switchCashier", "hardware", "offlineQueueStatus", "code", "receiptsHistory", "lastReceipt", "receiptSend",
        "giftCardSale", "debtRepay", "reservationsOpen", "onlineOrdersOpen", "customerLookup", "customerLast", "posWriteoff",
        "cashDrawerOpen",
    };

    /// <summary>Команды, которые решает сама касса.</summary>
    private static readonly HashSet<string> Own = new(StringComparer.Ordinal)
    {
        "newOrder", "parkTicket", "clearTicket", "discount", "qtyMultiplier", "precheck", "moveLines", "repeatRound",
        "reseat", "readyQueue", "refreshPosData", "refundQuick", "giftCardRedeem", "debtTender", "mixedTender",
    };

    /// <summary>Любая команда с именем: своя или обработчика.</summary>
    public static bool IsSupported(string id) => id.Length > 0;

    /// <summary>Контекст с признаками чека: строки, отправленные строки, сохранённый заказ, черновик, отправка, режим.</summary>
    public static PosCommandContext WithTicket(PosCommandContext ctx, TakingUi ui, PosServiceMode mode) => ctx
        .WithCount("ticket.lines", ui.Lines.Count)
        .WithCount("ticket.sent", ui.SentLines.Count)
        .With("ticket.target", ui.TargetOrder is not null)
        .With("ticket.draft", ui.DraftMode)
        .With("ticket.submitting", ui.Submitting)
        .With("ticket.payable", ui.Total > 0)
        .With("service.table", mode == PosServiceMode.Table);

    /// <summary>Команды зоны экрана по порядку раскладки с их состоянием; команды, которых на экране нет, пропускаются.</summary>
    public static IReadOnlyList<PosCommandState> Zone(PosScreenView screen, string zone, PosCommandContext c) =>
        [.. screen.Zone(zone).Where(IsSupported).Select(id => State(id, c)).OfType<PosCommandState>()];

    /// <summary>Состояние команды; null — команды на этом экране нет (выключена настройкой экрана).</summary>
    public static PosCommandState? State(string id, PosCommandContext c)
    {
        var lines = c.Count("ticket.lines");
        var target = c.Is("ticket.target");
        var busy = c.Is("ticket.submitting");
        if (Shift.Contains(id)) return new PosCommandState(id, c.ShiftOpen && !c.ShiftBusy);
        if (Always.Contains(id)) return new PosCommandState(id, true, id == "onlineOrdersOpen" ? c.HandoffCount : 0);
        if (id is "compItem" or "staffMealOrder" && c.Is("comp.screen")) return new PosCommandState(id, PosCompCommands.WhyOff(id, c) is null);
        if (id is "cancelOrder" or "reopen" or "completeNoPayment" or "riskHistory" && c.Is("life.screen"))
            return new PosCommandState(id, PosLifecycleCommands.WhyOff(id, c) is null);
        if (id == "barPreauth") return new PosCommandState(id, c.Is("preauth.tab") && c.Is("preauth.terminal"));
        if (!Own.Contains(id)) return new PosCommandState(id, true);
        return id switch
        {
            "newOrder" => new(id, !busy && (lines > 0 || target)),
            "parkTicket" => new(id, c.CanSubmit && lines > 0),
            "clearTicket" => c.DiscardOption ? new(id, !busy && lines > 0) : null,
            "discount" => c.Taking ? new(id, !busy && c.Is("ticket.payable")) : null,
            "qtyMultiplier" => c.Taking ? new(id, !busy) : null,
            "precheck" => new(id, !busy && (lines > 0 || target)),
            "moveLines" => c.MoveLinesOption ? new(id, target && c.Count("ticket.sent") > 0 && c.Online) : null,
            "repeatRound" => new(id, !busy && target && c.Count("ticket.sent") > 0),
            "reseat" => c.Is("service.table") ? new(id, target && c.CanHallAdmin && c.Online) : null,
            "readyQueue" => new(id, c.HandoffCount > 0, c.HandoffCount),
            "refreshPosData" or "refundQuick" => new(id, c.Online),
            "giftCardRedeem" or "debtTender" or "mixedTender" => c.Checkout ? new(id, c.Is("ticket.payable")) : null,
            _ => new(id, true),
        };
    }
}
