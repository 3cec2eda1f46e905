using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking.Reorder;

/// <summary>«Ещё раз на кухню»: вторая копия сохранённого заказа на кухню — когда можно и нужен ли PIN.</summary>
public static class PosKitchenReprint
{
    public enum Why
    {
        /// <summary>Можно.</summary>
        None,
        /// <summary>На экране нет сохранённого заказа.</summary>
        NoOrder,
        /// <summary>Заказ сохранён, но на кухню из него ещё ничего не ушло.</summary>
        NotSent,
        /// <summary>Заказ ждёт оплаты: кухня получит его после оплаты.</summary>
        NotPaid,
    }

    public static Why WhyOff(TakingUi ui) =>
        ui.TargetOrder is not { } order ? Why.NoOrder
        : order.Status is "awaiting_payment" or "pending_payment" ? Why.NotPaid
        : ui.SentLines.Count == 0 ? Why.NotSent
        : Why.None;

    /// <summary>PIN нужен, если роль так велит; права ещё не известны — тоже (копия на кухню — деньги).</summary>
    public static bool NeedsPin(bool? reprintNeedsApproval) => reprintNeedsApproval ?? true;
}
