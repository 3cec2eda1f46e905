using Garvora.Pos.Controller;

namespace Garvora.Pos.Money;

/// <summary>Ход оплаты по QR: ждём первых денег, оплачено частично, сумма покрыта.</summary>
public enum QrPayPhase { Waiting, Partial, Covered }

/// <summary>
/// Состояние счёта в окне QR-оплаты: сколько осталось к оплате (в копейках), сколько пришло онлайн с открытия окна,
/// и закрыт ли счёт уже не этим окном.
/// </summary>
public sealed record QrPayState(QrPayPhase Phase, long DueMinor, long OnlineSinceOpenMinor, bool ClosedElsewhere);

/// <summary>Состояние онлайн-провайдера оплаты точки: провайдер, подключён ли, какие способы даёт.</summary>
public sealed record OnlinePayStatus(string Provider, bool Active, IReadOnlyList<string> Methods);

/// <summary>Правила QR-оплаты счёта: когда её можно предложить и как читать оплаты заказа.</summary>
public static partial class QrPayFlow
{
    /// <summary>На экране есть сумма к оплате: у чека или у открытого заказа.</summary>
    public static bool MoneyDue(TakingUi ui) => Math.Max(ui.Total, ui.TargetOrder?.TotalAmount ?? 0) > 0.004;

    /// <summary>В чеке есть новые, ещё не отправленные позиции: облако счёта их не знает.</summary>
    public static bool UnsentNew(TakingUi ui) => ui.NewCount > 0;

    /// <summary>Провайдеры, через которые точка принимает онлайн-оплату; выключена у точки — ни одного.</summary>
    public static IReadOnlyList<string> Providers(bool enabled, IReadOnlyList<OnlinePayStatus>? statuses) =>
        !enabled || statuses is null ? [] : statuses.Where(s => s.Active).Select(s => s.Provider).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Фаза по сумме счёта и оплатам: оплаты, что были на заказе до открытия окна (<paramref name="known"/>), не
    /// считаются пришедшими через него. Счёт в статусе paid/closed, а в окне сумма не покрыта — закрыт в другом месте.
    /// </summary>
    public static QrPayState Of(long totalMinor, IEnumerable<(string? Id, long AmountMinor, bool Online)> parts, IReadOnlySet<string> known, string? status)
    {
        var list = parts.ToList();
        var paid = list.Sum(p => p.AmountMinor);
        var since = list.Where(p => p.Online && !known.Contains(p.Id ?? "")).Sum(p => p.AmountMinor);
        var due = Math.Max(0, totalMinor - paid);
        var phase = due == 0 && totalMinor > 0 ? QrPayPhase.Covered : since > 0 ? QrPayPhase.Partial : QrPayPhase.Waiting;
        var closed = status is "paid" or "closed" or "completed" or "cancelled";
        return new QrPayState(phase, due, since, closed && phase != QrPayPhase.Covered);
    }
}
