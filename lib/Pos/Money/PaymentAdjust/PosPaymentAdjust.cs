using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>
/// Настройки смены способа оплаты у точки: включена ли, в каких странах (пусто — везде), сколько дней после оплаты
/// можно менять (0 — без срока), всегда ли спрашивать PIN.
/// </summary>
public sealed record PosPaymentAdjustSettings(bool Enabled, IReadOnlyList<string> Countries, int WindowDays, bool PinAlways);

/// <summary>Сумма способа оплаты на заказе (в копейках).</summary>
public sealed record AdjustTender(string Method, long Minor);

/// <summary>Проведённая смена способа: номер по заказу, откуда, куда, сколько (в копейках), ключ операции.</summary>
public sealed record AdjustRecord(int Number, string From, string To, long Minor, string? OpId);

/// <summary>
/// Оплаченный заказ для смены способа: оплаты по способам, прошлые смены, всего оплачено, день оплаты (yyyy-MM-dd),
/// открыта ли ещё смена, в которую оплачен.
/// </summary>
public sealed record PaymentAdjustOrder(string OrderId, IReadOnlyList<AdjustTender> Tenders, IReadOnlyList<AdjustRecord> Adjustments,
    long? PaidMinor, string PaidDate, bool ShiftOpen);

/// <summary>Кто одобряет: учётная запись и есть ли у неё роль смены способа оплаты.</summary>
public sealed record AdjustApprover(string? Sub, bool AdjustRole);

/// <summary>Кассир у смены способа: может ли менять сам, его учётная запись и роли.</summary>
public sealed record AdjustOperator(bool CanAdjustPayment, string? Sub, IReadOnlyList<string> Roles)
{
    /// <summary>Роль, с которой смена способа идёт без PIN.</summary>
    public const string AdjustRole = "payment_adjust";
}

/// <summary>Что введено в окне смены способа.</summary>
public sealed record PaymentAdjustInput(PosPaymentAdjustSettings Settings, string Country, PaymentAdjustOrder Order, string From, string To,
    string AmountText, string? Code, bool Marked, bool IsRu, bool FiscalKnown, AdjustApprover? Approver)
{
    /// <summary>Введённая сумма (NaN — не число).</summary>
    public double Amount => PosPaymentAdjust.ParseAmount(AmountText);
}

/// <summary>
/// Решение по смене способа: <see cref="Refusal"/> — код отказа (null — можно), <see cref="NeedsPin"/> — нужен PIN
/// с ролью, <see cref="FiscalMode"/> — "correctionPair" (ККТ: чек возврата прихода и новый чек прихода) или "none",
/// <see cref="Signed"/> — сумма в копейках, <see cref="Warning"/> — движение наличных в ящике.
/// </summary>
public sealed record AdjustVerdict
{
    public string? Refusal { get; init; }
    public bool Ok => Refusal is null;
    public bool NeedsPin { get; init; }
    public string FiscalMode { get; init; } = "none";
    public long Signed { get; init; }
    public double Amount { get; init; }
    public string? FromMethod { get; init; }
    public string? ToMethod { get; init; }
    public string? ReasonCode { get; init; }
    public string? Warning { get; init; }
    /// <summary>Оплаты по способам после этой смены (для ККТ).</summary>
    public IReadOnlyList<AdjustTender>? TendersAfter { get; init; }
}

/// <summary>Коды причины смены способа.</summary>
public static class PaymentAdjustReasonKinds
{
    public const string Other = "other";
}

/// <summary>Как показать сумму наличными: копейки вверх, не ниже нуля.</summary>
public static class PaymentAdjustDisplayOperator
{
    public static long CeilNonNegative(long minor) => Math.Max(0L, minor);
}

/// <summary>
/// Смена способа оплаты уже оплаченного чека (например, карта → наличные): видна ли, с каких способов и на какие,
/// сколько можно перенести, решение по введённому, оплаты после переноса.
/// </summary>
public static class PosPaymentAdjust
{
    private static readonly string[] Movable = ["cash", "card"];

