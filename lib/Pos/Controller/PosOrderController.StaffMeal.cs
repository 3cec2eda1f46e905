/*
 * Lets the till close a ticket as a staff or guest meal and keep a list of meals closed here. The
 * location's meal policy is read and saved through optional service delegates. A failed read falls
 * back to StaffMealPolicy.None, and a failed save is reported as Failed or NeedsNetwork.
 * CloseAsStaffMealAsync checks the draft and the order, removes the coupon, sets a 100 % discount
 * and saves while keeping the order open. It then marks the order completed. Only when that status
 * syncs is the meal added to the list and recorded as risk.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosControllerServices
{
    /// <summary>Норма питания персонала точки; null — норма не хранится (без предела).</summary>
    public Func<string, CancellationToken, Task<StaffMealPolicy>>? StaffMealPolicyOf { get; init; }
    /// <summary>Сохраняет норму точки; null — сохранять некуда.</summary>
    public Func<string, StaffMealPolicy, CancellationToken, Task>? SaveStaffMealPolicy { get; init; }
}

/// <summary>Питание персонала и гостей: заказ закрывается без оплаты со скидкой 100 %, норма дня — у кассы.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Meals closed on this till while the process runs. It is read and written only under a lock
    /// on the list itself.
    /// </summary>
    private readonly List<StaffMealEntry> _staffMeals = [];

    public bool CanSaveStaffMealPolicy => _services.SaveStaffMealPolicy is not null;

    public async Task<StaffMealPolicy> StaffMealPolicyAsync(string locationId)
    {
        // Without a reader, None stands for no limit, as the delegate's summary says.
        if (_services.StaffMealPolicyOf is not { } of) return StaffMealPolicy.None;
        try
        {
            return await of(locationId, CancellationToken.None);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed read also yields None, so the screen sees no limit. Cancellation is not
            // caught here and still propagates.
            _options.OnError?.Invoke(e, "норма питания персонала");
            return StaffMealPolicy.None;
        }
    }

    public async Task<CompResult> SaveStaffMealPolicyAsync(string locationId, StaffMealPolicy policy)
    {
        if (_services.SaveStaffMealPolicy is not { } save) return new CompResult(CompOutcome.Failed);
        // This check comes after the missing-delegate case, so a till with nothing to save to
        // reports Failed even when offline.
        if (!_services.IsOnline()) return new CompResult(CompOutcome.NeedsNetwork);
        try
        {
            await save(locationId, policy, CancellationToken.None);
            return new CompResult(CompOutcome.Applied);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "норма питания персонала");
            return new CompResult(CompOutcome.Failed, Detail: e.Message);
        }
    }

    /// <summary>Питание, закрытое на этой кассе сегодня (по местному времени).</summary>
    public IReadOnlyList<StaffMealEntry> StaffMealsToday()
    {
        // Each entry's At is converted to local time before comparing, so a meal at 23:30 local
        // time counts for today even if its UTC date is the next day.
        var today = DateTime.Now.Date;
        lock (_staffMeals) return _staffMeals.Where(e => e.At.ToLocalTime().Date == today).ToList();
    }

    /// <summary>
    /// Закрывает чек как питание: скидка 100 % с причиной, сохранение и завершение без оплаты. Одобрение сверх нормы
    /// спрашивает экран (<see cref="PosStaffMeal.NeedsApproval"/>: управляющему не нужно). Оплаченный или выданный заказ
    /// не меняется.
    /// </summary>
    public async Task<CompResult> CloseAsStaffMealAsync(StaffMealDraft draft, string reasonLabel, ReceiptApproval? approval)
    {
        if (PosStaffMeal.Problem(draft) != StaffMealProblem.None) return new CompResult(CompOutcome.Failed, Detail: reasonLabel);
        var t = Taking.Value;
        if (t.TargetOrder is { Status: "paid" or "closed" }) return new CompResult(CompOutcome.Blocked, StaffMealBlock.Paid);
        if (t.TargetOrder is { HandedOver: true }) return new CompResult(CompOutcome.Blocked, StaffMealBlock.Delivered);
        if (!_services.IsOnline()) return new CompResult(CompOutcome.NeedsNetwork);
        // For an order being extended, the meal amount counts sent lines plus new lines; for a new
        // ticket, only new lines. It is the pre-discount subtotal.
        var amount = PosStaffMeal.Subtotal(t.TargetOrder is null ? t.Lines : [.. t.SentLines, .. t.Lines]);
        var reason = PosStaffMeal.Detail(draft, reasonLabel);
        // Питание бесплатно целиком: купон чека не нужен, он возвращается облаку.
        if (t.Coupon is not null && await RemoveCouponAsync() is { } couponError) return new CompResult(CompOutcome.Failed, Detail: couponError);
        Set(x => x with
        {
            ManualDiscount = new PosCheckDiscountRule
            {
                Type = PosCheckDiscount.Percent, Value = 100, Reason = reason,
                ReasonCode = draft.Kind == "guest" ? "guestMeal" : "staffMeal", ApprovalBySub = approval?.BySub,
            },
        });
        // keepOpen leaves the saved order as the target, so StatusAsync can complete it without
        // starting a new ticket.
        var saved = await SaveAsync(CancellationToken.None, sendKitchen: true, keepOpen: true);
        if (saved is null)
        {
            // Не сохранилось — чек остаётся прежним, без скидки питания.
            Set(x => x with { ManualDiscount = t.ManualDiscount });
            return new CompResult(CompOutcome.Failed, Detail: Taking.Value.Error);
        }
        var status = await StatusAsync(saved, "completed", reason, approval, CancellationToken.None);
        // If completion does not sync, the saved order keeps its 100 % discount but is neither
        // listed nor recorded.
        if (status.Outcome != OrderLifecycle.LifecycleOutcome.Synced) return new CompResult(CompOutcome.Failed, Detail: status.Detail);
        lock (_staffMeals) _staffMeals.Add(new StaffMealEntry(draft.Kind, draft.StaffSub, amount, DateTimeOffset.Now, saved.OrderId));
        // The risk code matches the ReasonCode set on the discount above.
        RecordRisk(draft.Kind == "guest" ? "guestMeal" : "staffMeal", saved.LocationId, amount, reason, saved.OrderId,
            saved.OrderNumber.ToString(), ctx: approval, note: draft.Note);
        return new CompResult(CompOutcome.Applied);
    }
}
