namespace Garvora.Pos.Money;

/// <summary>
/// Рассрочка: оплата счёта по QR-коду у провайдера, который даёт оплату частями. Способ рассрочки в списке способов
/// провайдера записан как "bnpl:название".
/// </summary>
public static class BnplPay
{
    private const string Prefix = "bnpl:";

    private static IEnumerable<string> Bnpl(OnlinePayStatus s) =>
        s.Methods.Where(m => m.StartsWith(Prefix, StringComparison.Ordinal)).Select(m => m[Prefix.Length..].Trim()).Where(m => m.Length > 0);

    /// <summary>Из провайдеров QR-оплаты — те, что подключены и дают рассрочку, в том же порядке.</summary>
    public static IReadOnlyList<string> Providers(IReadOnlyList<string> qrProviders, IReadOnlyList<OnlinePayStatus> statuses) =>
        qrProviders.Where(p => statuses.Any(s => s.Provider == p && s.Active && Bnpl(s).Any())).ToList();

    /// <summary>Названия способов рассрочки этих провайдеров, без повторов.</summary>
    public static IReadOnlyList<string> MethodNames(IReadOnlyList<string> providers, IReadOnlyList<OnlinePayStatus> statuses) =>
        providers.SelectMany(p => statuses.Where(s => s.Provider == p).SelectMany(Bnpl)).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Адрес страницы оплаты, открытой сразу на рассрочке.</summary>
    public static string BillUrl(string url) => url + (url.Contains('?') ? "&" : "?") + "plan=bnpl";
}
