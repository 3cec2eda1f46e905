using System.Globalization;

namespace Garvora.Pos.Money.TaxFree;

/// <summary>
/// Такс-фри точки: включён ли, оператор ("self" — точка сама выдаёт документ, "other" — оператор по имени), id продавца
/// у оператора, портал оператора, порог покупки и считается ли он с НДС.
/// </summary>
public sealed record TaxFreeSettings
{
    public bool Enabled { get; init; }
    public string Operator { get; init; } = "other";
    public string? OperatorName { get; init; }
    public string? MerchantId { get; init; }
    public string? PortalUrl { get; init; }
    public decimal? MinTotal { get; init; }
    public bool MinIncludesVat { get; init; } = true;
}

/// <summary>Турист: имя как в паспорте, номер паспорта, страна паспорта и страна проживания (ISO-коды).</summary>
public sealed record TaxFreeTourist(string Name, string Passport, string PassportCountry, string ResidenceCountry);

/// <summary>
/// Отметка такс-фри на чеке: выдана (Issued) или аннулирована (VoidedAt, причина); вид ("document"/"operator"), оператор,
/// номер формы, суммы, страна и последние цифры паспорта, какие строки чека вошли.
/// </summary>
public sealed record TaxFreeMark(bool Issued, string Kind, string Operator, string FormNumber, string IssuedAt, double GoodsTotal, double VatTotal,
    string PassportCountry, string? PassportLast4, IReadOnlyList<int> Lines)
{
    public string? VoidedAt { get; init; }
    public string? VoidReason { get; init; }
}

/// <summary>Чек продажи для такс-фри: чек реестра и его отметка.</summary>
public sealed record TaxFreeReceipt(Receipt Source, TaxFreeMark? Mark)
{
    public string Id => Source.Id;
    public int Number => Source.Number;
    public double Total => Source.Total;
    public string IssuedAt => Source.IssuedAt;
}

/// <summary>Строка проверки: сумма, НДС (по ставке), почему не входит (service, excise, refunded, noVat; null — входит).</summary>
public sealed record TaxFreeLine(int Idx, string Name, double Qty, double Total, double Vat, int? VatRatePct, string? Excluded);

/// <summary>Порог покупки и считается ли он с НДС.</summary>
public sealed record TaxFreeThreshold(double Amount, bool WithVat);

/// <summary>
/// Проверка чека: строки, входящие товары, их сумма и НДС, НДС посчитан по ставке страны (Approx), порог, причина
/// отказа (not_sale, pending, no_lines, below_min; null — можно оформлять).
/// </summary>
public sealed record TaxFreeCheck(IReadOnlyList<TaxFreeLine> Lines, IReadOnlyList<TaxFreeLine> Goods, double GoodsTotal, double VatTotal, bool Approx,
    TaxFreeThreshold? Threshold, string? Block)
{
    public bool Ok => Block is null;
}

/// <summary>
/// Правило страны: стандартная ставка НДС, законный порог покупки (с НДС или без), имя латиницей, граждане каких стран
/// права не имеют, сверено ли с источником и сам источник.
/// </summary>
public sealed record TaxFreeRule(string Country, int VatRatePct, decimal? MinTotal, bool MinIncludesVat, bool LatinName,
    IReadOnlyList<string> ExcludedPassports, bool Verified, string Source);

/// <summary>Правила такс-фри по странам: проверка чека, данных туриста и номера формы.</summary>
public static class PosTaxFree
{
    private static readonly IReadOnlyList<TaxFreeRule> Rules =
    [
        new("RU", 20, 10000m, true, false, ["RU", "AM", "BY", "KZ", "KG"], true, "НК РФ, ст. 169.1"),
        new("TR", 20, null, true, true, ["TR"], false, "KDV Kanunu, md. 11"),
        new("DE", 19, null, true, true, [], false, "UStG § 6"),
        new("FR", 20, null, true, true, [], false, "CGI art. 262-0 bis"),
        new("IT", 22, null, true, true, [], false, "DPR 633/1972 art. 38-quater"),
        new("ES", 21, null, true, true, [], false, "Ley 37/1992 art. 21"),
    ];

    public static TaxFreeRule? RuleOf(string? country) =>
        Rules.FirstOrDefault(r => string.Equals(r.Country, country, StringComparison.OrdinalIgnoreCase));

    /// <summary>Операторы на выбор: точка сама или оператор по имени.</summary>
    public static IReadOnlyList<string> OperatorsFor(string? country) => ["self", "other"];

    /// <summary>Что выдаётся: свой документ точки ("document") или бланк оператора ("operator").</summary>
    public static string KindOf(TaxFreeSettings s, string? country) => s.Operator == "self" ? "document" : "operator";

