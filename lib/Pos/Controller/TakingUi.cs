using Garvora.Core.Money;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// Состояние экрана приёма заказа: точка и её меню, строки чека (новые и уже отправленные), гости, скидка и суммы.
/// Суммы считаются из строк: <see cref="Subtotal"/> — все строки после их скидок, <see cref="Total"/> — после скидки
/// на чек, с сервисным сбором и доставкой (чаевые <see cref="TicketTip"/> добавляет оплата).
/// </summary>
public sealed partial record TakingUi
{
    /// <summary>Идёт заказ: есть точка и начат чек.</summary>
    public bool Active { get; init; }
    public bool Loading { get; init; }
    public string? Error { get; init; }
    public bool MenuLoadFailed { get; init; }
    /// <summary>Когда взята копия меню из кэша (мс Unix); null — меню свежее.</summary>
    public long? MenuCachedAtMs { get; init; }
    public LocationInfo? Location { get; init; }
    public string Currency { get; init; } = "";
    public string Locale { get; init; } = "ru";
    /// <summary>Категории меню с товарами.</summary>
    public IReadOnlyList<CdnCategory> Categories { get; init; } = [];
    /// <summary>Категории-узлы дерева меню: без своих товаров, только с подкатегориями.</summary>
    public IReadOnlyList<CdnCategory> CategoryNodes { get; init; } = [];

    /// <summary>Новые строки, ещё не сохранённые в заказе.</summary>
    public IReadOnlyList<TicketLine> Lines { get; init; } = [];
    /// <summary>Строки, уже сохранённые в заказе <see cref="TargetOrder"/>.</summary>
    public IReadOnlyList<TicketLine> SentLines { get; init; } = [];
    /// <summary>Заказ, который дополняется; null — новый чек.</summary>
    public OrderSummary? TargetOrder { get; init; }
    /// <summary>Черновик: к заказу добавляются строки.</summary>
    public bool DraftMode { get; init; }
    public bool Submitting { get; init; }
    public int UnsentCount { get; init; }
    public int NewCount => Lines.Count(l => !l.IsCompanion);

    /// <summary>Товар, для которого открыто окно опций.</summary>
    public CdnMenuItem? Editing { get; init; }
    public PosItemOptionsPreset? EditingPreset { get; init; }

    /// <summary>"dine-in", "pickup" или "delivery".</summary>
    public string OrderType { get; init; } = "dine-in";
    public string? OrderNotes { get; init; }
    public string? SentNotes { get; init; }
    public GuestAllergy? GuestAllergy { get; init; }
    public GuestAllergy? SentGuestAllergy { get; init; }
    public string? TabName { get; init; }
    public string? SentTabName { get; init; }
    public int? Guests { get; init; }
    public int? SentGuests { get; init; }
    /// <summary>Гость, к которому идут новые строки; 0 — общее.</summary>
    public int ActiveGuestNo { get; init; }
    /// <summary>Сколько гостей показывает полоса гостей: не меньше числа гостей и наибольшего номера в строках.</summary>
    public int GuestBarCount => Math.Max(Guests ?? 0, AllLines.Select(l => l.GuestNo ?? 0).DefaultIfEmpty(0).Max());

    /// <summary>Отклонённые предложения комбо (их подписи).</summary>
    public IReadOnlySet<string> DismissedCombos { get; init; } = new HashSet<string>();
    /// <summary>Заказ срочный: кухня готовит его первым.</summary>
    public bool KitchenRush { get; init; }
    public PosCheckDiscountRule? ManualDiscount { get; init; }
    /// <summary>Стол чека; null — без стола.</summary>
    public TableCode? Table { get; init; }
    /// <summary>Столы точки, которые можно выбрать для чека (пусто — столов нет или не прочитаны).</summary>
    public IReadOnlyList<TableCode> AvailableTables { get; init; } = [];
    /// <summary>Сервисный сбор стола: процент от суммы после скидки на чек ("percentage") или сумма.</summary>
    public double ServiceFeeAmount => Table is { ServiceChargeEnabled: true } t && Subtotal > 0
        ? t.ServiceChargeType == "percentage"
            ? MoneyMath.Round((Subtotal - CheckDiscountAmount) * t.ServiceChargeValue / 100)
            : t.ServiceChargeValue
        : 0;
    /// <summary>Чаевые, выбранные в чеке; уходят в оплату, в сумму чека не входят.</summary>
    public PosTicketTip TicketTip { get; init; } = PosTicketTip.None;

    public IEnumerable<TicketLine> AllLines => SentLines.Concat(Lines);

    /// <summary>Сумма строк после их скидок (отменённые строки не считаются).</summary>
    public double Subtotal => MoneyMath.Round(AllLines.Where(l => l.WorkflowStatus is not ("cancelled" or "rejected"))
        .Sum(l => l.LineTotal));
    /// <summary>От чего считается скидка на чек.</summary>
    public double CheckDiscountBase => Subtotal;
    public double ManualDiscountAmount => ManualDiscount is null ? 0 : PosCheckDiscount.AmountOf(ManualDiscount, CheckDiscountBase);
    public double CheckDiscountAmount => ManualDiscountAmount + CouponOrderAmount;
    public double Total => MoneyMath.Round(Subtotal - CheckDiscountAmount + ServiceFeeAmount + DeliveryFeeAmount);
}
