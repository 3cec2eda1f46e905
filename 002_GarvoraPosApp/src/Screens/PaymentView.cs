using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.StoredValue;
using Garvora.UI.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IPosSheet = Garvora.Pos.App.Ui.IPosSheet;

namespace Garvora.Pos.App.Screens;

public sealed partial class PaymentView : UserControl, IPosSheet
{
    readonly PosShell _shell;
    readonly PosCheckout _checkout;
    readonly CheckoutHost _host;
    readonly ContentControl _frame;
    readonly TextBox _customTip;
    readonly TextBox _cash;
    string _orderId;
    string _orderLocationId;
    OrderSummary _paperOrder;
    Control _footer;
    int _sheetKey;
    int _appliedCards;
    bool _corpApplied;
    string _method = "cash";
    int? _tipPercent = 0;
    IReadOnlyList<CashShiftRecord> _shifts;
    string _shiftId = "";
    string _shiftKey;
    int _shiftLoad;
    bool _submitted;
    bool _closingByState;
    Action _primary;

    Garvora.Pos.Catalog.PosAutoNextSale _sale;
    readonly TextBox _receiptContact;
    bool _paperless;

    // Caps arrive from Host Info; null until they do — nothing can be armed without them.
    ReceiptContactCaps _contactCaps;

    // The contact typed at pay confirm. While `_paidOrder` is unset a close disarms it;
    // once the order is paid, the armed contact is what gets dispatched.
    ReceiptContact _armedContact;
    string _paidOrder;
    string _deliveryFor;
    ReceiptDelivery _delivery;
    bool _autoNextFired;
    // The server's answer came offline — a close then does not start a delivery.
    bool _offlineResultSeen;
    // The last fiscal-storno error already shown — Host publishes the same ShowError on
    // every cancelled storno, which would toast the bookkeeper on each unrelated rebuild.
    string _fiscalErrorShownFor;

    // An ambiguous clear refund's post-answer question as its prompt.
    string _ffRefundAsk;
    string _ffOtherAsk;
    const long QuickConfirmWindowMs = 10_000;
    /// <summary>
    /// Static like _ticketTip, so a pending quick confirm outlives the sheet instance that started
    /// it.
    /// </summary>
    static (string Method, long Stamp, bool Mixed)? _quick;

    TextBox _mixCashBox;
    TextBox _mixCardBox;
    bool _mixCardTouched;
    bool _mixSuppress;
    string _mixAutoCard = "";
    PaySheetOptions _opts = PaySheetOptions.None;
    TextBox _fxBox;
    string _optsWarmed;

    readonly TextBox _gcCode;
    readonly TextBox _gcAmount;
    readonly TextBox _corpCode;
    readonly TextBox _corpAmount;
    readonly TextBox _debtSearch;
    readonly TextBox _debtPhone;
    readonly TextBox _debtName;

    (string, double?) _gcPreviewKey;
    (string, double?) _corpPreviewKey;
    DebtGuest _debtGuest;
    bool _phoneError;

    // A ticket tip's confirmation window — 60 s, not the quick confirm's 10 s.
    // Shared (static) on purpose: the sheet is recreated per pay attempt, and the
    // whole point is surviving that recreation.
    const long TicketTipWindowMs = 60_000;
    static (Garvora.Pos.Taking.PosTicketTip Value, long Stamp)? _ticketTip;

