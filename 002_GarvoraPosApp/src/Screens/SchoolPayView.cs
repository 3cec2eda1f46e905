/*
 * Renders a right-hand sheet for paying into, or refunding from, a school prepaid account, and
 * rebuilds it from the model's latest SchoolPayUi snapshot. Attach subscribes to the model's state
 * changes on the shell dispatcher: a non-null snapshot opens the sheet if needed and renders it,
 * and a null snapshot closes it. Render applies per-account defaults when the account id changes,
 * then Rerender clears the body and builds one of four screens: the done summary, the search and
 * family list, the pay form or the refund form, replacing the footer buttons each time. The five
 * text boxes are created once and reused across rebuilds, so they are detached from their old
 * parent before being placed again. The submit methods check input locally, set _tried so errors
 * become visible, and pass drafts to the model's async methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Service.School;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// School prepaid account pay + refund sheet. Opened on the POS shell while the model's state is set;
/// that state drives render + dismiss.
/// </summary>
internal sealed class SchoolPayView : UserControl, IPosSheet
{
    /// <summary>
    /// Target id for a payment that goes to advance credit rather than an invoice; PickTarget finds
    /// no invoice for it, so it clears the amount.
    /// </summary>
    private const string Advance = "__advance";
    private readonly PosSchoolPayModel _model;
    /// <summary>
    /// These boxes live for the whole sheet, so typed text survives every Rerender.
    /// </summary>
    private readonly TextBox _search, _amount, _splitCash, _refundAmount, _reason;
    private readonly StackPanel _body;
    private readonly ContentControl _footer;
    /// <summary>
    /// Latest snapshot from the model; null until the first Render, and every handler returns early
    /// while it is null.
    /// </summary>
    private SchoolPayUi? _ui;
    /// <summary>
    /// Id of the account whose defaults were last applied; a different id in Render means a new
    /// account was opened.
    /// </summary>
    private string? _accountId;
    /// <summary>
    /// Form choices kept across rebuilds. Render resets the tab, target and refund entry on an
    /// account change, but not the tender or the refund method.
    /// </summary>
    private string _tab = "pay", _target = Advance, _tender = "cash", _refundEntry = "", _refundMethod = "cash";
    /// <summary>
    /// Set by a submit attempt and cleared on an account change or tab switch; validation captions
    /// show only while it is true.
    /// </summary>
    private bool _tried;

    /// <summary>
    /// The view is held in the closure and every update is marshalled to the UI thread. It is
    /// cleared before Close, so the next non-null state builds a fresh sheet instead of reusing the
    /// closed one.
    /// </summary>
    public static void Attach(PosShell shell, PosSchoolPayModel model)
    {
        SchoolPayView? view = null;
        model.State.Changed += ui => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (ui is null) { if (view is not null) { var v = view; view = null; shell.Close(v); } return; }
            if (view is null) { view = new SchoolPayView(model); shell.Open(view, "school-pay", SheetPlacement.Right, 560d); }
            view.Render(ui);
        });
    }

    private SchoolPayView(PosSchoolPayModel model)
    {
        _model = model;
        var t = model.T;
        _body = new StackPanel();
        _footer = new ContentControl { IsTabStop = false, Focusable = false };
        _search = Ux.Input(Ux.Id("pos-school-pay-search"), t.SearchLabelAny, "", false, false, 64);
        // Enter starts a search without waiting on it, and is marked handled so the key does not
        // route further.
        _search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            _ = _model.SearchAsync(_search.Text ?? "");
        };
        // Rerender here keeps the search button's enabled state in step with the typed text.
        _search.TextChanged += (_, _) => Rerender();
        _amount = Ux.Input(Ux.Id("pos-school-pay-amount"), t.AmountLabel, "", false, true, 16);
        _splitCash = Ux.Input(Ux.Id("pos-school-pay-split-cash"), t.SplitCashLabel, "", false, true, 16);
        _refundAmount = Ux.Input(Ux.Id("pos-school-pay-refund-amount"), t.AmountLabel, "", false, true, 16);
        _reason = Ux.Input(Ux.Id("pos-school-pay-refund-reason"), t.RefundReasonLabel, "", false, false, 200);
        // Amount edits rerender so the confirm label, overpay note and split remainder follow the
        // input.
        foreach (var box in new[] { _amount, _splitCash, _refundAmount }) box.TextChanged += (_, _) => Rerender();
        Content = PosSheet.Frame(t.Title, Ux.Group("pos-school-pay", _body), () => _model.Dismiss(), "pos-school-pay-sheet",
            _footer, "pos-school-pay-close", null, true, true);
        Loaded += (_, _) => _search.Focus();
    }

    /// <summary>
    /// The sheet stays open while a save or a card operation is running.
    /// </summary>
    public bool CanDismiss => !(_ui?.Busy ?? false) && !_model.CardBusy;
    public void OnClosed() => _model.Dismiss();
    /// <summary>
    /// Enter acts in priority order: finish a done screen, search when no account is open, refund
    /// on the refund tab, otherwise pay. It returns false only before the first snapshot.
    /// </summary>
    public bool OnEnter()
    {
        var ui = _ui;
        if (ui is null) return false;
        if (ui.Done is not null) _model.FinishDone();
        else if (ui.Account is null) _ = _model.SearchAsync(_search.Text ?? "");
        else if (_tab == "refund" && ui.Account.Payments is not null) SubmitRefund(); else SubmitPay();
        return true;
    }
    /// <summary>
    /// Back returns to the family choice only when an account is open, nothing is busy and the
    /// search matched more than one family; otherwise the shell handles it.
    /// </summary>
    public bool OnBack()
    {
        var ui = _ui;
        if (ui is null || ui.Account is null || ui.Busy || ui.Families is not { Count: > 1 }) return false;
        _model.OtherFamily();
        return true;
    }

    private void Render(SchoolPayUi ui)
    {
        _ui = ui;
        var acc = ui.Account;
        // On a new account the target becomes the matched invoice if it is still listed, else the
        // first invoice, else advance. The refund defaults to the first payment with its full
        // refundable amount.
        if (acc is not null && acc.Id != _accountId)
        {
            _accountId = acc.Id; _tried = false; _tab = "pay";
            var matched = acc.MatchedInvoiceId;
            PickTarget(matched != null && acc.Invoices.Any(i => i.Id == matched) ? matched
                : acc.Invoices.FirstOrDefault()?.Id ?? Advance, acc);
            var p = acc.Payments?.FirstOrDefault();
            _refundEntry = p?.EntryId ?? "";
            _refundAmount.Text = p is null ? "" : PosSchoolPay.MajorText(p.RefundableMinor);
        }
        else if (ui.Account is null) _accountId = null;
        Rerender();
    }

    /// <summary>
    /// Selecting a target prefills the amount with the invoice's remaining balance, or clears it
    /// for advance, and always clears the split cash part.
    /// </summary>
    private void PickTarget(string id, SchoolPosAccount? acc = null)
    {
        _target = id;
        var inv = (acc ?? _ui?.Account)?.Invoices.FirstOrDefault(i => i.Id == id);
        _amount.Text = inv is null ? "" : PosSchoolPay.MajorText(inv.RemainingMinor);
        _splitCash.Text = "";
    }
    private void PickPayment(SchoolPosPayment p)
    {
        _refundEntry = p.EntryId;
        _refundAmount.Text = PosSchoolPay.MajorText(p.RefundableMinor);
    }

    /// <summary>
    /// Null when advance is selected or the target is not in the current account's invoices.
    /// </summary>
    private SchoolPosInvoice? Invoice => _ui?.Account?.Invoices.FirstOrDefault(i => i.Id == _target);
    /// <summary>
    /// Only split carries a cash portion; unparseable cash text counts as 0, and Split decides
    /// whether that is acceptable.
    /// </summary>
    private SchoolPosTender Tender => _tender == "split"
        ? new SchoolPosTender("split", PosSchoolPay.ToMinor(_splitCash.Text ?? "") ?? 0)
        : new SchoolPosTender(_tender, 0);
    private SchoolPosPayment? Payment => _ui?.Account?.Payments?.FirstOrDefault(p => p.EntryId == _refundEntry);

    /// <summary>
    /// _tried is set first, so a rejected submit still shows its reason through Rerender. A
    /// missing, zero or negative amount, or a tender that Split cannot cover, stops here; advance
    /// sends a null invoice ref.
    /// </summary>
    private void SubmitPay()
    {
        _tried = true;
        var ui = _ui;
        if (ui is null || ui.Busy || ui.Account is not { } acc) { Rerender(); return; }
        var minor = PosSchoolPay.ToMinor(_amount.Text ?? "");
        if (minor is not > 0L || PosSchoolPay.Split(Tender, minor.Value) is null) { Rerender(); return; }
        _ = _model.PayAsync(new SchoolPosDraft(acc.Id, acc.Label, Invoice?.Ref, minor.Value, Tender));
    }
    /// <summary>
    /// The amount must be positive and no more than the selected payment's refundable balance: with
    /// 4000 refundable, 4000 passes and 4001 is rejected. The reason text is sent as is, even when
    /// empty.
    /// </summary>
    private void SubmitRefund()
    {
        _tried = true;
        var ui = _ui;
        if (ui is null || ui.Busy || ui.Account is not { } acc || Payment is not { } p) { Rerender(); return; }
        var minor = PosSchoolPay.ToMinor(_refundAmount.Text ?? "");
        if (minor is not > 0L || minor > p.RefundableMinor) { Rerender(); return; }
        _ = _model.RefundAsync(new SchoolPosRefundDraft(acc.Id, acc.Label, p.Target, minor.Value, _refundMethod), _reason.Text ?? "");
    }

    /// <summary>
    /// An Avalonia control can have only one parent, so a reused box is removed from a panel,
    /// decorator or content control before it is added again; other parent kinds are left as they
    /// are.
    /// </summary>
    private static void Detach(Control el)
    {
        switch (el.Parent)
        {
            case Panel p: p.Children.Remove(el); break;
            case Decorator d: d.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
    }

    /// <summary>
    /// The top margin replaces any margin already set. A null input is returned as null.
    /// </summary>
    private static Control Spaced(Control? el, double top = 8d)
    {
        if (el is not null) el.Margin = new Thickness(0, top, 0, 0);
        return el!;
    }

    private void Rerender()
    {
        if (_ui is not { } ui) return;
        var t = _model.T;
        // Detaching must come before the rebuild, because the boxes may sit inside nested groups
        // that Clear alone does not release.
        foreach (var tb in new[] { _search, _amount, _splitCash, _refundAmount, _reason }) Detach(tb);
        _body.Children.Clear();

        // Formats minor-unit amounts in the snapshot's currency.
        string M(long minor) => PosSchoolPayModel.Money(minor, ui.Currency);

        // Confirmed: the ONE exit is Done→Close, so a server/card error can never re-enable Pay.
        if (ui.Done is { } d)
        {
            // A kind of "payment" shows the paid title and any other kind shows refunded; the
            // caption names the invoice, or advance when there is no number, and a warning is
            // added for each failure flag.
            var lines = Ux.Column(6,
                Ux.Text(d.Kind == "payment" ? t.DonePaid : t.DoneRefunded, bold: true),
                Ux.Title(M(d.AmountMinor)),
                Ux.Caption(PosSchoolPayTexts.Fill(t.Family, "label", d.AccountLabel) + " · " +
                    (d.InvoiceNumber is { } n ? PosSchoolPayTexts.Fill(t.DoneInvoice, "number", n) : t.DoneAdvance)));
            if (d.Queued) lines.Children.Add(Ux.Caption(t.DoneQueued));
            if (d.FiscalFailed) lines.Children.Add(Ux.Banner(t.DoneNoFiscal, BannerTone.Warning, Ux.Id("pos-school-pay-done-no-fiscal")));
            if (d.FiscalUnsupported) lines.Children.Add(Ux.Banner(t.DoneFiscalUnsupported, BannerTone.Warning, Ux.Id("pos-school-pay-done-fiscal-unsupported")));
            if (d.RegistryMissing) lines.Children.Add(Ux.Banner(t.DoneNoRegistry, BannerTone.Warning, Ux.Id("pos-school-pay-done-no-registry")));
            if (d.MovementFailed) lines.Children.Add(Ux.Banner(t.DoneMovementFailed, BannerTone.Warning, Ux.Id("pos-school-pay-done-movement")));
            _body.Children.Add(Ux.Group("pos-school-pay-done", lines));
            _footer.Content = PosSheet.Actions(Ux.Button(t.Done, Ux.Id("pos-school-pay-done-button"), _model.FinishDone, ButtonKind.Primary, enabled: true));
            return;
        }

        // The label, accessible name and tooltip all switch together when the lookup accepts
        // numbers only.
        AutomationProperties.SetName(_search, ui.NumberOnly ? t.SearchLabel : t.SearchLabelAny);
        ToolTip.SetTip(_search, ui.NumberOnly ? t.SearchLabel : t.SearchLabelAny);
        // The button is disabled during a search and while the text is blank after trimming.
        var search = Ux.Button(t.SearchButton, Ux.Id("pos-school-pay-search-button"),
            () => _model.SearchAsync(_search.Text ?? ""), enabled: !ui.Searching && (_search.Text ?? "").Trim().Length > 0);
        _body.Children.Add(Ux.Labeled(ui.NumberOnly ? t.SearchLabel : t.SearchLabelAny, Ux.Split(Wide(_search), search)));
        if (ui.Searching) _body.Children.Add(Ux.Caption("…"));
        // A lookup error takes the place of the number-only hint.
        if (ui.LookupError is { } le)
            _body.Children.Add(Ux.Banner(le, BannerTone.Error, Ux.Id("pos-school-pay-lookup-error")));
        else if (ui.NumberOnly)
            _body.Children.Add(Ux.Caption(t.SearchNumberOnly));

        // The search matched more than one family: let the cashier pick one.
        if (ui.Account is null && ui.Families is { Count: > 1 } fams)
        {
            var list = Ux.Column(6);
            foreach (var f in fams)
            {
                // The id is copied for the click handler. Debt appears only when positive; an
                // empty TextBlock fills the split's second slot otherwise.
                var fid = f.AccountId;
                var name = PosSchoolPayTexts.Fill(t.Family, "label", f.Label);
                var row = Ux.Column(2, Ux.Split(Ux.Text(name, bold: true),
                    f.DebtMinor > 0 ? Ux.Caption(PosSchoolPayTexts.Fill(t.BalanceDebt, "amount", M(f.DebtMinor))) : new TextBlock()));
                if (f.Students.Count > 0) row.Children.Add(Ux.Caption(string.Join(", ", f.Students.Select(s => s.Name))));
                var item = Ux.CardButton(row, Ux.Id("pos-school-pay-family-" + f.AccountId), name,
                    () => _model.OpenFamilyAsync(fid));
                // Family rows are disabled while a search is running, so no second open starts.
                item.IsEnabled = !ui.Searching;
                AddItem(list, item);
            }
            _body.Children.Add(Spaced(Ux.Labeled(t.FamiliesLabel, Ux.Group("pos-school-pay-families", list)), 8));
            // When the server reports more matches than were returned, e.g. 25 total with 10
            // shown, a caption gives both counts.
            if (ui.FamiliesTotal > fams.Count)
                _body.Children.Add(Ux.Caption(PosSchoolPayTexts.Fill(
                    PosSchoolPayTexts.Fill(t.FamiliesMore, "count", ui.FamiliesTotal.ToString()), "shown", fams.Count.ToString())));
        }

        // With no account open the footer offers only Cancel, and nothing below is built.
        if (ui.Account is not { } acc)
        {
            _footer.Content = PosSheet.Actions(Ux.Button(t.Cancel, Ux.Id("pos-school-pay-cancel"), _model.Dismiss, ButtonKind.Quiet));
            return;
        }

        var head = Ux.Row(Ux.Text(PosSchoolPayTexts.Fill(t.Family, "label", acc.Label), bold: true));
        // A positive balance shows as credit and a negative one as debt with its sign removed, so
        // -1500 reads as a debt of 1500; a zero balance shows neither, and over-limit debt uses
        // the danger colour.
        if (acc.BalanceMinor > 0) head.Children.Add(Spaced(Ux.Caption("  " + PosSchoolPayTexts.Fill(t.BalanceCredit, "amount", M(acc.BalanceMinor))), 0));
        if (acc.BalanceMinor < 0)
        {
            var debt = Ux.Caption("  " + PosSchoolPayTexts.Fill(t.BalanceDebt, "amount", M(-acc.BalanceMinor)));
            if (acc.DebtOverLimit) Ux.Res(debt, TextBlock.ForegroundProperty, "Pos.DangerText");
            head.Children.Add(debt);
        }
        Control topRow = head;
        // The other-family button appears only when the search produced several families.
        if (ui.Families is { Count: > 1 })
            topRow = Ux.Split(head, Ux.Button(t.OtherFamily, Ux.Id("pos-school-pay-other-family"), _model.OtherFamily,
                ButtonKind.Quiet, enabled: !ui.Busy));
        _body.Children.Add(Spaced(Ux.Group("pos-school-pay-family", topRow), 12));

        // The banner repeats the searched text when the matched invoice is already paid or void.
        if (acc.MatchedStatus == "paid") _body.Children.Add(Spaced(Ux.Banner(
            PosSchoolPayTexts.Fill(t.MatchedPaid, "number", ui.Searched), BannerTone.Info), 8));
        if (acc.MatchedStatus == "void") _body.Children.Add(Spaced(Ux.Banner(
            PosSchoolPayTexts.Fill(t.MatchedVoid, "number", ui.Searched), BannerTone.Warning), 8));

        // A null payment list hides the tabs and leaves only the pay form; switching tabs clears
        // _tried so old errors vanish.
        var hasPay = acc.Payments is not null;
        if (hasPay) _body.Children.Add(Spaced(Ux.Segmented(Ux.Id("pos-school-pay-tab"), t.Title,
            (t.TabPay, _tab == "pay", () => { _tab = "pay"; _tried = false; Rerender(); }),
            (t.TabRefund, _tab == "refund", () => { _tab = "refund"; _tried = false; Rerender(); })), 8));

        if (ui.Error is { } err)
        {
            // For a charged retry the card charge message comes before the server error, and a
            // retry button is added.
            _body.Children.Add(Spaced(Ux.Banner(ui.ChargedRetry ? t.ChargedTitle + ". " + t.ChargedMessage + " — " + err : err,
                BannerTone.Error, Ux.Id("pos-school-pay-error")), 8));
            if (ui.ChargedRetry)
                _body.Children.Add(Spaced(Ux.Button(t.Retry, Ux.Id("pos-school-pay-retry"),
                    () => _model.RetryChargedAsync(), ButtonKind.Primary, enabled: !ui.Busy), 4));
        }

        if (!hasPay || _tab != "refund") RenderPay(ui, acc, t, M);
        else RenderRefund(ui, acc, t, M);
    }

    private void RenderPay(SchoolPayUi ui, SchoolPosAccount acc, PosSchoolPayTexts t, Func<long, string> M)
    {
        var list = Ux.Column(6);
        foreach (var inv in acc.Invoices)
        {
            var id = inv.Id;
            // The row heading adds the period only when it is non-empty.
            var head = PosSchoolPayTexts.Fill(t.InvoiceRow, "number", inv.Number) + (inv.Period is { Length: > 0 } pr ? " · " + pr : "");
            Control label = !inv.Overdue ? Ux.Text(head, bold: true)
                : Ux.Split(Ux.Text(head, bold: true), Toned(Ux.Caption(t.Overdue)));
            label = Ux.Column(2, label,
                Ux.Caption(PosSchoolPayTexts.Fill(t.InvoiceRemaining, "amount", M(inv.RemainingMinor))));
            // A chip is selected when its id equals the current target; clicking it re-prefills
            // the amount.
            AddItem(list, Ux.Chip(label, head, _target == id, Ux.Id("pos-school-pay-invoice-" + inv.Id),
                () => { PickTarget(id); Rerender(); }));
        }
        // The advance option is always listed after the invoices.
        AddItem(list, Ux.Chip(Ux.Column(2, Ux.Text(t.AdvanceOption, bold: true), Ux.Caption(t.AdvanceOptionHint)),
            t.AdvanceOption, _target == Advance, Ux.Id("pos-school-pay-advance"), () => { PickTarget(Advance); Rerender(); }));
        _body.Children.Add(Spaced(Ux.Labeled(t.InvoicesLabel, list), 8));

        var minorRaw = PosSchoolPay.ToMinor(_amount.Text ?? "");
        var valid = minorRaw is > 0L;
        var target = Invoice;
        // Overpayment counts only for an invoice whose Kind is not "topup": remaining 3000 with
        // 3500 entered gives 500 over. Advance and underpayment give 0 or less, so no note
        // appears.
        var over = valid && target is { Kind: not "topup" } ? minorRaw!.Value - target.RemainingMinor : 0L;
        _amount.IsEnabled = !ui.Busy;
        _body.Children.Add(Ux.Labeled(t.AmountLabel, _amount));
        // An invalid amount message takes precedence over the overpay note and appears only after
        // a submit attempt.
        if (_tried && !valid) _body.Children.Add(Toned(Ux.Caption(t.AmountInvalid)));
        else if (over > 0) _body.Children.Add(Ux.Caption(PosSchoolPayTexts.Fill(t.OverpayNote, "amount", M(over))));

        _body.Children.Add(Spaced(Ux.Labeled(t.TenderLabel, Ux.Segmented(Ux.Id("pos-school-pay-tender"), t.TenderLabel,
            ("💵 " + t.PayCash, _tender == "cash", () => { _tender = "cash"; Rerender(); }),
            ("💳 " + t.PayCard, _tender == "card", () => { _tender = "card"; Rerender(); }),
            (t.PaySplit, _tender == "split", () => { _tender = "split"; Rerender(); }))), 8));
        // Split runs only for a valid amount; null means the tender cannot cover it, which is
        // reported after an attempt.
        var split = valid ? PosSchoolPay.Split(Tender, minorRaw!.Value) : null;
        if (_tried && valid && split is null) _body.Children.Add(Toned(Ux.Caption(t.SplitInvalid)));
        if (_tender == "split")
        {
            _splitCash.IsEnabled = !ui.Busy;
            _body.Children.Add(Ux.Labeled(t.SplitCashLabel, _splitCash));
            // Shows the card share left after the cash portion.
            if (split is not null) _body.Children.Add(Ux.Caption(PosSchoolPayTexts.Fill(t.SplitCardRest, "amount", M(split.CardMinor))));
        }

        _body.Children.Add(Spaced(Ux.Banner(t.LiabilityHint, BannerTone.Warning), 8));
        if (ui.Busy) _body.Children.Add(Spaced(Ux.Caption(t.Saving), 8));

        // The confirm label shows the parsed amount, a dash when it is invalid, or the saving text
        // while busy.
        var confirm = ui.Busy ? t.Saving
            : PosSchoolPayTexts.Fill(t.ConfirmPay, "amount", valid ? M(minorRaw!.Value) : "—");
        _footer.Content = PosSheet.Actions(
            Ux.Button(t.Cancel, Ux.Id("pos-school-pay-cancel"), _model.Dismiss, ButtonKind.Quiet, enabled: !ui.Busy),
            Ux.Button(confirm, Ux.Id("pos-school-pay-confirm"), SubmitPay, ButtonKind.Critical, enabled: !ui.Busy));
    }

    private void RenderRefund(SchoolPayUi ui, SchoolPosAccount acc, PosSchoolPayTexts t, Func<long, string> M)
    {
        // A non-null but empty payment list shows an empty message with only Cancel.
        if (acc.Payments is not { Count: > 0 } pays)
        {
            _body.Children.Add(Spaced(Ux.Group("pos-school-pay-refund-empty", Ux.Caption(t.RefundEmpty)), 12));
            _footer.Content = PosSheet.Actions(Ux.Button(t.Cancel, Ux.Id("pos-school-pay-cancel"), _model.Dismiss, ButtonKind.Quiet, enabled: !ui.Busy));
            return;
        }
        var list = Ux.Column(6);
        foreach (var p in pays)
        {
            var invoice = p.InvoiceNumber;
            // Only the first ten characters of the timestamp are shown.
            var head = (p.At.Length > 10 ? p.At[..10] : p.At) + " · " + M(p.AmountMinor)
                + (invoice is null ? "" : " · " + PosSchoolPayTexts.Fill(t.InvoiceRow, "number", invoice));
            var item = Ux.Column(2, Ux.Text(head, bold: true),
                Ux.Caption(PosSchoolPayTexts.Fill(t.RefundLeft, "amount", M(p.RefundableMinor))));
            AddItem(list, Ux.Chip(item, head, _refundEntry == p.EntryId, Ux.Id("pos-school-pay-refund-payment-" + p.EntryId),
                () => { PickPayment(p); Rerender(); }));
        }
        _body.Children.Add(Spaced(Ux.Labeled(t.RefundPaymentsLabel, list), 8));

        var pay = Payment;
        var minor = PosSchoolPay.ToMinor(_refundAmount.Text ?? "");
        // A refund is valid only with a selected payment and a positive amount within its
        // refundable balance.
        var valid = pay is not null && minor is > 0L && minor <= pay.RefundableMinor;
        _refundAmount.IsEnabled = _reason.IsEnabled = !ui.Busy;
        _body.Children.Add(Ux.Labeled(t.AmountLabel, _refundAmount));
        // The exceeds message covers any invalid amount, including zero or unparseable text.
        if (_tried && pay is not null && !valid)
            _body.Children.Add(Toned(Ux.Caption(PosSchoolPayTexts.Fill(t.RefundExceeds, "amount", M(pay.RefundableMinor)))));

        _body.Children.Add(Spaced(Ux.Labeled(t.RefundMethodLabel, Ux.Segmented(Ux.Id("pos-school-pay-refund-method"), t.RefundMethodLabel,
            ("💵 " + t.RefundCash, _refundMethod == "cash", () => { _refundMethod = "cash"; Rerender(); }),
            ("💳 " + t.RefundCard, _refundMethod == "card", () => { _refundMethod = "card"; Rerender(); }))), 8));
        if (_refundMethod == "card") _body.Children.Add(Ux.Caption(t.RefundCardHint));

        _body.Children.Add(Ux.Labeled(t.RefundReasonLabel, _reason));
        if (ui.Busy) _body.Children.Add(Spaced(Ux.Caption(t.Saving), 8));

        var confirm = ui.Busy ? t.Saving
            : PosSchoolPayTexts.Fill(t.ConfirmRefund, "amount", valid ? M(minor!.Value) : "—");
        _footer.Content = PosSheet.Actions(
            Ux.Button(t.Cancel, Ux.Id("pos-school-pay-cancel"), _model.Dismiss, ButtonKind.Quiet, enabled: !ui.Busy),
            Ux.Button(confirm, Ux.Id("pos-school-pay-refund-confirm"), SubmitRefund, ButtonKind.Danger,
                enabled: !ui.Busy && pay is not null));
    }

    // List items stretch across the list; every item after the first gets a small top gap.
    private static void AddItem(Panel list, Control item)
    {
        if (list.Children.Count > 0) item.Margin = new Thickness(0, 6, 0, 0);
        item.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The content is stretched as well, so chip and card contents fill the row.
        if (item is ContentControl cc) cc.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        list.Children.Add(item);
    }
    /// <summary>
    /// Recolours a caption with the danger text resource and returns it for inline use.
    /// </summary>
    private static TextBlock Toned(TextBlock t) { Ux.Res(t, TextBlock.ForegroundProperty, "Pos.DangerText"); return t; }
    /// <summary>
    /// Lets the search box fill the space beside its button.
    /// </summary>
    private static Control Wide(Control el) { el.HorizontalAlignment = HorizontalAlignment.Stretch; return el; }
}
