using System.Globalization;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>Кнопка быстрого способа оплаты: id, название, значок и способ, которым она проводится.</summary>
public sealed record TenderShortcut(string Id, string Name, string? Icon, string Method);

/// <summary>Иностранная валюта, которую принимают наличными: код, курс (единиц своей валюты за одну) и дата курса (yyyy-MM-dd).</summary>
public sealed record ForeignCashCurrency(string Code, double Rate, string RateDate);

/// <summary>Округление в пользу фонда: шаг и название фонда.</summary>
public sealed record DonationSettings(bool Enabled, string FundName, double Step);

/// <summary>Настройки окна оплаты точки: быстрые способы, иностранная наличность, пожертвование.</summary>
public sealed record PayOptionsSettings(IReadOnlyList<TenderShortcut> Tenders, IReadOnlyList<ForeignCashCurrency> Currencies, DonationSettings Donation)
{
    public static PayOptionsSettings None { get; } = new([], [], new DonationSettings(false, "", 0));
}

/// <summary>Выбор кассира на листе: быстрый способ, валюта наличных, пожертвование.</summary>
public sealed record PaySheetOptions(string? TenderId, string? FxCode, bool DonateOn)
{
    public static PaySheetOptions None { get; } = new(null, null, false);
}

/// <summary>Что известно листу оплаты: настройки точки, показанные разделы, способ, без связи, картой уже платили, страна, валюта, менеджер.</summary>
public sealed record PayOptionsContext(PayOptionsSettings Settings, IReadOnlySet<string> Shown, string Method, bool Offline,
    bool CardPaid, string? Country, string Currency, bool Manager);

/// <summary>Принятая иностранная наличность: код, курс, сколько дали в валюте и сколько это в своей.</summary>
public sealed record PosFxTender(string Code, double Rate, double Received, double Local);

/// <summary>Надбавки к оплате из настроек оплаты: пожертвование, быстрый способ (его название), иностранная наличность.</summary>
public sealed record PosPayExtras(double Donation, string? Custom, PosFxTender? Fx);

/// <summary>Пересчёт иностранной наличности: к оплате в валюте, сдача в своей, нехватка в валюте.</summary>
public sealed record ForeignCashQuote(double Received, double LocalEquiv, double ShortForeign, double Change);

/// <summary>Иностранная наличность: пересчёт по курсу и даты курса.</summary>
public static class ForeignCash
{
    /// <summary>Сколько в валюте за сумму в своей; вверх до сотых, чтобы хватило.</summary>
    public static double Due(double local, double rate) => rate <= 0 ? 0 : Math.Ceiling(Math.Round(local / rate * 100, 6)) / 100;

    public static string Format(double amount, string code) => amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + code;

    public static string TodayLocal() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Курс не сегодняшний (или дата не читается).</summary>
    public static bool RateStale(string rateDate, string today) => rateDate != today;

    /// <summary>Дата курса коротко: в этом году — «дд.ММ», иначе «дд.ММ.гггг»; нечитаемая — как есть.</summary>
    public static string ShortDate(string rateDate, string today) =>
        DateTime.TryParseExact(rateDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString(today.StartsWith(rateDate[..4], StringComparison.Ordinal) ? "dd.MM" : "dd.MM.yyyy", CultureInfo.InvariantCulture)
            : rateDate;

    public static ForeignCashQuote Quote(double localDue, ForeignCashCurrency fx, double received)
    {
        var due = Due(localDue, fx.Rate);
        var local = CashTender.Round2(received * fx.Rate);
        return new ForeignCashQuote(received, local, Math.Max(0, CashTender.Round2(due - received)), Math.Max(0, CashTender.Round2(local - localDue)));
    }
}

/// <summary>Правила разделов окна оплаты: какие показать, во что обходится выбор, готов ли он.</summary>
public static class CheckoutPayOptions
{
    private static readonly string[] DefaultOrder = ["tenderShortcuts", "currencyTender", "quickCash", "donationRoundUp", "receiptContact"];

    /// <summary>Разделы, которые показывает вид точки; вид ещё не прочитан — ни одного.</summary>
    public static IReadOnlySet<string> ShownOf(Controller.PosViewSettings? view) =>
        (view?.PayOptionsShown ?? []).ToHashSet(StringComparer.Ordinal);

