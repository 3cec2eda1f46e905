namespace Garvora.Pos.Money.StoredValue;

/// <summary>Подарочная карта, списанная в счёт заказа: последние цифры, списано и остаток (копейки).</summary>
public sealed record AppliedGiftCard(string CardId, string Code, string? Last4, long AppliedMinor, long BalanceMinor);
