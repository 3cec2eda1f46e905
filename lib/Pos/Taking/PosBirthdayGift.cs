/*
 * Decides whether and how a birthday gift goes onto a ticket, and tracks its redemption with the
 * cloud. BirthdayReward is read from and written to JSON. PosBirthdayGift holds stateless rules:
 * it checks blocking conditions, turns a reward into a one-unit line discount or a percent check
 * discount, and builds chip and refusal texts from PosBirthdayTexts. PosBirthdayGiftModel caches
 * the cloud's status reply per location and phone, and starts that request the first time View
 * sees a customer. It runs claim and release one at a time behind Busy, guards the cache and the
 * in-flight set shared with the background load by a lock on the cache, and reports each change
 * through the change callback.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Taking;

/// <summary>Подарок на день рождения точки: позиция в подарок или процент на чек.</summary>
public sealed record BirthdayReward(string Kind, string? ItemId, double Pct)
{
    /// <summary>
    /// Needs a JSON object with a "kind" value, otherwise returns null. A missing "pct" becomes 0
    /// and a missing "itemId" becomes null.
    /// </summary>
    public static BirthdayReward? From(JsonNode? n) =>
        n is JsonObject o && (string?)o["kind"] is { } kind
            ? new BirthdayReward(kind, (string?)o["itemId"], (double?)o["pct"] ?? 0)
            : null;

    /// <summary>
    /// Writes the same three keys that From reads, so a reward sent in a claim reads back the same.
    /// A null ItemId is written as a JSON null.
    /// </summary>
    public JsonObject ToJson() => new() { ["kind"] = Kind, ["itemId"] = ItemId, ["pct"] = Pct };
}

/// <summary>Подарок, поставленный в этот чек: чем погашен, за какой период, кому и как (скидка чека или строки).</summary>
public sealed record BirthdayGiftApplied(string RedeemRef, string Period, string Phone, BirthdayReward Reward,
    PosCheckDiscountRule? Rule, string? LineId);

/// <summary>Строка чека глазами подарка.</summary>
public sealed record BirthdayGiftLine(string LineId, string ItemId, double Quantity, double Gross, bool Discounted, bool Gift);

/// <summary>
/// Chip states as View produces them: Hidden when nothing is shown, Loading while the status
/// request runs, Retry after it failed, then Available, Applied or Used.
/// </summary>
public enum BirthdayChipKind
{
    Hidden,
    Loading,
    Retry,
    Available,
    Applied,
    Used,
}

/// <summary>Что показать на кнопке подарка.</summary>
public sealed record BirthdayChipView(BirthdayChipKind Kind)
{
    /// <summary>
    /// Defaults to a zero-percent reward, which View keeps for the Loading, Retry and Hidden views.
    /// </summary>
    public BirthdayReward Reward { get; init; } = new("pct", null, 0);
    /// <summary>Дней от дня рождения: 0 — сегодня, меньше нуля — ещё впереди.</summary>
    public int Delta { get; init; }
    /// <summary>
    /// View sets this only for the Applied kind, so read it only then.
    /// </summary>
    public BirthdayGiftApplied Applied { get; init; } = null!;
    public string? Period { get; init; }
    /// <summary>
    /// At and ByName come from the status reply's "usedAt" and "usedBy", and are filled only for
    /// Used.
    /// </summary>
    public string? At { get; init; }
    public string? ByName { get; init; }
}

/// <summary>
/// AlreadyGiven comes only from a claim. Failed covers a refusing or empty reply, a network error
/// or cancellation, and any call made while Busy.
/// </summary>
public enum BirthdayGiftOutcome
{
    Ok,
    AlreadyGiven,
    Failed,
}

/// <summary>
/// Blocked returns the first reason that applies, in the order listed after None.
/// </summary>
public enum BirthdayGiftBlock
{
    None,
    Closed,
    NoCustomer,
    ManualDiscount,
    Coupon,
    Loyalty,
}

/// <summary>Как подарок ложится на чек: строкой (одна единица позиции) или процентом на чек; или почему нельзя.</summary>
public sealed record BirthdayGiftDiscount(bool Ok, string Refusal, bool IsLine, string LineId, double Unit, double LineGross, double Pct);

/// <summary>Правила подарка на день рождения.</summary>
public static class PosBirthdayGift
{
    /// <summary>
    /// Joins the seed (the order id, or "bday" without one) and the first 12 hex digits of a fresh
    /// GUID. This reference ties together the claim, the line discount marker and any release.
    /// </summary>
    public static string NewRedeemRef(string? seed) => (seed ?? "bday") + "-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// A line discount counts as a gift when it carries the "birthdayGift" key that LineDiscount
    /// writes.
    /// </summary>
    public static bool IsGift(JsonObject? discount) => discount?["birthdayGift"] is not null;

    /// <summary>
    /// The first matching condition wins: a closed ticket with no customer reports Closed, not
    /// NoCustomer.
    /// </summary>
    public static BirthdayGiftBlock Blocked(bool closed, bool hasCustomer, bool manualDiscount, bool coupon, bool loyalty) =>
        closed ? BirthdayGiftBlock.Closed
        : !hasCustomer ? BirthdayGiftBlock.NoCustomer
        : manualDiscount ? BirthdayGiftBlock.ManualDiscount
        : coupon ? BirthdayGiftBlock.Coupon
        : loyalty ? BirthdayGiftBlock.Loyalty
        : BirthdayGiftBlock.None;

    /// <summary>
    /// None has no text, so the result is null when the gift is allowed.
    /// </summary>
    public static string? BlockText(PosBirthdayTexts t, BirthdayGiftBlock b) => b switch
    {
        BirthdayGiftBlock.Closed => t.BlockClosed,
        BirthdayGiftBlock.NoCustomer => t.BlockNoCustomer,
        BirthdayGiftBlock.ManualDiscount => t.BlockDiscount,
        BirthdayGiftBlock.Coupon => t.BlockCoupon,
        BirthdayGiftBlock.Loyalty => t.BlockLoyalty,
        _ => null,
    };

    /// <summary>Позиция в подарок — одна её единица из строки без скидки; процент — на весь чек.</summary>
    public static BirthdayGiftDiscount Resolve(BirthdayReward reward, IReadOnlyList<BirthdayGiftLine> lines)
    {
        if (reward.Kind == "item")
        {
            // Only lines of the rewarded item with a positive quantity qualify, and the first of
            // them without a discount takes the gift.
            var mine = lines.Where(l => l.ItemId == reward.ItemId && l.Quantity > 0).ToList();
            if (mine.Count == 0) return new(false, "noItem", true, "", 0, 0, 0);
            // When every matching line already has a discount, the refusal is "discounted", not
            // "noItem".
            if (mine.FirstOrDefault(l => !l.Discounted) is not { } line) return new(false, "discounted", true, "", 0, 0, 0);
            // The unit price is the line gross over the quantity floored at 1, rounded to cents.
            // Gross 10 with quantity 3 gives 3.33, while quantity 0.5 with gross 5 divides by 1
            // and gives 5.
            var unit = Math.Round(line.Gross / Math.Max(1, line.Quantity), 2);
            return new(true, "", true, line.LineId, unit, line.Gross, 0);
        }
        // Any kind other than "item" is taken as a percent, which must lie above 0 and at most
        // 100.
        if (reward.Pct is <= 0 or > 100) return new(false, "noReward", false, "", 0, 0, 0);
        // The percent path only needs some line on the ticket, discounted or not.
        if (lines.Count == 0) return new(false, "empty", false, "", 0, 0, 0);
        return new(true, "", false, "", 0, 0, reward.Pct);
    }

    /// <summary>
    /// Refusals without their own text, such as "noReward", fall back to the general failure text.
    /// </summary>
    public static string RefusalText(PosBirthdayTexts t, string refusal, string itemName) => refusal switch
    {
        "noItem" => PosBirthdayTexts.Fill(t.RefusalNoItem, ("item", itemName)),
        "discounted" => PosBirthdayTexts.Fill(t.RefusalDiscounted, ("item", itemName)),
        "empty" => t.RefusalEmpty,
        _ => t.Failed,
    };

    /// <summary>
    /// The item name comes from the caller's lookup, which gets "" when ItemId is null. The percent
    /// is formatted invariantly with up to two decimals, so 12.5 gives "12.5" and 10 gives "10".
    /// </summary>
    public static string GiftText(PosBirthdayTexts t, BirthdayReward reward, Func<string, string> itemName) =>
        reward.Kind == "item"
            ? PosBirthdayTexts.Fill(t.GiftItem, ("item", itemName(reward.ItemId ?? "")))
            : PosBirthdayTexts.Fill(t.GiftPct, ("pct", reward.Pct.ToString("0.##", CultureInfo.InvariantCulture)));

    /// <summary>
    /// A negative delta means the birthday is ahead: -3 fills WhenAhead with 3, while 2 fills
    /// WhenPast with 2.
    /// </summary>
    public static string WhenText(PosBirthdayTexts t, int delta) =>
        delta == 0 ? t.WhenToday
        : delta < 0 ? PosBirthdayTexts.Fill(t.WhenAhead, ("n", -delta))
        : PosBirthdayTexts.Fill(t.WhenPast, ("n", delta));

    /// <summary>
    /// Hidden maps to null, meaning no chip; only Available embeds the gift text.
    /// </summary>
    public static string? ChipLabel(PosBirthdayTexts t, BirthdayChipView v, Func<string, string> itemName) => v.Kind switch
    {
        BirthdayChipKind.Loading => t.ChipLoading,
        BirthdayChipKind.Retry => t.ChipRetry,
        BirthdayChipKind.Available => PosBirthdayTexts.Fill(t.ChipAvailable, ("gift", GiftText(t, v.Reward, itemName))),
        BirthdayChipKind.Applied => t.ChipApplied,
        BirthdayChipKind.Used => t.ChipUsed,
        _ => null,
    };

    /// <summary>Скидка строки на одну единицу позиции, помеченная погашением подарка.</summary>
    public static JsonObject LineDiscount(double unit, double lineGross, string reason, string redeemRef) => new()
    {
        ["type"] = "amount",
        ["value"] = Math.Min(unit, lineGross),
        ["reason"] = reason,
        ["birthdayGift"] = redeemRef,
    };

    /// <summary>
    /// Sync looks for ReasonCode "birthday" on the check discount to tell whether a percent gift is
    /// still in place.
    /// </summary>
    public static PosCheckDiscountRule OrderRule(double pct, string reason) => new()
    {
        Type = PosCheckDiscount.Percent,
        Value = pct,
        Reason = reason,
        ReasonCode = "birthday",
    };
}

/// <summary>
/// Подарок на день рождения клиента чека через облако ({ApiBase}/birthday/status|claim|release): есть ли подарок
/// сейчас, погашение за период (год) одним чеком, возврат погашения. Ответы облака держатся по точке и телефону.
/// </summary>
public sealed class PosBirthdayGiftModel
{
    /// <summary>
    /// Posts a JSON body to a path relative to the cloud API ("birthday/status", "birthday/claim"
    /// or "birthday/release") and returns the reply.
    /// </summary>
    private readonly Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> _post;
    private readonly Action _changed;
    /// <summary>
    /// Status replies by Key. An absent key has not been asked yet; a null value records a failed
    /// or non-object reply and shows as Retry.
    /// </summary>
    private readonly Dictionary<string, JsonObject?> _status = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys with a status request in flight, so repeated View calls start only one request per key.
    /// </summary>
    private readonly HashSet<string> _loading = new(StringComparer.Ordinal);

    public PosBirthdayGiftModel(Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> post, Action changed,
        CancellationToken? life)
    {
        _post = post;
        _changed = changed;
        // Without a token, the cloud requests can't be cancelled from here.
        Life = life ?? CancellationToken.None;
    }

    private CancellationToken Life { get; }

    public bool Busy { get; private set; }

    /// <summary>
    /// The gift placed on the current ticket. A successful claim sets it; release, Reset or Sync
    /// clears it.
    /// </summary>
    public BirthdayGiftApplied? Applied { get; private set; }

    private string? _lastKey;

    /// <summary>
    /// Phones are compared through PosCustomer.Digits, so numbers that reduce to the same digits
    /// share one cache entry.
    /// </summary>
    private static string Key(string loc, string phone) => loc + "|" + PosCustomer.Digits(phone);

    /// <summary>Что сейчас на кнопке; первое обращение к клиенту запускает проверку у облака.</summary>
    public BirthdayChipView View(string? locationId, string? phone, bool enabled)
    {
        if (!enabled || locationId is null || string.IsNullOrWhiteSpace(phone)) return new(BirthdayChipKind.Hidden);
        // A gift already on this ticket for the same phone wins over the cached status.
        if (Applied is { } a && PosCustomer.Digits(a.Phone) == PosCustomer.Digits(phone))
            return new(BirthdayChipKind.Applied) { Applied = a, Reward = a.Reward, Period = a.Period };
        var key = Key(locationId, phone);
        _lastKey = key;
        lock (_status)
        {
            if (!_status.TryGetValue(key, out var s))
            {
                // Add returns false while a request is running, so only the first call starts
                // LoadAsync. It runs without being awaited, and View returns Loading at once.
                if (_loading.Add(key)) _ = LoadAsync(locationId, phone, key);
                return new(BirthdayChipKind.Loading);
            }
            if (s is null) return new(BirthdayChipKind.Retry);
            // An "available" state without a readable reward, or any unknown state, hides the
            // chip. A missing delta counts as today.
            return (string?)s["state"] switch
            {
                "available" when BirthdayReward.From(s["reward"]) is { } r =>
                    new(BirthdayChipKind.Available) { Reward = r, Delta = (int?)s["delta"] ?? 0, Period = (string?)s["period"] },
                "used" => new(BirthdayChipKind.Used)
                {
                    Period = (string?)s["period"], At = (string?)s["usedAt"], ByName = (string?)s["usedBy"],
                    Reward = BirthdayReward.From(s["reward"]) ?? new("pct", null, 0),
                },
                _ => new(BirthdayChipKind.Hidden),
            };
        }
    }

    private async Task LoadAsync(string loc, string phone, string key)
    {
        // Stays null when the request fails with a network error or is cancelled, or when the
        // reply is not a JSON object; View then shows Retry.
        JsonObject? status = null;
        try
        {
            status = await _post("birthday/status", new JsonObject { ["locationId"] = loc, ["phone"] = phone }, Life) as JsonObject;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException) { }
        // The key leaves the in-flight set and stores its result under the same lock that View
        // reads with. The change callback runs after the lock is released.
        lock (_status)
        {
            _loading.Remove(key);
            _status[key] = status;
        }
        _changed();
    }

    /// <summary>Забывает ответы облака; следующий показ спросит заново.</summary>
    public void Refresh()
    {
        // Requests still in flight are left alone and store their replies when they finish.
        lock (_status) _status.Clear();
        _changed();
    }

    public void Reset()
    {
        // Only the ticket's gift is forgotten; cached statuses stay.
        Applied = null;
        _changed();
    }

    /// <summary>Сверяет поставленный подарок с чеком: снятая скидка — подарка в чеке больше нет.</summary>
    public void Sync(string locationId, PosCheckDiscountRule? manualDiscount, IEnumerable<Garvora.Orders.Taking.TicketLine> lines)
    {
        if (Applied is not { } a) return;
        // A line gift counts as present while its line keeps a gift-marked discount, and a percent
        // gift while the check discount keeps ReasonCode "birthday". Unlike Reset, this does not
        // call the change callback.
        var still = a.LineId is { } id
            ? lines.Any(l => l.LineId == id && PosBirthdayGift.IsGift(l.LineDiscount))
            : manualDiscount is { ReasonCode: "birthday" };
        if (!still) Applied = null;
    }

    /// <summary>Гасит подарок у облака и ставит его в чек (<paramref name="apply"/>); не легло — погашение возвращается.</summary>
    public Task<BirthdayGiftOutcome> ClaimAsync(string locationId, string phone, BirthdayReward reward, string? orderId,
        string? staff, Func<string, string, BirthdayReward, Task<BirthdayGiftApplied?>> apply) => BusyAsync(async () =>
    {
        var redeemRef = PosBirthdayGift.NewRedeemRef(orderId);
        var reply = await _post("birthday/claim", new JsonObject
        {
            ["locationId"] = locationId, ["phone"] = phone, ["redeemRef"] = redeemRef, ["orderId"] = orderId,
            ["staff"] = staff, ["reward"] = reward.ToJson(),
        }, Life);
        var outcome = (string?)reply?["outcome"];
        // The cloud already holds a claim for this period. Dropping the cached status makes the
        // next View ask again and show Used.
        if (outcome == "alreadyGiven")
        {
            lock (_status) _status.Remove(Key(locationId, phone));
            return BirthdayGiftOutcome.AlreadyGiven;
        }
        // Anything other than "ok" with a period, including a null reply, returns Failed, and
        // nothing reaches the ticket.
        if (outcome != "ok" || (string?)reply?["period"] is not { } period) return BirthdayGiftOutcome.Failed;
        var applied = await apply(redeemRef, period, reward);
        // The ticket refused the gift, so the claim is released under the same reference. The
        // result is Failed whatever the release reply says.
        if (applied is null)
        {
            await _post("birthday/release", new JsonObject
            {
                ["locationId"] = locationId, ["phone"] = phone, ["period"] = period, ["redeemRef"] = redeemRef,
            }, Life);
            return BirthdayGiftOutcome.Failed;
        }
        Applied = applied;
        // Погашен: после сброса чека кнопка спросит облако заново и покажет «уже получен».
        lock (_status) _status.Remove(Key(locationId, phone));
        return BirthdayGiftOutcome.Ok;
    });

    /// <summary>
    /// Возвращает погашение (<paramref name="force"/> — владелец снимает чужое) и убирает подарок из чека
    /// (<paramref name="undo"/>).
    /// </summary>
    public Task<BirthdayGiftOutcome> ReleaseAsync(string locationId, string phone, string period, string redeemRef,
        bool force, Func<Task>? undo) => BusyAsync(async () =>
    {
        var reply = await _post("birthday/release", new JsonObject
        {
            ["locationId"] = locationId, ["phone"] = phone, ["period"] = period, ["redeemRef"] = redeemRef, ["force"] = force,
        }, Life);
        // On a refused release, the ticket keeps the gift and Applied stays set.
        if ((string?)reply?["outcome"] != "ok") return BirthdayGiftOutcome.Failed;
        // The ticket is changed only after the cloud has confirmed the release.
        if (undo is not null) await undo();
        Applied = null;
        lock (_status) _status.Remove(Key(locationId, phone));
        return BirthdayGiftOutcome.Ok;
    });

    /// <summary>Один запрос к облаку за раз: занято на время вызова; сбой связи — Failed.</summary>
    private async Task<BirthdayGiftOutcome> BusyAsync(Func<Task<BirthdayGiftOutcome>> work)
    {
        // A second claim or release while one is running is refused at once, without a request.
        if (Busy) return BirthdayGiftOutcome.Failed;
        Busy = true;
        // Busy is raised and reported before the first await, so the screen sees the busy state
        // for the whole request.
        _changed();
        try
        {
            return await work();
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            // Only network errors and cancellation become Failed. Other exceptions reach the
            // caller, after the finally block has cleared Busy.
            return BirthdayGiftOutcome.Failed;
        }
        finally
        {
            Busy = false;
            _changed();
        }
    }
}
