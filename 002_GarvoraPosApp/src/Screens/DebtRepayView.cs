using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Standalone debt repay: search the debtors list, confirm an amount
/// (prefilled with the full balance), pick a method, run
/// <see cref="PosStandaloneSale.ConfirmDebtRepayAsync"/>.
/// </summary>
internal sealed class DebtRepayView : UserControl, IPosSheet
{
    private readonly PosStandaloneSale _model;
    private readonly TextBox _search;
    private readonly TextBox _amount;
    private readonly StackPanel _body;
    private readonly ContentControl _footer;
    private DebtRepayUi _ui;
    private DebtBalance _selected;
    private string _method = "cash";
    private string _localError;

    public DebtRepayView(PosStandaloneSale model)
    {
        _model = model;
        _search = Ux.Input(Ux.Id("pos-debt-repay-search"), PosAppStrings.StoredValueDebtSearchPlaceholder, "");
        // Every keystroke rebuilds the body so the debtor list narrows as the cashier types.
        _search.TextChanged += (_, _) => Rerender();
        _amount = Ux.Input(Ux.Id("pos-debt-repay-amount"), PosAppStrings.StoredValueDebtRepayAmountLabel, "",
            false, true, 0);
        // The body is rebuilt only when a local error is showing, to clear it. Other typing leaves
        // the amount box where it is.
        _amount.TextChanged += (_, _) =>
        {
            if (_localError == null) return;
            _localError = null;
            Rerender();
        };
        Content = PosSheet.Frame(PosAppStrings.StoredValueDebtRepayTitle, _body = new StackPanel(),
            model.DismissDebtRepay, "pos-debt-repay-sheet", _footer = new ContentControl { IsTabStop = false, Focusable = false });
        // The sheet opens on the list, so the search box gets focus first.
        Loaded += (_, _) => _search.Focus();
    }

    /// <summary>A confirm in flight dismisses only via the server result;
    /// a merely searching/inputting view walks away freely.</summary>
    public bool CanDismiss => _ui?.Busy != true && !_model.CardBusy;

    public void OnClosed() => _model.DismissDebtRepay();

    public bool OnBack()
    {
        // Returns false on the list or while a confirm is in flight, leaving Back unhandled here.
        if (_selected == null || _ui?.Busy == true) return false;
        Pick(null);                         // back out of the guest to the list
        return true;
    }

    /// <summary>Enter confirms the open amount sheet; Enter on the list is
    /// inert (picking is a tap), and never dismisses the sheet.</summary>
    public bool OnEnter()
    {
        // Always returns true, so Enter on the list does nothing and never falls through.
        if (_selected != null) Confirm();
        return true;
    }

    public void Render(DebtRepayUi ui)
    {
        _ui = ui;
        Rerender();
    }

    private void Pick(DebtBalance guest)
    {
        _selected = guest;
        _localError = null;
        if (guest != null)
            // The money input opens prefilled with the full balance —
            // a partial repay is the same path with less typed.
            _amount.Text = StandaloneSaleViews.Plain(guest.Balance);
        Rerender();
        // Focus is posted to run after the rebuilt body holds the box again: the search box on the
        // list, the amount once a guest is picked.
        Dispatcher.UIThread.Post(() => (guest == null ? _search : _amount).Focus());
    }

    /// <summary>
    /// Checks the typed amount against the balance, then repays the picked
    /// guest through <see cref="PosStandaloneSale.ConfirmDebtRepayAsync"/>.
    /// </summary>
    private void Confirm()
    {
        DebtBalance guest = _selected;
        // Stops a second confirm while one is in flight, and any confirm before the first Render
        // (_ui null).
        if (guest == null || _ui?.Busy != false) return;
        double amount = StandaloneSaleViews.ParseAmount(_amount.Text ?? "");
        // A non-null result is shown instead of posting and stays until the amount is edited or
        // another guest is picked.
        _localError = PosStandaloneSale.RepayError(amount, guest.Balance);
        if (_localError != null)
        {
            Rerender();
            return;
        }
        // The task is not awaited. Busy, error and result reach this view only through Render.
        _model.ConfirmDebtRepayAsync(new DebtGuest(guest.Phone, guest.Name), amount, _method);
    }

