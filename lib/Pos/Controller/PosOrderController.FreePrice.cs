/*
 * Applies operator-set prices: it adds open-amount lines and sets or resets a line's price from a
 * FreePriceVerdict, then logs the verdict's risk events. A ticket line stores only its current
 * price, so a static dictionary keyed by line id remembers the menu price from the first override.
 * PriceLineOf reads that value back as the base price, and a reset removes it. The dictionary is
 * static, so every controller instance shares it.
 */
using System.Collections.Concurrent;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FreePrice;

namespace Garvora.Pos.Controller;

/// <summary>Свободная цена: позиция открытой цены и смена цены новой строки; риск — в журнал.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Цена меню строк, которым поставили свою цену (строка помнит только новую).</summary>
    private static readonly ConcurrentDictionary<string, double> MenuPriceOfOverridden = new(StringComparer.Ordinal);

    /// <summary>Заказ заперт для смены цен: идёт отправка или заказ оплачен/закрыт.</summary>
    public FreePriceOrderState FreePriceOrderState()
    {
        // The lock is taken from a single snapshot of the ticket state.
        var t = Taking.Value;
        // Prices are locked while a submit is in flight, or while the saved order's status is
        // "paid" or "closed"; any other status leaves them open.
        return new FreePriceOrderState(t.Submitting || t.TargetOrder?.Status is "paid" or "closed");
    }

    /// <summary>Право ставить цену без PIN — у тех, кто может одобрять.</summary>
    public FreePriceOperator FreePriceOperatorOf(RolePermissions? permissions, string? sub) =>
        new(sub, permissions?.CanApprove ?? false, permissions?.CanApprove ?? false);

    public string NewFreePriceLineId() => NewLineId();

    /// <summary>Состояние строки для правил свободной цены.</summary>
    public static PriceLineState PriceLineOf(TicketLine line) => new(
        line.LineId,
        line.PriceOverride is not null && MenuPriceOfOverridden.TryGetValue(line.LineId, out var menu) ? menu : line.ItemPrice,
        line.ItemPrice,
        line.Quantity,
        line.PriceOverride is not null,
        line.WorkflowStatus is not null || line.KitchenLocked,
        line.LineDiscount is not null,
        line.SoldByWeight);

    /// <summary>Добавляет позицию открытой цены по одобренному решению; false — решение не даёт.</summary>
    public bool AddOpenAmountLine(FreePriceVerdict verdict, string label, string? comment, string? taxProfile)
    {
        // Refuses a failed verdict, a quantity of zero or less, or a line id already on the
        // ticket, so a repeated verdict cannot add the line twice.
        if (!verdict.Ok || verdict.Qty <= 0 || Taking.Value.Lines.Any(l => l.LineId == verdict.LineId)) return false;
        var t = Taking.Value;
        // The item id is "open-amount", or "open-amount:" plus the tax profile. Menu price and
        // override are the same rounded amount. A guest number is set only when a guest above zero
        // is active.
        var line = new TicketLine
        {
            LineId = verdict.LineId,
            ItemId = taxProfile is null ? "open-amount" : "open-amount:" + taxProfile,
            Name = label,
            Quantity = verdict.Qty,
            ItemPrice = TicketLine.Round(verdict.Price),
            PriceOverride = TicketLine.Round(verdict.Price),
            Note = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
            GuestNo = t.ActiveGuestNo > 0 ? t.ActiveGuestNo : null,
        };
        Set(x => x with { Lines = [.. x.Lines, line] });
        return true;
    }

    /// <summary>Ставит строке цену решения (или возвращает цену меню).</summary>
    public Task<CompResult> SetLinePriceAsync(FreePriceVerdict verdict, ReceiptApproval? approval)
    {
        // The verdict's refusal text is passed back as the failure detail.
        if (!verdict.Ok) return Task.FromResult(new CompResult(CompOutcome.Failed, Detail: verdict.Refusal));
        // The line may have been removed since the verdict was made.
        if (Taking.Value.Lines.FirstOrDefault(l => l.LineId == verdict.LineId) is not { } line)
            return Task.FromResult(new CompResult(CompOutcome.LineGone));
        // On a line that is already overridden, this is the stored menu price. For example, with a
        // menu price of 5 overridden to 7, a new override to 8 still stores 5.
        var menu = PriceLineOf(line).BasePrice;
        if (verdict.Reset)
        {
            // On reset, the stored menu price is dropped and the line gets that price back with no
            // override.
            MenuPriceOfOverridden.TryRemove(line.LineId, out _);
            EditLine(line.LineId, l => l with { ItemPrice = TicketLine.Round(menu), PriceOverride = null });
        }
        else
        {
            // Overwriting keeps the menu price from the first override, because the line above
            // already read it from the dictionary.
            MenuPriceOfOverridden[line.LineId] = menu;
            EditLine(line.LineId, l => l with { ItemPrice = TicketLine.Round(verdict.Price), PriceOverride = TicketLine.Round(verdict.Price) });
        }
        return Task.FromResult(new CompResult(verdict.Reset ? CompOutcome.Removed : CompOutcome.Applied));
    }

    /// <summary>Пишет события риска решения в журнал.</summary>
    public void RecordFreePriceRisk(FreePriceVerdict verdict, string detail, ReceiptApproval? approval, string? note)
    {
        var t = Taking.Value;
        // The location comes from the ticket first, then from the saved order.
        var loc = t.Location?.Id ?? t.TargetOrder?.LocationId ?? "";
        // Records one risk entry per event; a verdict with no events records nothing.
        foreach (var e in verdict.RiskEvents)
            RecordRisk(e.Kind, loc, e.Amount, detail, t.TargetOrder?.OrderId, t.TargetOrder?.OrderNumber.ToString(), e.LineId, approval,
                verdict.Qty, verdict.ReasonCode, string.IsNullOrWhiteSpace(note) ? null : note.Trim());
    }
}
