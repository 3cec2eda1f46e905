using Avalonia.Controls;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

/// <summary>Действия разделов подарочной карты, долга и ввода суммы с экранной клавиатуры.</summary>
public sealed partial class PaymentView
{
    /// <summary>Ищет карту по коду; код и занятость читаются заново, когда действие срабатывает.</summary>
    private void HandleFindGiftCard()
    {
        if (string.IsNullOrWhiteSpace(_gcCode.Text) || _host.State.Value is not { Paying: { } p, GiftCard.Busy: false }) return;
        _ = _host.GiftCardLookupAsync(_gcCode.Text.Trim(), Figures(p).Tip);
    }

    /// <summary>Списывает с найденной карты введённую сумму.</summary>
    private void HandleApplyGiftCard()
    {
        if (_host.State.Value is not { Paying: { } p, GiftCard.Busy: false }) return;
        if (CashTender.Parse(_gcAmount.Text) is double amount && amount > 0)
            _ = _host.GiftCardApplyAsync(amount, Figures(p).Tip);
    }

    /// <summary>Долг на выбранного гостя; сверх лимита хост сначала спросит.</summary>
    private void AttemptDebit(double tip)
    {
        if (_debtGuest is { } guest) PayDebt(tip, guest, false);
    }

    /// <summary>Долг сверх лимита после подтверждения.</summary>
    private void RunDebit(double tip)
    {
        if (_debtGuest is { } guest) PayDebt(tip, guest, true);
    }

    /// <summary>Экранная клавиатура суммы для поля; дробная часть — по валюте заказа.</summary>
    private Control KeypadFor(TextBox box)
    {
        var decimals = StoredValueRefund.Decimals(_host.State.Value.Paying?.Currency ?? "");
        return CashPad.Panel(decimals, key => box.Text = CashPad.Press(box.Text ?? "", key, decimals));
    }
}