    private void Rerender()
    {
        DebtRepayUi ui = _ui;
        if (ui == null) return;           // awaiting the first fetch
        // The same search and amount boxes are re-added on every render inside wrappers. Clearing
        // _body does not free them from those wrappers, so they are detached first.
        Detach(_search);
        Detach(_amount);
        _body.Children.Clear();
        DebtBalance guest = _selected;
        if (guest == null)
        {
            _body.Children.Add(Ux.Wide(_search));
            if (ui.Loading)
                _body.Children.Add(MoneyUx.Busy());
            else
            {
                // A null debtor list is treated as empty and shows the no-debtors caption.
                IReadOnlyList<DebtBalance> results = Debts.Matches(ui.Debtors ?? [], _search.Text ?? "");
                if (results.Count == 0)
                    _body.Children.Add(Ux.Caption(PosAppStrings.StoredValueDebtNoDebtors));
                foreach (DebtBalance g in results)
                {
                    var row = Ux.Split(
                        Ux.Column(0, Ux.Text(g.Name ?? PosAppStrings.StoredValueDebtNoName),
                            Ux.Caption("+" + g.Phone)),
                        MoneyUx.Amount(Ux.Price(g.Balance, ui.Currency), "LineTotal"));
                    Button pick = Ux.CardButton(row, Ux.Id("pos-debt-repay-guest-" + g.Phone),
                        (g.Name ?? PosAppStrings.StoredValueDebtNoName) + " +" + g.Phone,
                        () => Pick(g));
                    pick.Margin = new Thickness(0, 6, 0, 0);
                    _body.Children.Add(pick);
                }
            }
            if (ui.Error != null)
                _body.Children.Add(StandaloneSaleViews.Error(Ux.Id("pos-debt-repay-error"), ui.Error));
            // The list has only Cancel. Confirming needs a picked guest.
            _footer.Content = PosSheet.Actions(
                Ux.Button(PosAppStrings.PosCancel, null, _model.DismissDebtRepay, ButtonKind.Quiet,
                    enabled: !ui.Busy));
            return;
        }
        // One guest: identity, balance, an amount (prefilled in full), a
        // method, Repay. The controls are disabled while a confirm is in
        // flight and live again on failure so the cashier can retry at once.
        _body.Children.Add(Ux.Split(
            Ux.Column(0, Ux.Text(guest.Name ?? PosAppStrings.StoredValueDebtNoName, bold: true),
                Ux.Caption("+" + guest.Phone)),
            Ux.Button(PosAppStrings.StoredValueDebtChangeGuest, Ux.Id("pos-debt-repay-change"),
                () => Pick(null), ButtonKind.Normal, enabled: !ui.Busy)));
        var balance = MoneyUx.Numeric(Ux.Text(
            PosAppStrings.StoredValueDebtBalanceLabel + ": " + Ux.Price(guest.Balance, ui.Currency)));
        balance.Margin = new Thickness(0, 4, 0, 8);
        _body.Children.Add(balance);
        _amount.IsEnabled = !ui.Busy;
        _body.Children.Add(Ux.Labeled(PosAppStrings.StoredValueDebtRepayAmountLabel, _amount));
        // The chosen method stays across renders and across guest changes.
        _body.Children.Add(StandaloneSaleViews.MethodChips(_method, !ui.Busy, m => { _method = m; Rerender(); }));
        // A local validation error takes precedence over the server error.
        string shown = _localError ?? ui.Error;
        if (shown != null)
            _body.Children.Add(StandaloneSaleViews.Error(Ux.Id("pos-debt-repay-error"), shown));
        if (ui.Busy)
            _body.Children.Add(MoneyUx.Busy());
        _footer.Content = PosSheet.Actions(
            Ux.Button(PosAppStrings.PosCancel, null, _model.DismissDebtRepay, ButtonKind.Quiet, enabled: !ui.Busy),
            Ux.Button(PosAppStrings.StoredValueDebtRepayConfirm,
                Ux.Id("pos-debt-repay-confirm"), Confirm, ButtonKind.Critical, enabled: !ui.Busy));
    }

    /// <summary>One parent at a time (shared control instances).</summary>
    private static void Detach(Control el)
    {
        // Only these three parent kinds are released. A box under any other parent stays attached.
        switch (el.Parent)
        {
            case Panel panel: panel.Children.Remove(el); break;
            case Decorator d: d.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
    }
}
