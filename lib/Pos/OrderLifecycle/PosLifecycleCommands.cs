using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.OrderLifecycle;

/// <summary>
/// Команды жизни заказа на экране продажи: отмена ("cancelOrder"), открытие закрытого заказа ("reopen"), закрытие без
/// оплаты ("completeNoPayment"), журнал рисков ("riskHistory"). Открывать заказы и смотреть журнал может менеджер.
/// </summary>
public static class PosLifecycleCommands
{
    /// <summary>Почему команда выключена.</summary>
    public enum Why
    {
        NoOrder,
        Closed,
        Offline,
        NothingToReopen,
        NotManager,
    }

    private static readonly HashSet<string> Managers = new(StringComparer.OrdinalIgnoreCase) { "owner", "admin", "manager" };

    public static bool IsManagerRole(string? role) => role is not null && Managers.Contains(role);

    /// <summary>Факты "life.*": заказ на экране и закрыт ли он, есть ли строки, сколько заказов можно открыть, менеджер ли.</summary>
    public static PosCommandContext WithFacts(PosCommandContext c, TakingUi ui, int reopenCandidates, bool manager) => c
        .With("life.target", ui.TargetOrder is not null)
        .With("life.closed", ui.TargetOrder is { } o && PosOrderLifecycle.IsClosed(o.Status))
        .With("life.lines", ui.Lines.Count > 0)
        .WithCount("life.reopen", reopenCandidates)
        .With("life.manager", manager);

    /// <summary>Причина, по которой команда выключена; null — можно.</summary>
    public static Why? WhyOff(string id, PosCommandContext c)
    {
        var target = c.Is("life.target");
        switch (id)
        {
            case "cancelOrder":
                if (!target) return c.Is("life.lines") ? null : Why.NoOrder;
                if (c.Is("life.closed")) return Why.Closed;
                return c.Online ? null : Why.Offline;
            case "completeNoPayment":
                if (!target) return Why.NoOrder;
                if (c.Is("life.closed")) return Why.Closed;
                return c.Online ? null : Why.Offline;
            case "reopen":
                if (!c.Is("life.manager")) return Why.NotManager;
                if (!c.Is("life.closed") && c.Count("life.reopen") == 0) return Why.NothingToReopen;
                return c.Online ? null : Why.Offline;
            case "riskHistory":
                if (!c.Is("life.manager")) return Why.NotManager;
                return c.Online ? null : Why.Offline;
            default:
                return null;
        }
    }
}
