/*
 * Holds the state and event handlers behind the order-taking screen's dialogs: gift card balance
 * checks, free-price reason chips, open-amount entry, price overrides and gift card load or
 * activation. Each scope object keeps the controls, settings and owner it was built with, and its
 * handlers either rebuild part of the dialog or clear a refusal and re-run validation. Free-price
 * checks pass fresh order state from the owner into the PosFreePrice or PosBarcodeUnknown
 * evaluators, and a refusal is shown as a banner. The gift card flows await the session controller
 * or a model, guard against overlapping runs with a checking or busy flag, and post model
 * callbacks back to the UI thread before rebuilding.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class GiftCardBalanceScope {
        /// <summary>
        /// Enter starts the lookup and is marked handled so it goes no further; the task is
        /// discarded, and the lookup catches its own non-cancellation errors.
        /// </summary>
        internal void OnNumberKeyDown(object? sender, KeyEventArgs e) {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            _ = CheckGiftLoadAsync();
        }

        internal void FocusNumber() => number.Focus();

        /// <summary>
        /// Normalizes the typed number and rejects bad formats locally before calling the
        /// controller. The check button is disabled while the lookup is awaited, and the outcome is
        /// mapped to a balance box or an error banner.
        /// </summary>
        internal async Task CheckGiftLoadAsync() {
            var normalized = PosGiftCardLoad.Normalize(number.Text);
            // The checking flag drops repeat Enter presses or clicks while a lookup is running;
            // empty input does nothing at all.
            if (checking || normalized.Length == 0) return;
            // A malformed number shows the blocked banner at once, without any lookup and without
            // touching the checking flag.
            if (!PosGiftCardLoad.IsCardNumber(normalized)) { result.Content = Ux.Banner(tl.BlockedInvalid, BannerTone.Error, Ux.Id("pos-giftcard-balance-blocked")); return; }
            checking = true;
            if (check is not null) {
                check.IsEnabled = false;
                check.Content = "…";
            }
            try {
                var mode = await ctl.Session.Controller.GiftCardLoadLookupAsync(location.Id, normalized, ctl.Session.Life);
                // Any outcome other than Ok or No clears the result area, because the switch
                // yields null content.
                result.Content = PosFeatureCommands.Balance(mode, normalized, tl) switch {
                    PosFeatureCommands.BalanceOutcome.Ok ok => BalanceBox(t, ok, cur),
                    PosFeatureCommands.BalanceOutcome.No no => Ux.Banner(no.Text, BannerTone.Error, Ux.Id("pos-giftcard-balance-blocked")),
                    _ => null
                };
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                // Every failure except cancellation is logged and shown as the failed banner;
                // cancellation is not caught here.
                ctl.Session.Log.Warn("giftcard-balance", "lookup", ex);
                result.Content = Ux.Banner(t.GcFailed, BannerTone.Error, Ux.Id("pos-giftcard-balance-failed"));
            } finally {
                // Runs even on cancellation, so the button label always comes back; the button is
                // re-enabled only when the number box still has text.
                checking = false;
                if (check is not null) {
                    check.Content = t.GcCheck;
                    check.IsEnabled = !string.IsNullOrWhiteSpace(number.Text);
                }
            }
        }
    }

    /// <summary>
    /// Chip picker for free-price reason codes; code holds the single selected reason, and changed
    /// tells the owning dialog to revalidate.
    /// </summary>
    private sealed class ReasonScope {
        public PosFreePriceSettings s;
        public PosFreePriceTexts t;
        public string? code;
        public string prefix;
        public Action changed;
        public ContentControl holder;

        internal void Reasons_Build() {
            var flow = new WrapPanel();
            foreach (var r in s.Reasons) {
                // Tapping the selected chip clears it and tapping another selects it (code "A",
                // tap A gives null, tap B gives "B"). The group is then rebuilt so every chip's
                // selected state matches code.
                var chip = Ux.Chip(t.ReasonLabel(r), code == r, Ux.Id($"{prefix}-reason-{r}"), () => {
                    code = code == r ? null : r;
                    Reasons_Build();
                    changed();
                });
                chip.Margin = new Thickness(0, 0, 6, 6);
                flow.Children.Add(chip);
            }
            // Replaces the holder's whole content on each rebuild; prefix keeps test ids distinct
            // between dialogs.
            holder.Content = Ux.Group($"{prefix}-reason", flow, t.Reason);
        }

        /// <summary>
        /// Edits to the free-text reason also trigger revalidation.
        /// </summary>
        internal void OnTextChanged(object? sender, TextChangedEventArgs e) => changed();

        internal string? Reasons_Code() => code;
    }

    private sealed class OpenAmountScope {
        public ContentControl refusal;
        public string lineId;
        public TextBox amount;
        public TextBox qty;
        public TextBox name;
        public (Control, Func<string>, TextBox) reasons;
        public string? barcode;
        public PosFreePriceSettings s;
        public FreePriceOperator op;
        public OrderTakingView owner;
        public LocationInfo loc;
        public bool ruMarking;
        public GarvoraDialog? dlg;

        internal void ClearRefusal() {
            refusal.Content = null;
        }

        /// <summary>
        /// Quantity is trimmed and parsed with NumberStyles.None in the invariant culture, so only
        /// plain digits pass: "3" gives 3, while "-1", "2.5" or blank give 0. A blank name becomes
        /// null; reasons.Item2 supplies the chosen code and Item3 the free-text box.
        /// </summary>
        internal OpenAmountInput Open_Input(FreePriceApprover? approver = null) => new(lineId, PosFreePrice.ParseAmount(amount.Text), int.TryParse((qty.Text ?? "").Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : 0, string.IsNullOrWhiteSpace(name.Text) ? null : name.Text, reasons.Item2(), reasons.Item3.Text, approver);

        /// <summary>
        /// With a scanned barcode, the sell-by-price rules apply along with the ruMarking flag;
        /// otherwise the plain open-amount rules apply. Order state is fetched fresh on every call.
        /// </summary>
        internal FreePriceVerdict Open_Verdict(FreePriceApprover? approver = null) => barcode is null ? PosFreePrice.EvaluateOpenAmountAdd(s, op, owner.Ctl.FreePriceOrderState(), loc.Country, null, Open_Input(approver)) : PosBarcodeUnknown.EvaluateSellByPrice(s, op, owner.Ctl.FreePriceOrderState(), loc.Country, null, Open_Input(approver), barcode, ruMarking);

        internal void Open_Reset() {
            refusal.Content = null;
            // The primary button needs only a non-blank amount; real validity is decided at
            // submit.
            if (dlg is not null) dlg.IsPrimaryEnabled = !string.IsNullOrWhiteSpace(amount.Text);
        }

        internal void OnAmountChanged(object? sender, TextChangedEventArgs e) => Open_Reset();

        internal void OnQtyChanged(object? sender, TextChangedEventArgs e) => Open_Reset();

        internal bool Open_Submit() {
            var verdict = Open_Verdict();
            // Also returns true when a PIN is needed, leaving the refusal area empty; only a hard
            // refusal shows a banner and returns false.
            if (verdict.Ok || verdict.NeedsPin) return true;
            refusal.Content = owner.FreePriceRefusalBanner(verdict.Refusal, s, "pos-open-amount");
            return false;
        }

        internal void FocusAmount() => amount.Focus();
    }

    private sealed class PriceOverrideScope {
        public string lineId;
        public ContentControl refusal;
        /// <summary>
        /// When set, the input uses basePrice instead of the typed text.
        /// </summary>
        public bool reset;
        public double basePrice;
        public TextBox price;
        public (Control, Func<string>, TextBox) reasons;
        public PosFreePriceSettings s;
        public FreePriceOperator op;
        public OrderTakingView owner;
        public PriceLineState state;
        public TextBlock delta;
        public PosFreePriceTexts t;
        public GarvoraDialog? dlg;

        internal bool IsLine(TicketLine l) => l.LineId == lineId;

        internal void ClearRefusal() {
            refusal.Content = null;
        }

        internal PriceOverrideInput Override_Input(FreePriceApprover? approver = null) => new(lineId, reset ? basePrice : PosFreePrice.ParseAmount(price.Text), reasons.Item2(), reasons.Item3.Text, approver);

        internal FreePriceVerdict Override_Verdict(FreePriceApprover? approver = null) => PosFreePrice.EvaluatePriceOverrideSet(s, op, owner.Ctl.FreePriceOrderState(), state, Override_Input(approver));

        internal void Override_Reset() {
            refusal.Content = null;
            var typed = PosFreePrice.ParseAmount(price.Text);
            // The delta is blank if the text does not parse, if there is no positive base (which
            // avoids dividing by zero), or if the difference is under half a cent. Otherwise it is
            // a percentage: base 10 and typed 8 give the Down text with 20.
            delta.Text = double.IsNaN(typed) || basePrice <= 0 || Math.Abs(typed - basePrice) < 0.005 ? "" : PosFreePriceTexts.Fill(typed < basePrice ? t.Down : t.Up, "pct", PosFreePrice.PercentText(Math.Abs(typed - basePrice) / basePrice * 100));
            // The primary button needs only a parseable price.
            if (dlg is not null) dlg.IsPrimaryEnabled = !double.IsNaN(typed);
        }

        internal void OnPriceChanged(object? sender, TextChangedEventArgs e) => Override_Reset();

        /// <summary>
        /// Sets reset so that BeforePrimary validates the base price. If there is no hook, or the
        /// hook does not return false, the dialog closes with true. If validation fails, reset is
        /// cleared so later submits use the typed price again.
        /// </summary>
        internal void ResetToBase() {
            reset = true;
            if (dlg?.BeforePrimary?.Invoke() != false) {
                dlg?.RequestClose(true);
                return;
            }
            reset = false;
        }

        internal bool Override_Submit() {
            var verdict = Override_Verdict();
            if (verdict.Ok || verdict.NeedsPin) return true;
            refusal.Content = owner.FreePriceRefusalBanner(verdict.Refusal, s, "pos-price-override");
            return false;
        }

        internal void FocusPrice() {
            price.Focus();
            // Selecting all lets typing replace the prefilled price.
            price.SelectAll();
        }
    }

    private sealed partial class GiftCardLoadScope {
        public string amountText;
        public ContentControl host;
        public PosGiftCardLoadModel model;
        /// <summary>
        /// The last checked number paired with its mode; cleared whenever the number is edited.
        /// </summary>
        public (string Number, GiftCardLoadMode Mode)? checkedCard;
        public GarvoraDialog dialog;
        public PosGiftCardLoadTexts t;
        public string cur;
        public string? checkError;
        public bool checking;
        public LocationInfo location;
        public TextBox amount;
        public OrderTakingView owner;
        public TextBox number;
        public Button? checkButton;
        public string method;

        internal double Giftcard_Amount() => PosGiftCardLoad.Amount(amountText);

        internal void Giftcard_Rebuild() {
            host.Content = Body();
            var value = model.Result.Value;
            var mode = checkedCard?.Mode;
            // After a result the primary button just closes. Before that, it confirms a load or an
            // activation, with the amount filled in.
            dialog.PrimaryText = value is not null ? t.DoneClose : PosGiftCardLoadTexts.Fill(mode is GiftCardLoadMode.Load ? t.ConfirmLoad : t.ConfirmActivate, "amount", Ux.Price(Giftcard_Amount(), cur));
            dialog.PrimaryTestId = Ux.Id(value is null ? "pos-giftcard-load-confirm" : "pos-giftcard-load-done");
            // Before a result, confirming needs a checked mode with a Kind, an amount above zero
            // and no submission in flight.
            dialog.IsPrimaryEnabled = value is not null || (mode?.Kind is not null && Giftcard_Amount() > 0 && !model.Busy.Value);
        }

        internal void FocusAmount() => amount.Focus();

        internal Control Body() {
            var root = Ux.Column(spacing: 10);
            var value = model.Result.Value;
            if (value is not null) {
                var done = Ux.Text("🎁", "Garvora.Text.Title", null, false, true);
                done.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                root.Children.Add(done);
                var resultText = PosGiftCardLoadTexts.Fill(PosGiftCardLoadTexts.Fill(value.Kind == "load" ? t.DoneLoad : t.DoneActivate, "last4", value.Last4), "balance", Ux.Price(value.BalanceMinor / 100d, cur));
                root.Children.Add(Ux.Group(Ux.Id("pos-giftcard-load-result"), Ux.Text(resultText, "Garvora.Text.Body", null, true, true), resultText));
                if (value.Duplicate) root.Children.Add(Ux.Banner(t.DoneDuplicate, BannerTone.Warning));
                return root;
            }
            (number.Parent as Panel)?.Children.Remove(number);
            var check = new DockPanel{ LastChildFill = true };
            // The button is kept in checkButton so that OnNumberChanged can toggle it without a
            // full rebuild.
            var button = checkButton = Ux.Button(checking ? t.Checking : t.Check, Ux.Id("pos-giftcard-load-check"), () => _ = Giftcard_CheckAsync(number.Text ?? ""), ButtonKind.Normal, !checking && !string.IsNullOrWhiteSpace(number.Text));
            button.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right);
            check.Children.Add(button);
            check.Children.Add(number);
            root.Children.Add(Ux.Labeled(t.NumberLabel, check));
            var hint = Ux.Caption(t.NumberHint);
            hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            root.Children.Add(hint);
            if (checkError is not null) root.Children.Add(Ux.Banner(checkError, BannerTone.Error, Ux.Id("pos-giftcard-load-error")));
            if (checkedCard is not { } card) return root;
            var stateText = card.Mode switch {
                GiftCardLoadMode.Load load => PosGiftCardLoadTexts.Fill(PosGiftCardLoadTexts.Fill(t.StateLoad, "last4", load.Last4), "balance", Ux.Price(load.BalanceMinor / 100d, cur)),
                GiftCardLoadMode.Activate activate => activate.InPool ? t.StateNewPool : t.StateNew,
                GiftCardLoadMode.Blocked blocked => PosGiftCardLoad.BlockedText(t, blocked.Reason),
                _ => ""
            };
            root.Children.Add(Ux.Banner(stateText, card.Mode is GiftCardLoadMode.Blocked ? BannerTone.Error : BannerTone.Info, Ux.Id("pos-giftcard-load-state")));
            // Modes without a Kind stop after the state banner, so no amount or payment method is
            // offered.
            if (card.Mode.Kind is null) return root;
            (amount.Parent as Panel)?.Children.Remove(amount);
            root.Children.Add(Ux.Labeled(t.AmountLabel, amount));
            // A quick chip shows as selected only when the parsed amount equals its value exactly.
            // Tapping it writes invariant-culture text, which fires OnAmountChanged and rebuilds.
            var quick = PosGiftCardLoad.Quick.Select(v => (Control)Ux.Chip(Ux.Price(v, cur), Giftcard_Amount() == v, Ux.Id($"pos-giftcard-load-quick-{v}"), () => {
                amount.Text = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            })).ToArray();
            root.Children.Add(Ux.Wrap(quick));
            root.Children.Add(Ux.Wrap(Ux.Chip("💵 " + t.MethodCash, method == "cash", Ux.Id("pos-giftcard-load-cash"), () => {
                method = "cash";
                Giftcard_Rebuild();
            }), Ux.Chip("💳 " + t.MethodCard, method == "card", Ux.Id("pos-giftcard-load-card"), () => {
                method = "card";
                Giftcard_Rebuild();
            })));
            // The summary appears only once a positive amount is entered.
            if (Giftcard_Amount() > 0) {
                var summary = PosGiftCardLoadTexts.Fill(PosGiftCardLoadTexts.Fill(PosGiftCardLoadTexts.Fill(card.Mode.Kind == "load" ? t.SummaryLoad : t.SummaryActivate, "card", PosGiftCardLoad.Mask(card.Number)), "amount", Ux.Price(Giftcard_Amount(), cur)), "method", method == "cash" ? t.MethodCash : t.MethodCard);
                var summaryText = Ux.Caption(summary);
                summaryText.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                root.Children.Add(Ux.Group(Ux.Id("pos-giftcard-load-summary"), summaryText, summary));
            }
            return root;
        }

        internal void OnNumberKeyDown(object? sender, KeyEventArgs e) {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            _ = Giftcard_CheckAsync(number.Text ?? "");
        }

        internal void OnNumberChanged(object? sender, TextChangedEventArgs e) {
            if (checkButton is not null) checkButton.IsEnabled = !checking && !string.IsNullOrWhiteSpace(number.Text);
            // Rebuilds only when there is a stale check or error to drop. Focus and caret are then
            // restored because the rebuild re-parents the box.
            if (checkedCard is null && checkError is null) return;
            checkedCard = null;
            checkError = null;
            Giftcard_Rebuild();
            number.Focus();
            number.CaretIndex = (number.Text ?? "").Length;
        }

        internal void OnAmountChanged(object? sender, TextChangedEventArgs e) {
            // Every keystroke rebuilds so that chips, summary and primary state follow the amount;
            // the caret is put back at the end.
            amountText = amount.Text ?? "";
            Giftcard_Rebuild();
            amount.Focus();
            amount.CaretIndex = amountText.Length;
        }

        internal bool Giftcard_Confirm() {
            // Returns true only once a result exists, so the dialog closes on the done step.
            if (model.Result.Value is not null) return true;
            // Starts an un-awaited submission, with the busy flag preventing a double submit.
            // Returning false keeps the dialog open until OnResultChanged rebuilds it into the
            // result view.
            if (checkedCard is { } card && card.Mode?.Kind is { } kind && !model.Busy.Value) {
                model.SubmitAsync(kind, card.Number, Giftcard_Amount(), method);
            }
            return false;
        }

        internal void OnBusyChanged(bool busy) {
            // The callback's argument is ignored; the rebuild is posted to the UI thread and reads
            // the model's current state there.
            Dispatcher.UIThread.Post(() => Giftcard_Rebuild());
        }

        internal void OnResultChanged(GiftCardLoadResultView result) {
            Dispatcher.UIThread.Post(() => Giftcard_Rebuild());
        }
    }
}