    /// <summary>Порядок разделов из вида точки; без вида — обычный.</summary>
    public static IReadOnlyList<string> Order(Controller.PosViewSettings? view) => view?.PayOptionsOrder ?? [];

    /// <summary>Разделы по порядку точки (неназванные — в обычном порядке следом), только те, что сейчас к месту.</summary>
    public static IEnumerable<string> Sections(IReadOnlyList<string> order, PayOptionsContext c, PaySheetOptions o, bool receiptContactShown) =>
        order.Concat(DefaultOrder).Distinct().Where(s => s switch
        {
            "tenderShortcuts" => c.Shown.Contains(s) && !c.Offline,
            "currencyTender" => c.Shown.Contains(s) && c.Method == "cash" && o.TenderId is null,
            "quickCash" => c.Method == "cash" && o.TenderId is null && o.FxCode is null,
            "donationRoundUp" => c.Shown.Contains(s),
            "receiptContact" => receiptContactShown,
            _ => false,
        });

    public static IReadOnlyList<TenderShortcut> Tenders(PayOptionsContext c) => c.Settings.Tenders;

    /// <summary>Валюты с курсом, кроме своей.</summary>
    public static IReadOnlyList<ForeignCashCurrency> Currencies(PayOptionsContext c, PaySheetOptions o) =>
        c.Settings.Currencies.Where(x => x.Rate > 0 && !string.Equals(x.Code, c.Currency, StringComparison.OrdinalIgnoreCase)).ToList();

    public static ForeignCashCurrency? Fx(PayOptionsContext c, PaySheetOptions o) =>
        c.Method == "cash" && o.FxCode is { } code ? Currencies(c, o).FirstOrDefault(x => x.Code == code) : null;

    /// <summary>Пересчёт принятой валюты; валюта не выбрана — null.</summary>
    public static ForeignCashQuote? FxQuote(PayOptionsContext c, PaySheetOptions o, double due, string? received) =>
        Fx(c, o) is { } fx ? ForeignCash.Quote(Payable(c, o, due), fx, CashTender.Parse(received) ?? 0) : null;

    /// <summary>Валюты хватает (или валюта не выбрана).</summary>
    public static bool FxEnough(PayOptionsContext c, PaySheetOptions o, double due, string? received) =>
        FxQuote(c, o, due, received) is not { } q || q.Received > 0 && q.ShortForeign == 0;

    /// <summary>Пожертвование: до следующего шага фонда; ровно на шаге — ничего.</summary>
    public static double DonationQuote(PayOptionsContext c, PaySheetOptions o, double due)
    {
        var d = c.Settings.Donation;
        if (!d.Enabled || d.Step <= 0 || due <= 0) return 0;
        var up = Math.Ceiling(Math.Round(due / d.Step, 6)) * d.Step;
        return CashTender.Round2(up - due);
    }

    /// <summary>К оплате с выбранным пожертвованием.</summary>
    public static double Payable(PayOptionsContext c, PaySheetOptions o, double payable) =>
        o.DonateOn ? CashTender.Round2(payable + DonationQuote(c, o, payable)) : payable;

    /// <summary>Способ, которым проводится оплата: быстрого способа — его, иначе выбранный.</summary>
    public static string PayMethod(PayOptionsContext c, PaySheetOptions o) =>
        o.TenderId is { } id && c.Settings.Tenders.FirstOrDefault(t => t.Id == id) is { } t ? t.Method : c.Method;

    /// <summary>Способ для цен счёта (скидка за наличные и округление — по нему).</summary>
    public static string PriceMethod(PayOptionsContext c, PaySheetOptions o) => PayMethod(c, o);

    public static PosPayExtras? Extras(PayOptionsContext c, PaySheetOptions o, double due, string? fxReceived)
    {
        var donation = o.DonateOn ? DonationQuote(c, o, due) : 0;
        var custom = o.TenderId is { } id ? c.Settings.Tenders.FirstOrDefault(t => t.Id == id)?.Name : null;
        var fx = Fx(c, o) is { } cur && FxQuote(c, o, due, fxReceived) is { Received: > 0 } q
            ? new PosFxTender(cur.Code, cur.Rate, q.Received, q.LocalEquiv)
            : null;
        return donation == 0 && custom is null && fx is null ? null : new PosPayExtras(donation, custom, fx);
    }
}
