/*
 * Runs a sheet for repaying a guest's debt, in one of two modes: a search list while no guest is
 * picked, and a confirmation form with amount and payment method once one is. The model pushes a
 * DebtRepayUi through Render. Rerender combines it with the sheet's own state (picked guest,
 * method, local error) and rebuilds the body and footer from scratch each time. The two persistent
 * text boxes are detached from their old parent and reinserted on every rebuild. Confirm checks
 * the amount locally, then hands the repayment to the model, whose next state arrives again
 * through Render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.UI.Localization;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

internal sealed class DebtRepayView : UserControl, IPosSheet
{
	private readonly PosStandaloneSale _model;
	private readonly TextBox _search;
	private readonly TextBox _amount;
	private readonly StackPanel _body = new();
	/// <summary>
	/// Holds the footer action buttons; it is not a tab stop itself, so keyboard focus moves
	/// straight to the buttons.
	/// </summary>
	private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
	private DebtRepayUi? _ui;
	private DebtBalance? _selected;
	/// <summary>
	/// Set only through MethodChips, which passes "cash" or "card".
	/// </summary>
	private string _method = "cash";
	/// <summary>
	/// Checked before the model's error and cleared on a new pick or an amount edit.
	/// </summary>
	private string? _localError;

	public DebtRepayView(PosStandaloneSale model)
	{
		_model = model;
		_search = Ux.Input(Ux.Id("pos-debt-repay-search"), S.StoredValueDebtSearchPlaceholder);
		_search.TextChanged += (_, _) =>
		{
			// Rerender detaches and reinserts the search box, which can drop focus mid-typing, so
			// focus is given back after the rebuild.
			bool hadFocus = _search.IsKeyboardFocusWithin;
			Rerender();
			if (hadFocus) Dispatcher.UIThread.Post(() => _search.Focus());
		};
		_amount = Ux.Input(Ux.Id("pos-debt-repay-amount"), S.StoredValueDebtRepayAmountLabel, numeric: true);
		// Rebuilds only when an error is shown, not on every keystroke.
		_amount.TextChanged += (_, _) => { if (_localError is not null) { _localError = null; Rerender(); } };
		Content = PosSheet.Frame(S.StoredValueDebtRepayTitle, _body, model.DismissDebtRepay, "pos-debt-repay-sheet", _footer);
		Loaded += (_, _) => _search.Focus();
	}

	/// <summary>
	/// Closing is refused while the model's request or a card operation is in progress.
	/// </summary>
	public bool CanDismiss => _ui is not { Busy: true } && !_model.CardBusy;

	public void OnClosed() => _model.DismissDebtRepay();

	/// Назад из подтверждения — к поиску заново; без выбранного гостя — закрывает.
	public bool OnBack()
	{
		// Returning false leaves Back to the shell, which closes the sheet when no guest is
		// picked.
		if (_selected is null || _ui is { Busy: true }) return false;
		Pick(null);
		return true;
	}

	/// Enter в подтверждении подтверждает погашение.
	public bool OnEnter()
	{
		if (_selected is not null) { Confirm(); return true; }
		// Enter is consumed in search mode too, but does nothing there.
		return true;
	}

	public void Render(DebtRepayUi ui) { _ui = ui; Rerender(); }

	private void Pick(DebtBalance? guest)
	{
		_selected = guest;
		_localError = null;
		// Prefills the full balance, for example 12.50 becomes "12.5".
		if (guest is not null) _amount.Text = StandaloneSaleViews.Plain(guest.Balance);
		Rerender();
		Dispatcher.UIThread.Post(() => (guest is null ? _search : _amount).Focus());
	}

	private void Confirm()
	{
		// Does nothing before the first Render or while a request runs, so a second press cannot
		// submit twice.
		if (_selected is not { } guest || _ui is not { Busy: false }) return;
		// Unparsable text gives 0, and "7,5" gives 7.5; RepayError then judges the amount against
		// the balance.
		double amount = StandaloneSaleViews.ParseAmount(_amount.Text ?? "");
		_localError = PosStandaloneSale.RepayError(amount, guest.Balance);
		if (_localError is not null) { Rerender(); return; }
		// Not awaited: the outcome, busy flag or error comes back through Render.
		_model.ConfirmDebtRepayAsync(new(guest.Phone, guest.Name), amount, _method);
	}

	private void Rerender()
	{
		DebtRepayUi? ui = _ui;
		// Nothing is drawn until the model has reported a state.
		if (ui is null) return;
		Detach(_search);
		Detach(_amount);
		_body.Children.Clear();
		if (_selected is not { } selected)
		{
			_body.Children.Add(Ux.Wide(_search, 8));
			if (ui.Loading)
			{
				_body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 0) });
			}
			else
			{
				// Filters the debtor list by the search text, passing 8 as the limit.
				IReadOnlyList<DebtBalance> matches = Debts.Matches(ui.Debtors ?? [], _search.Text ?? "", 8);
				if (matches.Count == 0) _body.Children.Add(Ux.Caption(S.StoredValueDebtNoDebtors));
				foreach (DebtBalance guest in matches)
				{
					DockPanel row = Ux.Split(
						Ux.Column(0,
							Ux.Text(guest.Name ?? S.StoredValueDebtNoName, textKey: "Garvora.Text.Body"),
							Ux.Caption($"+{guest.Phone}")),
						Ux.Text(Ux.Price(guest.Balance, ui.Currency), "Garvora.Text.Body", null, true));
					string name = $"{guest.Name ?? S.StoredValueDebtNoName} +{guest.Phone}";
					Button pickBtn = Ux.CardButton(row, Ux.Id($"pos-debt-repay-guest-{guest.Phone}"), name, () => Pick(guest));
					pickBtn.Margin = new(0, 6, 0, 0);
					_body.Children.Add(pickBtn);
				}
			}
			if (ui.Error is { } listError) _body.Children.Add(StandaloneSaleViews.Error(Ux.Id($"pos-debt-repay-error"), listError));
			_footer.Content = PosSheet.Actions(
				Ux.Button(S.PosCancel, null, _model.DismissDebtRepay, ButtonKind.Normal, !ui.Busy));
		}
		else
		{
			StackPanel summary = Ux.Column(0,
				Ux.Text(selected.Name ?? S.StoredValueDebtNoName, "Garvora.Text.Body", null, true),
				Ux.Caption($"+{selected.Phone}"));
			Button change = Ux.Button(S.StoredValueDebtChangeGuest, Ux.Id("pos-debt-repay-change"), () => Pick(null), ButtonKind.Normal, !ui.Busy);
			_body.Children.Add(Ux.Split(summary, change));
			TextBlock balance = Ux.Text($"{S.StoredValueDebtBalanceLabel}: {Ux.Price(selected.Balance, ui.Currency)}", textKey: "Garvora.Text.Body");
			balance.Margin = new(0, 4, 0, 8);
			_body.Children.Add(balance);
			_amount.IsEnabled = !ui.Busy;
			_body.Children.Add(Ux.Labeled(S.StoredValueDebtRepayAmountLabel, _amount));
			_body.Children.Add(StandaloneSaleViews.MethodChips(_method, !ui.Busy, m => { _method = m; Rerender(); }));
			string? error = _localError ?? ui.Error;
			if (error is not null) _body.Children.Add(StandaloneSaleViews.Error(Ux.Id("pos-debt-repay-error"), error));
			if (ui.Busy) _body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 0) });
			_footer.Content = PosSheet.Actions(
				Ux.Button(S.PosCancel, null, _model.DismissDebtRepay, ButtonKind.Normal, !ui.Busy),
				Ux.Button(S.StoredValueDebtRepayConfirm, Ux.Id("pos-debt-repay-confirm"), Confirm, ButtonKind.Primary, !ui.Busy));
		}
	}

	/// Снимает постоянное поле с прежнего родителя перед новой вёрсткой:
	/// у элемента Avalonia может быть только один родитель.
	private static void Detach(Control el)
	{
		// Parents of other types are left untouched.
		switch (el.Parent)
		{
			case Panel p: p.Children.Remove(el); break;
			case Decorator d: d.Child = null; break;
			case ContentControl cc: cc.Content = null; break;
		}
	}
}
