using Garvora.Core.Money;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Controller;

/// <summary>Счёт брони, загруженный на экран: бронь, чей предзаказ это.</summary>
public sealed record PosTicketPreorder(Reservation Reservation);

/// <summary>Скидка по расписанию на чек (например, «счастливые часы»): подпись и процент.</summary>
public sealed record PosScheduledDiscount(string Label, double Percent);

public sealed partial record TakingUi
{
    /// <summary>На когда заказ (ISO); null — сейчас.</summary>
    public string? ScheduledFor { get; init; }

    /// <summary>Предзаказ брони на экране; null — обычный чек.</summary>
    public PosTicketPreorder? Preorder { get; init; }

    /// <summary>Предзаказ можно отдать на кухню: он сохранён и в нём есть ждущие строки.</summary>
    public bool PreorderCanRelease => Preorder is not null && TargetOrder is not null && SentLines.Any(l => l.Held);

    /// <summary>Скидка по расписанию, действующая на чек; null — нет (или кассир её снял).</summary>
    public PosScheduledDiscount? ScheduledDiscount { get; init; }

    /// <summary>Сумма скидки по расписанию от суммы строк.</summary>
    public double CheckRuleAmount => ScheduledDiscount is { } d && Subtotal > 0 ? MoneyMath.Percent(Subtotal, d.Percent) : 0;

    /// <summary>Кому и как отдать заказ (самовывоз, доставка); null — не задано.</summary>
    public Garvora.Core.Orders.OrderHandoff? Handoff { get; init; }
}

public sealed partial record TakingUi
{
    /// <summary>Тип заказа не меняется: заказ пришёл не с кассы (сайт, агрегатор) и держит свой тип.</summary>
    public bool OrderTypeLocked => TargetOrder is { Source: { Length: > 0 } source } && source != "pos";
}
