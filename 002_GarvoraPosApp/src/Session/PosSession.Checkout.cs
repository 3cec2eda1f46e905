using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>Часть сеанса для оплаты: контакты покупателей для чека, взведённые на листе оплаты.</summary>
public sealed partial class PosSession
{
    private ReceiptContactArms? _receiptContact;

    public ReceiptContactArms ReceiptContact => _receiptContact ??= new ReceiptContactArms();
}
