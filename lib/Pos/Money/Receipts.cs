using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>Как оплачен чек (или как возвращены деньги).</summary>
public enum ReceiptPayMethod
{
    Cash,
    Card,
    /// <summary>Подарочная карта / депозит магазина (возврат — кредитом магазина).</summary>
    Giftcard,
    /// <summary>Оплачено снаружи (онлайн-заказ).</summary>
    ExternalOnline,
}

/// <summary>Возврат денег или обмен (возврат + новая приёмка). Return — то же, что Refund (возврат онлайн-заказа).</summary>
public enum RefundMode
{
    Refund,
    Exchange,
    Return = Refund,
}

/// <summary>Сколько продажи уже возвращено.</summary>
public enum RefundState
{
    None,
    Partial,
    Full,
}

/// <summary>Кассир, на которого выбит чек.</summary>
public sealed record ReceiptCashier(string? Sub, string? Name);

/// <summary>Позиция чека. Idx — номер позиции в продаже; у чека возврата — номер возвращаемой позиции продажи,
/// Qty — сколько возвращено.</summary>
public sealed record ReceiptItem(int Idx, string? ItemId, string Name, string? Options, double Qty, double UnitPrice, double LineTotal);

/// <summary>Чек реестра точки: продажа ("sale") или возврат ("refund", сумма отрицательная, OriginalReceiptId — продажа).</summary>
public sealed partial record Receipt
{
    public string Id { get; init; } = "";
    public int Number { get; init; }
    public string Type { get; init; } = "sale";
    public string LocationId { get; init; } = "";
    public string? ShiftId { get; init; }
    public string? OrderId { get; init; }
    public string? OrderNumber { get; init; }
    public string? OriginalReceiptId { get; init; }
    /// <summary>ISO 8601.</summary>
    public string IssuedAt { get; init; } = "";
    public ReceiptCashier Cashier { get; init; } = new(null, null);
    public OperatorAudit? Audit { get; init; }
    public string? TableLabel { get; init; }
    public IReadOnlyList<ReceiptItem> Items { get; init; } = [];
    public double Subtotal { get; init; }
    /// <summary>Скидка чека (сумма).</summary>
    public double Discount { get; init; }
    public double ServiceFee { get; init; }
    public double DeliveryFee { get; init; }
    public double Tip { get; init; }
    /// <summary>Пожертвование (округление в пользу фонда), оно в итоге.</summary>
    public double Donation { get; init; }
    /// <summary>Округление наличных (плюс — гость доплатил до шага), оно в итоге.</summary>
    public double Rounding { get; init; }
    public double Total { get; init; }
    public string? Currency { get; init; }
    public ReceiptPayMethod PayMethod { get; init; }
    /// <summary>Последние 4 цифры карты оплаты.</summary>
    public string? CardLast4 { get; init; }
    public string? Reason { get; init; }
    public bool? Restock { get; init; }
    /// <summary>Код депозита магазина, выданного этим возвратом.</summary>
    public string? CreditCode { get; init; }
    /// <summary>Код депозита ушёл гостю на e-mail.</summary>
    public bool CreditEmailed { get; init; }
    /// <summary>Продажа депозита/карты ("giftcard", "membership"…); null — обычная продажа.</summary>
    public string? StoredValueKind { get; init; }
    /// <summary>Телефон гостя, на которого начислены бонусы по чеку.</summary>
    public string? LoyaltyPhone { get; init; }
    public IReadOnlyList<JsonObject> PaymentAdjustments { get; init; } = [];
}

/// <summary>Позиция продажи для записи в реестр.</summary>
public sealed record ReceiptItemInput(string? ItemId, string Name, string? Options, double Qty, double UnitPrice, double LineTotal);

/// <summary>Продажа для записи в реестр (например, дозапись продажи онлайн-заказа перед возвратом).</summary>
public sealed record RecordReceiptInput
{
    public string LocationId { get; init; } = "";
    public string? OrderId { get; init; }
    public string? OrderNumber { get; init; }
    public IReadOnlyList<ReceiptItemInput> Items { get; init; } = [];
    public double Subtotal { get; init; }
    public double ServiceFee { get; init; }
    public double Tip { get; init; }
    public double Total { get; init; }
    public string? Currency { get; init; }
    public ReceiptPayMethod PayMethod { get; init; }
    public OperatorAudit? Audit { get; init; }
}

/// <summary>Состояние экрана чеков.</summary>
public sealed record ReceiptsUiState
{
    public bool Loading { get; init; }
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }
    public string? Warning { get; init; }
    /// <summary>null — список ещё не загружался.</summary>
    public IReadOnlyList<Receipt>? Receipts { get; init; }
    /// <summary>Недоигранные возвраты точки.</summary>
    public IReadOnlyList<RefundSaga> Unfinished { get; init; } = [];
    public Receipt? RefundTarget { get; init; }
    public RefundMode RefundMode { get; init; }
}

/// <summary>Счёт возвратов по реестру.</summary>
public static class ReceiptsMath
{
    private const double Eps = 1e-9;

