namespace Garvora.Pos.Money;

/// <summary>
/// Провайдер онлайн-оплаты точки, как его видит облако: id, состояние подключения ("active" — принимает оплату) и
/// способы рассрочки, что он даёт (пусто — рассрочки нет).
/// </summary>
public sealed record PaymentProviderStatus(string Provider, string Status, IReadOnlyList<string> Bnpl)
{
    public bool Active => Status == "active";
}

/// <summary>Рассрочка: оплата счёта по QR-коду у провайдера, который даёт оплату частями.</summary>
public static class BnplPay
{
    /// <summary>Из провайдеров QR-оплаты — те, что подключены и дают рассрочку, в том же порядке.</summary>
    public static IReadOnlyList<string> Providers(IReadOnlyList<string> qrProviders, IReadOnlyList<PaymentProviderStatus> statuses) =>
        qrProviders.Where(p => statuses.Any(s => s.Provider == p && s.Active && s.Bnpl.Count > 0)).ToList();

    /// <summary>Названия способов рассрочки этих провайдеров, без повторов.</summary>
    public static IReadOnlyList<string> MethodNames(IReadOnlyList<string> providers, IReadOnlyList<PaymentProviderStatus> statuses) =>
        providers.SelectMany(p => statuses.Where(s => s.Provider == p).SelectMany(s => s.Bnpl))
            .Where(m => m.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Адрес страницы оплаты, открытой сразу на рассрочке.</summary>
    public static string BillUrl(string url) => url + (url.Contains('?') ? "&" : "?") + "plan=bnpl";
}