    /// <summary>
    /// Проверяет чек: только продажа, с номером; строки за вычетом возвращённого (чеки возврата по этой продаже), НДС по
    /// стандартной ставке страны (в чеке ставок нет — приблизительно); порог из настроек или закона страны.
    /// </summary>
    public static TaxFreeCheck Check(TaxFreeReceipt receipt, IReadOnlyList<TaxFreeReceipt> receipts, TaxFreeSettings s, string? country)
    {
        var rate = RuleOf(country)?.VatRatePct;
        var refunded = receipts.Where(r => r.Source.Type == "refund" && r.Source.OriginalReceiptId == receipt.Id)
            .SelectMany(r => r.Source.Items).GroupBy(i => i.Idx).ToDictionary(g => g.Key, g => g.Sum(i => Math.Abs(i.Qty)));
        var lines = receipt.Source.Items.Select(i =>
        {
            var left = i.Qty - refunded.GetValueOrDefault(i.Idx);
            var total = i.Qty > 0 ? Math.Round(i.LineTotal * Math.Max(0, left) / i.Qty, 2) : 0;
            var excluded = left <= 0 ? "refunded" : rate is null or 0 ? "noVat" : null;
            var vat = excluded is null ? Math.Round(total * rate!.Value / (100 + rate.Value), 2) : 0;
            return new TaxFreeLine(i.Idx, i.Name, Math.Max(0, left), total, vat, rate, excluded);
        }).ToList();
        var goods = lines.Where(l => l.Excluded is null).ToList();
        var goodsTotal = Math.Round(goods.Sum(l => l.Total), 2);
        var vatTotal = Math.Round(goods.Sum(l => l.Vat), 2);
        var min = s.MinTotal ?? RuleOf(country)?.MinTotal;
        var withVat = s.MinTotal is null ? RuleOf(country)?.MinIncludesVat ?? true : s.MinIncludesVat;
        var threshold = min is { } m ? new TaxFreeThreshold((double)m, withVat) : null;
        var block = receipt.Source.Type != "sale" ? "not_sale"
            : receipt.Number <= 0 ? "pending"
            : goods.Count == 0 ? "no_lines"
            : threshold is { } t && (t.WithVat ? goodsTotal : goodsTotal - vatTotal) < t.Amount ? "below_min"
            : null;
        return new TaxFreeCheck(lines, goods, goodsTotal, vatTotal, true, threshold, block);
    }

    /// <summary>
    /// Ошибки данных туриста (поле → код): name (нет имени), nameLatin (не латиницей, где нужно), passport (меньше 5
    /// знаков), passportCountry/residence — country (не выбрана) или eaeu (гражданам этой страны права нет).
    /// </summary>
    public static IReadOnlyDictionary<string, string> Validate(TaxFreeTourist t, string kind, string? country)
    {
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        var rule = RuleOf(country);
        var name = t.Name.Trim();
        if (name.Length < 2) errors["name"] = "name";
        else if (rule?.LatinName == true && !name.All(c => char.IsAsciiLetter(c) || c is ' ' or '-' or '\'' or '.')) errors["name"] = "nameLatin";
        var passport = t.Passport.Trim();
        if (passport.Length < 5 || !passport.All(c => char.IsAsciiLetterOrDigit(c) || c == ' ')) errors["passport"] = "passport";
        if (t.PassportCountry.Length != 2) errors["passportCountry"] = "country";
        else if (rule is not null && rule.ExcludedPassports.Contains(t.PassportCountry.ToUpperInvariant())) errors["passportCountry"] = "eaeu";
        if (t.ResidenceCountry.Length != 2) errors["residence"] = "country";
        return errors;
    }

    /// <summary>Номер формы оператора: 6–40 латинских букв, цифр и дефисов.</summary>
    public static bool FormNumberOk(string text) =>
        text.Trim().Length is >= 6 and <= 40 && text.Trim().All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>Последние четыре знака паспорта.</summary>
    public static string? Last4(string passport)
    {
        var p = new string(passport.Where(char.IsAsciiLetterOrDigit).ToArray());
        return p.Length >= 4 ? p[^4..] : null;
    }

    public static string Money(double amount, string? currency) =>
        amount.ToString("#,0.00", CultureInfo.CurrentCulture) + (string.IsNullOrEmpty(currency) ? "" : " " + currency);
}

/// <summary>
/// Лист такс-фри: выбранный чек и чеки смены, настройки и страна точки, валюта, может ли сотрудник настраивать, вкладка
/// ("issue"/"settings"), идущая операция ("issue"/"void"; null — нет), сохранение настроек, загрузка списка, выбор не
/// найден, ошибка.
/// </summary>
public sealed record TaxFreeUi
{
    public string? ReceiptId { get; init; }
    public TaxFreeReceipt? Receipt { get; init; }
    public IReadOnlyList<TaxFreeReceipt>? Receipts { get; init; }
    public TaxFreeSettings Settings { get; init; } = new();
    public string? Country { get; init; }
    public string Currency { get; init; } = "";
    public bool CanConfigure { get; init; }
    public string Tab { get; init; } = "issue";
    public string? Busy { get; init; }
    public bool SavingSettings { get; init; }
    public bool ListLoading { get; init; }
    public bool PickError { get; init; }
    public string? Error { get; init; }
}
