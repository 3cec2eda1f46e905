using Garvora.Pos.Money.StoredValue;

namespace Garvora.Pos.Money;

/// <summary>Найденная по коду подарочная карта: остаток (копейки) и срок.</summary>
public sealed record GiftCardPreview(string CardId, string Code, string? Last4, long BalanceMinor, string? ExpiresAt);

/// <summary>Раздел подарочных карт листа оплаты.</summary>
public sealed record GiftCardUiState
{
    public bool Busy { get; init; }
    public GiftCardPreview? Preview { get; init; }
    /// <summary>Сколько предложить списать: меньшее из остатка карты и суммы к оплате.</summary>
    public double? Suggested { get; init; }
    public IReadOnlyList<AppliedGiftCard> Applied { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>
/// Найденный корпоративный счёт сотрудника: кто, чья компания, остаток (копейки; у постоплатного не показывается) и
/// сколько можно потратить сегодня (остаток и дневной лимит).
/// </summary>
public sealed record CorporatePreview(string AccountId, string Code, string EmployeeName, string? ClientName, long BalanceMinor,
    long SpendableMinor, bool Postpaid);

/// <summary>Списание с корпоративного счёта в счёт заказа.</summary>
public sealed record CorporateApplied(string AccountId, string Code, string EmployeeName, string? ClientName, long RedeemedMinor);

/// <summary>Раздел корпоративного счёта листа оплаты.</summary>
public sealed record CorporateUiState
{
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public CorporatePreview? Preview { get; init; }
    /// <summary>Сколько предложить списать: меньшее из доступного сегодня и суммы к оплате.</summary>
    public double? Suggested { get; init; }
    public CorporateApplied? Applied { get; init; }
}

/// <summary>Возврат на карты и счета: сколько знаков после запятой у валюты.</summary>
public static partial class StoredValueRefund
{
    /// <summary>Дробных знаков у валюты (ISO 4217): иена, вона и подобные — 0, остальные — 2.</summary>
    public static int Decimals(string currency) =>
        currency.ToUpperInvariant() is "JPY" or "KRW" or "VND" or "CLP" or "ISK" or "UGX" or "PYG" or "XAF" or "XOF" ? 0 : 2;
}
