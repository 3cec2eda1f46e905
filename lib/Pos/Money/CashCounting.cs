/*
 * Counts cash by denomination. A draft keeps the text typed for each denomination key plus a free
 * "rest" sum, and the static helpers validate it, step counts and turn it into a CashCount with a
 * rounded total. Keys are denominations formatted invariantly as "0.##", so the same value always
 * hits the same draft entry and parses back to that value. Sendable checks Errors first and then
 * emptiness, returning null in either case. The label texts are picked as Russian, Georgian or
 * English by locale.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace Garvora.Pos.Money;

/// <summary>Номиналы валюты: купюры и монеты по убыванию.</summary>
public sealed record Denominations(IReadOnlyList<double> Bills, IReadOnlyList<double> Coins);

/// <summary>Черновик подсчёта: набранное количество по ключу номинала (как набрано) и остаток суммой.</summary>
public sealed record CashCountDraft(ImmutableDictionary<string, string> Counts, string Rest)
{
    /// <summary>
    /// All changes go through with-expressions that build new drafts, so this starting instance is
    /// never altered.
    /// </summary>
    public static CashCountDraft Empty { get; } = new(ImmutableDictionary<string, string>.Empty, "");

    /// <summary>
    /// A denomination never touched returns "", the same as a row the user cleared.
    /// </summary>
    public string CountOf(double value) => Counts.TryGetValue(CashCounting.Key(value), out var s) ? s : "";

    /// <summary>
    /// A row typed as "0" still counts as input, even though FromDraft drops it.
    /// </summary>
    public bool HasInput => Rest.Length > 0 || Counts.Values.Any(v => v.Length > 0);
}

/// <summary>Одна строка подсчёта: номинал и количество.</summary>
public sealed record CashCountItem(double Value, int Count);

/// <summary>Подсчёт, который уходит с открытием/закрытием: строки, остаток, итог.</summary>
public sealed record CashCount(string? Currency, IReadOnlyList<CashCountItem> Items, double Rest)
{
    /// <summary>
    /// Rounding absorbs binary error: one item of 0.1 × 3 sums to 0.30000000000000004, and the
    /// total becomes 0.3.
    /// </summary>
    public double Total => Math.Round(Items.Sum(i => i.Value * i.Count) + Rest, 2);
}

/// <summary>Ошибки черновика: ключи строк с неверным количеством и неверный остаток.</summary>
public sealed record CashCountErrors(IReadOnlyList<string> Rows, bool Rest)
{
    public bool Any => Rows.Count > 0 || Rest;
}

/// <summary>Подсчёт наличных по номиналам: таблицы валют и правила черновика.</summary>
public static class CashCounting
{
    /// <summary>
    /// OrdinalIgnoreCase lets "rub" find the RUB table. A value may be both a bill and a coin, as
    /// RUB 10 is; CoinsBesideBills keeps it to one row.
    /// </summary>
    private static readonly Dictionary<string, Denominations> Tables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RUB"] = new([5000, 2000, 1000, 500, 200, 100, 50, 10], [10, 5, 2, 1]),
        ["GEL"] = new([200, 100, 50, 20, 10, 5], [2, 1, 0.5, 0.2, 0.1, 0.05]),
        ["KZT"] = new([20000, 10000, 5000, 2000, 1000, 500], [200, 100, 50, 20, 10, 5]),
        ["USD"] = new([100, 50, 20, 10, 5, 2, 1], [1, 0.5, 0.25, 0.1, 0.05, 0.01]),
        ["EUR"] = new([500, 200, 100, 50, 20, 10, 5], [2, 1, 0.5, 0.2, 0.1, 0.05, 0.02, 0.01]),
    };

    /// <summary>Таблица номиналов валюты; null — таблицы нет.</summary>
    public static Denominations? DenominationsFor(string? currency) =>
        currency != null && Tables.TryGetValue(currency, out var d) ? d : null;

    /// <summary>Монеты, которых нет среди купюр (у рубля 10 — и купюра, и монета; строка одна).</summary>
    public static IEnumerable<double> CoinsBesideBills(Denominations d) => d.Coins.Where(c => !d.Bills.Contains(c));

    /// <summary>
    /// For example, 5000 gives "5000", 0.5 gives "0.5" and 0.05 gives "0.05"; the invariant culture
    /// keeps a decimal-comma locale from changing the key, and FromDraft parses keys back with the
    /// same culture.
    /// </summary>
    public static string Key(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    public static string FormatDenomination(double value, string locale)
    {
        var culture = CultureOf(locale);
        // Values of 1 and above use group separators and no decimals, and smaller ones use two
        // decimals; in English, 5000 gives "5,000" and 0.5 gives "0.50".
        return value >= 1 ? value.ToString("#,0", culture) : value.ToString("0.00", culture);
    }

    /// <summary>
    /// Stores the trimmed text as typed without validating it; Errors flags bad rows later. Null
    /// becomes "".
    /// </summary>
    public static CashCountDraft SetCount(CashCountDraft draft, double value, string? text) =>
        draft with { Counts = draft.Counts.SetItem(Key(value), (text ?? "").Trim()) };

    /// <summary>±1 к строке; неверное количество считается нулём, меньше нуля не бывает.</summary>
    public static CashCountDraft Step(CashCountDraft draft, double value, int delta)
    {
        // Invalid or empty text counts as 0, so "abc" with +1 becomes "1", and "0" with −1 stays
        // "0". The result is written as invariant digits and overwrites the invalid text.
        var n = Math.Max(0, (CountOf(draft.CountOf(value)) ?? 0) + delta);
        return draft with { Counts = draft.Counts.SetItem(Key(value), n.ToString(CultureInfo.InvariantCulture)) };
    }

    /// <summary>
    /// For example, 0.05 with "3" gives 0.15; empty or invalid text gives 0.
    /// </summary>
    public static double RowSum(double value, string raw) => CountOf(raw) is { } n ? Math.Round(value * n, 2) : 0;

    /// <summary>
    /// Empty rows are not errors. Because CountOf uses NumberStyles.None, "-1", "1.5" and "1 000"
    /// are flagged. A non-empty rest is an error when CashShiftMath.ParseCountedCash returns null
    /// for it.
    /// </summary>
    public static CashCountErrors Errors(CashCountDraft draft) => new(
        [.. draft.Counts.Where(kv => kv.Value.Length > 0 && CountOf(kv.Value) == null).Select(kv => kv.Key)],
        draft.Rest.Trim().Length > 0 && CashShiftMath.ParseCountedCash(draft.Rest) == null);

    /// <summary>Подсчёт по черновику; неверные строки не считаются.</summary>
    public static CashCount FromDraft(CashCountDraft draft, string? currency)
    {
        // Keys are parsed back invariantly. Zero and invalid counts are dropped, and rows are
        // ordered by value, highest first, whatever order they were typed in.
        var items = draft.Counts
            .Select(kv => (Value: double.Parse(kv.Key, CultureInfo.InvariantCulture), Count: CountOf(kv.Value) ?? 0))
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Value)
            .Select(x => new CashCountItem(x.Value, x.Count))
            .ToList();
        // A rest that does not parse, including an empty one, counts as 0.
        return new CashCount(currency, items, CashShiftMath.ParseCountedCash(draft.Rest) ?? 0);
    }

    /// <summary>
    /// FromDraft keeps only positive counts, so a draft holding only zeros and no rest is empty.
    /// </summary>
    public static bool IsEmpty(CashCount count) => count.Items.Count == 0 && count.Rest == 0;

    /// <summary>Подсчёт, который можно отправить: без ошибок и не пустой.</summary>
    public static CashCount? Sendable(CashCountDraft draft, string? currency)
    {
        // One bad row or a bad rest blocks the whole count, even if every other row is valid.
        if (Errors(draft).Any) return null;
        var count = FromDraft(draft, currency);
        return IsEmpty(count) ? null : count;
    }

    /// <summary>
    /// Apart from the trim, only plain digits are accepted; signs, separators and values beyond int
    /// range give null.
    /// </summary>
    private static int? CountOf(string raw) =>
        int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

    private static CultureInfo CultureOf(string locale)
    {
        // An empty locale falls back to "en"; a name the runtime rejects with
        // CultureNotFoundException falls back to the invariant culture.
        try { return CultureInfo.GetCultureInfo(string.IsNullOrEmpty(locale) ? "en" : locale); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}

/// <summary>Подписи сетки подсчёта по языку (ru, ka, иначе en).</summary>
public sealed record CashCountTexts(
    string ByDenomination, string Bills, string Coins, string Rest, string RestHint, string Invalid, string Total,
    string Clear, string Manual, string CountAria, string Minus, string Plus, string NoTable)
{
    public static CashCountTexts ForLocale(string? locale)
    {
        var l = (locale ?? "").ToLowerInvariant();
        // Lowercasing makes "RU-ru" select Ru and "KA-GE" select Ka; every other locale, null
        // included, gets En.
        return l.StartsWith("ru", StringComparison.Ordinal) ? Ru : l.StartsWith("ka", StringComparison.Ordinal) ? Ka : En;
    }

    /// <summary>Подставляет {key}.</summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// CountAria carries {n} and NoTable carries {cur}; both are filled with Fill using those keys.
    /// </summary>
    private static readonly CashCountTexts En = new("Count by denomination", "Bills", "Coins", "Other amount",
        "Coins or notes not in the list, as a sum", "Check the counts: whole numbers only", "Total", "Clear",
        "Enter the amount instead", "Number of {n}", "One less", "One more", "No denomination table for {cur}: enter the amount");

    private static readonly CashCountTexts Ru = new("Подсчёт по купюрам", "Купюры", "Монеты", "Прочее суммой",
        "Монеты и купюры не из списка — одной суммой", "Проверьте количество: только целые числа", "Итого", "Очистить",
        "Ввести сумму вручную", "Количество {n}", "На одну меньше", "На одну больше", "Для {cur} нет таблицы номиналов: введите сумму");

    private static readonly CashCountTexts Ka = new("დათვლა ნომინალებით", "კუპიურები", "მონეტები", "სხვა თანხა",
        "სიაში არარსებული მონეტები და კუპიურები — ერთი თანხით", "შეამოწმეთ რაოდენობა: მხოლოდ მთელი რიცხვები", "სულ", "გასუფთავება",
        "თანხის ხელით შეყვანა", "{n}-ის რაოდენობა", "ერთით ნაკლები", "ერთით მეტი", "{cur}-სთვის ნომინალების ცხრილი არ არის: შეიყვანეთ თანხა");
}
