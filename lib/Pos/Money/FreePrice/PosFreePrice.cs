using System.Globalization;

namespace Garvora.Pos.Money.FreePrice;

/// <summary>
/// Свободная цена точки (раздел "freePrice" настроек точки): позиция открытой цены, смена цены строки,
/// PIN всегда, наибольшая сумма, название позиции по умолчанию, коды причин, налоговый профиль.
/// </summary>
public sealed record PosFreePriceSettings
{
    public bool OpenAmount { get; init; } = true;
    public bool PriceOverride { get; init; } = true;
    /// <summary>PIN менеджера нужен даже тому, кому право дано.</summary>
    public bool PinAlways { get; init; }
    /// <summary>Наибольшая цена единицы; null — без предела.</summary>
    public double? MaxAmount { get; init; }
    public string? OpenAmountName { get; init; }
    public string[] Reasons { get; init; } = ["no_card", "price_error", "damaged", "promo"];
    public string? TaxProfile { get; init; }
}

/// <summary>Кто набирает: его учётная запись и право ставить цену без PIN.</summary>
public sealed record FreePriceOperator(string? Sub, bool CanOpenAmount, bool CanPriceOverride);

/// <summary>Кто одобрил свободную цену PIN-ом.</summary>
public sealed record FreePriceApprover(string Sub, bool Approved);

/// <summary>Можно ли сейчас менять цены чека: оплачиваемый или закрытый заказ заперт.</summary>
public sealed record FreePriceOrderState(bool Locked);

/// <summary>Позиция открытой цены: цена единицы, количество, название (и, из формы продажи по цене, строка,
/// причина и одобривший).</summary>
public sealed record OpenAmountInput(double Amount, int Qty, string? Name)
{
    public OpenAmountInput(string lineId, double amount, int qty, string? name, string? reasonCode, string? reasonText,
        FreePriceApprover? approver) : this(amount, qty, name)
    {
        LineId = lineId;
        ReasonCode = reasonCode;
        ReasonText = reasonText;
        Approver = approver;
    }

    public string? LineId { get; init; }
    public string? ReasonCode { get; init; }
    public string? ReasonText { get; init; }
    public FreePriceApprover? Approver { get; init; }
}

/// <summary>Новая цена строки с причиной и одобрившим.</summary>
public sealed record PriceOverrideInput(string LineId, double Price, string? ReasonCode, string? ReasonText,
    FreePriceApprover? Approver);

/// <summary>Строка, которой меняют цену: цена меню, нынешняя цена, количество и что мешает смене.</summary>
public sealed record PriceLineState(string LineId, double BasePrice, double Price, double Quantity, bool Overridden,
    bool Sent, bool Comped, bool Weighed);

/// <summary>Событие журнала рисков: вид, строка, сумма.</summary>
public sealed record FreePriceRiskEvent(string Kind, string LineId, double Amount);

/// <summary>
/// Решение о свободной цене. <see cref="Ok"/> — можно ставить; <see cref="NeedsPin"/> — нужен PIN менеджера
/// (это не отказ); иначе <see cref="Refusal"/> — код отказа.
/// </summary>
public sealed record FreePriceVerdict
{
    public bool Ok { get; init; }
    public bool NeedsPin { get; init; }
    public string Refusal { get; init; } = "";
    public string LineId { get; init; } = "";
    /// <summary>Цена единицы, которую ставят.</summary>
    public double Price { get; init; }
    public int Qty { get; init; } = 1;
    public string? ReasonCode { get; init; }
    /// <summary>Смена цены строки возвращает цену меню.</summary>
    public bool Reset { get; init; }
    /// <summary>Отклонение от цены меню в процентах.</summary>
    public double Percent { get; init; }
    /// <summary>"down", "up" или "same".</summary>
    public string Direction { get; init; } = "same";
    public IReadOnlyList<FreePriceRiskEvent> RiskEvents { get; init; } = [];

    internal static FreePriceVerdict Refused(string code) => new() { Refusal = code };
}

/// <summary>Правила свободной цены: отказ, PIN или согласие — из настроек, прав кассира и строки.</summary>
public static class PosFreePrice
{
    public static double Round2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public static double AmountAbsolute(double amount) => Math.Abs(amount);

    public static string? TaxProfileOf(PosFreePriceSettings s) => string.IsNullOrWhiteSpace(s.TaxProfile) ? null : s.TaxProfile;

    /// <summary>Сумма из текста ("12,50" и "12.50"); не число — NaN.</summary>
    public static double ParseAmount(string? text)
    {
        var t = (text ?? "").Trim().Replace(',', '.');
        return double.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
    }

    /// <summary>Процент для показа: не больше одного знака после запятой.</summary>
    public static string PercentText(double percent) =>
        Math.Round(percent, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);

    public static double BasePrice(PriceLineState state) => state.BasePrice;

    /// <summary>Почему строке нельзя сменить цену; null — можно.</summary>
    public static string? LineRefusal(PriceLineState state) =>
        state.Sent ? "line.sent"
        : state.Comped ? "line.comped"
        : state.Weighed ? "line.weighed"
        : null;

    private static bool Approved(FreePriceApprover? approver) => approver is { Approved: true } a && a.Sub.Length > 0;

