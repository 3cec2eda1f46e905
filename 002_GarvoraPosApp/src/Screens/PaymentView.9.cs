/*
 * Builds and keeps current the right-hand payment sheet of the POS app. Attach listens to the
 * checkout host's state and, on the shell dispatcher, opens, re-renders or closes one PaymentView.
 * Each Render rebuilds the whole sheet from the host state plus local form state: method, tip,
 * cash text, chosen shift and debt guest. The same TextBox instances are reused across redraws, so
 * typed text survives. Cash, card and online confirm through Submit; gift card and debt use their
 * own sections and host calls. While a payment is in progress or finished, Result replaces the
 * form, and Enter and Esc are routed through _primary and OnBack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Auth.Canon;
using Garvora.Core.Support;
using Garvora.Orders.Pay;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using A = Garvora.Pos.App.Ui.Ux;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Правая панель оплаты: выбор способа (наличные, карта, онлайн, подарочная карта, долг), чаевые, сдача, выбор
/// кассовой смены и итог проводки. Состояние оплаты ведёт <see cref="CheckoutHost"/>, расчёты – <see cref="CheckoutLogic"/>
/// и <see cref="CashTender"/>; панель открывается и закрывается по состоянию хоста.
/// </summary>
public sealed class PaymentView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly PosCheckout _checkout;
    private readonly CheckoutHost _host;
    /// <summary>
    /// Built once in the constructor; each Render replaces only this control's Content, so the
    /// sheet itself never changes identity.
    /// </summary>
    private readonly ContentControl _frame;
    /// <summary>
    /// Tip and cash inputs are created once and moved into each new tree with Detach, so their
    /// text, focus and caret outlive a redraw.
    /// </summary>
    private readonly TextBox _customTip;
    private readonly TextBox _cash;

    // состояние панели между перерисовками; сбрасывается между платежами
    private string? _orderId;
    /// <summary>
    /// Last host SheetKey seen; when the host changes it for the same order, Render resets the
    /// entered values but keeps the loaded shifts.
    /// </summary>
    private int _sheetKey;
    /// <summary>
    /// Applied gift card count from the last render; a change is how Render notices that a card was
    /// applied.
    /// </summary>
    private int _appliedCards;
    /// <summary>
    /// One of "cash", "card", "online", "giftcard" or "debt", the keys MethodLabel and the method
    /// chips use.
    /// </summary>
    private string _method = "cash";
    /// <summary>
    /// Preset tip percent; null means custom mode, where the custom tip text is used, and 0 means
    /// no tip.
    /// </summary>
    private int? _tipPercent = 0;
    /// <summary>
    /// Stays null until LoadShiftsAsync finishes for the current order; a failed load leaves an
    /// empty list instead.
    /// </summary>
    private IReadOnlyList<CashShiftRecord>? _shifts;
    /// <summary>
    /// Load generation counter: each LoadShiftsAsync takes a new number, and only the newest may
    /// store its result.
    /// </summary>
    private int _shiftLoad;
    /// <summary>
    /// Id of the shift chosen for this payment, or an empty string when none is chosen.
    /// </summary>
    private string _shiftId = "";
    /// <summary>
    /// Current cash shift id last seen by OnShift, so repeated notifications for the same shift are
    /// ignored.
    /// </summary>
    private string? _shiftKey;
    /// <summary>
    /// Set by Submit to block a second confirm; it is cleared only by ResetForm.
    /// </summary>
    private bool _submitted;
    /// <summary>
    /// Set by Attach just before it closes the sheet because the host closed payment, so OnClosed
    /// leaves the host state alone.
    /// </summary>
    private bool _closingByState;
    /// <summary>
    /// Enter action of the current content; Render clears it and whichever section offers a default
    /// action sets it again.
    /// </summary>
    private System.Action? _primary;

    /// <summary>Подключает панель к хосту: панель открыта, пока хост держит оплату открытой.</summary>
    public static void Attach(PosShell shell, PosCheckout checkout)
    {
        var host = checkout.Host;
        // The closure keeps at most one sheet per Attach call; this variable tracks it across
        // state changes.
        PaymentView? open = null;
        // State changes may be raised off the UI thread, so all handling is marshalled to the
        // shell's dispatcher.
        host.State.Changed += _ => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (!host.State.Value.Open)
            {
                // The reference is cleared before Close so a state change during closing finds no
                // sheet, and the flag is set first so OnClosed skips Dismiss and CloseResult.
                if (open is not null) { var sheet = open; open = null; sheet._closingByState = true; shell.Close(sheet); }
                return;
            }

            // A new sheet is built when none exists or the shell no longer shows the old one, e.g.
            // after the cashier closed it; it opens on the right, 560 wide.
            if (open is null || !shell.IsOpen(open)) { open = new PaymentView(shell, checkout); shell.Open(open, "payment", SheetPlacement.Right, 560); }
            // Runs on every open-state change, including right after opening, so the new sheet
            // draws its first content here.
            open.Render();
        });
    }

    private PaymentView(PosShell shell, PosCheckout checkout)
    {
        _shell = shell;
        _checkout = checkout;
        _host = checkout.Host;
        _customTip = A.Input(null, PosAppStrings.PosTip, "", false, true, 0);
        _cash = A.Input(A.Id("payment-cash-received"), PosAppStrings.CashTenderReceived, "", false, true, 0);
        _cash.FontSize = 18;   // полученная сумма – крупной цифрой
        // Every keystroke in the tip or cash field triggers a full redraw, so totals, change and
        // the confirm button follow the typing.
        _customTip.TextChanged += (_, _) => Render();
        _cash.TextChanged += (_, _) => Render();
        _gcCode = A.Input(A.Id("payment-giftcard-code"), PosAppStrings.StoredValueGcCodePlaceholder, "", false, false, 0);
        _gcAmount = A.Input(A.Id("payment-giftcard-amount"), PosAppStrings.StoredValueGcAmountLabel, "", false, true, 0);
        _debtSearch = A.Input(A.Id("payment-debt-search"), PosAppStrings.StoredValueDebtSearchPlaceholder, "", false, false, 0);
        _debtPhone = A.Input(A.Id("payment-debt-new-phone"), PosAppStrings.StoredValueDebtPhonePlaceholder, "", false, false, 0);
        _debtName = A.Input(A.Id("payment-debt-new-name"), PosAppStrings.StoredValueDebtNamePlaceholder, "", false, false, 0);
        // Called after the five stored-value inputs are assigned, because it attaches handlers to
        // those fields.
        WireStoredValueInputs();
        _frame = new ContentControl { IsTabStop = false, Focusable = false };   // подложка, на которую кладёт каркас
        Content = _frame;
        Loaded += (_, _) =>
        {
            // пока панель видна, перерисовываемся при изменении деталей заказа
            _checkout.Session.Monitor.DetailChanged -= OnDetail;
            // Removing before adding keeps a repeated Loaded, e.g. after the control is
            // re-attached, from subscribing twice; OnClosed removes both.
            _checkout.Session.Monitor.DetailChanged += OnDetail;
            // смена может открыться или закрыться не только на этой машине: пока панель открыта, следим за кассой
            _checkout.Models.Shift.State.Changed -= OnShift;
            _checkout.Models.Shift.State.Changed += OnShift;
        };
    }

    private PosSession Session => _checkout.Session;

    // детали заказа изменились: перерисовываем панель
    private void OnDetail(DetailUi _) => DispatcherCompat.BeginInvoke(Dispatcher.UIThread, Render);

    // текущая смена сменилась: пока идёт оплата, перечитываем открытые смены точки
    private void OnShift(CashShiftUiState s) => DispatcherCompat.BeginInvoke(Dispatcher.UIThread, () =>
    {
        // Compares ids only, so a notification that keeps the same current shift, including null
        // to null, does nothing.
        if (s.Current?.Id == _shiftKey) return;
        _shiftKey = s.Current?.Id;
        // Shifts are reloaded only while a payment is open; LoadShiftsAsync then replaces both the
        // list and the initial choice.
        if (_host.State.Value.Paying is { } paying) _ = LoadShiftsAsync(paying.Order.LocationId);
    });

    /// <summary>Панель нельзя закрыть, пока идёт проводка карты, подарочной карты или долга.</summary>
    public bool CanDismiss
    {
        get
        {
            var s = _host.State.Value;
            // With no payment open the sheet may always close; during a payment, a busy card flow,
            // gift card or debt operation blocks it.
            return s.Paying is null || (!_checkout.Models.Card.Flow.Busy && !s.GiftCard.Busy && !s.Debt.Busy);
        }
    }

    /// <summary>Enter выполняет основное действие панели.</summary>
    public bool OnEnter()
    {
        // Returns false when the current content offers no default action, leaving Enter unhandled
        // by the sheet.
        if (_primary is null) return false;
        _primary();
        return true;
    }

    /// <summary>Esc закрывает подтверждение долга или возвращает к выбору гостя.</summary>
    public bool OnBack()
    {
        var st = _host.State.Value;
        if (st.Paying is null) return false;
        // Esc acts in layers: first it dismisses a pending over-limit debt confirmation, then it
        // returns from a chosen debt guest to the guest list.
        if (st.Debt.Confirm is not null)
        {
            _host.DebtConfirmDismiss();
            return true;
        }

        if (_method == "debt" && _debtGuest is not null)
        {
            _debtGuest = null;
            Render();
            return true;
        }

        // Anything else is left unhandled, so the shell's own back behaviour applies.
        return false;
    }

    public void OnClosed()
    {
        // Handlers are removed on every close, whatever the cause, so a closed sheet no longer
        // redraws.
        _checkout.Session.Monitor.DetailChanged -= OnDetail;
        _checkout.Models.Shift.State.Changed -= OnShift;
        // закрытие по состоянию хоста ничего не трогает; иначе незавершённая оплата отменяется,
        // а оставленный хостом итог сбрасывается
        if (_closingByState)
        {
            return;
        }

        var live = _host.State.Value;
        // An open payment is cancelled with Dismiss; otherwise a result left by a finished or
        // failed payment is cleared; with neither, nothing is called.
        if (live.Paying is not null) _host.Dismiss();
        else if (live.Progress is not null) _host.CloseResult();
    }

    private void RequestClose()
    {
        // закрытие идёт только через проверку CanDismiss
        if (CanDismiss) _shell.Close(this);
    }

    private void ResetForm()
    {
        // Puts method, tip, cash text and stored-value inputs back to their defaults; order id,
        // shift list and applied-card count are managed by Render.
        _method = "cash";
        _tipPercent = 0;
        _customTip.Text = "";
        _cash.Text = "";
        // Clearing the submit flag is what lets the confirm button work again on a new sheet.
        _submitted = false;
        ResetStoredValueInputs();
    }

    // открытые смены точки: начальный выбор делает CheckoutLogic, при нескольких выбирает кассир
    private async System.Threading.Tasks.Task LoadShiftsAsync(string locationId)
    {
        IReadOnlyList<CashShiftRecord> loaded;
        // The number is taken before the await, so a load started later invalidates this one even
        // if this one finishes last.
        var load = ++_shiftLoad;
        try { loaded = await _host.LoadOpenShiftsAsync(locationId); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("checkout", "открытые смены точки", ex);
            loaded = [];
        }
        // Only the latest load may fill the list; an older one that finishes late is dropped.
        if (load != _shiftLoad) return;
        _shifts = loaded;
        // The initial choice is made by CheckoutLogic from the loaded shifts and the signed-in
        // user's Sub, which is null when nobody is signed in.
        _shiftId = CheckoutLogic.InitialShift(loaded, Session.Me.Value?.Sub);
        Render();
    }

    // ------------------------------------------------------------------------ состояние → панель

    private void Render()
    {
        var st = _host.State.Value;
        // A different order id means a new payment, so every per-order field is reset and shifts
        // are loaded again.
        if (st.Paying is { } paying && paying.Order.OrderId != _orderId)
        {
            _orderId = paying.Order.OrderId;
            // SheetKey is adopted here, so the SheetKey check below does not reset the form a
            // second time for the same order.
            _sheetKey = st.SheetKey;
            _appliedCards = 0;
            _shifts = null;
            _shiftId = "";
            // Seeds the shift key, so an OnShift that reports the same current shift does not
            // reload the list.
            _shiftKey = _checkout.Models.Shift.State.Value.Current?.Id;
            ResetForm();
            // способ, выбранный заранее, применяется к новому заказу (кроме офлайна)
            {
                // The preferred method is taken on each new order; offline orders ignore it and
                // keep cash.
                var preferred = _checkout.TakePreferredMethod();
                if (preferred is not null && !paying.Offline)
                {
                    _method = preferred;
                    // Debt needs its data loaded, so choosing it in advance opens it the same way
                    // PickMethod does.
                    if (preferred == "debt") _host.DebtOpenAsync();
                }
            }
            // Started without waiting; the result arrives later through LoadShiftsAsync, which
            // renders again.
            _ = LoadShiftsAsync(paying.Order.LocationId);
        }

        // Same order but a new sheet key from the host: entered values and the method are reset,
        // while shifts stay loaded.
        if (st.SheetKey != _sheetKey)
        {
            _sheetKey = st.SheetKey;
            ResetForm();
        }

        // после применения подарочной карты её способ снимается
        if (st.GiftCard.Applied.Count != _appliedCards)
        {
            // Any change in the count is recorded, but the method moves to cash only when cards
            // are applied and gift card is still chosen, e.g. a count of 0 to 1.
            _appliedCards = st.GiftCard.Applied.Count;
            if (_appliedCards > 0 && _method == "giftcard") _method = "cash";
        }

        // фокус и каретка сохраняются при перерисовке
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
        // Focus and caret are captured before the content is replaced, since the rebuild detaches
        // the focused field and loses its focus.
        var caret = focused?.CaretIndex ?? 0;

        // Cleared first so an Enter action from the previous content never survives; Form or
        // Result set it again.
        _primary = null;
        // Progress wins over the form: any progress shows Result; with neither progress nor
        // payment the body is an empty panel.
        Control body = st.Progress switch
        {
            null => st.Paying is { } p ? (Control)Form(st, p) : new StackPanel(),
            var progress => (Control)Result(progress, st.ResultCurrency),
        };
        // The frame is rebuilt on each render with RequestClose as its close action, so closing
        // always goes through CanDismiss.
        _frame.Content = PosSheet.Frame(PosAppStrings.PosPayment, body, RequestClose, null, null, null, null, true);

        // фокус возвращается, только если поле осталось в панели
        if (focused is not null && IsInside(focused))
        {
            // Reused inputs are back in the new tree and pass the check; posting at Input priority
            // restores focus after the new content is in place.
            Dispatcher.UIThread.Post(() =>
            {
                focused.Focus();
                // The caret is clamped to the current text, e.g. caret 5 on a 3-character text
                // goes to 3.
                focused.CaretIndex = Math.Min(caret, (focused.Text ?? "").Length);
            }, DispatcherPriority.Input);
        }
    }

    private bool IsInside(StyledElement? d)
    {
        // Walks the logical parent first and falls back to the visual parent, up to the root.
        for (StyledElement? p = d; p is not null; p = p.Parent ?? (p as Visual)?.GetVisualParent())
            if (ReferenceEquals(p, this)) return true;
        return false;
    }

    /// <summary>Снимает контрол с прежнего родителя: поля ввода переиспользуются между перерисовками.</summary>
    private static void Detach(Control e)
    {
        // An Avalonia control can have one parent only, so a reused input must leave its old
        // container before it is added again; other parent kinds are left as they are.
        switch (e.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case ContentControl cc: cc.Content = null; break;
            case Decorator d: d.Child = null; break;
        }
    }

    // ------------------------------------------------------------------------ состояние → панель: форма оплаты

    private static string MethodLabel(string m) => m switch
    {
        "cash" => PosAppStrings.PosPaymentCash,
        "card" => PosAppStrings.PosPaymentCard,
        "online" => PosAppStrings.PosPaymentOnline,
        "giftcard" => PosAppStrings.StoredValueGcPayMethod,
        "debt" => PosAppStrings.StoredValueDebtPayMethod,
        _ => m,
    };

    /// <summary>
    /// Totals are recomputed from the quote, order total, cash discount percent, method and tip
    /// choice, including the raw custom tip text, on every render and again in Submit.
    /// </summary>
    private PaySheetFigures Figures(PayingState p) => CheckoutLogic.Figures(
        _host.Quote,
        p.Order.TotalAmount, p.CashDiscountPercent, _method, _tipPercent, _customTip.Text);

    // ------------------------------------------------------------------------ состояние → панель

    private Control Form(CheckoutUi s, PayingState p)
    {
        // Currency code used for every price and label on the form.
        var cur = p.Currency;
        var sp = new StackPanel();
        // способы оплаты – ряд чипов, выбор касанием
        sp.Children.Add(A.Section(PosAppStrings.PosPaymentMethod));
        // Cash, card and online chips are always shown; each click goes through PickMethod.
        sp.Children.Add(A.Wrap(new[] { "cash", "card", "online" }.Select(m => TouchChip(MethodLabel(m), _method == m, null, () => PickMethod(m))).ToArray<Control>()));
        // Gift card and debt chips are added only for payments that are not offline.
        if (!p.Offline)
        {
            sp.Children.Add(A.Wrap(
                TouchChip("🎁 " + PosAppStrings.StoredValueGcPayMethod, _method == "giftcard", null, () => PickMethod("giftcard")),
                TouchChip(PosAppStrings.StoredValueDebtPayMethod, _method == "debt", null, () => PickMethod("debt"))));
        }
        if (_method == "card")
        {
            // The terminal caption appears only when the host reports a terminal label.
            var terminal = _host.CardTerminalLabel();
            if (terminal is not null) { var t = A.Caption("💳 " + terminal); sp.Children.Add(A.Group("payment-card-terminal", t, terminal)); }
        }
        // чаевые – только если экран точки их показывает; иначе чаевые сбрасываются
        var screen = _checkout.Session.Controller.ViewFor(p.Order.LocationId)?.Screen ?? PosScreenView.None;
        if (!screen.Shows("tips"))
        {
            // When tips are hidden, the tip is forced to zero on each render so a hidden tip never
            // reaches Figures.
            _tipPercent = 0;
            // The guard avoids setting the text, and so a TextChanged redraw, when the field is
            // already empty.
            if (!string.IsNullOrEmpty(_customTip.Text)) _customTip.Text = "";
        }
        else
        {
            var tipTitle = A.Section(PosAppStrings.PosTip);
            tipTitle.Margin = new(0, 12, 0, 0);
            sp.Children.Add(tipTitle);
            // Preset chips come from CheckoutLogic.TipPercents, with 0 shown as no tip; the custom
            // chip sets null and posts focus to the field after Render inserts it.
            var tipRow = A.Wrap(
                [..CheckoutLogic.TipPercents.Select<int, Control>(pct =>
                {
                    var label = pct == 0 ? PosAppStrings.PosTipNone : pct + "%";
                    // A preset chip clears the custom text, so Figures sees only the percent.
                    return TouchChip(label, _tipPercent == pct, null, () => { _tipPercent = pct; _customTip.Text = ""; Render(); });
                }),
                TouchChip(PosAppStrings.PosTipCustom, _tipPercent is null, null, () => { _tipPercent = null; Render(); Dispatcher.UIThread.Post(() => _customTip.Focus(), DispatcherPriority.Input); })]);
            sp.Children.Add(tipRow);
            // The custom field is shown only in custom mode and is detached first, since it may
            // still sit in the previous tree.
            if (_tipPercent is null)
            {
                Detach(_customTip);
                sp.Children.Add(A.Labeled($"{PosAppStrings.PosTip} ({cur})", _customTip));
            }
        }

        // One figure set drives the totals, the cash section and the payable amount passed to
        // debt.
        var fig = Figures(p);

        var tot = new StackPanel { Margin = new(0, 16, 0, 0) };   // разбор сметы
        // Discount and already-paid lines appear only when the quote reports positive amounts.
        if (fig.Quote is { OrderDiscount: > 0 } q0) tot.Children.Add(Row2(PosAppStrings.BillDiscount, "−" + A.Price(q0.OrderDiscount, cur)));
        tot.Children.Add(Row2(PosAppStrings.PosTotal, A.Price(fig.BillLine, cur)));
        if (fig.Tip > 0) tot.Children.Add(Row2(PosAppStrings.PosTip, A.Price(fig.Tip, cur)));
        if (fig.DiscountApplied) tot.Children.Add(Row2("💵 " + PosAppStrings.PosCashDiscount + CheckoutLogic.PercentSuffix(p.CashDiscountPercent), "−" + A.Price(fig.CashDiscount, cur)));
        if (fig.Quote is { Paid: > 0 } q1) tot.Children.Add(Row2(PosAppStrings.BillPaid, "−" + A.Price(q1.Paid, cur)));
        // The bold grand total is fig.Payable, the same amount that cash tender and debt use.
        tot.Children.Add(Row2(PosAppStrings.PosGrandTotal, A.Price(fig.Payable, cur), bold: true));

        // применённые подарочные карты – строками под итогом
        foreach (var ap in s.GiftCard.Applied)
        {
            // Applied and remaining amounts are in minor units and divided by 100 for display,
            // e.g. 1250 gives 12.50; the masked last four are omitted when null.
            var line = $"🎁 {PosAppStrings.StoredValueGcTicketLabel}{(ap.Last4 is null ? "" : " ••" + ap.Last4)}: {A.Price(ap.AppliedMinor / 100d, cur)} · {PosAppStrings.StoredValueGcRemaining}: {A.Price(ap.BalanceMinor / 100d, cur)}";
            var applied = A.Caption(line);
            applied.Margin = new(0, 2, 0, 0);
            tot.Children.Add(A.Group("payment-giftcard-applied", applied, line));
        }

        sp.Children.Add(tot);

        // Tender is resolved on every render, even when cash is not chosen, because CanConfirm
        // takes it for every method.
        var tender = CashTender.Resolve(_cash.Text, fig.Payable);
        // The cash section appears only for cash; quick amounts also need the location screen to
        // show them.
        if (_method == "cash") sp.Children.Add(CashSection(fig.Payable, tender, cur, screen.Shows("quickCash")));

        // открытая смена обязательна только онлайн
        var narrow = !p.Offline;
        // Null means no shift block is needed for this shift list and requirement.
        var shiftSection = ShiftSection(narrow);
        if (shiftSection is not null) sp.Children.Add(shiftSection);

        // The gate is computed before the early returns, so the debt section can disable its
        // confirm while a required shift is missing.
        var gateBlocked = CheckoutLogic.PayBlocked(narrow, _shifts, _shiftId);

        // Gift card and debt replace the confirm button and return early; their actions and Enter
        // behaviour come from their own sections.
        if (_method == "giftcard")
        {
            sp.Children.Add(GiftCardSection(s.GiftCard, cur, fig.Tip));
            return sp;
        }

        if (_method == "debt")
        {
            sp.Children.Add(DebtSection(s.Debt, cur, fig.Payable, !gateBlocked, fig.Tip));
            return sp;
        }

        // Confirm needs the shift gate open, no earlier submit, and a tender that satisfies
        // CheckoutLogic for the chosen method.
        var canConfirm = CheckoutLogic.CanConfirm(gateBlocked, _submitted, _method, tender);

        var pay = A.Wide(A.Button(PosAppStrings.PosMarkAsPaid, "payment-confirm", Submit, ButtonKind.Primary, canConfirm));
        pay.Margin = new(0, 16, 0, 0);
        sp.Children.Add(pay);
        // Enter submits only when the button is enabled.
        if (canConfirm) _primary = Submit;
        return sp;
    }

    private void PickMethod(string m)
    {
        // Debt data is opened only when switching into debt, not when its chip is clicked again.
        if (m == "debt" && _method != "debt") _host.DebtOpenAsync();
        _method = m;
        Render();
    }

    // чип увеличенной высоты под касание
    private static ToggleButton TouchChip(string label, bool selected, string? testId, Action onClick)
    {
        var chip = A.Chip(label, selected, testId, onClick);
        // Raises the chip to 48 for touch use.
        chip.MinHeight = 48;
        return chip;
    }

    private static Control Row2(string label, string value, bool bold = false)
    {
        // Label on one side and value on the other; both use the body text style.
        var row = A.Split(A.Text(label, "Garvora.Text.Body", null, bold, true), A.Text(value, "Garvora.Text.Body", null, bold, true));
        row.Margin = new(0, 2, 0, 2);
        return row;
    }

    private Control CashSection(double due, CashTender.Result tender, string cur, bool quickCash)
    {
        var sp = new StackPanel { Margin = new(0, 12, 0, 0) };
        Detach(_cash);   // поле переиспользуется: снимаем с прежнего родителя
        // While the field is empty, its tooltip shows the amount due in plain form.
        ToolTip.SetTip(_cash, string.IsNullOrEmpty(_cash.Text) ? CheckoutLogic.PlainAmount(due) : PosAppStrings.CashTenderReceived);
        sp.Children.Add(A.Labeled($"{PosAppStrings.CashTenderReceived} ({cur})", _cash));
        sp.Children.Add(A.Caption(PosAppStrings.CashTenderReceivedHint));

        // быстрые суммы, если экран точки их показывает; первая – без сдачи
        var quick = quickCash ? CashTender.QuickOptions(due) : [];
        // The first quick option is labelled as exact and the rest show their price.
        if (quick.Count > 0)
        {
            var quickRow = new WrapPanel { Margin = new(0, 4, 0, 0) };
            for (var i = 0; i < quick.Count; i++)
            {
                var value = quick[i];
                // A chip shows as selected when the field text matches its value; a click writes
                // the plain amount into the field, whose TextChanged redraws.
                quickRow.Children.Add(TouchChip(
                    i == 0 ? PosAppStrings.CashTenderExact : A.Price(value, cur),
                    CheckoutLogic.QuickSelected(_cash.Text, value),
                    $"payment-cash-quick-{i}",
                    () => _cash.Text = CheckoutLogic.PlainAmount(value)));
            }

            sp.Children.Add(quickRow);
        }

        // сдача или недостача
        if (tender.Enough)
        {
            // Change shown here comes from CashTender's result, in the success style.
            var change = A.Text(PosAppStrings.CashTenderChange(A.Price(tender.Change, cur)), "Garvora.Text.Title", A.Rgb(0x166534), true, true);
            sp.Children.Add(A.Group("payment-cash-change", change, change.Text!));
        }
        else
        {
            // The shortfall is computed here as due minus received, rounded to two places, e.g.
            // due 12.40 with 10 received gives 2.40.
            var shortBy = A.Text("⚠ " + PosAppStrings.CashTenderNotEnough(A.Price(DualPricing.Round2(due - tender.Received), cur)), "Garvora.Text.Title", A.Rgb(0x991B1B), true, true);
            sp.Children.Add(A.Group("payment-cash-short", shortBy, shortBy.Text!));
        }

        return sp;
    }

    /// <returns>Блок смены у кассы или <c>null</c>, если он не нужен</returns>
    private Control? ShiftSection(bool requireOpenShift)
    {
        // CheckoutLogic picks the block kind from the loaded shifts and whether an open shift is
        // required.
        var section = CheckoutLogic.ShiftSection(_shifts, requireOpenShift);
        Control section1;
        switch (section)
        {
            case ShiftSectionKind.None:
                return null;
            case ShiftSectionKind.Missing:
            {
                // The button asks the shell to open a cash shift; the list is refreshed later
                // through OnShift when the current shift changes.
                var open = A.Wide(A.Button(PosAppStrings.PosOpenShift, "shift-open-cta", () => _shell.OpenCashShift(true), ButtonKind.Primary, true));
                open.Margin = new(0, 8, 0, 0);
                section1 = A.Group("shift-required-gate", A.Column(0, A.Banner(PosAppStrings.PosShiftRequired, BannerTone.Error, null), open), PosAppStrings.PosShiftRequired);
                break;
            }

            case ShiftSectionKind.Warning:
                // Non-blocking notice used when no shift is open but one is not required.
                section1 = A.Banner(PosAppStrings.PosShiftNoOpenWarning, BannerTone.Warning, "shift-warning-none");
                break;

            case ShiftSectionKind.Auto:
            {
                // The auto case reads the first shift and shows its cashier's name, or the Sub
                // when the name is null.
                var only = _shifts![0];
                var info = A.Caption(PosAppStrings.PosShiftAutoSelected(only.Cashier.Name ?? only.Cashier.Sub));
                section1 = A.Group("shift-auto-selected", info, info.Text!);
                break;
            }

            default:   // Picker
            {
                var list = new StackPanel();
                list.Children.Add(A.Section(PosAppStrings.PosShiftChoosePrompt));
                foreach (var sh in _shifts!)
                {
                    // One radio per open shift; the shared group name keeps the choice single, and
                    // 48 height suits touch.
                    var rb = new RadioButton
                    {
                        Content = PosAppStrings.PosShiftCashierLabel + ": " + (sh.Cashier.Name ?? sh.Cashier.Sub),
                        IsChecked = _shiftId == sh.Id,
                        MinHeight = 48,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        GroupName = "pay-shift",
                    };
                    AutomationProperties.SetAutomationId(rb, "shift-option-" + sh.Id);
                    var id = sh.Id;
                    rb.IsCheckedChanged += (_, _) =>
                    {
                        // Ignores unchecking and re-checking the chosen shift, so only a real
                        // change stores the id and redraws.
                        if (rb.IsChecked != true || _shiftId == id) return;
                        _shiftId = id;
                        Render();
                    };
                    list.Children.Add(rb);
                }

                section1 = A.Group("shift-picker", list, PosAppStrings.PosShiftChoosePrompt);
                break;
            }

        }

        // The top margin applies to every block that is shown.
        section1.Margin = new(0, 12, 0, 0);
        return section1;
    }

    private void Submit()
    {
        // Guards a second submit and a payment the host no longer holds.
        if (_submitted || _host.State.Value.Paying is not { } p) return;
        var fig = Figures(p);
        var tender = CashTender.Resolve(_cash.Text, fig.Payable);
        // Figures, tender and gate are rechecked from current values, because Enter can reach
        // Submit without the button.
        if (!CheckoutLogic.CanConfirm(CheckoutLogic.PayBlocked(!p.Offline, _shifts, _shiftId), false, _method, tender)) return;
        // Set before the host call and kept until ResetForm, so repeated Enter presses do nothing.
        _submitted = true;
        // The chosen shift is looked up by id; no match passes null for both shift id and cashier.
        var sh = _shifts?.FirstOrDefault(x => x.Id == _shiftId);
        // Received cash is passed only for cash; the call is not awaited, and its progress comes
        // back through host state.
        _host.ConfirmAsync(new PayChoice(fig.Tip, _method, sh?.Id, sh?.Cashier.Sub, _method == "cash" ? tender.Received : null));
        // Redraws right away so the confirm button appears disabled.
        Render();
    }

    // ------------------------------------------------------------------------ состояние → панель: ход проводки

    private Control Result(PaymentProgress progress, string cur)
    {
        var sp = new StackPanel();
        switch (progress)
        {
            case PaymentProgress.Sending:
            {
                // Small indeterminate bar shown beside the sending text.
                var spin = new ProgressBar { IsIndeterminate = true, Width = 28, MinWidth = 0, Height = 6, Margin = new(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(A.Group("payment-sending", A.Row(spin, A.Text(PosAppStrings.PosPaySending, "Garvora.Text.Body", null, false, true)), PosAppStrings.PosPaySending));
                break;
            }

            case PaymentProgress.Failed failed:
            {
                var msg = A.Column(2, A.Text("✖ " + PosAppStrings.PosPayFailedTitle, "Garvora.Text.Body", A.Rgb(0x991B1B), true, true), A.Text(failed.Error, "Garvora.Text.Caption", A.Rgb(0x991B1B), false, true));
                var retry = A.Wide(A.Button(PosAppStrings.PosPayRetry, "payment-retry", () => _host.RetryAsync(), ButtonKind.Primary, true), 8);
                retry.Margin = new(0, 12, 0, 8);
                var close = A.Wide(A.Button(PosAppStrings.PosPayClose, "payment-close", () => _host.CloseResult(), ButtonKind.Normal, true));
                sp.Children.Add(A.Group("payment-failed", A.Column(0,
                    new Border { Background = A.Rgb(0xDC2626, 0.12), CornerRadius = new(8), Padding = new(10), Child = msg },
                    retry,
                    close), PosAppStrings.PosPayFailedTitle));
                // Enter retries, the same as the retry button.
                _primary = () => _host.RetryAsync();
                break;
            }

            case PaymentProgress.Done done:
            {
                var outcome = new StackPanel();
                var ok = "✔ " + PosAppStrings.PosPaidSummary(A.Price(done.Total, cur), MethodLabel(done.Method), A.Price(done.Tip, cur));
                outcome.Children.Add(new Border { Background = A.Rgb(0x16A34A, 0.12), CornerRadius = new(8), Padding = new(10),
                    Child = A.Text(ok, "Garvora.Text.Body", A.Rgb(0x166534), true, true) });
                // Compared with false, so an unknown (null) receipt status adds no line.
                if (done.ReceiptRecorded == false) outcome.Children.Add(ResultLine("⚠", PosAppStrings.PosPayReceiptNotRecorded, A.Rgb(0x92400E), "payment-receipt-failed"));

                if (done.FiscalText is { } fiscal)
                {
                    // Fiscal status: null shows the text as info, true as done, false as a
                    // warning.
                    outcome.Children.Add(done.FiscalOk is null
                        ? ResultLine("ℹ", fiscal, null, "payment-fiscal-skipped")
                        : done.FiscalOk == true ? ResultLine("🧾", fiscal, null, "payment-fiscal-ok")
                        : ResultLine("⚠", fiscal, A.Rgb(0x92400E), "payment-fiscal-failed"));
                }

                // Null shows the pending line; only the acknowledged and rejected outcomes add
                // their own lines.
                switch (done.Canon)
                {
                    case null:
                        outcome.Children.Add(ResultLine("⏳", PosAppStrings.PosPayCanonPending, null, "payment-canon-pending"));
                        break;
                    case CanonOutcome.Acknowledged:
                        outcome.Children.Add(ResultLine("✔", PosAppStrings.PosPayCanonConfirmed, A.Rgb(0x166534), "payment-canon-confirmed"));
                        break;
                    case CanonOutcome.Rejected:
                        outcome.Children.Add(ResultLine("✖", PosAppStrings.PosPayCanonUnconfirmed, A.Rgb(0x991B1B), "payment-canon-unconfirmed"));
                        break;
                }

                var back = A.Wide(A.Button(PosAppStrings.PosPayToTables, "payment-to-tables", () => _host.CloseResult(), ButtonKind.Primary, true));
                back.Margin = new(0, 16, 0, 0);
                outcome.Children.Add(back);
                sp.Children.Add(A.Group("payment-done", outcome, ok));
                // Enter on a finished payment closes the result, like the back button.
                _primary = () => _host.CloseResult();
                break;
            }
        }

        return sp;
    }

    private static Control ResultLine(string icon, string text, IBrush? color, string testId)
    {
        // Icon and text share one line; the group label keeps only the text.
        var t = A.Text(icon + "  " + text, "Garvora.Text.Body", color, false, true);
        t.Margin = new(0, 4, 0, 0);
        return A.Group(testId, t, text);
    }

    // ------------------------------------------------------------------------ состояние → панель: подарочная карта и долг

    private readonly TextBox _gcCode;
    /// <summary>
    /// Gift card and debt inputs are reused across redraws like the tip and cash fields.
    /// </summary>
    private readonly TextBox _gcAmount;
    private readonly TextBox _debtSearch;
    private readonly TextBox _debtPhone;
    private readonly TextBox _debtName;

    /// <summary>Сумма подставляется заново при смене карты или предложенной суммы.</summary>
    private (string? CardId, double? Suggested) _gcPreviewKey;
    /// <summary>
    /// True only while GiftCardSection fills the amount itself, so that change does not start a
    /// redraw inside a redraw.
    /// </summary>
    private bool _fillingGcAmount;
    private DebtGuest? _debtGuest;
    /// <summary>
    /// Set when a new guest phone fails validation; any later phone edit clears it.
    /// </summary>
    private bool _phoneError;

    private void WireStoredValueInputs()
    {
        _gcCode.TextChanged += (_, _) => Render();
        _gcAmount.TextChanged += (_, _) => { if (!_fillingGcAmount) Render(); };
        _debtSearch.TextChanged += (_, _) => Render();
        _debtName.TextChanged += (_, _) => Render();
        // Any phone edit clears the error before the redraw, so the message disappears as soon as
        // the cashier corrects the number.
        _debtPhone.TextChanged += (_, _) => { _phoneError = false; Render(); };
        // в телефон не пропускаются лишние символы: ввод отсекается заранее, вставка откатывается
        _debtPhone.AddHandler(InputElement.TextInputEvent, (_, e) => { if (HasPhoneGlyphNoise(e.Text)) e.Handled = true; }, RoutingStrategies.Tunnel);
        // Pasting is not filtered beforehand, so text and caret are saved and the whole paste is
        // undone after it lands if any character is disallowed.
        _debtPhone.PastingFromClipboard += (_, _) =>
        {
            var before = _debtPhone.Text;
            var caret = _debtPhone.CaretIndex;
            // Posted so the check runs after the pasted text is in the field.
            Dispatcher.UIThread.Post(() =>
            {
                if (!HasPhoneGlyphNoise(_debtPhone.Text)) return;
                _debtPhone.Text = before;
                _debtPhone.CaretIndex = Math.Min(caret, (before ?? "").Length);
            });
        };
    }

    private void ResetStoredValueInputs()
    {
        _gcCode.Text = "";
        _gcAmount.Text = "";
        // Clearing the key lets the next preview fill the amount again.
        _gcPreviewKey = default;
        _debtSearch.Text = "";
        _debtPhone.Text = "";
        _debtName.Text = "";
        // Forgetting the guest returns the debt section to search.
        _debtGuest = null;
        _phoneError = false;
    }

    private Control GiftCardSection(GiftCardUiState st, string cur, double tip)
    {
        var sp = new StackPanel { Margin = new(0, 12, 0, 0) };
        // Both inputs are detached before being placed in the new rows.
        Detach(_gcCode);
        Detach(_gcAmount);

        // код карты ищется кнопкой рядом с полем
        var canLookup = !string.IsNullOrWhiteSpace(_gcCode.Text) && !st.Busy;
        // The lookup re-checks live state at click time, since the closure can run after later
        // renders; the code is trimmed and the tip is passed along.
        System.Action lookup = () => { if (!string.IsNullOrWhiteSpace(_gcCode.Text) && !_host.State.Value.GiftCard.Busy) _host.GiftCardLookupAsync((_gcCode.Text ?? "").Trim(), tip); };
        var lookupBtn = A.Button(PosAppStrings.StoredValueGcLookupBtn, "payment-giftcard-lookup", lookup, ButtonKind.Normal, canLookup);
        lookupBtn.Margin = new(8, 0, 0, 0);
        lookupBtn.VerticalAlignment = VerticalAlignment.Stretch;
        var codeRow = new DockPanel { LastChildFill = true };   // поле занимает остаток ряда
        DockPanel.SetDock(lookupBtn, Dock.Right);
        codeRow.Children.Add(lookupBtn);
        codeRow.Children.Add(A.Labeled(PosAppStrings.StoredValueGcCodePlaceholder, _gcCode));
        sp.Children.Add(codeRow);

        if (st.Preview is { } prev)
        {
            // The amount is refilled only when the card or the suggested amount changes, so an
            // amount the cashier typed survives redraws for the same card.
            if (_gcPreviewKey != (prev.CardId, st.Suggested))
            {
                _gcPreviewKey = (prev.CardId, st.Suggested);
                _fillingGcAmount = true;
                // A null suggestion leaves the field empty; the flag is reset in finally even if
                // setting the text throws.
                try { _gcAmount.Text = st.Suggested is { } s ? CashTender.PlainAmount(s) : ""; }
                finally { _fillingGcAmount = false; }
            }

            var lines = new StackPanel { Margin = new(0, 8, 0, 0) };
            lines.Children.Add(Row2(PosAppStrings.StoredValueGcCardLabel, prev.Last4 is null ? "" : "••" + prev.Last4));
            lines.Children.Add(Row2(PosAppStrings.StoredValueGcBalanceLabel, A.Price(prev.BalanceMinor / 100d, cur)));
            // A long expiry is cut to its first ten characters.
            if (!string.IsNullOrWhiteSpace(prev.ExpiresAt))
                lines.Children.Add(Row2(PosAppStrings.StoredValueGcExpiresLabel, prev.ExpiresAt.Length > 10 ? prev.ExpiresAt[..10] : prev.ExpiresAt));
            sp.Children.Add(lines);

            var amountRow = A.Labeled(PosAppStrings.StoredValueGcAmountLabel + " (" + cur + ")", _gcAmount);
            amountRow.Margin = new(0, 8, 0, 0);
            sp.Children.Add(amountRow);
            // An empty or unparsable amount counts as 0 and disables apply.
            var typed = CashTender.Parse(_gcAmount.Text) ?? 0;
            var canApply = !st.Busy && typed > 0;
            System.Action applyAmount = () =>
            {
                if (_host.State.Value.GiftCard.Busy) return;
                // The amount is parsed again at click time, since the text may have changed since
                // this render.
                var amt = CashTender.Parse(_gcAmount.Text) ?? 0;
                if (amt > 0) _host.GiftCardApplyAsync(amt, tip);
            };
            var apply = A.Wide(A.Button(PosAppStrings.StoredValueGcConfirm, "payment-giftcard-apply", applyAmount, ButtonKind.Primary, canApply));
            apply.Margin = new(0, 8, 0, 0);
            sp.Children.Add(apply);
            // Enter в поле кода ищет карту, иначе применяет сумму
            _primary = () => { if (_gcCode.IsKeyboardFocusWithin) lookup(); else if (canApply) applyAmount(); };
        }
        else
        {
            // No preview: the key is cleared so the next preview fills the amount.
            _gcPreviewKey = default;
            // Without a preview, Enter only looks up, and only while a code is entered and no
            // lookup is busy.
            if (canLookup) _primary = lookup;
        }

        // A thin indeterminate bar shows while a gift card request is busy.
        if (st.Busy) sp.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 0) });
        if (st.Error is { } gcErr) sp.Children.Add(ErrorLine(gcErr, "payment-giftcard-error"));
        return sp;
    }

    private Control DebtSection(DebtUiState st, string cur, double amount, bool enabled, double tip)
    {
        var sp = new StackPanel { Margin = new(0, 12, 0, 0) };
        sp.Children.Add(A.Section(PosAppStrings.StoredValueDebtTitle));

        // Balances from all debt records are used to rank and label directory matches.
        var balances = Garvora.Pos.Money.Debts.Balances(st.Records);
        var guest = _debtGuest;

        // No guest chosen: the section shows search results and a new-guest form instead of the
        // payment part.
        if (guest is null)
        {
            Detach(_debtSearch);
            Detach(_debtPhone);
            Detach(_debtName);

            // поиск гостя по телефону и имени среди известных должников
            sp.Children.Add(A.Labeled(PosAppStrings.StoredValueDebtSearchPlaceholder, _debtSearch));
            if (st.Loading)
            {
                sp.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 0) });
            }
            else
            {
                // At most 8 directory matches for the search text; null text is treated as empty.
                var matches = Garvora.Pos.Money.Debts.DirectoryMatches(st.Directory, balances, _debtSearch.Text ?? "", 8);
                if (matches.Count == 0)
                {
                    var none = A.Caption(PosAppStrings.StoredValueDebtNoMatches);
                    none.Margin = new(0, 6, 0, 0);
                    sp.Children.Add(none);
                }
                foreach (var m in matches)
                {
                    var label = A.Column(0,
                        A.Text(m.Name ?? PosAppStrings.StoredValueDebtNoName, "Garvora.Text.Body", null, false, true),
                        A.Caption("+" + m.Phone));
                    // A balance is shown beside the guest only when it is positive.
                    Control entry = m.Balance > 0
                        ? A.Split(label, A.Text(A.Price(m.Balance, cur), "Garvora.Text.Body", null, false, true))
                        : label;
                    var pick = new DebtGuest(m.Phone, m.Name);
                    // Picking a card stores the guest and redraws into the chosen-guest view.
                    var card = A.CardButton(entry, "payment-debt-guest-" + m.Phone, m.Name + " +" + m.Phone, () => { _debtGuest = pick; Render(); });
                    card.MinHeight = 48;
                    card.Margin = new(0, 4, 0, 0);
                    sp.Children.Add(card);
                }
            }

            var newGuest = A.Section(PosAppStrings.StoredValueDebtNewGuest);
            newGuest.Margin = new(0, 12, 0, 0);
            sp.Children.Add(newGuest);
            sp.Children.Add(A.Labeled(PosAppStrings.StoredValueDebtPhonePlaceholder, _debtPhone));
            var nameRow = A.Labeled(PosAppStrings.StoredValueDebtNamePlaceholder, _debtName);
            nameRow.Margin = new(0, 4, 0, 0);
            sp.Children.Add(nameRow);
            if (_phoneError) sp.Children.Add(ErrorLine(PosAppStrings.StoredValueDebtPhoneInvalid, "payment-debt-phone-invalid"));
            System.Action createGuest = () =>
            {
                // An invalid phone only sets the error flag and redraws; no guest is created.
                if (!Garvora.Pos.Money.Debts.PhoneValid(_debtPhone.Text)) { _phoneError = true; Render(); return; }

                var nm = (_debtName.Text ?? "").Trim();
                // The phone is stored normalised, and a blank trimmed name becomes null.
                _debtGuest = new DebtGuest(Garvora.Pos.Money.Debts.NormalizePhone(_debtPhone.Text), nm.Length > 0 ? nm : null);
                Render();
            };
            var create = A.Wide(A.Button(PosAppStrings.StoredValueDebtCreateGuest, "payment-debt-create", createGuest, ButtonKind.Normal, true));
            create.Margin = new(0, 8, 0, 0);
            sp.Children.Add(create);
            // Enter создаёт гостя, только пока фокус в его полях
            _primary = () => { if (_debtPhone.IsKeyboardFocusWithin || _debtName.IsKeyboardFocusWithin) createGuest(); };
            // Returns early, so no pay button exists until a guest is chosen.
            return sp;
        }

        // гость выбран: имя, телефон и кнопка смены гостя
        var change = A.Button(PosAppStrings.StoredValueDebtChangeGuest, "payment-debt-change", () => { _debtGuest = null; Render(); }, ButtonKind.Normal, true);
        // The chosen guest's name, or a no-name label, sits beside the change button, which clears
        // the guest.
        var chosen = A.Split(
            A.Column(0,
                A.Text(guest.Name ?? PosAppStrings.StoredValueDebtNoName, "Garvora.Text.Body", null, true, true),
                A.Caption("+" + guest.Phone)),
            change);
        chosen.Margin = new(0, 6, 0, 0);
        sp.Children.Add(chosen);

        // The balance is looked up by the guest's phone in the loaded records.
        var balance = Garvora.Pos.Money.Debts.BalanceOf(st.Records, guest.Phone);
        sp.Children.Add(Row2(PosAppStrings.StoredValueDebtBalanceLabel, A.Price(balance, cur)));
        // The limit is in minor units, e.g. 500000 shows as 5000.00.
        if (st.LimitMinor is { } limit) sp.Children.Add(Row2(PosAppStrings.StoredValueDebtLimitLabel, A.Price(limit / 100d, cur)));
        sp.Children.Add(Row2(PosAppStrings.StoredValueDebtAmountLabel, A.Price(amount, cur), bold: true));

        // предупреждение о превышении лимита долга
        if (Garvora.Pos.Money.Debts.LimitExceeded(balance, amount, st.LimitMinor))
        {
            // The approval right decides which over-limit text is shown: the Self variant or the
            // general one.
            var gate = Garvora.Pos.Money.Debts.Gate(true, st.CanApprove);
            var limitText = A.Price(st.LimitMinor.GetValueOrDefault() / 100d, cur);
            var text = gate == Garvora.Pos.Money.DebtLimitGate.Self
                ? PosAppStrings.StoredValueDebtLimitExceededSelf(A.Price(balance, cur), A.Price(amount, cur), limitText)
                : PosAppStrings.StoredValueDebtLimitExceeded(A.Price(balance, cur), A.Price(amount, cur), limitText);
            var warn = new Border { Background = A.Rgb(0xF59E0B, 0.12), CornerRadius = new(8), Padding = new(10), Margin = new(0, 6, 0, 0),
                Child = A.Text("⚠ " + text, "Garvora.Text.Caption", A.Rgb(0x92400E), false, true) };
            sp.Children.Add(A.Group("payment-debt-limit", warn, text));
        }

        var hint = A.Caption(PosAppStrings.StoredValueDebtHint);
        hint.Margin = new(0, 6, 0, 0);
        sp.Children.Add(hint);
        if (st.Error is { } err) sp.Children.Add(ErrorLine(err, "payment-debt-error"));

        // Paying needs the shift gate open, nothing busy or loading, and a positive amount.
        var debtSubmit = enabled && !st.Busy && !st.Loading && amount > 0;
        // A pending over-limit confirmation also disables this button and takes Enter away from
        // it.
        var submit = A.Wide(A.Button(st.Busy ? "⏳ " + PosAppStrings.StoredValueDebtConfirm : PosAppStrings.StoredValueDebtConfirm, "payment-debt-confirm",
            () => DebtPay(guest, tip, false), ButtonKind.Primary, debtSubmit && st.Confirm is null));
        submit.Margin = new(0, 12, 0, 0);
        sp.Children.Add(submit);
        if (debtSubmit && st.Confirm is null) _primary = () => DebtPay(guest, tip, false);

        // запрос на подтверждение превышения: оплатить всё равно или отменить
        if (st.Confirm is { } overText)
        {
            // Override pays again with confirmed set to true; cancel only dismisses the
            // confirmation.
            var overrideBtn = A.Button(PosAppStrings.StoredValueDebtConfirm, "payment-debt-override", () => DebtPay(guest, tip, true), ButtonKind.Danger, true);
            var cancel = A.Button(PosAppStrings.PosCancel, null, () => _host.DebtConfirmDismiss(), ButtonKind.Normal, true);
            var banner = new Border
            {
                BorderBrush = A.Rgb(0xB91C1C), BorderThickness = new(1), CornerRadius = new(8), Padding = new(12), Margin = new(0, 12, 0, 0),
                Child = A.Column(8,
                    A.Text(PosAppStrings.StoredValueDebtTitle, "Garvora.Text.Body", null, true, true),
                    A.Text(overText, "Garvora.Text.Body", null, false, true),
                    PosSheet.Actions(cancel, overrideBtn)),
            };
            sp.Children.Add(banner);
            // Enter now confirms the override instead of the plain submit.
            _primary = () => DebtPay(guest, tip, true);

            // фокус – на подтверждении, Enter подтверждает
            Dispatcher.UIThread.Post(() => overrideBtn.Focus(), DispatcherPriority.Input);
        }

        return sp;
    }

    /// <summary>Оплата в долг на выбранного гостя с выбранной сменой.</summary>
    private void DebtPay(DebtGuest guest, double tip, bool confirmed)
    {
        var st = _host.State.Value;
        // Re-checks busy and loading, since Enter can reach this without the button.
        if (st.Debt.Busy || st.Debt.Loading) return;
        // The shift is looked up as in Submit; the call is not awaited and results arrive through
        // host state.
        var shift = _shifts?.FirstOrDefault(x => x.Id == _shiftId);
        _host.PayDebtAsync(tip, shift?.Id, shift?.Cashier.Sub, guest, confirmed);
    }

    /// <summary>Строка ошибки под полем.</summary>
    private static Control ErrorLine(string text, string testId)
    {
        // Error text in the caption style, red, with a warning sign.
        var t = A.Text("⚠ " + text, "Garvora.Text.Caption", A.Rgb(0x991B1B), false, true);
        t.Margin = new(0, 6, 0, 0);
        return A.Group(testId, t, text);
    }

    // в телефоне допустимы цифры, пробел, '+' и '-'
    internal static bool HasPhoneGlyphNoise(string? t)
        => t is not null && t.Any(c => !(char.IsDigit(c) || c is ' ' or '+' or '-'));
}
