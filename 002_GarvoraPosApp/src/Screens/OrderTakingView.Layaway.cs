/*
 * Runs the layaway dialogs on the order-taking screen: creating a layaway with a first deposit for
 * the current ticket, managing an active one (paying more, moving the due date, cancelling,
 * checking out), and confirming a cancellation with refund approval when money was paid. Buttons
 * inside a dialog only set captured locals such as goList, action, method or payMinor and close
 * it. The code after `GarvoraDialogs.ShowAsync` reads those locals to decide what to do. The
 * dialog methods return "list" or "again" as a signal to their caller, or null when the flow ends.
 * The shift id is fetched only after the cashier confirms, just before any money moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Приём заказа (ADR-0008): меню + корзина + оплата.
/// </summary>
public sealed partial class OrderTakingView : UserControl
{
    private async Task<string> LayawayNewAsync(LayawayState st)
    {
        var t = Lay.T;
        // A ticket that already has partial payments cannot become a layaway, so only a hint is
        // shown and no dialog opens.
        if (st.HasPartials)
        {
            Session.ShowFlash(t.HintPartials);
            return null;
        }

        var today = Lay.Today;
        var customer = _ui.Customer;

        var name = Ux.Input(Ux.Id("pos-layaway-name"), t.CustomerName, customer?.Name ?? "", false, false, 120);
        var phone = Ux.Input(Ux.Id("pos-layaway-phone"), t.CustomerPhone, customer?.Phone ?? "", false, false, 32);
        // The due date defaults to today plus 30 days, and the name and phone are prefilled from
        // the current customer when one is set.
        var until = Ux.Input(Ux.Id("pos-layaway-until"), t.Until, PosLayaways.AddDays(today, 30), false, false, 10);
        var deposit = Ux.Input(Ux.Id("pos-layaway-deposit"), t.Deposit, "", false, true, 16);
        // Read and written only through the getter and setter lambdas given to LayawayMethod, so
        // the choice made in the dialog is visible here after it closes.
        string method = "cash";
        var note = Ux.Input(Ux.Id("pos-layaway-note"), t.Note, "", false, false, 300);
        var error = LayError();

        // The list tab sets this flag and closes the dialog with false, which lets a cancelled
        // dialog be told apart from a plain Close.
        var goList = false;
        var rows = LayawayRows();
        // Declared before the tabs so their lambda can capture it; it is assigned at construction
        // below, and until then the lambda's `dlg?.` does nothing.
        GarvoraDialog dlg = null!;

        var intro = Ux.Caption(t.Intro);
        intro.TextWrapping = TextWrapping.Wrap;
        var content = Ux.Column(8, LayawayTabs("ticket", rows.Count, true,
                () => { }, () => { goList = true; dlg?.RequestClose(false); }),
            intro,
            Ux.Group("pos-layaway-total",
                Ux.Split(Ux.Text(t.Total, "Garvora.Text.Body", null, false, true),
                    Ux.Text(LayMoney(st.Total), "Garvora.Text.Body", null, true, false)), t.Total));
        // Without a fiscal-ready register a warning is added, and IsPrimaryEnabled below turns off
        // the Create button.
        if (!st.FiscalReady)
        {
            content.Children.Add(Ux.Banner(t.HintRuNoPrepay, BannerTone.Warning,
                Ux.Id("pos-layaway-ru-no-prepay")));
        }

        content.Children.Add(Ux.Section(t.CustomerName));
        content.Children.Add(name);
        content.Children.Add(Ux.Section(t.CustomerPhone));
        content.Children.Add(phone);
        content.Children.Add(Ux.Section(t.Until));
        content.Children.Add(until);
        content.Children.Add(Ux.Caption(t.UntilHint));
        content.Children.Add(Ux.Section(t.Deposit));
        content.Children.Add(deposit);
        content.Children.Add(Ux.Caption(t.DepositHint));
        content.Children.Add(Ux.Section(t.Method));
        content.Children.Add(LayawayMethod(Ux.Id("pos-layaway-method-cash"),
            Ux.Id("pos-layaway-method-card"), () => method,
            m => { method = m; }));
        content.Children.Add(Ux.Section(t.Note));
        content.Children.Add(note);
        content.Children.Add(error);

        // Written inside BeforePrimary, so the deposit used after the dialog closes is the one
        // that passed validation on the last Create press.
        long depositMinor = 0;
        dlg = new GarvoraDialog
        {
            Title = t.TitleNew,
            Content = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                MaxHeight = 620,
            },
            PrimaryText = t.Create,
            SecondaryText = t.Close,
            PrimaryTestId = Ux.Id("pos-layaway-create"),
            SecondaryTestId = Ux.Id("pos-layaway-close"),
            IsPrimaryEnabled = st.FiscalReady,
            BeforePrimary = () =>
            {
                // BeforePrimary returns the validation outcome; the error block is cleared with an
                // empty string when the draft is valid.
                depositMinor = PosLayaways.ParseMinor(deposit.Text);
                // The due date is trimmed but the name is passed as typed, and the order total is
                // converted to minor units so it can be compared with the deposit.
                var e = PosLayaways.ValidateDraft(name.Text ?? "", (until.Text ?? "").Trim(), depositMinor,
                    PosLayaways.ToMinor(st.Total), today);
                ShowLayError(error, e == LayawayError.None ? "" : PosLayaways.ErrorText(t, e));
                return e == LayawayError.None;
            },
        };

        var confirmed = await GarvoraDialogs.ShowAsync(this, dlg.TestId("pos-layaway-modal"));
        // Detaches the content tree from the closed dialog; the input controls stay referenced and
        // are still read below.
        dlg.Content = null;
        if (!confirmed)
        {
            // A dialog closed through the list tab returns "list"; Close or any other dismissal
            // returns null.
            return goList ? "list" : null;
        }

        // With no shift found, the layaway is not created and nothing is charged.
        var shift = await Lay.ShiftIdAsync(st.LocationId);
        if (shift == null)
        {
            Session.ShowFlash(t.ErrShift);
            return null;
        }

        // A UTC timestamp with milliseconds and a literal Z, formatted with the invariant culture
        // so the text does not depend on the machine locale.
        var nowIso = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        // The operator id comes from the audit built for the current operator and may be null.
        var lay = PosLayaways.New((until.Text ?? "").Trim(), name.Text ?? "", phone.Text, note.Text,
            _shell.Models.Operator.BuildAudit(null)?.Operator?.Sub, nowIso);
        // true marks this as the deposit that opens the layaway; the manage flow passes false for
        // later payments.
        var r = await LayawayDepositAsync(st, lay, true, depositMinor, method, shift);
        // Continues only when r is non-null, Ok is true and Result is non-null; any other outcome
        // ends the flow without a flash here.
        if (r is not { Ok: true, Result: { } res })
        {
            return null;
        }

        var hold = PosLayaways.HoldText(t, res.Layaway.Hold);
        // Fills "name" first and then "date". The hold note is appended only when the hold status
        // is neither null nor "held" and HoldText returned text.
        Session.ShowFlash(PosLayawayTexts.Fill(PosLayawayTexts.Fill(t.CreatedToast, "name", lay.CustomerName),
                "date", LayDay(lay.Until))
            + (res.Layaway.Hold is null or "held" || hold == null ? "" : " · " + hold));
        // After a successful layaway the screen starts a fresh ticket.
        _taking.NewTicket();
        return null;
    }

    private async Task<string> LayawayManageAsync(LayawayState st)
    {
        var t = Lay.T;
        var lay = st.Active;
        var today = Lay.Today;
        var money = st.Money;

        string action = "";
        GarvoraDialog dlg = null!;

        // DueText returns both the label and a flag; when the flag is set, the pill uses the error
        // tone instead of the neutral one.
        var (dueText, due) = PosLayaways.DueText(t, lay.Until, today);
        var title = Ux.Row(Ux.Text(lay.CustomerName, "Garvora.Text.Body", null, true, true));
        if (!string.IsNullOrEmpty(lay.CustomerPhone))
        {
            title.Children.Add(Ux.Caption("  " + lay.CustomerPhone));
        }

        var dueB = due
            ? Ux.Pill(LayDay(lay.Until) + " · " + dueText, BannerTone.Error, Ux.Id("pos-layaway-due"))
            : NeutralPill(LayDay(lay.Until) + " · " + dueText, Ux.Id("pos-layaway-due"));
        dueB.Margin = new Thickness(8, 0, 0, 0);
        title.Children.Add(dueB);

        var content = Ux.Column(8,
            LayawayTabs("ticket", LayawayRows().Count, true,
                () => { },
                () => { action = "list"; dlg.RequestClose(false); }),
            Ux.Group("pos-layaway-manage", title, lay.CustomerName));

        if (!string.IsNullOrEmpty(lay.Note))
        {
            content.Children.Add(Ux.Caption(lay.Note));
        }

        // The amounts in Money are in minor units and are divided by 100.0 for display, for
        // example 12345 becomes 123.45.
        content.Children.Add(Ux.Split(Ux.Text(t.Total, "Garvora.Text.Body", null, false, true),
            Ux.Text(LayMoney(money.TotalMinor / 100.0), "Garvora.Text.Body", null, true, false)));
        content.Children.Add(Ux.Group("pos-layaway-paid",
            Ux.Split(Ux.Text(t.Paid, "Garvora.Text.Body", null, false, true),
                Ux.Text(LayMoney(money.PaidMinor / 100.0), "Garvora.Text.Body", null, true, false)), t.Paid));
        content.Children.Add(Ux.Group("pos-layaway-remaining",
            Ux.Split(Ux.Text(t.Remaining, "Garvora.Text.Body", null, false, true),
                Ux.Text(LayMoney(money.RemainingMinor / 100.0), "Garvora.Text.Body", null, true, false)), t.Remaining));
        var hold = PosLayaways.HoldText(t, lay.Hold);
        if (hold != null)
        {
            content.Children.Add(Ux.Caption(hold));
        }

        if (st.Advances.Count > 0)
        {
            content.Children.Add(Ux.Section(t.Payments));
            foreach (var p in st.Advances)
            {
                // Only the first 10 characters of PaidAt are shown when it is that long, and
                // shorter values are used as they are. Any method other than "card" is labelled
                // cash.
                var paid = LayDay(p.PaidAt.Length >= 10 ? p.PaidAt.Substring(0, 10) : p.PaidAt)
                    + " · " + (p.Method == "card" ? t.Card : t.Cash)
                    + (string.IsNullOrEmpty(p.RefundedBy) ? "" : " · " + t.RefundedMark);
                content.Children.Add(Ux.Split(Ux.Caption(paid), Ux.Text(LayMoney(p.Amount), "Garvora.Text.Body", null, false, false)));
            }
        }

        // Погасить ещё: туда же, куда и первый взнос. Без исправной кассы кнопка закрыта.
        var payAmount = Ux.Input(Ux.Id("pos-layaway-pay-amount"), t.PayAmount, "", false, true, 16);
        string payMethod = "cash";
        var error = LayError();
        long payMinor = 0;
        content.Children.Add(Ux.Section(t.PayMore));
        content.Children.Add(payAmount);
        content.Children.Add(LayawayMethod(Ux.Id("pos-layaway-pay-cash"),
            Ux.Id("pos-layaway-pay-card"), () => payMethod, m => payMethod = m));
        content.Children.Add(Ux.Button(t.PayConfirm, Ux.Id("pos-layaway-pay"),
            () =>
            {
                // An amount of zero or less gives BadDeposit, and more than the remaining balance
                // gives DepositTooBig. For example, with 5000 remaining, an amount that parses to
                // 6000 is rejected.
                payMinor = PosLayaways.ParseMinor(payAmount.Text);
                var left = money.RemainingMinor;
                var e = payMinor <= 0 ? LayawayError.BadDeposit
                    : payMinor > left ? LayawayError.DepositTooBig
                    : LayawayError.None;
                ShowLayError(error, e == LayawayError.None ? "" : PosLayaways.ErrorText(t, e));
                // On success the dialog is closed with false, so checkout stays false and the
                // switch below carries out the payment.
                if (e == LayawayError.None)
                {
                    action = "pay";
                    dlg.RequestClose(false);
                }
            }, ButtonKind.Normal, st.FiscalReady));
        var payHint = Ux.Caption(t.PayMoreHint);
        payHint.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(payHint);

        var newUntil = Ux.Input(Ux.Id("pos-layaway-new-until"), t.ChangeUntil, lay.Until, false, false, 10);
        content.Children.Add(Ux.Section(t.ChangeUntil));
        content.Children.Add(newUntil);
        // The new date is not checked here; it is sent as typed (trimmed) to
        // Ctl.LayawayChangeUntilAsync after the dialog closes.
        content.Children.Add(Ux.Button(t.SaveUntil, Ux.Id("pos-layaway-save-until"),
            () => { action = "until"; dlg.RequestClose(false); }, ButtonKind.Normal, true));

        var reason = Ux.Input(Ux.Id("pos-layaway-reason"), t.CancelReason, "", false, false, 200);
        content.Children.Add(Ux.Section(t.CancelReason));
        content.Children.Add(reason);
        content.Children.Add(Ux.Button(t.Cancel, Ux.Id("pos-layaway-cancel"),
            () => { action = "cancel"; dlg.RequestClose(false); }, ButtonKind.Danger, true));
        content.Children.Add(error);

        dlg = new GarvoraDialog
        {
            Title = t.TitleManage,
            Content = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                MaxHeight = 620,
            },
            PrimaryText = t.Checkout,
            SecondaryText = t.Close,
            PrimaryTestId = Ux.Id("pos-layaway-checkout"),
            SecondaryTestId = Ux.Id("pos-layaway-close"),
        };
        // Only the primary Checkout button reaches the true branch, because every in-dialog button
        // closes with false.
        var checkout = await GarvoraDialogs.ShowAsync(this, dlg.TestId("pos-layaway-modal"));
        dlg.Content = null;
        if (checkout)
        {
            Pay();
            return null;
        }

        // action stays "" when the dialog is dismissed with Close, and that case falls to default
        // and returns null.
        switch (action)
        {
            case "list":
                return "list";
            case "pay":
            {
                var shift = await Lay.ShiftIdAsync(st.LocationId);
                if (shift == null)
                {
                    Session.ShowFlash(t.ErrShift);
                    // "again" is returned after a missing shift as well as after any payment
                    // outcome, so a failed payment also comes back as "again".
                    return "again";
                }

                var r = await LayawayDepositAsync(st, lay, false, payMinor, payMethod, shift);
                if (r is { Ok: true })
                {
                    Session.ShowFlash(PosLayawayTexts.Fill(t.PaidToast, "amount", LayMoney(payMinor / 100.0)));
                }

                return "again";
            }
            case "until":
            {
                var v = (newUntil.Text ?? "").Trim();
                // Only the first element of the returned tuple is used, as the success flag.
                var ok = (await Ctl.LayawayChangeUntilAsync(st, v, Session.Life)).Item1;
                Session.ShowFlash(ok ? PosLayawayTexts.Fill(t.UntilToast, "date", LayDay(v)) : t.ErrSave);
                return "again";
            }
            case "cancel":
                // Returns null whether or not the cancellation went through; LayawayCancelAsync
                // reports the outcome itself.
                await LayawayCancelAsync(st, (reason.Text ?? "").Trim());
                return null;
            default:
                return null;
        }
    }

    private async Task LayawayCancelAsync(LayawayState st, string why)
    {
        var t = Lay.T;
        var lay = st.Active;
        var money = st.Money;

        // The confirmation text shows the amount already paid, converted from minor units.
        var text = Ux.Caption(PosLayawayTexts.Fill(t.CancelConfirm, "amount", LayMoney(money.PaidMinor / 100.0)));
        text.TextWrapping = TextWrapping.Wrap;
        if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title = t.TitleManage,
                Content = Ux.Group("pos-layaway-cancel-confirm-text", text, text.Text),
                PrimaryText = t.CancelOk,
                SecondaryText = t.Close,
                IsDestructive = true,
                PrimaryTestId = Ux.Id("pos-layaway-cancel-ok"),
                SecondaryTestId = Ux.Id("pos-layaway-cancel-back"),
            }.TestId("pos-layaway-cancel-confirm")))
        {
            return;
        }

        // Order 42 for a named customer gives "#42 · " followed by the name; a non-positive order
        // number leaves only the name.
        var title = (st.Order.OrderNumber > 0 ? "#" + st.Order.OrderNumber + " · " : "") + lay.CustomerName;
        ReceiptAudit audit = null;
        ReceiptApproval approval = null;
        string shift = null;
        // Refund approval and a shift are needed only when something was paid. With nothing paid,
        // audit, approval and shift stay null when passed to CancelAsync.
        if (money.PaidMinor > 0)
        {
            var approved = await Lay.ApproveRefundAsync(title, st.LocationId, st.Order.OrderId);
            // A null approval ends the cancellation silently.
            if (approved == null)
            {
                return;
            }

            (audit, approval) = approved.Value;
            // Между аудитом и фискализацией кассир мог закрыть смену.
            shift = await Lay.ShiftIdAsync(st.LocationId);
            if (shift == null)
            {
                Session.ShowFlash(t.ErrShift);
                return;
            }
        }

        // A null result ends the flow without a message; a result with Cancelled false shows the
        // save error plus any error detail.
        var done = await Lay.CancelAsync(st, shift, why, audit, approval);
        if (done == null)
        {
            return;
        }

        if (!done.Cancelled)
        {
            Session.ShowFlash(t.ErrSave + (string.IsNullOrWhiteSpace(done.Error) ? "" : " · " + done.Error));
            return;
        }

        // The refunded total comes first, followed by notes for the card refund and any fiscal,
        // registry or movement failures, all joined with " · ".
        var notes = new List<string> { PosLayawayTexts.Fill(t.CancelledToast, "amount", LayMoney(done.RefundedMinor / 100.0)) };
        if (done.CardMinor > 0)
        {
            notes.Add(PosLayawayTexts.Fill(t.CardRefundHint, "amount", LayMoney(done.CardMinor / 100.0)));
        }

        if (done.FiscalUnsupported)
        {
            notes.Add(t.FiscalUnsupported);
        }

        if (done.FiscalFailed > 0)
        {
            notes.Add(t.FiscalFailed);
        }

        if (done.RegistryMissing > 0)
        {
            notes.Add(t.RegistryMissing);
        }

        if (done.MovementFailed > 0)
        {
            notes.Add(t.MovementFailed);
        }

        Session.ShowFlash(string.Join(" · ", notes));
        _taking.NewTicket();
    }

    /// <summary>Чек с бронью не отменяется как обычный: вместо этого открывается его бронь.</summary>
    private bool LayawayCancelGuard()
    {
        // false means the guard did not handle the cancel: either there is no target order, or it
        // has no layaway date.
        var o = _ui.TargetOrder;
        if (o == null)
        {
            return false;
        }

        // Prefers the matching open-bill summary and falls back to the target order itself when
        // none is found.
        var summary = Ctl.OpenBills(o.LocationId).FirstOrDefault(b => b.OrderId == o.OrderId) ?? o;
        if (string.IsNullOrEmpty(summary.LayawayUntil))
        {
            return false;
        }

        Session.ShowFlash(Lay.T.CancelGuard);
        // Not awaited, so the guard returns true at once while the layaway flow runs.
        OpenLayawayAsync(summary);
        return true;
    }
}