    /// <summary>Настройки точки из JSON ({"enabled", "countries", "windowDays", "pinAlways"}); нет или не читается — выключено.</summary>
    public static PosPaymentAdjustSettings Normalize(string? raw)
    {
        JsonObject? o = null;
        try { o = string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        if (o is null) return new PosPaymentAdjustSettings(false, [], 0, false);
        var countries = (o["countries"] as JsonArray)?.Select(c => ((string?)c ?? "").Trim().ToUpperInvariant())
            .Where(c => c.Length > 0).ToList() ?? [];
        var days = o["windowDays"] is JsonValue v && v.TryGetValue<int>(out var d) && d > 0 ? d : 0;
        return new PosPaymentAdjustSettings(o["enabled"] is JsonValue e && e.TryGetValue<bool>(out var on) && on, countries, days,
            o["pinAlways"] is JsonValue p && p.TryGetValue<bool>(out var pin) && pin);
    }

    public static bool Visible(PosPaymentAdjustSettings settings, string? country)
        => settings.Enabled && (settings.Countries.Count == 0 || settings.Countries.Contains((country ?? "").Trim().ToUpperInvariant()));

    /// <summary>
    /// Заказ из облака: оплаты (сумма с чаевыми) по способам, прошлые смены способа ("paymentAdjustments"), день
    /// оплаты по <paramref name="dayOf"/>, открыта ли смена оплаты (совпадает с открытой сейчас).
    /// </summary>
    public static PaymentAdjustOrder OrderOf(JsonObject canon, string? shiftId, Func<string?, string> dayOf)
    {
        var payments = (canon["payments"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var tenders = payments.GroupBy(p => (string?)p["method"] ?? "")
            .Select(g => new AdjustTender(g.Key, g.Sum(p => ToMinor((double?)p["amount"] ?? 0)))).ToList();
        var adjustments = (canon["paymentAdjustments"] as JsonArray)?.OfType<JsonObject>()
            .Select(a => new AdjustRecord((int?)a["number"] ?? 0, (string?)a["from"] ?? "", (string?)a["to"] ?? "",
                ToMinor((double?)a["amount"] ?? 0), (string?)a["opId"])).ToList() ?? [];
        var paidShift = payments.Select(p => (string?)p["shiftId"]).FirstOrDefault(s => s is not null) ?? (string?)canon["shiftId"];
        return new PaymentAdjustOrder((string?)canon["orderId"] ?? (string?)canon["id"] ?? "", tenders, adjustments,
            payments.Count == 0 ? null : tenders.Sum(t => t.Minor), dayOf((string?)canon["paidAt"]),
            shiftId is not null && paidShift == shiftId);
    }

    /// <summary>Оплаты по способам после всех смен способа.</summary>
    public static IReadOnlyList<AdjustTender> TendersAfter(IReadOnlyList<AdjustTender> tenders, IReadOnlyList<AdjustRecord> adjustments)
    {
        var sums = new Dictionary<string, long>();
        var order = new List<string>();
        void Add(string m, long v)
        {
            if (!sums.ContainsKey(m)) { sums[m] = 0; order.Add(m); }
            sums[m] += v;
        }
        foreach (var t in tenders) Add(t.Method, t.Minor);
        foreach (var a in adjustments) { Add(a.From, -a.Minor); Add(a.To, a.Minor); }
        return order.Where(m => sums[m] > 0).Select(m => new AdjustTender(m, sums[m])).ToList();
    }

    /// <summary>Способы, с которых можно перенести: переносимые, на которых что-то осталось.</summary>
    public static IReadOnlyList<string> Sources(PaymentAdjustOrder order, string? country)
        => TendersAfter(order.Tenders, order.Adjustments).Where(t => Movable.Contains(t.Method) && t.Minor > 0).Select(t => t.Method).ToList();

    /// <summary>Способы, на которые можно перенести с <paramref name="from"/>.</summary>
    public static IReadOnlyList<string> Targets(string from, string? country) => Movable.Where(m => m != from).ToList();

    /// <summary>Сколько стоит на способе сейчас — столько предлагается перенести.</summary>
    public static long InitialSliderMinor(PaymentAdjustOrder order, string from, string? country)
        => TendersAfter(order.Tenders, order.Adjustments).FirstOrDefault(t => t.Method == from)?.Minor ?? 0;

    /// <summary>Сумма из поля (точка или запятая); не число — NaN.</summary>
    public static double ParseAmount(string? text)
        => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

    /// <summary>
    /// Решение по введённому. Отказы: feature.off/feature.country, adjust.reason (нет причины), adjust.method (некуда
    /// или туда же), adjust.amount (не больше, чем стоит на способе, и больше нуля), adjust.window (прошло больше
    /// дней, чем разрешено), adjust.kkt_shift_closed (в России ККТ не ответила). PIN — пока нет одобряющего с ролью.
    /// </summary>
    public static AdjustVerdict Evaluate(string? reasonCode, PaymentAdjustInput input)
    {
        var amount = input.Amount;
        var minor = double.IsNaN(amount) ? 0 : ToMinor(amount);
        var after = TendersAfter(input.Order.Tenders, input.Order.Adjustments);
        var left = after.FirstOrDefault(t => t.Method == input.From)?.Minor ?? 0;
        string? refusal =
            !input.Settings.Enabled ? "feature.off"
            : !Visible(input.Settings, input.Country) ? "feature.country"
            : reasonCode is null ? "adjust.reason"
            : input.To.Length == 0 || input.To == input.From || !Targets(input.From, input.Country).Contains(input.To) ? "adjust.method"
            : double.IsNaN(amount) || minor <= 0 || minor > left ? "adjust.amount"
            : OutsideWindow(input.Settings.WindowDays, input.Order.PaidDate) ? "adjust.window"
            : input.IsRu && !input.FiscalKnown ? "adjust.kkt_shift_closed"
            : null;
        var moved = TendersAfter(after, [new AdjustRecord(0, input.From, input.To, minor, null)]);
        var drawer = input.To == "cash" ? minor : input.From == "cash" ? -minor : 0;
        return new AdjustVerdict
        {
            Refusal = refusal,
            NeedsPin = input.Approver is not { AdjustRole: true },
            FiscalMode = input.IsRu ? "correctionPair" : "none",
            Signed = minor,
            Amount = minor / 100.0,
            FromMethod = input.From,
            ToMethod = input.To.Length > 0 ? input.To : null,
            ReasonCode = reasonCode,
            Warning = drawer == 0 ? null : (drawer > 0 ? "+" : "−") + (Math.Abs(drawer) / 100.0).ToString("0.00", CultureInfo.InvariantCulture),
            TendersAfter = moved,
        };
    }

    /// <summary>Запись смены способа в реестр чеков (зеркало аудита).</summary>
    public static JsonObject ReceiptMirrorBody(string locationId, string opId, string receiptId, AdjustVerdict v, string? reason) => new()
    {
        ["locationId"] = locationId,
        ["opId"] = opId,
        ["receiptId"] = receiptId,
        ["from"] = v.FromMethod,
        ["to"] = v.ToMethod,
        ["amount"] = v.Amount,
        ["reasonCode"] = v.ReasonCode,
        ["reason"] = reason,
    };

    /// <summary>Способы чека сейчас: способ оплаты чека с переносами из его смен способа.</summary>
    public static IReadOnlyList<AdjustTender> ReceiptTendersNow(Receipt r)
    {
        var method = r.PayMethod.ToString().ToLowerInvariant();
        var adjustments = r.PaymentAdjustments.Select((a, i) => new AdjustRecord(i + 1, (string?)a["from"] ?? "", (string?)a["to"] ?? "",
            ToMinor((double?)a["amount"] ?? 0), (string?)a["opId"])).ToList();
        return TendersAfter([new AdjustTender(method, ToMinor(r.Total))], adjustments);
    }

    internal static long ToMinor(double amount) => (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);

    private static bool OutsideWindow(int days, string paidDate)
        => days > 0 && DateTime.TryParseExact(paidDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var paid)
           && (DateTime.Today - paid.Date).TotalDays > days;
}

/// <summary>Команда «Сменить способ оплаты» в списке команд кассы.</summary>
public static class PosPaymentAdjustCommands
{
    public static string? Label(string id, PosPaymentAdjustTexts t) => id == "paymentAdjust" ? t.Title : null;

    public static string? Hint(string id, PosPaymentAdjustTexts t) => id == "paymentAdjust" ? t.CommandHint : null;
}
