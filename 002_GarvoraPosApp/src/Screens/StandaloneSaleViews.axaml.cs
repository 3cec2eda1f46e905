/*
 * Shows debt repayment and gift-card sale as right-hand sheets driven by a sale model's two
 * Changed events. On each event a null state closes the sheet, and a non-null state opens it the
 * first time and re-renders it. Renders run through the shell dispatcher. Parse and format helpers
 * for amounts, a cash/card chip row and an error line are shared by both sheets.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Scan;

namespace Garvora.Pos.App.Screens;

/// <summary>Debt repayment and gift-card sale as side sheets, plus their shared amount and payment helpers.</summary>
public static class StandaloneSaleViews
{
    public static void Attach(PosShell shell, PosStandaloneSale model)
    {
        DebtRepayView? debt = null;
        // Unlike polling a current value, each render uses the state carried by the event itself.
        model.DebtRepay.Changed += (DebtRepayUi? ui) => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (ui is null)
            {
                if (debt is { } closeOpen)
                {
                    // The field is cleared before Close, so the sheet is never closed twice.
                    debt = null;
                    shell.Close(closeOpen);
                }
                return;
            }
            if (debt is null)
            {
                debt = new DebtRepayView(model);
                shell.Open(debt, "debt-repay", SheetPlacement.Right, 520);
            }
            debt.Render(ui);
        });

        GiftCardSaleView? gc = null;
        model.GiftCardSale.Changed += (GiftCardSaleUi? ui) => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (ui is null)
            {
                if (gc is { } closeOpen)
                {
                    gc = null;
                    shell.Close(closeOpen);
                }
                return;
            }
            if (gc is null)
            {
                gc = new GiftCardSaleView(model);
                shell.Open(gc, "gc-sale", SheetPlacement.Right, 520);
            }
            gc.Render(ui);
        });
    }

    /// <summary>
    /// A comma is read as the decimal point and the result is rounded to cents away from zero:
    /// "12,345" gives 12.35, while "1,234.5" becomes "1.234.5", fails to parse and gives 0.
    /// </summary>
    internal static double ParseAmount(string s) => double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
        ? Math.Round(value, 2, MidpointRounding.AwayFromZero) : 0;

    /// <summary>
    /// Shows at most two decimals and drops trailing zeros: 12.5 gives "12.5" and 3 gives "3".
    /// </summary>
    internal static string Plain(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Cash / card radio, shared by debt repayment and the gift-card card-deposit branch.</summary>
    internal static Control MethodChips(string method, bool enabled, Action<string> pick)
    {
        // "cash" and "card" are both the values passed to pick and the values compared for
        // selection; any other method string selects neither chip.
        var cash = MoneyUx.Target(Ux.Chip(PosAppStrings.PosPaymentCash, method == "cash", null, () => pick("cash")));
        var card = MoneyUx.Target(Ux.Chip(PosAppStrings.PosPaymentCard, method == "card", null, () => pick("card")));
        // One flag enables or disables both chips together.
        cash.IsEnabled = card.IsEnabled = enabled;
        cash.Margin = new Thickness(0, 0, 8, 0);
        var row = Ux.Row(cash, card);
        row.Margin = new Thickness(0, 8, 0, 0);
        return row;
    }

    internal static Control Error(string id, string text)
    {
        // The text is toned as an error and wrapped in a group with the given id, so each sheet's
        // error line carries its own identifier.
        var tone = MoneyUx.ToneLine(text, BannerTone.Error, "Pos.Text.Body");
        var node = Ux.Group(id, tone, text);
        node.Margin = new Thickness(0, 6, 0, 0);
        return node;
    }
}