    /// <summary>Позиция открытой цены из диалога «Товар по цене».</summary>
    public static FreePriceVerdict Decide(PosFreePriceSettings s, FreePriceOperator op, OpenAmountInput input,
        FreePriceApprover? approver, string lineId, string? reasonCode, bool ruMarking)
    {
        if (!s.OpenAmount) return FreePriceVerdict.Refused("feature.off");
        if (double.IsNaN(input.Amount) || input.Amount <= 0) return FreePriceVerdict.Refused("amount.invalid");
        if (input.Qty <= 0) return FreePriceVerdict.Refused("qty.invalid");
        if (s.MaxAmount is { } max && AmountAbsolute(input.Amount) > max) return FreePriceVerdict.Refused("amount.limit");
        if (s.Reasons.Length > 0 && reasonCode is not null && !s.Reasons.Contains(reasonCode))
            return FreePriceVerdict.Refused("reason.unknown");
        var pin = (s.PinAlways || !op.CanOpenAmount) && !Approved(approver);
        if (pin) return new FreePriceVerdict { NeedsPin = true, LineId = lineId };
        var total = Round2(input.Amount * input.Qty);
        return new FreePriceVerdict
        {
            Ok = true,
            LineId = lineId,
            Price = Round2(input.Amount),
            Qty = input.Qty,
            ReasonCode = reasonCode,
            RiskEvents = [new FreePriceRiskEvent("freePrice.openAmount", lineId, total)],
        };
    }

    /// <summary>Новая цена строки; <paramref name="reset"/> — вернуть цену меню (PIN не нужен).</summary>
    public static FreePriceVerdict DecideLinePrice(PosFreePriceSettings s, FreePriceOperator op, PriceLineState state,
        double newPrice, bool reset, FreePriceApprover? approver)
    {
        if (!s.PriceOverride) return FreePriceVerdict.Refused("feature.off");
        if (LineRefusal(state) is { } blocked) return FreePriceVerdict.Refused(blocked);
        if (reset) newPrice = state.BasePrice;
        if (double.IsNaN(newPrice) || newPrice < 0) return FreePriceVerdict.Refused("price.invalid");
        if (!reset && s.MaxAmount is { } max && newPrice > max) return FreePriceVerdict.Refused("amount.limit");
        var gap = newPrice - state.BasePrice;
        var percent = state.BasePrice > 0 ? Math.Abs(gap) / state.BasePrice * 100 : 0;
        var direction = Math.Abs(gap) < 0.005 ? "same" : gap < 0 ? "down" : "up";
        var verdict = new FreePriceVerdict
        {
            LineId = state.LineId,
            Price = Round2(newPrice),
            Qty = (int)Math.Max(1, Math.Round(state.Quantity)),
            Reset = reset,
            Percent = percent,
            Direction = direction,
        };
        if (!reset && (s.PinAlways || !op.CanPriceOverride) && !Approved(approver)) return verdict with { NeedsPin = true };
        var damage = Round2(Math.Max(0, state.Price - newPrice) * state.Quantity);
        return verdict with
        {
            Ok = true,
            RiskEvents = [new FreePriceRiskEvent(reset ? "freePrice.reset" : "freePrice.override", state.LineId, damage)],
        };
    }

    /// <summary>Форма продажи по цене: то же, что <see cref="Decide"/>, но заказ может быть заперт.</summary>
    public static FreePriceVerdict EvaluateOpenAmountAdd(PosFreePriceSettings s, FreePriceOperator op,
        FreePriceOrderState order, string? country, string? barcode, OpenAmountInput input) =>
        order.Locked ? FreePriceVerdict.Refused("order.locked")
        : Decide(s, op, input, input.Approver, input.LineId ?? "", input.ReasonCode,
            barcode is not null && string.Equals(country, "RU", StringComparison.OrdinalIgnoreCase));

    /// <summary>Форма смены цены строки: то же, что <see cref="DecideLinePrice"/>, но заказ может быть заперт.</summary>
    public static FreePriceVerdict EvaluatePriceOverrideSet(PosFreePriceSettings s, FreePriceOperator op,
        FreePriceOrderState order, PriceLineState state, PriceOverrideInput input) =>
        order.Locked ? FreePriceVerdict.Refused("order.locked")
        : DecideLinePrice(s, op, state, input.Price, false, input.Approver);
}

/// <summary>Команды палитры «Товар по цене» и «Произвольная цена».</summary>
public static class PosFreePriceCommands
{
    public static string? Label(string id, PosFreePriceTexts t) => id switch
    {
        "openAmountItem" => t.OpenAmount,
        "linePriceOverride" => t.PriceOverride,
        _ => null,
    };

    /// <summary>Почему команда сейчас не сработает; null — сработает (или команда чужая).</summary>
    public static string? Hint(string id, Garvora.Pos.Catalog.PosCommandContext c, PosFreePriceTexts t, string? lineRefusal) => id switch
    {
        "openAmountItem" when !c.Is("freePrice.openAmount") => t.RefusalFeatureOff,
        "openAmountItem" when c.Is("freePrice.locked") => t.RefusalText("order.locked"),
        "linePriceOverride" when !c.Is("freePrice.priceOverride") => t.RefusalFeatureOff,
        "linePriceOverride" when c.Is("freePrice.locked") => t.RefusalText("order.locked"),
        "linePriceOverride" when !c.Is("freePrice.line") => t.PickLine,
        "linePriceOverride" when lineRefusal is not null => t.RefusalText(lineRefusal),
        _ => null,
    };
}
