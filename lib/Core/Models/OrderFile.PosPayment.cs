namespace Garvora.Core.Models;

/// <summary>Одна оплата заказа, как её записало облако: id (нет — время записи), способ, сумма в копейках.</summary>
public sealed record OrderPartialPayment(string? Id, string Method, long AmountMinor);

/// <summary>Оплаты заказа в облаке: итог заказа в копейках и записанные части.</summary>
public sealed record OrderPosPayment(long TotalMinor)
{
    public List<OrderPartialPayment> Partials { get; init; } = new();
}

public sealed partial record OrderFile
{
    /// <summary>Оплаты заказа по облаку (канон); файл бакета их не несёт — null.</summary>
    public OrderPosPayment? PosPayment { get; init; }
}
