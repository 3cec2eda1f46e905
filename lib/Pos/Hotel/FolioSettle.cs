using System.Globalization;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Hotel;

/// <summary>Начисление на счёт гостя: заказ бара/ресторана, записанный на номер.</summary>
public sealed record FolioCharge(string Id, double Amount, string? OrderId = null, string? Note = null, string? At = null);

/// <summary>Оплата по счёту гостя (минус — возврат переплаты); Op — операция расчёта, которой она пришла.</summary>
public sealed record FolioPayment(double Amount, string Method, string? Op = null, string? At = null);

/// <summary>Счёт гостя (фолио) точки: начисления на номер, оплаты и холды бара.</summary>
public sealed record PosFolio(string Id, string LocationId, string Label, string Currency, string? RoomId)
{
    public IReadOnlyList<FolioCharge> Charges { get; init; } = [];
    public IReadOnlyList<FolioPayment> Payments { get; init; } = [];
    public IReadOnlyList<FolioHold> Holds { get; init; } = [];
    /// <summary>Счёт закрыт расчётом.</summary>
    public bool Closed { get; init; }
    /// <summary>Предел долга по счёту; null — без предела.</summary>
    public double? CreditLimit { get; init; }

    /// <summary>Почему на счёт нельзя начислить сумму: "no_post" — счёт закрыт, "charge_limit" — выйдет за предел; null — можно.</summary>
    public string? ChargeBlock(double amount) =>
        Closed ? "no_post" : CreditLimit is { } limit && FolioMoney.Balance(this) + amount > limit + 0.005 ? "charge_limit" : null;
}

/// <summary>Чем кончается расчёт по счёту: гость уезжает (счёт закрывается), гость живёт дальше (оплата за
/// проживание, счёт открыт), проживание прочитать не удалось (счёт тоже не закрываем).</summary>
public enum FolioStay { Returning, StayPayment, Unknown }

/// <summary>Одна часть расчёта: способ, сколько уходит в счёт, сколько принято (наличные сверх суммы — сдача).</summary>
public sealed record FolioTender(string Method, double Amount, double Received);

/// <summary>
/// План расчёта по счёту: операция (одна на попытку над этим состоянием счёта), только оплата или закрытие, остаток
/// в копейках (минус — переплата), части оплаты и сдача.
/// </summary>
public sealed record FolioSettlePlan(string FolioId, string Op, bool PayOnly, long BalanceMinor, IReadOnlyList<FolioTender> Tenders, double Change);

/// <summary>Деньги счёта: остаток = начисления − оплаты (нечисловые суммы не считаются).</summary>
public static class FolioMoney
{
    public static double Balance(PosFolio f) => CashTender.Round2(
        f.Charges.Sum(c => double.IsFinite(c.Amount) ? c.Amount : 0) - f.Payments.Sum(p => double.IsFinite(p.Amount) ? p.Amount : 0));
}

/// <summary>Правила расчёта по счёту гостя: ворота проживания, ввод наличных, блокировка кнопки, план.</summary>
public static class FolioSettle
{
    /// <summary>
    /// Гость ещё живёт, когда его номер занят (occupants — занятые номера; null — не прочитаны) и этот счёт —
    /// последний открытый счёт номера. Счёт без номера (барный) закрывается.
    /// </summary>
    public static FolioStay StayGate(PosFolio folio, IReadOnlyList<PosFolio> folios, IReadOnlyCollection<string>? occupants)
    {
        if (string.IsNullOrEmpty(folio.RoomId)) return FolioStay.Returning;
        if (occupants is null) return FolioStay.Unknown;
        if (!occupants.Contains(folio.RoomId)) return FolioStay.Returning;
        var latest = folios.LastOrDefault(f => f.RoomId == folio.RoomId && !f.Closed);
        return latest is null || latest.Id == folio.Id ? FolioStay.StayPayment : FolioStay.Returning;
    }

    public static bool Overpaid(PosFolio f) => FolioMoney.Balance(f) < 0;

    /// <summary>Быстрые суммы наличными: ровно, затем ближайшие круглые купюры.</summary>
    public static IReadOnlyList<double> QuickCash(double balance) => CashTender.QuickOptions(balance);

    /// <summary>Сумма из поля: запятая как точка; пусто или не число — 0; до копеек.</summary>
    public static double ParseAmount(string? text) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? CashTender.Round2(v) : 0;

    /// <summary>
    /// Кнопка расчёта недоступна: идёт расчёт; оплата за проживание без долга; наличных меньше долга (пустое поле —
    /// ровно); в раздельной оплате наличные не часть долга (0 или весь долг и больше).
    /// </summary>
    public static bool Blocked(bool busy, bool payOnly, double balance, string method, string? cashText, bool split, string? splitCashText)
    {
        if (busy) return true;
        if (balance <= 0) return payOnly;
        if (split)
        {
            var cash = ParseAmount(splitCashText);
            return !(cash > 0 && cash < balance);
        }
        return method == "cash" && !string.IsNullOrWhiteSpace(cashText) && ParseAmount(cashText) + 1e-9 < balance;
    }

    /// <summary>
    /// План расчёта: долг — наличными (сдача с принятого), картой или частью наличными и остатком картой; переплата
    /// при закрытии — возврат выбранным способом; ноль — закрыть без денег. Attempt отличает повтор от новой попытки.
    /// </summary>
    public static FolioSettlePlan Plan(PosFolio folio, FolioStay stay, string method, string? cashText, bool split, string? splitCashText,
        int attempt)
    {
        var payOnly = stay != FolioStay.Returning;
        var balance = FolioMoney.Balance(folio);
        var tenders = new List<FolioTender>();
        var change = 0.0;
        if (balance > 0 && split)
        {
            var cash = Math.Min(ParseAmount(splitCashText), balance);
            tenders.Add(new FolioTender("cash", cash, cash));
            tenders.Add(new FolioTender("card", CashTender.Round2(balance - cash), CashTender.Round2(balance - cash)));
        }
        else if (balance > 0 && method == "cash")
        {
            var received = string.IsNullOrWhiteSpace(cashText) ? balance : ParseAmount(cashText);
            change = Math.Max(0, CashTender.Round2(received - balance));
            tenders.Add(new FolioTender("cash", balance, received));
        }
        else if (balance > 0)
            tenders.Add(new FolioTender(method, balance, balance));
        else if (balance < 0 && !payOnly)
            tenders.Add(new FolioTender(method, balance, balance));
        var op = string.Join(':', folio.Id, payOnly ? "stay" : "settle",
            folio.Payments.Count.ToString(CultureInfo.InvariantCulture), attempt.ToString(CultureInfo.InvariantCulture));
        return new FolioSettlePlan(folio.Id, op, payOnly, (long)Math.Round(balance * 100, MidpointRounding.AwayFromZero), tenders, change);
    }
}