    /// <summary>Остаток к возврату по позициям продажи: продано минус возвращено чеками возврата из списка.</summary>
    public static Dictionary<int, double> Remaining(Receipt sale, IEnumerable<Receipt> receipts)
    {
        var left = sale.Items.GroupBy(i => i.Idx).ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));
        foreach (var refund in receipts)
        {
            if (refund.Type != "refund" || refund.OriginalReceiptId != sale.Id) continue;
            foreach (var item in refund.Items)
                if (left.ContainsKey(item.Idx))
                    left[item.Idx] = Math.Max(0, left[item.Idx] - Math.Abs(item.Qty));
        }
        return left;
    }

    /// <summary>Чеки и недоигранные возвраты этой кассы, которых среди них ещё нет (ждут реестра), — как чеки возврата.</summary>
    public static IReadOnlyList<Receipt> WithSagas(IReadOnlyList<Receipt> receipts, IEnumerable<RefundSaga> sagas) =>
        [.. receipts, .. sagas.Where(s => receipts.All(r => r.Id != s.Id)).Select(s => new Receipt
        {
            Id = s.Id, Type = "refund", OriginalReceiptId = s.SaleId,
            Items = [.. s.Qty.Select(kv => new ReceiptItem(kv.Key, null, "", null, kv.Value, 0, 0))],
        })];

    /// <summary>Ничего не возвращено, часть или всё.</summary>
    public static RefundState RefundStateOf(Receipt sale, IEnumerable<Receipt> receipts)
    {
        var refunds = receipts.Where(r => r.Type == "refund" && r.OriginalReceiptId == sale.Id).ToList();
        if (refunds.Count == 0) return RefundState.None;
        return Remaining(sale, refunds).Values.All(q => q <= Eps) ? RefundState.Full : RefundState.Partial;
    }

    /// <summary>Количество, введённое кассиром: точка или запятая; пусто — 0; не число — null.</summary>
    public static double? ParseQty(string text)
    {
        var t = text.Trim().Replace(',', '.');
        if (t.Length == 0) return 0;
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var q) && q >= 0 ? q : null;
    }

    public static double Round2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Форма возврата по чеку: остатки позиций (по списку уже сделанных возвратов), введённые количества, сумма,
/// превышение остатка и возврат на склад.
/// </summary>
public sealed record RefundForm
{
    private const double Eps = 1e-9;

    /// <summary>Остаток к возврату по номеру позиции.</summary>
    public IReadOnlyDictionary<int, double> Remaining { get; init; } = new Dictionary<int, double>();
    /// <summary>Введённые количества больше нуля.</summary>
    public IReadOnlyDictionary<int, double> Wanted { get; init; } = new Dictionary<int, double>();
    /// <summary>Возвращается весь остаток чека.</summary>
    public bool Full { get; init; }
    /// <summary>Введено больше остатка или не число.</summary>
    public bool Exceeds { get; init; }
    public double Total { get; init; }
    public bool Restock { get; init; }
    public ReceiptPayMethod DefaultMethod { get; init; }

    public bool CanConfirm(bool busy) => !busy && !Exceeds && Wanted.Count > 0;

    /// <summary>Форма по чеку, списку чеков (для уже сделанных возвратов), тексту полей количеств и ручной отметке
    /// склада (null — по умолчанию: возврат на склад).</summary>
    public static RefundForm Of(Receipt target, IReadOnlyList<Receipt>? basis, IReadOnlyDictionary<int, string> typed, bool? restockManual)
    {
        var remaining = ReceiptsMath.Remaining(target, basis ?? []);
        var wanted = new Dictionary<int, double>();
        var exceeds = false;
        foreach (var (idx, text) in typed)
        {
            var q = ReceiptsMath.ParseQty(text);
            if (q is null)
            {
                exceeds = true;
                continue;
            }
            if (q <= Eps) continue;
            if (q > remaining.GetValueOrDefault(idx) + Eps) exceeds = true;
            wanted[idx] = q.Value;
        }
        var total = ReceiptsMath.Round2(target.Items.Where(i => wanted.ContainsKey(i.Idx))
            .Sum(i => Math.Min(wanted[i.Idx], remaining.GetValueOrDefault(i.Idx)) * i.UnitPrice));
        var full = wanted.Count > 0 && !exceeds
                   && remaining.Where(kv => kv.Value > Eps).All(kv => wanted.GetValueOrDefault(kv.Key) >= kv.Value - Eps);
        return new RefundForm
        {
            Remaining = remaining,
            Wanted = wanted,
            Full = full,
            Exceeds = exceeds,
            Total = total,
            Restock = restockManual ?? true,
            DefaultMethod = target.PayMethod switch
            {
                ReceiptPayMethod.Card or ReceiptPayMethod.ExternalOnline => ReceiptPayMethod.Card,
                _ => ReceiptPayMethod.Cash,
            },
        };
    }
}

/// <summary>Реестр не ответил на возврат: возврат остался недоигранным и будет продолжен.</summary>
public sealed class RefundUncertainException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Реестр отказал: возвращается больше, чем осталось по чеку.</summary>
public sealed class RefundExceedsException(string message) : Exception(message);
