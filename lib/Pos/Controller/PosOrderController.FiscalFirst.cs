using System.Globalization;
using Garvora.Pos.Money.FiscalFirst;

namespace Garvora.Pos.Controller;

public sealed partial class PosControllerServices
{
    /// <summary>Файл журнала недоведённых fiscal-first оплат; null — журнал только в памяти.</summary>
    public string? FiscalFirstPath { get; init; }
}

/// <summary>
/// Недоведённые fiscal-first оплаты (чек пробит, оплата не записана): какие заказы ждут — для экрана заказа, списка
/// счетов и закрытия смены. Журнал общий с листом оплаты.
/// </summary>
public sealed partial class PosOrderController
{
    private FiscalFirstJournal? _fiscalFirst;

    public FiscalFirstJournal FiscalFirstJournal => _fiscalFirst ??= new FiscalFirstJournal(_services.FiscalFirstPath);

    /// <summary>Ожидающие оплаты точки; null — всех точек.</summary>
    public IReadOnlyList<FiscalFirstPending> FiscalFirstAwaiting(string? locationId) => FiscalFirstJournal.At(locationId);

    /// <summary>Заказы точки с недоведённой оплатой.</summary>
    public IReadOnlySet<string> FiscalFirstAwaitingIds(string? locationId) =>
        new HashSet<string>(FiscalFirstAwaiting(locationId).Select(p => p.OrderId), StringComparer.OrdinalIgnoreCase);

    /// <summary>Оплата, остановившаяся на этом заказе; нет — null.</summary>
    public FiscalFirstPending? FiscalFirstAwaitingOf(string locationId, string orderId) =>
        FiscalFirstJournal.Of(orderId)?.Pending is { } p && string.Equals(p.LocationId, locationId, StringComparison.OrdinalIgnoreCase) ? p : null;

    /// <summary>Метка счёта в списке: «чек пробит · № 12»; оплаты нет — null.</summary>
    public string? FiscalFirstBadge(string locationId, string orderId)
    {
        if (FiscalFirstAwaitingOf(locationId, orderId) is not { } p) return null;
        var t = PosFiscalFirstTexts.ForLocale(_options.Locale);
        return p.FiscalNo is { Length: > 0 } no ? $"{t.Badge} · № {no}" : t.Badge;
    }

    /// <summary>Вопрос перед записью оплаты другим способом: номер чека, сумма, с какого способа на какой.</summary>
    public string FiscalFirstOtherAsk(FiscalFirstPending ff, string to)
    {
        var t = PosFiscalFirstTexts.ForLocale(_options.Locale);
        string Way(string m) => m == "card" ? t.MethodCard : t.MethodCash;
        return PosFiscalFirstTexts.Fill(t.OtherAsk, ("no", ff.FiscalNo ?? "—"),
            ("amount", ff.Amount.ToString("0.00", CultureInfo.InvariantCulture)), ("from", Way(ff.Method)), ("to", Way(to)));
    }
}