    PaymentView(PosShell shell, PosCheckout checkout)
    {
        // The frame is not a tab stop, so Tab moves between the inputs rather than the container.
        _frame = new ContentControl { IsTabStop = false, Focusable = false };
        _shell = shell;
        _checkout = checkout;
        _host = checkout.Host;
        _customTip = Ux.Input(null, PosAppStrings.PosTip, "", false, true);
        _cash = MoneyUx.AmountField(Ux.Input(Ux.Id("payment-cash-received"), PosAppStrings.CashTenderReceived, "", false, true));
        _receiptContact = Ux.Input(Ux.Id("pos-receipt-contact-input"), ReceiptT.ContactLabel);
        _receiptContact.TextChanged += (_, _) => Render();
        // Every chip's amount is derived from Total, Tip and the custom tip — the
        // cashier types the tip, so the chips must track it with no tap to make them.
        _customTip.TextChanged += (_, _) => Render();
        _cash.TextChanged += (_, _) => Render();
        // Tunnel routing lets the sheet see keys before the focused TextBox handles them.
        AddHandler(KeyDownEvent, OnPayKey, RoutingStrategies.Tunnel);

        _gcCode = Ux.Input(Ux.Id("payment-giftcard-code"), PosAppStrings.StoredValueGcCodePlaceholder);
        _gcAmount = MoneyUx.AmountField(Ux.Input(Ux.Id("payment-giftcard-amount"), PosAppStrings.StoredValueGcAmountLabel, "", false, true));
        _corpCode = Ux.Input(Ux.Id("payment-corporate-code"), PosAppStrings.StoredValueCorpCodePlaceholder);
        _corpAmount = MoneyUx.AmountField(Ux.Input(Ux.Id("payment-corporate-amount"), PosAppStrings.StoredValueCorpAmountLabel, "", false, true));
        _debtSearch = Ux.Input(Ux.Id("payment-debt-search"), PosAppStrings.StoredValueDebtSearchPlaceholder);
        _debtPhone = Ux.Input(Ux.Id("payment-debt-new-phone"), PosAppStrings.StoredValueDebtPhonePlaceholder);
        _debtName = Ux.Input(Ux.Id("payment-debt-new-name"), PosAppStrings.StoredValueDebtNamePlaceholder);
        WireStoredValueInputs();

        Content = _frame;
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the sheet is re-attached. Removing first keeps exactly
            // one subscription per event, and OnClosed removes both.
            _checkout.Session.Monitor.DetailChanged -= OnDetail;
            _checkout.Session.Monitor.DetailChanged += OnDetail;
            _checkout.Models.Shift.State.Changed -= OnShift;
            _checkout.Models.Shift.State.Changed += OnShift;
        };
    }

    // Open exactly once — PosPage is the only caller, and it calls this once.
    public static void Attach(PosShell shell, PosCheckout checkout)
    {
        PaymentView open = null;
        checkout.Host.State.Changed += _ => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (!checkout.Host.State.Value.Open)
            {
                if (open != null)
                {
                    // Clear `open` before closing, so a state change during the close builds a new
                    // sheet instead of reusing this one.
                    var closing = open;
                    open = null;
                    // This tells OnClosed the state started the close, so it must not call Dismiss
                    // or CloseResult.
                    closing._closingByState = true;
                    shell.Close(closing);
                }
                return;
            }

            // A freshly opened checkout gets a fresh sheet (an order repaid after a
            // full refund reopens on the same OrderId — the background stays `paying`).
            if (open == null || !shell.IsOpen(open))
            {
                open = new PaymentView(shell, checkout);
                shell.Open(open, "payment", SheetPlacement.Right, 560);
            }

            // Render runs first because it records the Done result and starts delivery, and
            // AutoNextIfDone depends on both.
            open.Render();
            open.AutoNextIfDone();
        });
    }

    // One answer, one autonext — Host answers a pay once (Awaiting guards), so the
    // first Render carrying Done is the settlement to act on.
    void AutoNextIfDone()
    {
        var ui = _host.State.Value;
        if (_autoNextFired || ui.Progress is not PaymentProgress.Done done ||
            !PosAutoNext.ShouldClosePc(Session.Prefs.WorkSite.AutoNextAfterPay, done, _sale))
        {
            return;
        }
        // An armed contact waits for its delivery to start — that resolution closes.
        if (_armedContact != null && _delivery == null)
        {
            return;
        }
        // Set before CloseResult, so a render caused by that call cannot fire autonext or the
        // flash a second time.
        _autoNextFired = true;
        var flash = "✔ " + PosAppStrings.PosPaidSummary(
            Ux.Price(done.Total, ui.ResultCurrency), MethodLabel(done.Method), Ux.Price(done.Tip, ui.ResultCurrency));
        _host.CloseResult();
        Session.Flash.Value = flash;
    }

    PosAutoNextSale SaleSnapshot(PayingState p)
    {
        var change = 0.0;
        if (_method == "cash")
        {
            try
            {
                // A tender that cannot be resolved throws. It then counts as non-zero change,
                // never as exact cash.
                // Foreign cash gives its change from the foreign field; the local field is empty then.
                change = CheckoutPayOptions.FxQuote(OptCtx(p), _opts, BaseDue(p), _fxBox?.Text)?.Change
                    ?? Garvora.Orders.Pay.CashTender.Resolve(_cash.Text, Figures(p).Payable).Change;
            }
            catch (System.Exception)
            {
                change = 1;
            }
        }
        return new Garvora.Pos.Catalog.PosAutoNextSale(
            change, Session.Prefs.ServiceMode == Garvora.Pos.Catalog.PosServiceMode.ForHere,
            !string.IsNullOrEmpty(p.Order.QrCode), p.Offline);
    }

    PosSession Session => _checkout.Session;
    void OnDetail(DetailUi a) => DispatcherCompat.BeginInvoke(Avalonia.Threading.Dispatcher.UIThread, Render);
    void OnShift(CashShiftUiState s) => DispatcherCompat.BeginInvoke(Avalonia.Threading.Dispatcher.UIThread, () =>
    {
        // If the shift is still the same, nothing is reloaded. This includes the case where there
        // is no shift before or after.
        if (s.Current?.Id == _shiftKey) return;
        _shiftKey = s.Current?.Id;
        // Shifts are only loaded while an order is being paid.
        if (_host.State.Value.Paying is { } p) _ = LoadShiftsAsync(p.Order.LocationId);
    });

    public bool CanDismiss
    {
        get
        {
            var ui = _host.State.Value;
            // With no order being paid, the sheet can always close. Otherwise any busy card, gift
            // card, corporate or debt flow blocks the close.
            return ui.Paying == null
                || (!_checkout.Models.Card.Flow.Busy && !ui.GiftCard.Busy && !ui.Corporate.Busy && !ui.Debt.Busy);
        }
    }

    public bool OnEnter()
    {
        // With no primary action on the current body, Enter is reported as unhandled.
        if (_primary == null) return false;
        _primary();
        return true;
    }

    // Back order: a stored-value debt's confirm, then its picked guest, then the
    // whole sheet.
    public bool OnBack()
    {
        var ui = _host.State.Value;
        if (ui.Paying == null)
        {
            return false;
        }

        if (ui.Debt.Confirm != null)
        {
            _host.DebtConfirmDismiss();
            return true;
        }
        if (_method == "debt" && _debtGuest != null)
        {
            _debtGuest = null;
            Render();
            return true;
        }
        return false;
    }

    public void OnClosed()
    {
        _checkout.Session.Monitor.DetailChanged -= OnDetail;
        _checkout.Models.Shift.State.Changed -= OnShift;
        // A commit must reach the server even when the sheet closes early —
        // the waiter often leaves the screen right after Pay.
        if (_paidOrder is { } paid && _deliveryFor != paid && !_offlineResultSeen)
        {
            StartDelivery(paid);
        }
        else if (_paidOrder == null && _orderId is { } ordered)
        {
            // An unpaid order's contact is disarmed, so nothing is sent for it later.
            Session.ReceiptContact.Disarm(ordered);
        }

        // On a close the state itself started, nothing here is ours to undo.
        if (_closingByState)
        {
            return;
        }
        // The user closed pay entry with the checkout still open (Esc, a shortcut, or
        // shell back) — same as pressing Cancel.
        if (_host.State.Value.Paying != null)
        {
            _host.Dismiss();
        }
        // Closed on a result (Progress != null) — close the result too.
        else if (_host.State.Value.Progress != null)
        {
            _host.CloseResult();
        }
    }

    void RequestClose()
    {
        // While a flow is busy, a close request is ignored rather than queued.
        if (CanDismiss)
        {
            _shell.Close(this);
        }
    }

    void ResetForm()
    {
        _method = "cash";
        _tipPercent = 0;
        _customTip.Text = "";
        _cash.Text = "";
        _submitted = false;
        ResetStoredValueInputs();
        ResetMixedInputs();
        // This runs last, so a live ticket tip overrides the zero tip set above.
        ApplyTicketTip();
    }

    // Loaded per paying ticket (and on a shift change), for the order's own location.
    async Task LoadShiftsAsync(string locationId)
    {
        IReadOnlyList<CashShiftRecord> shifts;
        var load = ++_shiftLoad;
        try
        {
            shifts = await _host.LoadOpenShiftsAsync(locationId);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            Session.Log.Warn("checkout", "открытые смены точки", ex);
            shifts = System.Array.Empty<CashShiftRecord>();
        }
        // Only the latest load may fill the list; an older one that finishes late is dropped.
        if (load != _shiftLoad) return;
        _shifts = shifts;
        _shiftId = CheckoutLogic.InitialShift(shifts, Session.Me.Value?.Sub);
        Render();
    }

    // Rebuilds the sheet's body from the checkout state.
    void Render()
    {
        var ui = _host.State.Value;
        // The sale is snapshotted only while the form is live. Once a result shows, the last
        // pre-pay snapshot is the one autonext judges.
        if (ui.Paying is { } newPaying && ui.Progress == null)
        {
            _sale = SaleSnapshot(newPaying);
            _autoNextFired = false;
        }
        // A new order id resets everything tied to the order. A SheetKey change alone only resets
        // the form.
        if (ui.Paying is { } p && p.Order.OrderId != _orderId)
        {
            _orderId = p.Order.OrderId;
            _orderLocationId = p.Order.LocationId;
            _paperOrder = p.Order;
            // SheetKey is captured here, so the check below does not reset the form a second time.
            _sheetKey = ui.SheetKey;
            _appliedCards = 0;
            _corpApplied = false;
            _shifts = null;
            _shiftId = "";
            // _shiftKey is set before loading, so an OnShift for the same shift skips a duplicate
            // load.
            _shiftKey = _checkout.Models.Shift.State.Value.Current?.Id;
            ResetForm();
            ResetReceiptContact(p.Order.LocationId);
            ResetPayOptions(p.Order.LocationId);
            // A method picked before the sheet opened wins, unless the order is offline.
            if (_checkout.TakePreferredMethod() is { } pref && !p.Offline)
            {
                _method = pref;
                if (pref == "debt")
                {
                    _ = _host.DebtOpenAsync();
                }
            }
            _ = LoadShiftsAsync(p.Order.LocationId);
            if (_method == "cash")
            {
                FocusCash();
            }
        }
        // The same order got a fresh sheet key. Typed inputs are cleared, but order-level state
        // such as applied cards is kept.
        if (ui.SheetKey != _sheetKey)
        {
            _sheetKey = ui.SheetKey;
            ResetForm();
        }
        // Applying a card shrinks the total — never leave a slot open showing the pre-
        // deduction amount: the first applied card drops the method back to cash.
        // Shrinking the list (fiscal-error reversal) resets the baseline silently.
        if (ui.GiftCard.Applied.Count != _appliedCards)
        {
            _appliedCards = ui.GiftCard.Applied.Count;
            if (_appliedCards > 0 && _method == "giftcard")
            {
                _method = "cash";
            }
        }
        var corpNow = ui.Paying != null && _host.CorporateApplied() != null;
        if (corpNow != _corpApplied)
        {
            _corpApplied = corpNow;
            if (corpNow && _method == "corporate")
            {
                _method = "cash";
            }
        }
        // This follows every state change, so OnClosed sees the latest answer.
        _offlineResultSeen = ui.ResultOffline;
        // A failure re-arms confirm: "another payment method" brings the form back.
        if (ui.Progress is PaymentProgress.Failed) _submitted = false;
        if (ui.Progress is PaymentProgress.Done done && _orderId is { } paidOrder)
        {
            // Оплаченный заказ — гостю предлагаются чаевые после оплаты (один раз на заказ); учебному — нет, его нет в облаке.
            if (_paidOrder != paidOrder && !ui.ResultTraining && _paperOrder is { } paid) _shell.Models.TipAfter.Offer(new TipAfterTarget(paid.LocationId, paidOrder,
                paid.OrderNumber, ui.ResultCurrency, _shiftId, done.Total - done.Tip,
                Garvora.Pos.Taking.PosTicketBlocks.TipPresets(PosGuestPaper.TipPresets(_shell.Session, paid.LocationId)), ["cash", "card"], done.Tip));
            _paidOrder = paidOrder;
            // The ticket still showing the paid order (opened from open bills) starts over: new lines never go to it.
            if (Session.Controller.Taking.Value.TargetOrder?.OrderId == paidOrder) Session.Controller.StartNewOrder(location: _orderLocationId);
            // _deliveryFor limits delivery to once per order. A Done without fiscal text waits for
            // the sheet to close.
            if (done.FiscalText != null && _deliveryFor != paidOrder)
            {
                StartDelivery(paidOrder);
            }
        }
        else if (ui.Paying != null && ui.Progress == null)
        {
            // The contact is only armed while the form is live. A shown result never re-arms it.
            ArmReceiptContact();
        }
        // The host rebuilds the body on every model change (ShowError, progress,
        // print state) — carry the focus across the rebuild.
        var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(this);
        // Focus and caret are captured before the frame content is replaced, because the
        // replacement drops focus.
        var focused = topLevel?.FocusManager?.GetFocusedElement() as TextBox;
        var caret = focused?.CaretIndex ?? 0;
        var hadFocus = IsKeyboardFocusWithin;
        // The body builders below set these as they build. Clearing them first stops a stale Enter
        // action or footer from the previous body from surviving.
        _primary = null;
        _footer = null;
        // Priority: any result, then the fiscal-first panel for this same order, then the form,
        // then an empty body.
        Control body = ui.Progress is { } prog
            ? Result(prog, ui.ResultCurrency, ui.ResultChange)
            : ui.Paying is PayingState pay && ui.FiscalFirst is FiscalFirstPending ff && ff.OrderId == pay.Order.OrderId
                ? FiscalFirstPanel(ui, pay, ff)
                : ui.Paying is { } fp
                    ? Form(ui, fp)
                    : new StackPanel();
        _frame.Content = PosSheet.Frame(PosAppStrings.PosPayment, body, RequestClose, footer: _footer);
        QuickConfirmAfterRender();
        // A focused input that is no longer in this sheet is dead.
        if (focused != null && IsInside(focused))
        {
            // Posted, not focused now — the rebuilt tree settles first.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A field the rebuild gave its focus back (Ux) keeps its caret: keys read since then moved it on.
                if (focused.IsFocused) return;
                focused.Focus();
                // The caret is clamped because the text may be shorter after the rebuild.
                focused.CaretIndex = System.Math.Min(caret, (focused.Text ?? "").Length);
            }, Avalonia.Threading.DispatcherPriority.Input);
        }
        else if (hadFocus)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Nothing is done if focus has already come back or the sheet is hidden.
                if (IsKeyboardFocusWithin || !IsEffectivelyVisible) return;
                // Focus goes to the first visible, enabled tab stop, as if the user had tabbed in.
                if (this.GetVisualDescendants().OfType<InputElement>().FirstOrDefault(x =>
                        x != null && x.Focusable && x.IsTabStop && x.IsEffectivelyVisible &&
                        x.IsEffectivelyEnabled) is { } first)
                {
                    first.Focus(NavigationMethod.Tab);
                }
            }, Avalonia.Threading.DispatcherPriority.Input);
        }
    }

    bool IsInside(StyledElement d)
    {
        // The walk follows the logical parent and falls back to the visual parent for elements
        // that have no logical one.
        for (var e = d; e != null; e = e.Parent ?? (e as Avalonia.Visual)?.GetVisualParent())
        {
            if (e == this) return true;
        }
        return false;
    }

    /// <summary>
    /// An Avalonia control can have only one parent. This frees a reused input from its old host
    /// before it is placed again. Other parent kinds are left alone.
    /// </summary>
    static void Detach(Control e)
    {
        switch (e.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case ContentControl c: c.Content = null; break;
            case Decorator d: d.Child = null; break;
        }
    }

    /// <summary>
    /// An unknown key is shown as the raw key. "mixed" and "other" share one label.
    /// </summary>
    static string MethodLabel(string m) => m switch
    {
        "cash" => PosAppStrings.PosPaymentCash,
        "card" => PosAppStrings.PosPaymentCard,
        "online" => PosAppStrings.PosPaymentOnline,
        "giftcard" => PosAppStrings.StoredValueGcPayMethod,
        "debt" => PosAppStrings.StoredValueDebtPayMethod,
        "corporate" => PosAppStrings.StoredValueCorpPayMethod,
        "mixed" or "other" => Garvora.Pos.Taking.PosMixedTexts.ForLocale(GarvoraLanguage.Current).SplitPayment,
        _ => m,
    };

    PaySheetFigures BaseFigures(PayingState p) => CheckoutLogic.Figures(
        _host.Quote, p.Order.TotalAmount, p.CashDiscountPercent,
        _method == "mixed" ? "other" : PriceMethod(p), _tipPercent, _customTip.Text);

    PaySheetFigures Figures(PayingState p)
    {
        var f = BaseFigures(p);
        // Pay options apply on top: the header, the printed receipt and the charge all
        // read the adjusted figure.
        return f with { Payable = CheckoutPayOptions.Payable(OptCtx(p), _opts, f.Payable) };
    }
}
