using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Money.Comp;

/// <summary>
/// Команды угощения строки ("compItem") и питания персонала ("staffMealOrder"): факты чека для них и почему команда
/// выключена.
/// </summary>
public static class PosCompCommands
{
    /// <summary>Почему команда выключена.</summary>
    public enum Why
    {
        NoLine,
        NeedsNetwork,
        Paid,
        Delivery,
        Unsent,
    }

    /// <summary>Факты "comp.*": выбранная строка (годна ли, отправлена ли), чек, оплачен ли и выдан ли заказ.</summary>
    public static PosCommandContext WithFacts(PosCommandContext c, TakingUi ui, TicketLine? selected)
    {
        var order = ui.TargetOrder;
        return c
            .With("comp.line", selected is not null && PosLineComp.Eligible(selected))
            .With("comp.sent", selected is not null && ui.SentLines.Any(l => l.LineId == selected.LineId))
            .With("comp.any", ui.Lines.Count > 0 || ui.SentLines.Count > 0)
            .With("comp.unsent", order is not null && ui.Lines.Count > 0)
            .With("comp.paid", order is { Status: "paid" or "closed" })
            .With("comp.delivered", order is { HandedOver: true });
    }

    /// <summary>Причина, по которой команда выключена; null — можно.</summary>
    public static Why? WhyOff(string id, PosCommandContext c)
    {
        if (id == "compItem")
        {
            if (!c.Is("comp.line")) return Why.NoLine;
            if (!c.Is("comp.sent")) return null;
        }
        else if (!c.Is("comp.any")) return Why.NoLine;
        if (c.Is("comp.paid")) return Why.Paid;
        if (c.Is("comp.delivered")) return Why.Delivery;
        if (!c.Online) return Why.NeedsNetwork;
        if (id == "staffMealOrder" && c.Is("comp.unsent")) return Why.Unsent;
        return null;
    }
}
