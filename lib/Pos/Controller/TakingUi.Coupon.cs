using Garvora.Pos.Coupon;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial record TakingUi
{
    /// <summary>Купон чека; null — купона нет.</summary>
    public TicketCoupon? Coupon { get; init; }
    /// <summary>Ключ чека, под которым облако держит погашение купона.</summary>
    public string? CouponTicket { get; init; }
    /// <summary>Сколько купон снимает с чека после скидок строк (до ручной скидки на чек).</summary>
    public double CouponOrderAmount => PosCoupon.AmountOf(Coupon, Subtotal);
    /// <summary>Скидка на чек или купон сохранённого счёта изменены на экране: облако их ещё не знает, счёт сохраняется снова.</summary>
    public bool CheckDiscountUnsaved => TargetOrder is { } o && !Loading && (Coupon?.Code != o.CouponCode
        || ManualDiscount?.Type != (string?)o.Discount?["type"] || ManualDiscount?.Value != (double?)o.Discount?["value"]);
}
