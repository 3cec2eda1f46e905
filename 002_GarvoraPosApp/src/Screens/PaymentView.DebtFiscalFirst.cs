using System;
using System.Linq;
using Avalonia.Controls;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;

namespace Garvora.Pos.App.Screens;

public sealed partial class PaymentView : UserControl, Garvora.Pos.App.Ui.IPosSheet
{
    /// <summary>Enter on the reference panel: commits the corporate code while it is being edited,
    /// otherwise applies the reference when that is allowed.</summary>
    private void CommitCorpCodeOrApply(bool canApply, Action commitCorpCode, Action apply)
    {
        // Focus decides which action Enter runs, so pressing Enter while typing the corporate code
        // only commits it and never also applies the reference.
        if (_corpCode.IsKeyboardFocusWithin)
        {
            commitCorpCode();
            return;
        }
        if (canApply)
            apply();
    }

    /// <summary>Stage the debt guest from the phone and name fields; an invalid phone flags the error.</summary>
    private void SubmitDebtGuest()
    {
        if (!Debts.PhoneValid(_debtPhone.Text))
        {
            _phoneError = true;
            Render();
            return;
        }
        // A blank or whitespace-only name is stored as null rather than an empty string.
        var name = (_debtName.Text ?? "").Trim();
        // The staged guest always holds the normalized phone, never the raw field text.
        _debtGuest = new DebtGuest(Debts.NormalizePhone(_debtPhone.Text), name.Length > 0 ? name : null);
        Render();
    }

    /// <summary>Stage the debt guest only while one of its fields is being edited.</summary>
    private void SubmitDebtGuestIfEditing()
    {
        if (_debtPhone.IsKeyboardFocusWithin || _debtName.IsKeyboardFocusWithin)
            SubmitDebtGuest();
    }

    private void ClearDebtGuest()
    {
        _debtGuest = null;
        Render();
    }

    private void PickDebtGuest(DebtGuest pick)
    {
        _debtGuest = pick;
        Render();
    }

    /// <summary>The selected cash shift, if any.</summary>
    private CashShiftRecord? CurrentShift() => _shifts?.FirstOrDefault(x => x.Id == _shiftId);

    /// <summary>Pay the debt on the selected shift; ignored while a debt request is running.</summary>
    private void PayDebt(double tip, DebtGuest guest, bool confirmed)
    {
        var ui = _host.State.Value;
        // Drops repeat taps while a debt request is in flight, so one tap pays once.
        if (ui.Debt.Busy || ui.Debt.Loading) return;
        var shift = CurrentShift();
        // With no shift selected, both the shift id and the cashier are passed as null.
        _host.PayDebtAsync(tip, shift?.Id, shift?.Cashier.Sub, guest, confirmed);
    }

    private void DismissDebtConfirm() => _host.DebtConfirmDismiss();

    private void ConfirmFiscalFirstRefund()
    {
        _ffRefundAsk = null;
        _host.FiscalFirstRefundAsync();
    }

    private void CancelFiscalFirstRefund()
    {
        _ffRefundAsk = null;
        Render();
    }

    private void ConfirmFiscalFirstOtherMethod()
    {
        _ffOtherAsk = null;
        _host.FiscalFirstOtherMethodAsync();
    }

    private void CancelFiscalFirstOtherMethod()
    {
        _ffOtherAsk = null;
        Render();
    }

    private void RetryFiscalFirstTerminal(CashShiftRecord? shift) =>
        _host.FiscalFirstRetryTerminalAsync(shift?.Id, shift?.Cashier.Sub);

    private void MarkFiscalFirstReceived(CashShiftRecord? shift) =>
        _host.FiscalFirstReceivedAsync(shift?.Id, shift?.Cashier.Sub);

    private void AskFiscalFirstOtherMethod(FiscalFirstPending ff)
    {
        // The prompt keeps only the order id; clearing it to null closes the prompt.
        _ffOtherAsk = ff.OrderId;
        Render();
    }

    private void AskFiscalFirstRefund(FiscalFirstPending ff)
    {
        _ffRefundAsk = ff.OrderId;
        Render();
    }
}
