namespace Garvora.Pos.Money.StoredValue;

/// <summary>Подарочная карта, списанная в счёт заказа: последние цифры, списано и остаток (копейки).</summary>
public sealed record AppliedGiftCard(string? Last4, long AppliedMinor, long BalanceMinor);

/// <summary>Раздел подарочных карт листа оплаты.</summary>
public sealed record GiftCardUiState
{
    public bool Busy { get; init; }
    public IReadOnlyList<AppliedGiftCard> Applied { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>Раздел корпоративного счёта листа оплаты.</summary>
public sealed record CorporateUiState
{
    public bool Busy { get; init; }
    public string? Error { get; init; }
}
