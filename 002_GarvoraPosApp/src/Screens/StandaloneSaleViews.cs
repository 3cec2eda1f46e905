using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Оконная привязка двух самодостаточных кассовых продаж без заказа.
/// Модели и запросы — общие в <see cref="PosStandaloneSale"/>; здесь только
/// шторка погашения долга и шторка продажи подарочного сертификата поверх
/// <see cref="PosShell"/>.
/// </summary>
public static class StandaloneSaleViews
{
	/// <summary>
	/// Свяжи обе шторки с моделью: шторка открывается, когда модель сообщает
	/// состояние, обновляется на каждое следующее и закрывается, когда оно снято.
	/// </summary>
	/// <param name="shell">Оболочка окна.</param>
	/// <param name="model">Модель самодостаточных продаж.</param>
	public static void Attach(PosShell shell, PosStandaloneSale model)
	{
		DebtRepayView? debt = null;
		// State changes are handled on the shell dispatcher, so the sheet is always touched from
		// the UI thread.
		model.DebtRepay.Changed += ui => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
		{
			// The field is cleared before Close. If a null state arrives again while the sheet is
			// closing, it finds no sheet and does nothing.
			if (ui is null) { if (debt is not null) { DebtRepayView old = debt; debt = null; shell.Close(old); } return; }
			// Only the first state after a close opens a sheet. Later states re-render the same
			// instance.
			if (debt is null)
			{
				debt = new(model);
				shell.Open(debt, "debt-repay", SheetPlacement.Right, 520);
			}
			debt.Render(ui);
		});
		// Same lifecycle as the debt sheet, keyed "gc-sale".
		GiftCardSaleView? giftCard = null;
		model.GiftCardSale.Changed += ui => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
		{
			if (ui is null)
			{
				if (giftCard is not null) { GiftCardSaleView old = giftCard; giftCard = null; shell.Close(old); }
				return;
			}
			if (giftCard is null)
			{
				giftCard = new(model);
				shell.Open(giftCard, "gc-sale", SheetPlacement.Right, 520);
			}
			giftCard.Render(ui);
		});
	}

	/// Сумма из поля ввода, округлённая до сотых; неразбираемое — 0.
	internal static double ParseAmount(string s)
		=> double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
		? Math.Round(v, 2, MidpointRounding.AwayFromZero) : 0;

	/// Сумма для поля ввода: до сотых, без лишних нулей.
	internal static string Plain(double v)
		=> Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);

	/// Канал оплаты: наличные или карта.
	internal static Control MethodChips(string method, bool enabled, Action<string> pick)
	{
		// Any method other than "cash" or "card" leaves both chips unselected.
		ToggleButton cash = Ux.Chip(S.PosPaymentCash, method == "cash", null, () => pick("cash"));
		ToggleButton card = Ux.Chip(S.PosPaymentCard, method == "card", null, () => pick("card"));
		// Both chips share one enabled state, so the channel cannot be changed halfway through a
		// busy request.
		cash.IsEnabled = card.IsEnabled = enabled;
		cash.Margin = new(0, 0, 8, 0);
		StackPanel p = Ux.Row(cash, card);
		p.Margin = new(0, 8, 0, 0);
		return p;
	}

	/// Блок ошибки под id.
	internal static Control Error(string id, string text)
	{
		TextBlock t = Ux.Text(text, textKey: "Garvora.Text.Body", color: Ux.Rgb(0xB91C1C, 1), wrap: true);
		UserControl ui = Ux.Group(id, t, text);
		ui.Margin = new(0, 6, 0, 0);
		return ui;
	}
}
