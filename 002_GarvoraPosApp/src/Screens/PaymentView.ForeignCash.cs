/*
 * Builds the foreign-cash, round-up donation and gift-card parts of the payment sheet, and turns
 * the cashier's choices into the method, received amount and extras used at checkout. The chosen
 * options live in the immutable `_opts` record: click handlers replace it with a `with` copy and
 * call Render, which rebuilds these sections from scratch. The same text boxes are reused across
 * renders, so each section detaches them before placing them in new panels. WireStoredValueInputs
 * makes every edit in the stored-value boxes trigger Render, and the gift-card section sets
 * `_primary` to whatever the main action should do.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

/// <summary>Chọn hình thức thu (Tm/CK/QR) + khi cầm theo ngoại tệ mặt.</summary>
public sealed partial class PaymentView : UserControl, IPosSheet
{
    /// <summary>Mốc ngoại tệ mặt — quy đổi theo tỷ giá đã cấu hình.</summary>
    Control CurrencySection(PayOptionsContext c, PayingState p, string cur)
    {
        PayOptionsTexts t = PayT;
        var body = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(SectionHead("💱 " + t.FxSection, "currencyTender", c, p, t.FxConfigure, "pos-foreign-cash-configure"));
        // With no currencies available, only an empty-state caption is shown under the section
        // head, whose configure button stays reachable.
        if (CheckoutPayOptions.Currencies(c, _opts).Count == 0)
        {
            body.Children.Add(Ux.Group("pos-foreign-cash-empty", Ux.Caption(t.FxEmpty)));
            return Ux.Group("pos-foreign-cash", body, t.FxSection);
        }
        // The local-currency chip comes first and is selected while FxCode is null; clicking it
        // drops any foreign selection. It shows "—" when the local code is empty.
        var picks = Ux.Wrap(TouchChip(string.IsNullOrEmpty(cur) ? "—" : cur, _opts.FxCode is null,
            "pos-foreign-cash-local", () => { _opts = _opts with { FxCode = null }; Render(); }));
        // Each available currency gets a chip; picking one stores its code in `_opts` and
        // re-renders, which recomputes the panel below.
        foreach (ForeignCashCurrency k in CheckoutPayOptions.Currencies(c, _opts))
        {
            picks.Children.Add(TouchChip(k.Code, _opts.FxCode == k.Code,
                "pos-foreign-cash-" + k.Code, () => { _opts = _opts with { FxCode = k.Code }; Render(); }));
        }
        body.Children.Add(picks);
        ForeignCashCurrency? fx = CheckoutPayOptions.Fx(c, _opts);
        // The due, rate and received panel appears only when a foreign currency resolves for the
        // current options.
        if (fx is not null)
        {
            string today = ForeignCash.TodayLocal();
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(Ux.Group("pos-foreign-cash-due", MoneyUx.Numeric(Ux.Text(
                PayOptionsTexts.Fill(t.FxDue, ("code", fx.Code)) + ": "
                + ForeignCash.Format(ForeignCash.Due(BaseDue(p), fx.Rate), fx.Code), "Pos.Text.Title", strong: true))));
            // The rate is printed with the invariant culture, so the decimal separator does not
            // follow the device locale.
            panel.Children.Add(Ux.Group("pos-foreign-cash-rate", Ux.Caption(PayOptionsTexts.Fill(t.FxRateLine,
                ("code", fx.Code),
                ("rate", fx.Rate.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("local", cur),
                ("date", ForeignCash.ShortDate(fx.RateDate, today))))));
            // A warning line is added when the rate's date is judged stale against today's local
            // date.
            if (ForeignCash.RateStale(fx.RateDate, today))
            {
                panel.Children.Add(Ux.Group("pos-foreign-cash-stale", MoneyUx.ToneLine("⚠️ " + t.FxRateStale, BannerTone.Warning, "Pos.Text.Caption")));
            }
            // FxReceived is the same TextBox on every render; a control can have only one parent,
            // so it must leave the old tree before being added here.
            Detach(FxReceived);
            panel.Children.Add(Ux.Labeled(PayOptionsTexts.Fill(t.FxReceived, ("code", fx.Code)), FxReceived));
            panel.Children.Add(KeypadFor(FxReceived));
            ForeignCashQuote? quote = CheckoutPayOptions.FxQuote(c, _opts, BaseDue(p), FxReceived.Text);
            // The equivalent and change or shortfall lines appear only once a positive foreign
            // amount has been typed.
            if (quote is not null && quote.Received > 0)
            {
                var line = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                line.Children.Add(MoneyUx.Numeric(Ux.Caption(t.FxEquivalent + ": " + Ux.Price(quote.LocalEquiv, cur))));
                // A positive foreign shortfall is shown in error tone; otherwise the change, in
                // local currency, is shown in success tone.
                line.Children.Add(quote.ShortForeign > 0
                    ? Ux.Group("pos-foreign-cash-short", MoneyUx.Numeric(MoneyUx.ToneLine("⚠ " + PayOptionsTexts.Fill(t.FxShort, ("amount", ForeignCash.Format(quote.ShortForeign, fx.Code))), BannerTone.Error, "Pos.Text.Title")))
                    : Ux.Group("pos-foreign-cash-change", MoneyUx.Numeric(MoneyUx.ToneLine(PayOptionsTexts.Fill(t.FxChange, ("local", cur)) + ": " + Ux.Price(quote.Change, cur), BannerTone.Success, "Pos.Text.Total"))));
                panel.Children.Add(line);
            }
            body.Children.Add(Ux.Group("pos-foreign-cash-panel", panel));
        }
        return Ux.Group("pos-foreign-cash", body, t.FxSection);
    }

    /// <summary>Round-up tiền lẻ đã cấu hình — cashier chỉ bật/tắt.</summary>
    Control DonationSection(PayOptionsContext c, PayingState p, string cur)
    {
        PayOptionsTexts t = PayT;
        var body = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // When the donation setting is disabled, the cashier sees only a no-fund caption and a
        // configure button.
        if (!c.Settings.Donation.Enabled)
        {
            body.Children.Add(Ux.Split(Ux.Group("pos-donation-no-fund", Ux.Caption("💚 " + t.DonateNoFund)),
                Ux.Button(t.DonateConfigure, "pos-donation-configure", () => { OpenConfigureAsync("donationRoundUp", p.Order.LocationId); })));
            return Ux.Group("pos-donation-roundup", body);
        }
        // The lambda is invoked immediately so the chip can be built with an early return for the
        // no-gift case.
        body.Children.Add(new Func<Control>(() =>
        {
            double due = BaseDue(p);
            double gift = CheckoutPayOptions.DonationQuote(c, _opts, due);
            // A zero or negative round-up yields a plain caption instead of a toggle.
            if (gift <= 0)
            {
                return Ux.Group("pos-donation-none", Ux.Caption("💚 " + t.DonateNone));
            }
            // The displayed total is due plus gift passed through DualPricing.Round2, e.g. due
            // 99.65 with a gift of 0.35 shows 100.00.
            double total = DualPricing.Round2(due + gift);
            return TouchChip(
                "💚 " + PayOptionsTexts.Fill(t.DonateButton, ("total", Ux.Price(total, cur)), ("fund", c.Settings.Donation.FundName))
                + "   " + (_opts.DonateOn ? "✓ " : "") + PayOptionsTexts.Fill(t.DonateTail, ("amount", Ux.Price(gift, cur))),
                _opts.DonateOn, "pos-donation-toggle", () => { _opts = _opts with { DonateOn = !_opts.DonateOn }; Render(); });
        })());
        // Managers also get a configure button while donations are enabled.
        if (c.Manager)
        {
            var configure = Ux.Button(t.DonateConfigure, "pos-donation-configure", () => { OpenConfigureAsync("donationRoundUp", p.Order.LocationId); });
            configure.HorizontalAlignment = HorizontalAlignment.Right;
            body.Children.Add(configure);
        }
        return Ux.Group("pos-donation-roundup", body);
    }

    string? FxFootLine(PayingState p, string cur)
    {
        ForeignCashQuote? q = CheckoutPayOptions.FxQuote(OptCtx(p), _opts, BaseDue(p), FxReceived.Text);
        // No foot line appears without a quote, with nothing received, or while the foreign amount
        // is still short.
        if (q is null || q.Received <= 0 || q.ShortForeign > 0)
        {
            return null;
        }
        ForeignCashCurrency? fx = CheckoutPayOptions.Fx(OptCtx(p), _opts);
        if (fx is null)
        {
            return null;
        }
        // Produces one summary such as "received 50 USD · change …", with the change in local
        // currency.
        return PosAppStrings.CashTenderReceived + ": " + ForeignCash.Format(q.Received, fx.Code) + " · "
            + PosAppStrings.CashTenderChange(Ux.Price(q.Change, cur));
    }

    /// <summary>
    /// Hình thức thu + ngoại tệ mặt lấy từ panel Payment options.
    /// </summary>
    (string payMethod, double? received, PosPayExtras? extras) PayOptionsChoice(
        PayingState p, double payable, CashTender.Result tender)
    {
        PayOptionsContext oc = OptCtx(p);
        double due = BaseDue(p);
        // Extras reads the received amount from `_fxBox`, not from FxReceived.
        PosPayExtras? extras = CheckoutPayOptions.Extras(oc, _opts, due, _fxBox?.Text);
        string method = CheckoutPayOptions.PayMethod(oc, _opts);
        // Non-cash methods report no received amount. For cash, a Custom extra makes received
        // equal payable; otherwise the foreign quote's local value is used, falling back to the
        // cash tender's received. With no Custom extra and an Fx Local of 250000, received is
        // 250000 whatever the tender says.
        double? received = method == "cash"
            ? extras?.Custom is not null ? payable : extras?.Fx?.Local ?? tender.Received
            : null;
        return (method, received, extras);
    }

    bool PayOptionsReady(PayingState p)
    {
        // Readiness depends only on whether the foreign cash covers the base due, as judged by
        // FxEnough.
        return CheckoutPayOptions.FxEnough(OptCtx(p), _opts, BaseDue(p), _fxBox?.Text);
    }

    void WireStoredValueInputs()
    {
        // Every keystroke rebuilds the sheet so button enabled states and previews follow the
        // text; calling this twice would double each render.
        _gcCode.TextChanged += (_, _) => Render();
        _gcAmount.TextChanged += (_, _) => Render();
        _corpCode.TextChanged += (_, _) => Render();
        _corpAmount.TextChanged += (_, _) => Render();
        _debtSearch.TextChanged += (_, _) => Render();
        _debtName.TextChanged += (_, _) => Render();
        _debtPhone.TextChanged += (_, _) =>
        {
            // Editing the phone clears any earlier phone error before the rebuild.
            _phoneError = false;
            Render();
        };
        // Chặn ngay khi gõ nội dung không được phép vào ô SĐT.
        _debtPhone.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            if (HasInvalidPhoneChars(e.Text))
            {
                // Marking the input handled during tunnelling stops the character before the
                // TextBox inserts it.
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Dán không bắn TextInput nên tunnel phía trên bắt không được — kiểm
        // muộn: text đã lọt thì quay về nguyên trạng.
        _debtPhone.PastingFromClipboard += (_, _) =>
        {
            // Text and caret are captured before the paste; Post defers the check until the pasted
            // text has landed.
            string? before = _debtPhone.Text;
            int caret = _debtPhone.CaretIndex;
            Dispatcher.UIThread.Post(() =>
            {
                if (!HasInvalidPhoneChars(_debtPhone.Text))
                {
                    return;
                }
                _debtPhone.Text = before;
                // The caret is clamped to the restored text's length, and a null text counts as
                // length zero.
                _debtPhone.CaretIndex = Math.Min(caret, (before ?? "").Length);
            });
        };
    }

    void ResetStoredValueInputs()
    {
        _gcCode.Text = "";
        _gcAmount.Text = "";
        // Clearing the preview keys makes the next preview re-seed its amount field.
        _gcPreviewKey = default;
        _corpCode.Text = "";
        _corpAmount.Text = "";
        _corpPreviewKey = default;
        _debtSearch.Text = "";
        _debtPhone.Text = "";
        _debtName.Text = "";
        _debtGuest = null;
        _phoneError = false;
    }

    /// <summary>Nhập mã thẻ quà tặng + tra cứu + áp vào thanh toán.</summary>
    Control GiftCardSection(GiftCardUiState st, string cur, double tip)
    {
        var body = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        Detach(_gcCode);
        Detach(_gcAmount);
        // Lookup needs a non-blank code and no request in flight.
        bool canLookup = !string.IsNullOrWhiteSpace(_gcCode.Text) && !st.Busy;
        var find = Ux.Button(PosAppStrings.StoredValueGcLookupBtn, "payment-giftcard-lookup",
            HandleFindGiftCard, ButtonKind.Normal, enabled: canLookup);
        find.Margin = new Thickness(8, 0, 0, 0);
        find.VerticalAlignment = VerticalAlignment.Bottom;
        var codeRow = new DockPanel { LastChildFill = true };
        // The button is docked right and added first, so the last child, the code field, fills the
        // remaining width.
        DockPanel.SetDock(find, Dock.Right);
        codeRow.Children.Add(find);
        codeRow.Children.Add(Ux.Labeled(PosAppStrings.StoredValueGcCodePlaceholder, _gcCode));
        body.Children.Add(codeRow);
        GiftCardPreview? preview = st.Preview;
        if (preview is not null)
        {
            // The amount is re-seeded only when the card or suggested amount changes, so the
            // cashier's edits survive renders triggered by typing.
            if (_gcPreviewKey.Item1 != preview.CardId || _gcPreviewKey.Item2 != st.Suggested)
            {
                _gcPreviewKey = (preview.CardId, st.Suggested);
                // A null suggestion leaves the amount empty.
                _gcAmount.Text = st.Suggested is { } s ? CashTender.PlainAmount(s) : "";
            }
            var info = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            info.Children.Add(Row2(PosAppStrings.StoredValueGcCardLabel,
                preview.Last4 is not null ? "••" + preview.Last4 : "", false));
            info.Children.Add(Row2(PosAppStrings.StoredValueGcBalanceLabel,
                Ux.Price(preview.BalanceMinor / 100.0, cur), false));
            if (!string.IsNullOrWhiteSpace(preview.ExpiresAt))
            {
                info.Children.Add(Row2(PosAppStrings.StoredValueGcExpiresLabel,
                    preview.ExpiresAt.Length > 10 ? preview.ExpiresAt[..10] : preview.ExpiresAt, false));
            }
            body.Children.Add(info);
            var amt = Ux.Labeled(PosAppStrings.StoredValueGcAmountLabel + " (" + cur + ")", _gcAmount);
            amt.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(amt);
            // Unparsable or empty input counts as 0, which disables Apply.
            double want = CashTender.Parse(_gcAmount.Text) ?? 0;
            bool canApply = !st.Busy && want > 0;
            var apply = Ux.Wide(Ux.Button(PosAppStrings.StoredValueGcConfirm, "payment-giftcard-apply", HandleApplyGiftCard, ButtonKind.Critical, enabled: canApply), 0);
            apply.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(apply);
            // The primary action reuses canApply as computed at this render.
            _primary = () =>
            {
                if (canApply)
                {
                    HandleApplyGiftCard();
                }
            };
        }
        else
        {
            // Without a preview the key is cleared, and `_primary` is set to lookup only when
            // lookup is allowed; otherwise it is left as it was.
            _gcPreviewKey = default;
            if (canLookup)
            {
                _primary = HandleFindGiftCard;
            }
        }
        if (st.Busy)
        {
            body.Children.Add(MoneyUx.Busy(margin: new Thickness(0, 4, 0, 0)));
        }
        string? error = st.Error;
        // Any error from the gift-card state is shown last, below the busy indicator.
        if (error is not null)
        {
            body.Children.Add(ErrorLine(error, "payment-giftcard-error"));
        }
        return body;
    }
}
