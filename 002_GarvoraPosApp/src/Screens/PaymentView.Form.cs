/*
 * Builds the body of the payment sheet for an order being paid: method chips, tip chips, a totals
 * breakdown, then a section for the chosen method and a confirm footer. Form reads view state
 * (_method, _tipPercent, _cash, _customTip) and writes _footer and _primary as it goes. Chip
 * clicks change that state and call Render, which builds the form again. The _cash and _customTip
 * fields persist across renders and go through Detach before each new layout, because an Avalonia
 * control can have only one parent. One cash tender, resolved from the typed text against the
 * payable, drives both the cash section and whether Confirm is enabled.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Icons;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Taking;

using CashTender = Garvora.Orders.Pay.CashTender;

namespace Garvora.Pos.App.Screens;

/// <summary>The payment sheet: pick a method, key the cash received with the quick chips and confirm the
/// payment.</summary>
public sealed partial class PaymentView : UserControl, IPosSheet
{
    /// <summary>
    /// Besides returning the layout, it resets _tipPercent and the custom tip when the screen hides
    /// tips. It assigns _footer and _primary only in the fallback branch, which covers cash, card
    /// and online.
    /// </summary>
    private Control Form(CheckoutUi s, PayingState p)
    {
        var cur = p.Currency;
        var body = new StackPanel();
        // The fiscal-first refund receipt took back a charged card: the cashier refunds it on the terminal.
        if (s.FiscalFirstCardRefund is { } back)
        {
            var text = PosFiscalFirstTexts.Fill(PosFiscalFirstTexts.ForLocale(Session.Locale).CardRefund, ("amount", Ux.Price(back, cur)));
            body.Children.Add(Ux.Group("pos-fiscal-first-card-refund", MoneyUx.ToneBox(MoneyUx.ToneLine(text, BannerTone.Warning), BannerTone.Warning), text));
        }

        body.Children.Add(Ux.Section(PosAppStrings.PosPaymentMethod));
        // The three core methods are always offered. MethodLabel, MethodOn, MethodIcon and
        // MethodKey map each one to its caption, selected state, glyph and tooltip.
        var methods = new[] { "cash", "card", "online" };
        body.Children.Add(Ux.Wrap(Array.ConvertAll(methods,
            m => WithTip(TouchChip(MethodLabel(m), MethodOn(m), null,
                () => PickMethod(m), MethodIcon(m)), MethodKey(m)))));
        // Gift card, debt and split chips appear only when the order is not offline. Corporate
        // also needs the host to offer it and no corporate ticket to be applied yet; once one is
        // applied, the chip goes away and the applied line shows in the totals instead.
        if (!p.Offline)
        {
            var gcChips = new List<Control>
            {
                TouchChip(PosAppStrings.StoredValueGcPayMethod, _method == "giftcard", null,
                    () => PickMethod("giftcard"),
                    PosIconName.Gift),
            };
            if (_host.CorporateAvailable() && _host.CorporateApplied() is null)
                gcChips.Add(TouchChip(PosAppStrings.StoredValueCorpPayMethod, _method == "corporate",
                    "payment-method-corporate", () => PickMethod("corporate"),
                    PosIconName.Building));
            gcChips.Add(TouchChip(PosAppStrings.StoredValueDebtPayMethod, _method == "debt", null,
                () => PickMethod("debt"),
                PosIconName.CreditCard));
            gcChips.Add(TouchChip(MixedTexts.SplitPayment, _method == "mixed", "payment-method-mixed",
                () => PickMethod("mixed"),
                PosIconName.Shuffle));
            body.Children.Add(Ux.Wrap(gcChips.ToArray()));
        }
        // A card sale is blocked while the card terminal is unreachable.
        var cardBlocked = _method == "card"
                          && _host.CardTerminalState() == CardTerminalStatus.Unreachable;
        // This is an else-if, so when the host reports a terminal label, the caption wins and the
        // unreachable banner is not shown, even if the card is blocked.
        if (_method == "card" && _host.CardTerminalLabel() is { } terminal)
        {
            var cardIndicator = Ux.Caption($"💳 {terminal}");
            body.Children.Add(Ux.Group("payment-card-terminal", cardIndicator, terminal));
        }
        else if (cardBlocked)
        {
            var unreachable = Ux.Banner($"💳 {PosAppStrings.WinPosCardTerminalUnreachable}",
                BannerTone.Warning, "payment-card-terminal-unreachable");
            unreachable.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(unreachable);
        }

        // With no view for the order's location, PosScreenView.None is used. Its Shows answers
        // decide the tip block here and the quick cash keys further down.
        var screen = _checkout.Session.Controller.ViewFor(p.Order.LocationId)?.Screen ?? PosScreenView.None;
        if (!screen.Shows("tips"))
        {
            // Tips are hidden on this screen: no gratuity at pay.
            _tipPercent = 0;
            // A custom amount typed while tips were shown would otherwise keep adding to the payable.
            if (!string.IsNullOrEmpty(_customTip.Text))
                _customTip.Text = "";
        }
        else
        {
            var tipTitle = Ux.Section(PosAppStrings.PosTip);
            tipTitle.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(tipTitle);
            var tipChips = new List<Control>();
            // Each preset chip sets the percent and clears the custom text, so only the preset
            // counts toward the tip. A value of 0 is captioned as "no tip" rather than "0%".
            foreach (var pct in CheckoutLogic.TipPercents)
            {
                var caption = pct == 0 ? PosAppStrings.PosTipNone : $"{pct}%";
                tipChips.Add(TouchChip(caption, _tipPercent == pct, null, () =>
                {
                    _tipPercent = pct;
                    _customTip.Text = "";
                    Render();
                }));
            }

            // A null _tipPercent means custom-amount mode. Focus is posted at Input priority so it
            // runs after Render has placed the field in the new layout.
            tipChips.Add(TouchChip(PosAppStrings.PosTipCustom, _tipPercent is null, null, () =>
            {
                _tipPercent = null;
                Render();
                Dispatcher.UIThread.Post(() => _customTip.Focus(),
                    Avalonia.Threading.DispatcherPriority.Input);
            }));
            body.Children.Add(Ux.Wrap(tipChips.ToArray()));
            if (_tipPercent is null)
            {
                Detach(_customTip);
                body.Children.Add(Ux.Labeled(PosAppStrings.PosTip + " (" + cur + ")", _customTip));
            }
        }

        // Figures supplies the quote, bill line, tip, cash discount and payable. Each optional row
        // appears only when its amount is positive. For example, a quote with zero tax adds no tax
        // row.
        var fig = Figures(p);
        var totals = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        var quote = fig.Quote;
        if (quote is not null && quote.OrderDiscount > 0)
            totals.Children.Add(Row2(PosAppStrings.BillDiscount, "−" + Ux.Price(quote.OrderDiscount, cur)));
        if (quote is not null && quote.Tax > 0)
            totals.Children.Add(Row2(quote.TaxCaption ?? "Sales tax", Ux.Price(quote.Tax, cur)));
        totals.Children.Add(Row2(PosAppStrings.PosTotal, Ux.Price(fig.BillLine, cur)));
        if (fig.Tip > 0)
            totals.Children.Add(Row2(PosAppStrings.PosTip, Ux.Price(fig.Tip, cur)));
        if (fig.DiscountApplied)
            totals.Children.Add(Row2("💵 " + PosAppStrings.PosCashDiscount
                                     + CheckoutLogic.PercentSuffix(p.CashDiscountPercent),
                "−" + Ux.Price(fig.CashDiscount, cur)));
        if (quote is not null && quote.Paid > 0)
            totals.Children.Add(Row2(PosAppStrings.BillPaid, "−" + Ux.Price(quote.Paid, cur)));
        var total = Ux.Split(Ux.Text(PosAppStrings.PosGrandTotal, "Pos.Text.Title",
                bold: false, muted: true), MoneyUx.Hero(Ux.Price(fig.Payable, cur)));
        // The second child of the split is the hero amount. Centering it lines it up with the
        // title text beside it.
        total.Children[1].VerticalAlignment = VerticalAlignment.Center;
        total.Margin = new Thickness(0, 8, 0, 0);
        totals.Children.Add(total);
        if (CashRoundingLine(fig, p) is { } roundLine)
            totals.Children.Add(roundLine);
        if (_host.CorporateApplied() is { } corporate)
        {
            // The redeemed amount is kept in minor units and divided by 100 for display, so 1250
            // shows as 12.50. The client name is appended only when it is not blank.
            var corporateLine = "🏢 " + PosAppStrings.StoredValueCorpTicketLabel + ": "
                                + Ux.Price(corporate.RedeemedMinor / 100d, cur) + " · " + corporate.EmployeeName
                                + (string.IsNullOrWhiteSpace(corporate.ClientName)
                                    ? "" : " · " + corporate.ClientName);
            var corporateIndicator = Ux.Caption(corporateLine);
            corporateIndicator.Margin = new Thickness(0, 2, 0, 0);
            totals.Children.Add(Ux.Group("payment-corporate-applied", corporateIndicator, corporateLine));
        }

        // One line per applied gift card.
        foreach (var gift in s.GiftCard.Applied)
        {
            // The masked suffix is left out when Last4 is null. Applied and remaining amounts are
            // minor units divided by 100, as for corporate.
            var giftLine = $"🎁 {PosAppStrings.StoredValueGcTicketLabel}"
                           + (gift.Last4 is null ? "" : " ••" + gift.Last4) + ": "
                           + Ux.Price(gift.AppliedMinor / 100d, cur) + " · "
                           + PosAppStrings.StoredValueGcRemaining + ": "
                           + Ux.Price(gift.BalanceMinor / 100d, cur);
            var giftIndicator = Ux.Caption(giftLine);
            giftIndicator.Margin = new Thickness(0, 2, 0, 0);
            totals.Children.Add(Ux.Group("payment-giftcard-applied", giftIndicator, giftLine));
        }

        body.Children.Add(totals);
        // The tender is resolved once from the raw cash text against the payable. The same result
        // feeds the cash section and CanConfirm, so they can't disagree.
        var tender = CashTender.Resolve(_cash.Text, fig.Payable);
        // The cash section is passed as a delegate, so it is built only if AddPaySections calls
        // it.
        AddPaySections(body, s, p, cur, () => CashSection(fig.Payable, tender, cur, screen.Shows("quickCash")));

        var shiftSection = ShiftSection(requireOpenShift: true);
        if (shiftSection is not null) body.Children.Add(shiftSection);
        // The debt and mixed sections get the inverse of payBlocked as their enabled flag. The
        // fallback branch feeds it into CanConfirm.
        var payBlocked = CheckoutLogic.PayBlocked(true, _shifts, _shiftId);
        if (_method == "giftcard")
            body.Children.Add(GiftCardSection(s.GiftCard, cur, fig.Tip));
        else if (_method == "corporate")
            body.Children.Add(CorporateSection(s.Corporate, cur, fig.Tip));
        else if (_method == "debt")
            body.Children.Add(DebtSection(s.Debt, cur, fig.Payable, !payBlocked, fig.Tip));
        else if (_method == "mixed")
            body.Children.Add(MixedSection(fig.Payable, cur, !payBlocked));
        else
        {
            // Confirm needs CanConfirm to pass, which covers the blocked state, an earlier submit,
            // the method and the tender, and it also needs PayOptionsReady for this order.
            var canConfirm = CheckoutLogic.CanConfirm(payBlocked, _submitted, _method, tender)
                             && PayOptionsReady(p);
            var confirm = Ux.Wide(Ux.Button(PosAppStrings.PosMarkAsPaid + " · " + Ux.Price(fig.Payable, cur), "payment-confirm", Submit,
                ButtonKind.Critical, enabled: canConfirm));
            ToolTip.SetTip(confirm, PosHotkeys.Titled(PosAppStrings.PosMarkAsPaid, PosHotkey.Pay));

            var actions = new StackPanel();
            // The change line appears only for cash with enough received and positive change. For
            // example, payable 18.40 with 20 received shows change 1.60; an exact 18.40 shows
            // nothing here.
            if (_method == "cash" && tender is { Enough: true, Change: > 0 })
            {
                var changeLine = MoneyUx.Numeric(Ux.Caption($"{PosAppStrings.CashTenderReceived}: {Ux.Price(tender.Received, cur)} · {PosAppStrings.CashTenderChange(Ux.Price(tender.Change, cur))}"));
                changeLine.Margin = new Thickness(0, 0, 0, 6);
                actions.Children.Add(changeLine);
            }

            var fx = FxFootLine(p, cur);
            if (fx is not null)
            {
                var fxLine = MoneyUx.Numeric(Ux.Caption(fx));
                fxLine.Margin = new Thickness(0, 0, 0, 6);
                actions.Children.Add(fxLine);
            }

            actions.Children.Add(confirm);
            _footer = actions;

            // Submit becomes the primary action only while Confirm is enabled.
            if (canConfirm) _primary = Submit;

            // The manual-entry button uses the same canConfirm flag as Confirm.
            if (cardBlocked)
            {
                // Manual card entry, the way out of an unreachable terminal, below the confirm button.
                var manual = Ux.Wide(Ux.Button(PosAppStrings.WinPosCardManual,
                    "payment-card-manual", SubmitManualCard, enabled: canConfirm));
                manual.Margin = new Thickness(0, 8, 0, 0);
                actions.Children.Add(manual);
                var hint = Ux.Caption(PosAppStrings.WinPosCardManualHint);
                hint.Margin = new Thickness(0, 4, 0, 0);
                actions.Children.Add(hint);
            }
        }

        return body;
    }

    /// <summary>
    /// Debt's open request starts only when switching into debt from another method, so picking
    /// debt again does not start it again. The task is discarded rather than awaited.
    /// ClearOptionsFor runs before _method changes.
    /// </summary>
    private void PickMethod(string m)
    {
        if (m == "debt" && _method != "debt")
            _ = _host.DebtOpenAsync();
        ClearOptionsFor(m);
        // Терминал не отвечал: карта, выбранная снова, ищет мост заново (он мог вернуться после отказа).
        if (m == "card" && _host.CardTerminalState() == CardTerminalStatus.Unreachable)
            _ = _shell.Models.Card.RefreshTerminalAsync(probe: true);
        _method = m;
        Render();
        if (m == "cash")
            FocusCash();
    }

    /// <summary>Puts the keyboard focus in the cash field once Cash is picked; a touch till uses the
    /// keypad instead.</summary>
    private void FocusCash()
    {
        // A touch till leaves focus alone, since the keypad drives the field.
        if (_shell.Window.AppTheme.Touch) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Only if still Cash: the re-render is async.
            if (_method != "cash" || !_cash.IsEffectivelyVisible) return;
            if (_cash.IsKeyboardFocusWithin) return;
            _cash.Focus();
            // The caret goes to the end so that further typing appends to the amount already
            // there.
            _cash.CaretIndex = (_cash.Text ?? "").Length;
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    private static T WithTip<T>(T c, string? tip) where T : Control
    {
        if (tip is not null) ToolTip.SetTip(c, tip);
        return c;
    }

    /// <summary>
    /// MoneyUx.Target wraps the chip whether or not it has an icon. The glyph is added only when
    /// one is given.
    /// </summary>
    private static ToggleButton TouchChip(string label, bool selected, string? testId,
        Action onClick, PosIconName? icon = null)
        => MoneyUx.Target(icon is { } glyph
            ? PosActionIcon.With(Ux.Chip(label, selected, testId, onClick), glyph)
            : Ux.Chip(label, selected, testId, onClick));

    /// <summary>
    /// Only cash and card have a glyph; online and any other value get null.
    /// </summary>
    internal static PosIconName? MethodIcon(string method)
        => method switch
        {
            "cash" => PosIconName.Money,
            "card" => PosIconName.Card,
            _ => null,
        };

    /// <summary>
    /// Bold switches both the weight and the text class, from Label to Body.
    /// </summary>
    private static Control Row2(string label, string value, bool bold = false)
        => MoneyUx.AmountRow(label, value, bold ? "Pos.Text.Body" : "Pos.Text.Label", bold: bold);

    /// <summary>The cash tender section: amount received, quick amounts, and the change or shortfall.</summary>
    private Control CashSection(double due, CashTender.Result tender, string cur, bool quickCash)
    {
        var section = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        Detach(_cash);
        // With an empty field, the tooltip shows the amount due in plain form; once text is typed,
        // it shows the received caption.
        ToolTip.SetTip(_cash, string.IsNullOrEmpty(_cash.Text)
            ? CheckoutLogic.PlainAmount(due)
            : PosAppStrings.CashTenderReceived);
        section.Children.Add(Ux.Labeled(PosAppStrings.CashTenderReceived + " (" + cur + ")", _cash));
        section.Children.Add(Ux.Caption(PosAppStrings.CashTenderReceivedHint));

        // Quick keys appear only when the screen shows quickCash. The first key is labelled Exact
        // and carries the ExactCash hotkey hint. A click writes the amount as plain text, and
        // QuickSelected highlights the key matching the current text.
        var quick = quickCash ? CashTender.QuickOptions(due) : [];
        if (quick.Count > 0)
        {
            var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            for (var i = 0; i < quick.Count; i++)
            {
                var amount = quick[i];
                wrap.Children.Add(WithTip(
                    MoneyUx.QuickKey(i == 0 ? PosAppStrings.CashTenderExact : Ux.Price(amount, cur),
                        CheckoutLogic.QuickSelected(_cash.Text, amount), $"payment-cash-quick-{i}",
                        () => _cash.Text = CheckoutLogic.PlainAmount(amount)),
                    i == 0 ? PosHotkeys.Hint(PosHotkey.ExactCash) : null));
            }

            section.Children.Add(wrap);
        }

        // When enough is received, the change is shown, and it can be zero. Otherwise the
        // shortfall is due minus received, rounded to two places: due 18.40 with 15 received shows
        // 3.40 short.
        if (tender.Enough)
        {
            var changeLine = MoneyUx.Numeric(MoneyUx.ToneLine(
                PosAppStrings.CashTenderChange(Ux.Price(tender.Change, cur)),
                BannerTone.Success, "Pos.Text.Total", bold: false));
            var changeBox = MoneyUx.ToneBox(changeLine, BannerTone.Success);
            changeBox.Margin = new Thickness(0, 8, 0, 0);
            section.Children.Add(Ux.Group("payment-cash-change", changeBox, changeLine.Text));
        }
        else
        {
            var shortLine = MoneyUx.Numeric(MoneyUx.ToneLine(
                "⚠ " + PosAppStrings.CashTenderNotEnough(Ux.Price(DualPricing.Round2(due - tender.Received), cur)),
                BannerTone.Error, "Pos.Text.Title", bold: false));
            var shortBox = MoneyUx.ToneBox(shortLine, BannerTone.Error);
            shortBox.Margin = new Thickness(0, 8, 0, 0);
            section.Children.Add(Ux.Group("payment-cash-short", shortBox, shortLine.Text));
        }

        if (_shell.Window.AppTheme.Touch)
        {
            // The keypad uses the currency's decimal count, and each key press rewrites the cash
            // text through CashPad.Press, starting from an empty string when the text is null.
            var decimals = StoredValueRefund.Decimals(cur);
            section.Children.Add(CashPad.Panel(decimals, key => _cash.Text = CashPad.Press(_cash.Text ?? "", key, decimals)));
        }

        return section;
    }
}
